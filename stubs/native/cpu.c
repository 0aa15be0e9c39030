/* Stand-in for the processor requests of the kernel driver \\.\nhcDriverDevice (CPU-info record,
 * CPUID, MSR read/write, timer and counter measurement) and for ntdll's
 * NtQuerySystemInformation(SystemProcessorPerformanceInformation), which reads the per-CPU times
 * from /proc/stat. CPUID leaves and MSR values come from stubs/machine/cpu.ini; MSR writes are
 * kept in memory, so a later read returns them. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "stub.h"
#include "cpu.h"

#define MAX_CPUS 64
#define MAX_MSRS 256

typedef struct { unsigned int cpu, msr; unsigned long long value; } msr_slot;

static msr_slot written[MAX_MSRS];
static int written_count;
static pthread_mutex_t msr_lock = PTHREAD_MUTEX_INITIALIZER;

unsigned int cpu_count(void)
{
	unsigned int n = (unsigned int)machine_get_u64("cpu", "processors", 1);
	return n < 1 ? 1 : (n > MAX_CPUS ? MAX_CPUS : n);
}

static unsigned long long now_ns(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (unsigned long long)ts.tv_sec * 1000000000ull + (unsigned long long)ts.tv_nsec;
}

/* Time-stamp counter: counts at [cpu] tsc_mhz. */
static unsigned long long tsc_now(void)
{
	return now_ns() * machine_get_u64("cpu", "tsc_mhz", 1000) / 1000ull;
}

static unsigned long long stored_msr(unsigned int cpu, unsigned int msr, int *found)
{
	char section[32], key[32];
	const char *v;
	int i;
	*found = 1;
	pthread_mutex_lock(&msr_lock);
	for (i = 0; i < written_count; i++)
		if (written[i].cpu == cpu && written[i].msr == msr) {
			unsigned long long value = written[i].value;
			pthread_mutex_unlock(&msr_lock);
			return value;
		}
	pthread_mutex_unlock(&msr_lock);
	snprintf(section, sizeof section, "msr cpu%u", cpu);
	snprintf(key, sizeof key, "0x%X", msr);
	v = machine_get(section, key);
	if (v == NULL)
		v = machine_get("msr", key);
	if (v == NULL) {
		*found = 0;
		return 0;
	}
	return strtoull(v, NULL, 0);
}

static pthread_mutex_t perf_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t pair_lock = PTHREAD_MUTEX_INITIALIZER;

/* IA32_MPERF and IA32_APERF of a processor at one moment: MPERF counts with the TSC, APERF at
 * the current ratio (0x198) against the nominal one (0xCE), added up since its first read. */
static void perf_counts(unsigned int cpu, unsigned long long *mperf, unsigned long long *aperf)
{
	static unsigned long long last[MAX_CPUS], count[MAX_CPUS];
	int found;
	unsigned long long tsc, ratio, base;
	if (cpu >= cpu_count())
		cpu = 0;
	ratio = (stored_msr(cpu, 0x198, &found) >> 8) & 0xFF;
	base = (stored_msr(cpu, 0xCE, &found) >> 8) & 0xFF;
	pthread_mutex_lock(&perf_lock);
	tsc = tsc_now();
	if (last[cpu] == 0)
		count[cpu] = last[cpu] = tsc;
	count[cpu] += ratio == 0 || base == 0 ? tsc - last[cpu] : (tsc - last[cpu]) * ratio / base;
	last[cpu] = tsc;
	*mperf = tsc;
	*aperf = count[cpu];
	pthread_mutex_unlock(&perf_lock);
}

unsigned long long cpu_msr_read(unsigned int cpu, unsigned int msr)
{
	int found;
	unsigned long long mperf, aperf;
	if (cpu >= cpu_count())
		cpu = 0;
	switch (msr) {
	case 0x10:   /* IA32_TIME_STAMP_COUNTER */
	case 0xE7:   /* IA32_MPERF */
		return tsc_now();
	case 0xE8:   /* IA32_APERF */
		perf_counts(cpu, &mperf, &aperf);
		return aperf;
	}
	return stored_msr(cpu, msr, &found);
}

void cpu_msr_write(unsigned int cpu, unsigned int msr, unsigned long long v)
{
	int i;
	if (cpu >= cpu_count())
		cpu = 0;
	pthread_mutex_lock(&msr_lock);
	for (i = 0; i < written_count; i++)
		if (written[i].cpu == cpu && written[i].msr == msr)
			break;
	if (i == written_count && written_count < MAX_MSRS)
		written_count++;
	if (i < MAX_MSRS) {
		written[i].cpu = cpu;
		written[i].msr = msr;
		written[i].value = v;
	}
	pthread_mutex_unlock(&msr_lock);
}

static void cpuid(unsigned int leaf, unsigned int r[4])
{
	char key[16];
	const char *v;
	char *end;
	int i;
	memset(r, 0, 16);
	snprintf(key, sizeof key, "0x%08X", leaf);
	v = machine_get("cpuid", key);
	for (i = 0; v != NULL && i < 4; i++) {
		r[i] = (unsigned int)strtoul(v, &end, 0);
		v = end;
	}
}

/* Query / ReadCpuInfo: the 108-byte record (Hardware.cs CpuProbe.ReadCacheInfo). */
static void cpu_info(unsigned char *out)
{
	unsigned int r[4], *w = (unsigned int *)out;
	unsigned int leaf;
	memset(out, 0, 108);
	cpuid(0, r);
	w[0] = r[0];
	memcpy(out + 48, &r[1], 4);
	memcpy(out + 52, &r[3], 4);
	memcpy(out + 56, &r[2], 4);
	cpuid(1, r);
	w[1] = r[0];
	w[2] = r[1];
	w[3] = r[2];
	w[4] = r[3];
	cpuid(0x80000000u, r);
	w[5] = r[0];
	cpuid(0x80000001u, r);
	memcpy(&w[6], r, 16);
	w[10] = memcmp(out + 48, "GenuineIntel", 12) == 0 ? 1 : memcmp(out + 48, "AuthenticAMD", 12) == 0 ? 2 : 0;
	w[11] = 1;
	for (leaf = 0; leaf < 3; leaf++) {
		cpuid(0x80000002u + leaf, r);
		memcpy(out + 60 + leaf * 16, r, 16);
	}
}

/* Request / MeasureTimer: in {fn(8), 100000000, 4000}; out {frequency, start, end, -, startCount,
 * endCount}: the performance counter (10 MHz) and the time-stamp counter around a short wait. */
static void measure_timer(unsigned char *out)
{
	long long *q = (long long *)out;
	unsigned long long t0, t1;
	struct timespec wait = { 0, 4000000 };
	memset(out, 0, 64);
	t0 = now_ns();
	q[4] = (long long)tsc_now();
	nanosleep(&wait, NULL);
	t1 = now_ns();
	q[5] = (long long)tsc_now();
	q[0] = 10000000;
	q[1] = (long long)(t0 / 100);
	q[2] = (long long)(t1 / 100);
}

/* Request / ReadCounters: out {window us, end, start}: core clock cycles (current ratio times the
 * bus clock) counted over a 100 us window. */
static void read_counters(unsigned char *out)
{
	long long *q = (long long *)out;
	unsigned long long ratio = (cpu_msr_read(0, 0x198) >> 8) & 0xFF;
	unsigned long long start = now_ns(), end;
	while ((end = now_ns()) - start < 100000)
		;
	memset(out, 0, 24);
	q[0] = 100;
	q[2] = (long long)(start * ratio * machine_get_u64("cpu", "bus_mhz", 100) / 1000);
	q[1] = q[2] + (long long)(100 * ratio * machine_get_u64("cpu", "bus_mhz", 100));
}

int cpu_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned)
{
	const unsigned int *a = in;
	unsigned int *o = out;
	unsigned int fn, r[4];
	unsigned long long v;
	if (inlen < 4)
		return 0;
	fn = a[0];
	if (code == IOCTL_NHC_QUERY && fn == NHC_CMD_READ_CPUINFO && outlen >= 108) {
		cpu_info(out);
		*returned = 108;
		return 1;
	}
	if (code == IOCTL_NHC_QUERY && fn == NHC_CMD_READ_CPUID && inlen >= 8 && outlen >= 16) {
		cpuid(a[1], r);
		memcpy(out, r, 16);
		*returned = 16;
		return 1;
	}
	if (code != IOCTL_NHC_REQUEST)
		return 0;
	if (fn == NHC_FN_MEASURE_TIMER && inlen >= 24 && outlen >= 64) {
		measure_timer(out);
		*returned = 64;
		return 1;
	}
	if (fn == NHC_FN_READ_COUNTERS && outlen >= 24) {
		read_counters(out);
		*returned = 24;
		return 1;
	}
	if (fn == NHC_FN_READ_MSR_PAIR && inlen >= 12 && outlen >= 8) {
		/* The MPERF and APERF counts over the interval since the previous pair request (none
		 * at the first one), taken at one moment. */
		static unsigned long long previous[2];
		unsigned long long now[2];
		pthread_mutex_lock(&pair_lock);
		perf_counts(0, &now[0], &now[1]);
		if (previous[0] == 0)
			memcpy(previous, now, sizeof now);
		o[0] = (unsigned int)(now[0] - previous[0]);
		o[1] = (unsigned int)(now[1] - previous[1]);
		memcpy(previous, now, sizeof now);
		pthread_mutex_unlock(&pair_lock);
		*returned = 8;
		return 1;
	}
	if (fn == NHC_FN_READ_MSR && inlen >= 12 && outlen >= 8) {
		v = cpu_msr_read(a[2], a[1]);
		o[0] = (unsigned int)v;
		o[1] = (unsigned int)(v >> 32);
		*returned = 8;
		return 1;
	}
	if (fn == NHC_FN_WRITE_MSR && inlen >= 20) {
		cpu_msr_write(a[2], a[1], (unsigned long long)a[3] | (unsigned long long)a[4] << 32);
		*returned = 0;
		return 1;
	}
	return 0;
}

/* ntdll: SystemProcessorPerformanceInformation (8), one 48-byte record per processor
 * {IdleTime, KernelTime (idle included), UserTime, DpcTime, InterruptTime, InterruptCount} in
 * 100 ns units, from the cpuN lines of /proc/stat (processor i reads host cpu i modulo the host's
 * count). */
int NtQuerySystemInformation(int infoClass, void *buffer, unsigned int length, unsigned int *returnLength)
{
	unsigned long long times[MAX_CPUS][8];
	unsigned int host = 0, count, i;
	char line[512];
	FILE *f;
	if (infoClass != 8)
		return (int)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
	count = length / 48;
	if (count == 0) {
		if (returnLength)
			*returnLength = 48 * cpu_count();
		return (int)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
	}
	f = fopen("/proc/stat", "r");
	if (f == NULL)
		return (int)0xC0000001;
	while (fgets(line, sizeof line, f) && host < MAX_CPUS) {
		unsigned int n;
		if (strncmp(line, "cpu", 3) != 0 || line[3] < '0' || line[3] > '9')
			continue;
		memset(times[host], 0, sizeof times[host]);
		/* user nice system idle iowait irq softirq steal */
		sscanf(line, "cpu%u %llu %llu %llu %llu %llu %llu %llu %llu", &n, &times[host][0], &times[host][1],
			&times[host][2], &times[host][3], &times[host][4], &times[host][5], &times[host][6], &times[host][7]);
		host++;
	}
	fclose(f);
	if (host == 0)
		return (int)0xC0000001;
	memset(buffer, 0, count * 48);
	for (i = 0; i < count; i++) {
		unsigned long long *t = times[i % host];
		unsigned long long *rec = (unsigned long long *)((unsigned char *)buffer + i * 48);
		unsigned long long idle = (t[3] + t[4]) * 100000ull;
		rec[0] = idle;
		rec[1] = (t[2] + t[5] + t[6]) * 100000ull + idle;
		rec[2] = (t[0] + t[1]) * 100000ull;
		rec[3] = t[6] * 100000ull;
		rec[4] = t[5] * 100000ull;
	}
	if (returnLength)
		*returnLength = count * 48;
	return 0;
}
