/*
 * Finds this machine's entry in an XML model list and compiles that entry's C# source into an
 * assembly that can reach ACPI through reflection. ScanDeviceXml walks the Model elements, matches
 * each one against the board, system or product identity, and records the first match in the
 * Cached fields and on AcpiDevice. CompileSourceToErrors unpacks a source path and an output path
 * from an untyped state object and passes them to CompileSourceFile. CompileSourceFile validates
 * and reads the source, wraps it with assembly info and a generated ACPI class, compiles it to
 * disk, and collects every problem as a CompilerError.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.CodeDom.Compiler;
using Engine = DORDEREX.Hardware;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class Acpi
        {
            public partial class AcpiDllLoader
            {
                // read the model list and select the entry of this machine
                private static bool ScanDeviceXml(string xmlPath)
                {
                    try
                    {
                        Common.Xml.XmlConfigReader reader = new Common.Xml.XmlConfigReader();
                        // The root element must match AcpiDevice.AppName. On a mismatch or a load
                        // failure, the method logs the file path and the expected root name and
                        // stops.
                        if (reader.Load(xmlPath, AcpiDevice.AppName, true) != true)
                        {
                            string[] rootError = new string[7];
                            rootError[0] = nhcKERNEL.GetText("ERROR_ACPIDLL_ERROR_XML_FILE");
                            rootError[1] = " ";
                            rootError[2] = xmlPath;
                            rootError[3] = "\r\n\r\n";
                            rootError[4] = nhcKERNEL.GetText("ERROR_ACPIDLL_XML_ROOT_NAME");
                            rootError[5] = " ";
                            rootError[6] = AcpiDevice.AppName;
                            nhcKERNEL.Log.Write(string.Concat(rootError), nhcKERNEL.Log.Level.Error);
                            return false;
                        }

                        // CachedRoot is set as soon as the file loads, even if no model later
                        // matches.
                        CachedRoot = xmlPath;
                        // A null result means there are no Model nodes to scan, so no machine can
                        // match.
                        XmlNode[] modelNodes = reader.GetNodes("", "Model");
                        if (modelNodes == null)
                        {
                            return false;
                        }

                        string[] attributes;
                        string location;
                        bool matched = false, validFile = false;
                        for (int index = 0; index < modelNodes.Length; index++)
                        {
                            attributes = reader.GetAttributes(modelNodes[index], new string[] { "name", "location", "class", "file" });
                            CachedName = attributes[0];
                            CachedLocation = attributes[1];
                            CachedClass = attributes[2];
                            CachedFile = attributes[3];
                            // An entry missing any of the four attributes is skipped, and the
                            // Cached fields are cleared so they never hold a half-read entry.
                            if (CachedName == null || CachedLocation == null || CachedClass == null || CachedFile == null)
                            {
                                CachedName = null;
                                CachedLocation = null;
                                CachedClass = null;
                                CachedFile = null;
                                continue;
                            }

                            // Only the three location values below are recognised. Any other
                            // location leaves matched false, so that entry is skipped like a
                            // non-match. Each comparison is an exact, case-sensitive string
                            // equality.
                            matched = false;
                            location = CachedLocation;
                            if (location == "MAINBOARD")
                            {
                                matched = SystemInfo.Inventory.HardwareIdentity.BoardIdentity.BoardProduct == CachedName;
                            }
                            else if (location == "SYSTEM")
                            {
                                matched = SystemInfo.Inventory.HardwareIdentity.SystemIdentity.SystemModel == CachedName;
                            }
                            else if (location == "PRODUCT")
                            {
                                matched = SystemInfo.Inventory.HardwareIdentity.ProductIdentity.ProductName == CachedName;
                            }

                            // Only matching entries go past this point, so the first matching
                            // entry decides the result and later entries are never examined.
                            if (matched != true)
                            {
                                CachedName = null;
                                CachedLocation = null;
                                CachedClass = null;
                                CachedFile = null;
                                continue;
                            }

                            validFile = false;
                            // The extension check ignores case, so "Acpi.CS" passes. The name must
                            // also be longer than three characters, so a bare ".cs" fails.
                            if (CachedFile.Length > 3 && CachedFile.Substring(CachedFile.Length - 3, 3).ToLowerInvariant() == ".cs")
                            {
                                validFile = true;
                            }

                            // A matched entry with a bad file name ends the scan with false rather
                            // than moving on to the next entry.
                            if (validFile != true)
                            {
                                string[] fileError = new string[7];
                                fileError[0] = nhcKERNEL.GetText("ERROR_ACPIDLL_ERROR_XML_FILE");
                                fileError[1] = " ";
                                fileError[2] = xmlPath;
                                fileError[3] = "\r\n\r\n";
                                fileError[4] = nhcKERNEL.GetText("ERROR_ACPIDLL_INVALID_FILE_ATTRIBUTE");
                                fileError[5] = " ";
                                fileError[6] = CachedFile;
                                nhcKERNEL.Log.Write(string.Concat(fileError), nhcKERNEL.Log.Level.Error);
                                return false;
                            }

                            // The matched name, class and file become the module, component and
                            // service names that later loading steps read from AcpiDevice.
                            AcpiDevice.ModuleName = CachedName;
                            AcpiDevice.ComponentName = CachedClass;
                            AcpiDevice.ServiceName = CachedFile;
                            return true;
                        }
                        // Reached when no entry matched. If no entry matched, the Cached fields
                        // are left null by the last reset.
                        return false;
                    }
                    catch
                    {
                        string[] readError = new string[8];
                        readError[0] = nhcKERNEL.GetText("ERROR_ACPIDLL_ERROR_XML_FILE");
                        readError[1] = " ";
                        readError[2] = xmlPath;
                        readError[3] = "\r\n\r\n";
                        readError[4] = nhcKERNEL.GetText("ERROR_ACPIDLL_INVALID_FILE_ATTRIBUTE");
                        readError[5] = " ";
                        readError[6] = AcpiDevice.AppName;
                        readError[7] = ".xml";
                        string message = string.Concat(readError);
                        nhcKERNEL.Log.Write(message, nhcKERNEL.Log.Level.Error);
                        return false;
                    }
                }

                /// <summary>
                /// Takes and returns a plain object so it can be used as an untyped callback. state
                /// must be a string array holding the source path at index 0 and the output path at
                /// index 1. The returned list of CompilerError is never null; it is empty when
                /// reading and compiling raised nothing.
                /// </summary>
                public static object CompileSourceToErrors(object state)
                {
                    string[] args = (string[])state;
                    string sourcePath = args[0];
                    string outputPath = args[1];
                    // The list starts empty and is filled only by CompileSourceFile.
                    List<CompilerError> errors = new List<CompilerError>(0);
                    CompileSourceFile(sourcePath, outputPath, ref errors);
                    return errors;
                }

                // source code and compiler
                private static bool CompileSourceFile(string sourcePath, string outputPath, ref List<CompilerError> errors)
                {
                    string message, sourceCode = null;
                    CompilerParameters parameters;
                    string[] parts = null;
                    CodeDomProvider provider;
                    CompilerResults results;
                    CompilerError[] compilerErrors;
                    int lineOffset = 0, index = 0;

                    // The source file is checked before the reader opens it.
                    Common.Files.FileOps.CheckFile(sourcePath);

                    try
                    {
                        // The reader detects the encoding from a byte order mark when one is
                        // present.
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(sourcePath, true))
                        {
                            // The stream is validated first, so it is rewound, and the reader's
                            // buffer dropped, before reading the full text. Without them, ReadToEnd
                            // would return what validation left buffered or unread.
                            if (Engine.Cpu.PreProcessor.ValidateStream(reader) == true)
                            {
                                reader.BaseStream.Position = 0;
                                reader.DiscardBufferedData();
                                sourceCode = reader.ReadToEnd();
                            }
                            else
                            {
                                parts = new string[7];
                                parts[0] = nhcKERNEL.GetText("ERROR_COMPILER_SOURCE_CODE");
                                parts[1] = "\r\n\r\n";
                                parts[2] = Engine.Cpu.PreProcessor.LastError;
                                parts[3] = "\r\n\r\n";
                                parts[4] = nhcKERNEL.GetText("ERROR_ACPIDLL_SOURCE_FILE");
                                parts[5] = " ";
                                parts[6] = sourcePath;
                                message = string.Concat(parts);
                                nhcKERNEL.Log.Write(message, nhcKERNEL.Log.Level.Error);
                                errors.Add(new CompilerError(sourcePath, 0, 0, "0", message));
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read failure is reported in the same two ways as a validation failure,
                        // using the exception message.
                        parts = new string[5];
                        parts[0] = nhcKERNEL.GetText("ERROR_ACPIDLL_READ_SOURCE_FILE");
                        parts[1] = " ";
                        parts[2] = sourcePath;
                        parts[3] = "\r\n\r\n";
                        parts[4] = ex.Message;
                        message = string.Concat(parts);
                        nhcKERNEL.Log.Write(message, nhcKERNEL.Log.Level.Error);
                        errors.Add(new CompilerError(sourcePath, 0, 0, "0", message));
                        return false;
                    }

                    // add the assembly info and the ACPI wrapper to the source code
                    lineOffset = 0;
                    // BuildAssemblyInfo supplies a header placed before the user's code and
                    // reports through lineOffset a value that is later subtracted from error line
                    // numbers. The appended ACPI class keeps a MethodInfo array given to init and
                    // forwards every call by fixed index: 0 to 4 for METHOD calls, 5 to 14 for the
                    // PACKAGE, BUFFER, NAME and FIELD reads and writes, 15 and 16 for the
                    // method-scoped reads and writes, and 17 and 18 for ReadData and WriteData.
                    // ref parameters are copied back out of the argument array after Invoke.
                    // getFieldFlags puts the access type in the low bits, defaulting to 1, and ORs
                    // in 0x10 for Lock and 0x20 or 0x40 for the update rule. For example,
                    // "DWordAcc", "Lock", "WriteAsZeros" gives 3 | 0x10 | 0x40 = 0x53.
                    sourceCode = string.Concat(BuildAssemblyInfo(ref lineOffset), sourceCode, "\r\n\r\npublic static class ACPI{public static System.Reflection.MethodInfo[] method_info = null;public static bool init(System.Reflection.MethodInfo[] _method_info){if (_method_info != null){method_info = _method_info;return true;}else{return false;}}public static class METHOD{public static bool Call(string method){return (bool)method_info[0].Invoke(null, new System.Object[] {method});}public static bool GetValue(string method, ref int value){object[] args = new object[] {method, value};bool result = (bool)method_info[1].Invoke(null, args);value = (int)args[1];return result;}public static bool SetValue(string method, int value){return (bool)method_info[2].Invoke(null, new System.Object[] {method, value});}public static bool SetValueWithReturn(string method, int value, ref int returnValue){object[] args = new object[] {method, value, returnValue};bool result = (bool)method_info[3].Invoke(null, args);returnValue = (int)args[2];return result;}public static bool Call(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount){object[] args = new object[] {method, InArgument, InArgumentCount, OutArgument, OutArgumentCount};bool result = (bool)method_info[4].Invoke(null, args);OutArgument = (int[])args[3];return result;}public static byte[] ReadData(string method){return (byte[])method_info[17].Invoke(null, new System.Object[] {method});}public static bool WriteData(string method, int index, int dataLength, byte[] data){return (bool)method_info[18].Invoke(null, new System.Object[] {method, index, dataLength, data});}}public static class PACKAGE{public static bool Read(string name, string path, ref int value){object[] args = new object[] {name, path, value};bool result = (bool)method_info[5].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string name, string path, int value){return (bool)method_info[6].Invoke(null, new System.Object[] {name, path, value});}public static bool Read(string method, string name, string path, ref int value){object[] args = new object[] {method, name, value, 2, 0, path};bool result = (bool)method_info[15].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string method, string name, string path, int value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, value, 2, 0, path});}}public static class BUFFER{public static bool Read(string name, int index, ref byte value){object[] args = new object[] {name, index, value};bool result = (bool)method_info[7].Invoke(null, args);value = (byte)args[2];return result;}public static bool Write(string name, int index, byte value){return (bool)method_info[8].Invoke(null, new System.Object[] {name, index, value});}public static bool Read(string method, string name, int index, ref byte value){int ivalue = (int)value;object[] args = new object[] {method, name, ivalue, 1, index, null};bool result = (bool)method_info[15].Invoke(null, args);value = (byte)((int)args[2]);return result;}public static bool Write(string method, string name, int index, byte value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, (int)value, 1, index, null});}}public static class NAME{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)method_info[9].Invoke(null, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)method_info[10].Invoke(null, new System.Object[] {name, value});}public static bool Read(string method, string name, ref int value){object[] args = new object[] {method, name, value, 0, 0, null};bool result = (bool)method_info[15].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string method, string name, int value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, value, 0, 0, null});}}public static class FIELD{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)method_info[11].Invoke(null, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)method_info[12].Invoke(null, new System.Object[] {name, value});}private static byte getFieldFlags(string accessType, string lockRule, string updateRule){byte fieldFlags = 1;if (accessType == \"AnyAcc\"){fieldFlags = 0;}else if (accessType == \"WordAcc\"){fieldFlags = 2;}else if (accessType == \"DWordAcc\"){fieldFlags = 3;}else if (accessType == \"QWordAcc\"){fieldFlags = 4;}else if (accessType == \"BufferAcc\"){fieldFlags = 5;}if (lockRule == \"Lock\"){fieldFlags |= 0x10;}if (updateRule == \"WriteAsOnes\"){fieldFlags |= 0x20;}else if (updateRule == \"WriteAsZeros\"){fieldFlags |= 0x40;}return fieldFlags;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = getFieldFlags(accessType, lockRule, updateRule);object[] args = new object[] {name, value, offset, dataSize, fieldFlags};bool result = (bool)method_info[13].Invoke(null, args);value = (int)args[1];return result;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize){object[] args = new object[] {name, value, offset, dataSize, (byte)0x01};bool result = (bool)method_info[13].Invoke(null, args);value = (int)args[1];return result;}public static bool WriteByOffset(string name, int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = getFieldFlags(accessType, lockRule, updateRule);return (bool)method_info[14].Invoke(null, new System.Object[] {name, value, offset, dataSize, fieldFlags});}public static bool WriteByOffset(string name, int value, int offset, byte dataSize){return (bool)method_info[14].Invoke(null, new System.Object[] {name, value, offset, dataSize, (byte)0x01});}}}\r\n");

                    // generate and execute ACPI to assembly compile
                    parameters = new CompilerParameters();
                    // The result is a library written to outputPath on disk, not an executable or
                    // an in-memory assembly.
                    parameters.GenerateExecutable = false;
                    parameters.OutputAssembly = outputPath;
                    parameters.IncludeDebugInformation = false;
                    // No references are added here, so the compiled code can use only what the
                    // compiler provides by default.
                    parameters.ReferencedAssemblies.Clear();
                    parameters.GenerateInMemory = false;
                    // With warning level 4 and warnings not treated as errors, warnings do not
                    // stop the build. They still appear in results.Errors, so the returned list
                    // can mix warnings and errors; IsWarning tells them apart.
                    parameters.WarningLevel = 4;

                    parameters.TreatWarningsAsErrors = false;
                    parameters.CompilerOptions = "/optimize";
                    // Temporary compiler files go to the current directory and are not kept.
                    parameters.TempFiles = new TempFileCollection(".", false);

                    try
                    {
                        provider = new Microsoft.CSharp.CSharpCodeProvider();
                        results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCode });

                        for (index = 0; index < results.Errors.Count; index++)
                        {
                            results.Errors[index].Line = results.Errors[index].Line - lineOffset;
                        }
                        // The errors are copied into an array and appended to the caller's list,
                        // keeping anything added earlier.
                        compilerErrors = new CompilerError[results.Errors.Count];
                        results.Errors.CopyTo(compilerErrors, 0);
                        errors.AddRange(compilerErrors);
                    }
                    catch (Exception ex)
                    {
                        nhcKERNEL.Log.Write(ex.Message, nhcKERNEL.Log.Level.Error);
                        errors.Add(new CompilerError(sourcePath, 0, 0, "0", ex.Message));
                    }

                    return true;
                }
            }
        }
    }
}
