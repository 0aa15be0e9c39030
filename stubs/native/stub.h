/* Stand-in for Windows (kernel32, advapi32, powrprof, ...) and for the kernel driver
 * \\.\nhcDriverDevice: the shared API of the native stand-in library libnhcstub.so.
 * Machine facts come from stubs/machine/<name>.ini (folder from env NHC_MACHINE, else the
 * `machine` folder next to libnhcstub.so). */
#ifndef NHC_STUB_H
#define NHC_STUB_H

/* Control codes of the driver device (DeviceHandle.ControlCodes in src/, METHOD_BUFFERED,
 * device type 0x9C40). Every request buffer starts with a 32-bit function/command code. */
#define IOCTL_NHC_QUERY    0x9C402000u  /* ControlCodes.Query:   DriverConstants.Command.*  */
#define IOCTL_NHC_REQUEST  0x9C402004u  /* ControlCodes.Request: DriverConstants.Function.* and the ACPI requests */
#define IOCTL_NHC_CONTROL  0x9C402008u  /* ControlCodes.aoj: 36-byte request of DeviceControl (fn 0x8A76C8C8) */
#define IOCTL_NHC_SMBIOS   0x9C40200Cu  /* ControlCodes.aol: SMBIOS header / chunk requests */

/* DriverConstants.Command (first dword of a Query request) */
#define NHC_CMD_READ_CPUINFO   1u  /* in {cmd} 4 -> out 108-byte CPU-info record (Hardware.cs) */
#define NHC_CMD_READ_CPUID     2u  /* in {cmd, leaf} 8 -> out {eax, ebx, ecx, edx} 16 */
#define NHC_CMD_GET_VERSION    3u  /* in {cmd} 4 -> out {version} 4 (driver.c, driver.ini [driver] version) */

/* DriverConstants.Function (first dword of a Request request); ACPI uses 0x100..0x1FF */
#define NHC_FN_MEASURE_TIMER   1u  /* in {fn(8 bytes), 100000000, 4000} 24 -> out 64 (Hardware.8.cs) */
#define NHC_FN_READ_COUNTERS   2u  /* in {fn} 4 -> out 24 (Hardware.8.cs) */
#define NHC_FN_READ_MSR_PAIR   3u  /* ReadMsr: in {fn, 0xE7, 0xE8} 12 -> out {MPERF, APERF} 8, the counts since the
                                      previous pair request (Hardware.4.cs) */
#define NHC_FN_READ_MSR        4u  /* ReadMsrOnCpu: in {fn, msr, cpu (-1 = default)} 12 -> out {low, high} 8
                                      (DriverDeviceState.Io.TryRead, used by Hardware.7.cs) */
#define NHC_FN_ACPI_FIRST      0x100u

/* Value of `key` in `[section]` of the machine description; NULL when absent. */
const char *machine_get(const char *section, const char *key);
/* Same, parsed as a number (decimal or 0x hex); `def` when absent. */
unsigned long long machine_get_u64(const char *section, const char *key, unsigned long long def);
/* In-memory write: a later machine_get returns it. */
void machine_set(const char *section, const char *key, const char *value);

/* Reads `file` of the machine description again when its modification time differs from
 * *stamp (kept by the caller, 0 at first), as a changed machine would; other entries stay. */
void machine_reload(const char *file, long long *stamp);

/* A DeviceIoControl handler for the driver device: returns 1 when it handled `code`
 * (and set *returned), 0 when the request is not its own. */
typedef int (*ioctl_handler)(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned);
void register_ioctl(ioctl_handler h);

int cpu_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned);
int acpi_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned);
int smbios_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned);
int power_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned);

/* Windows last-error of the calling thread (GetLastError / SetLastError). */
void stub_set_last_error(unsigned int err);

/* UTF-16 (Windows "W" string) to UTF-8 into buf; returns buf ("" for NULL). */
char *stub_wide_to_utf8(const unsigned short *w, char *buf, unsigned int size);

#endif
