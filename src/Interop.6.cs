using System.Collections.Generic;

namespace DORDEREX
{
    //=======================================================================================================

    public static partial class Interop
    {
        //---------------------------------------------------------------------------------------------------

        public partial class Caches
        {
            public class ByteCache
            {
                public static bool TryReadByte(string name, int index, ref byte value)
                {
                    uint id = 0u;

                    if (!TryResolveByteId(name, ref id))
                        return false;

                    // In read mode (false) the native call fills value through the ref argument,
                    // and the trailing 0 is not the source of the data.
                    return Interop.AcpiNative.SetByteValue(id, index, ref value, false, 0);
                }

                public static bool TryWriteByte(string name, int index, byte value)
                {
                    byte b;
                    uint id = 0u;

                    // b is only a placeholder for the ref argument. In write mode the value to
                    // store travels in the last parameter.
                    if (TryResolveByteId(name, ref id))
                        b = 0;
                    else return false;

                    return Interop.AcpiNative.SetByteValue(id, index, ref b, true, value);
                }

                private static bool TryResolveByteId(string name, ref uint id)
                {
                    if (name == null || name.Length == 0)
                        return false;

                    // This is a linear search with ordinal string equality, so names that differ
                    // only in case get separate entries. Lookup cost grows with the number of
                    // distinct names seen.
                    int index = keyList.IndexOf(name);
                    if (index != -1)
                    {
                        id = valueList[index];
                        // A cached id of 0 records an earlier failed lookup, so a name that failed
                        // once is never sent to the native layer again during this run.
                        return id != 0u;
                    }

                    // The name is added before the lookup. Each path below must then append
                    // exactly one value so keyList and valueList stay aligned by index.
                    keyList.Add(name);
                    uint[] encodedName = Interop.Caches.ArrayHelpers.EncodeName(name);

                    bool higher = false;
                    bool found = false;
                    uint extra = 0u;
                    bool sent = Interop.AcpiNative.SendBufferedArray(encodedName, ref higher, ref extra, ref found, ref id);

                    if (sent && found)
                    {
                        valueList.Add(id);
                        return true;
                    }

                    // Storing 0 keeps the two lists the same length and marks the name as
                    // unresolved. This relies on the native layer never handing out 0 as a real
                    // id.
                    valueList.Add(0u);
                    return false;
                }

                private static List<string> keyList = new List<string>();
                private static List<uint> valueList = new List<uint>();
            }

            public class IntCache
            {
                public static bool TryReadInt(string name, ref int value)
                {
                    uint id = 0u;

                    if (!TryResolveIntId(name, ref id))
                        return false;
                    else
                        return Interop.AcpiNative.SetIntField(id, ref value, false, 0);
                }

                public static bool TryWriteInt(string name, int value)
                {
                    uint id = 0u;

                    if (!TryResolveIntId(name, ref id))
                        return false;

                    // unused exists only to satisfy the ref parameter. The value being written is
                    // passed last.
                    int unused = 0;
                    return Interop.AcpiNative.SetIntField(id, ref unused, true, value);
                }

                private static bool TryResolveIntId(string name, ref uint id)
                {
                    if (name == null || name.Length == 0)
                        return false;

                    int index = intKeys.IndexOf(name);
                    if (index != -1)
                    {
                        id = intValues[index];
                        // As in ByteCache, an id of 0 is the cached marker for a failed lookup.
                        return id != 0u;
                    }

                    // The key is appended first, and every exit below appends exactly one entry to
                    // intValues, keeping both lists index-aligned.
                    intKeys.Add(name);
                    uint[] encodedName = Interop.Caches.ArrayHelpers.EncodeName(name);

                    bool higher = false;
                    bool found = false;
                    uint extra = 0u;
                    bool sent = Interop.AcpiNative.SendBufferedArray(encodedName, ref higher, ref extra, ref found, ref id);

                    if (sent && found)
                    {
                        intValues.Add(id);
                        return true;
                    }

                    intValues.Add(0u);
                    return false;
                }

                private static List<string> intKeys = new List<string>();
                private static List<uint> intValues = new List<uint>();
            }

            public class PathResolver
            {
                public static bool TryReadCount(string path, ref int count)
                {
                    return Interop.Caches.ArrayHelpers.TryParseIndex(path, ref count);
                }

                public static bool TryWriteCount(string path, int count)
                {
                    uint[] table = null;

                    if (!TryResolveTable(path, ref table))
                        return false;

                    // Mode 0 is used with zero indices. Only a native result of 0 counts as
                    // success, and any other code becomes false.
                    int result = Interop.AcpiNative.QueryArrayData(table, 0, 0, 0, 0, ref count);
                    if (result == 0)
                        return true;
                    return false;
                }

                public static bool TryEnumerate(string path, ref int value, int first, int second, int third)
                {
                    uint[] table = null;

                    if (!TryResolveTable(path, ref table))
                        return false;

                    // Mode 1 with the three indices. Only a native result of 0 is success.
                    int result = Interop.AcpiNative.QueryArrayData(table, 1, first, second, third, ref value);
                    if (result == 0)
                        return true;
                    return false;
                }

                public static bool TryMatch(string path, int value, int first, int second, int third)
                {
                    uint[] table = null;

                    if (!TryResolveTable(path, ref table))
                        return false;

                    // Mode 2. value is passed by ref even though the method does not give it back
                    // to its caller.
                    int result = Interop.AcpiNative.QueryArrayData(table, 2, first, second, third, ref value);
                    if (result == 0)
                        return true;
                    return false;
                }

                private static bool TryResolveTable(string path, ref uint[] table)
                {
                    if (path == null || path.Length == 0)
                        return false;

                    int index = tableKeys.IndexOf(path);
                    if (index != -1)
                    {
                        table = tableItems[index];
                        // A null entry is the cached marker for a path whose lookup failed
                        // earlier.
                        return table != null;
                    }

                    tableKeys.Add(path);
                    // For this cache the encoded name itself is stored and later passed to
                    // QueryArrayData. The id returned by the lookup is discarded.
                    table = Interop.Caches.ArrayHelpers.EncodeName(path);

                    bool higher = false;
                    bool found = false;
                    uint extra = 0u;
                    uint id = 0u;
                    bool sent = Interop.AcpiNative.SendBufferedArray(table, ref higher, ref extra, ref found, ref id);

                    if (sent && found)
                    {
                        tableItems.Add(table);
                        return true;
                    }

                    // Null keeps tableKeys and tableItems aligned and makes later calls for this
                    // path return false without querying again.
                    tableItems.Add(null);
                    return false;
                }

                private static List<string> tableKeys = new List<string>();
                private static List<uint[]> tableItems = new List<uint[]>();
            }
            #region Основной блок

            public class Resolver
            {
                public static int ProcessStream(string path, string typeName, ref int value, int kind, int size, string tableText)
                {
                    uint cacheId = 0u;
                    uint offset = 0u;
                    uint handle = 0u;

                    // The handle comes from the shared path cache. If the lookup fails here, the
                    // result is -1 and no native call is made.
                    if (!Interop.Caches.ArrayHelpers.TryGetCached(path, ref cacheId, ref offset, ref handle))
                        return -1;

                    uint prefix = 0u;
                    // A type name that is empty, null or longer than 4 characters returns -2. This
                    // is the same code the native status 3 maps to.
                    if (!TryPackPrefix(typeName, ref prefix))
                        return -2;

                    uint[] table = null;
                    // Only kind 2 needs a table. For other kinds null is passed and tableText is
                    // ignored.
                    if (kind == 2)
                    {
                        table = LoadTable(tableText);
                        if (table == null)
                            return -5;
                    }

                    int result = Interop.AcpiNative.QueryTypedData(handle, prefix, ref value, kind, size, table);
                    // Native status codes map to results as follows: 0 becomes 1, 3 becomes -2, 5
                    // becomes -4, 9 becomes -5, and any other code becomes 0. Unlike
                    // ProcessStreamChecked, status 4 falls to 0 here.
                    switch (result)
                    {
                        case 0:
                            return 1;
                        case 3:
                            return -2;
                        case 5:
                            return -4;
                        case 9:
                            return -5;
                        default:
                            return 0;
                    }
                }

                private static uint[] LoadTable(string tableText)
                {
                    // Parsed tables are cached by their text, including null results. A text that
                    // failed to parse therefore keeps returning null, which callers turn into -5.
                    int index = tableNames.IndexOf(tableText);
                    if (index >= 0)
                        return tableData[index];

                    uint[] table = Interop.Caches.Encoder.ParseVersionNumbers(tableText);
                    tableNames.Add(tableText);
                    tableData.Add(table);
                    return table;
                }

                public static int ProcessStreamChecked(string path, string typeName, int value, int kind, int size, string tableText)
                {
                    uint cacheId = 0u;
                    uint offset = 0u;
                    uint handle = 0u;

                    if (!Interop.Caches.ArrayHelpers.TryGetCached(path, ref cacheId, ref offset, ref handle))
                        return -1;

                    uint prefix = 0u;
                    if (!TryPackPrefix(typeName, ref prefix))
                        return -2;

                    uint[] table = null;
                    if (kind == 2)
                    {
                        table = LoadTable(tableText);
                        if (table == null)
                            return -5;
                    }

                    int result = Interop.AcpiNative.CallTypedDataQuery(handle, prefix, value, kind, size, table);
                    // This mapping adds status 4 becoming -3, which ProcessStream does not have.
                    switch (result)
                    {
                        case 0:
                            return 1;
                        case 3:
                            return -2;
                        case 4:
                            return -3;
                        case 5:
                            return -4;
                        case 9:
                            return -5;
                        default:
                            return 0;
                    }
                }

                // Packs up to four characters into one value, padding missing characters with '_'.
                private static bool TryPackPrefix(string typeName, ref uint prefix)
                {
                    if (typeName == null || typeName.Length == 0 || typeName.Length > 4)
                        return false;

                    switch (typeName.Length)
                    {
                        case 1:
                            // Byte 0 holds the first character and the upper three bytes are '_'
                            // (0x5F). Example: "X" gives 0x5F5F5F58.
                            prefix = (byte)typeName[0] | 0x5F5F5F00u;
                            break;
                        case 2:
                            prefix = (byte)typeName[0] | (uint)(byte)typeName[1] << 8 | 0x5F5F0000u;
                            break;
                        case 3:
                            prefix = (byte)typeName[0] | (uint)(byte)typeName[1] << 8 | (uint)(byte)typeName[2] << 16 | 0x5F000000u;
                            break;
                        case 4:
                            prefix = (byte)typeName[0] | (uint)(byte)typeName[1] << 8 | (uint)(byte)typeName[2] << 16 | (uint)(byte)typeName[3] << 24;
                            break;
                    }

                    return true;
                }

                private static List<string> tableNames = new List<string>();
                private static List<uint[]> tableData = new List<uint[]>();
            }

            public class ByteReader
            {
                public static byte[] GetBytes(string path)
                {
                    uint cacheId = 0u;
                    uint offset = 0u;
                    uint handle = 0u;

                    if (!Interop.Caches.ArrayHelpers.TryGetCached(path, ref cacheId, ref offset, ref handle))
                        return null;

                    int status = 0;
                    byte[] data = Interop.AcpiNative.ReadBlock(handle, ref status);
                    // Data is returned only when status is 0. Any other status gives null, the
                    // same result as a failed path lookup.
                    if (status == 0)
                        return data;
                    return null;
                }

                public static int CopyBytes(string path, int offset, int length, byte[] buffer)
                {
                    uint cacheId = 0u;
                    uint cacheOffset = 0u;
                    uint handle = 0u;

                    if (!Interop.Caches.ArrayHelpers.TryGetCached(path, ref cacheId, ref cacheOffset, ref handle))
                        return -1;

                    int result = Interop.AcpiNative.SendBuffer(handle, offset, length, buffer);
                    // Native status codes 3 to 6 map to their negatives, 0 becomes 1, and any
                    // other code becomes 0. A failed path lookup returns -1 before this point.
                    switch (result)
                    {
                        case 0:
                            return 1;
                        case 3:
                            return -3;
                        case 4:
                            return -4;
                        case 5:
                            return -5;
                        case 6:
                            return -6;
                        default:
                            return 0;
                    }
                }
            }
            #endregion
        }
    }
}
