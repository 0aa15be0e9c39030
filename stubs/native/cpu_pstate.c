/* Stand-in for the P-state control request of the kernel driver \\.\nhcDriverDevice
 * (DeviceControl.ControlDevice in src/Hardware.3.cs, control code ControlCodes.aoj): the program
 * writes its active P-state list, one entry a request, and starts control. The driver keeps the list
 * in memory; while control runs, the processors run at the list's first state, so its control word
 * goes, under the request's mask, into IA32_PERF_CTL (0x199) and into the low 16 bits (ratio and
 * VID) of IA32_PERF_STATUS (0x198) of the processor named (every processor for -1).
 *
 * Request, 36 bytes: {fn 0x8A76C8C8, mode (0 idle, 1 starting, 2 running, 3 stopping),
 *   processor (-1 = all), value high, value low, mask high, mask low, count, index}
 * Reply, 20 bytes: {code (0 ok), result low, result high, info, status}: result is the stored
 *   control word, info the number of entries stored, status the mode. */
#include <pthread.h>
#include <string.h>
#include "stub.h"
#include "cpu.h"

#define PSTATE_FUNCTION 0x8A76C8C8u
#define MAX_PSTATES 16
#define MSR_PERF_STATUS 0x198u
#define MSR_PERF_CTL 0x199u

static unsigned long long table[MAX_PSTATES];
static unsigned int table_count, stored, mode;
static pthread_mutex_t pstate_lock = PTHREAD_MUTEX_INITIALIZER;

static unsigned int rd(const void *in, int offset)
{
	unsigned int v;
	memcpy(&v, (const char *)in + offset, 4);
	return v;
}

static void wr(void *out, int offset, unsigned int v)
{
	memcpy((char *)out + offset, &v, 4);
}

/* Puts value under mask into MSR msr of processor cpu, or of all processors for -1. */
static void apply(int cpu, unsigned int msr, unsigned long long value, unsigned long long mask)
{
	unsigned int i, n = cpu_count();
	for (i = 0; i < n; i++)
		if (cpu < 0 || (unsigned int)cpu == i)
			cpu_msr_write(i, msr, (cpu_msr_read(i, msr) & ~mask) | (value & mask));
}

static int pstate_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned)
{
	unsigned long long value, mask;
	unsigned int count, index;
	int cpu;
	if (code != IOCTL_NHC_CONTROL || in == NULL || inlen < 36 || rd(in, 0) != PSTATE_FUNCTION || out == NULL || outlen < 20)
		return 0;
	cpu = (int)rd(in, 8);
	value = (unsigned long long)rd(in, 12) << 32 | rd(in, 16);
	mask = (unsigned long long)rd(in, 20) << 32 | rd(in, 24);
	count = rd(in, 28);
	index = rd(in, 32);
	pthread_mutex_lock(&pstate_lock);
	mode = rd(in, 4);
	if (count == 0 || count > MAX_PSTATES || index >= count) {
		pthread_mutex_unlock(&pstate_lock);
		wr(out, 0, 87); /* ERROR_INVALID_PARAMETER */
		*returned = 4;
		return 1;
	}
	if (index == 0 || count != table_count)
		stored = 0;
	table_count = count;
	table[index] = value & mask;
	if (index + 1 > stored)
		stored = index + 1;
	if (mode == 2 && index == 0) {
		apply(cpu, MSR_PERF_CTL, value, mask);
		apply(cpu, MSR_PERF_STATUS, value, mask & 0xFFFFull);
	}
	wr(out, 0, 0);
	wr(out, 4, (unsigned int)table[index]);
	wr(out, 8, (unsigned int)(table[index] >> 32));
	wr(out, 12, stored);
	wr(out, 16, mode);
	pthread_mutex_unlock(&pstate_lock);
	*returned = 20;
	return 1;
}

static void __attribute__((constructor)) reg(void)
{
	register_ioctl(pstate_ioctl);
}
