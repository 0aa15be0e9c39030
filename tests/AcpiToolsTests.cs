using System;
using System.Collections.Generic;
using System.Linq;
using DORDEREX;
using NHC_DEFINITION.Sensors.Tree;
using Xunit;
using M = DORDEREX.Bridges.MenuCommand;
using S = DORDEREX.Bridges.StateCommand;
using Store = DORDEREX.Application.SettingsStore;

/// <summary>
/// Module 0x08 and the ACPI jobs behind it: virtual AML methods, thermal zones and the
/// firmware-table disassembly, on the stand-in's namespace and tables (stubs/machine/acpi.ini).
/// </summary>
public class AcpiToolsTests
{
	static AcpiToolsTests()
	{
		Session.Start();
	}

	static object Menu(M command, object argument)
	{
		Session.State(S.SetContext, argument);
		return Session.Menu(command);
	}

	static string Hex(byte[] aml) { return BitConverter.ToString(Interop.ErrorNotifier.AppendChecksum(aml)).Replace("-", ""); }

	// Two virtual methods as a plug-in declares them: AAAA returns 1, BBBB returns 3.
	public class TestMethods
	{
		public class AAAA
		{
			public static string SourceCode = "Method (AAAA, 0) { Return (One) }";
			public static string AMLCode = Hex(new byte[] { 0x00, 0xA4, 0x01 });
			public static string DateTimeInfo = "01.01.2020-00:00:00";
		}

		public class BBBB
		{
			public static string SourceCode = "Method (BBBB, 0) { Return (3) }";
			public static string AMLCode = Hex(new byte[] { 0x00, 0xA4, 0x0A, 0x03 });
			public static string DateTimeInfo = "01.01.2020-00:00:00";
		}
	}

	static int Run(string method)
	{
		int value = 0;
		Assert.True(Interop.Caches.ArrayHelpers.TryParseIndex(method, ref value), method + " did not run");
		return value;
	}

	[Fact]
	public void VirtualMethodsOfThePluginAreRegisteredAndExported()
	{
		object[] export = (object[])Menu(M.GetVirtualMethods, true);
		List<string> names = (List<string>)export[0];
		int index = names.IndexOf("ECTM");
		Assert.True(index >= 0);
		// the exported code carries its checksum again, as the plug-in declares it
		Assert.Equal("00A45C2F055F53425F504349304C5043424543305F544D5030763F", BitConverter.ToString(((List<byte[]>)export[2])[index]).Replace("-", ""));
		// registered with the driver: it returns the embedded controller's TMP0 (58 C)
		Assert.Equal(58, Run("ECTM"));
	}

	[Fact]
	public void NewerSavedCopyWinsTheMergeAndStaysSaved()
	{
		Type pluginType = Interop.Acpi.Registry2.TypeFilter.NhcMethodType;
		try
		{
			Store.LogWriter.cgr("ACPI", new List<string> { "AAAA" }, new List<string> { "Method (AAAA, 0) { Return (2) }" },
				new List<byte[]> { new byte[] { 0x00, 0xA4, 0x0A, 0x02 } }, new List<string> { "01.01.2025-00:00:00" }, Store.WriteMode.Direct);
			Interop.Acpi.Registry2.TypeFilter.NhcMethodType = typeof(TestMethods);
			Interop.ErrorNotifier.Load(true);

			Assert.Equal(2, Run("AAAA"));
			Assert.Equal(3, Run("BBBB"));
			List<string> names = null, sources = null, stamps = null;
			List<byte[]> codes = null;
			Store.LogWriter.cgp("ACPI", ref names, ref sources, ref codes, ref stamps, Store.ReadMode.Direct);
			Assert.Equal(new[] { "AAAA", "BBBB" }, names.OrderBy(n => n).ToArray());
			Assert.Equal("01.01.2025-00:00:00", stamps[names.IndexOf("AAAA")]);
		}
		finally
		{
			Store.LogWriter.cgr("ACPI", new List<string>(), new List<string>(), new List<byte[]>(), new List<string>(), Store.WriteMode.Direct);
			Interop.Acpi.Registry2.TypeFilter.NhcMethodType = pluginType;
			Interop.ErrorNotifier.Load(true);
		}
	}

	[Fact]
	public void ThermalZonesTheirTripPointsAndTheSavedActiveZone()
	{
		Assert.True((bool)Menu(M.GetThermalZoneActive, null));
		List<NHC_SENSOR_DESC_TREE_ROOT> zones = (List<NHC_SENSOR_DESC_TREE_ROOT>)Menu(M.GetThermalZones, null);
		int thm0 = zones.FindIndex(z => z.Name == "THM0"), thm1 = zones.FindIndex(z => z.Name == "THM1");
		Assert.True(thm0 >= 0 && thm1 >= 0);
		Dictionary<string, double> trips = zones[thm0].Entries.ToDictionary(e => e.Name, e => e.Value);
		Assert.Equal(104.8, trips["_CRT"], 3);
		Assert.Equal(89.8, trips["_PSV"], 3);
		Assert.Equal(5.0, trips["_TC2"], 3);

		int saved = (int)Menu(M.GetActiveThermalZone, null);
		try
		{
			Session.State(S.SetActiveThermalZone, thm1);
			Interop.BlockDecoder.ResetTemperature();
			Assert.Equal(45.0, (double)Menu(M.GetThermalZoneTemperature, null), 3);
			Assert.Equal(thm1, Store.ReadInt("ACPI", null, "ProcessorTermalZone", -1, -1, 100, Store.ReadMode.Direct));
			Session.State(S.SetActiveThermalZone, thm0);
			Interop.BlockDecoder.ResetTemperature();
			Assert.Equal(58.0, (double)Menu(M.GetThermalZoneTemperature, null), 3);
		}
		finally
		{
			Session.State(S.SetActiveThermalZone, saved);
		}
	}

	[Fact]
	public void TheModelsSensorZoneStaysChosenThroughTheWorkersReload()
	{
		Func<int> sensorZone = () => ((List<NHC_SENSOR_DESC_TREE_ROOT>)Menu(M.GetThermalZones, null))
			.FindIndex(z => z.Entries.Exists(e => e.Kind == NHC_SENSOR_DESC_TREE_ROOT.EntryKind.SensorTemperature));
		int sensor = sensorZone(), saved = (int)Menu(M.GetActiveThermalZone, null);
		Assert.True(sensor >= 0);
		try
		{
			Session.State(S.SetActiveThermalZone, sensor);
			// What the worker runs once a cycle.
			Interop.ReloadState();
			Interop.ReloadState();
			Assert.Equal(sensor, sensorZone());
			Assert.Equal(sensor, (int)Menu(M.GetActiveThermalZone, null));
		}
		finally
		{
			Session.State(S.SetActiveThermalZone, saved);
		}
	}

	[Fact]
	public void AFirmwareTemperatureCountsAgainOnceTheSensorEntryOverridingItGoes()
	{
		Func<int> thm1 = () => ((List<NHC_SENSOR_DESC_TREE_ROOT>)Menu(M.GetThermalZones, null)).Find(z => z.Name == "THM1").TemperatureIndex;
		int firmware = thm1();
		// the worker's reload would rebuild the zones in between
		bool taken = SemaphoreGuard.Enter();
		try
		{
			// the model's sensor (device 1, element _TMP) joined to the firmware zone THM1
			Interop.BlockDecoder.AddEntry("THM1", null, null, "_TMP", "EC", null, 1, 0);
			Assert.NotEqual(firmware, thm1());
			Interop.BlockDecoder.RemoveEntriesByHandle(1);
			Assert.Equal(firmware, thm1());
			Interop.BlockDecoder.AddEntry("THM1", null, null, "_TMP", "EC", null, 1, 0);
			Interop.BlockDecoder.PruneEmptyNodes();
			Assert.Equal(firmware, thm1());
		}
		finally
		{
			SemaphoreGuard.Exit(taken);
			// the model's own sensor zone comes back with a reload
			Session.State(S.State38, null);
		}
	}

	[Fact]
	public void FirmwareTablesAreDisassembledWithTheLinkedSsdt()
	{
		object[] result = (object[])Menu(M.DisassembleAcpiTables, false);
		List<string> signatures = (List<string>)result[0];
		List<string> sources = (List<string>)result[1];
		// the OEM table iasl cannot disassemble is left out; CPU0IST follows the SSDT that lists it
		Assert.Equal(new[] { "RSDT", "XSDT", "FACP", "FACS", "DSDT", "SSDT", "CPU0IST" }, signatures.ToArray());
		Assert.Contains("ThermalZone (THM0)", sources[4]);
		Assert.Contains("Name (_PSS, Package (0x04)", sources[6]);

		result = (object[])Menu(M.DisassembleAcpiTables, true);
		Assert.Equal(new[] { "DSDT", "SSDT", "CPU0IST" }, ((List<string>)result[0]).ToArray());
	}

	[Fact]
	public void StateReaderRefusesOtherCommands()
	{
		object value = null;
		Assert.False(HookController.TryDispatch((M)0x010800FFu, ref value));
		Assert.False(HookController.TryDispatchValue((S)0x020800FFu, 1));
	}
}
