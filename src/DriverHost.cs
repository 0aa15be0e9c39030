/*
 * Makes sure the hardware driver's device can be opened, installing the driver from an embedded
 * resource when needed, and removes it again on request. DriverLoader first tries to open the
 * device directly. Only if that fails does it extract the driver file from an executable's
 * resource into the system drivers folder, register or reconfigure it as a kernel service through
 * the service control manager, start it and retry the open. The opened handle goes into
 * DriverDeviceState.Handle, which the version check reads afterwards. Short sleeps and retry loops
 * wrap extraction, service creation, starting and opening.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using ac = NativeMethods;

using DORDEREX;

namespace DORDEREX
{
    public class DriverHost
    {
        public static class DriverLoader
        {
            private const string DevicePath = @"\\.\nhcDriverDevice";
            private const string ServiceName = @"nhcDriverDevice";
            private const string DisplayName = @"Notebook Hardware Control Driver";
            private const string DriverFileName = @"nhcDriver.sys";

            private const uint ManagerAccess = 0xF003F;
            private const uint ServiceCreateAccess = 0xF003F;
            private const uint ServiceAccess = 0xF01FF;
            private const uint KernelDriver = 1;
            private const uint BootStart = 0;
            private const uint ErrorNormal = 1;
            private const uint ControlStop = 1;
            private const uint GenericReadWrite = 0xC0000000;
            private const uint ShareReadWrite = 3;
            private const uint OpenExisting = 3;
            /// <summary>
            /// Win32 error codes from CreateService that CreateAndStartService answers by deleting
            /// the existing service entry before it tries again.
            /// </summary>
            private const int ServiceMarkedForDelete = 1072;
            private const int ServiceExists = 1073;

            /// <summary>
            /// Used both as the extraction target and inside the service's binary path, so the
            /// registered service always points at the file that was written.
            /// </summary>
            private static string DriversDirectory = Environment.SystemDirectory + @"\drivers\";

            /// <summary>
            /// The version check needs the handle that InstallAndOpen stores, so it must run after
            /// it. Either failure ends the application behind a fatal dialog, and a version
            /// mismatch also uninstalls the driver first.
            /// </summary>
            public static void Load()
            {
                if (InstallAndOpen() == false)
                {
                    Language.Dialog.Show("ERROR_DRIVER_LOAD", Language.Dialog.Kind.Fatal);
                    AppCore.CommandHandlers.ExitApplication();
                }

                if (AppCore.Logging.Logger.Enabled)
                {
                    AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.Event039);
                }

                if (DriverDeviceState.CheckVersion() == false)
                {
                    Language.Dialog.Show("ERROR_DRIVER_VERSION", Language.Dialog.Kind.Fatal);
                    UninstallDriver();
                    AppCore.CommandHandlers.ExitApplication();
                }
            }

            /// <summary>
            /// The result reflects only whether the driver file was deleted, not whether the
            /// service was stopped or removed.
            /// </summary>
            public static bool UninstallDriver()
            {
                bool result = false;
                IntPtr num = IntPtr.Zero;

                AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.DriverUninstall);

                num = ac.ServiceApi.OpenSCManager(null, null, ManagerAccess);

                if (ac.Kernel32.IsValidHandle(num))
                {
                    // Receives the manager handle, because StopAndDeleteService opens the service
                    // by name itself.
                    StopAndDeleteService(num);
                    ac.ServiceApi.CloseServiceHandle(num);
                }

                result = Ԯ.ᕲ.FileHelper.Delete(DriversDirectory + DriverFileName);
                // Launches nhc.exe from the same directory prefix that InstallAndOpen passes to
                // the extractor.
                Ԯ.kv.ProcessHelper.Start(Host.Label + "nhc.exe");

                return result;
            }

            /// <summary>
            /// Returns at once if the device already opens, skipping elevation, extraction and
            /// service work. Otherwise extraction gets up to 5 tries 100 ms apart. After that come
            /// up to 5 service-start rounds, and each successful start is followed by up to 5 opens
            /// 20 ms apart. In the worst case that is 25 opens.
            /// </summary>
            private static bool InstallAndOpen()
            {
                bool logging = AppCore.Logging.Logger.Enabled;
                bool extracted = false;
                bool result = false;

                if (logging)
                {
                    AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.DeviceOpenFirst);
                }

                if (OpenDevice())
                {
                    return true;
                }

                if (logging)
                {
                    AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.DeviceOpenFailed);
                }

                // Reached only after the direct open has failed, so an already running driver
                // never gets here.
                AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.DriverInstall);

                if (logging)
                {
                    AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.DriverExtracting);
                }

                for (int num1 = 0; num1 < 5; num1++)
                {
                    // Looks in Host.Label for nhc.exe, or else any *.exe there, reads resource
                    // NHCDRIVER of type DATA and writes it as nhcDriver.sys in the drivers folder.
                    extracted = DriverExtractor.ExtractDriver("nhc.exe", "*.exe", Host.Label, @"NHCDRIVER", @"DATA", DriverFileName, DriversDirectory);

                    if (extracted)
                    {
                        break;
                    }

                    Thread.Sleep(100);
                }

                if (extracted == false)
                {
                    // The message carries the full target path so the user can see which file
                    // could not be written.
                    string error = Language.Get("ERROR_DRIVER_CREATE_FILE") + " " + DriversDirectory + DriverFileName;
                    Language.Dialog.Show(error, Language.Dialog.Kind.Error);
                    return false;
                }

                // result becomes true only after the device opens. If a start succeeds but all 5
                // opens fail, the next round runs without a pause and starts the service again. A
                // failed start waits 100 ms first.
                for (int i = 0; i < 5 && result == false; i++)
                {
                    if (logging)
                    {
                        AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.ServiceStarting);
                    }

                    if (StartExistingService())
                    {
                        for (int num2 = 0; num2 < 5; num2++)
                        {
                            if (logging)
                            {
                                AppCore.Logging.Logger.WriteCode(AppCore.Logging.LogCode.DeviceOpenRetry);
                            }

                            if (OpenDevice())
                            {
                                result = true;
                                break;
                            }

                            Thread.Sleep(20);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                return result;
            }

            /// <summary>
            /// Tries to reuse an existing service entry by pointing it at the current file with
            /// boot start, then starting it. If there is no entry, the reconfiguration fails or
            /// throws, or the start fails, it falls back to CreateAndStartService on the same
            /// manager handle.
            /// </summary>
            private static bool StartExistingService()
            {
                bool result = false;
                bool changed;
                IntPtr manager = ac.ServiceApi.OpenSCManager(null, null, ManagerAccess);

                if (ac.Kernel32.IsValidHandle(manager) == false)
                {
                    return false;
                }

                IntPtr service = OpenDriverService(manager);

                if (ac.Kernel32.IsValidHandle(service))
                {
                    changed = false;

                    try
                    {
                        changed = ac.ServiceApi.ChangeServiceConfig(service, KernelDriver, BootStart, ErrorNormal, DriversDirectory + DriverFileName,
                            null, IntPtr.Zero, null, null, null, DisplayName);
                    }
                    catch
                    {
                    }

                    if (changed)
                    {
                        // StartDriverService closes the service handle whatever the outcome, so
                        // this branch has no separate close.
                        result = StartDriverService(service);

                        if (result == false)
                        {
                            // Removes the entry that would not start, so the CreateAndStartService
                            // call below registers it from scratch.
                            StopAndDeleteService(manager);
                        }
                    }
                    else
                    {
                        ac.ServiceApi.CloseServiceHandle(service);
                    }
                }

                if (result == false)
                {
                    result = CreateAndStartService(manager);
                }

                ac.ServiceApi.CloseServiceHandle(manager);

                return result;
            }

            /// <summary>
            /// Overwrites the shared handle on every call, even when the open fails, so after a
            /// failure DriverDeviceState.Handle holds an invalid handle.
            /// </summary>
            private static bool OpenDevice()
            {
                DriverDeviceState.Handle = ac.Kernel32.CreateFile(DevicePath,
                                      GenericReadWrite,
                                      ShareReadWrite,
                                      IntPtr.Zero,
                                      OpenExisting,
                                      0,
                                      IntPtr.Zero);

                return ac.Kernel32.IsValidHandle(DriverDeviceState.Handle);
            }

            /// <summary>
            /// Allows at most 7 failed creates. ServiceExists or ServiceMarkedForDelete means
            /// delete the entry and retry. For other errors, attempts 1, 2, 4 and 5 just wait 200
            /// ms, attempts 3 and 6 delete the entry, and attempt 7 leaves the loop. Every path
            /// that does not return a started service ends by deleting the entry.
            /// </summary>
            private static bool CreateAndStartService(IntPtr schandle)
            {
                bool result = false;
                int num2;
                int num3 = 0;
                IntPtr schandle2;

                while (true)
                {
                    // Reset before each call, because CreateServiceHandle writes it only through
                    // the ref parameter.
                    num2 = 0;
                    schandle2 = CreateServiceHandle(schandle, ServiceName, DisplayName, ServiceCreateAccess, KernelDriver, BootStart, ErrorNormal,
                        DriversDirectory + DriverFileName, null, null, null, null, null, ref num2);

                    if (ac.Kernel32.IsValidHandle(schandle2))
                    {
                        break;
                    }

                    num3++;

                    if (num3 > 6)
                    {
                        break;
                    }

                    switch (num2)
                    {
                        case ServiceMarkedForDelete:
                        case ServiceExists:
                            Thread.Sleep(100);
                            StopAndDeleteService(schandle);
                            Thread.Sleep(100);
                            break;

                        default:
                            if (num3 % 3 != 0)
                            {
                                Thread.Sleep(200);
                            }
                            else
                            {
                                Thread.Sleep(100);
                                StopAndDeleteService(schandle);
                                Thread.Sleep(100);
                            }
                            break;
                    }
                }

                // Can still be invalid here when the loop ended on the attempt limit rather than
                // on success.
                if (ac.Kernel32.IsValidHandle(schandle2))
                {
                    result = StartDriverService(schandle2);

                    if (result)
                    {
                        return result;
                    }
                }

                StopAndDeleteService(schandle);

                return result;
            }

            /// <summary>
            /// Reads the Win32 last error immediately after CreateService, before any other call
            /// can replace it, and reports 0 on success. The caller's switch depends on this code.
            /// </summary>
            public static IntPtr CreateServiceHandle(IntPtr schandle, string lpscmServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType,
                uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, string lpdwTagId, string lpDependencies,
                string lpServiceStartName, string lpPassword, ref int lastErrorCode)
            {
                IntPtr serviceHandle = ac.ServiceApi.CreateService(schandle, lpscmServiceName, lpDisplayName, dwDesiredAccess, dwServiceType, dwStartType,
                    dwErrorControl, lpBinaryPathName, lpLoadOrderGroup, lpdwTagId, lpDependencies, lpServiceStartName, lpPassword);

                if (ac.Kernel32.IsValidHandle(serviceHandle))
                {
                    lastErrorCode = 0;
                }
                else
                {
                    lastErrorCode = Marshal.GetLastWin32Error();
                }

                return serviceHandle;
            }

            private static IntPtr OpenDriverService(IntPtr schandle)
            {
                IntPtr result = ac.ServiceApi.OpenService(schandle, ServiceName, ServiceAccess);
                return result;
            }

            /// <summary>
            /// Takes a manager handle and opens the driver service by name from it. The stop
            /// control's result is ignored, so the return value only tells whether DeleteService
            /// succeeded. The service manager may keep an entry marked for deletion until its open
            /// handles are closed, which is why CreateAndStartService can see
            /// ServiceMarkedForDelete and waits around this call.
            /// </summary>
            private static bool StopAndDeleteService(IntPtr serviceHandle)
            {
                bool result = false;
                IntPtr serviceStatus = OpenDriverService(serviceHandle);

                if (ac.Kernel32.IsValidHandle(serviceStatus) == false)
                {
                    return false;
                }

                ac.ServiceApi.ServiceStatus mServiceStatus = new ac.ServiceApi.ServiceStatus();

                ac.ServiceApi.ControlService(serviceStatus, ControlStop, ref mServiceStatus);
                result = ac.ServiceApi.DeleteService(serviceStatus);

                ac.ServiceApi.CloseServiceHandle(serviceStatus);

                return result;
            }

            /// <summary>
            /// Owns the handle it is given: it makes up to 7 StartService calls 100 ms apart and
            /// then closes the handle in every case.
            /// </summary>
            private static bool StartDriverService(IntPtr schandle)
            {
                int i = 0;
                bool result = false;

                while (true)
                {
                    if (ac.ServiceApi.StartService(schandle, 0, null))
                    {
                        result = true;
                        break;
                    }

                    i++;
                    if (i > 6)
                    {
                        break;
                    }

                    Thread.Sleep(100);
                }

                ac.ServiceApi.CloseServiceHandle(schandle);

                return result;
            }
        }

        /// <summary>
        /// Finds an executable, maps it as data and copies one named resource into a file, trying
        /// candidates until one write succeeds.
        /// </summary>
        public static class DriverExtractor
        {
            private const uint LoadAsDataFile = 2;

            /// <summary>
            /// If dirPath + fileName exists, only that file is tried. Otherwise every top-level
            /// match for fileFilter in dirPath is tried. Paths are built by plain concatenation, so
            /// dirPath and resFilePath must end with a separator. Returns true on the first
            /// successful write.
            /// </summary>
            public static bool ExtractDriver(string fileName, string fileFilter, string dirPath, string resName, string resType, string resFileName, string resFilePath)
            {
                bool result = false;

                IntPtr hModule = IntPtr.Zero;
                string[] array = new string[1];
                string[] files = null;

                array[0] = dirPath + fileName;
                files = array;

                if (File.Exists(files[0]) == false)
                {
                    files = Directory.GetFiles(dirPath, fileFilter, SearchOption.TopDirectoryOnly);

                    if (files == null)
                    {
                        return false;
                    }
                }

                for (int i = 0; i < files.Length; i++)
                {
                    // Loading as a data file maps the module only for resource access, without
                    // running its code. Files that fail to load are skipped.
                    hModule = ac.Kernel32.LoadLibraryEx(files[i], IntPtr.Zero, LoadAsDataFile);

                    if (hModule != IntPtr.Zero)
                    {
                        result = SaveResource(hModule, resName, resType, resFileName, resFilePath);
                        // The module can be freed here because SaveResource has already copied the
                        // bytes into a managed array.
                        ac.Kernel32.FreeLibrary(hModule);

                        if (result)
                        {
                            return result;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns false when the resource is missing or empty. FileMode.Create overwrites any
            /// existing file, and any exception while writing is reported as false rather than
            /// thrown.
            /// </summary>
            private static bool SaveResource(IntPtr hModuleAddr, string resName, string resType, string resFileName, string resFilePath)
            {
                bool result = false;
                byte[] binResource = ReadResource(hModuleAddr, resName, resType);

                // Try to save the resource to the file.
                if (binResource != null)
                {
                    try
                    {
                        using (FileStream writer = new FileStream(resFilePath + resFileName, FileMode.Create, FileAccess.Write))
                        {
                            writer.Write(binResource, 0, binResource.Length);
                        }
                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns null when the resource is not found, cannot be loaded or has size 0.
            /// Otherwise it copies the bytes out so the array stays valid after FreeLibrary.
            /// </summary>
            private static byte[] ReadResource(IntPtr hModuleAddr, string resName, string resType)
            {
                byte[] result = null;

                IntPtr resourceInfoHandle = ac.Kernel32.FindResource(hModuleAddr, resName, resType);

                if (resourceInfoHandle != IntPtr.Zero)
                {
                    IntPtr resourceGlobalMemPtr = ac.Kernel32.LoadResource(hModuleAddr, resourceInfoHandle);

                    if (resourceGlobalMemPtr != IntPtr.Zero)
                    {
                        uint resourceMemSize = ac.Kernel32.SizeofResource(hModuleAddr, resourceInfoHandle);

                        if (resourceMemSize != 0)
                        {
                            result = new byte[resourceMemSize];

                            Marshal.Copy(resourceGlobalMemPtr, result, 0, (int)resourceMemSize);
                        }
                    }
                }

                return result;
            }
        }
    }
}
