using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DORDEREX
{
    public static partial class Interop
    {
        /// <summary>
        /// The ACPI requests to the driver device. Each request is one DeviceIoControl with
        /// ControlCodes.Request: the function code first, then 32-bit fields (a 64-bit value is
        /// two fields, low half first) and any trailing bytes. The reply starts with a status
        /// field, 0 for success.
        /// </summary>
        public static partial class AcpiNative
        {
            private static class Function
            {
                public const uint Detect = 0xAC000001u;
                public const uint Lookup = 0xAC000002u;
                public const uint BufferByte = 0xAC000003u;
                public const uint Integer = 0xAC000004u;
                public const uint Field = 0xAC000005u;
                public const uint TypedData = 0xAC000006u;
                public const uint ReadMethod = 0xAC000007u;
                public const uint WriteMethod = 0xAC000008u;
                public const uint ObjectInfo = 0xAC000009u;
                public const uint Children = 0xAC00000Au;
                public const uint Execute = 0xAC00000Bu;
                public const uint LoadMethod = 0xAC00000Cu;
                public const uint RootTables = 0xAC00000Du;
                public const uint TableData = 0xAC00000Eu;
                public const uint PackageElement = 0xAC00000Fu;
            }

            private const int ReplySize = 4096 + 64;

            /// <summary>
            /// A namespace object: its handle and its 4-character name, little-endian.
            /// </summary>
            public struct AmlBlock
            {
                public ulong Key;
                public uint Value;
            }

            /// <summary>
            /// What the driver tells about a namespace object: its type, its parent reference and
            /// its first-child reference (0 when it has no children).
            /// </summary>
            public struct AcpiHandle
            {
                public uint Type;
                public uint Reserved1;
                public uint Reserved2;
            }

            /// <summary>
            /// The firmware tables: the two root tables and the addresses they list, with the
            /// blobs and signatures CollectTables reads for them.
            /// </summary>
            public class FirmwareTable
            {
                public List<ulong> Addresses = new List<ulong>();
                public List<byte[]> Blobs = new List<byte[]>();
                public List<string> Labels = new List<string>();
                public byte[] Payload;
                public string Signature;
                public ulong SecondaryAddress;
                public byte[] Content;
                public string SignatureName;
                public ulong PrimaryAddress;
            }

            /// <summary>
            /// Sends one request. Returns the reply status, or -1 when the request itself failed;
            /// the reply bytes come back in reply.
            /// </summary>
            private static int Send(uint function, int[] fields, byte[] tail, ref byte[] reply)
            {
                int inputLength = 4 + fields.Length * 4 + (tail != null ? tail.Length : 0);
                IntPtr input = Marshal.AllocHGlobal(inputLength);
                IntPtr output = Marshal.AllocHGlobal(ReplySize);
                try
                {
                    Marshal.WriteInt32(input, 0, (int)function);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        Marshal.WriteInt32(input, 4 + i * 4, fields[i]);
                    }
                    if (tail != null && tail.Length > 0)
                    {
                        Marshal.Copy(tail, 0, input + 4 + fields.Length * 4, tail.Length);
                    }
                    uint returned = 0;
                    bool ok = NativeMethods.Kernel32.DeviceIoControl(DeviceHandle.Handle, DeviceHandle.ControlCodes.Request, input, (uint)inputLength, output, ReplySize, ref returned, IntPtr.Zero);
                    if (!ok || returned < 4)
                    {
                        return -1;
                    }
                    reply = new byte[returned];
                    Marshal.Copy(output, reply, 0, (int)returned);
                    return BitConverter.ToInt32(reply, 0);
                }
                finally
                {
                    Marshal.FreeHGlobal(input);
                    Marshal.FreeHGlobal(output);
                }
            }

            private static int Low(ulong value) { return (int)(uint)value; }
            private static int High(ulong value) { return (int)(uint)(value >> 32); }
            private static int Field(byte[] reply, int index) { return BitConverter.ToInt32(reply, index * 4); }

            private static int[] WithPath(int[] fields, uint[] path)
            {
                int[] all = new int[fields.Length + 1 + path.Length];
                fields.CopyTo(all, 0);
                all[fields.Length] = path.Length;
                for (int i = 0; i < path.Length; i++)
                {
                    all[fields.Length + 1 + i] = (int)path[i];
                }
                return all;
            }

            public static bool Detect()
            {
                byte[] reply = null;
                return Send(Function.Detect, new int[0], null, ref reply) == 0;
            }

            /// <summary>
            /// Looks up a namespace path given as 4-character name segments. found tells whether
            /// the object exists, id is its handle, type its object type, and hasChildren whether
            /// objects are declared below it.
            /// </summary>
            public static bool SendBufferedArray(uint[] path, ref bool hasChildren, ref uint type, ref bool found, ref uint id)
            {
                byte[] reply = null;
                if (path == null || Send(Function.Lookup, WithPath(new int[0], path), null, ref reply) != 0)
                {
                    return false;
                }
                found = Field(reply, 1) != 0;
                hasChildren = Field(reply, 2) != 0;
                type = (uint)Field(reply, 3);
                id = (uint)Field(reply, 4);
                return true;
            }

            /// <summary>
            /// Reads (write false) or writes one byte of a Buffer object.
            /// </summary>
            public static bool SetByteValue(uint id, int index, ref byte value, bool write, byte newValue)
            {
                byte[] reply = null;
                if (Send(Function.BufferByte, new int[] { (int)id, index, write ? 1 : 0, newValue }, null, ref reply) != 0)
                {
                    return false;
                }
                value = (byte)Field(reply, 1);
                return true;
            }

            /// <summary>
            /// Reads (write false) or writes an Integer object.
            /// </summary>
            public static bool SetIntField(uint id, ref int value, bool write, int newValue)
            {
                byte[] reply = null;
                if (Send(Function.Integer, new int[] { (int)id, write ? 1 : 0, newValue }, null, ref reply) != 0)
                {
                    return false;
                }
                value = Field(reply, 1);
                return true;
            }

            /// <summary>
            /// Field access by path. Mode 0 writes the whole field, mode 1 reads and mode 2 writes
            /// dataSize bits at a bit offset (first: field flags, second: offset, third: size).
            /// Returns the driver status, 0 for success.
            /// </summary>
            public static int QueryArrayData(uint[] path, int mode, int first, int second, int third, ref int value)
            {
                byte[] reply = null;
                int status = Send(Function.Field, WithPath(new int[] { mode, first, second, third, value }, path), null, ref reply);
                if (status == 0)
                {
                    value = Field(reply, 1);
                }
                return status;
            }

            /// <summary>
            /// Reads a Name (kind 0), a Buffer byte (kind 1, index size) or a Package element
            /// (kind 2, indices in path) declared inside a virtual method.
            /// </summary>
            public static int QueryTypedData(uint handle, uint name, ref int value, int kind, int size, uint[] path)
            {
                byte[] reply = null;
                int status = Send(Function.TypedData, WithPath(new int[] { (int)handle, (int)name, 0, value, kind, size }, path ?? new uint[0]), null, ref reply);
                if (status == 0)
                {
                    value = Field(reply, 1);
                }
                return status;
            }

            /// <summary>
            /// The write form of QueryTypedData.
            /// </summary>
            public static int CallTypedDataQuery(uint handle, uint name, int value, int kind, int size, uint[] path)
            {
                byte[] reply = null;
                return Send(Function.TypedData, WithPath(new int[] { (int)handle, (int)name, 1, value, kind, size }, path ?? new uint[0]), null, ref reply);
            }

            /// <summary>
            /// Reads the AML of a virtual method.
            /// </summary>
            public static byte[] ReadBlock(uint handle, ref int status)
            {
                byte[] reply = null;
                status = Send(Function.ReadMethod, new int[] { (int)handle }, null, ref reply);
                if (status != 0)
                {
                    return null;
                }
                byte[] data = new byte[Field(reply, 1)];
                Array.Copy(reply, 8, data, 0, data.Length);
                return data;
            }

            /// <summary>
            /// Writes length bytes of data into the AML of a virtual method at offset.
            /// </summary>
            public static int SendBuffer(uint handle, int offset, int length, byte[] data)
            {
                byte[] reply = null;
                if (data == null || length < 0 || length > data.Length)
                {
                    return 5;
                }
                byte[] tail = new byte[length];
                Array.Copy(data, tail, length);
                return Send(Function.WriteMethod, new int[] { (int)handle, offset, length }, tail, ref reply);
            }

            /// <summary>
            /// Reads (write false) or writes the integer element of a Package object at the
            /// given indices, one per nesting level.
            /// </summary>
            public static bool AccessPackage(uint id, uint[] indices, bool write, ref int value)
            {
                byte[] reply = null;
                if (Send(Function.PackageElement, WithPath(new int[] { (int)id, write ? 1 : 0, value }, indices), null, ref reply) != 0)
                {
                    return false;
                }
                value = Field(reply, 1);
                return true;
            }

            public static bool QueryInfo(ulong handle, ref AcpiHandle info)
            {
                byte[] reply = null;
                if (Send(Function.ObjectInfo, new int[] { Low(handle), High(handle) }, null, ref reply) != 0)
                {
                    return false;
                }
                info.Type = (uint)Field(reply, 1);
                info.Reserved1 = (uint)Field(reply, 2);
                info.Reserved2 = (uint)Field(reply, 3);
                return true;
            }

            /// <summary>
            /// The objects from a first-child reference on. typeMask 0x40000 takes scopes
            /// (devices, processors, thermal zones), 0x80000 the other objects.
            /// </summary>
            public static AmlBlock[] QueryEntries(uint childRef, uint typeMask)
            {
                byte[] reply = null;
                if (Send(Function.Children, new int[] { (int)childRef, (int)typeMask }, null, ref reply) != 0)
                {
                    return null;
                }
                AmlBlock[] blocks = new AmlBlock[Field(reply, 1)];
                for (int i = 0; i < blocks.Length; i++)
                {
                    blocks[i].Key = BitConverter.ToUInt64(reply, 8 + i * 16);
                    blocks[i].Value = BitConverter.ToUInt32(reply, 16 + i * 16);
                }
                return blocks;
            }

            private static int Execute(ulong method, ulong scope, int[] arguments, ref byte[] reply)
            {
                int[] fields = new int[5 + arguments.Length];
                fields[0] = Low(method);
                fields[1] = High(method);
                fields[2] = Low(scope);
                fields[3] = High(scope);
                fields[4] = arguments.Length;
                arguments.CopyTo(fields, 5);
                return Send(Function.Execute, fields, null, ref reply);
            }

            public static bool TryExecute(ulong method, ulong scope)
            {
                byte[] reply = null;
                return Execute(method, scope, new int[0], ref reply) == 0;
            }

            /// <summary>
            /// Evaluates a method with no arguments; true when it returned an integer.
            /// </summary>
            public static bool TryExecuteWithCode(ulong method, ulong scope, ref int value)
            {
                byte[] reply = null;
                if (Execute(method, scope, new int[0], ref reply) != 0 || Field(reply, 1) != 1)
                {
                    return false;
                }
                value = Field(reply, 2);
                return true;
            }

            public static bool SendControl(ulong method, ulong scope, int value)
            {
                byte[] reply = null;
                return Execute(method, scope, new int[] { value }, ref reply) == 0;
            }

            public static bool SendControlWithOutput(ulong method, ulong scope, int value, ref int result)
            {
                byte[] reply = null;
                if (Execute(method, scope, new int[] { value }, ref reply) != 0 || Field(reply, 1) != 1)
                {
                    return false;
                }
                result = Field(reply, 2);
                return true;
            }

            /// <summary>
            /// Evaluates a method with inputLength integer arguments. An integer result fills
            /// output[0]; a package result fills output with its integer elements, up to
            /// outputLength.
            /// </summary>
            public static bool SendBufferControl(ulong method, ulong scope, int[] input, int inputLength, ref int[] output, int outputLength)
            {
                byte[] reply = null;
                int[] arguments = new int[inputLength];
                Array.Copy(input, arguments, inputLength);
                if (Execute(method, scope, arguments, ref reply) != 0 || Field(reply, 1) == 0)
                {
                    return false;
                }
                int count = Field(reply, 3);
                for (int i = 0; i < count && i < outputLength; i++)
                {
                    output[i] = Field(reply, 4 + i);
                }
                return true;
            }

            /// <summary>
            /// Loads virtual method index of count (index 0 starts a new set). Returns the driver
            /// status: 0, or 3 for too many methods, 4 for a method too large. scope, method and
            /// data receive the handles to evaluate and to access it; the three state values carry
            /// the driver's table state from one call to the next.
            /// </summary>
            public static int PackChunks(uint name, int index, int count, byte[] aml, ref uint scope, ref uint method, ref uint data, ref uint state1, ref uint state2, ref uint state3)
            {
                byte[] reply = null;
                int status = Send(Function.LoadMethod, new int[] { (int)name, index, count, (int)state1, (int)state2, (int)state3, aml.Length }, aml, ref reply);
                if (status != 0)
                {
                    return status;
                }
                scope = (uint)Field(reply, 1);
                method = (uint)Field(reply, 2);
                data = (uint)Field(reply, 3);
                state1 = (uint)Field(reply, 4);
                state2 = (uint)Field(reply, 5);
                state3 = (uint)Field(reply, 6);
                return 0;
            }

            /// <summary>
            /// Reads the root tables: Payload is the RSDT, Content the XSDT, and Addresses the
            /// tables the XSDT lists.
            /// </summary>
            public static FirmwareTable ReadFirmwareTables()
            {
                byte[] reply = null;
                if (Send(Function.RootTables, new int[0], null, ref reply) != 0)
                {
                    return null;
                }
                FirmwareTable table = new FirmwareTable();
                table.SecondaryAddress = BitConverter.ToUInt64(reply, 4);
                table.PrimaryAddress = BitConverter.ToUInt64(reply, 12);
                table.Payload = ReadWhole(table.SecondaryAddress);
                table.Content = ReadWhole(table.PrimaryAddress);
                if (table.Payload == null || table.Content == null)
                {
                    return null;
                }
                table.Signature = System.Text.Encoding.ASCII.GetString(table.Payload, 0, 4);
                table.SignatureName = System.Text.Encoding.ASCII.GetString(table.Content, 0, 4);
                int count = Field(reply, 5);
                for (int i = 0; i < count; i++)
                {
                    table.Addresses.Add(BitConverter.ToUInt64(reply, 24 + i * 8));
                }
                return table;
            }

            private static byte[] ReadWhole(ulong address)
            {
                int offset = 0;
                int length = 0;
                List<byte> bytes = new List<byte>();
                do
                {
                    byte[] chunk = null;
                    if (!ReadTableData(address, false, ref offset, ref length, ref chunk))
                    {
                        return null;
                    }
                    bytes.AddRange(chunk);
                }
                while (offset > length);
                return bytes.ToArray();
            }

            /// <summary>
            /// Reads the next chunk of the table at address. On return offset is the table's full
            /// length and length the count of bytes delivered so far, so more follows while
            /// offset &gt; length.
            /// </summary>
            public static bool ReadTableData(ulong address, bool definitionBlock, ref int offset, ref int length, ref byte[] chunk)
            {
                byte[] reply = null;
                if (Send(Function.TableData, new int[] { Low(address), High(address), definitionBlock ? 1 : 0, length }, null, ref reply) != 0)
                {
                    return false;
                }
                offset = Field(reply, 1);
                length = Field(reply, 2);
                chunk = new byte[Field(reply, 3)];
                Array.Copy(reply, 16, chunk, 0, chunk.Length);
                return true;
            }
        }
    }
}
