using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DORDEREX;
using NHC_DEFINITION;
using Xunit;
using M = DORDEREX.Bridges.MenuCommand;
using S = DORDEREX.Bridges.StateCommand;
using MemoryStatusEx = NativeMethods.Kernel32.MemoryStatusEx;
using ShutdownOptions = DORDEREX.OperatingSystemInfo.ShutdownCommand.ShutdownOptions;

/// <summary>
/// System information: the WMI hardware report and the SMBIOS tables (module 0x13), the board,
/// system and product identity, the memory status (module 0x11), the operating system and
/// ShutDown (module 0x12), on the machine description in stubs/machine/sysinfo.ini.
/// </summary>
public class SysInfoTests
{
	static SysInfoTests()
	{
		Session.Start();
	}

	[Fact]
	public void HardwareReportReadsEverySectionFromWmi()
	{
		ฤ.ล report = (ฤ.ล)Session.Menu(M.HardwareReport);
		Assert.Equal("238.47GB", report.ມ[0].__n3b0a066f77119fecd7153991);
		Assert.Equal(500103450UL, report.ມ[0].__n05c7abf808188783cbec31d4);
		Assert.Equal("Example Mobile CPU @ 2.60GHz", report.ຢ[0].ӛ);
		Assert.Equal("Central Processor", report.ຢ[0].__n9063a43d0f92e2182f8b9229);
		Assert.Equal(2, report.ຣ.Count);
		Assert.Equal("4.00GB", report.ຣ[0].__n917d630e0bad7a9e7d6657fc);
		Assert.Equal("SODIMM", report.ຣ[0].ເ);
		Assert.Equal("8.00GB", report.__nf7d28adfaf0a570893474e54);
		Assert.True(report.ລ.ໄ);
		Assert.Equal("Notebook 14", report.ລ.ຬ);
		// AdminPasswordStatus 1 and PowerOnPasswordStatus 0 in WMI's codes
		Assert.Equal("Enabled", report.ລ.__n577505a93ab87ab2cde0c29b);
		Assert.Equal("Disabled", report.ລ.__n9d78fe1b64b7a5301100a8e0);
		Assert.Equal("7.89GB", report.ລ.__nb0ba90f3b4eb327653247c6d);
		Assert.Equal("6F1A2C3E-4B5D-4E6F-8A9B-0C1D2E3F4A5B", report.__na864778f045553f362657c7c.__n995284c778e2b82a7b33ec96);
		Assert.True(report.ວ[0].__nc80caceb07770e8a9aec47f0);
		Assert.Equal("NB14", report.ວ[0].__n0d378c53b0c9bb337e5cc527);
		Assert.Equal("1.07", report.ຨ.ໞ);
		Assert.Equal("2.00GB", report.ຩ[0].__nc33ed6b7920426cf4e762549);
		Assert.Equal("VGA", report.ຩ[0].__n46a0e8de186040b08d6f6811);
	}

	[Fact]
	public void SmbiosTablesAreReadInChunksAndParsed()
	{
		ฤ.ร tables = (ฤ.ร)Session.Menu(M.SmbiosTables);
		Assert.True(tables.__n5e63fd123fa42290b2a5c33d.__na3025ccd356ccc214f4193dc);
		Assert.Equal("Contoso BIOS", tables.__n5e63fd123fa42290b2a5c33d.__n647e7de19ac15722ae3e74fa);
		Assert.Equal("1.7", tables.__n5e63fd123fa42290b2a5c33d.__n04b4a1cd81ba3fae438817f2);
		Assert.Equal(4194304u, tables.__n5e63fd123fa42290b2a5c33d.__n8f299a1acee016ee910d8dea);
		Assert.Equal("Notebook 14", tables.__nd3d8a88a8efdb5f8e5d07539.__n16c348af76660045c87dec67);
		Assert.Equal("6F1A2C3E-4B5D-4E6F-8A9B-0C1D2E3F4A5B", tables.__nd3d8a88a8efdb5f8e5d07539.__n995284c778e2b82a7b33ec96);
		Assert.Equal("Notebook", tables.__nd3d8a88a8efdb5f8e5d07539.__n6b0f11a4f8380ab58316fdf8);
		Assert.True(tables.__nf3625b8c7a1e2e0c0334d1cd.__ne06bfc69152649f2410ec631);
		Assert.Equal("NB14", tables.__nf3625b8c7a1e2e0c0334d1cd.__n0d378c53b0c9bb337e5cc527);
		Assert.Equal("Notebook\r\nLock is not present or it is unknown", tables.__n10d1986bfb043add3db6529b.__nd45dae376f69e1af4b450bc7);
		ฤ.ร.ProcessorSocket socket = tables.__n55817400214ad4fefe628753.ຍ[0];
		Assert.Equal("BFEBFBFF000306A9", socket.ຓ);
		Assert.Equal("Example Mobile CPU @ 2.60GHz", socket.ດ);
		Assert.Equal(2600, socket.ທ);
		Assert.Equal(new[] { "2", "2", "4", "64-bit Capable" }, new[] { socket.ຝ, socket.ພ, socket.ຟ, socket.ຠ });
	}

	[DllImport("libnhcstub.so")]
	static extern void machine_set(string section, string key, string value);

	[Fact]
	public void ProcessorFamilyTwoIsReadFromItsOwnField()
	{
		// Family 0xFE points at the 16-bit Processor Family 2 field (offset 0x28)
		machine_set("smbios 4", "ProcessorFamily", "0xFE");
		machine_set("smbios 4", "ProcessorFamily2", "0x118");
		try
		{
			ฤ.ร tables = (ฤ.ร)Session.Menu(M.SmbiosTables);
			Assert.Equal("ARM", tables.__n55817400214ad4fefe628753.ຍ[0].ຑ);
		}
		finally
		{
			machine_set("smbios 4", "ProcessorFamily", "0xCD");
			machine_set("smbios 4", "ProcessorFamily2", "0xCD");
		}
	}

	[Fact]
	public void EveryProcessorSocketIsListed()
	{
		// a second processor structure takes the end marker's place; the marker moves one on
		machine_set("smbios 6", "type", "127");
		foreach (string field in new[] { "SocketDesignation", "ProcessorManufacturer", "ProcessorVersion", "SerialNumber", "AssetTag", "PartNumber" })
			machine_set("smbios 5", field, "CPU 2");
		machine_set("smbios 5", "type", "4");
		try
		{
			ฤ.ร tables = (ฤ.ร)Session.Menu(M.SmbiosTables);
			Assert.Equal(2, tables.__n55817400214ad4fefe628753.ຍ.Count);
			Assert.Equal("CPU 2", tables.__n55817400214ad4fefe628753.ຍ[1].ຏ);
		}
		finally
		{
			machine_set("smbios 5", "type", "127");
		}
	}

	[Fact]
	public void IdentityIsReadOnceAndNormalised()
	{
		// the ACPI model selection at start has read it
		Assert.True(SystemInfo.Inventory.HardwareIdentity.IsPopulated);
		Assert.Equal("CONTOSO", SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardManufacturer);
		Assert.Equal("NB14", SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardProduct);
		Assert.Equal("NOTEBOOK_14", SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemModel);
		Assert.Equal("CONTOSO", SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductVendor);
	}

	[Fact]
	public void MemoryStatusComesFromTheSystem()
	{
		MemoryStatusEx status = (MemoryStatusEx)Session.Menu(M.GetMemoryStatus);
		ulong totalKb = 0;
		foreach (string line in File.ReadAllLines("/proc/meminfo"))
			if (line.StartsWith("MemTotal:"))
				totalKb = ulong.Parse(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1]);
		Assert.Equal(totalKb * 1024, status.TotalPhys);
		Assert.InRange(status.AvailPhys, 1UL, status.TotalPhys);
		Assert.Equal((totalKb + 512) / 1024, SystemInfo2.RoundToMegabytes(status.TotalPhys));
	}

	[Fact]
	public void OperatingSystemUnderMonoAndShutDownSwitches()
	{
		Assert.Equal(Level.Undetermined, (Level)Session.Menu(M.GetOsVersion));
		Assert.Equal(Rank.None, (Rank)Session.Menu(M.GetOsServicePack));
		Assert.Equal("unknown operating system", (string)Session.Menu(M.GetOsName));
		Assert.Equal(Phase.Bit64, (Phase)Session.Menu(M.GetOsArchitecture));

		string log = Session.Folder + "ShutDown.log";
		File.Delete(log);
		Session.State(S.ShutDownWithComment, new object[] { (uint)(ShutdownOptions.Restart | ShutdownOptions.Force), "bye \"now\"\\" });
		for (int i = 0; i < 100 && !File.Exists(log); i++)
			Thread.Sleep(50);
		Assert.Equal("-r -f -c bye 'now'", File.ReadAllText(log).TrimEnd('\n'));
	}
}
