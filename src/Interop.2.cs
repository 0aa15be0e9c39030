/*
 * Uses reflection to read configuration from types in a loaded assembly and apply it to ACPI
 * device entries. TypeFilter takes the type named "nhcData" out of a type list and keeps its
 * nested "nhcMethod" type. BindNhcAttributes reads a type's public static nhc_* fields and its
 * nhc_on_write method. The thermal-zone methods add or remove a device's visible elements in
 * Interop.BlockDecoder. FieldReader is the shared helper for field and method lookups: each lookup
 * returns false instead of throwing. AcpiInitializer finds the loaded type "ACPI" and passes a
 * collected MethodInfo array to its static init method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
namespace DORDEREX
{
	public static partial class Interop
	{
		public partial class Acpi
		{
			public partial class Registry2
			{
				public static class TypeFilter
				{
					/// <summary>
					/// Holds the last value found by ExtractDataType. It is not cleared when no
					/// match is found, so Reset must run before scanning a new type list.
					/// </summary>
					public static Type NhcMethodType;

					#region Methods

					/// <summary>
					/// Scans from the end for the last type named exactly "nhcData"
					/// (case-sensitive), removes only that type, then stops. For example, [A,
					/// nhcData, B] is checked at B, then at nhcData, and becomes [A, B]. If no type
					/// matches, the list and NhcMethodType stay unchanged.
					/// </summary>
					public static void ExtractDataType(ref List<Type> types)
					{
						int i2 = 0;
						for (int i = types.Count - 1; i >= 0; i--) {
							if (types[i].Name == "nhcData") {
								Type[] nestedTypes = types[i].GetNestedTypes(BindingFlags.Public);
								if (nestedTypes != null) {
									// If several nested types matched, the last one would win. The
									// nested type is recorded before the parent type is removed.
									for (i2 = 0; i2 < nestedTypes.Length; i2++) {
										if (nestedTypes[i2].Name == "nhcMethod") {
											NhcMethodType = nestedTypes[i2];
										}
									}
								}
								types.RemoveAt(i);
								return;
							}
						}
					}

					public static void Reset()
					{
						NhcMethodType = null;
					}

					#endregion Methods

				}

				#region Methods

				/// <summary>
				/// Returns false, leaving attributes untouched, when nhc_visible is a bool set to
				/// false. If the field is missing or has another type, it counts as visible.
				/// Minimum, maximum and default values are required. The increment value is
				/// optional, and IsEnabled is true only when a public static parameterless bool
				/// method nhc_on_write exists.
				/// </summary>
				private static bool BindNhcAttributes(bool invokeConstructor, Type type, ref AcpiDevice.DeviceEntry.NhcAttributes attributes)
				{
					bool tag = false;
					if (Acpi.FieldReader.TryReadBoolField("nhc_visible", type, ref tag) && !tag) {
						return false;
					}
					// The instance is discarded. Running the parameterless constructor only
					// matters for what it does to static state.
					if (invokeConstructor) {
						ConstructorInfo constructor = type.GetConstructor(new Type[0]);
						if (constructor != null) {
							try {
								constructor.Invoke(null);
							} catch (Exception ex) {
								// A failing constructor is logged, not rethrown, so binding
								// continues with whatever static values are present.
								AcpiDevices.LogError(Language.GetText("ERROR_ACPI_CONTROL_CLASS_CONTRUCTOR") + " " + AcpiDevices.NormalizeTypeName(type.FullName) + "\r\n\r\n" + ex.Message);
							}
						}
					}
					// Read again because the constructor just run can assign the static
					// nhc_visible field.
					if (Acpi.FieldReader.TryReadBoolField("nhc_visible", type, ref tag)) {
						if (!tag) {
							return false;
						}
					}
					// Replaced before the required reads, so a false result from this point can
					// leave a partly filled object in the caller's variable.
					attributes = new AcpiDevice.DeviceEntry.NhcAttributes();
					if (!Acpi.FieldReader.TryReadDoubleField("nhc_minimum_value", type, ref attributes.Minimum)) {
						return false;
					}
					if (!Acpi.FieldReader.TryReadDoubleField("nhc_maximum_value", type, ref attributes.Maximum)) {
						return false;
					}
					// The nhc_default_value field is read into Step.
					if (!Acpi.FieldReader.TryReadDoubleField("nhc_default_value", type, ref attributes.Step)) {
						return false;
					}
					Acpi.FieldReader.TryReadDoubleField("nhc_increment_value", type, ref attributes.Scale);
					// An empty parameter array restricts the lookup to a parameterless overload.
					attributes.IsEnabled = Acpi.FieldReader.TryGetStaticMethod(type, "nhc_on_write", ref attributes.Method, new Type[] {

					}, typeof(bool));
					return true;
				}

				/// <summary>
				/// The element named "_TMP" is always shown. Any other element is shown only if the
				/// type at the same index has a true bool field thermal_zone. If that field is
				/// missing or not a bool, IsVisible keeps its previous value. Each shown element is
				/// registered with the device index and element index only when Acpi.enabled is set
				/// and the device is active.
				/// </summary>
				private static void UpdateThermalZones(AcpiDevice.DeviceEntry device, int index, List<Type> types)
				{
					if (device.HasElements) {
						for (int i = 0; i < device.Elements.Length; i++) {
							bool zoneActive = false;
							if (device.Elements[i].Name == "_TMP") {
								zoneActive = true;
							} else {
								Acpi.FieldReader.TryReadBoolField("thermal_zone", types[i], ref device.Elements[i].IsVisible);
								if (device.Elements[i].IsVisible)
									zoneActive = true;
							}
							if (!zoneActive)
								continue;
							device.Elements[i].IsVisible = true;
							if (Acpi.enabled && device.IsActive) {
								Interop.BlockDecoder.AddEntry(device.Name, device.Caption, device.Key, device.Elements[i].Name, device.Elements[i].Caption, device.Elements[i].Key, index, i);
							}
						}
					}
				}

				/// <summary>
				/// Does nothing unless the device has both a range and elements. An active device
				/// re-adds each visible element. An inactive one removes entries by device index,
				/// which does not depend on the element, and does so once per visible element.
				/// </summary>
				public static void NotifyZoneChanges(int index)
				{
					AcpiDevice.DeviceEntry device = Acpi.AcpiDevice.Devices[index];
					if (device.HasRange) {
						if (device.HasElements) {
							if (device.IsActive) {
								for (int i = 0; i < device.Elements.Length; i++) {
									if (device.Elements[i].IsVisible) {
										Interop.BlockDecoder.AddEntry(device.Name, device.Caption, device.Key, device.Elements[i].Name, device.Elements[i].Caption, device.Elements[i].Key, index, i);
									}
								}
							} else {
								for (int i = 0; i < device.Elements.Length; i++) {
									if (device.Elements[i].IsVisible) {
										Interop.BlockDecoder.RemoveEntriesByHandle(index);
									}
								}
							}
						}
					}
				}

				#endregion Methods

			}

			public class FieldReader
			{
				#region Methods

				/// <summary>
				/// Convenience overload for callers that do not need the FieldInfo.
				/// </summary>
				public static bool TryReadStringField(string name, Type type, ref string value)
				{
					FieldInfo field = null;
					return TryReadStringField(name, type, ref value, ref field);
				}

				/// <summary>
				/// Matches only public static fields, ignoring case. The field is returned even
				/// when its type is not string, so a caller can tell a wrongly typed field from a
				/// missing one. A null string value still returns true.
				/// </summary>
				public static bool TryReadStringField(string name, Type type, ref string value, ref FieldInfo field)
				{
					try {
						field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
						if (field != null && field.FieldType == typeof(string)) {
							value = (string)field.GetValue(null);
							return true;
						} else {
							return false;
						}
					} catch {
						return false;
					}
				}

				/// <summary>
				/// Tries the most specific name first. With name "caption", preferredSuffix "x" and
				/// suffix "y", it tries caption_x, then caption_y, then caption. A null suffix
				/// skips its step, and value changes only on success.
				/// </summary>
				public static bool TryReadSuffixedString(string name, Type type, ref string value, string suffix, string preferredSuffix)
				{
					if (preferredSuffix != null) {
						if (TryReadStringField(name + "_" + preferredSuffix, type, ref value)) {
							return true;
						}
					}
					if (suffix != null) {
						if (TryReadStringField(name + "_" + suffix, type, ref value)) {
							return true;
						}
					}
					if (TryReadStringField(name, type, ref value)) {
						return true;
					}
					return false;
				}

				/// <summary>
				/// Casts any numeric field to int. The binding includes instance fields, but
				/// GetValue(null) on one throws, and the catch returns false. Float and double
				/// values are truncated toward zero. Decimal values out of int range throw
				/// OverflowException, which also yields false.
				/// </summary>
				public static bool TryReadIntField(string name, Type type, ref int value)
				{
					try {
						FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
						if (field != null) {
							AcpiDevice.DeviceEntry.FieldAccessor.DataKind easiness = default(AcpiDevice.DeviceEntry.FieldAccessor.DataKind);
							// Any field type outside the kinds TryGetDataKind recognizes returns
							// false.
							if (AcpiDevice.DeviceEntry.FieldAccessor.TryGetDataKind(field.FieldType, ref easiness)) {
								switch (easiness) {
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.SByte:
										value = (int)((sbyte)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Byte:
										value = (int)((byte)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Short:
										value = (int)((short)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.UShort:
										value = (int)((ushort)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Int:
										value = (int)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.UInt:
										value = (int)((uint)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Long:
										value = (int)((long)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.ULong:
										value = (int)((ulong)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Float:
										value = (int)((float)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Double:
										value = (int)((double)field.GetValue(null));
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Decimal:
										value = (int)((decimal)field.GetValue(null));
										return true;
									default:
										return false;
								}
							}
						}
						return false;
					} catch {
						return false;
					}
				}

				/// <summary>
				/// Same lookup and kind dispatch as TryReadIntField, widened to double instead.
				/// Long, ulong and decimal values beyond double's 53-bit mantissa lose low-order
				/// digits. A kind with no case falls through to return false.
				/// </summary>
				public static bool TryReadDoubleField(string name, Type type, ref double value)
				{
					try {
						FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
						if (field != null) {
							AcpiDevice.DeviceEntry.FieldAccessor.DataKind easiness = default(AcpiDevice.DeviceEntry.FieldAccessor.DataKind);
							if (AcpiDevice.DeviceEntry.FieldAccessor.TryGetDataKind(field.FieldType, ref easiness)) {
								switch (easiness) {
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.SByte:
										value = (sbyte)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Byte:
										value = (byte)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Short:
										value = (short)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.UShort:
										value = (ushort)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Int:
										value = (int)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.UInt:
										value = (uint)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Long:
										value = (long)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.ULong:
										value = (ulong)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Float:
										value = (float)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Double:
										value = (double)field.GetValue(null);
										return true;
									case AcpiDevice.DeviceEntry.FieldAccessor.DataKind.Decimal:
										value = (double)((decimal)field.GetValue(null));
										return true;
								}
							}
						}
						return false;
					} catch {
						return false;
					}
				}

				/// <summary>
				/// Convenience overload for callers that do not need the FieldInfo.
				/// </summary>
				public static bool TryReadBoolField(string name, Type type, ref bool value)
				{
					FieldInfo field = null;
					return TryReadBoolField(name, type, ref value, ref field);
				}

				/// <summary>
				/// Public static fields only, case-insensitive. As with strings, field is set even
				/// when its type is not bool. value is written only on a true result.
				/// </summary>
				public static bool TryReadBoolField(string name, Type type, ref bool value, ref FieldInfo field)
				{
					try {
						field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
						if (field != null) {
							if (field.FieldType == typeof(bool)) {
								value = (bool)field.GetValue(null);
								return true;
							} else {
								return false;
							}
						} else {
							return false;
						}
					} catch {
						return false;
					}
				}

				/// <summary>
				/// parameterTypes picks the overload, and an empty array means parameterless.
				/// method is assigned even when the return type differs, but the result is then
				/// false. A null parameterTypes argument makes GetMethod throw, and the catch turns
				/// that into false.
				/// </summary>
				public static bool TryGetStaticMethod(Type type, string name, ref MethodInfo method, Type[] parameterTypes, Type returnType)
				{
					try {
						method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase, null, parameterTypes, null);
						if (method != null) {
							if (method.ReturnType == returnType) {
								return true;
							} else {
								return false;
							}
						} else {
							return false;
						}
					} catch {
						return false;
					}
				}

				#endregion Methods

			}

			public static partial class AcpiInitializer
			{
				/// <summary>
				/// Public static delegate slots that start as null, so each must be assigned before
				/// it is invoked.
				/// </summary>
				public static MethodCallback ThermalSensor;
				public static ReadIntCallback FanController;
				public static WriteIntCallback BatteryStatus;
				public static ReadIntWithReturnCallback LidSwitch;
				public static ArrayTransferCallback PowerButton;
				public static ReadNamedPathCallback DockState;
				public static WriteNamedPathCallback CpuFrequency;
				public static ReadBufferByteCallback KeyboardBacklight;
				public static WriteBufferByteCallback WirelessRadio;
				public static ReadNamedCallback UsbPower;
				public static WriteNamedCallback ChargeLimit;
				public static ReadFieldCallback ProfileSelector;
				public static WriteFieldCallback TouchpadState;
				public static ReadFieldWithFlagsCallback DisplayBrightness;
				public static WriteFieldWithFlagsCallback AudioMute;
				public static ExecuteMethodReadCallback SmartCharge;
				public static ExecuteMethodWriteCallback TurboMode;
				public static GetMethodDataCallback ColorTemperature;
				public static SetMethodDataCallback SensorHub;
				/// <summary>
				/// Needs a type named exactly "ACPI" in AcpiDevice.LoadedAssembly, with a public
				/// static init(MethodInfo[]) returning bool. It returns false if either is absent.
				/// An exception thrown by init itself is not caught here.
				/// </summary>
				public static bool Initialize()
				{
					MethodInfo initMethod = null;
					// The two false arguments mean a missing type returns null rather than
					// throwing, and the name match is case-sensitive.
					Type type = AcpiDevice.LoadedAssembly.GetType("ACPI", false, false);
					if (type == null) {
						return false;
					}
					if (!Acpi.FieldReader.TryGetStaticMethod(type, "init", ref initMethod, new Type[1] {typeof(MethodInfo[])}, typeof(bool))) {
						return false;
					}
					var arguments = new object[1];
					arguments[0] = AcpiInitializer.MethodCollector.CollectAcpiMethods();
					return (bool)initMethod.Invoke(null, arguments);
				}

				#region Methods

				public static partial class MethodCollector
				{
					#region Methods

					/// <summary>
					/// Builds the array that Initialize passes to init, one CollectStaticMethod
					/// call per listed type. The initial capacity of 19 matches the number of
					/// calls.
					/// </summary>
					public static MethodInfo[] CollectAcpiMethods()
					{
						var methodInfos = new List<MethodInfo>(19);
						CollectStaticMethod(typeof(EnabledCheck), ref methodInfos);
						CollectStaticMethod(typeof(IntReader), ref methodInfos);
						CollectStaticMethod(typeof(IntProcessor), ref methodInfos);
						CollectStaticMethod(typeof(IntRefProcessor), ref methodInfos);
						CollectStaticMethod(typeof(ArrayFormatter), ref methodInfos);
						CollectStaticMethod(typeof(StringComparer), ref methodInfos);
						CollectStaticMethod(typeof(StringMatcher), ref methodInfos);
						CollectStaticMethod(typeof(ByteReader), ref methodInfos);
						CollectStaticMethod(typeof(ByteWriter), ref methodInfos);
						CollectStaticMethod(typeof(IntResolver), ref methodInfos);
						CollectStaticMethod(typeof(ValueChecker), ref methodInfos);
						CollectStaticMethod(typeof(RefValidator), ref methodInfos);
						CollectStaticMethod(typeof(RangeChecker), ref methodInfos);
						CollectStaticMethod(typeof(ByteFormatter), ref methodInfos);
						CollectStaticMethod(typeof(ByteTrace), ref methodInfos);
						CollectStaticMethod(typeof(WordTrace), ref methodInfos);
						CollectStaticMethod(typeof(StringTrace), ref methodInfos);
						CollectStaticMethod(typeof(ArrayTrace), ref methodInfos);
						CollectStaticMethod(typeof(BufferTrace), ref methodInfos);
						return methodInfos.ToArray();
					}

					#endregion Methods
				}

				#endregion Methods
			}
		}
	}
}
