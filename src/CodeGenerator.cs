/*
 * Compiles configured CPU decode snippets into an assembly and routes reported CPU values through
 * methods found in it. CompileProcessorAssembly checks each snippet with PreProcessor, builds
 * source with GenerateSource and compiles it to a file with the CodeDOM C# provider; any failure
 * becomes a localized message that can include the compiler errors. The Override methods share the
 * static gate `_ް`, per-value flags and reflected method objects. Each one passes its input
 * through the matching method only when all three allow it, and otherwise, or on any exception,
 * returns the input. LoadProcessorInfoFields copies profile values into the static fields of the
 * compiled Info type and records field order and units, and RestoreProcessorInfo reads them back
 * into the profile in that same order.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Management;
using System.Reflection;

namespace DORDEREX
{
    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CodeGenerator
            {
                /// <summary>
                /// Returns the compiled assembly, or null with errorMessage set when a snippet
                /// fails validation or compilation reports errors. The checks run in a fixed order
                /// and stop at the first failure, so the message names the first bad entry plus
                /// PreProcessor.LastError. If an exception escapes, the method returns null and
                /// leaves errorMessage as the caller passed it.
                /// </summary>
                private static Assembly CompileProcessorAssembly(CpuControlLoader.BoundsSettings bounds, CpuControlLoader.CpuControlState state, CpuControlLoader.CustomFunctions functions, String outputAssembly, String entryName, ref String errorMessage)
                {
                    try
                    {
                        String sourceCode;

                        // Every validation failure builds the same message from entryName and
                        // PreProcessor.LastError, so the text names the entry, not which field
                        // failed. LastError is read right after the failing call, before any other
                        // ValidateSource call can change it.
                        if (!PreProcessor.ValidateSource(bounds.Name))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.CodeName))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.VoltageDecodeStep))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.Stepping))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.Image))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.Architecture))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.Cache))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(bounds.Text))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        if (!PreProcessor.ValidateSource(state.DecodeValue))
                        {
                            errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                            return null;
                        }

                        // Custom functions are checked one by one after the fixed entries. An
                        // empty list adds no checks, and the first bad function stops the loop.
                        for (int index = 0; index < functions.Functions.Count; index++)
                        {
                            if (!PreProcessor.ValidateSource(functions.Functions[index]))
                            {
                                errorMessage = BuildWrongEntryMessage(entryName) + PreProcessor.LastError;
                                return null;
                            }
                        }

                        // The options are set up only after every snippet has passed validation,
                        // so nothing reaches the compiler unchecked.
                        CompilerParameters parameters = new CompilerParameters();

                        parameters.GenerateExecutable = false;
                        parameters.OutputAssembly = outputAssembly;
                        parameters.IncludeDebugInformation = false;

                        // The list is cleared, so no assembly references are passed to the
                        // compiler through these parameters.
                        parameters.ReferencedAssemblies.Clear();
                        // With GenerateInMemory false and OutputAssembly set, the compiled library
                        // is written to the given path, and CompiledAssembly is later loaded from
                        // that file.
                        parameters.GenerateInMemory = false;
                        parameters.WarningLevel = 4;
                        parameters.TreatWarningsAsErrors = false;

                        parameters.CompilerOptions = "/optimize";

                        // Temporary compiler files go to the current directory, and keepFiles
                        // false asks for them to be deleted afterwards; an unwritable working
                        // directory can make compilation throw, which ends in the catch below.
                        parameters.TempFiles = new TempFileCollection(".", false);

                        // The source is generated only here, once validation has passed, and it is
                        // kept for the error report.
                        sourceCode = GenerateSource(bounds, state, functions);

                        CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
                        CompilerResults results = provider.CompileAssemblyFromSource(parameters, new String[] { sourceCode });

                        // Errors holds the warnings too; only real errors reject the source, as
                        // TreatWarningsAsErrors is false.
                        if (results.Errors.HasErrors)
                        {
                            // The report puts the full generated source first, then a separator
                            // and localized header, then the entry locations, then every compiler
                            // diagnostic. With this layout, the line and column values in the
                            // report can be found in the source printed above them.
                            errorMessage = AppendErrorHeader(sourceCode) + BuildWrongEntryMessage(entryName) + FormatCompilerErrors(results);
                            return null;
                        }
                        else
                        {
                            // A successful compile without a loaded assembly still yields null,
                            // but in that case errorMessage is not set.
                            if (results.CompiledAssembly != null)
                            {
                                return results.CompiledAssembly;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    catch
                    {
                        // Any exception, such as a compiler launch or file write failure, is
                        // turned into a plain null.
                        return null;
                    }
                }

                /// <summary>
                /// Returns the source followed by two blank lines, a dashed separator and the
                /// localized source-code heading. The caller places the wrong-entry text and the
                /// error list after this block.
                /// </summary>
                private static String AppendErrorHeader(String sourceCode)
                {
                    String text = sourceCode;
                    text = text + "\r\n";
                    text = text + "\r\n";
                    text = text + "--------------------------------------------------------------";
                    text = text + "\r\n";
                    text = text + "\r\n";
                    text = text + Language.GetText("ERROR_COMPILER_SOURCE_CODE") + "\r\n";
                    text = text + "\r\n";
                    text = text + "\r\n";

                    return text;
                }

                /// <summary>
                /// Starts from null, which C# string concatenation treats as empty, so the result
                /// starts with the localized wrong-entry text followed by entryName. The four lines
                /// after it list the config paths where decode and encode step ids live under the
                /// multiplier and voltage sections. Each path uses the class name from the current
                /// CPU profile.
                /// </summary>
                private static String BuildWrongEntryMessage(String entryName)
                {
                    String message = null;

                    // The class name is read when the message is built, so the paths follow
                    // whatever profile is loaded at that moment.
                    String className = ConfigRoot.CpuProfile.ClassName;
                    String multiplierSection = "PerformanceControl/Multiplier";
                    String voltageSection = "PerformanceControl/Voltage";

                    message = message + Language.GetText("ERROR_COMPILER_WRONG_ENTRY") + " " + entryName + "\r\n";
                    message = message + "\r\n";
                    message = message + Language.GetText("ERROR_COMPILER_WRONG_ENTRY_LOCATION") + "\r\n";
                    message = message + "\r\n";
                    message = message + " -> class/" + className + "/" + multiplierSection + "/decodeStepId" + "\r\n";
                    message = message + " -> class/" + className + "/" + multiplierSection + "/encodeStepId" + "\r\n";
                    message = message + " -> class/" + className + "/" + voltageSection + "/decodeStepId" + "\r\n";
                    message = message + " -> class/" + className + "/" + voltageSection + "/encodeStepId" + "\r\n";
                    message = message + "\r\n";
                    message = message + "\r\n";
                    message = message + "\r\n";

                    return message;
                }

                /// <summary>
                /// Lists every entry in results.Errors, warnings included, each as a block of
                /// number, text, line, column and IsWarning, followed by a blank line. Example: one
                /// error and one warning produce two blocks, and the second block shows IsWarning
                /// True.
                /// </summary>
                private static String FormatCompilerErrors(CompilerResults results)
                {
                    String report = null;

                    report = Language.GetText("ERROR_COMPILER_INFO") + "\r\n";
                    report = report + "\r\n";

                    for (int index = 0; index < results.Errors.Count; index++)
                    {
                        report = report + "  ErrorNumber:  " + results.Errors[index].ErrorNumber + "\r\n";
                        report = report + "  ErrorText:    " + results.Errors[index].ErrorText + "\r\n";
                        report = report + "  Line:         " + results.Errors[index].Line + "\r\n";
                        report = report + "  Column:       " + results.Errors[index].Column + "\r\n";
                        report = report + "  IsWarning:    " + results.Errors[index].IsWarning + "\r\n";
                        report = report + "\r\n";
                    }

                    report = report + "\r\n";

                    return report;
                }

                /// <summary>
                /// Builds a two-part message, the localized create-file text with fileName, then
                /// the output-file heading with outputFile, and shows it in an error dialog. The
                /// method reports only and returns nothing.
                /// </summary>
                private static void ShowCreateFileError(String outputFile, String fileName)
                {
                    String message = null;

                    message = Language.GetText("ERROR_COMPILER_CREATE_FILE") + " " + fileName + "\r\n" + "\r\n" + Language.GetText("ERROR_COMPILER_OUTPUT_FILE") + "\r\n" + outputFile;

                    Language.Dialog.Show(message, Language.Dialog.Kind.Error);
                }

                /// <summary>
                /// The override methods share one pattern: the input is returned unchanged unless
                /// `_ް` is true, the method's own flag is true and its reflected method is
                /// non-null. Invoke gets a null target, so the generated method must be static and
                /// take one argument.
                /// </summary>
                public static uint OverrideMultiplier(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasSkipFlag)
                    {
                        return result;
                    }

                    try
                    {
                        // A null method means the compiled code supplies no multiplier decoder, so
                        // the raw value passes through.
                        if (multiplierDecodeStep == null)
                        {
                            return result;
                        }

                        // The boxed result is unboxed as uint; a method that returns another type
                        // throws InvalidCastException, which the catch turns back into the input.
                        result = (uint)multiplierDecodeStep.Invoke(null, new object[] { value });
                    }
                    catch
                    {
                        // Errors thrown inside the generated code reach this point wrapped in
                        // TargetInvocationException, so callers always get a number and never an
                        // exception.
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Uses the same hasSkipFlag gate as OverrideMultiplier but calls
                /// multiplierEncodeStep instead. Null and exception cases both return the input.
                /// </summary>
                public static uint OverrideVoltage(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasSkipFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (multiplierEncodeStep == null)
                        {
                            result = value;
                        }
                        else
                        {
                            result = (uint)multiplierEncodeStep.Invoke(null, new object[] { value });
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Gated by hasVoltageFlag; when dynamicClockOverrideMethod is null it returns
                /// early with the input.
                /// </summary>
                public static uint OverrideDynamicClock(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasVoltageFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (dynamicClockOverrideMethod == null)
                        {
                            result = value;
                            return result;
                        }

                        result = (uint)dynamicClockOverrideMethod.Invoke(null, new object[] { value });
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Shares hasVoltageFlag with OverrideDynamicClock, so that one flag switches both
                /// clock overrides, while each clock override still needs its own method object.
                /// </summary>
                public static uint OverrideMaximumClock(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasVoltageFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (maximumClockOverrideMethod != null)
                        {
                            result = (uint)maximumClockOverrideMethod.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Gated by hasMultiplierFlag and routed through decodeMinMultiplier2; any failure
                /// gives back the input.
                /// </summary>
                public static uint OverrideTemperature(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasMultiplierFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (decodeMinMultiplier2 != null)
                        {
                            result = (uint)decodeMinMultiplier2.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Gated by hasMaxMultiplierFlag and routed through the method object held in
                /// `cpu`.
                /// </summary>
                public static uint OverridePower(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasMaxMultiplierFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (cpu != null)
                        {
                            result = (uint)cpu.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Gated by busOverride and routed through busOverrideMethod, which follows the
                /// same null and exception fallbacks as the other overrides.
                /// </summary>
                public static uint OverrideBusSpeed(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!busOverride)
                    {
                        return result;
                    }

                    try
                    {
                        if (busOverrideMethod != null)
                        {
                            result = (uint)busOverrideMethod.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Gated by cacheOverride and routed through cacheOverrideMethod.
                /// </summary>
                public static uint OverrideCacheSize(uint value)
                {
                    uint result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!cacheOverride)
                    {
                        return result;
                    }

                    try
                    {
                        if (cacheOverrideMethod != null)
                        {
                            result = (uint)cacheOverrideMethod.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// The only Double override: the generated method must return a Double, because the
                /// boxed result is unboxed as Double, and returning a uint would throw and fall
                /// back to the input.
                /// </summary>
                public static Double OverrideStep(Double value)
                {
                    Double result = value;

                    if (!_ް)
                    {
                        return result;
                    }

                    if (!hasSensorFlag)
                    {
                        return result;
                    }

                    try
                    {
                        if (decodeValue2 != null)
                        {
                            result = (Double)decodeValue2.Invoke(null, new object[] { value });
                        }
                        else
                        {
                            result = value;
                        }
                    }
                    catch
                    {
                        result = value;
                    }

                    return result;
                }

                /// <summary>
                /// Fills fields and units with the twelve Info fields in a fixed order, name first
                /// and text last, and writes each profile value into its field. Returns false when
                /// the Info type or any field is absent; fields bound before that failure keep
                /// their new values, and the lists stay partly filled. RestoreProcessorInfo depends
                /// on this exact order.
                /// </summary>
                private static Boolean LoadProcessorInfoFields(ref List<FieldInfo> fields, ref List<String> units)
                {
                    // Create the output lists.
                    fields = new List<FieldInfo>();
                    // fields and units always grow together, one entry each per bound field, so
                    // index i in both lists refers to the same Info field.
                    units = new List<String>();

                    // The "+" marks nested types, so the generated source must declare Info inside
                    // Processor inside CPU in the DORDEREX namespace.
                    Type infoType = compiledAssembly.GetType("DORDEREX.CPU+Processor+Info");
                    if (infoType == null)
                    {
                        return false;
                    }

                    // The binding order here fixes the list indexes: name 0, codename 1, bus 2,
                    // dynamic_clock 3, maximum_clock 4, and so on up to text 11.
                    if (!BindField("name", ConfigRoot.CpuProfile.Name, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("codename", ConfigRoot.CpuProfile.CodeName, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("bus", ConfigRoot.CpuProfile.Bus, PerformanceMode.Number, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    // DynamicClock is turned to text so it can go through the common string path,
                    // where Flag mode compares it with "1".
                    if (!BindField("dynamic_clock", ConfigRoot.CpuProfile.DynamicClock.ToString(), PerformanceMode.Flag, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("maximum_clock", ConfigRoot.CpuProfile.MaximumClock, PerformanceMode.Number, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("stepping", ConfigRoot.CpuProfile.Stepping, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("architecture", ConfigRoot.CpuProfile.Architecture, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("cache", ConfigRoot.CpuProfile.Cache, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("maximum_temperature", ConfigRoot.CpuProfile.maximum_temperature, PerformanceMode.Number, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("power", ConfigRoot.CpuProfile.Power, PerformanceMode.Number, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("image", ConfigRoot.CpuProfile.Image, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    if (!BindField("text", ConfigRoot.CpuProfile.Text, PerformanceMode.Text, infoType, ref fields, ref units))
                    {
                        return false;
                    }

                    return true;
                }

                /// <summary>
                /// Looks up a public static field with the given name on the compiled type and
                /// fails without changing the lists if it does not exist. Adding the field before
                /// SetFieldValue keeps it at the same index as the unit that SetFieldValue adds.
                /// </summary>
                private static Boolean BindField(String fieldName, String value, PerformanceMode mode, Type type, ref List<FieldInfo> fields, ref List<String> units)
                {
                    FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
                    if (field == null)
                    {
                        return false;
                    }

                    fields.Add(field);

                    SetFieldValue(value, mode, field, ref units);

                    return true;
                }

                /// <summary>
                /// Writes value into the static field in the form set by mode and always adds
                /// exactly one unit entry, null unless the mode is Number. The field's declared
                /// type in the generated source must match: byte for Flag, double for Number,
                /// string for Text. Otherwise SetValue throws.
                /// </summary>
                private static void SetFieldValue(String value, PerformanceMode mode, FieldInfo field, ref List<String> units)
                {
                    // Only the exact string "1" counts as set; "0", "true", null or any other text
                    // writes byte 0.
                    if (mode == PerformanceMode.Flag)
                    {
                        if (value == "1")
                        {
                            field.SetValue(null, (byte)1);
                        }
                        else
                        {
                            field.SetValue(null, (byte)0);
                        }

                        units.Add(null);

                        return;
                    }

                    if (mode == PerformanceMode.Number)
                    {
                        String unit = null;

                        Double number = Ԯ.Conversions.Number.ToDouble(Ԯ.Conversions.Number.SplitUnit(value, ref unit));
                        field.SetValue(null, number);

                        units.Add(unit);
                    }
                    else
                    {
                        // Text values, including null, are stored as they are.
                        field.SetValue(null, value);
                        units.Add(null);
                    }
                }

                /// <summary>
                /// Copies the current Info field values back into the profile by reading the lists
                /// in the order LoadProcessorInfoFields built them. The mode given for each read
                /// must match the mode that field was bound with, or the cast in ReadNextValue
                /// fails. Both lists must hold all twelve entries, or indexing past their end
                /// throws.
                /// </summary>
                private static void RestoreProcessorInfo(List<FieldInfo> fields, List<String> units)
                {
                    // index advances once per read, from 0 to 12 after the last field.
                    int index = 0;

                    ConfigRoot.CpuProfile.Name = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.CodeName = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.Bus = ReadNextValue(PerformanceMode.Number, fields, units, ref index);

                    // The flag read returns "1" or "0", which becomes the integer DynamicClock.
                    // Example: a profile value of 1 is stored as byte 1, read back as "1" and
                    // restored as 1.
                    if (ReadNextValue(PerformanceMode.Flag, fields, units, ref index) == "1")
                    {
                        ConfigRoot.CpuProfile.DynamicClock = 1;
                    }
                    else
                    {
                        ConfigRoot.CpuProfile.DynamicClock = 0;
                    }

                    ConfigRoot.CpuProfile.MaximumClock = ReadNextValue(PerformanceMode.Number, fields, units, ref index);
                    ConfigRoot.CpuProfile.Stepping = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.Architecture = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.Cache = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.maximum_temperature = ReadNextValue(PerformanceMode.Number, fields, units, ref index);
                    ConfigRoot.CpuProfile.Power = ReadNextValue(PerformanceMode.Number, fields, units, ref index);
                    ConfigRoot.CpuProfile.Image = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                    ConfigRoot.CpuProfile.Text = ReadNextValue(PerformanceMode.Text, fields, units, ref index);
                }

                /// <summary>
                /// Reads the field at index, returns its value as profile text and moves index
                /// forward by one in every branch. A Number value is formatted by ToText and
                /// followed by the unit recorded for that index.
                /// </summary>
                private static String ReadNextValue(PerformanceMode mode, List<FieldInfo> fields, List<String> units, ref int index)
                {
                    String result = null;

                    if (mode == PerformanceMode.Number)
                    {
                        Double number = (Double)fields[index].GetValue(null);

                        // A null unit adds nothing, so a number bound without a unit comes back as
                        // just the formatted number.
                        result = Ԯ.Conversions.Number.ToText(number) + units[index];
                        index = index + 1;
                        return result;
                    }

                    // Any mode other than Number or Flag is read as a string, which matches Text
                    // fields written as strings by SetFieldValue.
                    if (mode != PerformanceMode.Flag)
                    {
                        result = (String)fields[index].GetValue(null);
                        index = index + 1;
                        return result;
                    }

                    // Flag fields hold a byte, and only the value 1 maps to "1"; every other byte
                    // maps to "0".
                    Byte flag = (Byte)fields[index].GetValue(null);

                    if (flag == 1)
                    {
                        result = "1";
                    }
                    else
                    {
                        result = "0";
                    }

                    index = index + 1;

                    return result;
                }
            }
        }
    }
}
