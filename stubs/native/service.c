/* Stand-in for the Windows service control manager (advapi32: OpenSCManagerW, OpenServiceW,
 * CreateServiceW, ChangeServiceConfigW, StartServiceW, ControlService, DeleteService,
 * CloseServiceHandle). Services live in memory, seeded from `[service NAME]` sections of the
 * machine description (keys: type, start, binary, display, state = running|stopped). A kernel
 * driver service starts only when its binary file exists; the driver device opens only while
 * its service runs. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "stub.h"
#include "win.h"

#define SERVICE_STOPPED 1u
#define SERVICE_RUNNING 4u
#define SERVICE_CONTROL_STOP 1u
#define SC_MANAGER_HANDLE ((void *)(intptr_t)0x4E485343) /* 'NHSC' */

typedef struct service {
	char name[256], display[256], binary[1024];
	unsigned int type, start, state;
	int deleted;
	struct service *next;
} service;

typedef struct { unsigned int magic; service *svc; } service_handle;

typedef struct {
	unsigned int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
		dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

#define HANDLE_MAGIC 0x53525643u

static service *services;
static int seeded;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void stub_windows_path(const char *in, char *out, unsigned int size)
{
	unsigned int n = 0;
	if (in[0] && in[1] == ':')
		in += 2;
	for (; *in && n + 1 < size; in++)
		out[n++] = *in == '\\' ? '/' : *in;
	out[n] = 0;
}

static service *find(const char *name)
{
	service *s;
	for (s = services; s; s = s->next)
		if (!s->deleted && strcasecmp(s->name, name) == 0)
			return s;
	return NULL;
}

static service *add(const char *name)
{
	service *s = calloc(1, sizeof(service));
	snprintf(s->name, sizeof s->name, "%s", name);
	s->state = SERVICE_STOPPED;
	s->next = services;
	services = s;
	return s;
}

/* `[service NAME]` sections name services installed before the program starts. */
static void seed_section(const char *section)
{
	const char *v, *name = section + 8;
	service *s;
	if ((v = machine_get(section, "binary")) == NULL)
		return;
	s = add(name);
	snprintf(s->binary, sizeof s->binary, "%s", v);
	snprintf(s->display, sizeof s->display, "%s", (v = machine_get(section, "display")) ? v : name);
	s->type = (unsigned int)machine_get_u64(section, "type", 1);
	s->start = (unsigned int)machine_get_u64(section, "start", 0);
	v = machine_get(section, "state");
	s->state = v && strcasecmp(v, "running") == 0 ? SERVICE_RUNNING : SERVICE_STOPPED;
}

static void seed(void)
{
	if (seeded)
		return;
	seeded = 1;
	stub_each_section("service ", seed_section);
}

int service_running(const char *name)
{
	service *s;
	int r;
	pthread_mutex_lock(&lock);
	seed();
	s = find(name);
	r = s && s->state == SERVICE_RUNNING;
	pthread_mutex_unlock(&lock);
	return r;
}

static service *from_handle(void *h)
{
	service_handle *sh = h;
	if (h == NULL || h == INVALID_HANDLE_VALUE || h == SC_MANAGER_HANDLE || sh->magic != HANDLE_MAGIC)
		return NULL;
	return sh->svc;
}

static void *new_handle(service *s)
{
	service_handle *h = malloc(sizeof(service_handle));
	h->magic = HANDLE_MAGIC;
	h->svc = s;
	return h;
}

void *OpenSCManagerW(const unsigned short *machine, const unsigned short *database, unsigned int access)
{
	stub_set_last_error(0);
	return SC_MANAGER_HANDLE;
}

void *OpenServiceW(void *manager, const unsigned short *name, unsigned int access)
{
	char n[256];
	service *s;
	if (manager != SC_MANAGER_HANDLE) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	stub_wide_to_utf8(name, n, sizeof n);
	pthread_mutex_lock(&lock);
	seed();
	s = find(n);
	pthread_mutex_unlock(&lock);
	if (s == NULL) {
		stub_set_last_error(ERROR_SERVICE_DOES_NOT_EXIST);
		return NULL;
	}
	stub_set_last_error(0);
	return new_handle(s);
}

void *CreateServiceW(void *manager, const unsigned short *name, const unsigned short *display, unsigned int access,
	unsigned int type, unsigned int start, unsigned int error_control, const unsigned short *binary,
	const unsigned short *group, unsigned int *tag, const unsigned short *dependencies,
	const unsigned short *start_name, const unsigned short *password)
{
	char n[256];
	service *s;
	if (manager != SC_MANAGER_HANDLE) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	stub_wide_to_utf8(name, n, sizeof n);
	pthread_mutex_lock(&lock);
	seed();
	if (find(n)) {
		pthread_mutex_unlock(&lock);
		stub_set_last_error(ERROR_SERVICE_EXISTS);
		return NULL;
	}
	s = add(n);
	stub_wide_to_utf8(display ? display : name, s->display, sizeof s->display);
	stub_wide_to_utf8(binary, s->binary, sizeof s->binary);
	s->type = type;
	s->start = start;
	pthread_mutex_unlock(&lock);
	stub_set_last_error(0);
	return new_handle(s);
}

int ChangeServiceConfigW(void *handle, unsigned int type, unsigned int start, unsigned int error_control,
	const unsigned short *binary, const unsigned short *group, unsigned int *tag, const unsigned short *dependencies,
	const unsigned short *start_name, const unsigned short *password, const unsigned short *display)
{
	service *s = from_handle(handle);
	if (s == NULL || s->deleted) {
		stub_set_last_error(s ? ERROR_SERVICE_MARKED_FOR_DELETE : ERROR_INVALID_HANDLE);
		return 0;
	}
	pthread_mutex_lock(&lock);
	if (type != 0xFFFFFFFFu)
		s->type = type;
	if (start != 0xFFFFFFFFu)
		s->start = start;
	if (binary)
		stub_wide_to_utf8(binary, s->binary, sizeof s->binary);
	if (display)
		stub_wide_to_utf8(display, s->display, sizeof s->display);
	pthread_mutex_unlock(&lock);
	stub_set_last_error(0);
	return 1;
}

int StartServiceW(void *handle, unsigned int argc, const unsigned short **argv)
{
	char path[1024];
	struct stat st;
	service *s = from_handle(handle);
	if (s == NULL || s->deleted) {
		stub_set_last_error(s ? ERROR_SERVICE_MARKED_FOR_DELETE : ERROR_INVALID_HANDLE);
		return 0;
	}
	if (s->state == SERVICE_RUNNING) {
		stub_set_last_error(ERROR_SERVICE_ALREADY_RUNNING);
		return 0;
	}
	/* The driver image must be where the service points. */
	stub_windows_path(s->binary, path, sizeof path);
	if (stat(path, &st) != 0) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return 0;
	}
	s->state = SERVICE_RUNNING;
	stub_set_last_error(0);
	return 1;
}

int ControlService(void *handle, unsigned int control, SERVICE_STATUS *status)
{
	service *s = from_handle(handle);
	if (s == NULL) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	if (control != SERVICE_CONTROL_STOP) {
		stub_set_last_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	if (s->state != SERVICE_RUNNING) {
		stub_set_last_error(ERROR_SERVICE_NOT_ACTIVE);
		return 0;
	}
	s->state = SERVICE_STOPPED;
	if (status) {
		memset(status, 0, sizeof *status);
		status->dwServiceType = s->type;
		status->dwCurrentState = s->state;
	}
	stub_set_last_error(0);
	return 1;
}

int DeleteService(void *handle)
{
	service *s = from_handle(handle);
	if (s == NULL) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	if (s->deleted) {
		stub_set_last_error(ERROR_SERVICE_MARKED_FOR_DELETE);
		return 0;
	}
	s->deleted = 1;
	s->state = SERVICE_STOPPED;
	stub_set_last_error(0);
	return 1;
}

int CloseServiceHandle(void *handle)
{
	if (handle == SC_MANAGER_HANDLE)
		return 1;
	if (from_handle(handle) == NULL) {
		stub_set_last_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	((service_handle *)handle)->magic = 0;
	free(handle);
	return 1;
}
