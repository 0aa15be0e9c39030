// ACPI control: the parts of Interop.Acpi that the first commit calls but does not hold — the
// state names its callers use, the call trace (AcpiState), the model's device registry
// (Registry2.Load/Unload), the binding of the ACPI wrapper's slots (AcpiInitializer.Load) and
// the element samples (AcpiDevice.BufferOps).
using System;
using System.Collections.Generic;
using System.Reflection;
using NHC_DEFINITION.Shared.Acpi.Trace;

namespace DORDEREX
{
	public static partial class Interop
	{
		public partial class Acpi
		{
			public static bool IsLoaded { get { return loaded; } }
			public static bool Loaded { get { return loaded; } }
			public static bool IsInitialized { get { return loaded; } }
			public static bool IsEnabled { get { return Enabled; } }

			/// <summary>
			/// The ACPI call trace. Entries are recorded while the trace is active and not paused;
			/// the poll timer suspends it around the validators.
			/// </summary>
			public static class AcpiState
			{
				private static readonly List<TraceEntry> entries = new List<TraceEntry>();
				private static bool showDetails, active, showOnlyErrors, pause, suspended;

				public static bool ShowDetails { get { return showDetails; } set { showDetails = value; Save("TraceDetails", value); } }
				public static bool Active { get { return active; } set { active = value; Save("TraceActive", value); } }
				public static bool ShowOnlyErrors { get { return showOnlyErrors; } set { showOnlyErrors = value; Save("TraceOnlyErrors", value); } }
				public static bool Pause { get { return pause; } set { pause = value; Save("TracePause", value); } }

				public static bool DebugEnabled { get { return active && !pause && !suspended; } }
				public static bool LogEnabled { get { return DebugEnabled; } }
				/// <summary>True when the trace holds entries for the host to take.</summary>
				public static bool IsReady { get { lock (entries) return entries.Count > 0; } }

				public static void Load()
				{
					showDetails = Read("TraceDetails");
					active = Read("TraceActive");
					showOnlyErrors = Read("TraceOnlyErrors");
					pause = Read("TracePause");
				}

				public static void Update() { Load(); }

				public static void SuspendDebug() { suspended = true; }
				public static void ResumeDebug() { suspended = false; }

				/// <summary>Details are kept only while ShowDetails is set.</summary>
				public static void AppendEntry(HookId id, bool success, string names, string details, int value, int type, int result)
				{
					TraceEntry entry = new TraceEntry();
					entry.Time = DateTime.Now;
					entry.Id = id;
					entry.Success = success;
					entry.Names = names;
					entry.Details = showDetails ? details : null;
					entry.Value = value;
					entry.Type = type;
					entry.Result = result;
					lock (entries) entries.Add(entry);
				}

				/// <summary>The entries from index start on; an index past the end gives an empty array.</summary>
				public static object TakeSnapshot(int start)
				{
					lock (entries)
					{
						if (start < 0) start = 0;
						if (start >= entries.Count) return new TraceEntry[0];
						return entries.GetRange(start, entries.Count - start).ToArray();
					}
				}

				/// <summary>Example: {1, 2, 0xAB} gives "{ 01, 02, AB }"; null or empty gives "null".</summary>
				public static string FormatBytes(byte[] data)
				{
					if (data == null || data.Length < 1) return "null";
					string[] parts = new string[data.Length];
					for (int i = 0; i < data.Length; i++) parts[i] = string.Format("{0:X2}", data[i]);
					return "{ " + string.Join(", ", parts) + " }";
				}

				private static bool Read(string key)
				{
					return Application.SettingsStore.ReadBool("ACPI", null, key, false, Application.SettingsStore.ReadMode.Cached);
				}

				private static void Save(string key, bool value)
				{
					Application.SettingsStore.WriteBool("ACPI", null, key, value, Application.SettingsStore.WriteMode.Cached);
				}
			}

			public static partial class AcpiDevice
			{
				public static class BufferOps
				{
					/// <summary>The current value of an element; false for an invalid index or when nothing is loaded.</summary>
					public static bool TryReadSample(int device, int element, ref double value)
					{
						if (!IsValid(device) || element < 0 || element >= Devices[device].Elements.Length) return false;
						value = Devices[device].Elements[element].Accessor.NumericValue;
						return true;
					}

					/// <summary>The current values of all elements of a device, or null.</summary>
					public static object CollectSamples(int device)
					{
						if (!IsValid(device)) return null;
						double[] values = new double[Devices[device].Elements.Length];
						for (int i = 0; i < values.Length; i++) values[i] = Devices[device].Elements[i].Accessor.NumericValue;
						return values;
					}

					private static bool IsValid(int device)
					{
						return Acpi.IsLoaded && Devices != null && device >= 0 && device < Devices.Count && Devices[device].HasElements;
					}
				}
			}

			public partial class Registry2
			{
				/// <summary>
				/// Builds the device list from the public nested types of the model's product class.
				/// Each type is a device; its public nested types that hold a numeric static field
				/// are its elements, and an element's nested NHC_WRITE class makes it writable.
				/// </summary>
				public static bool Load()
				{
					try
					{
						AcpiDevice.VersionTag = AcpiDevice.LoadedAssembly.GetName().Version.ToString();
						List<Type> types = new List<Type>(AcpiDevice.ConfigType.GetNestedTypes(BindingFlags.Public));
						TypeFilter.ExtractDataType(ref types);
						ErrorNotifier.Load(true);

						AcpiDevice.Devices = new List<AcpiDevice.DeviceEntry>();
						for (int i = 0; i < types.Count; i++)
						{
							List<Type> elementTypes = new List<Type>();
							AcpiDevice.DeviceEntry device = ReadDevice(types[i], i, elementTypes);
							AcpiDevice.Devices.Add(device);
							UpdateThermalZones(device, AcpiDevice.Devices.Count - 1, elementTypes);
						}
						return true;
					}
					catch (Exception ex)
					{
						AcpiDevices.LogError(ex.Message);
						return false;
					}
				}

				public static void Unload(FanMode fanMode)
				{
					AcpiDevice.Devices = null;
					TypeFilter.Reset();
					Interop.BlockDecoder.PruneEmptyNodes();
				}

				private static AcpiDevice.DeviceEntry ReadDevice(Type type, int position, List<Type> elementTypes)
				{
					AcpiDevice.DeviceEntry device = new AcpiDevice.DeviceEntry();
					bool flag = true;
					device.Name = type.Name;
					device.Title = type.Name;
					device.Position = position;
					FieldReader.TryReadStringField("nhc_title", type, ref device.Title);
					FieldReader.TryReadStringField("nhc_key", type, ref device.Key);
					FieldReader.TryReadStringField("nhc_format", type, ref device.Format);
					FieldReader.TryReadIntField("nhc_position", type, ref device.Position);
					FieldReader.TryReadBoolField("nhc_visible", type, ref flag);
					device.IsHidden = !flag;
					FieldReader.TryReadBoolField("nhc_nullable", type, ref device.IsNullable);
					FieldReader.TryReadBoolField("nhc_sensor", type, ref device.HasRange);
					string text = null;
					device.IsStatic = FieldReader.TryReadStringField("nhc_static_value", type, ref text, ref device.StaticField);
					device.HasMinimum = FieldReader.TryReadBoolField("nhc_enabled", type, ref flag, ref device.MinimumField);
					device.HasMaximum = FieldReader.TryReadBoolField("nhc_initializing", type, ref flag, ref device.MaximumField);
					device.HasGetter = FieldReader.TryGetStaticMethod(type, "nhc_on_init", ref device.GetterMethod, Type.EmptyTypes, typeof(bool));
					device.HasSetter = FieldReader.TryGetStaticMethod(type, "nhc_on_close", ref device.SetterMethod, Type.EmptyTypes, typeof(bool));
					device.HasDefault = FieldReader.TryReadIntField("nhc_refresh_period", type, ref device.DefaultValue)
						&& FieldReader.TryGetStaticMethod(type, "nhc_on_refresh", ref device.StepMethod, Type.EmptyTypes, typeof(bool));
					device.HasStep = FieldReader.TryReadIntField("nhc_refresh_count", type, ref device.Step);
					device.HasValidator = FieldReader.TryReadIntField("nhc_validate_interval", type, ref device.Flags)
						&& FieldReader.TryGetStaticMethod(type, "nhc_on_validate", ref device.ValidatorMethod, Type.EmptyTypes, typeof(bool));
					device.IsActive = Application.SettingsStore.ReadBool("ACPI", new string[] { AcpiDevice.AppName, AcpiDevice.ComponentName, device.Name }, "Enabled", true, Application.SettingsStore.ReadMode.Cached);
					if (device.HasMinimum) device.MinimumField.SetValue(null, device.IsActive);

					List<AcpiDevice.DeviceEntry.ElementEntry> elements = new List<AcpiDevice.DeviceEntry.ElementEntry>();
					foreach (Type elementType in type.GetNestedTypes(BindingFlags.Public))
					{
						AcpiDevice.DeviceEntry.FieldAccessor accessor = null;
						foreach (FieldInfo field in elementType.GetFields(BindingFlags.Public | BindingFlags.Static))
							if (!field.Name.StartsWith("nhc_") && (accessor = AcpiDevice.DeviceEntry.FieldAccessor.Create(field)) != null) break;
						if (accessor == null) continue;

						AcpiDevice.DeviceEntry.ElementEntry element = new AcpiDevice.DeviceEntry.ElementEntry();
						element.Name = elementType.Name;
						element.Title = elementType.Name;
						element.Position = elements.Count;
						element.Accessor = accessor;
						FieldReader.TryReadStringField("nhc_title", elementType, ref element.Title);
						FieldReader.TryReadStringField("nhc_key", elementType, ref element.Key);
						FieldReader.TryReadStringField("nhc_description", elementType, ref element.Description);
						FieldReader.TryReadIntField("nhc_position", elementType, ref element.Position);
						Type writer = elementType.GetNestedType("NHC_WRITE", BindingFlags.Public);
						element.HasOptions = writer != null && BindNhcAttributes(true, writer, ref element.Options);
						elements.Add(element);
						elementTypes.Add(elementType);
					}
					device.HasElements = elements.Count > 0;
					device.Elements = elements.ToArray();
					return device;
				}
			}

			public static partial class AcpiInitializer
			{
				/// <summary>Binds the wrapper's slots 0-18 to the Caches handlers, then hands them to the plug-in.</summary>
				public static bool Load()
				{
					ThermalSensor = new MethodCallback(Caches.ValidateHandler);
					FanController = new ReadIntCallback(Caches.ReadIntHandler);
					BatteryStatus = new WriteIntCallback(Caches.ParseIntHandler);
					LidSwitch = new ReadIntWithReturnCallback(Caches.ParseOffsetHandler);
					PowerButton = new ArrayTransferCallback(Caches.ParseRefHandler);
					DockState = new ReadNamedPathCallback(Caches.ProcessListHandler);
					CpuFrequency = new WriteNamedPathCallback(Caches.LoadListHandler);
					KeyboardBacklight = new ReadBufferByteCallback(Caches.ReadBufferHandler);
					WirelessRadio = new WriteBufferByteCallback(Caches.WriteBufferHandler);
					UsbPower = new ReadNamedCallback(Caches.ReadFlagHandler);
					ChargeLimit = new WriteNamedCallback(Caches.WriteFlagHandler);
					ProfileSelector = new ReadFieldCallback(Caches.ReadStateHandler);
					TouchpadState = new WriteFieldCallback(Caches.WriteStateHandler);
					DisplayBrightness = new ReadFieldWithFlagsCallback(Caches.ReadModeHandler);
					AudioMute = new WriteFieldWithFlagsCallback(Caches.WriteModeHandler);
					SmartCharge = new ExecuteMethodReadCallback(Caches.ReadLevelHandler);
					TurboMode = new ExecuteMethodWriteCallback(Caches.WriteLevelHandler);
					ColorTemperature = new GetMethodDataCallback(Caches.ReadSpeedHandler);
					SensorHub = new SetMethodDataCallback(Caches.WriteSpeedHandler);
					return Initialize();
				}

				public static partial class MethodCollector
				{
					/// <summary>Slot n is the public static method named Checks.SymbolNames[n] of its type.</summary>
					public static void CollectStaticMethod(Type type, ref List<MethodInfo> methods)
					{
						methods.Add(type.GetMethod(Checks.SymbolNames[methods.Count], BindingFlags.Public | BindingFlags.Static));
					}
				}

				public partial class Checks
				{
					/// <summary>Traces a slot call as the wrappers below do, and marks the devices pending on failure.</summary>
					public static bool Record(HookId id, bool success, string names, string details, int value, int type, int result)
					{
						if (AcpiState.LogEnabled && (!AcpiState.ShowOnlyErrors || !success))
							AcpiState.AppendEntry(id, success, names, details, value, type, result);
						if (!success)
							AcpiDevices.IsPending = true;
						return success;
					}

					/// <summary>Calls the read method, treating a result of exactly 1 as success.</summary>
					public static bool ExecuteRead(string method, string name, ref int value, int type, int index, string path)
					{
						int result = AcpiInitializer.SmartCharge.Invoke(method, name, ref value, type, index, path);
						return Record(HookId.ExecuteMethodRead, result == 1, method + "." + name, string.Format("{0:X4}", index) + path, value, type, result);
					}
				}

				// The slot wrappers, in slot order; each method is named by Checks.SymbolNames.
				public static class EnabledCheck { public static bool f(string method) { return Checks.Record(HookId.MethodCall, ThermalSensor(method), method, null, 0, 0, 0); } }
				public static class IntReader { public static bool h(string method, ref int value) { bool ok = FanController(method, ref value); return Checks.Record(HookId.MethodGetValue, ok, method, null, value, 0, 0); } }
				public static class IntProcessor { public static bool t(string method, int value) { return Checks.Record(HookId.MethodSetValue, BatteryStatus(method, value), method, null, value, 0, 0); } }
				public static class IntRefProcessor { public static bool x(string method, int value, ref int returnValue) { bool ok = LidSwitch(method, value, ref returnValue); return Checks.Record(HookId.MethodSetValueWithReturn, ok, method, null, value, 0, returnValue); } }
				public static class ArrayFormatter { public static bool v(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount) { bool ok = PowerButton(method, InArgument, InArgumentCount, ref OutArgument, OutArgumentCount); return Checks.Record(HookId.MethodCallArray, ok, method, null, InArgumentCount, OutArgumentCount, 0); } }
				public static class StringComparer { public static bool k(string name, string path, ref int value) { bool ok = DockState(name, path, ref value); return Checks.Record(HookId.PackageRead, ok, name, path, value, 0, 0); } }
				public static class StringMatcher { public static bool c(string name, string path, int value) { return Checks.Record(HookId.PackageWrite, CpuFrequency(name, path, value), name, path, value, 0, 0); } }
				public static class ByteReader { public static bool o(string name, int index, ref byte value) { bool ok = KeyboardBacklight(name, index, ref value); return Checks.Record(HookId.BufferRead, ok, name, null, value, index, 0); } }
				public static class ByteWriter { public static bool q(string name, int index, byte value) { return Checks.Record(HookId.BufferWrite, WirelessRadio(name, index, value), name, null, value, index, 0); } }
				public static class IntResolver { public static bool y(string name, ref int value) { bool ok = UsbPower(name, ref value); return Checks.Record(HookId.NameRead, ok, name, null, value, 0, 0); } }
				public static class ValueChecker { public static bool g(string name, int value) { return Checks.Record(HookId.NameWrite, ChargeLimit(name, value), name, null, value, 0, 0); } }
				public static class RefValidator { public static bool i(string name, ref int value) { bool ok = ProfileSelector(name, ref value); return Checks.Record(HookId.FieldRead, ok, name, null, value, 0, 0); } }
				public static class RangeChecker { public static bool s(string name, int value) { return Checks.Record(HookId.FieldWrite, TouchpadState(name, value), name, null, value, 0, 0); } }
				public static class ByteFormatter { public static bool p(string name, ref int value, int offset, byte dataSize, byte fieldFlags) { bool ok = DisplayBrightness(name, ref value, fieldFlags, offset, dataSize); return Checks.Record(HookId.FieldReadByOffset, ok, name, null, value, offset, dataSize); } }
				public static class ByteTrace { public static bool e(string name, int value, int offset, byte dataSize, byte fieldFlags) { return Checks.Record(HookId.FieldWriteByOffset, AudioMute(name, value, fieldFlags, offset, dataSize), name, null, value, offset, dataSize); } }
				public static class WordTrace { public static bool m(string method, string name, ref int value, int type, int index, string path) { return Checks.ExecuteRead(method, name, ref value, type, index, path); } }
				public static class StringTrace { public static bool d(string method, string name, int value, int type, int index, string path) { return Checks.ExecuteWrite(method, name, value, type, index, path); } }
				public static class ArrayTrace { public static byte[] a(string method) { return Checks.ReadData2(method); } }
				public static class BufferTrace { public static bool j(string method, int index, int dataLength, byte[] data) { return Checks.WriteBuffer(method, index, dataLength, data); } }
			}
		}
	}
}
