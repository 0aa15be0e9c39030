/*
 * Derives the usable multiplier range from the CPU configuration, and the voltage range too when
 * voltage is enabled, checks it, and writes the result back into the same configuration. Each
 * range pairs a span of raw ids with a span of real values. The step sizes are validated, the
 * first and last ends may be moved to the detected ids, and the value and id step counts must
 * agree. Afterwards the configuration holds the new ends, steps signed by direction, both counts,
 * a range text and the detected ends as indices from the chosen first id. Any failure is logged
 * and reported as false rather than thrown.
 */
using System;

namespace DORDEREX
{
	public static partial class Hardware
	{
		public partial class Cpu
		{
			public static partial class CpuPerformanceControl
			{
				/// <summary>
				/// Returns true only when every step completes. The multiplier fields are written
				/// before the voltage block runs, so a voltage failure returns false with the
				/// multiplier already updated.
				/// </summary>
				private static bool LoadProfile()
				{
					bool result = false;
					try
					{
						// Multiplier range
						int multiplierStepId = ConfigRoot.CpuSection.Performance.Multiplier.StepId;
						// A non-negative StepId is checked, and zero, or a step larger than both
						// FirstId and LastId, is rejected. A negative StepId skips the check and
						// is used as its magnitude, which is the form this method itself writes
						// back when ids descend.
						if (multiplierStepId >= 0)
						{
							if (multiplierStepId == 0 || (multiplierStepId > ConfigRoot.CpuSection.Performance.Multiplier.FirstId && multiplierStepId > ConfigRoot.CpuSection.Performance.Multiplier.LastId))
							{
								// The message is the text for the error key, two line breaks, and
								// whatever BuildDecodeUrl returns for the failing field name; the
								// catch below logs only that message.
								throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Multiplier.stepId")));
							}
						}
						else
						{
							multiplierStepId *= -1;
						}

						double multiplierStep = ConfigRoot.CpuSection.Performance.Multiplier.Step;
						// Step gets the same treatment as StepId: zero, or larger than both end
						// values, fails, and a negative step is taken as its size.
						if (multiplierStep >= 0d)
						{
							if (multiplierStep == 0d || (multiplierStep > ConfigRoot.CpuSection.Performance.Multiplier.FirstValue && multiplierStep > ConfigRoot.CpuSection.Performance.Multiplier.LastValue))
							{
								throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Multiplier.step")));
							}
						}
						else
						{
							multiplierStep *= -1d;
						}

						uint multiplierFirstId;
						double multiplierFirstValue;
						// With the detected first id, FirstValue moves by whole steps toward
						// LastValue. Offset is the id distance from the configured FirstId divided
						// by the step id. Example: FirstId 16, FirstValue 8, LastValue 20, StepId
						// 1, Step 0.5 and detected id 20 give offset 4 and a first value of 10.
						if (ConfigRoot.CpuSection.Options.Current.UseDetectedMultiplierFirst)
						{
							multiplierFirstId = ConfigRoot.CpuSection.Detected.MultiplierFirstId;
							int offset;
							// Only the distance counts, not its sign, so the value moves toward
							// the far end whether the detected id is above or below the configured
							// one.
							if (multiplierFirstId <= ConfigRoot.CpuSection.Performance.Multiplier.FirstId)
							{
								offset = (int)(ConfigRoot.CpuSection.Performance.Multiplier.FirstId - multiplierFirstId);
							}
							else
							{
								offset = (int)(multiplierFirstId - ConfigRoot.CpuSection.Performance.Multiplier.FirstId);
							}
							// Integer division truncates, so a distance of 5 ids with step id 2
							// moves the value by 2 steps.
							offset /= multiplierStepId;
							if (ConfigRoot.CpuSection.Performance.Multiplier.LastValue <= ConfigRoot.CpuSection.Performance.Multiplier.FirstValue)
							{
								multiplierFirstValue = ConfigRoot.CpuSection.Performance.Multiplier.FirstValue - offset * multiplierStep;
							}
							else
							{
								multiplierFirstValue = ConfigRoot.CpuSection.Performance.Multiplier.FirstValue + offset * multiplierStep;
							}
						}
						else
						{
							multiplierFirstValue = ConfigRoot.CpuSection.Performance.Multiplier.FirstValue;
							multiplierFirstId = ConfigRoot.CpuSection.Performance.Multiplier.FirstId;
						}

						uint multiplierLastId;
						double multiplierLastValue;
						// The last end mirrors the first, with the value moving back toward
						// FirstValue by the whole-step distance. Continuing the example, LastId
						// 40, LastValue 20 and detected id 36 give offset 4 and a last value of
						// 18.
						if (ConfigRoot.CpuSection.Options.Current.UseDetectedMultiplierLast)
						{
							multiplierLastId = ConfigRoot.CpuSection.Detected.MultiplierLastId;
							int offset;
							if (multiplierLastId >= ConfigRoot.CpuSection.Performance.Multiplier.LastId)
							{
								offset = (int)(multiplierLastId - ConfigRoot.CpuSection.Performance.Multiplier.LastId);
							}
							else
							{
								offset = (int)(ConfigRoot.CpuSection.Performance.Multiplier.LastId - multiplierLastId);
							}
							offset /= multiplierStepId;
							if (ConfigRoot.CpuSection.Performance.Multiplier.LastValue <= ConfigRoot.CpuSection.Performance.Multiplier.FirstValue)
							{
								multiplierLastValue = ConfigRoot.CpuSection.Performance.Multiplier.LastValue + offset * multiplierStep;
							}
							else
							{
								multiplierLastValue = ConfigRoot.CpuSection.Performance.Multiplier.LastValue - offset * multiplierStep;
							}
						}
						else
						{
							multiplierLastValue = ConfigRoot.CpuSection.Performance.Multiplier.LastValue;
							multiplierLastId = ConfigRoot.CpuSection.Performance.Multiplier.LastId;
						}

						// Both counts include both ends. In the example, (18 - 10) / 0.5 + 1 = 17
						// values and (36 - 20) / 1 + 1 = 17 ids.
						double multiplierValueCount;
						if (multiplierFirstValue < multiplierLastValue)
						{
							multiplierValueCount = (multiplierLastValue - multiplierFirstValue) / multiplierStep + 1d;
						}
						else
						{
							multiplierValueCount = (multiplierFirstValue - multiplierLastValue) / multiplierStep + 1d;
						}

						int multiplierIdCount;
						if (multiplierFirstId >= multiplierLastId)
						{
							// The uint difference is widened to long before dividing by the signed
							// step id, so the division is done in long arithmetic.
							multiplierIdCount = (int)((long)(ulong)(multiplierFirstId - multiplierLastId) / multiplierStepId) + 1;
						}
						else
						{
							multiplierIdCount = (int)((long)(ulong)(multiplierLastId - multiplierFirstId) / multiplierStepId) + 1;
						}

						// Rounding to one decimal and then truncating lets a count like 16.97 pass
						// as 17, while 16.94 becomes 16.9 and then 16. A mismatch means the value
						// span and the id span do not describe the same number of steps.
						if ((int)Math.Round(multiplierValueCount, 1) != multiplierIdCount)
						{
							throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Multiplier")));
						}

						// Indices count steps from the chosen first id. In the example, detected
						// first 20 gives index 0 and detected last 36 gives 16. Without the
						// detected first end, the chosen first id is 16 and the indices are 4 and
						// 20.
						int multiplierFirstIndex;
						if (ConfigRoot.CpuSection.Detected.MultiplierFirstId <= multiplierFirstId)
						{
							multiplierFirstIndex = (int)((long)(ulong)(multiplierFirstId - ConfigRoot.CpuSection.Detected.MultiplierFirstId) / multiplierStepId);
						}
						else
						{
							multiplierFirstIndex = (int)((long)(ulong)(ConfigRoot.CpuSection.Detected.MultiplierFirstId - multiplierFirstId) / multiplierStepId);
						}

						int multiplierLastIndex;
						// The last index is also measured from the chosen first id, not from the
						// detected first id.
						if (ConfigRoot.CpuSection.Detected.MultiplierLastId <= multiplierFirstId)
						{
							multiplierLastIndex = (int)((long)(ulong)(multiplierFirstId - ConfigRoot.CpuSection.Detected.MultiplierLastId) / multiplierStepId);
						}
						else
						{
							multiplierLastIndex = (int)((long)(ulong)(ConfigRoot.CpuSection.Detected.MultiplierLastId - multiplierFirstId) / multiplierStepId);
						}

						// FormatNumber must run before the write-back, because it reads the
						// configured FirstValue, LastValue and Step that are overwritten below.
						string multiplierRangeText = FormatNumber(ConfigRoot.CpuSection.Performance.Multiplier.FirstValue, ConfigRoot.CpuSection.Performance.Multiplier.LastValue, ConfigRoot.CpuSection.Performance.Multiplier.Step, multiplierFirstValue, multiplierLastValue);
						// Steps were handled as magnitudes until here; now their sign records
						// direction. Values running from 20 down to 8 store Step -0.5, and the id
						// step is signed independently by id order.
						if (multiplierFirstValue > multiplierLastValue)
						{
							multiplierStep *= -1d;
						}
						if (multiplierFirstId > multiplierLastId)
						{
							multiplierStepId *= -1;
						}

						// Writing back replaces the configured ends, so a later call starts from
						// these narrowed ends and signed steps.
						ConfigRoot.CpuSection.Performance.Multiplier.FirstValue = multiplierFirstValue;
						ConfigRoot.CpuSection.Performance.Multiplier.FirstId = multiplierFirstId;
						ConfigRoot.CpuSection.Performance.Multiplier.LastValue = multiplierLastValue;
						ConfigRoot.CpuSection.Performance.Multiplier.LastId = multiplierLastId;
						ConfigRoot.CpuSection.Performance.Multiplier.Step = multiplierStep;
						ConfigRoot.CpuSection.Performance.Multiplier.StepId = multiplierStepId;
						ConfigRoot.CpuSection.Performance.Multiplier.ValueStepCount = multiplierValueCount;
						ConfigRoot.CpuSection.Performance.Multiplier.IdStepCount = multiplierIdCount;
						ConfigRoot.CpuSection.Performance.Multiplier.RangeText = multiplierRangeText;
						ConfigRoot.CpuSection.Detected.MultiplierFirstIndex = multiplierFirstIndex;
						ConfigRoot.CpuSection.Detected.MultiplierLastIndex = multiplierLastIndex;

						// Voltage range
						if (ConfigRoot.CpuSection.VoltageEnabled)
						{
							// Runs only when VoltageEnabled is set, and follows the same checks,
							// end adjustment, count test and write-back as the multiplier. When
							// voltage is disabled, its configuration fields are left untouched.
							int voltageStepId = ConfigRoot.CpuSection.Performance.Voltage.StepId;
							if (voltageStepId >= 0)
							{
								if (voltageStepId == 0 || (voltageStepId > ConfigRoot.CpuSection.Performance.Voltage.FirstId && voltageStepId > ConfigRoot.CpuSection.Performance.Voltage.LastId))
								{
									throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Voltage.stepId")));
								}
							}
							else
							{
								voltageStepId *= -1;
							}

							double voltageStep = ConfigRoot.CpuSection.Performance.Voltage.Step;
							if (voltageStep >= 0d)
							{
								if (voltageStep == 0d || (voltageStep > ConfigRoot.CpuSection.Performance.Voltage.FirstValue && voltageStep > ConfigRoot.CpuSection.Performance.Voltage.LastValue))
								{
									throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Voltage.step")));
								}
							}
							else
							{
								voltageStep *= -1d;
							}

							uint voltageFirstId;
							double voltageFirstValue;
							// Uses the same rule as the multiplier: the first voltage value moves
							// toward LastValue by the truncated whole-step distance to the
							// detected id.
							if (ConfigRoot.CpuSection.Options.Current.UseDetectedVoltageFirst)
							{
								voltageFirstId = ConfigRoot.CpuSection.Detected.VoltageFirstId;
								int offset;
								if (voltageFirstId <= ConfigRoot.CpuSection.Performance.Voltage.FirstId)
								{
									offset = (int)(ConfigRoot.CpuSection.Performance.Voltage.FirstId - voltageFirstId);
								}
								else
								{
									offset = (int)(voltageFirstId - ConfigRoot.CpuSection.Performance.Voltage.FirstId);
								}
								offset /= voltageStepId;
								if (ConfigRoot.CpuSection.Performance.Voltage.LastValue > ConfigRoot.CpuSection.Performance.Voltage.FirstValue)
								{
									voltageFirstValue = ConfigRoot.CpuSection.Performance.Voltage.FirstValue + offset * voltageStep;
								}
								else
								{
									voltageFirstValue = ConfigRoot.CpuSection.Performance.Voltage.FirstValue - offset * voltageStep;
								}
							}
							else
							{
								voltageFirstValue = ConfigRoot.CpuSection.Performance.Voltage.FirstValue;
								voltageFirstId = ConfigRoot.CpuSection.Performance.Voltage.FirstId;
							}

							uint voltageLastId;
							double voltageLastValue;
							// The last voltage value moves back toward FirstValue by the
							// whole-step distance, whichever side of LastId the detected id lies
							// on.
							if (ConfigRoot.CpuSection.Options.Current.UseDetectedVoltageLast)
							{
								voltageLastId = ConfigRoot.CpuSection.Detected.VoltageLastId;
								int offset;
								if (voltageLastId < ConfigRoot.CpuSection.Performance.Voltage.LastId)
								{
									offset = (int)(ConfigRoot.CpuSection.Performance.Voltage.LastId - voltageLastId);
								}
								else
								{
									offset = (int)(voltageLastId - ConfigRoot.CpuSection.Performance.Voltage.LastId);
								}
								offset /= voltageStepId;
								if (ConfigRoot.CpuSection.Performance.Voltage.LastValue <= ConfigRoot.CpuSection.Performance.Voltage.FirstValue)
								{
									voltageLastValue = ConfigRoot.CpuSection.Performance.Voltage.LastValue + offset * voltageStep;
								}
								else
								{
									voltageLastValue = ConfigRoot.CpuSection.Performance.Voltage.LastValue - offset * voltageStep;
								}
							}
							else
							{
								voltageLastValue = ConfigRoot.CpuSection.Performance.Voltage.LastValue;
								voltageLastId = ConfigRoot.CpuSection.Performance.Voltage.LastId;
							}

							double voltageValueCount;
							if (voltageFirstValue >= voltageLastValue)
							{
								voltageValueCount = (voltageFirstValue - voltageLastValue) / voltageStep + 1d;
							}
							else
							{
								voltageValueCount = (voltageLastValue - voltageFirstValue) / voltageStep + 1d;
							}

							int voltageIdCount;
							if (voltageFirstId >= voltageLastId)
							{
								voltageIdCount = (int)((long)(ulong)(voltageFirstId - voltageLastId) / voltageStepId) + 1;
							}
							else
							{
								voltageIdCount = (int)((long)(ulong)(voltageLastId - voltageFirstId) / voltageStepId) + 1;
							}

							// Applies the same one-decimal tolerance as the multiplier; a mismatch
							// reports the Voltage field.
							if ((int)Math.Round(voltageValueCount, 1) != voltageIdCount)
							{
								throw new Exception(string.Concat(Common.GetText("ERROR_CPU_PERFORMANCE_CONTROL_XML"), "\r\n\r\n", BuildDecodeUrl("Voltage")));
							}

							int voltageFirstIndex;
							if (ConfigRoot.CpuSection.Detected.VoltageFirstId <= voltageFirstId)
							{
								voltageFirstIndex = (int)((long)(ulong)(voltageFirstId - ConfigRoot.CpuSection.Detected.VoltageFirstId) / voltageStepId);
							}
							else
							{
								voltageFirstIndex = (int)((long)(ulong)(ConfigRoot.CpuSection.Detected.VoltageFirstId - voltageFirstId) / voltageStepId);
							}

							int voltageLastIndex;
							// Measured from the chosen first voltage id, as with the multiplier
							// last index.
							if (ConfigRoot.CpuSection.Detected.VoltageLastId > voltageFirstId)
							{
								voltageLastIndex = (int)((long)(ulong)(ConfigRoot.CpuSection.Detected.VoltageLastId - voltageFirstId) / voltageStepId);
							}
							else
							{
								voltageLastIndex = (int)((long)(ulong)(voltageFirstId - ConfigRoot.CpuSection.Detected.VoltageLastId) / voltageStepId);
							}

							// Reads the configured voltage values before they are replaced below.
							string voltageRangeText = FormatNumber(ConfigRoot.CpuSection.Performance.Voltage.FirstValue, ConfigRoot.CpuSection.Performance.Voltage.LastValue, ConfigRoot.CpuSection.Performance.Voltage.Step, voltageFirstValue, voltageLastValue);
							if (voltageFirstValue > voltageLastValue)
							{
								voltageStep *= -1d;
							}
							if (voltageFirstId > voltageLastId)
							{
								voltageStepId *= -1;
							}

							ConfigRoot.CpuSection.Performance.Voltage.FirstValue = voltageFirstValue;
							ConfigRoot.CpuSection.Performance.Voltage.FirstId = voltageFirstId;
							ConfigRoot.CpuSection.Performance.Voltage.LastValue = voltageLastValue;
							ConfigRoot.CpuSection.Performance.Voltage.LastId = voltageLastId;
							ConfigRoot.CpuSection.Performance.Voltage.Step = voltageStep;
							ConfigRoot.CpuSection.Performance.Voltage.StepId = voltageStepId;
							ConfigRoot.CpuSection.Performance.Voltage.ValueStepCount = voltageValueCount;
							ConfigRoot.CpuSection.Performance.Voltage.IdStepCount = voltageIdCount;
							ConfigRoot.CpuSection.Performance.Voltage.RangeText = voltageRangeText;
							ConfigRoot.CpuSection.Detected.VoltageFirstIndex = voltageFirstIndex;
							ConfigRoot.CpuSection.Detected.VoltageLastIndex = voltageLastIndex;
						}

						// Reached only after the multiplier range, and the voltage range when
						// enabled, has been written.
						result = true;
					}
					catch (Exception ex)
					{
						// Only the message is logged and the exception is not rethrown, so callers
						// learn of a failure only through the false result.
						Common.Log.Write(ex.Message, Common.Log.Level.Error);
						result = false;
					}
					return result;
				}
			}
		}
	}
}
