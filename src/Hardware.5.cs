using System;
using System.Collections.Generic;
using System.IO;
using NHC_DEFINITION;
using System.Reflection;
using System.Threading;
using Logging = DORDEREX.AppCore.Logging;

namespace DORDEREX
{
    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CodeGenerator
            {
                public static bool Load(CpuControlLoader.BoundsSettings bounds, CpuControlLoader.CpuControlState state, CpuControlLoader.CustomFunctions custom, string directory, string fileName)
                {
                    // Each enabled control counts once. With nothing enabled there is nothing to
                    // build, so no plug-in is created or loaded.
                    int featureCount = 0;
                    hasSkipFlag = bounds.HasDynamicClock;
                    if (hasSkipFlag)
                        featureCount++;
                    hasVoltageFlag = bounds.HasMaximumClock;
                    if (hasVoltageFlag)
                        featureCount++;
                    hasMultiplierFlag = bounds.HasCache;
                    if (hasMultiplierFlag)
                        featureCount++;
                    hasMaxMultiplierFlag = bounds.HasMaxMultiplier;
                    if (hasMaxMultiplierFlag)
                        featureCount++;
                    busOverride = bounds.HasPower;
                    if (busOverride)
                        featureCount++;
                    cacheOverride = bounds.HasText;
                    if (cacheOverride)
                        featureCount++;
                    hasSensorFlag = state.IsValid;
                    if (hasSensorFlag)
                        featureCount++;
                    if (custom.HasFunctions)
                        featureCount++;
                    if (featureCount == 0)
                        return false;

                    string dllPath = directory + "\\" + fileName + ".dll";
                    bool dllExists = File.Exists(dllPath);
                    if (NHC_DEFINITION.Arguments.Matches("-RemoveProcessorDll", Host.CurrentProcess.StartInfo.Arguments) && dllExists)
                    {
                        // The file can stay locked for a while after the previous process exits.
                        // Up to 50 tries with 100 ms between them gives about 5 seconds before
                        // giving up and loading the old file.
                        for (int attempt = 0; attempt < 50; attempt++)
                        {
                            if (Utilities.Files.FileHelper.Delete(dllPath))
                            {
                                dllExists = false;
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }

                    bool rebuild = true;
                    if (dllExists)
                    {
                        string xmlPath = directory + "\\" + fileName + ".xml";
                        DateTime dllTime = File.GetLastWriteTime(dllPath);
                        DateTime xmlTime = File.GetLastWriteTime(xmlPath);
                        // Rebuild only when the description was written strictly later than the
                        // plug-in. Equal timestamps keep the existing file.
                        rebuild = DateTime.Compare(xmlTime, dllTime) > 0;
                    }

                    if (rebuild)
                    {
                        AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.ProcessorDll);
                        string errorText = null;
                        string xmlPath = directory + "\\" + fileName + ".xml";
                        string errorPath = directory + "\\" + fileName + ".error.txt";
                        // A build with errors writes its message to the error file beside the
                        // plug-in. A clean build deletes any error file left from an earlier run.
                        compiledAssembly = CompileProcessorAssembly(bounds, state, custom, dllPath, xmlPath, ref errorText);
                        if (errorText != null)
                        {
                            using (StreamWriter writer = new StreamWriter(errorPath, false))
                            {
                                writer.WriteLine(errorText);
                            }
                            ShowCreateFileError(errorPath, dllPath);
                        }
                        else
                            Utilities.Files.FileHelper.Delete(errorPath);
                    }
                    else
                    {
                        // A load failure leaves no assembly, which ends with a false result below
                        // instead of a thrown exception.
                        try
                        {
                            compiledAssembly = Assembly.LoadFile(dllPath);
                        }
                        catch
                        {
                            compiledAssembly = null;
                        }
                    }

                    if (compiledAssembly == null)
                        _ް = false;
                    else
                    {
                        bool bound;
                        try
                        {
                            bound = BindMethods(bounds, state, custom);
                            // A plug-in that was loaded from disk rather than just built is
                            // treated as stale. The process restarts with the removal switch so
                            // the next run deletes the file and rebuilds it from the description.
                            if (!bound && !rebuild)
                            {
                                string arguments = Host.CurrentProcess.StartInfo.Arguments;
                                NHC_DEFINITION.__n6900b00ec5d59a864a307565.add_ฦ("-RemoveProcessorDll", ref arguments);
                                AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.ProcessorDll);
                                AppCore.RestartLauncher.Restart(arguments);
                                // Returns true even though nothing was bound, because the process
                                // is about to be replaced by the restart.
                                return true;
                            }
                        }
                        catch
                        {
                            bound = false;
                        }

                        if (bound)
                            _ް = true;
                        else
                        {
                            // Every delegate slot from this run is cleared, so no routine from a
                            // partly bound plug-in stays callable.
                            compiledAssembly = null;
                            multiplierDecodeStep = null;
                            multiplierEncodeStep = null;
                            dynamicClockOverrideMethod = null;
                            maximumClockOverrideMethod = null;
                            decodeMinMultiplier2 = null;
                            cpu = null;
                            busOverrideMethod = null;
                            cacheOverrideMethod = null;
                            decodeValue2 = null;
                            _ް = false;
                        }
                    }

                    // On failure these features are turned off, so callers see them as unsupported
                    // for the rest of the session.
                    if (!_ް)
                    {
                        hasSkipFlag = false;
                        hasVoltageFlag = false;
                        hasSensorFlag = false;
                    }
                    return _ް;
                }

                static bool BindMethods(CpuControlLoader.BoundsSettings bounds, CpuControlLoader.CpuControlState state, CpuControlLoader.CustomFunctions custom)
                {
                    List<FieldInfo> fields = null;
                    List<string> values = null;
                    // Verification comes before any member of the plug-in is invoked.
                    if (!AssemblyCompiler.Verify(compiledAssembly))
                        return false;
                    if (!LoadProcessorInfoFields(ref fields, ref values))
                        return false;

                    if (custom.HasFunctions)
                    {
                        for (int index = 0; index < custom.Functions.Count; index++)
                        {
                            Type functionType = null;
                            MethodInfo code = null;
                            // Custom routine types are numbered from 0 in list order. Each one's
                            // recorded source must match the current text exactly.
                            if (!CheckTypeMethod("DORDEREX.CPU+Custom+Function_" + index, "codeString", custom.Functions[index], ref functionType))
                                return false;
                            if (!TryGetMethod(functionType, "code", ref code))
                                return false;
                            try
                            {
                                // Custom routines run once at bind time. An exception from one is
                                // only logged, so it neither stops the later routines nor fails
                                // the bind.
                                code.Invoke(null, null);
                            }
                            catch (Exception ex)
                            {
                                Logging.Log.Write(ex.Message, Logging.Log.Level.Error);
                            }
                        }
                    }

                    if (hasSkipFlag)
                    {
                        Type multiplierType = null;
                        // A plug-in is accepted only if the step codec embeds both the current
                        // name and code name.
                        if (!CheckTypeMethodPair("DORDEREX.CPU+PerformanceControl+Multiplier", "decodeStepIdString", bounds.Name, "encodeStepIdString", bounds.CodeName, ref multiplierType))
                            return false;
                        if (!TryGetMethod(multiplierType, "decodeStepId", ref multiplierDecodeStep) || !TryGetMethod(multiplierType, "encodeStepId", ref multiplierEncodeStep))
                            return false;
                    }

                    if (hasVoltageFlag)
                    {
                        Type voltageType = null;
                        if (!CheckTypeMethodPair("DORDEREX.CPU+PerformanceControl+Voltage", "decodeStepIdString", bounds.VoltageDecodeStep, "encodeStepIdString", bounds.Stepping, ref voltageType))
                            return false;
                        if (!TryGetMethod(voltageType, "decodeStepId", ref dynamicClockOverrideMethod))
                            return false;
                        if (!TryGetMethod(voltageType, "encodeStepId", ref maximumClockOverrideMethod))
                            return false;
                    }

                    if (hasMultiplierFlag)
                    {
                        Type minMultiplierType = null;
                        if (!CheckTypeMethod("DORDEREX.CPU+PerformanceControl+Bounds", "decodeMinMultiplierString", bounds.Image, ref minMultiplierType))
                            return false;
                        if (!TryGetMethod(minMultiplierType, "decodeMinMultiplier", ref decodeMinMultiplier2))
                            return false;
                    }

                    if (hasMaxMultiplierFlag)
                    {
                        Type maxMultiplierType = null;
                        if (!CheckTypeMethod("DORDEREX.CPU+PerformanceControl+Bounds", "decodeMaxMultiplierString", bounds.Architecture, ref maxMultiplierType))
                            return false;
                        if (!TryGetMethod(maxMultiplierType, "decodeMaxMultiplier", ref cpu))
                            return false;
                    }

                    if (busOverride)
                    {
                        Type minVoltageType = null;
                        if (!CheckTypeMethod("DORDEREX.CPU+PerformanceControl+Bounds", "decodeMinVoltageString", bounds.Cache, ref minVoltageType))
                            return false;
                        if (!TryGetMethod(minVoltageType, "decodeMinVoltage", ref busOverrideMethod))
                            return false;
                    }

                    if (cacheOverride)
                    {
                        Type maxVoltageType = null;
                        if (!CheckTypeMethod("DORDEREX.CPU+PerformanceControl+Bounds", "decodeMaxVoltageString", bounds.Text, ref maxVoltageType))
                            return false;
                        if (!TryGetMethod(maxVoltageType, "decodeMaxVoltage", ref cacheOverrideMethod))
                            return false;
                    }

                    if (hasSensorFlag)
                    {
                        Type sensorType = null;
                        if (!CheckTypeMethod("DORDEREX.CPU+Sensor+Temperature+Status", "decodeValueString", state.DecodeValue, ref sensorType))
                            return false;
                        if (!TryGetMethod(sensorType, "decodeValue", ref decodeValue2))
                            return false;
                    }

                    // The fields saved by LoadProcessorInfoFields are put back only when every
                    // requested group bound. Any earlier return leaves them as the plug-in's
                    // routines set them.
                    RestoreProcessorInfo(fields, values);
                    return true;
                }

                private static bool CheckTypeMethod(string typeName, string getterName, string expected, ref Type type)
                {
                    return CheckTypeMethodPair(typeName, getterName, expected, null, null, ref type);
                }

                private static bool CheckTypeMethodPair(string typeName, string firstGetter, string firstExpected, string secondGetter, string secondExpected, ref Type type)
                {
                    // A missing type returns true here, so the getter checks are skipped. The
                    // following TryGetMethod call then fails on the null type, so a missing type
                    // still makes binding fail.
                    type = compiledAssembly.GetType(typeName);
                    if (type == null)
                        return true;
                    if (firstGetter != null)
                    {
                        MethodInfo first = type.GetMethod(firstGetter);
                        if (first == null)
                            return false;
                        string firstValue = (string)first.Invoke(null, null);
                        // A plain string comparison. A plug-in built from other settings reports
                        // different values and is rejected, which sends it down the stale path.
                        if (firstValue != firstExpected)
                            return false;
                    }
                    if (secondGetter != null)
                    {
                        MethodInfo second = type.GetMethod(secondGetter);
                        if (second == null)
                            return false;
                        string secondValue = (string)second.Invoke(null, null);
                        if (secondValue != secondExpected)
                            return false;
                    }
                    return true;
                }

                /// <summary>
                /// Returns false when the type or the method is missing. The out parameter is
                /// overwritten only when the type exists.
                /// </summary>
                private static bool TryGetMethod(Type type, string name, ref MethodInfo method)
                {
                    if (type != null)
                    {
                        method = type.GetMethod(name);
                        return method != null;
                    }
                    return false;
                }
            }
        }
    }
}
