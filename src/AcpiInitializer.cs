/*
 * Wraps three invoke calls with logging and failure tracking. Each method runs its call and treats
 * the outcome as a success when the result is 1 or the data is non-null. It writes an AcpiState
 * entry when logging is on, covering every call or only failures. It sets AcpiDevices.IsPending
 * when the call fails. The delegates declare callback signatures by name and parameter list.
 */
using HookId = NHC_DEFINITION.Shared.Acpi.Trace.HookId;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class Acpi
        {
            public static partial class AcpiInitializer
            {
                public partial class Checks
                {
                    /// <summary>
                    /// Any result other than exactly 1, including 0 and negative values, counts as
                    /// failure, but the raw result is still passed to the log entry.
                    /// </summary>
                    public static bool ExecuteWrite(string method, string name, int value, int type, int index, string path)
                    {
                        bool success;
                        string names;
                        string details;
                        int result = AcpiInitializer.TurboMode.Invoke(method, name, value, type, index, path);

                        success = result == 1;

                        // With ShowOnlyErrors set, successful calls are skipped and only failures
                        // are logged; with it clear, every call is logged.
                        if (AcpiState.LogEnabled && (!AcpiState.ShowOnlyErrors || !success))
                        {
                            // Each string is packed as its length in at least four uppercase hex
                            // digits followed by its text, so method "ABC" and name "XY" give
                            // "0003ABC0002XY". A null or empty string becomes "0000", which keeps
                            // the two parts separable.
                            if (method != null && method.Length > 0)
                                names = string.Concat(string.Format("{0:X4}", method.Length), method);
                            else
                                names = "0000";

                            if (name != null && name.Length > 0)
                                names = string.Concat(names, string.Format("{0:X4}", name.Length), name);
                            else
                                names += "0000";

                            // The index uses the same formatting, so index 26 and path "\_SB" give
                            // "001A\_SB". X4 sets only a minimum width, so larger or negative
                            // values print more digits.
                            details = string.Concat(string.Format("{0:X4}", index), path);
                            AcpiState.AppendEntry(HookId.ExecuteMethodWrite, success, names, details, value, type, result);
                        }

                        // The pending flag is set on each failure and is never cleared by these
                        // methods.
                        if (!success)
                            AcpiDevices.IsPending = true;

                        return success;
                    }

                    public static byte[] ReadData2(string method)
                    {
                        // A null array is the only failure signal; an empty array counts as a
                        // success.
                        byte[] data = AcpiInitializer.ColorTemperature.Invoke(method);

                        if (AcpiState.LogEnabled && (!AcpiState.ShowOnlyErrors || data == null))
                        {
                            // Successful reads log the bytes through FormatBytes with zeroed
                            // numeric fields, while failures log no data.
                            if (data != null)
                                AcpiState.AppendEntry(HookId.GetMethodData, true, method, AcpiState.FormatBytes(data), 0, 0, 0);
                            else
                                AcpiState.AppendEntry(HookId.GetMethodData, false, method, null, 0, 0, 0);
                        }

                        if (data == null)
                            AcpiDevices.IsPending = true;

                        return data;
                    }

                    public static bool WriteBuffer(string method, int index, int dataLength, byte[] data)
                    {
                        bool success;
                        string text;
                        int i;
                        int result = AcpiInitializer.SensorHub.Invoke(method, index, dataLength, data);

                        success = result == 1;

                        if (AcpiState.LogEnabled && (!AcpiState.ShowOnlyErrors || !success))
                        {
                            // A null or empty array is logged as "null".
                            if (data == null || data.Length < 1)
                                text = "null";
                            else
                            {
                                // The first byte is printed even when dataLength is 0 or less.
                                // Later bytes stop at the smaller of dataLength and data.Length,
                                // so data {0A, 1F, 20} with dataLength 2 logs "{ 0A, 1F }".
                                text = string.Concat("{ ", string.Format("{0:X2}", data[0]));
                                for (i = 1; i < dataLength && i < data.Length; i++)
                                    text = string.Concat(text, ", ", string.Format("{0:X2}", data[i]));
                                text += " }";
                            }
                            // index and dataLength fill the two integer slots that ExecuteWrite
                            // fills with value and type.
                            AcpiState.AppendEntry(HookId.SetMethodData, success, method, text, index, dataLength, result);
                        }

                        if (!success)
                            AcpiDevices.IsPending = true;

                        return success;
                    }

                    public static readonly string[] SymbolNames = new string[] { "f", "h", "t", "x", "v", "k", "c", "o", "q", "y", "g", "i", "s", "p", "e", "m", "d", "a", "j" };
                }

                /// <summary>
                /// ExecuteMethodWriteCallback, GetMethodDataCallback and SetMethodDataCallback have
                /// the same parameter lists as the calls made in ExecuteWrite, ReadData2 and
                /// WriteBuffer. The bool-returning callbacks report success directly and return
                /// read values through ref parameters.
                /// </summary>
                public delegate bool ReadIntCallback(string method, ref int value);
                public delegate bool WriteIntCallback(string method, int value);
                public delegate bool ReadIntWithReturnCallback(string method, int value, ref int returnValue);
                public delegate bool ArrayTransferCallback(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount);
                public delegate bool ReadNamedPathCallback(string name, string path, ref int value);
                public delegate bool WriteNamedPathCallback(string name, string path, int value);
                public delegate bool ReadBufferByteCallback(string buffer_name, int bufferIndex, ref byte readValue);
                public delegate bool WriteBufferByteCallback(string buffer_name, int bufferIndex, byte writeValue);
                public delegate bool ReadNamedCallback(string name, ref int readValue);
                public delegate bool WriteNamedCallback(string name, int writeValue);
                public delegate bool ReadFieldCallback(string field_name, ref int readValue);
                public delegate bool WriteFieldCallback(string field_name, int writeValue);
                public delegate bool ReadFieldWithFlagsCallback(string field_name, ref int readValue, int FieldFlags, int Offset, int DataSize);
                public delegate bool WriteFieldWithFlagsCallback(string field_name, int writeValue, int FieldFlags, int Offset, int DataSize);
                /// <summary>
                /// Takes the same arguments as ExecuteMethodWriteCallback, except that value is
                /// passed by ref so it can carry a read result back.
                /// </summary>
                public delegate int ExecuteMethodReadCallback(string method, string name, ref int value, int type, int index, string path);
                public delegate int ExecuteMethodWriteCallback(string method, string name, int value, int type, int index, string path);
                public delegate byte[] GetMethodDataCallback(string method);
                public delegate int SetMethodDataCallback(string method, int index, int dataLength, byte[] data);
                public delegate bool MethodCallback(string method);
            }
        }
    }
}
