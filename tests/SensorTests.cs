using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DORDEREX;
using Xunit;
using BatteryStatus = NHC_DEFINITION.PowerTypes.BatteryStatus;
using PowerSource = NHC_DEFINITION.Power.PowerSource;
using SensorEntry = NHC_DEFINITION.MonitoringTypes.SensorEntry;
using SensorId = NHC_DEFINITION.MonitoringTypes.SensorId;
using SensorState = NHC_DEFINITION.MonitoringTypes.SensorState;

/// <summary>
/// Sensors, battery and power source, power events and the background worker. The machine's
/// battery (stubs/machine/battery.ini) holds 36000 of 48000 mWh and charges or discharges at
/// 12000 mW; a test that unplugs it, in memory or in that file, plugs it back in.
/// </summary>
public class SensorTests
{
	[DllImport("libnhcstub.so")]
	static extern void machine_set(string section, string key, string value);

	static void OnBattery(Action action)
	{
		Session.Start();
		machine_set("battery", "ac_online", "0");
		try { action(); }
		finally
		{
			machine_set("battery", "ac_online", "1");
			PowerModeHandler.HandlePowerMode(Microsoft.Win32.PowerModes.StatusChange);
		}
	}

	/// <summary>Sensors behind the registration flag: the flag is set for the action and set back.</summary>
	static void Unrestricted(Action action)
	{
		Session.Start();
		PowerSettings.flagObserver(false);
		try
		{
			SensorMonitor.Restart();
			action();
		}
		finally
		{
			PowerSettings.flagObserver(true);
			SensorMonitor.Restart();
		}
	}

	static List<SensorEntry> Sensors()
	{
		return (List<SensorEntry>)Session.Menu(Bridges.MenuCommand.Menu102);
	}

	static SensorEntry Find(SensorId id)
	{
		return Sensors().Find(entry => entry.Id == id);
	}

	/// <summary>The sensor's arguments go in as the context, as a host sends them.</summary>
	static double Value(SensorId id, int device = -1, int value = -1)
	{
		Session.State(Bridges.StateCommand.SetContext, new object[] { id, device, value });
		return (double)Session.Menu(Bridges.MenuCommand.GetSensorValue);
	}

	[Fact]
	public void Monitor2_ServesPowerSourceAndBattery()
	{
		Assert.Equal(PowerSource.AC, Session.Menu(Bridges.MenuCommand.GetPowerSource));
		BatteryStatus battery = (BatteryStatus)Session.Menu(Bridges.MenuCommand.GetBatteryStatus);
		Assert.True(battery.IsInitialized);
		Assert.False(battery.HasNoBattery);
		Assert.Equal(75, battery.ChargePercent);
		Assert.Equal(48000u, battery.FullChargeCapacity);
		Assert.Equal(36000u, battery.RemainingCapacity);
		// On line and charging.
		Assert.Equal(5u, battery.StatusFlags);
		Assert.Equal(12000, battery.Rate);
	}

	[Fact]
	public void PowerEvents_StatusChangeAndResumeRefreshMonitor2()
	{
		OnBattery(() =>
		{
			PowerModeHandler.HandlePowerMode(Microsoft.Win32.PowerModes.StatusChange);
			Assert.Equal(PowerSource.DC, Monitor2.CurrentMode);
			Assert.Equal(-12000, Monitor2.Snapshot.Rate);
			Assert.Equal(10800, Monitor2.Snapshot.RemainingTime);
			machine_set("battery", "ac_online", "1");
			PowerModeHandler.HandlePowerMode(Microsoft.Win32.PowerModes.Resume);
			Assert.Equal(PowerSource.AC, Monitor2.CurrentMode);
		});
	}

	[Fact]
	public void Scheduler_RefreshesPowerSourceAndSwitchesSupplyProfile()
	{
		List<string> profiles = Application.SettingsStore.ProfileManager.ProfileStore.Profiles;
		int[] supply = PowerSettings.PowerSupplyProfile.ReadValues();
		string battery = Session.Folder + "machine" + Path.DirectorySeparatorChar + "battery.ini";
		string text = File.ReadAllText(battery);
		Session.Start();
		Application.SettingsStore.ProfileManager.ProfileStore.Profiles = new List<string> { "Plugged", "Unplugged" };
		PowerSettings.flagObserver(false);
		try
		{
			PowerSettings.ApplyProfile(0);
			PowerSettings.PowerSupplyProfile.WriteValues(new int[] { 1, 0, 1 });
			// The adapter is unplugged: the machine description changes on disk and no call
			// follows; the worker notices the change within a cycle or two.
			File.WriteAllText(battery, text.Replace("ac_online = 1", "ac_online = 0"));
			Thread.Sleep(2500);
			Assert.Equal(PowerSource.DC, Monitor2.CurrentMode);
			Assert.Equal(1, PowerSettings.ActiveProfileIndex);
		}
		finally
		{
			File.WriteAllText(battery, text);
			PowerModeHandler.HandlePowerMode(Microsoft.Win32.PowerModes.StatusChange);
			PowerSettings.PowerSupplyProfile.WriteValues(supply);
			PowerSettings.flagObserver(true);
			Application.SettingsStore.ProfileManager.ProfileStore.Profiles = profiles;
		}
	}

	[Fact]
	public void SensorMonitor_ListsSensorsAndServesTheirValues()
	{
		Session.Start();
		// In a normal start only the clock sensor gets settings.
		List<SensorEntry> sensors = Sensors();
		Assert.Equal(SensorId.ProcessorClock, sensors[0].Id);
		Assert.NotEqual(SensorState.Unavailable, sensors[0].State);
		Assert.Equal(SensorState.Unavailable, Find(SensorId.BatteryCharge).State);
		Unrestricted(() =>
		{
			Assert.Equal(false, Session.Menu(Bridges.MenuCommand.GetCpuSensorsReady));
			SensorEntry charge = Find(SensorId.BatteryCharge);
			Assert.Equal(SensorState.Disabled, charge.State);
			Assert.Equal(75.0, Value(SensorId.BatteryCharge));
			Assert.Equal(48.0, Find(SensorId.BatteryCapacity).Maximum);
			double load = Value(SensorId.ProcessorLoad);
			Assert.InRange(load, 0.0, 100.0);
			Assert.InRange(Value(SensorId.FreePhysicalMemory), 1.0, Find(SensorId.FreePhysicalMemory).Maximum);
			SensorEntry acpi = Find(SensorId.AcpiValue);
			if (acpi != null)
				Value(SensorId.AcpiValue, acpi.DeviceIndex, acpi.ValueIndex);

			// State74 replaces the entry and saves it; monitoring can then be turned on.
			charge.State = SensorState.Enabled;
			charge.Zoom = 2.0;
			TestHost.Received.Clear();
			Session.State(Bridges.StateCommand.State74, new object[] { charge, false, true });
			Assert.Contains("SetFlag False", TestHost.Received);
			Session.State(Bridges.StateCommand.SetMonitoringEnabled, true);
			Assert.Equal(true, Session.Menu(Bridges.MenuCommand.GetMonitoringEnabled));

			// The saved settings come back on the next build.
			SensorMonitor.Restart();
			Assert.Equal(2.0, Find(SensorId.BatteryCharge).Zoom);
			Assert.Equal(SensorState.Enabled, Find(SensorId.BatteryCharge).State);

			charge = Find(SensorId.BatteryCharge);
			charge.State = SensorState.Disabled;
			charge.Zoom = 1.0;
			Session.State(Bridges.StateCommand.State74, new object[] { charge, false, false });
			Session.State(Bridges.StateCommand.SetMonitoringEnabled, false);
		});
	}
}
