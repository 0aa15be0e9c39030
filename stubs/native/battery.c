/* Stand-in for the Windows power-status and battery calls: GetSystemPowerStatus (kernel32)
 * and CallNtPowerInformation(SystemBatteryState) (powrprof), answered from [battery] in
 * stubs/machine/battery.ini, read again when that file changes (the adapter plugged in or out).
 * Charging/discharging, percent and remaining time are worked out
 * from the power source, capacities and rate there. */
#include <string.h>
#include "stub.h"

typedef struct {
	unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
	int BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

typedef struct {
	unsigned char AcOnLine, BatteryPresent, Charging, Discharging, Spare1[3], Tag;
	unsigned int MaxCapacity, RemainingCapacity;
	int Rate;
	unsigned int EstimatedTime, DefaultAlert1, DefaultAlert2;
} SYSTEM_BATTERY_STATE;

#define SystemBatteryState 5
#define STATUS_SUCCESS 0u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u

static long long battery_stamp;

static void read_battery(SYSTEM_BATTERY_STATE *b)
{
	unsigned long long full, left, rate;
	machine_reload("battery.ini", &battery_stamp);
	memset(b, 0, sizeof *b);
	b->AcOnLine = machine_get_u64("battery", "ac_online", 1) != 0;
	b->BatteryPresent = machine_get_u64("battery", "present", 1) != 0;
	b->EstimatedTime = 0xFFFFFFFFu;
	if (!b->BatteryPresent)
		return;
	full = machine_get_u64("battery", "full_capacity", 0);
	left = machine_get_u64("battery", "remaining_capacity", 0);
	rate = machine_get_u64("battery", "rate", 0);
	if (left > full)
		left = full;
	b->MaxCapacity = (unsigned int)full;
	b->RemainingCapacity = (unsigned int)left;
	b->DefaultAlert1 = (unsigned int)(full / 10);
	b->DefaultAlert2 = (unsigned int)(full / 20);
	if (b->AcOnLine) {
		b->Charging = left < full && rate > 0;
		b->Rate = b->Charging ? (int)rate : 0;
	} else {
		b->Discharging = 1;
		b->Rate = -(int)rate;
		if (rate > 0)
			b->EstimatedTime = (unsigned int)(left * 3600 / rate);
	}
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
	SYSTEM_BATTERY_STATE b;
	read_battery(&b);
	memset(s, 0, sizeof *s);
	s->ACLineStatus = (unsigned char)machine_get_u64("battery", "ac_online", 1);
	s->BatteryLifeTime = -1;
	s->BatteryFullLifeTime = -1;
	if (!b.BatteryPresent || b.MaxCapacity == 0) {
		s->BatteryFlag = b.BatteryPresent ? 255 : 128;
		s->BatteryLifePercent = 255;
		return 1;
	}
	s->BatteryLifePercent = (unsigned char)((unsigned long long)b.RemainingCapacity * 100 / b.MaxCapacity);
	s->BatteryFlag = s->BatteryLifePercent > 66 ? 1 : (s->BatteryLifePercent < 5 ? 4 : (s->BatteryLifePercent < 33 ? 2 : 0));
	if (b.Charging)
		s->BatteryFlag |= 8;
	if (b.Discharging && b.Rate < 0) {
		s->BatteryLifeTime = (int)b.EstimatedTime;
		s->BatteryFullLifeTime = (int)((unsigned long long)b.MaxCapacity * 3600 / (unsigned int)-b.Rate);
	}
	return 1;
}

unsigned int CallNtPowerInformation(int level, void *in, unsigned int inlen, void *out, unsigned int outlen)
{
	(void)in; (void)inlen;
	if (level != SystemBatteryState)
		return STATUS_INVALID_PARAMETER;
	if (out == NULL || outlen < sizeof(SYSTEM_BATTERY_STATE))
		return STATUS_BUFFER_TOO_SMALL;
	read_battery((SYSTEM_BATTERY_STATE *)out);
	return STATUS_SUCCESS;
}
