using System;
using System.IO;
using System.Linq;
using DORDEREX;
using NHC_DEFINITION;
using Xunit;
using PowerStates = NHC_DEFINITION.Definitions.PowerStates;

/// <summary>
/// CPU performance control: the plug-in built from the CPU description, and the P-state table.
/// </summary>
public class CpuControlTests
{
	static string Xml { get { return Session.Folder + "cpu" + Path.DirectorySeparatorChar + "processor.xml"; } }
	static string Dll { get { return Path.ChangeExtension(Xml, ".dll"); } }

	static Core.TableRow Row(uint multiplierId)
	{
		return Hardware.ConfigRoot.Processor.Performance.Table.Entries.First(row => row.MultiplierId == multiplierId);
	}

	static int Index(uint multiplierId)
	{
		return Hardware.ConfigRoot.Processor.Performance.Table.Entries.FindIndex(row => row.MultiplierId == multiplierId);
	}

	static uint[] Saved(uint multiplierId)
	{
		return DORDEREX.Application.SettingsStore.ReadUInt("ProcessorControl", new[] { "PerformanceTable" }, "MultiplierId_" + multiplierId,
			new uint[] { 9, 99 }, new[] { "Enabled", "VoltageId" }, new uint[] { 0, 0 }, new uint[] { 99, 99 }, DORDEREX.Application.SettingsStore.ReadMode.Cached);
	}

	static uint Msr(uint address)
	{
		uint low = 0, high = 0;
		Assert.True(DriverDeviceState.Io.TryRead(address, ref low, ref high, -1));
		return low;
	}

	/// <summary>Rewrites the description, reloads it, and puts both back afterwards.</summary>
	static void WithDescription(Func<string, string> edit, Action check)
	{
		string original = File.ReadAllText(Xml);
		try
		{
			File.WriteAllText(Xml, edit(original));
			File.SetLastWriteTimeUtc(Xml, DateTime.UtcNow.AddMinutes(1));
			Hardware.Cpu.CpuControlLoader.Load();
			check();
		}
		finally
		{
			File.WriteAllText(Xml, original);
			File.SetLastWriteTimeUtc(Xml, DateTime.UtcNow.AddMinutes(2));
			Assert.True(Hardware.Cpu.CpuControlLoader.Load());
			Assert.True(Hardware.Cpu.CpuPerformanceControl.Load());
		}
	}

	[Fact]
	public void StartBuildsThePluginFromTheEndOfTheBaseChain()
	{
		Core core = (Core)Session.Menu(Bridges.MenuCommand.Menu025);
		Assert.True(core.IsLoaded);
		Assert.Equal("RatioVid", core.CpuClass.Name);
		Assert.True(File.Exists(Dll));
		// The temperature snippet reads TjMax (105) through CPU.MSR.Read; the custom function sets the bus.
		Assert.Equal(50.0, Hardware.Cpu.CodeGenerator.OverrideStep(55.0));
		Assert.Equal("100MHz", core.CpuProfile.Bus);
		// Fractional decode limits and steps stay as written (0.7 V .. 1.4875 V in 0.0125 V steps).
		Assert.Equal(0.0125, core.CpuSection.Performance.Voltage.Step);
		Assert.Equal(1.2, core.CpuSection.Performance.Voltage.ToValue(40), 6);
		Assert.Equal(new uint[] { 26, 25, 24 }, core.Processor.Performance.Table.Entries.Take(3).Select(row => row.MultiplierId));
	}

	[Fact]
	public void ThePluginIsRebuiltOnlyWhenTheDescriptionIsNewer()
	{
		Session.Start();
		File.SetLastWriteTimeUtc(Xml, DateTime.UtcNow.AddHours(-2));
		File.SetLastWriteTimeUtc(Dll, DateTime.UtcNow.AddHours(-1));
		Assert.True(Hardware.Cpu.CpuControlLoader.Load());
		Assert.True(File.GetLastWriteTimeUtc(Dll) < DateTime.UtcNow.AddMinutes(-30));
		File.SetLastWriteTimeUtc(Xml, DateTime.UtcNow);
		Assert.True(Hardware.Cpu.CpuControlLoader.Load());
		Assert.True(File.GetLastWriteTimeUtc(Dll) > DateTime.UtcNow.AddMinutes(-30));
		Assert.True(Hardware.Cpu.CodeGenerator.IsLoaded);
	}

	[Fact]
	public void ForbiddenSnippetsAreRejectedWithTheirReason()
	{
		Assert.False(Hardware.Cpu.PreProcessor.ValidateSource("System.IO.File.Delete(\"x\");"));
		Assert.EndsWith("System.IO", Hardware.Cpu.PreProcessor.LastError);
		Assert.False(Hardware.Cpu.PreProcessor.ValidateSource("unsafe { value = 0; }"));
		Assert.EndsWith("unsafe", Hardware.Cpu.PreProcessor.LastError);
		Assert.False(Hardware.Cpu.PreProcessor.ValidateSource("global::CPU.MSR.Write(1, 0, 8, 0, 0);"));
		Assert.EndsWith("global", Hardware.Cpu.PreProcessor.LastError);
		// Allowed: plain System value types and Math, a keyword inside a string, a forbidden word in a comment.
		Assert.True(Hardware.Cpu.PreProcessor.ValidateSource("value = System.Math.Abs(value); string s = \"unsafe\"; /* unsafe */"));
		Assert.Null(Hardware.Cpu.PreProcessor.LastError);
		// Comment marks and quotes inside strings, char literals and comments hide no code after them.
		foreach (string code in new[] { "s = \"a//b\"; unsafe { }", "c = '\"'; unsafe { }", "s = \"a\\\"b\"; unsafe { }",
			"s = \"*/\"; /* it's */ unsafe { }", "value = 1; // note\nunsafe { }" })
		{
			Assert.False(Hardware.Cpu.PreProcessor.ValidateSource(code), code);
			Assert.False(Hardware.Cpu.PreProcessor.ValidateStream(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(code)))), code);
		}
	}

	[Fact]
	public void ForbiddenAndFailingSnippetsReachTheUserAndBuildNoPlugin()
	{
		Session.Start();
		string error = Path.ChangeExtension(Xml, ".error.txt");
		WithDescription(xml => xml.Replace("value = CPU.MSR.Read(0x1A2, CPU.EAX, 8, 16) - value;", "value = undefinedName;"), () =>
		{
			Assert.False(Hardware.Cpu.CodeGenerator.IsLoaded);
			Assert.Contains("undefinedName", File.ReadAllText(error));
			Assert.Equal(55.0, Hardware.Cpu.CodeGenerator.OverrideStep(55.0));
		});
		WithDescription(xml => xml.Replace("value = CPU.MSR.Read(0x1A2, CPU.EAX, 8, 16) - value;", "System.Environment.Exit(0);"), () =>
		{
			Assert.False(Hardware.Cpu.CodeGenerator.IsLoaded);
			Assert.Contains("System.Environment", File.ReadAllText(error));
		});
		Assert.False(File.Exists(error));
		Assert.True(Hardware.Cpu.CodeGenerator.IsLoaded);
	}

	[Fact]
	public void ASnippetWithAWarningABackslashAndSeveralLinesBuildsThePlugin()
	{
		Session.Start();
		var custom = new Hardware.Cpu.CpuControlLoader.CustomFunctions { HasFunctions = true };
		custom.Functions.Add("int unused;\nCPU.Processor.Info.text = \"C:\\\\\";");
		string dll = Path.ChangeExtension(Dll, null) + "-snippet.dll";
		try
		{
			Assert.True(Hardware.Cpu.CodeGenerator.Load(new Hardware.Cpu.CpuControlLoader.BoundsSettings(), new Hardware.Cpu.CpuControlLoader.CpuControlState(),
				custom, Path.GetDirectoryName(dll), Path.GetFileNameWithoutExtension(dll)));
			Assert.Equal("C:\\", Hardware.ConfigRoot.CpuProfile.Text);
		}
		finally
		{
			File.Delete(dll);
			Assert.True(Hardware.Cpu.CpuControlLoader.Load());
		}
	}

	[Fact]
	public void ARangeWhoseStepsDoNotMatchItsIdsIsRejected()
	{
		Session.Start();
		WithDescription(xml => xml.Replace("upperLimit=\"1.4875\"", "upperLimit=\"1.5\""), () =>
			Assert.False(Hardware.Cpu.CpuPerformanceControl.Load()));
		WithDescription(xml => xml.Replace("step=\"1\" stepId=\"1\"", "step=\"1\" stepId=\"0\""), () =>
			Assert.False(Hardware.Cpu.CpuPerformanceControl.Load()));
	}

	[Fact]
	public void Menu033ScalesPowerWithTheSquareOfTheVoltage()
	{
		Session.State(Bridges.StateCommand.SetContext, new PowerStates.FrequencyState { VoltageId = 40, DefaultVoltageId = 44, DefaultVoltage = 35000 });
		Assert.Equal(32256u, Session.Menu(Bridges.MenuCommand.Menu033));
		object result = null;
		Session.State(Bridges.StateCommand.SetContext, 40u);
		Assert.False(HookController.TryDispatch(Bridges.MenuCommand.Menu033, ref result));
	}

	[Fact]
	public void ValidateStateChangesARowAppliesTheListAndSavesTheRow()
	{
		Session.Start();
		try
		{
			Session.State(Bridges.StateCommand.ValidateState, new PowerStates.CoreState { Index = Index(20), Enabled = 1, VoltageId = 40 });
			Assert.Equal(40u, Row(20).VoltageId);
			Assert.Equal(new uint[] { 1, 40 }, Saved(20));
			Assert.Contains(Hardware.Settings.Active.Entries, entry => entry.ControlValue == (20 << 8 | 40));
			Assert.Equal((uint)Hardware.Settings.Active.Entries.Count, Hardware.Settings.Active.Count);
			Assert.False(HookController.TryDispatchValue(Bridges.StateCommand.ValidateState, new PowerStates.CoreState { Index = 99 }));
		}
		finally
		{
			Session.Signal(Bridges.PlayerCommand.SyncStates);
		}
	}

	[Fact]
	public void CommitStateRunsOneStateAndSyncStatesRestoresTheDefaults()
	{
		Session.Start();
		Session.State(Bridges.StateCommand.CommitState, new PowerStates.CoreState { Index = Index(16), VoltageId = 30 });
		Assert.Equal(1u, Hardware.Settings.Active.Count);
		Session.Signal(Bridges.PlayerCommand.SyncStates);
		Assert.Equal(Hardware.Settings.Definition.Count, Hardware.Settings.Active.Count);
		Assert.Equal(Hardware.Settings.Definition.States[0].ControlValue & 0xFFFF, Msr(0x199) & 0xFFFF);
		Assert.All(Hardware.ConfigRoot.Processor.Performance.Table.Entries, row => Assert.Equal(row.DefaultEnabled, row.Enabled));
	}

	[Fact]
	public void ValidateStateListAndReloadStatesApplyTheTable()
	{
		Session.Start();
		try
		{
			PowerStates.StateList list = new PowerStates.StateList();
			list.States.Add(new PowerStates.CoreState { Index = Index(20), Enabled = 1, VoltageId = Row(20).DefaultVoltageId });
			list.States.Add(new PowerStates.CoreState { Index = Index(14), Enabled = 1, VoltageId = Row(14).DefaultVoltageId });
			Session.State(Bridges.StateCommand.ValidateStateList, list);
			Assert.Equal(1u, Saved(14)[0]);
			Row(14).Enabled = 0;
			Session.Signal(Bridges.PlayerCommand.ReloadStates);
			Assert.Contains(Hardware.Settings.Active.Entries, entry => (entry.ControlValue >> 8 & 0xFF) == 20);
			Assert.DoesNotContain(Hardware.Settings.Active.Entries, entry => (entry.ControlValue >> 8 & 0xFF) == 14);
		}
		finally
		{
			Session.Signal(Bridges.PlayerCommand.SyncStates);
		}
	}

	[Fact]
	public void TheMeasuredClockFollowsTheCommittedRatioOnEveryCycle()
	{
		Session.Start();
		object saved = Session.Menu(Bridges.MenuCommand.Menu028);
		try
		{
			Session.State(Bridges.StateCommand.State27, 0);
			// Below the base ratio the counters' ratio is under 1; at the base ratio it is 1.
			foreach (uint ratio in new uint[] { 25, 26 })
			{
				Session.State(Bridges.StateCommand.CommitState, new PowerStates.CoreState { Index = Index(ratio), VoltageId = Row(ratio).DefaultVoltageId });
				for (int cycle = 0; cycle < 8; cycle++)
				{
					Hardware.Flush();
					Assert.Equal((int)ratio * 100, (int)((object[])Session.Menu(Bridges.MenuCommand.Menu027))[0]);
				}
			}
		}
		finally
		{
			Session.State(Bridges.StateCommand.State27, saved);
			Session.Signal(Bridges.PlayerCommand.SyncStates);
		}
	}

	[Fact]
	public void ARowsPowerComesFromTheMultiplierFieldOfTheStatesControl()
	{
		Session.Start();
		ulong control = Hardware.Settings.Definition.States[0].ControlValue;
		try
		{
			// Bit 20 lies outside the multiplier field (bits 8-15).
			Hardware.Settings.Definition.States[0].ControlValue = 0x101A2C;
			Assert.True(Hardware.Cpu.CpuPerformanceControl.Load());
			Assert.Equal(35000u, Row(26).BasePower);
		}
		finally
		{
			Hardware.Settings.Definition.States[0].ControlValue = control;
			Assert.True(Hardware.Cpu.CpuPerformanceControl.Load());
			Session.Signal(Bridges.PlayerCommand.SyncStates);
		}
	}

	[Fact]
	public void TheSavedTableIsReadBackWhenTheTableIsBuilt()
	{
		Session.Start();
		try
		{
			DORDEREX.Application.SettingsStore.WriteUInt("ProcessorControl", new[] { "PerformanceTable" }, "MultiplierId_18", new uint[] { 1, 33 },
				new[] { "Enabled", "VoltageId" }, DORDEREX.Application.SettingsStore.WriteMode.Cached);
			Assert.True(Hardware.Cpu.CpuPerformanceControl.Load());
			Assert.Equal(1u, Row(18).Enabled);
			Assert.Equal(33u, Row(18).VoltageId);
			Assert.Contains(Hardware.Settings.Active.Entries, entry => entry.ControlValue == (18 << 8 | 33));
		}
		finally
		{
			Session.Signal(Bridges.PlayerCommand.SyncStates);
		}
	}
}
