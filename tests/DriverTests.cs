using System;
using System.Collections.Generic;
using System.IO;
using DORDEREX;
using Xunit;
using M = DORDEREX.Bridges.MenuCommand;

/// <summary>
/// The kernel driver: installed, opened and version-checked at start (DriverHost.DriverLoader),
/// uninstalled through ServiceBindings (module 0x02); the driver session; DeepClone.
/// </summary>
public class DriverTests
{
	static readonly string DriverFile = Environment.SystemDirectory + @"\drivers\nhcDriver.sys";

	static DriverTests()
	{
		Session.Start();
	}

	static bool DeviceOpens()
	{
		return NativeMethods.Kernel32.IsValidHandle(NativeMethods.Kernel32.CreateFile(@"\\.\nhcDriverDevice", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero));
	}

	[Fact]
	public void DriverIsInstalledOpenedAndVersionCheckedAtStart()
	{
		Assert.True(File.Exists(DriverFile));
		Assert.True(NativeMethods.Kernel32.IsValidHandle(DriverDeviceState.Handle));
		Assert.True(DriverDeviceState.CheckVersion());
	}

	[Fact]
	public void UninstallRemovesServiceAndFileAndLoadInstallsAgain()
	{
		try
		{
			Assert.True((bool)Session.Menu(M.UninstallDriver));
			Assert.False(File.Exists(DriverFile));
			Assert.False(DeviceOpens());
			Assert.False(DriverDeviceState.CheckVersion());
			object value = null;
			Assert.False(HookController.TryDispatch((M)0x01020099, ref value));
		}
		finally
		{
			DriverHost.DriverLoader.Load();
		}
		Assert.True(File.Exists(DriverFile));
		Assert.True(DriverDeviceState.CheckVersion());
	}

	[Fact]
	public void LoadStartsAnInstalledServiceThatWasStopped()
	{
		IntPtr manager = NativeMethods.ServiceApi.OpenSCManager(null, null, 0xF003F);
		IntPtr service = NativeMethods.ServiceApi.OpenService(manager, "nhcDriverDevice", 0xF01FF);
		NativeMethods.ServiceApi.ServiceStatus status = new NativeMethods.ServiceApi.ServiceStatus();
		Assert.True(NativeMethods.ServiceApi.ControlService(service, 1, ref status));
		NativeMethods.ServiceApi.CloseServiceHandle(service);
		NativeMethods.ServiceApi.CloseServiceHandle(manager);
		Assert.False(DeviceOpens());

		DriverHost.DriverLoader.Load();

		Assert.True(DeviceOpens());
		Assert.True(DriverDeviceState.CheckVersion());
	}

	[Fact]
	public void DriverSessionStartsOnceAndStops()
	{
		Assert.True(DriverSession.IsActive);
		object pump = DriverSession.Driver;
		DriverSession.Start();
		Assert.Same(pump, DriverSession.Driver);
		DriverSession.Stop();
		Assert.False(DriverSession.IsActive);
		Assert.Null(DriverSession.Driver);
		DriverSession.Start();
		Assert.NotNull(DriverSession.Driver);
	}

	[Fact]
	public void DeepCloneCopiesTheGraphOrReturnsTheSourceWhenNotSerializable()
	{
		List<int[]> source = new List<int[]> { new[] { 1, 2 }, new[] { 3 } };
		List<int[]> copy = (List<int[]>)CloneHelpers.DeepCopier.DeepClone(source);
		Assert.NotSame(source, copy);
		Assert.NotSame(source[0], copy[0]);
		Assert.Equal(source, copy);

		object plain = new NotSerializable();
		Assert.Same(plain, CloneHelpers.DeepCopier.DeepClone(plain));
	}

	class NotSerializable
	{
	}
}
