/*
 * Detects ACPI support and manages the lifetime of the ACPI control layer. Interop.Initialize sets
 * the shared `initialized` flag, and every other Interop entry point checks it first.
 * Acpi.ApplyCore rebuilds control: it releases what is loaded, gets an assembly (freshly loaded or
 * the one held before), then loads callbacks, registry, state and devices in that order.
 * Acpi.Update and Revalidate re-read the Enabled setting and re-probe devices. AcpiDevices
 * applies, persists and closes per-device element values, pausing PollScheduler around bulk
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Management;
using System.Threading;

using NHC_DEFINITION;
namespace DORDEREX
{
	public static partial class Interop
	{
		/// <summary>
		/// Set only by Initialize from AcpiNative.Detect; while false, Deinitialize, Update,
		/// ResetDevices, ReloadState and Acpi.ApplyCore all return without doing anything.
		/// </summary>
		private static bool initialized = false;
		public static bool Available { get { return initialized; }}		
		/// <summary>
		/// Detects support and loads BlockDecoder only when detection succeeds; it does not call
		/// Acpi.Apply, so ACPI control stays unloaded until an Apply overload runs.
		/// </summary>
		public static void Initialize()
		{			
			bool log = AppCore.Logging.Log.Enabled;
			if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event044);
				
			initialized = AcpiNative.Detect();
			if (initialized)
			{
				if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event045);
				BlockDecoder.Load();
			}
		}
		
		/// <summary>
		/// 关闭ACPI控制,请在所有操作完成后调用
		/// </summary>
		public static void Deinitialize()
		{
			if (initialized)
			{
				if (AppCore.Logging.Log.Enabled) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiDeinitialize);
				
				// Goes through ApplyCore with null paths: it releases with FanMode.无提示 if loaded,
				// then asks AcpiDllLoader to load again; `initialized` stays true.
				Acpi.Apply(Acpi.ControlMode.等同销毁);
			}
		}
		
		/// <summary>
		/// Forwards to Acpi.Update, which may re-run a full Apply when the stored Enabled setting
		/// has changed.
		/// </summary>
		public static void Update()
		{
			if (initialized)
			{
				Acpi.Update();
			}
		}
		
		public static void NoOp()
		{
		}
		
		/// <summary>
		/// 关闭ACPI控制,请在所有操作完成后调用
		/// </summary>
		public static void ResetDevices()
		{
			// Releases with FanMode.无, which also clears AcpiDevice.LoadedAssembly, so a later
			// Apply without ControlMode.等同销毁 finds no held assembly and fails.
			if (initialized)
			{
				Acpi.Release();
			}
		}
		
		/// <summary>
		/// BlockDecoder is reloaded before Revalidate, so the device check runs against the freshly
		/// reloaded data.
		/// </summary>
		public static void ReloadState()
		{
			if (initialized)
			{
				BlockDecoder.Reload();
				Acpi.Revalidate();
			}
		}
		
		/// <summary>
		/// 包含所有与ACPI控制相关的功能
		/// </summary>
		/// <remarks>
		/// 声明：
		/// bool Available { get; set; } 标识ACPI是否可用,注意：此属性获取的值为当前值而非对象被创建时的值;
		/// bool Enabled { get; set; } 标识ACPI控制是否可用,注意：只有在Available为true时,Enabled才为true;
		/// static bool Apply() 重新初始化接口
		/// </remarks>	
		public partial class Acpi
		{	
			/// <summary>
			/// Source text of a static ACPI class whose methods forward to a MethodInfo array
			/// handed to init, choosing the target by fixed index; the ref-style wrappers copy the
			/// updated slot of the args array back to the caller after Invoke.
			/// </summary>
			private const string EmbeddedAcpiSource = "public static class ACPI{public static System.Reflection.MethodInfo[] method_info = null;public static bool init(System.Reflection.MethodInfo[] _method_info){if (_method_info != null){method_info = _method_info;return true;}else{return false;}}public static class METHOD{public static bool Call(string method){return (bool)method_info[0].Invoke(null, new System.Object[] {method});}public static bool GetValue(string method, ref int value){object[] args = new object[] {method, value};bool result = (bool)method_info[1].Invoke(null, args);value = (int)args[1];return result;}public static bool SetValue(string method, int value){return (bool)method_info[2].Invoke(null, new System.Object[] {method, value});}public static bool SetValueWithReturn(string method, int value, ref int returnValue){object[] args = new object[] {method, value, returnValue};bool result = (bool)method_info[3].Invoke(null, args);returnValue = (int)args[2];return result;}public static bool Call(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount){object[] args = new object[] {method, InArgument, InArgumentCount, OutArgument, OutArgumentCount};bool result = (bool)method_info[4].Invoke(null, args);OutArgument = (int[])args[3];return result;}public static byte[] ReadData(string method){return (byte[])method_info[17].Invoke(null, new System.Object[] {method});}public static bool WriteData(string method, int index, int dataLength, byte[] data){return (bool)method_info[18].Invoke(null, new System.Object[] {method, index, dataLength, data});}}public static class PACKAGE{public static bool Read(string name, string path, ref int value){object[] args = new object[] {name, path, value};bool result = (bool)method_info[5].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string name, string path, int value){return (bool)method_info[6].Invoke(null, new System.Object[] {name, path, value});}public static bool Read(string method, string name, string path, ref int value){object[] args = new object[] {method, name, value, 2, 0, path};bool result = (bool)method_info[15].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string method, string name, string path, int value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, value, 2, 0, path});}}public static class BUFFER{public static bool Read(string name, int index, ref byte value){object[] args = new object[] {name, index, value};bool result = (bool)method_info[7].Invoke(null, args);value = (byte)args[2];return result;}public static bool Write(string name, int index, byte value){return (bool)method_info[8].Invoke(null, new System.Object[] {name, index, value});}public static bool Read(string method, string name, int index, ref byte value){int ivalue = (int)value;object[] args = new object[] {method, name, ivalue, 1, index, null};bool result = (bool)method_info[15].Invoke(null, args);value = (byte)((int)args[2]);return result;}public static bool Write(string method, string name, int index, byte value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, (int)value, 1, index, null});}}public static class NAME{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)method_info[9].Invoke(null, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)method_info[10].Invoke(null, new System.Object[] {name, value});}public static bool Read(string method, string name, ref int value){object[] args = new object[] {method, name, value, 0, 0, null};bool result = (bool)method_info[15].Invoke(null, args);value = (int)args[2];return result;}public static bool Write(string method, string name, int value){return (bool)method_info[16].Invoke(null, new System.Object[] {method, name, value, 0, 0, null});}}public static class FIELD{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)method_info[11].Invoke(null, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)method_info[12].Invoke(null, new System.Object[] {name, value});}private static byte getFieldFlags(string accessType, string lockRule, string updateRule){byte fieldFlags = 1;if (accessType == \"AnyAcc\"){fieldFlags = 0;}else if (accessType == \"WordAcc\"){fieldFlags = 2;}else if (accessType == \"DWordAcc\"){fieldFlags = 3;}else if (accessType == \"QWordAcc\"){fieldFlags = 4;}else if (accessType == \"BufferAcc\"){fieldFlags = 5;}if (lockRule == \"Lock\"){fieldFlags |= 0x10;}if (updateRule == \"WriteAsOnes\"){fieldFlags |= 0x20;}else if (updateRule == \"WriteAsZeros\"){fieldFlags |= 0x40;}return fieldFlags;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = getFieldFlags(accessType, lockRule, updateRule);object[] args = new object[] {name, value, offset, dataSize, fieldFlags};bool result = (bool)method_info[13].Invoke(null, args);value = (int)args[1];return result;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize){object[] args = new object[] {name, value, offset, dataSize, (byte)0x01};bool result = (bool)method_info[13].Invoke(null, args);value = (int)args[1];return result;}public static bool WriteByOffset(string name, int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = getFieldFlags(accessType, lockRule, updateRule);return (bool)method_info[14].Invoke(null, new System.Object[] {name, value, offset, dataSize, fieldFlags});}public static bool WriteByOffset(string name, int value, int offset, byte dataSize){return (bool)method_info[14].Invoke(null, new System.Object[] {name, value, offset, dataSize, (byte)0x01});}}}";
			/// <summary>
			/// True only after a full ApplyCore path succeeds; cleared by Release, by a failed
			/// probe in Update and by a failed Verify in Revalidate.
			/// </summary>
			private static bool loaded = false;			
			/// <summary>
			/// Mirrors the persisted ACPI Enabled setting, read with a default of true.
			/// </summary>
			private static bool enabled = false;						
			/// <summary>
			/// The setter writes `loaded` directly, without running Release or any load step.
			/// </summary>
			public static bool Available { get { return loaded; } set { loaded = value; }}				
			/// <summary>
			/// The getter is false whenever nothing is loaded. The setter stores the value in the
			/// cached settings and then calls Apply(), which reuses the held assembly.
			/// </summary>
			public static bool Enabled { get { return loaded && enabled; } set { enabled = value; Application.SettingsStore.WriteBool("ACPI",null,"Enabled",enabled,Application.SettingsStore.WriteMode.Cached); Apply();  }}
			
			/// <summary>
			/// Only ControlMode.等同销毁, either passed directly or implied by the List overload, goes
			/// through AcpiDllLoader. The other overloads rebuild on the assembly already held.
			/// </summary>
			public static bool Apply() { return ApplyCore(ControlMode.无动作, null, ActionKind.无); }
			public static bool Apply(ControlMode mode) { return ApplyCore(mode, null, ActionKind.无); }
			public static bool Apply(ActionKind action) { return ApplyCore(ControlMode.无动作, null, action); }
			public static bool Apply(List<string> paths) { return ApplyCore(ControlMode.等同销毁, paths, ActionKind.无); }

			/// <summary>
			/// 获取最新的ACPI控制权
			/// </summary>
			/// <returns>成功与失败</returns>
			/// <remarks>
			/// 主要功能是建立ACPI控制接口结构
			/// </remarks>
			private static bool ApplyCore(ControlMode mode, List<string> paths, ActionKind action)
			{				
				// Returns before touching any state when detection never succeeded.
				if (Interop.initialized == false) return false;
			
				bool log = AppCore.Logging.Log.Enabled;
				// The teardown below clears the assembly; an Apply without a reload goes on with
				// the one held before it.
				Assembly held = AcpiDevice.LoadedAssembly;
				
				if (loaded)
				{
					if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiRelease);
					// Release also sets AcpiDevice.LoadedAssembly to null, which is why the
					// assembly is captured above before this call.
					Release(FanMode.无提示);
				}
				
				// Every path that follows leaves `loaded` false unless one of its success branches
				// sets it.
				loaded = false;
				
				bool ready;
				if (mode == ControlMode.等同销毁)
				{
					if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiLoadLibrary);
					// `paths` is passed straight to the loader and is null for every overload
					// except Apply(List<string>).
					ready = AcpiDllLoader.TryLoadAcpiDll(paths);
				}
				else
				{
					// Restores the captured assembly. If it was already null, for example after
					// ResetDevices, `ready` is false and the load is reported as failed.
					AcpiDevice.LoadedAssembly = held;
					ready = AcpiDevice.LoadedAssembly != null;
				}
				
				if (ready)
				{
					enabled = Application.SettingsStore.ReadBool("ACPI",null,"Enabled",true,Application.SettingsStore.ReadMode.Cached);
					
					// Each stage runs only when the one before it succeeded. The return value of
					// AcpiState.Load is not checked, so only AcpiDevices.Initialize decides the
					// outcome after the registry loads.
					if (enabled)
					{
						if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiInitializeCallbacks);
						if (AcpiInitializer.Load())
						{
							if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiLoadRegistry);
							if (Registry2.Load())
							{
								if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiLoadState);
								AcpiState.Load();
								
								if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiInitializeDevices);
								if (AcpiDevices.Initialize())
									loaded = true;
							}
						}
					}
					else
					{
						// When disabled, only the registry is loaded. `loaded` can then be true
						// while the Enabled getter still returns false.
						if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiLoadRegistry);
						if (Registry2.Load())
							loaded = true;
					}
				}
				
				// The monitor restarts whether or not loading succeeded, except for
				// ActionKind.重新初始化, which is the action Acpi.Update passes.
				if (SensorMonitor.IsInitialized && action != ActionKind.重新初始化)
				{
					if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.MonitorRestart);
					SensorMonitor.Start(SensorMonitor.StartMode.Restart);
				}
				
				if (loaded == false)
				{
					if (log) AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.AcpiFailed);
					// Called only on failure; a successful load leaves ErrorNotifier untouched.
					ErrorNotifier.Load(false);
				}
				
				return loaded;				
			}

			/// <summary>
			/// 释放ACPI控制权
			/// </summary>
			public static void Release() { Release(FanMode.无); }
			
			/// <summary>
			/// 释放ACPI控制权
			/// </summary>
			public static void Release(FanMode fanMode)
			{
				// Teardown order is devices, then ErrorNotifier, then the registry with the given
				// fan mode; the assembly reference is cleared last.
				if (loaded)
				{
					AcpiDevices.Release();
					ErrorNotifier.Unload();
					Registry2.Unload(fanMode);
					loaded = false;
					AcpiDevice.LoadedAssembly = null;
				}
			}
			
			/// <summary>
			/// If the stored Enabled value differs from the cached field, Update rebuilds through
			/// Apply and skips probing. Otherwise it re-probes only while loaded.
			/// </summary>
			public static void Update()
			{
				bool wasEnabled = enabled;
				enabled = Application.SettingsStore.ReadBool("ACPI",null,"Enabled",true,Application.SettingsStore.ReadMode.Cached);
				
				if (wasEnabled != enabled)
				{
					Apply(ActionKind.重新初始化);
					return;
				}
				
				// A failed probe clears `loaded` but does not run Release, so LoadedAssembly stays
				// set.
				if (loaded) loaded = ProbeDevices();
			}
			
			/// <summary>
			/// Refreshes AcpiState before AcpiDevices.Update, which re-runs AcpiDevices.Initialize
			/// and re-applies every device.
			/// </summary>
			private static bool ProbeDevices()
			{
				bool result = false;
				
				{
					AcpiState.Update();
					result = AcpiDevices.Update();
				}

				return result;
			}

			/// <summary>
			/// Checks devices only when both loaded and enabled; a failed Verify has already
			/// released the devices.
			/// </summary>
			public static void Revalidate()
			{
				if (loaded)
				{
					if (enabled)
					{
						loaded = AcpiDevices.Verify();
					}
				}
			}

			/// <summary>
			/// ACPI接口
			/// </summary>
			/// <remarks>
			/// 声明：
			/// bool  Available { get; } 标识特定ACPI控制接口是否可用,注意：此属性获取的值为当前值而非对象被创建时的值;
			/// </remarks>
			public partial class AcpiDevices
			{
				/// <summary>
				/// True after ApplyAll succeeds for every device; Release resets it.
				/// </summary>
				private static bool active = false;
				/// <summary>
				/// Exposed through IsPending and cleared on every Release.
				/// </summary>
				private static bool pending = false;							
				
				public static bool Available { get { return active; } }
				public static bool IsPending { get { return pending; } set { pending = value; } }
				
				/// <summary>
				/// Returns true when control is disabled, after releasing any devices, so the
				/// disabled case counts as success.
				/// </summary>
				public static bool Initialize()
				{
					if (Acpi.enabled == false)
					{
						Release();
						return true;
					}

					// Loads the stored element values into the device entries before ApplyAll
					// pushes them to the hardware.
					ReadValues();
					active = ApplyAll();
					
					if (active == false)
					{ Release(); }
					
					return active;
				}
				
				public static bool Update()
				{
					// Makes each update a full re-read of settings and re-apply of all devices.
					return Initialize();
				}				
				
				public static void Release()
				{
					// Polling stops before devices are closed. The result of CloseDevices is
					// overwritten just below, so `active` always ends false.
					PollScheduler.Release();
					if (active) active = CloseDevices(true);
					
					pending = false;
					active = false;
				}
				
				public static bool Verify()
				{
					if (active)
					{
						// On failure, Release stops polling and clears both `active` and
						// `pending`.
						active = RefreshDevices();

						if (active == false)
						{ Release(); }						
					}

					return active;
				}
							
				/// <summary>
				/// Sets one element's value and pushes it to the device. Any exception logs a
				/// localized message and returns false. Example: with Devices.Count 3, deviceIndex
				/// 3 fails the bounds check and returns false without logging.
				/// </summary>
				public static bool SetValue2(int deviceIndex, int elementIndex, double value)
				{
					if (deviceIndex >= 0 && deviceIndex < AcpiDevice.Devices.Count)
					{
						if (AcpiDevice.Devices[deviceIndex].HasElements == false) return false;
						
						if (elementIndex >= 0 && elementIndex < AcpiDevice.Devices[deviceIndex].Elements.Length)
						{
							bool result = false;
							
							try
							{
								// The value is stored in the element before the call so
								// CallDeviceFunction can use it. If the call returns false without
								// throwing, the value is still persisted below.
								AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Value.NumericValue = value;								
								result = CallDeviceFunction(deviceIndex, elementIndex);
								// Settings key path: section ACPI, subkeys AppName / ComponentName
								// / device name, value named after the element.
								Application.SettingsStore.WriteDouble("ACPI",new string[]{AcpiDevice.AppName, AcpiDevice.ComponentName, AcpiDevice.Devices[deviceIndex].Name},AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Name,value,Application.SettingsStore.WriteMode.Cached);
							}
							catch
							{
								string s = Language.GetText("ERROR_ACPI_CONTROL_CHANGE_VALUE") + " " + AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Name;
								LogError(s);
								result = false;
							}
							
							return result;
						}						
					}
					
					return false;
				}
				
				/// <summary>
				/// Returns true at once when the device already has the requested state, and then
				/// writes nothing to settings.
				/// </summary>
				public static bool SetEnabled(int deviceIndex, bool value)
				{
					if (deviceIndex >= 0 && deviceIndex < AcpiDevice.Devices.Count)
					{
						if (value == AcpiDevice.Devices[deviceIndex].Enabled) return true;
						
						bool result;
						if (value == false)
						{
							// When disabling, the device is closed before its flags change. When
							// enabling, the flags are set first so ApplyDeviceState sees the
							// device as enabled.
							result = CloseDevice(deviceIndex, false);
							AcpiDevice.Devices[deviceIndex].Enabled = false;
							SetHardwareFlag(deviceIndex, false);
							Registry2.NotifyZoneChanges(deviceIndex);
						}
						else
						{							
							AcpiDevice.Devices[deviceIndex].Enabled = true;
							SetHardwareFlag(deviceIndex, true);
							result = ApplyDeviceState(deviceIndex, false);
							Registry2.NotifyZoneChanges(deviceIndex);
						}
						
						// The new state is persisted and the monitor restarted whatever `result`
						// is.
						Application.SettingsStore.WriteBool("ACPI", new string[]{AcpiDevice.AppName, AcpiDevice.ComponentName, AcpiDevice.Devices[deviceIndex].Name}, "Enabled", value, Application.SettingsStore.WriteMode.Cached);
						SensorMonitor.Start(SensorMonitor.StartMode.Restart);
						
						return result;
					}
						
					return false;
				}
				
				/// <summary>
				/// MinimumField is set through SetValue with a null target, so only devices with
				/// HasMinimum get the flag written.
				/// </summary>
				private static void SetHardwareFlag(int deviceIndex, bool value)
				{
					if (AcpiDevice.Devices[deviceIndex].HasMinimum)
						AcpiDevice.Devices[deviceIndex].MinimumField.SetValue(null, value);	
				}

				/// <summary>
				/// No bounds check is done here: an out-of-range index throws. It only sets Step to
				/// 2 and always reports true.
				/// </summary>
				public static bool RequestRefresh(int deviceIndex)
				{
					AcpiDevice.Devices[deviceIndex].Step = 2;
					return true;
				}
				
				/// <summary>
				/// Only elements with options are read. The option's Step, Minimum and Maximum are
				/// passed along with the element's settings key.
				/// </summary>
				private static void ReadValues()
				{
					foreach (AcpiDevice.DeviceEntry device in AcpiDevice.Devices)
					{
						if (device.HasElements == false) continue;
						
						foreach (AcpiDevice.DeviceEntry.ElementEntry element in device.Elements)
						{
							if (element.HasOptions)
								element.Value.NumericValue = Application.SettingsStore.ReadDouble("ACPI",new []{AcpiDevice.AppName,AcpiDevice.ComponentName,device.Name},element.Name,element.Options.Step,element.Options.Minimum,element.Options.Maximum,Application.SettingsStore.ReadMode.Cached);                           		
						}
					}					
				}

			    /// <summary>
			    /// Polling is paused for the whole pass. The first device that fails ends the loop
			    /// with polling still paused, and Initialize then releases everything. An empty
			    /// device list returns true.
			    /// </summary>
			    private static bool ApplyAll()
				{
				    PollScheduler.Release();

				    for (int i = 0; i < AcpiDevice.Devices.Count; i++)
				    {
				        if (!(ApplyDeviceState(i, true))) return false;
				    }

				    PollScheduler.ResumePolling();
				    return true;
				}
			}
		}
	}
}
