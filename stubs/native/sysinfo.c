/* Stand-in for the driver's SMBIOS requests (ControlCodes.aol: the entry-point header and the
 * structure table in chunks) and for kernel32 GlobalMemoryStatusEx. The SMBIOS structures are
 * built from the [smbios] and [smbios N] sections of stubs/machine/sysinfo.ini; the memory
 * figures come from /proc/meminfo and /proc/self/status. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "stub.h"
#include "win.h"

#define SMBIOS_FN_HEADER 0x8A74333Cu /* in {fn} 4 -> out {status, table length, entry point(32)} */
#define SMBIOS_FN_CHUNK  0x8A47291Au /* in {fn, offset} 8 -> out {status, next offset (0 = end), count, data} */

/* One field of a formatted structure: 's' string index, 'n' little-endian number, 'u' UUID. */
typedef struct { unsigned char type, off, size; char kind; const char *name; } field;

static const field fields[] = {
	{0, 4, 1, 's', "Vendor"}, {0, 5, 1, 's', "BIOSVersion"}, {0, 6, 2, 'n', "BIOSStartingAddressSegment"},
	{0, 8, 1, 's', "BIOSReleaseDate"}, {0, 9, 1, 'n', "BIOSROMSize"}, {0, 10, 8, 'n', "BIOSCharacteristics"},
	{0, 18, 1, 'n', "BIOSCharacteristicsExtension1"}, {0, 19, 1, 'n', "BIOSCharacteristicsExtension2"},
	{0, 20, 1, 'n', "SystemBIOSMajorRelease"}, {0, 21, 1, 'n', "SystemBIOSMinorRelease"},
	{0, 22, 1, 'n', "ECFirmwareMajorRelease"}, {0, 23, 1, 'n', "ECFirmwareMinorRelease"},
	{1, 4, 1, 's', "Manufacturer"}, {1, 5, 1, 's', "ProductName"}, {1, 6, 1, 's', "Version"},
	{1, 7, 1, 's', "SerialNumber"}, {1, 8, 16, 'u', "UUID"}, {1, 24, 1, 'n', "WakeUpType"},
	{1, 25, 1, 's', "SKUNumber"}, {1, 26, 1, 's', "Family"},
	{2, 4, 1, 's', "Manufacturer"}, {2, 5, 1, 's', "Product"}, {2, 6, 1, 's', "Version"},
	{2, 7, 1, 's', "SerialNumber"}, {2, 8, 1, 's', "AssetTag"}, {2, 9, 1, 'n', "FeatureFlags"},
	{2, 10, 1, 's', "LocationInChassis"}, {2, 11, 2, 'n', "ChassisHandle"}, {2, 13, 1, 'n', "BoardType"},
	{2, 14, 1, 'n', "NumberOfContainedObjectHandles"},
	{3, 4, 1, 's', "Manufacturer"}, {3, 5, 1, 'n', "ChassisType"}, {3, 6, 1, 's', "Version"},
	{3, 7, 1, 's', "SerialNumber"}, {3, 8, 1, 's', "AssetTag"}, {3, 9, 1, 'n', "BootUpState"},
	{3, 10, 1, 'n', "PowerSupplyState"}, {3, 11, 1, 'n', "ThermalState"}, {3, 12, 1, 'n', "SecurityStatus"},
	{3, 13, 4, 'n', "OEMDefined"}, {3, 17, 1, 'n', "Height"}, {3, 18, 1, 'n', "NumberOfPowerCords"},
	{3, 19, 1, 'n', "ContainedElementCount"}, {3, 20, 1, 'n', "ContainedElementRecordLength"},
	{4, 4, 1, 's', "SocketDesignation"}, {4, 5, 1, 'n', "ProcessorType"}, {4, 6, 1, 'n', "ProcessorFamily"},
	{4, 7, 1, 's', "ProcessorManufacturer"}, {4, 8, 8, 'n', "ProcessorID"}, {4, 16, 1, 's', "ProcessorVersion"},
	{4, 17, 1, 'n', "Voltage"}, {4, 18, 2, 'n', "ExternalClock"}, {4, 20, 2, 'n', "MaxSpeed"},
	{4, 22, 2, 'n', "CurrentSpeed"}, {4, 24, 1, 'n', "Status"}, {4, 25, 1, 'n', "ProcessorUpgrade"},
	{4, 26, 2, 'n', "L1CacheHandle"}, {4, 28, 2, 'n', "L2CacheHandle"}, {4, 30, 2, 'n', "L3CacheHandle"},
	{4, 32, 1, 's', "SerialNumber"}, {4, 33, 1, 's', "AssetTag"}, {4, 34, 1, 's', "PartNumber"},
	{4, 35, 1, 'n', "CoreCount"}, {4, 36, 1, 'n', "CoreEnabled"}, {4, 37, 1, 'n', "ThreadCount"},
	{4, 38, 2, 'n', "ProcessorCharacteristics"}, {4, 40, 2, 'n', "ProcessorFamily2"},
};

/* formatted length of each type (SMBIOS 2.6); other types carry only their header */
static unsigned char type_length(unsigned int type)
{
	static const unsigned char len[] = {0x18, 0x1B, 0x0F, 0x15, 0x2A};
	return type < 5 ? len[type] : 4;
}

static void put_uuid(unsigned char *p, const char *text)
{
	unsigned char b[16] = {0};
	int i = 0;
	while (*text && i < 32) {
		if (*text != '-') {
			unsigned int v;
			if (sscanf(text, "%1x", &v) != 1)
				break;
			b[i / 2] |= (unsigned char)(v << ((i & 1) ? 0 : 4));
			i++;
		}
		text++;
	}
	/* time_low, time_mid and time_hi_and_version are stored little-endian */
	p[0] = b[3]; p[1] = b[2]; p[2] = b[1]; p[3] = b[0];
	p[4] = b[5]; p[5] = b[4]; p[6] = b[7]; p[7] = b[6];
	memcpy(p + 8, b + 8, 8);
}

/* Builds the structure table into buf (NULL to measure); returns its length, *count the number
 * of structures. */
static unsigned int build_table(unsigned char *buf, unsigned int *count)
{
	unsigned int pos = 0, n;
	char section[32];
	for (n = 0;; n++) {
		unsigned int type, len, k, strings = 0;
		unsigned char s[256] = {0};
		snprintf(section, sizeof section, "smbios %u", n);
		if (machine_get(section, "type") == NULL)
			break;
		type = (unsigned int)machine_get_u64(section, "type", 127);
		len = type_length(type);
		memset(s, 0, sizeof s);
		s[0] = (unsigned char)type;
		s[1] = (unsigned char)len;
		s[2] = (unsigned char)n;
		s[3] = (unsigned char)(n >> 8);
		for (k = 0; k < sizeof fields / sizeof fields[0]; k++) {
			const field *f = &fields[k];
			const char *v;
			if (f->type != type || (v = machine_get(section, f->name)) == NULL)
				continue;
			if (f->kind == 'u') {
				put_uuid(s + f->off, v);
			} else if (f->kind == 'n') {
				unsigned long long x = machine_get_u64(section, f->name, 0);
				unsigned int b;
				for (b = 0; b < f->size; b++)
					s[f->off + b] = (unsigned char)(x >> (8 * b));
			} else if (*v) {
				s[f->off] = (unsigned char)++strings;
				if (buf)
					memcpy(buf + pos + len, v, strlen(v) + 1);
				len += (unsigned int)strlen(v) + 1;
			}
		}
		if (buf)
			memcpy(buf + pos, s, s[1]);
		/* the string set ends with an extra zero; a structure without strings has two */
		if (strings == 0) {
			if (buf)
				buf[pos + len] = 0;
			len++;
		}
		if (buf)
			buf[pos + len] = 0;
		pos += len + 1;
	}
	*count = n;
	return pos;
}

int smbios_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned)
{
	const unsigned int *req = in;
	unsigned int *reply = out, count, size, offset, chunk;
	unsigned char *table;
	if (code != IOCTL_NHC_SMBIOS || inlen < 4 || (req[0] != SMBIOS_FN_HEADER && req[0] != SMBIOS_FN_CHUNK))
		return 0;
	size = build_table(NULL, &count);
	table = calloc(1, size + 1);
	build_table(table, &count);
	if (req[0] == SMBIOS_FN_HEADER) {
		unsigned char *ep = (unsigned char *)out + 8, sum = 0;
		const char *version = machine_get("smbios", "version");
		unsigned int major = 2, minor = 6, i, maxsize = 0, p = 0;
		if (outlen < 40) {
			free(table);
			return 0;
		}
		if (version)
			sscanf(version, "%u.%u", &major, &minor);
		/* largest structure, strings included */
		while (p < size) {
			unsigned int start = p;
			p += table[p + 1];
			while (p + 1 < size && (table[p] || table[p + 1]))
				p++;
			p += 2;
			if (p - start > maxsize)
				maxsize = p - start;
		}
		memset(ep, 0, 32);
		memcpy(ep, "_SM_", 4);
		ep[5] = 0x1F;
		ep[6] = (unsigned char)major;
		ep[7] = (unsigned char)minor;
		ep[8] = (unsigned char)maxsize;
		ep[9] = (unsigned char)(maxsize >> 8);
		memcpy(ep + 16, "_DMI_", 5);
		ep[22] = (unsigned char)size;
		ep[23] = (unsigned char)(size >> 8);
		ep[24] = 0x00; ep[25] = 0x00; ep[26] = 0x0F; ep[27] = 0x00; /* table at 0x000F0000 */
		ep[28] = (unsigned char)count;
		ep[29] = (unsigned char)(count >> 8);
		ep[30] = (unsigned char)((major << 4) | (minor & 0x0F));
		for (i = 16; i < 31; i++)
			sum += ep[i];
		ep[21] = (unsigned char)-sum;
		for (sum = 0, i = 0; i < 31; i++)
			sum += ep[i];
		ep[4] = (unsigned char)-sum;
		reply[0] = 0;
		reply[1] = size;
		*returned = 40;
		free(table);
		return 1;
	}
	if (inlen < 8 || outlen <= 12) {
		free(table);
		return 0;
	}
	offset = req[1];
	chunk = (unsigned int)machine_get_u64("smbios", "chunk_size", 2000);
	if (chunk > outlen - 12)
		chunk = outlen - 12;
	if (offset >= size) {
		reply[0] = 1; /* nothing at this offset */
		reply[1] = reply[2] = 0;
		*returned = 12;
		free(table);
		return 1;
	}
	if (chunk > size - offset)
		chunk = size - offset;
	reply[0] = 0;
	reply[1] = offset + chunk < size ? offset + chunk : 0;
	reply[2] = chunk;
	memcpy(reply + 3, table + offset, chunk);
	*returned = 12 + chunk;
	free(table);
	return 1;
}

static void __attribute__((constructor)) reg(void)
{
	register_ioctl(smbios_ioctl);
}

/* MEMORYSTATUSEX */
typedef struct {
	unsigned int dwLength, dwMemoryLoad;
	unsigned long long ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
		ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* value in kB of `key` in a /proc file such as /proc/meminfo ("MemTotal:  8000000 kB") */
static unsigned long long proc_kb(const char *path, const char *key)
{
	char line[256];
	unsigned long long v = 0;
	size_t n = strlen(key);
	FILE *f = fopen(path, "r");
	if (!f)
		return 0;
	while (fgets(line, sizeof line, f))
		if (strncmp(line, key, n) == 0 && line[n] == ':') {
			v = strtoull(line + n + 1, NULL, 10);
			break;
		}
	fclose(f);
	return v;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
	unsigned long long total, avail, swap_total, swap_free, used_virtual;
	if (m == NULL || m->dwLength != sizeof(MEMORYSTATUSEX)) {
		stub_set_last_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	total = proc_kb("/proc/meminfo", "MemTotal") * 1024;
	avail = proc_kb("/proc/meminfo", "MemAvailable") * 1024;
	swap_total = proc_kb("/proc/meminfo", "SwapTotal") * 1024;
	swap_free = proc_kb("/proc/meminfo", "SwapFree") * 1024;
	used_virtual = proc_kb("/proc/self/status", "VmSize") * 1024;
	m->ullTotalPhys = total;
	m->ullAvailPhys = avail;
	m->dwMemoryLoad = total ? (unsigned int)(100 - avail * 100 / total) : 0;
	/* the commit limit: physical memory plus the paging file (swap) */
	m->ullTotalPageFile = total + swap_total;
	m->ullAvailPageFile = avail + swap_free;
	/* user address space of a 64-bit process (128 TB less 128 KB), less what this one maps */
	m->ullTotalVirtual = 0x7FFFFFFE0000ull;
	m->ullAvailVirtual = m->ullTotalVirtual > used_virtual ? m->ullTotalVirtual - used_virtual : 0;
	m->ullAvailExtendedVirtual = 0;
	return 1;
}
