using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DORDEREX;
using Xunit;

public class CoreTests
{
	[Fact]
	public void StartRunsEveryLifecycleStepInOrder()
	{
		Session.Start();
		string log = File.ReadAllText(Session.LogPath);
		string[] steps = { "Started", "DesktopStart", "Finished", "NativeInit", "GuardInit", "SettingsInit", "LanguageLoad", "SettingsPush",
			"StartupCheck", "DriverLoad", "CoreInit", "Event041", "Event042", "Event043", "Event046", "Event047", "Event067",
			"InteropRelease", "WorkerStart", "PowerInit", "DispatcherInit", "SensorStart", "StartupComplete" };
		int position = 0;
		foreach (string step in steps)
		{
			int found = log.IndexOf(" " + step + "\n", position, StringComparison.Ordinal);
			Assert.True(found >= 0, step + " missing or out of order");
			position = found;
		}
	}

	[Fact]
	public void ServiceModeBindsTheScriptBridge()
	{
		Session.Start();
		try
		{
			TestHost.Received.Clear();
			new HookController(true, typeof(TestHost), Process.GetCurrentProcess(), Session.Folder, null);
			Assert.True(Bridges.ScriptBridge.IsScriptHooked);
			Bridges.ScriptBridge.Queues.QueueOps.EventQueue.BoolEnqueuer.EnqueueFlag(true);
			Assert.Contains("Enqueue True", TestHost.Received);
		}
		finally
		{
			HookController.IsService = false;
		}
	}

	[Fact]
	public void AHostWithoutTheBridgeMethodsIsReportedAndStopped()
	{
		Session.Start();
		Process child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
		TextWriter error = Console.Error;
		StringWriter captured = new StringWriter();
		Console.SetError(captured);
		try
		{
			new HookController(false, typeof(object), child, Session.Folder, null);
			Assert.False(Bridges.HookBridge.IsHooked);
			Assert.True(child.WaitForExit(5000));
			Assert.Contains(Language.GetText("ERROR_NHC_INTERFACE"), captured.ToString());
		}
		finally
		{
			Console.SetError(error);
			Bridges.HookBridge.Install(Bridges.HookMode.Default, typeof(TestHost));
			Host.CurrentProcess = Process.GetCurrentProcess();
		}
	}

	[Fact]
	public void DispatchRoutesByModuleAndRefusesOtherFamiliesBeforeTheGuard()
	{
		Session.Start();
		Session.State(Bridges.StateCommand.WriteSetting, new object[] { "Test", null, "Number", 7 });
		Assert.Equal(7, Session.Menu(Bridges.MenuCommand.ReadSetting, new object[] { "Test", null, "Number", 0 }));

		// SetContext hands its value (here the CPUID leaf) to the next menu command; any other
		// state command clears it.
		Session.State(Bridges.StateCommand.SetContext, 0);
		Assert.Equal(0x756E6547u, ((uint[])Session.Menu(Bridges.MenuCommand.Menu034))[1]);
		Session.State(Bridges.StateCommand.WriteSetting, new object[] { "Test", null, "Number", 7 });
		object cleared = null;
		Assert.False(HookController.TryDispatch(Bridges.MenuCommand.Menu034, ref cleared));

		bool held = false;
		Thread holder = new Thread(() => { SemaphoreGuard.Enter(); held = true; Thread.Sleep(2000); SemaphoreGuard.Exit(true); });
		holder.Start();
		while (!held)
			Thread.Sleep(10);
		object value = null;
		Stopwatch watch = Stopwatch.StartNew();
		Assert.False(HookController.TryDispatch((Bridges.MenuCommand)Bridges.StateCommand.WriteSetting, ref value));
		Assert.True(watch.ElapsedMilliseconds < 1000);
		holder.Join();
	}

	[Fact]
	public void AFailingHandlerReleasesTheGuardSoTheWorkerGoesOn()
	{
		Session.Start();
		object value = null;
		// The state command clears the context, and Menu048 throws without one.
		Assert.ThrowsAny<Exception>(() => HookController.TryDispatchValue(Bridges.StateCommand.ValidateProcessorSpeed, -1));
		Assert.ThrowsAny<Exception>(() => HookController.TryDispatch(Bridges.MenuCommand.Menu048, ref value));
		Func<double> writeIndex = () => ((System.Collections.Generic.List<double[]>)Session.Menu(Bridges.MenuCommand.Menu030))[4][0];
		double before = writeIndex();
		Thread.Sleep(2200);
		Assert.NotEqual(before, writeIndex());
	}

	[Fact]
	public void SettingsSurviveARestartAndReadsAreClamped()
	{
		Session.Start();
		Application.SettingsStore.WriteInt("Test", new[] { "Sub" }, "Kept", 42, Application.SettingsStore.WriteMode.Cached);
		Application.SettingsStore.Initialize();
		Assert.Equal(42, Application.SettingsStore.ReadInt("Test", new[] { "Sub" }, "Kept", 0, 0, 100, Application.SettingsStore.ReadMode.Cached));
		Assert.Equal(10, Application.SettingsStore.ReadInt("Test", new[] { "Sub" }, "Kept", 0, 0, 10, Application.SettingsStore.ReadMode.Direct));
		Assert.Equal(new uint[] { 5, 1 }, Application.SettingsStore.ReadUInt("Test", null, "Missing", new uint[] { 9, 0 }, new[] { "A", "B" }, new uint[] { 0, 1 }, new uint[] { 5, 3 }, Application.SettingsStore.ReadMode.Cached));
	}

	[Fact]
	public void QuitUninitializesAndTellsTheHost()
	{
		Session.Start();
		TestHost.Received.Clear();
		Lifecycle.SessionEvents.Terminate();
		Assert.Equal(new[] { "Release", "Shutdown" }, TestHost.Received.Where(r => r == "Release" || r == "Shutdown").ToArray());
		Lifecycle.SessionEvents.Initialize();
	}
}
