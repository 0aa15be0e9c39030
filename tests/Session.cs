global using Application = DORDEREX.Application;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DORDEREX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host type the tests bind: it records what the program sends the host.
/// </summary>
public static class TestHost
{
	public static readonly List<string> Received = new List<string>();

	public static void Shutdown() { Received.Add("Shutdown"); }
	public static void Release() { Received.Add("Release"); }
	public static void SetFlag(bool flag) { Received.Add("SetFlag " + flag); }
	public static void Post(object item) { Received.Add("Post " + item); }
	public static void Close() { Received.Add("Close"); }
	public static void Verify() { Received.Add("Verify"); }
	public static void Enqueue(object item) { Received.Add("Enqueue " + item); }
}

/// <summary>
/// Starts the program once per test process, as the host does, and dispatches commands.
/// </summary>
public static class Session
{
	public static string Folder
	{
		get
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			return folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
		}
	}

	public static string LogPath { get { return Folder + "test.log"; } }

	static bool started;

	public static void Start()
	{
		if (started)
			return;
		started = true;
		RegistrySeed.Seeder.Seed(Folder + "machine");
		Process process = Process.GetCurrentProcess();
		using (FileStream log = new FileStream(LogPath, FileMode.Create, FileAccess.Write))
			new HookController(false, typeof(TestHost), process, Folder, log);
	}

	public static object Menu(Bridges.MenuCommand command, object value = null)
	{
		Start();
		Assert.True(HookController.TryDispatch(command, ref value), command + " was refused");
		return value;
	}

	public static void State(Bridges.StateCommand command, object value)
	{
		Start();
		Assert.True(HookController.TryDispatchValue(command, value), command + " was refused");
	}

	public static void Signal(Bridges.PlayerCommand command)
	{
		Start();
		Assert.True(HookController.TryDispatchSignal(command), command + " was refused");
	}
}
