/* Windows constants and internal helpers of the native stand-in library (not a Windows header). */
#ifndef NHC_WIN_H
#define NHC_WIN_H
#include <stdint.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

#define ERROR_SUCCESS                  0u
#define ERROR_INVALID_FUNCTION         1u
#define ERROR_FILE_NOT_FOUND           2u
#define ERROR_ACCESS_DENIED            5u
#define ERROR_INVALID_HANDLE           6u
#define ERROR_INVALID_PARAMETER        87u
#define ERROR_INSUFFICIENT_BUFFER      122u
#define ERROR_RESOURCE_DATA_NOT_FOUND  1812u
#define ERROR_RESOURCE_TYPE_NOT_FOUND  1813u
#define ERROR_RESOURCE_NAME_NOT_FOUND  1814u
#define ERROR_SERVICE_ALREADY_RUNNING  1056u
#define ERROR_SERVICE_DOES_NOT_EXIST   1060u
#define ERROR_SERVICE_NOT_ACTIVE       1062u
#define ERROR_SERVICE_MARKED_FOR_DELETE 1072u
#define ERROR_SERVICE_EXISTS           1073u

/* service.c: 1 while the named service is installed and running */
int service_running(const char *name);

/* stub.c: calls fn once for every machine section whose name starts with prefix */
void stub_each_section(const char *prefix, void (*fn)(const char *section));

/* a Windows path ("C:\x\y", "\x\y") as the Linux path Mono's IOMAP gives it ("/x/y") */
void stub_windows_path(const char *in, char *out, unsigned int size);

#endif
