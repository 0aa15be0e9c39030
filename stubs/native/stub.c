/* Stand-in for Windows kernel32 file/device calls (CreateFileW, CloseHandle, DeviceIoControl)
 * on the kernel driver device \\.\nhcDriverDevice, and the machine description loader shared
 * by every stand-in C file (stubs/machine/<name>.ini). The device opens only while the driver
 * service (service.c) is installed and running, as on Windows. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "stub.h"
#include "win.h"

/* ---- machine description ---- */

typedef struct entry { char *section, *key, *value; struct entry *next; } entry;

static entry *entries;
static entry *last_entry;
static pthread_mutex_t machine_lock = PTHREAD_MUTEX_INITIALIZER;
static int machine_loaded;
static char machine_dir[4096];

static char *trim(char *s)
{
	char *e;
	while (*s == ' ' || *s == '\t')
		s++;
	e = s + strlen(s);
	while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n'))
		*--e = 0;
	return s;
}

static entry *find_entry(const char *section, const char *key)
{
	entry *e;
	for (e = entries; e; e = e->next)
		if (strcasecmp(e->section, section) == 0 && strcasecmp(e->key, key) == 0)
			return e;
	return NULL;
}

static void add_entry(const char *section, const char *key, const char *value)
{
	entry *e = find_entry(section, key);
	if (e) {
		free(e->value);
		e->value = strdup(value);
		return;
	}
	e = calloc(1, sizeof(entry));
	e->section = strdup(section);
	e->key = strdup(key);
	e->value = strdup(value);
	if (last_entry)
		last_entry->next = e;
	else
		entries = e;
	last_entry = e;
}

static void load_file(const char *path)
{
	char line[4096], section[1024] = "";
	FILE *f = fopen(path, "r");
	if (!f)
		return;
	while (fgets(line, sizeof line, f)) {
		char *s = trim(line), *eq;
		if (*s == 0 || *s == '#' || *s == ';')
			continue;
		if (*s == '[') {
			char *end = strrchr(s, ']');
			if (end)
				*end = 0;
			snprintf(section, sizeof section, "%s", trim(s + 1));
			continue;
		}
		eq = strchr(s, '=');
		if (!eq)
			continue;
		*eq = 0;
		add_entry(section, trim(s), trim(eq + 1));
	}
	fclose(f);
}

static int ini_filter(const struct dirent *d)
{
	size_t n = strlen(d->d_name);
	return n > 4 && strcasecmp(d->d_name + n - 4, ".ini") == 0;
}

static void load_machine(void)
{
	char *dir = machine_dir;
	const char *env = getenv("NHC_MACHINE");
	struct dirent **list;
	int n, i;

	if (env && *env) {
		snprintf(dir, sizeof machine_dir, "%s", env);
	} else {
		Dl_info info;
		char *slash;
		if (dladdr((void *)load_machine, &info) == 0 || info.dli_fname == NULL)
			return;
		snprintf(dir, sizeof machine_dir, "%s", info.dli_fname);
		slash = strrchr(dir, '/');
		if (slash)
			slash[1] = 0;
		else
			strcpy(dir, "./");
		strncat(dir, "machine", sizeof machine_dir - strlen(dir) - 1);
	}
	n = scandir(dir, &list, ini_filter, alphasort);
	for (i = 0; i < n; i++) {
		char path[8192];
		snprintf(path, sizeof path, "%s/%s", dir, list[i]->d_name);
		load_file(path);
		free(list[i]);
	}
	if (n >= 0)
		free(list);
}

static void ensure_loaded(void)
{
	if (!machine_loaded) {
		machine_loaded = 1;
		load_machine();
	}
}

const char *machine_get(const char *section, const char *key)
{
	entry *e;
	pthread_mutex_lock(&machine_lock);
	ensure_loaded();
	e = find_entry(section, key);
	pthread_mutex_unlock(&machine_lock);
	return e ? e->value : NULL;
}

unsigned long long machine_get_u64(const char *section, const char *key, unsigned long long def)
{
	const char *v = machine_get(section, key);
	char *end;
	unsigned long long r;
	if (v == NULL || *v == 0)
		return def;
	errno = 0;
	r = strtoull(v, &end, 0);
	return errno || end == v ? def : r;
}

void machine_set(const char *section, const char *key, const char *value)
{
	pthread_mutex_lock(&machine_lock);
	ensure_loaded();
	add_entry(section, key, value);
	pthread_mutex_unlock(&machine_lock);
}

void machine_reload(const char *file, long long *stamp)
{
	char path[8192];
	struct stat st;
	pthread_mutex_lock(&machine_lock);
	ensure_loaded();
	snprintf(path, sizeof path, "%s/%s", machine_dir, file);
	if (stat(path, &st) == 0 && st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec != *stamp) {
		*stamp = st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
		load_file(path);
	}
	pthread_mutex_unlock(&machine_lock);
}

void stub_each_section(const char *prefix, void (*fn)(const char *section))
{
	entry *e, *f;
	size_t n = strlen(prefix);
	pthread_mutex_lock(&machine_lock);
	ensure_loaded();
	pthread_mutex_unlock(&machine_lock);
	for (e = entries; e; e = e->next) {
		if (strncasecmp(e->section, prefix, n) != 0)
			continue;
		for (f = entries; f != e && strcasecmp(f->section, e->section) != 0; f = f->next)
			;
		if (f == e)
			fn(e->section);
	}
}

/* ---- helpers shared with the other stand-in files ---- */

static __thread unsigned int last_error;

void stub_set_last_error(unsigned int err)
{
	last_error = err;
	/* Mono reads errno for Marshal.GetLastWin32Error after a SetLastError P/Invoke. */
	errno = (int)err;
}

char *stub_wide_to_utf8(const unsigned short *w, char *buf, unsigned int size)
{
	unsigned int n = 0;
	if (size == 0)
		return buf;
	if (w) {
		for (; *w && n + 4 < size; w++) {
			unsigned int c = *w;
			if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
				c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
				w++;
			}
			if (c < 0x80) {
				buf[n++] = (char)c;
			} else if (c < 0x800) {
				buf[n++] = (char)(0xC0 | (c >> 6));
				buf[n++] = (char)(0x80 | (c & 0x3F));
			} else if (c < 0x10000) {
				buf[n++] = (char)(0xE0 | (c >> 12));
				buf[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
				buf[n++] = (char)(0x80 | (c & 0x3F));
			} else {
				buf[n++] = (char)(0xF0 | (c >> 18));
				buf[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
				buf[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
				buf[n++] = (char)(0x80 | (c & 0x3F));
			}
		}
	}
	buf[n] = 0;
	return buf;
}

/* ---- the driver device ---- */

#define MAX_HANDLERS 32
#define DEVICE_HANDLE ((void *)(intptr_t)0x4E484344) /* 'NHCD' */

static ioctl_handler handlers[MAX_HANDLERS];
static int handler_count;
static pthread_mutex_t handler_lock = PTHREAD_MUTEX_INITIALIZER;
static int device_opens;

int cpu_ioctl(unsigned int, const void *, unsigned int, void *, unsigned int, unsigned int *) __attribute__((weak));
int acpi_ioctl(unsigned int, const void *, unsigned int, void *, unsigned int, unsigned int *) __attribute__((weak));
int smbios_ioctl(unsigned int, const void *, unsigned int, void *, unsigned int, unsigned int *) __attribute__((weak));
int power_ioctl(unsigned int, const void *, unsigned int, void *, unsigned int, unsigned int *) __attribute__((weak));

void register_ioctl(ioctl_handler h)
{
	int i;
	if (h == NULL)
		return;
	pthread_mutex_lock(&handler_lock);
	for (i = 0; i < handler_count; i++)
		if (handlers[i] == h)
			break;
	if (i == handler_count && handler_count < MAX_HANDLERS)
		handlers[handler_count++] = h;
	pthread_mutex_unlock(&handler_lock);
}

static void __attribute__((constructor)) register_weak(void)
{
	register_ioctl(cpu_ioctl);
	register_ioctl(acpi_ioctl);
	register_ioctl(smbios_ioctl);
	register_ioctl(power_ioctl);
}

static int is_driver_device(const char *name)
{
	return strcasecmp(name, "\\\\.\\nhcDriverDevice") == 0;
}

void *CreateFileW(const unsigned short *name, unsigned int access, unsigned int share, void *security,
	unsigned int disposition, unsigned int flags, void *template_file)
{
	char path[4096];
	stub_wide_to_utf8(name, path, sizeof path);
	if (is_driver_device(path)) {
		if (service_running("nhcDriverDevice")) {
			device_opens++;
			stub_set_last_error(0);
			return DEVICE_HANDLE;
		}
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return INVALID_HANDLE_VALUE;
	}
	stub_set_last_error(ERROR_FILE_NOT_FOUND);
	return INVALID_HANDLE_VALUE;
}

int CloseHandle(void *handle)
{
	if (handle == DEVICE_HANDLE && device_opens > 0) {
		device_opens--;
		return 1;
	}
	stub_set_last_error(ERROR_INVALID_HANDLE);
	return 0;
}

int DeviceIoControl(void *handle, unsigned int code, void *in, unsigned int inlen, void *out, unsigned int outlen,
	unsigned int *returned, void *overlapped)
{
	int i, count;
	unsigned int ret = 0;
	if (handle != DEVICE_HANDLE || device_opens == 0 || !service_running("nhcDriverDevice")) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	pthread_mutex_lock(&handler_lock);
	count = handler_count;
	pthread_mutex_unlock(&handler_lock);
	for (i = 0; i < count; i++) {
		if (handlers[i](code, in, inlen, out, outlen, &ret)) {
			if (returned)
				*returned = ret;
			stub_set_last_error(0);
			return 1;
		}
	}
	if (returned)
		*returned = 0;
	stub_set_last_error(ERROR_INVALID_FUNCTION);
	return 0;
}
