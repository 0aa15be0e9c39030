/*
 * Collects a hardware report from WMI and routes menu commands either to that report or to the
 * SMBIOS parser. BuildReport calls one reader per WMI class. Each reader runs its own query, turns
 * every returned row into a record and returns what it gathered. Each reader catches its own
 * exceptions, so a failing class leaves its part empty instead of stopping the report. Small
 * switch lookups turn numeric WMI codes into text, and SizeFormatter.FormatSize turns byte counts
 * into text. ReportFactory.HandleCall is the entry point and returns the chosen result as a plain
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using NHC_DEFINITION;
using MenuCommand = DORDEREX.Bridges.MenuCommand;

namespace DORDEREX
{
    public partial class SystemInfo
    {
        public partial class Inventory
        {
            /// <summary>
            /// Holds no fields of its own, so every call queries WMI afresh, and two reports can
            /// differ if the machine's state changes between them.
            /// </summary>
            public static class HardwareReader
            {
                /// <summary>
                /// Fills a new report by calling each reader in turn. The readers don't depend on
                /// each other, so the order only decides which query runs first. No reader lets an
                /// exception out, so a report comes back even when WMI can't be reached, holding
                /// empty lists and default records.
                /// </summary>
                public static ฤ.ล BuildReport()
                {
                    ฤ.ล dimm = new ฤ.ล();
                    dimm.ມ = ReadDiskDrives();
                    dimm.ຢ = ReadProcessors();
                    // The formatted sum of all module capacities is written through ref straight
                    // into a field of the report, next to the module list that the call returns.
                    dimm.ຣ = ReadMemoryModules(ref dimm.__nf7d28adfaf0a570893474e54);
                    dimm.ລ = ReadComputerSystem();
                    dimm.__na864778f045553f362657c7c = ReadSystemProduct();
                    dimm.ວ = ReadBaseBoards();
                    dimm.ຨ = ReadBios();
                    dimm.ຩ = ReadVideoControllers();
                    return dimm;
                }

                /// <summary>
                /// Sums Capacity over every Win32_PhysicalMemory row and returns raw bytes, unlike
                /// ReadMemoryModules, which keeps only a formatted total. A missing Capacity
                /// converts to 0 and adds nothing. A row whose value fails to convert is skipped.
                /// If the query itself throws, the sum reached so far is returned, which is 0 when
                /// nothing was read. Example: two modules of 8589934592 bytes give 17179869184.
                /// </summary>
                public static UInt64 GetTotalMemoryBytes()
                {
                    UInt64 total = 0;

                    try
                    {
                        var query = new ObjectQuery("select Capacity from Win32_PhysicalMemory");
                        UInt64 capacity = 0;

                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        {
                            foreach (ManagementObject m_leak0 in results)
                            {
                                try
                                {
                                    capacity = Convert.ToUInt64(m_leak0["Capacity"]);
                                    total = total + capacity;
                                }
                                catch (Exception)
                                {

                                    ;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                        ;
                    }
                    return total;
                }

                /// <summary>
                /// Builds one record per Win32_DiskDrive row. Convert.ToString turns a missing
                /// property into an empty string and the numeric Convert calls turn it into 0, so
                /// absent values don't throw. An exception inside a row drops only that row. One
                /// raised by the query or the enumeration ends the loop, and the rows collected so
                /// far are returned.
                /// </summary>
                static List<ฤ.ล.DiskDriveInfo> ReadDiskDrives()
                {
                    List<ฤ.ล.DiskDriveInfo> disks = new List<ฤ.ล.DiskDriveInfo>();

                    try
                    {
                        ObjectQuery query = new ObjectQuery("select Name, DeviceID, Model, Caption, Size, BytesPerSector, InterfaceType, MediaType, Partitions, SectorsPerTrack, TotalCylinders, TotalHeads, TotalSectors, TotalTracks, TracksPerCylinder from Win32_DiskDrive");
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                        using (ManagementObjectCollection results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            try
                            {
                                ฤ.ล.DiskDriveInfo currentDisk = new ฤ.ล.DiskDriveInfo();
                                currentDisk.ӛ = Convert.ToString(m_leak0["Name"]);
                                currentDisk.ຫ = Convert.ToString(m_leak0["DeviceID"]);
                                currentDisk.ຬ = Convert.ToString(m_leak0["Model"]);
                                currentDisk.ອ = Convert.ToString(m_leak0["Caption"]);
                                // Size is stored already formatted, so a drive that reports 0 or
                                // no Size gets the empty string that FormatSize returns for 0.
                                currentDisk.__n3b0a066f77119fecd7153991 = SizeFormatter.FormatSize(Convert.ToUInt64(m_leak0["Size"]));
                                currentDisk.ຮ = Convert.ToUInt32(m_leak0["BytesPerSector"]);
                                currentDisk.ຯ = Convert.ToString(m_leak0["InterfaceType"]);
                                currentDisk.ະ = Convert.ToString(m_leak0["MediaType"]);
                                currentDisk.__n6be1d2a1cc97c3d06b662679 = Convert.ToUInt32(m_leak0["Partitions"]);
                                currentDisk.າ = Convert.ToUInt32(m_leak0["SectorsPerTrack"]);
                                currentDisk.ຳ = Convert.ToUInt64(m_leak0["TotalCylinders"]);
                                currentDisk.__n285889b801c17810d5d0d32f = Convert.ToUInt32(m_leak0["TotalHeads"]);
                                currentDisk.__n05c7abf808188783cbec31d4 = Convert.ToUInt64(m_leak0["TotalSectors"]);
                                currentDisk.__n6270af2d8259678f97948d00 = Convert.ToUInt64(m_leak0["TotalTracks"]);
                                currentDisk.__nf6fece623cf46799fd31d037 = Convert.ToUInt32(m_leak0["TracksPerCylinder"]);
                                disks.Add(currentDisk);
                            }
                            catch (Exception)
                            {

                                ;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return disks;
                }

                /// <summary>
                /// Uses the same per-row pattern as ReadDiskDrives: one record per Win32_Processor
                /// row, a bad row is skipped, and a failing query returns the rows gathered before
                /// it.
                /// </summary>
                static List<ฤ.ล.ProcessorInfo> ReadProcessors()
                {
                    List<ฤ.ล.ProcessorInfo> processors = new List<ฤ.ล.ProcessorInfo>(0);
                    try
                    {
                        ObjectQuery query = new ObjectQuery("select Description, ExtClock, Manufacturer, MaxClockSpeed, Name, ProcessorId, ProcessorType from Win32_Processor");
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                        using (ManagementObjectCollection results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            try
                            {
                                ฤ.ล.ProcessorInfo currentprocessor = new ฤ.ล.ProcessorInfo();
                                currentprocessor.ๆ = Convert.ToString(m_leak0["Description"]).Trim();
                                currentprocessor.__nafaf9c3cca03e8f8488f1d9c = Convert.ToUInt32(m_leak0["ExtClock"]);
                                currentprocessor.__na771d27a9a09cd98663f1b41 = Convert.ToString(m_leak0["Manufacturer"]).Trim();
                                currentprocessor.__n7b928a2b88d8fb1635fd3a60 = Convert.ToUInt32(m_leak0["MaxClockSpeed"]);
                                // Name is the only text field in this record that is stored
                                // without Trim.
                                currentprocessor.ӛ = Convert.ToString(m_leak0["Name"]);
                                currentprocessor.__n781e2cbba0086893e2d02eb9 = Convert.ToString(m_leak0["ProcessorId"]).Trim();
                                // ProcessorType codes go through ProcessorTypeName, so an unlisted
                                // code such as 2 becomes "Unknown".
                                currentprocessor.__n9063a43d0f92e2182f8b9229 = ProcessorTypeName(Convert.ToUInt16(m_leak0["ProcessorType"]));
                                processors.Add(currentprocessor);
                            }
                            catch (Exception)
                            {

                                ;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return processors;
                }

                /// <summary>
                /// Maps the Win32_Processor ProcessorType code to text. Code 2 and every code
                /// outside 1 and 3 to 6 fall through to "Unknown".
                /// </summary>
                static string ProcessorTypeName(ushort type)
                {
                    switch (type)
                    {
                        case 1:
                            return "Other";
                        case 3:
                            return "Central Processor";
                        case 4:
                            return "Math Processor";
                        case 5:
                            return "DSP Processor";
                        case 6:
                            return "Video Processor";
                        default:
                            break;
                    }
                    return "Unknown";
                }
                /// <summary>
                /// Lists each Win32_PhysicalMemory row and writes the formatted sum of capacities
                /// to tot. tot is assigned after the query block, so it is set even when the query
                /// fails; with no modules read it gets the empty string FormatSize returns for 0.
                /// Example: modules of 4294967296 and 8589934592 bytes sum to 12884901888, which is
                /// formatted as "12.00GB".
                /// </summary>
                static List<ฤ.ล.MemoryModuleInfo> ReadMemoryModules(ref string tot)
                {
                    List<ฤ.ล.MemoryModuleInfo> memories = new List<ฤ.ล.MemoryModuleInfo>(0);
                    UInt64 totalmemory = 0;
                    UInt64 capacity = 0;

                    try
                    {
                        ObjectQuery query = new ObjectQuery("select BankLabel, Capacity, FormFactor, MemoryType, Name, TypeDetail from Win32_PhysicalMemory");

                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                        using (ManagementObjectCollection results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {

                            try
                            {
                                ฤ.ล.MemoryModuleInfo currentmemory = new ฤ.ล.MemoryModuleInfo();
                                currentmemory.__n1a7a47e01ca43d46d354d7d0 = System.Convert.ToString(m_leak0["BankLabel"]);
                                // Here totalmemory holds this one module's capacity and capacity
                                // holds the running sum. The sum is updated before the remaining
                                // conversions, so a row that throws later still counts toward tot
                                // even though it is left out of the list.
                                totalmemory = System.Convert.ToUInt64(m_leak0["Capacity"]);
                                capacity += totalmemory;
                                currentmemory.__n917d630e0bad7a9e7d6657fc = SizeFormatter.FormatSize(totalmemory);
                                currentmemory.ເ = FormFactorName(System.Convert.ToUInt16(m_leak0["FormFactor"]));
                                currentmemory.ແ = MemoryTypeName(System.Convert.ToUInt16(m_leak0["MemoryType"]));
                                currentmemory.ӛ = System.Convert.ToString(m_leak0["Name"]).Trim();
                                // TypeDetail is matched as a whole value, so only a single known
                                // bit yields a name. See TypeDetailName.
                                currentmemory.ໂ = TypeDetailName(System.Convert.ToUInt16(m_leak0["TypeDetail"]));
                                memories.Add(currentmemory);
                            }
                            catch (Exception)
                            {
                                ;
                            }
                        }
                    }
                    catch (Exception)
                    {

                        ;
                    }
                    tot = SizeFormatter.FormatSize(capacity);
                    return memories;
                }

                /// <summary>
                /// Maps FormFactor codes 1 to 23 to names. Code 0 and any code above 23 return
                /// "Unknown".
                /// </summary>
                static string FormFactorName(UInt16 formFactor)
                {
                    switch (formFactor)
                    {
                        case 1:
                            return "Other";
                        case 2:
                            return "SIP";
                        case 3:
                            return "DIP";
                        case 4:
                            return "ZIP";
                        case 5:
                            return "SOJ";
                        case 6:
                            return "Proprietary";
                        case 7:
                            return "SIMM";
                        case 8:
                            return "DIMM";
                        case 9:
                            return "TSOP";
                        case 10:
                            return "PGA";
                        case 11:
                            return "RIMM";
                        case 12:
                            return "SODIMM";
                        case 13:
                            return "SRIMM";
                        case 14:
                            return "SMD";
                        case 15:
                            return "SSMP";
                        case 16:
                            return "QFP";
                        case 17:
                            return "TQFP";
                        case 18:
                            return "SOIC";
                        case 19:
                            return "LCC";
                        case 20:
                            return "PLCC";
                        case 21:
                            return "BGA";
                        case 22:
                            return "FPBGA";
                        case 23:
                            return "LGA";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Maps MemoryType codes 1 to 20 to names. Code 0 and any larger code return
                /// "Unknown".
                /// </summary>
                static string MemoryTypeName(UInt16 memoryType)
                {
                    switch (memoryType)
                    {
                        case 1:
                            return "Other";
                        case 2:
                            return "DRAM";
                        case 3:
                            return "Synchronous DRAM";
                        case 4:
                            return "Cache DRAM";
                        case 5:
                            return "EDO";
                        case 6:
                            return "EDRAM";
                        case 7:
                            return "VRAM";
                        case 8:
                            return "SRAM";
                        case 9:
                            return "RAM";
                        case 10:
                            return "ROM";
                        case 11:
                            return "Flash";
                        case 12:
                            return "EEPROM";
                        case 13:
                            return "FEPROM";
                        case 14:
                            return "EPROM";
                        case 15:
                            return "CDRAM";
                        case 16:
                            return "3DRAM";
                        case 17:
                            return "SDRAM";
                        case 18:
                            return "SGRAM";
                        case 19:
                            return "RDRAM";
                        case 20:
                            return "DDR";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Compares the code with single values rather than testing bits, so a combination
                /// of flags returns "Unknown". For example, 128 gives "Synchronous", but 128 | 4096
                /// = 4224 matches no case. Code 4 and other unlisted values also give "Unknown".
                /// </summary>
                static string TypeDetailName(UInt16 typeDetail)
                {
                    switch (typeDetail)
                    {
                        case 1:
                            return "Reserved";
                        case 2:
                            return "Other";
                        case 8:
                            return "Fast-paged";
                        case 16:
                            return "Static column";
                        case 32:
                            return "Pseudo-static";
                        case 64:
                            return "RAMBUS";
                        case 128:
                            return "Synchronous";
                        case 256:
                            return "CMOS";
                        case 512:
                            return "EDO";
                        case 1024:
                            return "Window DRAM";
                        case 2048:
                            return "Cache DRAM";
                        case 4096:
                            return "Non-volatile";
                        default:
                            break;
                    }
                    return "Unknown";
                }
                /// <summary>
                /// Reads only the first Win32_ComputerSystem row and then stops with break. The
                /// completion flag is set as the last step of that row. If a conversion throws
                /// partway, the fields assigned before it stay filled and the flag keeps its
                /// default. Boolean properties are stored as the text "True" or "False"; a missing
                /// one converts to false and is stored as "False".
                /// </summary>
                static ฤ.ล.ComputerSystemInfo ReadComputerSystem()
                {
                    ฤ.ล.ComputerSystemInfo dimm = new ฤ.ล.ComputerSystemInfo();


                    try
                    {
                        var query = new ObjectQuery("select AdminPasswordStatus, BootupState, Description, Domain, DomainRole, InfraredSupported, Manufacturer, Model, Name, NumberOfProcessors, PartOfDomain, PowerOnPasswordStatus, PowerState, PowerSupplyState, SystemType, ThermalState, TotalPhysicalMemory, UserName, WakeUpType, Workgroup from Win32_ComputerSystem");
                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            dimm.__n577505a93ab87ab2cde0c29b = PasswordStatusName(Convert.ToUInt16(m_leak0["AdminPasswordStatus"]));
                            dimm.ໆ = Convert.ToString(m_leak0["BootupState"]).Trim();
                            dimm.ๆ = Convert.ToString(m_leak0["Description"]).Trim();
                            dimm.__n34b04e574492ae5b98137fa7 = Convert.ToString(m_leak0["Domain"]).Trim();
                            dimm.__n21d4025828924cf2978e5518 = DomainRoleName(System.Convert.ToUInt16(m_leak0["DomainRole"]));
                            dimm.__n5572a00010757097e2eaaa13 = Convert.ToBoolean(m_leak0["InfraredSupported"]).ToString();
                            dimm.__na771d27a9a09cd98663f1b41 = Convert.ToString(m_leak0["Manufacturer"]).Trim();
                            dimm.ຬ = System.Convert.ToString(m_leak0["Model"]).Trim();
                            dimm.ӛ = System.Convert.ToString(m_leak0["Name"]).Trim();
                            dimm.__nc15ca00fd1f429a03fe865ad = System.Convert.ToUInt32(m_leak0["NumberOfProcessors"]);
                            dimm.__nffb68246f4027433f996b9f4 = System.Convert.ToBoolean(m_leak0["PartOfDomain"]).ToString();
                            dimm.__n9d78fe1b64b7a5301100a8e0 = PowerOnPasswordStatusName(System.Convert.ToUInt16(m_leak0["PowerOnPasswordStatus"]));
                            dimm.__n0b6bd5686edf5c1626aed239 = PowerStateName(System.Convert.ToUInt16(m_leak0["PowerState"]));
                            dimm.__n155706dce956a8a4c981c07a = SupplyStateName(System.Convert.ToUInt16(m_leak0["PowerSupplyState"]));
                            dimm.__n18b7797cd79e4031f766b85f = System.Convert.ToString(m_leak0["SystemType"]).Trim();
                            dimm.__n8dddd6028bc2596506319cd9 = ThermalStateName(System.Convert.ToUInt16(m_leak0["ThermalState"]));
                            dimm.__nb0ba90f3b4eb327653247c6d = SizeFormatter.FormatSize(System.Convert.ToUInt64(m_leak0["TotalPhysicalMemory"]));
                            dimm.__nd412e5012064c19517f26487 = System.Convert.ToString(m_leak0["UserName"]).Trim();
                            dimm.__n81b0dbc62134582c7d51ca94 = WakeUpTypeName(System.Convert.ToUInt16(m_leak0["WakeUpType"]));
                            dimm.ໄ = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return dimm;
                }

                /// <summary>
                /// Codes 0 to 2 have names. Code 3 and any other value fall through to "Unknown".
                /// The power-on password status uses this table too.
                /// </summary>
                static string PasswordStatusName(UInt16 status)
                {
                    switch (status)
                    {
                        case 0:
                            return "Disabled";
                        case 1:
                            return "Enabled";
                        case 2:
                            return "Not Implemented";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Code 0 has no case of its own. Like every other unlisted value, it ends at
                /// "Standalone Workstation" rather than "Unknown".
                /// </summary>
                static string DomainRoleName(UInt16 role)
                {
                    switch (role)
                    {
                        case 1:
                            return "Member Workstation";
                        case 2:
                            return "Standalone Server";
                        case 3:
                            return "Member Server";
                        case 4:
                            return "Backup Domain Controller";
                        case 5:
                            return "Primary Domain Controller";
                        default:
                            break;
                    }
                    return "Standalone Workstation";
                }

                /// <summary>
                /// The power-on password status uses the same codes as the administrator password
                /// status, so this method just forwards to PasswordStatusName.
                /// </summary>
                static string PowerOnPasswordStatusName(UInt16 status)
                {
                    return PasswordStatusName(status);
                }

                /// <summary>
                /// Codes 1 to 7 have names. Code 0 and any larger code return "Unknown".
                /// </summary>
                static string PowerStateName(UInt16 state)
                {

                    switch (state)
                    {
                        case 1:
                            return "Full Power";
                        case 2:
                            return "Power Save - Low Power Mode";
                        case 3:
                            return "Power Save - Standby";
                        case 4:
                            return "Power Save - Unknown";
                        case 5:
                            return "Power Cycle";
                        case 6:
                            return "Power Off";
                        case 7:
                            return "Power Save - Warning";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// The named codes are 1 and 3 to 6. Codes 0 and 2 and any value above 6 return
                /// "Unknown".
                /// </summary>
                static string SupplyStateName(UInt16 state)
                {
                    switch (state)
                    {
                        case 3:
                            return "Safe";
                        case 4:
                            return "Warning";
                        case 5:
                            return "Critical";
                        case 6:
                            return "Non-recoverable";
                        case 1:
                            return "Other";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Thermal state shares the code table of the power supply state, so the same
                /// number gives the same text in both fields.
                /// </summary>
                static string ThermalStateName(UInt16 state)
                {
                    return SupplyStateName(state);
                }

                /// <summary>
                /// Codes 0 to 8 have names except 2. Code 2 and any value above 8 return "Unknown".
                /// </summary>
                static string WakeUpTypeName(UInt16 wakeUpType)
                {
                    switch (wakeUpType)
                    {
                        case 0:
                            return "Reserved";
                        case 1:
                            return "Other";
                        case 3:
                            return "APM Timer";
                        case 4:
                            return "Modem Ring";
                        case 5:
                            return "LAN Remote";
                        case 6:
                            return "Power Switch";
                        case 7:
                            return "PCI PME#";
                        case 8:
                            return "AC Power Restored";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                 /// <summary>
                 /// Reads the first Win32_ComputerSystemProduct row only. The flag is set after all
                 /// five strings are copied, so an exception leaves it unset while the fields
                 /// filled before the failure keep their values.
                 /// </summary>
                 static ฤ.ล.ComputerSystemProductInfo ReadSystemProduct()
                {
                    ฤ.ล.ComputerSystemProductInfo dimm = new ฤ.ล.ComputerSystemProductInfo();
                    try
                    {
                        var query = new ObjectQuery("select IdentifyingNumber, Name, UUID, Vendor, Version from Win32_ComputerSystemProduct");
                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            dimm.__n6949fa66b990c94da61b303e = Convert.ToString(m_leak0["IdentifyingNumber"]).Trim();
                            dimm.ӛ = Convert.ToString(m_leak0["Name"]).Trim();
                            dimm.__n995284c778e2b82a7b33ec96 = Convert.ToString(m_leak0["UUID"]).Trim();
                            dimm.__nf3d379e9d7b65fd6302ca56e = Convert.ToString(m_leak0["Vendor"]).Trim();
                            dimm.__n8af0faa47d4efc7d3ca2d5f5 = Convert.ToString(m_leak0["Version"]).Trim();
                            dimm.__nb288c8ee0210523a1e5b540d = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return dimm;
                }

                 /// <summary>
                 /// Unlike the single-row readers, this one keeps every Win32_BaseBoard row. Each
                 /// row has its own try, so one bad row doesn't drop the others.
                 /// </summary>
                 static List<ฤ.ล.BaseBoardInfo> ReadBaseBoards()
                {
                    List<ฤ.ล.BaseBoardInfo> mobos = new List<ฤ.ล.BaseBoardInfo>(0);
                    try
                    {
                        var query = new ObjectQuery("select HostingBoard, Manufacturer, Product, SerialNumber, Version from Win32_BaseBoard");
                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            try
                            {
                                ฤ.ล.BaseBoardInfo currentMotherboard = new ฤ.ล.BaseBoardInfo();
                                currentMotherboard.__nc80caceb07770e8a9aec47f0 = Convert.ToBoolean(m_leak0["HostingBoard"]);
                                currentMotherboard.__na771d27a9a09cd98663f1b41 = Convert.ToString(m_leak0["Manufacturer"]).Trim();
                                currentMotherboard.__n0d378c53b0c9bb337e5cc527 = Convert.ToString(m_leak0["Product"]).Trim();
                                currentMotherboard.__na036d4a8fb3f002f29274d7c = Convert.ToString(m_leak0["SerialNumber"]).Trim();
                                currentMotherboard.__n8af0faa47d4efc7d3ca2d5f5 = Convert.ToString(m_leak0["Version"]).Trim();
                                mobos.Add(currentMotherboard);
                            }
                            catch (Exception)
                            {
                                ;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return mobos;
                }

                 /// <summary>
                 /// Reads the first Win32_BIOS row only, like ReadComputerSystem. The flag is set
                 /// only after the five string fields have been copied.
                 /// </summary>
                 static ฤ.ล.BiosInfo ReadBios()
                {
                    ฤ.ล.BiosInfo dimm = new ฤ.ล.BiosInfo();
                    try
                    {
                        var query = new ObjectQuery("select Manufacturer, Name, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, Version from Win32_BIOS");
                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            dimm.__na771d27a9a09cd98663f1b41 = Convert.ToString(m_leak0["Manufacturer"]).Trim();
                            dimm.ӛ = Convert.ToString(m_leak0["Name"]).Trim();
                            dimm.__na036d4a8fb3f002f29274d7c = Convert.ToString(m_leak0["SerialNumber"]).Trim();
                            dimm.ໞ = Convert.ToString(m_leak0["SMBIOSBIOSVersion"]).Trim();
                            dimm.__n8af0faa47d4efc7d3ca2d5f5 = Convert.ToString(m_leak0["Version"]).Trim();
                            dimm.ໝ = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return dimm;
                }

                 /// <summary>
                 /// Makes one record per Win32_VideoController row, with the same per-row try as
                 /// the other list readers.
                 /// </summary>
                 static List<ฤ.ล.VideoControllerInfo> ReadVideoControllers()
                {
                    List<ฤ.ล.VideoControllerInfo> gpus = new List<ฤ.ล.VideoControllerInfo>(0);

                    try
                    {
                        var query = new ObjectQuery("select AdapterCompatibility, AdapterDACType, AdapterRAM, Availability, CurrentBitsPerPixel, CurrentHorizontalResolution, CurrentNumberOfColors, CurrentRefreshRate, CurrentVerticalResolution, DriverVersion, InfFilename, InfSection, InstalledDisplayDrivers, Name, VideoMemoryType, VideoArchitecture, VideoModeDescription, VideoProcessor from Win32_VideoController");
                        using (var searcher = new ManagementObjectSearcher(query))
                        using (var results = searcher.Get())
                        foreach (ManagementObject m_leak0 in results)
                        {
                            try
                            {
                                ฤ.ล.VideoControllerInfo currentGpu = new ฤ.ล.VideoControllerInfo();

                                currentGpu.__n021421f5af70af7c57414a86 = Convert.ToString(m_leak0["AdapterCompatibility"]).Trim();
                                currentGpu.__n8525952fb4d80846859209e3 = Convert.ToString(m_leak0["AdapterDACType"]).Trim();
                                // AdapterRAM is converted to UInt32 and widened for FormatSize. A
                                // missing value becomes 0 and is formatted as an empty string.
                                currentGpu.__nc33ed6b7920426cf4e762549 = SizeFormatter.FormatSize(Convert.ToUInt32(m_leak0["AdapterRAM"]));
                                currentGpu.__n9519b5bb1f973efb6f88397b = AvailabilityName(System.Convert.ToUInt16(m_leak0["Availability"]));
                                currentGpu.__n76e08469bf9b4cfb99f0b336 = Convert.ToUInt32(m_leak0["CurrentBitsPerPixel"]);
                                currentGpu.__n541ee1c3680cbf7491b635c7 = Convert.ToUInt32(m_leak0["CurrentHorizontalResolution"]);
                                currentGpu.__n35c351e0d3ae395cb6d88a2b = Convert.ToUInt64(m_leak0["CurrentNumberOfColors"]);
                                currentGpu.__ne528893a75fb108b23891cf1 = Convert.ToUInt32(m_leak0["CurrentRefreshRate"]);
                                currentGpu.__n37a188adbbc466fbabae8280 = Convert.ToUInt32(m_leak0["CurrentVerticalResolution"]);
                                currentGpu.__n9857140c373aec780df3af37 = Convert.ToString(m_leak0["DriverVersion"]).Trim();
                                currentGpu.__nd30bf96d80c9d2cd116e1064 = Convert.ToString(m_leak0["InfFilename"]).Trim();
                                currentGpu.__n149097fee189349efd5714bf = Convert.ToString(m_leak0["InfSection"]).Trim();
                                currentGpu.__n351fc2ba8fec4f25fe22f030 = Convert.ToString(m_leak0["InstalledDisplayDrivers"]).Trim();
                                currentGpu.ӛ = Convert.ToString(m_leak0["Name"]).Trim();
                                // VideoArchitecture and VideoMemoryType codes go through their
                                // name tables, and unlisted codes give "Unknown".
                                currentGpu.__n46a0e8de186040b08d6f6811 = VideoArchitectureName(System.Convert.ToUInt16(m_leak0["VideoArchitecture"]));
                                currentGpu.__n406cedaa642217949b1b39bc = VideoMemoryTypeName(System.Convert.ToUInt16(m_leak0["VideoMemoryType"]));
                                currentGpu.__n28d39d830559cc474b519e73 = Convert.ToString(m_leak0["VideoModeDescription"]).Trim();
                                currentGpu.__ne217bb5ee316ab0c69566700 = Convert.ToString(m_leak0["VideoProcessor"]).Trim();
                                gpus.Add(currentGpu);
                            }
                            catch (Exception)
                            {
                                ;
                            }

                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    return gpus;
                }

                /// <summary>
                /// Codes 1 to 21 have names. Code 2 is itself named "Unknown", which is also the
                /// text that 0 and values above 21 get from the fallback.
                /// </summary>
                static string AvailabilityName(UInt16 availability)
                {

                    switch (availability)
                    {
                        case 1:
                            return "Other";
                        case 2:
                            return "Unknown";
                        case 3:
                            return "Running/Full Power";
                        case 4:
                            return "Warning";
                        case 5:
                            return "In Test";
                        case 6:
                            return "Not Applicable";
                        case 7:
                            return "Power Off";
                        case 8:
                            return "Off Line";
                        case 9:
                            return "Off Duty";
                        case 10:
                            return "Degraded";
                        case 11:
                            return "Not Installed";
                        case 12:
                            return "Install Error";
                        case 13:
                            return "Power Save - Unknown";
                        case 14:
                            return "Power Save - Low Power Mode";
                        case 15:
                            return "Power Save - Standby";
                        case 16:
                            return "Power Cycle";
                        case 17:
                            return "Power Save - Warning";
                        case 18:
                            return "Paused";
                        case 19:
                            return "Not Ready";
                        case 20:
                            return "Not Configured";
                        case 21:
                            return "Quiesced";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Codes 1, 3 to 12 and 160 have names. Code 2 and every other value give
                /// "Unknown".
                /// </summary>
                static string VideoArchitectureName(ushort architecture)
                {
                    switch (architecture)
                    {
                        case 1:
                            return "Other";
                        case 3:
                            return "CGA";
                        case 4:
                            return "EGA";
                        case 5:
                            return "VGA";
                        case 6:
                            return "SVGA";
                        case 7:
                            return "MDA";
                        case 8:
                            return "HGC";
                        case 9:
                            return "MCGA";
                        case 10:
                            return "8514A";
                        case 11:
                            return "XGA";
                        case 12:
                            return "Linear Frame Buffer";
                        case 160:
                            return "PC-98";
                        default:
                            break;
                    }
                    return "Unknown";
                }

                /// <summary>
                /// Codes 1 to 13 have names. Code 2 maps to "Unknown" by its own case, and 0 and
                /// values above 13 reach "Unknown" through the fallback.
                /// </summary>
                static string VideoMemoryTypeName(ushort memoryType)
                {
                    switch (memoryType)
                    {
                        case 1:
                            return "Other";
                        case 2:
                            return "Unknown";
                        case 3:
                            return "VRAM";
                        case 4:
                            return "DRAM";
                        case 5:
                            return "SRAM";
                        case 6:
                            return "WRAM";
                        case 7:
                            return "EDO RAM";
                        case 8:
                            return "Burst Synchronous DRAM";
                        case 9:
                            return "Pipelined Burst SRAM";
                        case 10:
                            return "CDRAM";
                        case 11:
                            return "3DRAM";
                        case 12:
                            return "SDRAM";
                        case 13:
                            return "SGRAM";
                        default:
                            break;
                    }
                    return "Unknown";
                }
                public static class SizeFormatter
                {
                    /// <summary>
                    /// Divides by 1024 until the number is below 1024 or the unit reaches GB, and
                    /// prints two decimals for every unit above bytes. Zero gives an empty string.
                    /// Examples: 512 gives "512Byte"; 1536 gives 1.5, printed "1.50KB"; 1073741824
                    /// gives "1.00GB"; 2199023255552 stays in GB as "2048.00GB". The division is
                    /// done in float.
                    /// </summary>
                    public static string FormatSize(ulong size)
                    {
                        string result = "";
                        float value;

                        if (size != 0)
                        {
                            if (size < 1024)
                            {
                                result = size + "Byte";
                            }
                            else
                            {
                                value = size;
                                value /= 1024;
                                if (value < 1024)
                                {
                                    result = String.Format("{0:F2}", value) + "KB";
                                }
                                else
                                {
                                    value /= 1024;
                                    if (value < 1024)
                                    {
                                        result = String.Format("{0:F2}", value) + "MB";
                                    }
                                    else
                                    {
                                        value /= 1024;
                                        result = String.Format("{0:F2}", value) + "GB";
                                    }
                                }
                            }
                        }

                        // String.Format follows the current culture, which may write a decimal
                        // comma. Replacing commas keeps the text as "1.50KB" rather than "1,50KB"
                        // under such cultures.
                        result = result.Replace(",", ".");
                        return result;
                    }
                }
            }
        }

        public class ReportFactory
        {
            /// <summary>
            /// Dispatches on the menu command. The hardware report and the SMBIOS tables are both
            /// built fresh on each call and handed back through result with true. Any other command
            /// returns false and leaves result as it was passed. For SmbiosTables, result can be
            /// null when no table data was read, and the method still returns true.
            /// </summary>
            public static bool HandleCall(MenuCommand command, object argument, ref object result)
            {
                switch (command)
                {
                    case MenuCommand.HardwareReport:
                        result = Inventory.HardwareReader.BuildReport();
                        return true;
                    case MenuCommand.SmbiosTables:
                        result = SmbiosParser.ParseSmbiosTables();
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
