using System;
using System.Linq;
using DORDEREX;
using NHC_DEFINITION;
using Xunit;

/// <summary>
/// The CPU jobs of module 0x05 (identification, feature decoder, clock, load, temperature, raw
/// registers, ACPI _PSS) against the machine description in machine\cpu.ini.
/// </summary>
public class CpuTests
{
	[Fact]
	public void IdentificationReadsTheDriverRecordAndTheRegistry()
	{
		CpuDefinition cpu = (CpuDefinition)Session.Menu(Bridges.MenuCommand.Menu024);
		Assert.Equal("GenuineIntel", cpu.Identity.VendorName);
		Assert.StartsWith("Example Mobile CPU @ 2.60GHz", cpu.Identity.BrandName);
		Assert.Equal(new uint[] { 6, 0x3A, 9 }, new[] { cpu.Identity.Family, cpu.Identity.Model, cpu.Identity.Stepping });
		Assert.Equal(1, cpu.Features.Sse2);
		Assert.Equal(1, cpu.Features.Intel.TurboBoost);
		Assert.Equal(2, cpu.Topology.Cores);
		Assert.Equal(4, Session.Menu(Bridges.MenuCommand.Menu021));
		Assert.Equal(2600, Session.Menu(Bridges.MenuCommand.Menu022));
	}

	[Fact]
	public void FeatureDecoderDecodesFieldsTablesAndConditions()
	{
		FeatureSet set = (FeatureSet)Session.Menu(Bridges.MenuCommand.Menu032);
		FeatureSet.FeatureFunction leaf1 = set.Functions.First(f => f.Input == "0x1");
		var eax = leaf1.Registers.First(r => r.Kind == FeatureSet.FeatureFunction.RegisterInfo.RegisterKind.Eax);
		Assert.Equal("10", eax.BitFields.First(b => b.Name == "Model").Value);
		Assert.Equal("3", eax.BitFields.First(b => b.Name == "Extended model").Value);
		// The extended family is shown only for family 0xF.
		Assert.DoesNotContain(eax.BitFields, b => b.Name == "Extended family");
		var edx = leaf1.Registers.First(r => r.Kind == FeatureSet.FeatureFunction.RegisterInfo.RegisterKind.Edx);
		// A decoded field with a description gets the text appended, one without takes it as description.
		Assert.Equal("1   (yes)", edx.BitFields.First(b => b.Name == "TSC").Value);
		Assert.Equal("yes", edx.BitFields.First(b => b.Name == "SSE2").Description);
		var vendor = set.Functions.First(f => f.Input == "0x0").Registers[1].BitFields[0];
		Assert.Equal("Genu", vendor.Value);
	}

	[Fact]
	public void ClockModeIsSavedAndEachModeMeasures()
	{
		object saved = Session.Menu(Bridges.MenuCommand.Menu028);
		try
		{
			foreach (int mode in new[] { 10, 11 })
			{
				Session.State(Bridges.StateCommand.State27, mode);
				Assert.Equal(mode, (int)Session.Menu(Bridges.MenuCommand.Menu028));
				Assert.Equal(mode, DORDEREX.Application.SettingsStore.ReadInt("Processor", null, "ClockCalculation", -1, DORDEREX.Application.SettingsStore.ReadMode.Cached));
				Hardware.Flush();
				object[] clock = (object[])Session.Menu(Bridges.MenuCommand.Menu027);
				Assert.InRange((int)clock[0], 2500, 2700);
			}
		}
		finally
		{
			Session.State(Bridges.StateCommand.State27, saved);
		}
	}

	[Fact]
	public void LoadGivesPerCpuSamplesAndHistory()
	{
		Hardware.Flush();
		object[] load = (object[])Session.Menu(Bridges.MenuCommand.Menu029);
		Assert.True((bool)load[0]);
		Assert.InRange((double)load[1], 0.0, 100.0);
		Assert.Equal(4, ((double[])load[2]).Length);
		var rows = (System.Collections.Generic.List<double[]>)Session.Menu(Bridges.MenuCommand.Menu030);
		Assert.Equal(5, rows.Count);
	}

	[Fact]
	public void TemperatureReadsEachCoreFromTheMsr()
	{
		Hardware.Flush();
		object[] reading = (object[])Session.Menu(Bridges.MenuCommand.Menu031);
		Assert.NotNull(reading);
		Assert.True((bool)reading[2]);
		Assert.Equal(new double[] { 50, 47 }, (double[])reading[3]);
	}

	[Fact]
	public void SensorReaderStaysWithinItsSlotsWhenTheCountIsUneven()
	{
		Session.Start();
		int count = Hardware.Cpu2.ProcessorCount;
		try
		{
			Hardware.Codecs.SensorReader.Peak();
			// Five processors over two slots: the step is 2, so cores 0, 2 and 4 would be read.
			Hardware.Cpu2.ProcessorCount = 5;
			Hardware.Codecs.SensorReader.Reset();
			Hardware.Codecs.SensorReader.Peak();
		}
		finally
		{
			Hardware.Cpu2.ProcessorCount = count;
			Hardware.Codecs.SensorReader.Reset();
		}
	}

	[Fact]
	public void RawRegisterServicesReadAndWriteMsrsAndCpuid()
	{
		Session.State(Bridges.StateCommand.SetContext, 0u);
		uint[] leaf0 = (uint[])Session.Menu(Bridges.MenuCommand.Menu034);
		Assert.Equal(0x756E6547u, leaf0[1]);

		Session.State(Bridges.StateCommand.SetContext, new uint[] { 0x1A2, 0x199 });
		object[] before = (object[])Session.Menu(Bridges.MenuCommand.Menu035);
		Assert.Equal(0x690000u, ((uint[])before[0])[0]);
		uint control = ((uint[])before[0])[1];
		try
		{
			Session.State(Bridges.StateCommand.RunFromArray, new uint[] { 0x199, 0x1800, 0 });
			Session.State(Bridges.StateCommand.SetContext, new uint[] { 0x1A2, 0x199 });
			object[] after = (object[])Session.Menu(Bridges.MenuCommand.Menu035);
			Assert.Equal(0x1800u, ((uint[])after[0])[1]);
		}
		finally
		{
			Session.State(Bridges.StateCommand.RunFromArray, new uint[] { 0x199, control, 0 });
		}
		// A write needs address, EAX and EDX for every register.
		Assert.False(HookController.TryDispatchValue(Bridges.StateCommand.RunFromArray, new uint[] { 0x199, 0x1800 }));
	}

	[Fact]
	public void AcpiPerformanceStatesAreReadAtStart()
	{
		DeviceDefinition settings = (DeviceDefinition)Session.Menu(Bridges.MenuCommand.Menu026);
		Assert.NotEmpty(settings.Definition.States);
		Assert.Equal(settings.Definition.Count, (uint)settings.Definition.States.Count);
		Assert.Equal(settings.Definition.States.Max(s => s.SortOrder), settings.Definition.MaxFrequency);
	}
}
