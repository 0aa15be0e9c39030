namespace DORDEREX.AppCore
{
	using System.Security.Principal;

	/// <summary>
	/// Work that needs administrator rights asks here first. The program cannot raise its own
	/// rights: without them the failure is reported and false comes back.
	/// </summary>
	public static class ElevationHelper
	{
		public enum FailureKind { PowerSchemeAccess, DriverInstall, DriverUninstall, ProcessorDll, CompileAcpi }

		public static bool Relaunch(FailureKind kind)
		{
			if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
				return true;
			Language.Messages.Show(Language.GetText("ERROR_ELEVATION") + " " + kind, Language.Messages.Level.Error);
			return false;
		}
	}
}
