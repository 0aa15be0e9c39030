/*
 * Scans a binary file for a four-byte marker and splits the bytes after it into a run of records,
 * each returned as its body together with its four-character signature. ExtractTables drives the
 * scan: FindPattern locates the marker, DecodeUtf8Sequence reads each record's variable-width
 * length, and ReadSignature checks each signature against the caller's list. A missing marker, any
 * malformed record or any exception makes the whole result null. EnsureFolder is a separate helper
 * that creates a directory when it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class AcpiTools
        {
            public static partial class ArrayConverter
            {
                /// <summary>
                /// Returns one body per record and fills names with the matching signatures in the
                /// same order; the signatures list sets both the expected record count (half its
                /// size) and the accepted signatures.
                /// </summary>
                private static List<byte[]> ExtractTables(List<string> signatures, string path, string marker, ref List<string> names)
                {
                    // Any exception, such as an unreadable file or an index past the end of data,
                    // ends in a null result.
                    try
                    {
                        byte[] data = null;
                        using (FileStream stream = File.OpenRead(path))
                        {
                            data = new byte[stream.Length];
                            stream.Read(data, 0, (int)stream.Length);
                        }
                        if (data == null || data.Length == 0)
                        {
                            return null;
                        }
                        int start = 0;
                        // Only the first four characters of marker are compared, and the first
                        // match from the start of the file is used.
                        if (!FindPattern(data, marker, 0, ref start))
                        {
                            return null;
                        }
                        // The first record is expected 7 bytes past the marker's first byte, so a
                        // marker found at 200 puts the first record at 207.
                        int position = start + 7;
                        List<byte[]> tables = new List<byte[]>(0);
                        // names is replaced only after the marker is found, so a later null return
                        // can leave it partly filled.
                        names = new List<string>(0);
                        // With six signatures the loop expects exactly three records; an odd count
                        // rounds down.
                        int count = signatures.Count / 2;
                        for (int index = 0; index < count; index++)
                        {
                            if (position >= data.Length)
                            {
                                return null;
                            }
                            // Each record must open with the byte 20, which is followed by its
                            // length field.
                            if (data[position] != 20)
                            {
                                return null;
                            }
                            int next = 0;
                            int lengthSize = 0;
                            // length counts from the first length byte through the end of the
                            // body, so it includes the length field and the signature.
                            int length = DecodeUtf8Sequence(ref data, position + 1, ref next, ref lengthSize);
                            if (length == 0)
                            {
                                return null;
                            }
                            string name = ReadSignature(data, next, signatures);
                            if (name == null)
                            {
                                return null;
                            }
                            int bodyStart = next + name.Length;
                            // name always has four characters. Example: a record at 100 with a
                            // one-byte length of 44 gives next 102, bodyStart 106 and bodyLength
                            // 44 - 1 - 4 = 39, and the following record then starts at 145.
                            int bodyLength = length - lengthSize - name.Length;
                            if (bodyStart < 0)
                            {
                                return null;
                            }
                            if (bodyLength <= 0)
                            {
                                return null;
                            }
                            // The last body byte must lie inside data.
                            if (bodyStart + bodyLength - 1 >= data.Length)
                            {
                                return null;
                            }
                            byte[] body = new byte[bodyLength];
                            int source = bodyStart;
                            for (int target = 0; target < bodyLength; target++)
                            {
                                body[target] = data[source];
                                source++;
                            }
                            tables.Add(body);
                            names.Add(name);
                            position = bodyStart + bodyLength;
                        }
                        return tables;
                    }
                    catch (Exception ex)
                    {
                        Ӥ.Log.Write(ex.Message, Ӥ.Log.Severity.Error);
                        return null;
                    }
                }
                /// <summary>
                /// Returns the four bytes at offset as a string only when it exactly equals an
                /// entry in signatures; each byte becomes one char, and fewer than four remaining
                /// bytes gives null.
                /// </summary>
                private static string ReadSignature(byte[] data, int offset, List<string> signatures)
                {
                    if (offset + 3 >= data.Length)
                    {
                        return null;
                    }
                    char[] chars = { (char)data[offset + 0], (char)data[offset + 1], (char)data[offset + 2], (char)data[offset + 3] };
                    string signature = new string(chars);
                    for (int index = 0; index < signatures.Count; index++)
                    {
                        if (signature == signatures[index])
                        {
                            return signature;
                        }
                    }
                    return null;
                }
                /// <summary>
                /// Stores in found the first index at or after start where four bytes equal the low
                /// bytes of pattern's first four chars; found is left untouched when nothing
                /// matches, and a pattern shorter than four chars throws.
                /// </summary>
                private static bool FindPattern(byte[] data, string pattern, int start, ref int found)
                {
                    byte first = (byte)pattern[0];
                    byte second = (byte)pattern[1];
                    byte third = (byte)pattern[2];
                    byte fourth = (byte)pattern[3];
                    // Stopping three short of the end keeps index + 3 inside the array.
                    int limit = data.Length - 3;
                    for (int index = start; index < limit; index++)
                    {
                        if (data[index] != first)
                        {
                            continue;
                        }
                        if (data[index + 1] != second)
                        {
                            continue;
                        }
                        if (data[index + 2] != third)
                        {
                            continue;
                        }
                        if (data[index + 3] != fourth)
                        {
                            continue;
                        }
                        found = index;
                        return true;
                    }
                    return false;
                }
                /// <summary>
                /// Decodes the length field at offset, sets next to the byte after it and size to
                /// its width, and returns 0 for an encoding it rejects; it does no bounds checks,
                /// so a field cut off at the end of data throws.
                /// </summary>
                private static int DecodeUtf8Sequence(ref byte[] data, int offset, ref int next, ref int size)
                {
                    if (data[offset] > 63)
                    {
                        // Because the byte exceeds 63, its top two bits are 1 to 3 and give the
                        // number of bytes that follow.
                        byte followCount = (byte)(data[offset] >> 6);
                        if (followCount < 1 || followCount > 3)
                        {
                            return 0;
                        }
                        switch (followCount)
                        {
                            case 1:
                                next = offset + 2;
                                size = 2;
                                // Only the lead byte's low four bits are kept, and the following
                                // bytes supply bits 4 upward in eight-bit steps; for example 0x41
                                // 0x02 gives 1 | 2 << 4 = 33 with size 2.
                                return data[offset] & 15 | data[offset + 1] << 4;
                            case 2:
                                next = offset + 3;
                                size = 3;
                                return data[offset] & 15 | data[offset + 1] << 4 | data[offset + 2] << 12;
                            default:
                                next = offset + 4;
                                size = 4;
                                return data[offset] & 15 | data[offset + 1] << 4 | data[offset + 2] << 12 | data[offset + 3] << 20;
                        }
                    }
                    // A single byte below 6 is rejected as a length, which ExtractTables treats as
                    // a malformed record.
                    if (data[offset] < 6)
                    {
                        return 0;
                    }
                    next = offset + 1;
                    size = 1;
                    return data[offset];
                }
                private static readonly string[] LineSeparators = new string[] { "\r\n", "\r", "\n" };
                /// <summary>
                /// Creates folder, along with any missing parent folders, when it is absent; an
                /// existing folder is left as it is.
                /// </summary>
                public static void EnsureFolder(string folder)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
            }
        }
    }
}
