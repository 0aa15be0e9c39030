/*
 * Finds, builds and loads the ACPI driver library for the current machine. ResolveSourceFile picks
 * the first xml file in the acpi folder whose base name matches the board, system or product
 * manufacturer and passes it to ScanDeviceXml. It then finds the service file and the library
 * beside it, rebuilding when the library is missing or older. TryLoadAcpiDll calls it first, loads
 * the library from its bytes and looks up the manufacturer class and its nested product class,
 * storing the results on AcpiDevice. LocateModelEntry separately keeps Model entries in an xml
 * settings file, using the static Cached fields to remember the last entry it wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using static Utilities.XmlTools;
using static Utilities.TextTools;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class Acpi
        {
            public partial class AcpiDllLoader
            {
                private const int MaxOldDllCount = 5;              // the dll may be called many times in the program, so after a certain time delete it for freigen memory
                /// <summary>
                /// This is appended directly to Host.Label, and file names below are cut by plain
                /// length arithmetic against the resulting folder string.
                /// </summary>
                private static readonly string AcpiFolderName = "acpi" + Path.DirectorySeparatorChar;        // path of file xml
                private static string CachedRoot;
                private static string CachedName;
                private static string CachedLocation;
                private static string CachedClass;              //the name of dll type, it may be different for diferent types of product
                private static string CachedFile;              //file path and name for the dll

                /// <summary>
                /// Returns true when a matching driver library is loaded and both its manufacturer
                /// class and its nested product class were found. Also returns true right after
                /// asking for a restart. Any exception gives false, and its message is shown.
                /// </summary>
                public static bool TryLoadAcpiDll(List<string> arguments)
                {
                    // changed is set by ResolveSourceFile when the library is missing or older
                    // than its service file. result stays false until both classes are found.
                    bool changed = false, result = false;
                    string sourceFile = "";
                    Type type;
                    string[] strArray;
                    string[] strArray1;

                    if (!ResolveSourceFile(ref sourceFile, ref changed))
                        return false;

                    try
                    {
                        // Each rebuilt library loaded while an earlier one is in memory raises
                        // SessionId. Loaded assemblies stay in the process, so once SessionId
                        // exceeds MaxOldDllCount the program restarts with the same arguments
                        // instead of loading another.
                        if (changed && Interop.Acpi.AcpiDevice.LoadedAssembly != null)
                        {
                            Interop.Acpi.AcpiDevice.SessionId++;
                            if (Interop.Acpi.AcpiDevice.SessionId > MaxOldDllCount)
                            {
                                Language.Messages.ShowKey("ACPI_CONTROL_SYSTEM_REMOVE_OLD_DLL", Language.Messages.Level.Information);
                                AppCore.RestartLauncher.Restart(arguments);
                                return true;
                            }
                        }

                        // Nothing was rebuilt and a library is already loaded, so the existing
                        // assembly and the ConfigType found earlier are kept.
                        if (changed == false && Interop.Acpi.AcpiDevice.LoadedAssembly != null)
                            return true;

                        // Loading from a byte array rather than a path leaves the file on disk
                        // unlocked, so a later rebuild can replace it.
                        Interop.Acpi.AcpiDevice.LoadedAssembly = Assembly.Load(File.ReadAllBytes(sourceFile));
                        // With throwOnError false and ignoreCase true, AppName matches regardless
                        // of case. A missing class gives null and the message below rather than an
                        // exception.
                        type = Interop.Acpi.AcpiDevice.LoadedAssembly.GetType(Interop.Acpi.AcpiDevice.AppName, false, true);
                        if (type == null)
                        {
                            strArray1 = new string[7];
                            strArray1[0] = Language.GetText("ERROR_ACPIDLL_MANUFACTURER_CLASS_NOT_FOUND");
                            strArray1[1] = " ";
                            strArray1[2] = Interop.Acpi.AcpiDevice.AppName;
                            strArray1[3] = "\r\n\r\n";
                            strArray1[4] = Language.GetText("ERROR_ACPIDLL_SOURCE_FILE");
                            strArray1[5] = " ";
                            strArray1[6] = sourceFile;
                            Language.Messages.Show(string.Concat(strArray1), Language.Messages.Level.Error);
                            return false;
                        }
                        // The product class is looked up, ignoring case, as a public type nested
                        // inside the manufacturer class.
                        Interop.Acpi.AcpiDevice.ConfigType = type.GetNestedType(Interop.Acpi.AcpiDevice.ComponentName, BindingFlags.Public | BindingFlags.IgnoreCase);
                        if (Interop.Acpi.AcpiDevice.ConfigType == null)
                        {
                            strArray = new string[7];
                            strArray[0] = Language.GetText("ERROR_ACPIDLL_PRODUCT_CLASS_NOT_FOUND");
                            strArray[1] = " ";
                            strArray[2] = Interop.Acpi.AcpiDevice.ComponentName;
                            strArray[3] = "\r\n\r\n";
                            strArray[4] = Language.GetText("ERROR_ACPIDLL_SOURCE_FILE");
                            strArray[5] = " ";
                            strArray[6] = sourceFile;
                            Language.Messages.Show(string.Concat(strArray), Language.Messages.Level.Error);
                            return false;
                        }
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception, from reading the file, loading a bad image or reflection,
                        // is shown with the source path and makes the result false.
                        Language.Messages.Show(ex.Message + "\r\n\r\n" + Language.GetText("ERROR_ACPIDLL_SOURCE_FILE") + " " + sourceFile, Language.Messages.Level.Error);
                        result = false;
                    }

                    return result;
                }

                private static bool ResolveSourceFile(ref string sourceFile, ref bool changed)
                {
                    string[] fileNames;
                    int i, index;
                    string nameWO, xmlFile;
                    DateTime w, x;

                    string directory;

                    // Only the top level of the folder is searched, and a missing folder means no
                    // library can be resolved.
                    directory = Host.Label + AcpiFolderName; // filepath
                    if (Directory.Exists(directory) == true)
                        fileNames = Directory.GetFiles(directory, "*.xml", SearchOption.TopDirectoryOnly);
                    else
                        return false;

                    if (fileNames == null)
                        return false;

                    // The hardware identity is filled in before its manufacturer strings are read
                    // below.
                    SystemInfo.Inventory.HardwareIdentity.Populate();

                    for (i = 0; i < fileNames.Length; i++)
                    {
                        // Skips a path with nothing between the folder and the four-character
                        // ".xml" extension, so the Substring below always gets a positive length.
                        if (directory.Length >= fileNames[i].Length - 4)
                            continue;

                        // Strips the folder prefix and the extension, so "acpi\Acme.xml" under the
                        // acpi folder gives nameWO "Acme".
                        nameWO = fileNames[i].Substring(directory.Length, fileNames[i].Length - directory.Length - 4);

                        // The board, system and product strings are tried in that order. The first
                        // file, in the order GetFiles returns them, whose base name IndexOf finds
                        // in any of them wins. A name longer than an identity string is never
                        // tried against that string.
                        if (SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardManufacturer != null
                            && nameWO.Length <= SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardManufacturer.Length)
                        {
                            index = StringHelper.IndexOf(SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardManufacturer, nameWO, 0, nameWO.Length, true);
                            if (index != -1)
                            {
                                Interop.Acpi.AcpiDevice.AppName = nameWO;
                                break;
                            }
                        }

                        if (SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemManufacturer != null
                            && nameWO.Length <= SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemManufacturer.Length)
                        {
                            index = StringHelper.IndexOf(SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemManufacturer, nameWO, 0, nameWO.Length, true);
                            if (index != -1)
                            {
                                Interop.Acpi.AcpiDevice.AppName = nameWO;
                                break;
                            }
                        }

                        if (SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductVendor != null
                            && nameWO.Length <= SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductVendor.Length)
                        {
                            index = StringHelper.IndexOf(SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductVendor, nameWO, 0, nameWO.Length, true);
                            if (index != -1)
                            {
                                Interop.Acpi.AcpiDevice.AppName = nameWO;
                                break;
                            }
                        }
                    }

                    // The loop ran to the end without a break, so no file matched.
                    if (i >= fileNames.Length)
                        return false;

                    // The matched xml file must pass ScanDeviceXml before ServiceName is used to
                    // build the paths below.
                    if (ScanDeviceXml(fileNames[i]) == false)
                        return false;

                    xmlFile = directory + Interop.Acpi.AcpiDevice.ServiceName;

                    if (System.IO.File.Exists(xmlFile) == false)
                    {
                        string str1 = Language.GetText("ERROR_ACPIDLL_FIND_SOURCE_FILE") + " " + xmlFile;
                        Language.Messages.Show(str1, Language.Messages.Level.Error);
                        return false;
                    }

                    // The service file ends in ".cs" (ScanDeviceXml accepts no other), so the
                    // library name drops those 3 characters and adds ".dll": "Acme.cs" becomes
                    // "Acme.dll".
                    sourceFile = directory + Interop.Acpi.AcpiDevice.ServiceName.Remove(Interop.Acpi.AcpiDevice.ServiceName.Length - 3, 3) + ".dll";

                    if (System.IO.File.Exists(sourceFile) == true)
                    {
                        // DateTime.Compare is positive only when the service file was written
                        // after the library, which marks the library as stale; equal times leave
                        // changed false.
                        w = System.IO.File.GetLastWriteTime(sourceFile);
                        x = System.IO.File.GetLastWriteTime(xmlFile);
                        if (DateTime.Compare(x, w) > 0)
                            changed = true;
                    }
                    else
                        changed = true;

                    if (changed == true)
                    {
                        // A rebuild goes through ElevationHelper.Relaunch first. When that returns
                        // false, the method returns true without compiling and leaves changed set
                        // for the caller.
                        if (AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.CompileAcpi) == false)
                            return true;

                        // A failed compile ends resolution with false.
                        if (CompileAndReport(xmlFile, sourceFile) == false)
                            return false;
                    }
                    return true;
                }

                /// <summary>
                /// Adds or updates a Model element in the xml file named by folder and fileName,
                /// creating the file when it cannot be loaded.
                /// </summary>
                public static bool LocateModelEntry(string folder, string fileName, string name, string location, string className, string file)
                {
                    XmlNode[] xmlnodes;
                    XmlNode xmlnode;
                    int i;
                    XmlConfigReader xdoc = new XmlConfigReader();

                    if (xdoc.Load(folder, fileName, true) == false)
                        xdoc.Create(folder, fileName);

                    // The cached values describe the entry written by the previous call. With all
                    // four known, the node holding them is searched for so it can be overwritten
                    // in place.
                    if (CachedName != null && CachedLocation != null && CachedClass != null && CachedFile != null)
                    {
                        xmlnodes = xdoc.GetNodes("", "Model");
                        if (xmlnodes != null)
                        {
                            for (i = 0; i < xmlnodes.Length; i++)
                            {
                                string[] strArray = xdoc.ReadAttributes(xmlnodes[i], new string[4] { "name", "location", "class", "file" });
                                // A node matches only when all four attributes equal the cached
                                // values exactly, compared as case-sensitive strings.
                                if (strArray[0] != CachedName)
                                    continue;
                                if (strArray[1] != CachedLocation)
                                    continue;

                                if (strArray[2] == CachedClass)
                                    if (strArray[3] == CachedFile)
                                    {
                                        // The cache moves to the new values before writing, so the
                                        // next call looks for this node.
                                        CachedName = name;
                                        CachedLocation = location;
                                        CachedClass = className;
                                        CachedFile = file;

                                        return xdoc.WriteAttributes(xmlnodes[i],
                                            new string[4] { "name", "location", "class", "file" },
                                            new string[4] { name, location, className, file });
                                    }
                            }
                        }
                    }

                    // This runs on the first call, when any cached value is null, or when no node
                    // held the cached values; a new Model node is then appended.
                    xmlnode = xdoc.AddNode("", "Model", true);

                    CachedName = name;
                    CachedLocation = location;
                    CachedClass = className;
                    CachedFile = file;

                    return xdoc.WriteAttributes(xmlnode,
                        new string[4] { "name", "location", "class", "file" },
                        new string[4] { name, location, className, file });
                }
            }
        }
    }
}
