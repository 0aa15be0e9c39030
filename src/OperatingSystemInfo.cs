/*
 * Detects the Windows version, service pack, display name and processor word size, and caches each
 * result in a private static field the first time its property is read, so later reads return the
 * stored value. Name reads CurrentVersion, so asking for the name also runs version detection. A
 * nested class turns a set of shutdown flags into command-line switches and starts the system
 * shutdown tool with them.
 */
using System;
using Microsoft.Win32;
using System.Management;
using StringHelper = Utilities.TextTools.StringHelper;

namespace DORDEREX
{
	public static class OperatingSystemInfo
	{
		public static Level CurrentVersion
		{
			get
			{
				// Detection runs whenever the stored value is still Undetermined. A non-NT
				// platform, or an NT major version below 5, matches no branch, so it stays
				// Undetermined and is checked again on every read.
				if (OperatingSystemInfo.detectedVersion == Level.Undetermined)
				{
					if (Environment.OSVersion.Platform != PlatformID.Win32NT)
					{
						OperatingSystemInfo.detectedVersion = Level.Undetermined;
					}
					else
						if (Environment.OSVersion.Version.Major == 5)
					{
						// Minor 0 maps to Windows2000 and minor 1 to WindowsXP; minor 2 and any
						// higher minor map to WindowsServer2003.
						switch (Environment.OSVersion.Version.Minor)
						{
							case 0:
								OperatingSystemInfo.detectedVersion = Level.Windows2000;
								break;
							case 1:
								OperatingSystemInfo.detectedVersion = Level.WindowsXP;
								break;
							case 2:
								OperatingSystemInfo.detectedVersion = Level.WindowsServer2003; // this is NOT a typo!
								break;
							default:
								OperatingSystemInfo.detectedVersion = Level.WindowsServer2003;
								break;
						}
					}
					else
							if (Environment.OSVersion.Version.Major == 6)
					{
						// Only 6.0 maps to Vista; any other 6.x, such as 6.1 or 6.2, is reported
						// as Windows7.
						switch (Environment.OSVersion.Version.Minor)
						{
							case 0:
								OperatingSystemInfo.detectedVersion = Level.WindowsVista;
								break;
							default:
								OperatingSystemInfo.detectedVersion = Level.Windows7;
								break;
						}
					}
					else
								if (Environment.OSVersion.Version.Major >= 7)
					{
						// Every major version of 7 or more falls into the same Windows7 bucket.
						OperatingSystemInfo.detectedVersion = Level.Windows7;
					}
				}

				return OperatingSystemInfo.detectedVersion;
			}
		}

		public static Rank ServicePack
		{
			get
			{
				if (Rank.Undetermined == OperatingSystemInfo.detectedServicePack)
				{
					// A null or empty service pack string means None. A string that yields no
					// digits leaves the value Undetermined, so it is parsed again on the next
					// read.
					string spLevel = Environment.OSVersion.ServicePack;
					if (string.IsNullOrEmpty(spLevel))
						OperatingSystemInfo.detectedServicePack = Rank.None;
					else
					{
						try
						{
							int sl;
							string t = ExtractDigits(spLevel);
							if (!string.IsNullOrEmpty(t))
							{
								// Only the first digit becomes the rank: "Service Pack 3" gives
								// "3" and so rank 3. Any exception from the conversion is
								// swallowed by the empty catch below, which leaves the value
								// Undetermined.
								sl = Convert.ToInt32(
									  t.Substring(0, 1));

								OperatingSystemInfo.detectedServicePack = (Rank)sl;
							}
						}
						catch
						{
						}
					}
				}

				return OperatingSystemInfo.detectedServicePack;
			}
		}

		private static string ExtractDigits(string text)
		{
			// Splitting on each single non-digit character leaves only the digit runs, and joining
			// them with a null separator concatenates them, so "SP1a2" gives "12".
			return string.Join(null,
			System.Text.RegularExpressions.Regex.Split(text, "[^\\d]"));
		}

		public static string Name
		{
			get
			{
				if (null == OperatingSystemInfo.detectedName)
				{
					switch (OperatingSystemInfo.CurrentVersion)
					{
						case Level.Windows2000:
							// The raw service pack string is appended, so with no service pack the
							// name ends in a trailing space, as in "Windows 2000 ".
							OperatingSystemInfo.detectedName = "Windows 2000 " + Environment.OSVersion.ServicePack;
							break;

						case Level.WindowsXP:
							OperatingSystemInfo.detectedName = "Windows XP " + Environment.OSVersion.ServicePack;
							break;

						case Level.WindowsServer2003:
							OperatingSystemInfo.detectedName = "Windows Server 2003 " + Environment.OSVersion.ServicePack;
							break;
                        case Level.WindowsVista:
                            OperatingSystemInfo.detectedName = "Windows Vista " + Environment.OSVersion.ServicePack;
                            break;
                        case Level.Windows7:
                            OperatingSystemInfo.detectedName = "Windows 7 or later " + Environment.OSVersion.ServicePack;
                            break;
                        default: // indicate that we failed to determined the OS name
							OperatingSystemInfo.detectedName = "unknown operating system";
							break;
					}

				}

				return OperatingSystemInfo.detectedName;
			}

		}

		public static Phase Architecture
		{
            get
            {
                if (Phase.Undetermined == OperatingSystemInfo.detectedArchitecture)
                {
                    try
                    {
                        // Any machine-level value containing "64" (for example "AMD64") gives
                        // Bit64, and any other value gives Bit32. A missing variable or an
                        // exception leaves it Undetermined for the fallback below.
                        string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE",
                                                                                 EnvironmentVariableTarget.Machine);

                        if (architecture != null)
                        {
                            if (StringHelper.Contains(architecture, "64"))
                                OperatingSystemInfo.detectedArchitecture = Phase.Bit64;
                            else OperatingSystemInfo.detectedArchitecture = Phase.Bit32;
                        }
                    }
                    catch {}

                    if (Phase.Undetermined == OperatingSystemInfo.detectedArchitecture) // fallback using wordsize
                    {
                        // IntPtr.Size is the pointer size of the running process, so a 32-bit
                        // process on 64-bit Windows sees 4 here and reports Bit32.
                        if (IntPtr.Size >= 8)
                            OperatingSystemInfo.detectedArchitecture = Phase.Bit64;

                        else OperatingSystemInfo.detectedArchitecture = Phase.Bit32;
                    }
                }

                return OperatingSystemInfo.detectedArchitecture;
            }
		}

		/// <summary>
		/// The Undetermined and null initial values serve as "not yet detected" markers for the
		/// lazy properties above.
		/// </summary>
		static Level detectedVersion = Level.Undetermined;
		static Rank detectedServicePack = Rank.Undetermined;
		static string detectedName = null;
		static Phase detectedArchitecture = Phase.Undetermined;

		public class ShutdownCommand
		{
			public static void ExecuteWithComment(ShutdownOptions options, string comment)
			{
				string arguments = GetArguments(options);
				// Double quotes become single quotes so the text cannot close the quoted -c
				// argument early. Trailing backslashes are trimmed because one placed just before
				// the closing quote would escape it: say "hi"\ becomes say 'hi'.
				string safeComment = (comment ?? string.Empty).Replace("\"", "'").TrimEnd('\\');
				arguments = arguments + " -c \"" + safeComment + "\"";
				Execute(arguments);
			}

			public static void Execute(string arguments)
			{
				// The tool is located by name through the normal executable search, and the whole
				// switch string is passed as a single argument line.
				System.Diagnostics.Process.Start("ShutDown", arguments);
			}

			private static string GetArguments(ShutdownOptions options)
			{
				string result = "";
				// Each set flag appends its switch and a space in this fixed order, so
				// Restart|Force gives "-r -f " and no flags gives an empty string.
				if ((options & ShutdownOptions.ShowGui) != 0) result += "-i ";
				if ((options & ShutdownOptions.Restart) != 0) result += "-r ";
				if ((options & ShutdownOptions.PowerOff) != 0) result += "-s ";
				if ((options & ShutdownOptions.AbortShutdown) != 0) result += "-a ";
				if ((options & ShutdownOptions.Force) != 0) result += "-f ";
				if ((options & ShutdownOptions.Logoff) != 0) result += "-l ";

				return result;
			}

			/// <summary>
			/// Each member is a distinct single bit, so members can be OR-combined and tested
			/// independently by GetArguments.
			/// </summary>
			public enum ShutdownOptions : uint
			{
				/// <summary>
				/// Shuts down the computer and restarts.
				/// </summary>
				Restart = 0x1,
				/// <summary>
				/// Shuts down the computer to a point where it is safe to turn off the power.
				/// </summary>
				PowerOff = 0x2,
				/// <summary>
				/// Aborts a system shutdown. This can only be used during a time-out period.
				/// </summary>
				AbortShutdown = 0x4,
				/// <summary>
				/// Forces running applications to close without warning.
				/// </summary>
				Force = 0x8,
				/// <summary>
				/// Displays the shutdown dialog.
				/// </summary>
				ShowGui = 0x10,
				/// <summary>
				/// Logs the user out. This value cannot be used with any other.
				/// </summary>
				Logoff = 0x20
			}
		}
	}
}
