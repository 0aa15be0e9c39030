/*
 * Resolves the configured CPU class in the XML config by following its chain of base-class
 * references, then reads performance, MSR and custom-function settings from the final node. If any
 * of these settings is present, all three are passed to the code generator, which loads the
 * control library from the given path. On success, the generator's flags set the option switches;
 * on failure, the switches are cleared and an error notice shows the expected DLL path. The return
 * value reflects only whether settings were read, not whether the library loaded.
 */
using System.Xml;

namespace DORDEREX
{
    public static partial class 
        Hardware
    {
        public partial class 
            Cpu
        {
            public static partial class 
                CpuControlLoader
            {
                /// <summary>
                /// Finds the 'class' XML node, following its 'base' references,
                /// reads its settings and loads the cpu performance control lib.
                /// </summary>
                /// <param name="CLASS_NET_FRAME">The XML config reader.</param>
                /// <param name="NHC_CPU_PERFORMANCE_CONTROL_LIB_PATH">The nhc cpu performance control lib path.</param>
                /// <param name="LIB_NAME">The lib name.</param>
                /// <param name="CLASS_LIB_LOGGER">The additional XML node passed to the readers.</param>
                /// <returns><c>true</c> if the performance or MSR settings were read, <c>false</c> otherwise.</returns>
                private static bool LoadPerformanceDll(
                    Common.XmlTools.XmlConfigReader CLASS_NET_FRAME,
                    string NHC_CPU_PERFORMANCE_CONTROL_LIB_PATH,
                    string LIB_NAME,
                    XmlNode CLASS_LIB_LOGGER
                    )
                {


                    // The lookup starts from the class name currently stored in the shared
                    // ConfigRoot.CpuClass.Name.
                    XmlNode NHC_XML_CPU_PERFORMANCE_CONTROL_LIB
                        = CLASS_NET_FRAME.SelectNode("class", ConfigRoot.CpuClass.Name);

                    //------------------------------

                    while (NHC_XML_CPU_PERFORMANCE_CONTROL_LIB != null)
                    {
                        string NHC_LIB_BASE_CLASS_NAME
                            = CLASS_NET_FRAME.GetAttribute(NHC_XML_CPU_PERFORMANCE_CONTROL_LIB, null, "base", "class");

                        // A node with no base attribute ends the walk, and that node is the one
                        // whose settings are read.
                        if (NHC_LIB_BASE_CLASS_NAME == null)
                        {
                            break;
                        }

                        // The shared class name is overwritten at each step, so for class A with
                        // base B, where B has no base, the walk ends with the name set to B and
                        // B's node used.
                        ConfigRoot.CpuClass.Name =
                            NHC_LIB_BASE_CLASS_NAME;

                        NHC_XML_CPU_PERFORMANCE_CONTROL_LIB
                            = CLASS_NET_FRAME.SelectNode("class", ConfigRoot.CpuClass.Name);
                    }

                    // This is reached when the starting class or any base in the chain is missing;
                    // CpuClass.Name then still holds the last name tried.
                    if (NHC_XML_CPU_PERFORMANCE_CONTROL_LIB == null)
                    {
                        return false;
                    }

                    //------------------------------

                    BoundsSettings CLASS_BASE
                    = new BoundsSettings();

                    CpuControlState CLASS_SUPPORTED
                       = new CpuControlState();

                    CustomFunctions CLASS_FRAME
                        = new CustomFunctions();

                    //------------------------------

                    ConfigRoot.Performance.Loaded =
                        TryReadPerformanceControl(CLASS_NET_FRAME, NHC_XML_CPU_PERFORMANCE_CONTROL_LIB, ref CLASS_BASE);

                    ConfigRoot.Msr.MsrValues.Loaded =
                        ReadTemperature(CLASS_NET_FRAME, NHC_XML_CPU_PERFORMANCE_CONTROL_LIB, CLASS_LIB_LOGGER, ref CLASS_SUPPORTED);

                    // The return value is not kept; only the filled struct's HasFunctions flag
                    // affects whether the library is loaded.
                    ReadCustomFunctions(CLASS_NET_FRAME, NHC_XML_CPU_PERFORMANCE_CONTROL_LIB, CLASS_LIB_LOGGER, ref CLASS_FRAME);

                    // The library is loaded only when at least one of the three readers found
                    // something to pass on.
                    if (CLASS_BASE.IsSupported == true ||
                        CLASS_SUPPORTED.IsAvailable == true ||
                        CLASS_FRAME.HasFunctions == true)
                    {
                        if (CodeGenerator.Load(CLASS_BASE, CLASS_SUPPORTED, CLASS_FRAME, NHC_CPU_PERFORMANCE_CONTROL_LIB_PATH, LIB_NAME) == true)
                        {
                            ConfigRoot.Performance.Options.Due.Enabled = CodeGenerator.IsDueEnabled;
                            ConfigRoot.Performance.Options.Duf.Enabled = CodeGenerator.IsDufEnabled;
                            ConfigRoot.Msr.MsrValues.DukEnabled = CodeGenerator.IsDukEnabled;
                        }
                        else
                        {
                            // The switches are cleared so that a failed load does not leave them
                            // enabled.
                            ConfigRoot.Performance.Options.Due.Enabled = false;
                            ConfigRoot.Performance.Options.Duf.Enabled = false;
                            ConfigRoot.Msr.MsrValues.DukEnabled = false;

                            // This path is built only for the error notice, from the folder, a
                            // backslash, the name and the .dll extension.
                            string DLL_LIBRARY_PATH = NHC_CPU_PERFORMANCE_CONTROL_LIB_PATH + "\\" + LIB_NAME + ".dll";

                            string ERROR_CPU_PERFORMANCE_CONTROL_LIB
                            = Language.GetString("ERROR_CPU_PERFORMANCE_CONTROL_LOAD_DLL");

                            Language.Notice.Show(ERROR_CPU_PERFORMANCE_CONTROL_LIB + "\r\n" + DLL_LIBRARY_PATH, Language.Notice.NoticeKind.Error);
                        }
                    }

                    // Custom functions and the library load result do not affect the returned
                    // value.
                    return ConfigRoot.Performance.Loaded == true ||
                           ConfigRoot.Msr.MsrValues.Loaded == true;
                }
            }
        }
    }
}
