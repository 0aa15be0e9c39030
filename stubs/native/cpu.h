/* Stand-in for the processor as the kernel driver sees it (stubs/native/cpu.c): model-specific
 * registers per logical processor, seeded from stubs/machine/cpu.ini ([msr] for every processor,
 * [msr cpuN] for one), kept in memory so a write is read back. */
#ifndef NHC_CPU_H
#define NHC_CPU_H

/* Function (first dword of a Request request) that writes one MSR: in {fn, msr, cpu (-1 = default),
 * low, high} 20 -> out nothing (IoControl.TryRunFromArray). */
#define NHC_FN_WRITE_MSR  0x10u

/* Number of logical processors ([cpu] processors in cpu.ini). */
unsigned int cpu_count(void);
/* Reads / writes MSR `msr` of logical processor `cpu` (-1 or out of range = processor 0). */
unsigned long long cpu_msr_read(unsigned int cpu, unsigned int msr);
void cpu_msr_write(unsigned int cpu, unsigned int msr, unsigned long long v);

#endif
