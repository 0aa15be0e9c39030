using System.Runtime.InteropServices;

public static partial class NativeMethods
{
	public static partial class ProcessorPerformance
	{
		/// <summary>ntdll: class 8 (SystemProcessorPerformanceInformation) fills one Information a processor.</summary>
		[DllImport("ntdll.dll")]
		public static extern int NtQuerySystemInformation(int systemInformationClass, [Out] Information[] systemInformation, uint systemInformationLength, ref uint returnLength);
	}
}
