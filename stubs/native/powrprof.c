/* Stand-in for the Windows power scheme API (powrprof): the XP processor policy of the power
 * schemes (CanUserWritePwrScheme, GetActivePwrScheme, Read/WriteProcessorPwrScheme,
 * SetActivePwrScheme), the Vista and later scheme settings (PowerGetActiveScheme,
 * PowerSetActiveScheme, PowerRead/Write AC/DC value and default indexes, PowerReadFriendlyName,
 * PowerReadDescription), LocalFree (kernel32) for the GUID PowerGetActiveScheme hands out, and
 * SHLoadIndirectString (shlwapi) for the "@file,-id" strings of the scheme registry keys.
 * State comes from stubs/machine/power.ini and lives in memory, so a write is read back:
 *   [power]                      can_user_write, xp_active_scheme, active_scheme (GUID)
 *   [power xp scheme N]          ac_dynamic_throttle, dc_dynamic_throttle (0..3)
 *   [power scheme GUID]          FriendlyName, Description, and per setting GUID
 *                                "SETTING = ac, dc" (value indexes), "SETTING default = ac, dc"
 *   [power indirect strings]     "@file,-id = text" */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "stub.h"
#include "win.h"

#define ERROR_MORE_DATA 234u

typedef struct { unsigned int d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;

/* PROCESSOR_POWER_POLICY_INFO, PROCESSOR_POWER_POLICY and MACHINE_PROCESSOR_POWER_POLICY */
typedef struct {
	unsigned int TimeCheck, DemoteLimit, PromoteLimit;
	unsigned char DemotePercent, PromotePercent, Spare[2];
	unsigned int Flags;
} PROCESSOR_POWER_POLICY_INFO;

typedef struct {
	unsigned int Revision;
	unsigned char DynamicThrottle, Spare[3];
	unsigned int Flags;
	unsigned int PolicyCount;
	PROCESSOR_POWER_POLICY_INFO Policy[3];
} PROCESSOR_POWER_POLICY;

typedef struct {
	unsigned int Revision;
	PROCESSOR_POWER_POLICY ProcessorPolicyAc, ProcessorPolicyDc;
} MACHINE_PROCESSOR_POWER_POLICY;

static void guid_text(const GUID *g, char *out)
{
	sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
		g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int parse_guid(const char *s, GUID *g)
{
	unsigned int b[8];
	int i;
	if (sscanf(s, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->d1, &g->d2, &g->d3,
		&b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
		return 0;
	for (i = 0; i < 8; i++)
		g->d4[i] = (unsigned char)b[i];
	return 1;
}

static void xp_section(unsigned int id, char *out)
{
	sprintf(out, "power xp scheme %u", id);
}

static void scheme_section(const GUID *scheme, char *out)
{
	char g[40];
	guid_text(scheme, g);
	sprintf(out, "power scheme %s", g);
}

/* A scheme exists when its section names it. */
static int scheme_exists(const char *section)
{
	return machine_get(section, "FriendlyName") != NULL || machine_get(section, "exists") != NULL;
}

/* ---- XP ---- */

unsigned char CanUserWritePwrScheme(void)
{
	return machine_get_u64("power", "can_user_write", 0) != 0;
}

unsigned char GetActivePwrScheme(unsigned int *id)
{
	const char *v = machine_get("power", "xp_active_scheme");
	if (v == NULL) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return 0;
	}
	*id = (unsigned int)strtoul(v, NULL, 0);
	return 1;
}

unsigned char ReadProcessorPwrScheme(unsigned int id, MACHINE_PROCESSOR_POWER_POLICY *policy)
{
	char section[64];
	xp_section(id, section);
	if (machine_get(section, "ac_dynamic_throttle") == NULL) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return 0;
	}
	memset(policy, 0, sizeof *policy);
	policy->Revision = 1;
	policy->ProcessorPolicyAc.Revision = 1;
	policy->ProcessorPolicyDc.Revision = 1;
	policy->ProcessorPolicyAc.DynamicThrottle = (unsigned char)machine_get_u64(section, "ac_dynamic_throttle", 0);
	policy->ProcessorPolicyDc.DynamicThrottle = (unsigned char)machine_get_u64(section, "dc_dynamic_throttle", 0);
	return 1;
}

unsigned char WriteProcessorPwrScheme(unsigned int id, MACHINE_PROCESSOR_POWER_POLICY *policy)
{
	char section[64], v[16];
	xp_section(id, section);
	if (!CanUserWritePwrScheme()) {
		stub_set_last_error(ERROR_ACCESS_DENIED);
		return 0;
	}
	if (machine_get(section, "ac_dynamic_throttle") == NULL) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return 0;
	}
	sprintf(v, "%u", policy->ProcessorPolicyAc.DynamicThrottle);
	machine_set(section, "ac_dynamic_throttle", v);
	sprintf(v, "%u", policy->ProcessorPolicyDc.DynamicThrottle);
	machine_set(section, "dc_dynamic_throttle", v);
	return 1;
}

unsigned char SetActivePwrScheme(unsigned int id, void *global, void *power)
{
	char section[64], v[16];
	xp_section(id, section);
	if (machine_get(section, "ac_dynamic_throttle") == NULL) {
		stub_set_last_error(ERROR_FILE_NOT_FOUND);
		return 0;
	}
	sprintf(v, "%u", id);
	machine_set("power", "xp_active_scheme", v);
	return 1;
}

/* ---- Vista and later ---- */

void *LocalFree(void *mem)
{
	free(mem);
	return NULL;
}

unsigned int PowerGetActiveScheme(void *root, GUID **active)
{
	const char *v = machine_get("power", "active_scheme");
	GUID g;
	if (v == NULL || !parse_guid(v, &g))
		return ERROR_FILE_NOT_FOUND;
	*active = malloc(sizeof(GUID));
	**active = g;
	return ERROR_SUCCESS;
}

unsigned int PowerSetActiveScheme(void *root, const GUID *scheme)
{
	char section[80], g[40];
	scheme_section(scheme, section);
	if (!scheme_exists(section))
		return ERROR_FILE_NOT_FOUND;
	guid_text(scheme, g);
	machine_set("power", "active_scheme", g);
	return ERROR_SUCCESS;
}

/* Reads one index pair "ac, dc" of a setting; def selects the default pair. */
static unsigned int read_index(const GUID *scheme, const GUID *setting, int def, int dc, unsigned int *value)
{
	char section[80], key[64];
	const char *v;
	unsigned int ac_value, dc_value;
	scheme_section(scheme, section);
	if (!scheme_exists(section))
		return ERROR_FILE_NOT_FOUND;
	guid_text(setting, key);
	if (def)
		strcat(key, " default");
	v = machine_get(section, key);
	if (v == NULL || sscanf(v, "%u , %u", &ac_value, &dc_value) != 2)
		return ERROR_FILE_NOT_FOUND;
	*value = dc ? dc_value : ac_value;
	return ERROR_SUCCESS;
}

static unsigned int write_index(const GUID *scheme, const GUID *setting, int dc, unsigned int value)
{
	char section[80], key[64], v[32];
	unsigned int ac_value = 0, dc_value = 0, def_ac, def_dc;
	scheme_section(scheme, section);
	if (!scheme_exists(section))
		return ERROR_FILE_NOT_FOUND;
	guid_text(setting, key);
	/* A setting the scheme has not written yet starts from its defaults. */
	if (machine_get(section, key) != NULL)
		sscanf(machine_get(section, key), "%u , %u", &ac_value, &dc_value);
	else if (read_index(scheme, setting, 1, 0, &def_ac) == ERROR_SUCCESS && read_index(scheme, setting, 1, 1, &def_dc) == ERROR_SUCCESS) {
		ac_value = def_ac;
		dc_value = def_dc;
	}
	if (dc)
		dc_value = value;
	else
		ac_value = value;
	sprintf(v, "%u, %u", ac_value, dc_value);
	machine_set(section, key, v);
	return ERROR_SUCCESS;
}

unsigned int PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int *value)
{
	return read_index(scheme, setting, 0, 0, value);
}

unsigned int PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int *value)
{
	return read_index(scheme, setting, 0, 1, value);
}

unsigned int PowerReadACDefaultIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int *value)
{
	return read_index(scheme, setting, 1, 0, value);
}

unsigned int PowerReadDCDefaultIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int *value)
{
	return read_index(scheme, setting, 1, 1, value);
}

unsigned int PowerWriteACValueIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int value)
{
	return write_index(scheme, setting, 0, value);
}

unsigned int PowerWriteDCValueIndex(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned int value)
{
	return write_index(scheme, setting, 1, value);
}

/* UTF-8 text into a UTF-16LE buffer with its terminator, in the Windows size protocol. */
static unsigned int copy_wide(const char *text, unsigned char *buffer, unsigned int *size)
{
	unsigned int n = 0, need, i = 0;
	unsigned short w[1024];
	while (text[i] && n < 1023) {
		unsigned int c = (unsigned char)text[i++];
		if (c >= 0xE0 && text[i] && text[i + 1]) {
			c = ((c & 0x0F) << 12) | ((text[i] & 0x3F) << 6) | (text[i + 1] & 0x3F);
			i += 2;
		} else if (c >= 0xC0 && text[i]) {
			c = ((c & 0x1F) << 6) | (text[i] & 0x3F);
			i++;
		}
		w[n++] = (unsigned short)c;
	}
	w[n++] = 0;
	need = n * 2;
	if (buffer == NULL) {
		*size = need;
		return ERROR_SUCCESS;
	}
	if (*size < need) {
		*size = need;
		return ERROR_MORE_DATA;
	}
	memcpy(buffer, w, need);
	*size = need;
	return ERROR_SUCCESS;
}

/* The name or description of a scheme (sub and setting NULL); other objects have none here. */
static unsigned int read_text(const GUID *scheme, const GUID *sub, const GUID *setting, const char *key, unsigned char *buffer, unsigned int *size)
{
	char section[80];
	const char *v;
	if (scheme == NULL || sub != NULL || setting != NULL)
		return ERROR_FILE_NOT_FOUND;
	scheme_section(scheme, section);
	v = machine_get(section, key);
	if (v == NULL)
		return ERROR_FILE_NOT_FOUND;
	return copy_wide(v, buffer, size);
}

unsigned int PowerReadFriendlyName(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned char *buffer, unsigned int *size)
{
	return read_text(scheme, sub, setting, "FriendlyName", buffer, size);
}

unsigned int PowerReadDescription(void *root, const GUID *scheme, const GUID *sub, const GUID *setting, unsigned char *buffer, unsigned int *size)
{
	return read_text(scheme, sub, setting, "Description", buffer, size);
}

/* ---- shlwapi ---- */

int SHLoadIndirectString(const unsigned short *source, unsigned short *out, unsigned int cch, void **reserved)
{
	char src[1024];
	const char *v;
	unsigned int size = cch * 2;
	stub_wide_to_utf8(source, src, sizeof src);
	if (src[0] != '@')
		v = src;
	else if ((v = machine_get("power indirect strings", src)) == NULL)
		return (int)0x80070716; /* HRESULT_FROM_WIN32(ERROR_RESOURCE_NAME_NOT_FOUND) */
	return copy_wide(v, (unsigned char *)out, &size) == ERROR_SUCCESS ? 0 : (int)0x8007007A; /* E_NOT_SUFFICIENT_BUFFER */
}
