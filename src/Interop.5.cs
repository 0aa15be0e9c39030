/*
 * Builds C# source text of assembly attributes stamped with the current time and a fresh GUID,
 * compiles ACPI module source and writes any compiler diagnostics to a text file beside the
 * source, and dispatches numbered menu and state commands to ACPI getters and setters. The Caches
 * delegate fields bind handler types to static helpers; each ArrayHelpers lookup resolves a name
 * through TryGetCached and forwards the resulting address and offset to an AcpiNative call.
 * LoadEntries rebuilds the shared CacheTables from parallel lists of names and byte blocks, and
 * the lookups read those tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.CodeDom.Compiler;
using Commands = DORDEREX.Bridges;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class Acpi
        {
            public partial class AcpiDllLoader
            {
                /// <summary>
                /// Key strings for configuration entries, kept as literals; ModelKey is capitalised
                /// while the other four are lower case, so any change must keep the exact spelling
                /// of the data they are matched against.
                /// </summary>
                private static class ConfigKeys
                {
                    public const string ModelKey = "Model";
                    public const string NameKey = "name";
                    public const string LocationKey = "location";
                    public const string ClassKey = "class";
                    public const string FileKey = "file";
                }

                /// <summary>
                /// Returns assembly-level attribute declarations as C# source, one CRLF-terminated
                /// line per attribute followed by two empty lines; index is set to 14 on every call
                /// whatever value the caller passed in.
                /// </summary>
                private static string BuildAssemblyInfo(ref int index)
                {
                    string s;
                    System.DateTime dtnow = System.DateTime.Now;
                    
                    Guid g;
                    DateTime dtDate;
                    int iyear = 0;
                    
                    // Every part comes from the one reading of DateTime.Now, so a call made across
                    // midnight or a minute boundary does not mix values from two moments.
                    dtDate = dtnow;
                    int idate = dtnow.Day;
                    int imonth = dtnow.Month;
                    iyear = dtDate.Year;
                    // Packs hour and minute into one number, so 14:05 gives 14*100+5 = 1405 and
                    // 09:07 gives 907; the largest value is 2359, and with year, month and day
                    // every version part stays under the 65535 limit that assembly versions allow.
                    int iTime = (dtnow.Hour * 100) + dtnow.Minute;
                    
                    // A new GUID per call, so two generated modules never share the Guid attribute
                    // even when built in the same minute.
                    g = Guid.NewGuid();
                    index = 14;
                    
                    // Mixes strings and ints so string.Concat(object[]) formats each element; a
                    // null AppName becomes an empty string rather than throwing.
                    object[] arrobj = {
                    "[assembly: System.Reflection.AssemblyTitle(\"NHC ACPI Module for ", AcpiDevice.AppName, " Computers\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyDescription(\"NHC ACPI Module for ", AcpiDevice.AppName, " Computers\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyConfiguration(\"\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyCompany(\"Open Source ACPI Module for Notebook Hardware Control\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyProduct(\"NHC ACPI Module for ", AcpiDevice.AppName, " Computers\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyCopyright(\"Open Source ACPI Module for Notebook Hardware Control\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyTrademark(\"\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyCulture(\"\")]" + "\r\n" + 
                    "[assembly: System.Runtime.InteropServices.ComVisible(false)]" + "\r\n" + 
                    "[assembly: System.Runtime.InteropServices.Guid(\"", g.ToString(), "\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyVersion(\"", iyear, ".", imonth, ".", idate, ".", iTime, "\")]" + "\r\n" + 
                    "[assembly: System.Reflection.AssemblyFileVersion(\"", iyear, ".", imonth, ".", idate, ".", iTime, "\")]" + "\r\n" + 
                    "\r\n" + 
                    "\r\n" };

                    s = string.Concat(arrobj);
                    return s;
                }

                /// <summary>
                /// Returns false if CompileSourceFile reports failure, and also if it succeeds but
                /// leaves any entry in the error list, including entries that are only warnings.
                /// Returns true only for a clean compile, after removing a leftover report file.
                /// </summary>
                private static bool CompileAndReport(string _strSource, string _strDestfile)
                {
                    string filexml;
                    bool bok;
                    List<CompilerError> arrErrors = new List<CompilerError>() { };
                    bok = CompileSourceFile(_strSource, _strDestfile, ref arrErrors);
                   
                    // An early failure from CompileSourceFile skips the report file and the logged
                    // message entirely; only the diagnostics path below writes them.
                    if (bok == false)
                    {
                        return false;
                    }

                    // Drops the last three characters of the source path and appends ".error.txt",
                    // so "Module.cs" becomes "Module.error.txt"; a source path shorter than three
                    // characters makes Remove throw ArgumentOutOfRangeException.
                    filexml = _strSource.Remove(_strSource.Length - 3, 3);
                    filexml = filexml + ".error.txt";
                    if (arrErrors.Count > 0)
                    {
                        int i2 = 0;
                        try
                        {
                            // Opens with append set to false, so each failed compile replaces the
                            // previous report instead of adding to it.
                            using (StreamWriter sw = new StreamWriter(filexml, false))
                            {
                                sw.WriteLine(SharedMethods.GetMessageString("ERROR_COMPILER_SOURCE_CODE"));
                                sw.WriteLine(SharedMethods.GetMessageString("ERROR_ACPIDLL_SOURCE_FILE") + " " + _strSource);
                                sw.WriteLine(SharedMethods.GetMessageString("ERROR_ACPIDLL_DESTINATION_FILE") + " " + _strDestfile);
                                sw.WriteLine("");
                                sw.WriteLine(SharedMethods.GetMessageString("ERROR_COMPILER_INFO"));
                                sw.WriteLine("");
                                // Writes one block per diagnostic with number, text, position and
                                // whether it is a warning, separated by blank lines.
                                for (i2 = 0; i2 < arrErrors.Count; i2++)
                                {
                                    sw.WriteLine("  ErrorNumber:  " + arrErrors[i2].ErrorNumber);
                                    sw.WriteLine("  ErrorText:    " + arrErrors[i2].ErrorText);
                                    sw.WriteLine("  Line:         " + arrErrors[i2].Line);
                                    sw.WriteLine("  Column:       " + arrErrors[i2].Column);
                                    sw.WriteLine("  IsWarning:    " + arrErrors[i2].IsWarning);
                                    sw.WriteLine("");
                                }
                            }
                        }
                        catch
                        { }
                        // The logged message names both the destination file and the report path;
                        // it is shown even when writing the report above failed, because the catch
                        // swallows that exception.
                        string[] arr  = { SharedMethods.GetMessageString("ERROR_COMPILER_SOURCE_CODE"), "\r\n\r\n", 
                        SharedMethods.GetMessageString("ERROR_COMPILER_CREATE_FILE"), " ", _strDestfile, "\r\n\r\n", 
                        SharedMethods.GetMessageString("ERROR_COMPILER_OUTPUT_FILE"), " ", filexml
                        };
                        SharedMethods.MessageService.DisplayMessageService(string.Concat(arr), SharedMethods.MessageService.types.LOG_ERROR);
                        return false;
                    }

                    // A clean compile deletes any report left by an earlier failing run so it is
                    // not mistaken for current output; a failure to delete is ignored and true is
                    // still returned.
                    try
                    {
                        if (System.IO.File.Exists(filexml))
                        {
                            System.IO.File.Delete(filexml);
                        }
                    }
                    catch
                    { }
                    return true;
                }
            }

            /// <summary>
            /// Maps menu and state command values onto ACPI properties and calls. Each handler
            /// returns false only for commands it does not know, leaving result untouched in that
            /// case, so callers can try several accessors in turn.
            /// </summary>
            public static class AcpiAccessor
            {
                /// <summary>
                /// Arguments are cast without checks: a value of the wrong type throws
                /// InvalidCastException, and a null argument for an int case throws
                /// NullReferenceException when unboxed.
                /// </summary>
                public static bool HandleCall(Commands.MenuCommand command, object argument, ref object result)
                {
                    switch (command)
                    {
                        case Commands.MenuCommand.Menu042:
                            result = Acpi.Enabled;
                            return true;
                        case Commands.MenuCommand.Menu043:
                            result = Acpi.Loaded;
                            return true;
                        case Commands.MenuCommand.Menu044:
                            result = AcpiDevice.GetFlags();
                            return true;
                        case Commands.MenuCommand.Menu045:
                            result = AcpiDevice.GetIdentity();
                            return true;
                        case Commands.MenuCommand.Menu046:
                            result = AcpiDevice.GetKeyNames();
                            return true;
                        case Commands.MenuCommand.Menu047:
                            result = AcpiDevice.GetCount();
                            return true;
                        case Commands.MenuCommand.Menu048:
                            result = AcpiDevice.GetAt((int)argument);
                            return true;
                        case Commands.MenuCommand.Menu049:
                            result = AcpiDevice.GetAll();
                            return true;
                        // Expects an int[] with at least two elements, the two positions passed to
                        // TryReadSample. A failed read stores null but still returns true, because
                        // the return value means the command was handled, not that a sample
                        // exists.
                        case Commands.MenuCommand.Menu050:
                            {
                                double sample = 0d;
                                int[] position = (int[])argument;
                                if (AcpiDevice.BufferOps.TryReadSample(position[0], position[1], ref sample))
                                {
                                    result = sample;
                                }
                                else
                                {
                                    result = null;
                                }
                                return true;
                            }
                        case Commands.MenuCommand.Menu051:
                            result = AcpiDevice.BufferOps.CollectSamples((int)argument);
                            return true;
                        case Commands.MenuCommand.Menu052:
                            result = AcpiDevice.GetStaticValue((int)argument);
                            return true;
                        case Commands.MenuCommand.Menu053:
                            result = AcpiState.ShowDetails;
                            return true;
                        case Commands.MenuCommand.Menu054:
                            result = AcpiState.Active;
                            return true;
                        case Commands.MenuCommand.Menu055:
                            result = AcpiState.ShowOnlyErrors;
                            return true;
                        case Commands.MenuCommand.Menu056:
                            result = AcpiState.Pause;
                            return true;
                        case Commands.MenuCommand.Menu057:
                            result = AcpiState.TakeSnapshot((int)argument);
                            return true;
                        case Commands.MenuCommand.Menu058:
                            result = AcpiDllLoader.CompileSourceToErrors(argument);
                            return true;
                        default:
                            return false;
                    }
                }

                /// <summary>
                /// Setters of plain flags always return true; the ApplyValues, ApplyFlags,
                /// LocateModelEntry and Apply cases pass through the callee's own success value.
                /// </summary>
                public static bool HandleValue(Commands.StateCommand command, object value)
                {
                    switch (command)
                    {
                        case Commands.StateCommand.State30:
                            Acpi.Enabled = (bool)value;
                            return true;
                        case Commands.StateCommand.State31:
                            return AcpiDevice.ApplyValues((object[])value);
                        case Commands.StateCommand.State32:
                            return AcpiDevice.ApplyFlags((int[])value);
                        case Commands.StateCommand.State33:
                            AcpiState.ShowDetails = (bool)value;
                            return true;
                        case Commands.StateCommand.State34:
                            AcpiState.Active = (bool)value;
                            return true;
                        case Commands.StateCommand.State35:
                            AcpiState.ShowOnlyErrors = (bool)value;
                            return true;
                        case Commands.StateCommand.State36:
                            AcpiState.Pause = (bool)value;
                            return true;
                        case Commands.StateCommand.State37:
                            {
                                // Needs a string[] of at least six elements, taken positionally; a
                                // shorter array throws IndexOutOfRangeException.
                                string[] parts = (string[])value;
                                return AcpiDllLoader.LocateModelEntry(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
                            }
                        case Commands.StateCommand.State38:
                            return Acpi.Apply((List<string>)value);
                        default:
                            return false;
                    }
                }
            }

            /// <summary>
            /// Each underlying value has two names, so 0 and 1 parse from either spelling, but
            /// converting a value back to a name may yield either one, as the runtime does not fix
            /// which duplicate ToString returns.
            /// </summary>
            public enum ControlMode : int
            {
                无动作 = 0, 等同销毁 = 1,
                Off = 0,
                On = 1
            }

            /// <summary>
            /// Same two-names-per-value layout as ControlMode: 0 and 1 each have two members, and
            /// formatting a value may return either name.
            /// </summary>
            public enum ActionKind : int
            {
                无 = 0, 重新初始化 = 1,
                Low = 0,
                High = 1
            }

            /// <summary>
            /// Same layout again; code comparing by numeric value is unaffected by which of the
            /// paired names was used.
            /// </summary>
            public enum FanMode : int
            {
                无 = 0, 无提示 = 1,
                Normal = 0,
                Extended = 1
            }
        }

        public partial class Caches
        {
            /// <summary>
            /// Public, non-readonly static fields, each bound during type initialisation to one
            /// helper; any caller may replace a handler, and later invocations use whatever
            /// delegate is assigned at that moment.
            /// </summary>
            public static ValidateNameHandler ValidateHandler = new ValidateNameHandler(ArrayHelpers.TryParseRange);
            public static TryGetIntHandler ReadIntHandler = new TryGetIntHandler(ArrayHelpers.TryParseIndex);
            public static CheckIntHandler ParseIntHandler = new CheckIntHandler(ArrayHelpers.TryParseOffset);
            public static TryGetIntRefHandler ParseOffsetHandler = new TryGetIntRefHandler(ArrayHelpers.TryParseScaled);
            public static MatchArrayHandler ParseRefHandler = new MatchArrayHandler(ArrayHelpers.TryParseBuffer);
            public static ReadListsHandler ParseArrayHandler = new ReadListsHandler(ArrayHelpers.LoadEntries);
            public static TryGetStringRefHandler ProcessListHandler = new TryGetStringRefHandler(Encoder.TryResolve);
            public static CheckStringIntHandler LoadListHandler = new CheckStringIntHandler(Encoder.TryResolveAt);
            public static TryGetByteHandler ReadBufferHandler = new TryGetByteHandler(ByteCache.TryReadByte);
            public static CheckByteHandler WriteBufferHandler = new CheckByteHandler(ByteCache.TryWriteByte);
            public static TryLookupIntHandler ReadFlagHandler = new TryLookupIntHandler(IntCache.TryReadInt);
            public static LookupIntHandler WriteFlagHandler = new LookupIntHandler(IntCache.TryWriteInt);
            public static TryParseIntHandler ReadStateHandler = new TryParseIntHandler(PathResolver.TryReadCount);
            public static ParseIntHandler2 WriteStateHandler = new ParseIntHandler2(PathResolver.TryWriteCount);
            public static TryRangeHandler ReadModeHandler = new TryRangeHandler(PathResolver.TryEnumerate);
            public static RangeHandler WriteModeHandler = new RangeHandler(PathResolver.TryMatch);
            public static FormatHandler ReadLevelHandler = new FormatHandler(Resolver.ProcessStream);
            public static FormatCountHandler WriteLevelHandler = new FormatCountHandler(Resolver.ProcessStreamChecked);
            public static ExtractBytesHandler ReadSpeedHandler = new ExtractBytesHandler(ByteReader.GetBytes);
            public static MeasureHandler WriteSpeedHandler = new MeasureHandler(ByteReader.CopyBytes);

            public partial class ArrayHelpers
            {
                /// <summary>
                /// The five lookup helpers share one shape: TryGetCached resolves the name into
                /// offset, address and length, a miss returns false with no native call, and a hit
                /// forwards address and offset. Length is filled but not used here.
                /// </summary>
                public static bool TryParseRange(string name)
                {
                    uint offset = 0u;
                    uint address = 0u;
                    uint length = 0u;
                    if (!TryGetCached(name, ref offset, ref address, ref length))
                    {
                        return false;
                    }
                    return AcpiNative.TryExecute(address, offset);
                }

                /// <summary>
                /// value receives whatever the native call writes through its ref parameter; on a
                /// cache miss it keeps the caller's original value.
                /// </summary>
                public static bool TryParseIndex(string name, ref int value)
                {
                    uint offset = 0u;
                    uint address = 0u;
                    uint length = 0u;
                    if (!TryGetCached(name, ref offset, ref address, ref length))
                    {
                        return false;
                    }
                    return AcpiNative.TryExecuteWithCode(address, offset, ref value);
                }

                /// <summary>
                /// Passes the caller's integer in only; nothing comes back except the success flag.
                /// </summary>
                public static bool TryParseOffset(string name, int value)
                {
                    uint offset = 0u;
                    uint address = 0u;
                    uint length = 0u;
                    if (!TryGetCached(name, ref offset, ref address, ref length))
                    {
                        return false;
                    }
                    return AcpiNative.SendControl(address, offset, value);
                }

                /// <summary>
                /// Sends value in and takes result back through ref; result stays unchanged when
                /// the name is not cached.
                /// </summary>
                public static bool TryParseScaled(string name, int value, ref int result)
                {
                    uint offset = 0u;
                    uint address = 0u;
                    uint length = 0u;
                    if (!TryGetCached(name, ref offset, ref address, ref length))
                    {
                        return false;
                    }
                    return AcpiNative.SendControlWithOutput(address, offset, value, ref result);
                }

                /// <summary>
                /// The array lengths are forwarded as given, with no check here that they match
                /// input.Length or output.Length.
                /// </summary>
                public static bool TryParseBuffer(string name, int[] input, int inputLength, ref int[] output, int outputLength)
                {
                    uint offset = 0u;
                    uint address = 0u;
                    uint length = 0u;
                    if (!TryGetCached(name, ref offset, ref address, ref length))
                    {
                        return false;
                    }
                    return AcpiNative.SendBufferControl(address, offset, input, inputLength, ref output, outputLength);
                }

                /// <summary>
                /// Rebuilds the shared cache from parallel lists where names[i] pairs with
                /// blocks[i]. A null or empty name list, or a block list of a different count, is
                /// rejected before anything in the cache changes.
                /// </summary>
                public static bool LoadEntries(List<string> names, List<byte[]> blocks)
                {
                    if (names == null || names.Count <= 0)
                    {
                        return false;
                    }
                    if (blocks == null || blocks.Count != names.Count)
                    {
                        return false;
                    }

                    // The tables are emptied before the per-entry checks run, so a bad entry at
                    // position 2 leaves primaryValues and secondaryValues with entries 0 and 1
                    // while keys stays empty.
                    CacheTables.keys.Clear();
                    CacheTables.primaryValues.Clear();
                    CacheTables.secondaryValues.Clear();
                    CacheTables.fallbackValue = 0u;

                    // Declared outside the loop and passed by ref, so each PackChunks call sees
                    // the values the previous entry left in them; the first entry starts from
                    // zero.
                    uint extraFirst = 0u;
                    uint extraSecond = 0u;
                    uint extraThird = 0u;
                    int count = names.Count;
                    for (int index = 0; index < count; index++)
                    {
                        // Each name must be one to four characters long; null, empty or longer
                        // names abort the whole load.
                        if (names[index] == null || names[index].Length <= 0 || names[index].Length > 4)
                        {
                            return false;
                        }
                        if (blocks[index] == null || blocks[index].Length <= 0)
                        {
                            return false;
                        }

                        // Only the first element of the encoded name is passed on, together with
                        // the entry's position and the total count.
                        uint[] encoded = EncodeName(names[index]);
                        uint fallback = 0u;
                        uint primary = 0u;
                        uint secondary = 0u;
                        int error = AcpiNative.PackChunks(encoded[0], index, count, blocks[index], ref fallback, ref primary, ref secondary, ref extraFirst, ref extraSecond, ref extraThird);
                        if (error != 0)
                        {
                            // A nonzero code from PackChunks is reported and stops the load,
                            // leaving the tables partly filled as described above.
                            ErrorNotifier.ReportError(error);
                            return false;
                        }

                        CacheTables.primaryValues.Add(primary);
                        CacheTables.secondaryValues.Add(secondary);
                        // Overwritten on every pass, so after the loop fallbackValue holds the
                        // value from the last entry only, while primary and secondary values are
                        // kept per entry in name order.
                        CacheTables.fallbackValue = fallback;
                    }

                    // The cache keeps its own copy of the names, so the next call's Clear leaves
                    // the caller's list alone.
                    CacheTables.keys = new List<string>(names);
                    return true;
                }
            }
        }
    }
}
