using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using DORDEREX;
using NHC_DEFINITION.Shared.Acpi.Trace;
using Xunit;
using Device = NHC_DEFINITION.ฑ.ฐ.ฏ;
using Flags = NHC_DEFINITION.ฑ.ฐ.__n5015569f0fd7101ab9f65840;
using M = DORDEREX.Bridges.MenuCommand;
using S = DORDEREX.Bridges.StateCommand;

/// <summary>
/// ACPI control (module 0x07): the model plug-in loaded at start from acpi\Contoso.xml and
/// Contoso.cs, and the AcpiAccessor commands, on the stand-in's ACPI namespace.
/// </summary>
public class AcpiTests
{
	static AcpiTests()
	{
		Session.Start();
	}

	// A menu command takes its argument from the context the host set before it.
	static object Menu(M command, object argument = null)
	{
		Session.State(S.SetContext, argument);
		return Session.Menu(command);
	}

	static Device[] Devices() { return (Device[])Menu(M.Menu049); }

	// the fan level as the embedded controller holds it
	static int Fans()
	{
		int value = -1;
		Assert.True(Interop.Caches.ReadModeHandler("\\_SB.PCI0.LPCB.EC0.FANS", ref value, 1, 0, 8));
		return value;
	}

	[Fact]
	public void ModelPluginIsCompiledLoadedAndItsDevicesBuilt()
	{
		Assert.True((bool)Session.Menu(M.Menu043));
		Assert.True(File.Exists(Session.Folder + "acpi" + Path.DirectorySeparatorChar + "Contoso.dll"));
		string[] identity = (string[])Session.Menu(M.Menu045);
		Assert.Equal(new[] { "Contoso", "NB14", "Contoso.cs", "NB14" }, new[] { identity[0], identity[1], identity[2], identity[3] });
		Assert.NotNull(identity[4]);
		Assert.Equal("NB14", ((string[])Session.Menu(M.Menu046))[3]);
		Assert.Equal(2, (int)Session.Menu(M.Menu047));
		Device fan = Devices()[0];
		Assert.Equal("FAN", fan.ๅ.ӛ);
		Assert.Equal("LEVEL", fan.ๅ.__n3af242a15d4b9d3bb2e4b13f[0].ӛ);
		Assert.Equal(7.0, fan.ๅ.__n3af242a15d4b9d3bb2e4b13f[0].Ⴎ.Ⴒ);
		// the getter ran at start and read the temperature of the embedded controller
		Assert.True((double)Menu(M.Menu050, new[] { 1, 0 }) > 0);
	}

	[Fact]
	public void AcpiControlCanBeDisabledAndEnabledAgain()
	{
		Session.State(S.State31, new object[] { 0, 0, 6.0 });
		Session.State(S.State30, false);
		Assert.False((bool)Session.Menu(M.Menu042));
		Assert.Equal((Flags)0, ((Flags)Session.Menu(M.Menu044)) & Flags.Enabled);
		// releasing closed the fan device
		Assert.Equal(0, Fans());
		Session.State(S.State30, true);
		Assert.True((bool)Session.Menu(M.Menu042));
		Assert.True((bool)Session.Menu(M.Menu043));
		Assert.Equal(2, (int)Session.Menu(M.Menu047));
		Assert.Equal(6, Fans());
	}

	[Fact]
	public void ListsAndValuesAnswerForValidIndexesOnly()
	{
		Assert.Equal("FAN", ((Device)Menu(M.Menu048, 0)).ๅ.ӛ);
		Assert.Null(Menu(M.Menu048, 5));
		Assert.Null(Menu(M.Menu050, new[] { 0, 3 }));
		Assert.Single((double[])Menu(M.Menu051, 0));
		Assert.Null(Menu(M.Menu051, -1));
		Assert.Equal("EC fan", Menu(M.Menu052, 0));
		Assert.Null(Menu(M.Menu052, 1));
	}

	[Fact]
	public void ElementValueIsWrittenAndStoredAndADisabledDeviceIsClosed()
	{
		Session.State(S.State31, new object[] { 0, 0, 5.0 });
		Assert.Equal(5, Fans());
		// a reload applies the stored value and the getter reads it back from the namespace
		Session.State(S.State38, null);
		Assert.Equal(5.0, (double)Menu(M.Menu050, new[] { 0, 0 }));

		Session.State(S.State32, new[] { 0, 0 });
		Assert.False(Devices()[0].ๅ.ݢ);
		Assert.Equal(0, Fans());
		Session.State(S.State32, new[] { 0, 1 });
		Assert.True(Devices()[0].ๅ.ݢ);
		Assert.Equal(5, Fans());
		Assert.False(HookController.TryDispatchValue(S.State32, new[] { 9, 1 }));
	}

	[Fact]
	public void TraceRecordsTheCallsOnlyWhileActive()
	{
		Session.State(S.State33, true);
		Session.State(S.State34, true);
		try
		{
			int start = ((TraceEntry[])Menu(M.Menu057, 0)).Length;
			Session.State(S.State31, new object[] { 0, 0, 4.0 });
			TraceEntry[] entries = (TraceEntry[])Menu(M.Menu057, start);
			Assert.Contains(entries, e => e.Id == HookId.FieldWrite && e.Success && e.Value == 4);
			Assert.Contains(entries, e => e.Id == HookId.AcpiCallFunction && e.Names.EndsWith("FAN.LEVEL.NHC_WRITE"));
			Assert.True(((Flags)Session.Menu(M.Menu044)).HasFlag(Flags.StateReady));

			Session.State(S.State36, true);
			start += entries.Length;
			Session.State(S.State31, new object[] { 0, 0, 3.0 });
			Assert.Empty((TraceEntry[])Menu(M.Menu057, start));
		}
		finally
		{
			Session.State(S.State36, false);
			Session.State(S.State34, false);
		}
	}

	static int validations;

	public static bool ThrowsOnce()
	{
		if (validations++ == 0)
			throw new InvalidOperationException();
		return true;
	}

	[Fact]
	public void PollingGoesOnAfterAValidatorThrows()
	{
		Interop.Acpi.AcpiDevice.Devices[1].ValidatorMethod = typeof(AcpiTests).GetMethod("ThrowsOnce");
		Interop.Acpi.AcpiDevices.PollScheduler.IntervalMs = 20;
		try
		{
			for (int i = 0; i < 100 && validations < 2; i++)
				System.Threading.Thread.Sleep(20);
			Assert.True(validations >= 2);
		}
		finally
		{
			// a reload takes the model's validator and interval again
			Session.State(S.State38, null);
		}
	}

	[Fact]
	public void CompileReportsTheErrorsOfASourceAtItsOwnLines()
	{
		string source = Path.Combine(Path.GetTempPath(), "acpi-test-broken.cs");
		File.WriteAllText(source, "public class Broken\r\n{\r\n\tint x = ;\r\n}\r\n");
		var errors = (List<CompilerError>)Menu(M.Menu058, new[] { source, Path.Combine(Path.GetTempPath(), "acpi-test-broken.dll") });
		Assert.Contains(errors, e => !e.IsWarning && e.Line == 3);
	}

	[Fact]
	public void ModelEntryIsAddedThenUpdated()
	{
		string xml = Path.Combine(Path.GetTempPath(), "acpi-test-model.xml");
		File.Delete(xml);
		Session.State(S.State37, new[] { xml, "Contoso", "NB15", "SYSTEM", "NB15", "Contoso.cs" });
		Session.State(S.State37, new[] { xml, "Contoso", "NB16", "SYSTEM", "NB16", "Contoso.cs" });
		string text = File.ReadAllText(xml);
		Assert.Contains("NB16", text);
		Assert.DoesNotContain("NB15", text);
	}

	[Fact]
	public void AFullReloadLoadsTheModelThatTheEntryNames()
	{
		string folder = Session.Folder + "acpi" + Path.DirectorySeparatorChar, xml = folder + "Contoso.xml", text = File.ReadAllText(xml);
		File.WriteAllText(folder + "Other.cs", File.ReadAllText(folder + "Contoso.cs").Replace("class FAN", "class FAN2"));
		try
		{
			Session.State(S.State37, new[] { xml, "Contoso", "NB14", "MAINBOARD", "NB14", "Other.cs" });
			Session.State(S.State38, null);
			Assert.Equal("FAN2", Devices()[0].ๅ.ӛ);
			// back to the shipped source, whose DLL is already built
			Session.State(S.State37, new[] { xml, "Contoso", "NB14", "MAINBOARD", "NB14", "Contoso.cs" });
			Session.State(S.State38, null);
			Assert.Equal("Contoso.cs", ((string[])Session.Menu(M.Menu045))[2]);
			Assert.Equal("FAN", Devices()[0].ๅ.ӛ);
		}
		finally
		{
			File.WriteAllText(xml, text);
			File.Delete(folder + "Other.cs");
			File.Delete(folder + "Other.dll");
			Session.State(S.State38, null);
		}
	}

	[Fact]
	public void RegisteringVirtualMethodsLeavesTheEarlierCallersList()
	{
		byte[] returnSeven = { 0x00, 0xA4, 0x0A, 0x07 };
		List<string> first = new List<string> { "VMA" };
		try
		{
			Assert.True(Interop.Caches.ParseArrayHandler(first, new List<byte[]> { returnSeven }));
			Assert.True(Interop.Caches.ParseArrayHandler(new List<string> { "VMB" }, new List<byte[]> { returnSeven }));
			Assert.Equal(new[] { "VMA" }, first);
			int value = 0;
			Assert.True(Interop.Caches.ReadIntHandler("VMB", ref value));
			Assert.Equal(7, value);
		}
		finally
		{
			// the model's own virtual method comes back with a reload
			Session.State(S.State38, null);
		}
	}
}
