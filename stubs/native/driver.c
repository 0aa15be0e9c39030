/* Stand-in for the kernel driver nhcDriver.sys (its version request) and for the kernel32
 * resource calls that read the driver image out of the host executable (LoadLibraryExW,
 * FreeLibrary, FindResourceW, LoadResource, SizeofResource). Any existing *.exe loaded as a
 * data file carries the resource named in driver.ini ([driver] resource / resource_type): a
 * blank placeholder image of [driver] image_size bytes. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "stub.h"
#include "win.h"

#define MODULE_MAGIC 0x4D4F4455u
#define RESOURCE_HANDLE ((void *)(intptr_t)0x4E485253) /* 'NHRS' */

typedef struct { unsigned int magic; } module;

static unsigned char *image;
static unsigned int image_size;

/* Query / GetVersion: out {version} */
static int driver_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned)
{
	if (code != IOCTL_NHC_QUERY || inlen < 4 || *(const unsigned int *)in != NHC_CMD_GET_VERSION)
		return 0;
	if (outlen < 4)
		return 0;
	*(unsigned int *)out = (unsigned int)machine_get_u64("driver", "version", 0);
	*returned = 4;
	return 1;
}

static void __attribute__((constructor)) reg(void)
{
	register_ioctl(driver_ioctl);
	/* Windows has %SystemRoot%\System32\drivers; under Mono Environment.SystemDirectory is
	 * empty, so the code's drivers folder maps to /drivers. */
	mkdir("/drivers", 0755);
}

static int name_is(const unsigned short *w, const char *name)
{
	char buf[256];
	/* MAKEINTRESOURCE ids are below 0x10000 and name no string resource. */
	if ((uintptr_t)w < 0x10000 || name == NULL)
		return 0;
	return strcasecmp(stub_wide_to_utf8(w, buf, sizeof buf), name) == 0;
}

void *LoadLibraryExW(const unsigned short *file, void *reserved, unsigned int flags)
{
	char name[4096], path[4096];
	struct stat st;
	size_t n;
	module *m;
	stub_wide_to_utf8(file, name, sizeof name);
	stub_windows_path(name, path, sizeof path);
	n = strlen(path);
	if (stat(path, &st) != 0 || !S_ISREG(st.st_mode)) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return NULL;
	}
	if (n < 4 || strcasecmp(path + n - 4, ".exe") != 0) {
		stub_set_last_error(ERROR_RESOURCE_DATA_NOT_FOUND);
		return NULL;
	}
	m = malloc(sizeof(module));
	m->magic = MODULE_MAGIC;
	stub_set_last_error(0);
	return m;
}

int FreeLibrary(void *handle)
{
	module *m = handle;
	if (m == NULL || m->magic != MODULE_MAGIC) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	m->magic = 0;
	free(m);
	return 1;
}

void *FindResourceW(void *handle, const unsigned short *name, const unsigned short *type)
{
	module *m = handle;
	if (m == NULL || m->magic != MODULE_MAGIC) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	if (!name_is(type, machine_get("driver", "resource_type"))) {
		stub_set_last_error(ERROR_RESOURCE_TYPE_NOT_FOUND);
		return NULL;
	}
	if (!name_is(name, machine_get("driver", "resource"))) {
		stub_set_last_error(ERROR_RESOURCE_NAME_NOT_FOUND);
		return NULL;
	}
	return RESOURCE_HANDLE;
}

void *LoadResource(void *handle, void *resource)
{
	if (resource != RESOURCE_HANDLE) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	if (image == NULL) {
		image_size = (unsigned int)machine_get_u64("driver", "image_size", 0);
		image = calloc(image_size ? image_size : 1, 1);
	}
	return image;
}

unsigned int SizeofResource(void *handle, void *resource)
{
	if (resource != RESOURCE_HANDLE) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	return (unsigned int)machine_get_u64("driver", "image_size", 0);
}
