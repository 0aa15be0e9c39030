/*
 * Reads the raw SMBIOS structure table through the DeviceIoControl calls in SmbiosTableReader,
 * then decodes the BIOS, system, base board, chassis and processor structures into text fields.
 * The reader fetches the header once per process, then fetches the table in chunks and joins them.
 * ParseSmbiosTables walks the resulting byte array one structure at a time. Each structure starts
 * with a type byte and a formatted-area length byte and is followed by a string set that ends in
 * two zero bytes. Each parser checks the declared length, decodes fixed fields at their standard
 * offsets, reads the string set with ReadString and resolves one-based string indexes with
 * GetString. Every completion flag is set last, after the string set has been read, so an early
 * return leaves it unset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NHC_DEFINITION;

namespace DORDEREX
{
    public partial class SystemInfo
    {
        public class SmbiosParser
        {
            /// <summary>
            /// Returns null when no table data is available. If a type appears more than once, the
            /// base board and processor parsers add to the object of the earlier structure, and
            /// every other parser starts with a new object, so the later structure replaces it.
            /// </summary>
            public static ฤ.ร ParseSmbiosTables()
            {
                byte[] data = SmbiosTableReader.GetSmbiosData();
                // A missing header, a failed chunk read or an empty array all end here with null,
                // before any result object is allocated.
                if (data == null || data.Length < 1)
                {
                    return null;
                }

                ฤ.ร tables = new ฤ.ร();
                int offset = 0;
                // Walks the structures from offset 0 until it meets the end-of-table type 127 or
                // runs out of data. Example: a structure at 0 with length 24 followed by
                // "A\0B\0\0" has its closing zero pair at 27 and 28, so the next structure starts
                // at 29. A structure with no strings has just two zeros after its formatted area,
                // so the next one starts at offset + length + 2.
                while (true)
                {
                    // The switch runs before the 127 check. Only types 0 to 4 have parsers; every
                    // other type is only skipped.
                    byte type = data[offset];
                    switch (type)
                    {
                        case 0:
                            ParseBiosInformation(offset, ref data, ref tables.__n5e63fd123fa42290b2a5c33d);
                            break;
                        case 1:
                            ParseSystemInformation(offset, ref data, ref tables.__nd3d8a88a8efdb5f8e5d07539);
                            break;
                        case 2:
                            ParseBaseBoard(offset, ref data, ref tables.__nf3625b8c7a1e2e0c0334d1cd);
                            break;
                        case 3:
                            ParseChassis(offset, ref data, ref tables.__n10d1986bfb043add3db6529b);
                            break;
                        case 4:
                            ParseProcessor(offset, ref data, ref tables.__n55817400214ad4fefe628753);
                            break;
                    }
                    if (type == 127)
                    {
                        return tables;
                    }

                    // data[offset + 1] is the length of the formatted area, which counts the type
                    // and length bytes themselves, so adding it lands on the first byte of the
                    // string set.
                    offset += data[offset + 1];
                    // A single zero ends one string; a zero followed by a second zero ends the
                    // whole set. Running off the end of the data in either branch returns the
                    // tables parsed so far.
                    while (true)
                    {
                        if (data[offset] == 0)
                        {
                            offset++;
                            if (offset >= data.Length)
                            {
                                return tables;
                            }
                            if (data[offset] == 0)
                            {
                                offset++;
                                break;
                            }
                        }
                        else
                        {
                            offset++;
                            if (offset >= data.Length)
                            {
                                return tables;
                            }
                        }
                    }
                    // Guards the read of data[offset] at the top of the next pass when the closing
                    // zero pair was the last bytes of the data.
                    if (offset >= data.Length)
                    {
                        return tables;
                    }
                }
            }

            /// <summary>
            /// Decodes type 0. The target is replaced on every call, so a second type 0 structure
            /// discards the first. It needs a formatted area of at least 18 bytes and at least one
            /// byte after it. A shorter structure leaves a fresh object with nothing filled and the
            /// flag unset.
            /// </summary>
            private static void ParseBiosInformation(int offset, ref byte[] data, ref ฤ.ร.BiosCharacteristics bios)
            {
                bios = new ฤ.ร.BiosCharacteristics();
                if (offset + 18 >= data.Length)
                {
                    return;
                }
                int length = data[offset + 1];
                if (length < 18)
                {
                    return;
                }
                int stringOffset = offset + length;
                if (stringOffset >= data.Length)
                {
                    return;
                }

                if (offset + 9 < data.Length)
                {
                    // Bytes 6 and 7 form a little-endian 16-bit value. Byte 9 follows the SMBIOS
                    // rule of 64 KB units counted from one, so a stored 15 gives 65536 × 16 =
                    // 1048576.
                    bios.__neb9b7739e810faab4f55794f = (ushort)(data[offset + 6] | data[offset + 7] << 8);
                    bios.__n8f299a1acee016ee910d8dea = 65536u * (data[offset + 9] + 1u);
                }

                if (offset + 13 < data.Length)
                {
                    // Bytes 10 to 13 form the 32-bit characteristics word. The loop starts at bit
                    // 2, so bits 0 and 1 never produce text. The field is reset to null first so
                    // that no separator comes before the first name. Example: 0x00000880 sets bits
                    // 7 and 11 and yields "PCI is supported" and "BIOS is Upgradeable (Flash)" on
                    // two lines joined by CRLF.
                    uint characteristics = data[offset + 10] | (uint)data[offset + 11] << 8 | (uint)data[offset + 12] << 16 | (uint)data[offset + 13] << 24;
                    bios.__nc3b23049b8f3ab98cfa47e75 = null;
                    for (int bit = 2; bit < 32; bit++)
                    {
                        if ((characteristics & (1u << bit)) == 0)
                        {
                            continue;
                        }
                        if (bios.__nc3b23049b8f3ab98cfa47e75 != null)
                        {
                            bios.__nc3b23049b8f3ab98cfa47e75 += "\r\n";
                        }
                        bios.__nc3b23049b8f3ab98cfa47e75 += BiosCharacteristicName(bit);
                    }
                }

                // The two extension bytes at 18 and 19 are read only when the formatted area is at
                // least 20 bytes. For byte 19, only bits 0 to 2 are tested, which are the ones
                // BiosExtension2Name names.
                if (length >= 20)
                {
                    if (offset + 18 < data.Length)
                    {
                        byte extension1 = data[offset + 18];
                        bios.__ndbaffa0bd63861a97a912558 = null;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            if ((extension1 & 1 << bit) == 0)
                            {
                                continue;
                            }
                            if (bios.__ndbaffa0bd63861a97a912558 != null)
                            {
                                bios.__ndbaffa0bd63861a97a912558 += "\r\n";
                            }
                            bios.__ndbaffa0bd63861a97a912558 += BiosExtension1Name(bit);
                        }
                    }

                    if (offset + 19 < data.Length)
                    {
                        byte extension2 = data[offset + 19];
                        bios.__n7d55b5d69dbb6c80a0750c3b = null;
                        for (int bit = 0; bit < 3; bit++)
                        {
                            if ((extension2 & 1 << bit) == 0)
                            {
                                continue;
                            }
                            if (bios.__n7d55b5d69dbb6c80a0750c3b != null)
                            {
                                bios.__n7d55b5d69dbb6c80a0750c3b += "\r\n";
                            }
                            bios.__n7d55b5d69dbb6c80a0750c3b += BiosExtension2Name(bit);
                        }
                    }
                }

                // With at least 24 bytes, bytes 20–21 and 22–23 are printed as two dotted pairs,
                // so stored values 2 and 7 give "2.7".
                if (length >= 24 && offset + 22 < data.Length)
                {
                    bios.__n04b4a1cd81ba3fae438817f2 = data[offset + 20] + "." + data[offset + 21];
                    bios.__n8afda4f07bb48e402de37194 = data[offset + 22] + "." + data[offset + 23];
                }

                // All three strings are read in order before any index is resolved. A missing
                // terminator returns early and leaves the flag unset. Bytes 4, 5 and 8 then hold
                // one-based indexes into this array.
                string[] strings = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    if (!ReadString(ref stringOffset, ref data, ref strings[i]))
                    {
                        return;
                    }
                }

                if (offset + 4 < data.Length)
                {
                    bios.__n647e7de19ac15722ae3e74fa = GetString(data[offset + 4], ref strings);
                    bios.__n8906b58999d243bc7a3bbf9e = GetString(data[offset + 5], ref strings);
                    bios.__na7325f0f220a70d86b7818e8 = GetString(data[offset + 8], ref strings);
                }
                bios.__na3025ccd356ccc214f4193dc = true;
            }

            /// <summary>
            /// Gives the text for one bit of the characteristics word. Bits outside 2 to 31 return
            /// null, and the caller's loop never passes them.
            /// </summary>
            private static string BiosCharacteristicName(int bit)
            {
                switch (bit)
                {
                    case 2:
                        return "Unknown";
                    case 3:
                        return "BIOS Characteristics Not Supported";
                    case 4:
                        return "ISA is supported";
                    case 5:
                        return "MCA is supported";
                    case 6:
                        return "EISA is supported";
                    case 7:
                        return "PCI is supported";
                    case 8:
                        return "PC Card (PCMCIA) is supported";
                    case 9:
                        return "Plug and Play is supported";
                    case 10:
                        return "APM is supported";
                    case 11:
                        return "BIOS is Upgradeable (Flash)";
                    case 12:
                        return "BIOS shadowing is allowed";
                    case 13:
                        return "VL-VESA is supported";
                    case 14:
                        return "ESCD support is available";
                    case 15:
                        return "Boot from CD is supported";
                    case 16:
                        return "Selectable Boot is supported";
                    case 17:
                        return "BIOS ROM is socketed";
                    case 18:
                        return "Boot From PC Card (PCMCIA) is supported";
                    case 19:
                        return "EDD (Enhanced Disk Drive) Specification is supported";
                    case 20:
                        return "Int 13h - Japanese Floppy for NEC 9800 1.2mb (3.5”, 1k Bytes/Sector, 360 RPM) is supported";
                    case 21:
                        return "Int 13h - Japanese Floppy for Toshiba 1.2mb (3.5”, 360 RPM) is supported";
                    case 22:
                        return "Int 13h - 5.25” / 360 KB Floppy Services are supported";
                    case 23:
                        return "Int 13h - 5.25” /1.2MB Floppy Services are supported";
                    case 24:
                        return "Int 13h - 3.5” / 720 KB Floppy Services are supported";
                    case 25:
                        return "Int 13h - 3.5” / 2.88 MB Floppy Services are supported";
                    case 26:
                        return "Int 5h, Print Screen Service is supported";
                    case 27:
                        return "Int 9h, 8042 Keyboard services are supported";
                    case 28:
                        return "Int 14h, Serial Services are supported";
                    case 29:
                        return "Int 17h, Printer Services are supported";
                    case 30:
                        return "Int 10h, CGA/Mono Video Services are supported";
                    case 31:
                        return "NEC PC-98";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Names all eight bits of the first extension byte; any other value returns null.
            /// </summary>
            private static string BiosExtension1Name(int bit)
            {
                switch (bit)
                {
                    case 0:
                        return "ACPI supported";
                    case 1:
                        return "USB Legacy is supported";
                    case 2:
                        return "AGP is supported";
                    case 3:
                        return "I2O boot is supported";
                    case 4:
                        return "LS-120 boot is supported";
                    case 5:
                        return "ATAPI ZIP Drive boot is supported";
                    case 6:
                        return "1394 boot is supported";
                    case 7:
                        return "Smart Battery supported";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Names bits 0 to 2 of the second extension byte, which are the only bits the caller
            /// asks about.
            /// </summary>
            private static string BiosExtension2Name(int bit)
            {
                switch (bit)
                {
                    case 0:
                        return "BIOS Boot Specification supported";
                    case 1:
                        return "Function key-initiated Network Service boot supported.";
                    case 2:
                        return "Enable Targeted Content Distribution.";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Decodes type 1 and replaces the target on each call. It needs a formatted area of at
            /// least 8 bytes and data beyond it. The UUID is decoded only when the area is longer
            /// than 8 bytes and all 16 UUID bytes lie inside the data.
            /// </summary>
            private static void ParseSystemInformation(int offset, ref byte[] data, ref ฤ.ร.SystemInfoTable system)
            {
                system = new ฤ.ร.SystemInfoTable();
                if (offset + 8 >= data.Length)
                {
                    return;
                }
                int length = data[offset + 1];
                if (length < 8)
                {
                    return;
                }
                int stringOffset = offset + length;
                if (stringOffset >= data.Length)
                {
                    return;
                }

                if (length > 8)
                {
                    int uuidOffset = offset + 8;
                    if (uuidOffset + 15 < data.Length)
                    {
                        // The first three UUID fields are read little-endian, and the last eight
                        // bytes are printed in stored order. Example: UUID bytes 0 to 3 of 01 02
                        // 03 04 give "04030201" for the first group, and UUID bytes 8 and 9 of 0A
                        // 0B give "0A0B" for the fourth.
                        uint timeLow = data[uuidOffset] | (uint)data[uuidOffset + 1] << 8 | (uint)data[uuidOffset + 2] << 16 | (uint)data[uuidOffset + 3] << 24;
                        ushort timeMid = (ushort)(data[uuidOffset + 4] | data[uuidOffset + 5] << 8);
                        ushort timeHigh = (ushort)(data[uuidOffset + 6] | data[uuidOffset + 7] << 8);
                        ushort clockSequence = (ushort)(data[uuidOffset + 9] | data[uuidOffset + 8] << 8);
                        uint nodeHigh = data[uuidOffset + 13] | (uint)data[uuidOffset + 12] << 8 | (uint)data[uuidOffset + 11] << 16 | (uint)data[uuidOffset + 10] << 24;
                        ushort nodeLow = (ushort)(data[uuidOffset + 15] | data[uuidOffset + 14] << 8);
                        // The final group joins nodeHigh and nodeLow without a dash, giving an
                        // 8-4-4-4-12 layout.
                        system.__n995284c778e2b82a7b33ec96 = String.Format("{0:X8}", timeLow) + "-" + String.Format("{0:X4}", timeMid) + "-" + String.Format("{0:X4}", timeHigh) + "-" + String.Format("{0:X4}", clockSequence) + "-" + String.Format("{0:X8}", nodeHigh) + String.Format("{0:X4}", nodeLow);
                    }
                }

                // Six strings are expected once the area reaches 27 bytes, because bytes 25 and 26
                // add two more string indexes; otherwise four. Example: length 27 reads six
                // strings, and length 25 reads four.
                int stringCount = length >= 27 ? 6 : 4;
                string[] strings = new string[stringCount];
                for (int i = 0; i < stringCount; i++)
                {
                    if (!ReadString(ref stringOffset, ref data, ref strings[i]))
                    {
                        return;
                    }
                }

                // Bytes 4 to 7 are one-based string indexes. An index of 0 resolves to null
                // through GetString.
                if (offset + 7 < data.Length)
                {
                    system.__na771d27a9a09cd98663f1b41 = GetString(data[offset + 4], ref strings);
                    system.__n16c348af76660045c87dec67 = GetString(data[offset + 5], ref strings);
                    system.__n8af0faa47d4efc7d3ca2d5f5 = GetString(data[offset + 6], ref strings);
                    system.__n031e5c7d7bf235bc051c3b3f = GetString(data[offset + 7], ref strings);
                }

                if (stringCount > 4 && offset + 26 < data.Length)
                {
                    system.__n38297419ad545592f5670800 = GetString(data[offset + 25], ref strings);
                    system.__n6b0f11a4f8380ab58316fdf8 = GetString(data[offset + 26], ref strings);
                }
                system.__nafeab0de569432c85f57e8a0 = true;
            }

            /// <summary>
            /// Decodes type 2 into a table that persists across calls through the ?? operator. A
            /// structure whose board type byte is 10 fills the table's own fields, and a later type
            /// 10 structure overwrites them. Any other board type appends a new entry to the list.
            /// A structure shorter than 13 bytes carries no board type, so it also writes to the
            /// table level.
            /// </summary>
            private static void ParseBaseBoard(int offset, ref byte[] data, ref ฤ.ร.SlotTable boards)
            {
                boards = boards ?? new ฤ.ร.SlotTable();
                if (offset + 8 >= data.Length)
                {
                    return;
                }
                int length = data[offset + 1];
                if (length < 8)
                {
                    return;
                }
                int stringOffset = offset + length;
                if (stringOffset >= data.Length)
                {
                    return;
                }

                bool isEntry = false;
                int index = 0;
                int stringCount;
                // At 13 bytes the area holds the features byte at 9, the location string index at
                // 10 and the board type at 13, and six strings are read; a shorter area reads
                // four.
                if (length >= 13)
                {
                    if (offset + 13 < data.Length)
                    {
                        // Example: board type 10 fills the table fields, while board type 3
                        // appends an entry whose type text is "Server Blade".
                        if (data[offset + 13] == 10)
                        {
                            isEntry = false;
                            boards.__nea965723435432ef39e46bf3 = BoardTypeName(data[offset + 13]);
                            boards.__n14ca4d009e2de58d42c38fe3 = BoardFeatures(data[offset + 9]);
                        }
                        else
                        {
                            isEntry = true;
                            boards.__nfa232287808587a61fe0aedc.Add(new ฤ.ร.SlotEntry());
                            // index points at the entry just appended, so the string assignments
                            // below go to it and not to an earlier board.
                            index = boards.__nfa232287808587a61fe0aedc.Count - 1;
                            boards.__nfa232287808587a61fe0aedc[index].__nea965723435432ef39e46bf3 = BoardTypeName(data[offset + 13]);
                            boards.__nfa232287808587a61fe0aedc[index].__n14ca4d009e2de58d42c38fe3 = BoardFeatures(data[offset + 9]);
                        }
                    }
                    stringCount = 6;
                }
                else
                {
                    stringCount = 4;
                }

                // A failed string read returns from this loop. An entry appended above then stays
                // in the list with only its type and features set.
                string[] strings = new string[stringCount];
                for (int i = 0; i < stringCount; i++)
                {
                    if (!ReadString(ref stringOffset, ref data, ref strings[i]))
                    {
                        return;
                    }
                }

                if (offset + 7 < data.Length)
                {
                    if (isEntry)
                    {
                        boards.__nfa232287808587a61fe0aedc[index].__na771d27a9a09cd98663f1b41 = GetString(data[offset + 4], ref strings);
                        boards.__nfa232287808587a61fe0aedc[index].__n0d378c53b0c9bb337e5cc527 = GetString(data[offset + 5], ref strings);
                        boards.__nfa232287808587a61fe0aedc[index].__n8af0faa47d4efc7d3ca2d5f5 = GetString(data[offset + 6], ref strings);
                        boards.__nfa232287808587a61fe0aedc[index].__n031e5c7d7bf235bc051c3b3f = GetString(data[offset + 7], ref strings);
                    }
                    else
                    {
                        boards.__na771d27a9a09cd98663f1b41 = GetString(data[offset + 4], ref strings);
                        boards.__n0d378c53b0c9bb337e5cc527 = GetString(data[offset + 5], ref strings);
                        boards.__n8af0faa47d4efc7d3ca2d5f5 = GetString(data[offset + 6], ref strings);
                        boards.__n031e5c7d7bf235bc051c3b3f = GetString(data[offset + 7], ref strings);
                    }
                }

                // Bytes 8 and 10 are string indexes that only the six-string form has.
                if (stringCount > 4 && offset + 10 < data.Length)
                {
                    if (isEntry)
                    {
                        boards.__nfa232287808587a61fe0aedc[index].__n30181cef15712c63cfb2e790 = GetString(data[offset + 8], ref strings);
                        boards.__nfa232287808587a61fe0aedc[index].__n41893cd623c0aa29def0f3d8 = GetString(data[offset + 10], ref strings);
                    }
                    else
                    {
                        boards.__n30181cef15712c63cfb2e790 = GetString(data[offset + 8], ref strings);
                        boards.__n41893cd623c0aa29def0f3d8 = GetString(data[offset + 10], ref strings);
                    }
                }

                // Only the table-level case marks the table complete; appending an entry never
                // sets the flag.
                if (!isEntry)
                {
                    boards.__ne06bfc69152649f2410ec631 = true;
                }
            }

            /// <summary>
            /// Board type codes 2 to 13 have names; 1 and any other value give "Unknown".
            /// </summary>
            private static string BoardTypeName(byte boardType)
            {
                switch (boardType)
                {
                    case 2:
                        return "Other";
                    case 3:
                        return "Server Blade";
                    case 4:
                        return "Connectivity Switch";
                    case 5:
                        return "System Management Module";
                    case 6:
                        return "Processor Module";
                    case 7:
                        return "I/O Module";
                    case 8:
                        return "Memory Module";
                    case 9:
                        return "Daughter board";
                    case 10:
                        return "Motherboard (includes processor, memory, and I/O)";
                    case 11:
                        return "Processor/Memory Module";
                    case 12:
                        return "Processor/IO Module";
                    case 13:
                        return "Interconnect Board";
                    default:
                        break;
                }
                return "Unknown";
            }

            /// <summary>
            /// Each of bits 0 to 4 adds one line ending in CRLF, so the result keeps a trailing
            /// line break, and 0 gives an empty string. Example: 0x09 yields the hosting-board line
            /// followed by the replaceable line.
            /// </summary>
            private static string BoardFeatures(byte features)
            {
                string result = "";
                if ((features & 1) != 0)
                {
                    result += "The board is a hosting board, e.g. a motherboard\r\n";
                }
                if ((features & 2) != 0)
                {
                    result += "The board requires at least one daughter board or auxiliary card to function properly\r\n";
                }
                if ((features & 4) != 0)
                {
                    result += "The board is removable\r\n";
                }
                if ((features & 8) != 0)
                {
                    result += "The board is replaceable\r\n";
                }
                if ((features & 16) != 0)
                {
                    result += "The board is hot swappable\r\n";
                }
                return result;
            }

            /// <summary>
            /// Decodes type 3 and replaces the target on each call. It needs a formatted area of at
            /// least 9 bytes.
            /// </summary>
            private static void ParseChassis(int offset, ref byte[] data, ref ฤ.ร.ChassisInfo chassis)
            {
                chassis = new ฤ.ร.ChassisInfo();
                if (offset + 9 >= data.Length)
                {
                    return;
                }
                int length = data[offset + 1];
                if (length < 9)
                {
                    return;
                }
                int stringOffset = offset + length;
                if (stringOffset >= data.Length)
                {
                    return;
                }

                if (offset + 5 < data.Length)
                {
                    // Bit 7 of byte 5 is the lock flag and the low seven bits are the chassis
                    // type. Example: 0x83 gives lock present and type 3, stored as "Desktop" and
                    // "Chassis lock present" on two lines. A type with no name, such as 0, leaves
                    // only the lock text.
                    byte chassisType = data[offset + 5];
                    if ((chassisType & 128) == 0)
                    {
                        chassis.__nd45dae376f69e1af4b450bc7 = "Lock is not present or it is unknown";
                    }
                    else
                    {
                        chassis.__nd45dae376f69e1af4b450bc7 = "Chassis lock present";
                    }
                    chassisType &= 127;
                    string typeName = ChassisTypeName(chassisType);
                    if (typeName != null)
                    {
                        // A known chassis type goes before the lock text in the same field.
                        chassis.__nd45dae376f69e1af4b450bc7 = typeName + "\r\n" + chassis.__nd45dae376f69e1af4b450bc7;
                    }
                }

                // Four strings are read, and bytes 4, 6, 7 and 8 hold their indexes.
                string[] strings = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    if (!ReadString(ref stringOffset, ref data, ref strings[i]))
                    {
                        return;
                    }
                }

                if (offset + 8 < data.Length)
                {
                    chassis.__na771d27a9a09cd98663f1b41 = GetString(data[offset + 4], ref strings);
                    chassis.__n8af0faa47d4efc7d3ca2d5f5 = GetString(data[offset + 6], ref strings);
                    chassis.__n031e5c7d7bf235bc051c3b3f = GetString(data[offset + 7], ref strings);
                    chassis.__n30181cef15712c63cfb2e790 = GetString(data[offset + 8], ref strings);
                }

                // The three states at bytes 9 to 11 and the security status at byte 12 need 13
                // bytes; unlisted codes give null.
                if (length >= 13 && offset + 12 < data.Length)
                {
                    chassis.__nbce8c04b87449476a350c8de = ChassisStateName(data[offset + 9]);
                    chassis.ຆ = ChassisStateName(data[offset + 10]);
                    chassis.ງ = ChassisStateName(data[offset + 11]);
                    chassis.ຈ = SecurityStatusName(data[offset + 12]);
                }

                // Bytes 17 and 18 are stored as plain numbers once the area reaches 19 bytes.
                if (length >= 19 && offset + 18 < data.Length)
                {
                    chassis.ຉ = data[offset + 17];
                    chassis.ຊ = data[offset + 18];
                }
                chassis.ຂ = true;
            }

            /// <summary>
            /// Returns null for codes outside 1 to 29, and ParseChassis then writes only the lock
            /// text.
            /// </summary>
            private static string ChassisTypeName(byte chassisType)
            {
                switch (chassisType)
                {
                    case 1:
                        return "Other";
                    case 2:
                        return "Unknown";
                    case 3:
                        return "Desktop";
                    case 4:
                        return "Low Profile Desktop";
                    case 5:
                        return "Pizza Box";
                    case 6:
                        return "Mini Tower";
                    case 7:
                        return "Tower";
                    case 8:
                        return "Portable";
                    case 9:
                        return "LapTop";
                    case 10:
                        return "Notebook";
                    case 11:
                        return "Hand Held";
                    case 12:
                        return "Docking Station";
                    case 13:
                        return "All in One";
                    case 14:
                        return "Sub Notebook";
                    case 15:
                        return "Space-saving";
                    case 16:
                        return "Lunch Box";
                    case 17:
                        return "Main Server Chassis";
                    case 18:
                        return "Expansion Chassis";
                    case 19:
                        return "SubChassis";
                    case 20:
                        return "Bus Expansion Chassis";
                    case 21:
                        return "Peripheral Chassis";
                    case 22:
                        return "RAID Chassis";
                    case 23:
                        return "Rack Mount Chassis";
                    case 24:
                        return "Sealed-case PC";
                    case 25:
                        return "Multi-system chassis.";
                    case 26:
                        return "CompactPCI";
                    case 27:
                        return "AdvancedTCA";
                    case 28:
                        return "Blade";
                    case 29:
                        return "Blade Enclosure";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Codes 1 to 6 have names; any other value returns null.
            /// </summary>
            private static string ChassisStateName(byte state)
            {
                switch (state)
                {
                    case 1:
                        return "Other";
                    case 2:
                        return "Unknown";
                    case 3:
                        return "Safe";
                    case 4:
                        return "Warning";
                    case 5:
                        return "Critical";
                    case 6:
                        return "Non-recoverable";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Codes 1 to 5 have names; any other value returns null.
            /// </summary>
            private static string SecurityStatusName(byte status)
            {
                switch (status)
                {
                    case 1:
                        return "Other";
                    case 2:
                        return "Unknown";
                    case 3:
                        return "None";
                    case 4:
                        return "External interface locked out";
                    case 5:
                        return "External interface enabled";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Type 4. Requires at least 26 bytes; every processor structure adds a new socket
            /// entry to the table of the earlier ones.
            /// </summary>
            private static void ParseProcessor(int offset, ref byte[] data, ref ฤ.ร.ProcessorTable processors)
            {
                processors = processors ?? new ฤ.ร.ProcessorTable();
                // The size checks run before a socket is added, so a structure that is too short
                // adds no socket, though the table may already have been allocated above.
                if (offset + 26 >= data.Length)
                {
                    return;
                }
                int length = data[offset + 1];
                if (length < 26)
                {
                    return;
                }
                int stringOffset = offset + length;
                if (stringOffset >= data.Length)
                {
                    return;
                }
                if (offset + 5 >= data.Length)
                {
                    return;
                }

                // The socket is appended before any string is read. If a string read fails later,
                // the socket stays in the list partly filled and the flag is not set by this call.
                processors.ຍ.Add(new ฤ.ร.ProcessorSocket());
                int index = processors.ຍ.Count - 1;
                ฤ.ร.ProcessorSocket socket = processors.ຍ[index];
                socket.ຐ = ProcessorTypeName(data[offset + 5]);

                if (offset + 15 < data.Length)
                {
                    // The second family word at bytes 40 and 41 is read only when the data reaches
                    // it. Otherwise it stays 0, which keeps ProcessorFamilyName on the one-byte
                    // table.
                    ushort family2 = 0;
                    if (offset + 41 < data.Length)
                    {
                        family2 = (ushort)(data[offset + 40] | data[offset + 41] << 8);
                    }
                    socket.ຑ = ProcessorFamilyName(data[offset + 6], family2);
                    socket.ຓ = ProcessorIdString(data, offset);
                }

                if (offset + 17 < data.Length)
                {
                    socket.ຕ = VoltageString(data[offset + 17]);
                }

                if (offset + 23 < data.Length)
                {
                    // Three little-endian 16-bit values are read from bytes 18 to 23; for example,
                    // the bytes 0x64 0x00 give 100.
                    socket.ຖ = (ushort)(data[offset + 18] | data[offset + 19] << 8);
                    socket.ທ = (ushort)(data[offset + 20] | data[offset + 21] << 8);
                    socket.ຘ = (ushort)(data[offset + 22] | data[offset + 23] << 8);
                }

                if (offset + 24 < data.Length)
                {
                    // Bit 6 of byte 24 marks the socket as populated, and bits 0 to 2 hold the CPU
                    // status. Example: 0x41 gives "CPU Socket Populated" and "CPU Enabled".
                    byte populated = (byte)(data[offset + 24] & 64);
                    if (populated == 0)
                    {
                        socket.ນ = "CPU Socket Unpopulated";
                    }
                    else
                    {
                        socket.ນ = "CPU Socket Populated";
                    }
                    socket.ບ = CpuStatusName((byte)(data[offset + 24] & 7));
                }

                if (offset + 25 < data.Length)
                {
                    socket.ປ = ProcessorUpgradeName(data[offset + 25]);
                }

                // Three strings are always read, for the indexes at bytes 4, 7 and 16. An area
                // longer than 32 bytes adds the index at 32, and one longer than 34 adds the
                // indexes at 33 and 34. Example: length 40 reads six strings, and length 32 reads
                // three.
                int stringCount = 3;
                if (length > 32)
                {
                    stringCount++;
                }
                if (length > 34)
                {
                    stringCount += 2;
                }

                string[] strings = new string[stringCount];
                for (int i = 0; i < stringCount; i++)
                {
                    if (!ReadString(ref stringOffset, ref data, ref strings[i]))
                    {
                        return;
                    }
                }

                if (offset + 16 < data.Length)
                {
                    socket.ຏ = GetString(data[offset + 4], ref strings);
                    socket.ຒ = GetString(data[offset + 7], ref strings);
                    socket.ດ = GetString(data[offset + 16], ref strings);
                }

                if (stringCount > 3 && offset + 32 < data.Length)
                {
                    socket.__n031e5c7d7bf235bc051c3b3f = GetString(data[offset + 32], ref strings);
                }

                if (stringCount > 4 && offset + 34 < data.Length)
                {
                    socket.__n30181cef15712c63cfb2e790 = GetString(data[offset + 33], ref strings);
                    socket.ຜ = GetString(data[offset + 34], ref strings);
                }

                // Bytes 35 to 37 are stored as decimal text. Bit 2 of byte 38 sets the 64-bit
                // text, and nothing is written when that bit is clear.
                if (length > 37)
                {
                    if (offset + 37 < data.Length)
                    {
                        socket.ຝ = data[offset + 35].ToString();
                        socket.ພ = data[offset + 36].ToString();
                        socket.ຟ = data[offset + 37].ToString();
                    }
                    if (length > 38 && offset + 38 < data.Length && (data[offset + 38] & 4) != 0)
                    {
                        socket.ຠ = "64-bit Capable";
                    }
                }

                processors.ຌ = true;
            }

            /// <summary>
            /// Uses the same codes as ProcessorTypeName in HardwareReader, but takes the SMBIOS
            /// byte. Code 2 and unlisted values give "Unknown".
            /// </summary>
            private static string ProcessorTypeName(byte type)
            {
                switch (type)
                {
                    case 1:
                        return "Other";
                    case 3:
                        return "Central Processor";
                    case 4:
                        return "Math Processor";
                    case 5:
                        return "DSP Processor";
                    case 6:
                        return "Video Processor";
                    default:
                        return "Unknown";
                }
            }

            /// <summary>
            /// Receives only bits 0 to 2, so the value is always 0 to 7; 0, 5 and 6 give "Unknown".
            /// </summary>
            private static string CpuStatusName(byte status)
            {
                switch (status)
                {
                    case 1:
                        return "CPU Enabled";
                    case 2:
                        return "CPU Disabled by User via BIOS Setup";
                    case 3:
                        return "CPU Disabled By BIOS (POST Error)";
                    case 4:
                        return "CPU is Idle, waiting to be enabled.";
                    case 7:
                        return "Other";
                    default:
                        return "Unknown";
                }
            }

            /// <summary>
            /// Reads bytes 8 to 15 as two little-endian 32-bit words and prints the high word
            /// first, as 16 hex digits. Example: the bytes A9 06 03 00 FF FB EB BF give
            /// "BFEBFBFF000306A9".
            /// </summary>
            private static string ProcessorIdString(byte[] data, int offset)
            {
                uint low = data[offset + 8] | (uint)data[offset + 9] << 8 | (uint)data[offset + 10] << 16 | (uint)data[offset + 11] << 24;
                uint high = data[offset + 12] | (uint)data[offset + 13] << 8 | (uint)data[offset + 14] << 16 | (uint)data[offset + 15] << 24;
                return String.Format("{0:X8}", high) + String.Format("{0:X8}", low);
            }

            /// <summary>
            /// With bit 7 set, the low seven bits count tenths of a volt: 0x8C is 140, minus 128 is
            /// 12, which gives 1.2 and "1.2V", with the decimal separator following the current
            /// culture. Otherwise bits 0 to 3 each add a listed voltage, so 0x03 gives "5V, 3.3V".
            /// A byte with none of those bits set returns null.
            /// </summary>
            private static string VoltageString(byte voltage)
            {
                if ((voltage & 128) != 0)
                {
                    double value = voltage;
                    value -= 128d;
                    value /= 10d;
                    value = Math.Round(value, 2);
                    return Convert.ToString(value) + "V";
                }

                string result = null;
                if ((voltage & 1) != 0)
                {
                    result = "5V";
                }
                if ((voltage & 2) != 0)
                {
                    if (result != null)
                    {
                        result += ", ";
                    }
                    result += "3.3V";
                }
                if ((voltage & 4) != 0)
                {
                    if (result != null)
                    {
                        result += ", ";
                    }
                    result += "2.9V";
                }
                if ((voltage & 8) != 0)
                {
                    if (result != null)
                    {
                        result += ", ";
                    }
                    result += "Reserved";
                }
                return result;
            }

            /// <summary>
            /// Uses the two-byte family only when the one-byte field is 254 and the word is at
            /// least 256; for example, 254 with 280 gives "ARM". A byte of 254 with a word below
            /// 256 falls through to the byte table, which has no case for 254, so it returns
            /// "unknown", as any unlisted byte does.
            /// </summary>
            private static string ProcessorFamilyName(byte family, ushort family2)
            {
                if (family2 >= 256 && family == 254)
                {
                    switch (family2)
                    {
                        case 260:
                            return "SH-3";
                        case 261:
                            return "SH-4";
                        case 280:
                            return "ARM";
                        case 281:
                            return "StrongARM";
                        case 300:
                            return "6x86";
                        case 301:
                            return "MediaGX";
                        case 302:
                            return "MII";
                        case 320:
                            return "WinChip";
                        case 350:
                            return "DSP";
                        case 500:
                            return "Video Processor";
                        default:
                            return "unknown";
                    }
                }

                switch (family)
                {
                    case 1:
                        return "Other";
                    case 2:
                        return "Unknown";
                    case 3:
                        return "8086";
                    case 4:
                        return "80286";
                    case 5:
                        return "Intel386(TM) processor";
                    case 6:
                        return "Intel486(TM) processor";
                    case 7:
                        return "8087";
                    case 8:
                        return "80287";
                    case 9:
                        return "80387";
                    case 10:
                        return "80487";
                    case 11:
                        return "Pentium(R) processor Family";
                    case 12:
                        return "Pentium(R) Pro processor";
                    case 13:
                        return "Pentium(R) II processor";
                    case 14:
                        return "Pentium(R) processor with MMX(TM) technology";
                    case 15:
                        return "Celeron(TM) processor";
                    case 16:
                        return "Pentium(R) II Xeon(TM) processor";
                    case 17:
                        return "Pentium(R) III processor";
                    case 18:
                        return "M1 Family";
                    case 19:
                        return "M2 Family";
                    case 24:
                        return "AMD Duron(TM) Processor Family";
                    case 25:
                        return "K5 Family";
                    case 26:
                        return "K6 Family";
                    case 27:
                        return "K6-2";
                    case 28:
                        return "K6-3";
                    case 29:
                        return "AMD Athlon(TM) Processor Family";
                    case 30:
                        return "AMD2900 Family";
                    case 31:
                        return "K6-2+";
                    case 32:
                        return "Power PC Family";
                    case 33:
                        return "Power PC 601";
                    case 34:
                        return "Power PC 603";
                    case 35:
                        return "Power PC 603+";
                    case 36:
                        return "Power PC 604";
                    case 37:
                        return "Power PC 620";
                    case 38:
                        return "Power PC x704";
                    case 39:
                        return "Power PC 750";
                    case 48:
                        return "Alpha Family3";
                    case 49:
                        return "Alpha 21064";
                    case 50:
                        return "Alpha 21066";
                    case 51:
                        return "Alpha 21164";
                    case 52:
                        return "Alpha 21164PC";
                    case 53:
                        return "Alpha 21164a";
                    case 54:
                        return "Alpha 21264";
                    case 55:
                        return "Alpha 21364";
                    case 64:
                        return "MIPS Family";
                    case 65:
                        return "MIPS R4000";
                    case 66:
                        return "MIPS R4200";
                    case 67:
                        return "MIPS R4400";
                    case 68:
                        return "MIPS R4600";
                    case 69:
                        return "MIPS R10000";
                    case 80:
                        return "SPARC Family";
                    case 81:
                        return "SuperSPARC";
                    case 82:
                        return "microSPARC II";
                    case 83:
                        return "microSPARC IIep";
                    case 84:
                        return "UltraSPARC";
                    case 85:
                        return "UltraSPARC II";
                    case 86:
                        return "UltraSPARC IIi";
                    case 87:
                        return "UltraSPARC III";
                    case 88:
                        return "UltraSPARC IIIi";
                    case 96:
                        return "68040 Family";
                    case 97:
                        return "68xxx";
                    case 98:
                        return "68000";
                    case 99:
                        return "68010";
                    case 100:
                        return "68020";
                    case 101:
                        return "68030";
                    case 112:
                        return "Hobbit Family";
                    case 120:
                        return "Crusoe(TM) TM5000 Family";
                    case 121:
                        return "Crusoe(TM) TM3000 Family";
                    case 122:
                        return "Efficeon(TM) TM8000 Family";
                    case 128:
                        return "Weitek";
                    case 130:
                        return "Itanium(TM) processor";
                    case 131:
                        return "AMD Athlon(TM) 64 Processor Family";
                    case 132:
                        return "AMD Opteron(TM) Processor Family";
                    case 133:
                        return "AMD Sempron(TM) Processor Family";
                    case 134:
                        return "AMD Turion(TM) 64 Mobile Technology";
                    case 135:
                        return "Dual-Core AMD Opteron(TM) Processor Family";
                    case 136:
                        return "AMD Athlon(TM) 64 X2 Dual-Core Processor Family";
                    case 137:
                        return "AMD Turion(TM) 64 X2 Mobile Technology";
                    case 144:
                        return "PA-RISC Family";
                    case 145:
                        return "PA-RISC 8500";
                    case 146:
                        return "PA-RISC 8000";
                    case 147:
                        return "PA-RISC 7300LC";
                    case 148:
                        return "PA-RISC 7200";
                    case 149:
                        return "PA-RISC 7100LC";
                    case 150:
                        return "PA-RISC 7100";
                    case 160:
                        return "V30 Family";
                    case 176:
                        return "Pentium(R) III Xeon(TM) processor";
                    case 177:
                        return "Pentium(R) III Processor with Intel (R) SpeedStep(TM) Technology";
                    case 178:
                        return "Pentium(R) 4 Processor";
                    case 179:
                        return "Intel(R) Xeon(TM)";
                    case 180:
                        return "AS400 Family";
                    case 181:
                        return "Intel(R) Xeon(TM) processor MP";
                    case 182:
                        return "AMD Athlon(TM) XP Processor Family";
                    case 183:
                        return "AMD Athlon(TM) MP Processor Family";
                    case 184:
                        return "Intel® Itanium® 2 processor";
                    case 185:
                        return "Intel® Pentium® M processor";
                    case 186:
                        return "Intel® Celeron® D processor";
                    case 187:
                        return "Intel® Pentium® D processor";
                    case 188:
                        return "Intel® Pentium® Processor Extreme Edition";
                    case 189:
                        return "Intel(R) Core(TM) Solo Processor";
                    case 190:
                        return "Intel(R) Core(TM) 2 Processor";
                    case 191:
                        return "Intel(R) Core(TM) 2 Duo Processor";
                    case 200:
                        return "IBM390 Family";
                    case 201:
                        return "G4";
                    case 202:
                        return "G5";
                    case 203:
                        return "ESA/390 G6";
                    case 204:
                        return "z/Architectur base";
                    case 210:
                        return "VIA C7(TM)-M Processor Family";
                    case 211:
                        return "VIA C7(TM)-D Processor Family";
                    case 212:
                        return "VIA C7(TM) Processor Family";
                    case 213:
                        return "VIA Eden(TM) Processor Family";
                    case 250:
                        return "i860";
                    case 251:
                        return "i960";
                    default:
                        return "unknown";
                }
            }

            /// <summary>
            /// Codes 1 to 24 have names; any other value returns null.
            /// </summary>
            private static string ProcessorUpgradeName(byte upgrade)
            {
                switch (upgrade)
                {
                    case 1:
                        return "Other";
                    case 2:
                        return "Unknown";
                    case 3:
                        return "Daughter Board";
                    case 4:
                        return "ZIF Socket";
                    case 5:
                        return "Replaceable Piggy";
                    case 6:
                        return "None";
                    case 7:
                        return "LIF Socket";
                    case 8:
                        return "Slot 1";
                    case 9:
                        return "Slot 2";
                    case 10:
                        return "370-pin socket";
                    case 11:
                        return "Slot A";
                    case 12:
                        return "Slot M";
                    case 13:
                        return "Socket 423";
                    case 14:
                        return "Socket A (Socket 462)";
                    case 15:
                        return "Socket 478";
                    case 16:
                        return "Socket 754";
                    case 17:
                        return "Socket 940";
                    case 18:
                        return "Socket 939";
                    case 19:
                        return "Socket mPGA604";
                    case 20:
                        return "Socket LGA771";
                    case 21:
                        return "Socket LGA775";
                    case 22:
                        return "Socket S1";
                    case 23:
                        return "Socket AM2";
                    case 24:
                        return "Socket F (1207)";
                    default:
                        return null;
                }
            }

            /// <summary>
            /// Appends one zero-terminated string to value, starting at offset, and leaves offset
            /// just past the terminator. Only the first 64 characters are kept; the rest of a
            /// longer string is skipped up to its terminator. Returns false when the data ends
            /// before a terminator is found.
            /// </summary>
            private static bool ReadString(ref int offset, ref byte[] data, ref string value)
            {
                if (data == null)
                {
                    return false;
                }
                int count = 0;
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                    {
                        offset = offset + 1;
                        return true;
                    }
                    if (count < 64)
                    {
                        value = value + (char)data[offset];
                    }
                    count++;
                    offset = offset + 1;
                }
                return false;
            }

            /// <summary>
            /// Subtracts 1 in byte arithmetic to turn the one-based index into an array position,
            /// so index 0 wraps to 255. The callers' arrays hold at most six strings, so index 0
            /// returns null. Example: index 2 returns strings[1] trimmed.
            /// </summary>
            private static string GetString(byte index, ref string[] strings)
            {
                if (strings == null)
                {
                    return null;
                }
                byte position = (byte)(index - 1);
                if (position < strings.Length)
                {
                    return strings[position].Trim();
                }
                return null;
            }

            /// <summary>
            /// Exchanges fixed-layout requests through DeviceIoControl on DeviceHandle.amq. Request
            /// words are written into NativeMethods.wl and reply fields are read back from
            /// NativeMethods.wm. Both methods use the same two locations, so one request has to
            /// finish before the next begins. Every reply starts with a 32-bit status that must be
            /// 0.
            /// </summary>
            public static class SmbiosTableReader
            {
                /// <summary>
                /// The byte count asked for per chunk reply; ReadChunk adds 12 to it for the three
                /// leading reply words.
                /// </summary>
                private const uint ChunkSize = 2000u;
                private static readonly uint HeaderRequestCode = 2322871100u;
                private static readonly uint DataRequestCode = 2319919386u;

                /// <summary>
                /// Sends the header request as a single 4-byte word and expects status, table
                /// length and the header structure at reply offsets 0, 4 and 8. The header struct
                /// takes 32 bytes under its sequential layout, so 40 reply bytes are requested.
                /// IsLoaded is set only after a zero status, so a failed header read is tried again
                /// on the next GetSmbiosData call.
                /// </summary>
                private static bool ReadHeader()
                {
                    Marshal.WriteInt32(NativeMethods.wl, 0, (int)HeaderRequestCode);
                    uint returned = 0u;
                    bool success = NativeMethods.څ.DeviceIoControl(DeviceHandle.amq, DeviceHandle.ControlCodes.aol, NativeMethods.wl, 4u, NativeMethods.wm, (uint)(8 + Marshal.SizeOf(typeof(SmbiosTableState.SmbiosHeader))), ref returned, IntPtr.Zero);
                    if (!success)
                    {
                        return false;
                    }
                    uint status = (uint)Marshal.ReadInt32(NativeMethods.wm, 0);
                    if (status != 0u)
                    {
                        return false;
                    }
                    SmbiosTableState.TableLength = (uint)Marshal.ReadInt32(NativeMethods.wm, 4);
                    IntPtr header = IntPtr.Add(NativeMethods.wm, 8);
                    SmbiosTableState.TableHeader = (SmbiosTableState.SmbiosHeader)Marshal.PtrToStructure(header, typeof(SmbiosTableState.SmbiosHeader));
                    SmbiosTableState.IsLoaded = true;
                    return true;
                }

                /// <summary>
                /// Sends the data request with the current table offset as its second word. The
                /// reply holds status at 0, the offset to ask for next at 4, the byte count at 8
                /// and the bytes themselves from 12. The next offset replaces the argument, and 0
                /// there marks the last chunk. A failed call, a non-zero status or a count of 0 all
                /// give null.
                /// </summary>
                private static byte[] ReadChunk(ref uint offset)
                {
                    Marshal.WriteInt32(NativeMethods.wl, 0, (int)DataRequestCode);
                    Marshal.WriteInt32(NativeMethods.wl, 4, (int)offset);
                    uint returned = 0u;
                    bool success = NativeMethods.څ.DeviceIoControl(DeviceHandle.amq, DeviceHandle.ControlCodes.aol, NativeMethods.wl, 8u, NativeMethods.wm, ChunkSize + 12u, ref returned, IntPtr.Zero);
                    if (!success)
                    {
                        return null;
                    }
                    uint status = (uint)Marshal.ReadInt32(NativeMethods.wm, 0);
                    if (status != 0u)
                    {
                        return null;
                    }
                    offset = (uint)Marshal.ReadInt32(NativeMethods.wm, 4);
                    int count = Marshal.ReadInt32(NativeMethods.wm, 8);
                    if (count == 0)
                    {
                        return null;
                    }
                    byte[] chunk = new byte[count];
                    Marshal.Copy(IntPtr.Add(NativeMethods.wm, 12), chunk, 0, count);
                    return chunk;
                }

                /// <summary>
                /// Loads the header once per process, then reads chunks from offset 0 until a reply
                /// gives 0 as the next offset. A single chunk is returned as it came; otherwise the
                /// chunks are joined in order. Any failed chunk throws away what was read and
                /// returns null, so this method never returns a partial table.
                /// </summary>
                public static byte[] GetSmbiosData()
                {
                    if (!SmbiosTableState.IsLoaded && !ReadHeader())
                    {
                        return null;
                    }

                    uint offset = 0u;
                    byte[] chunk = ReadChunk(ref offset);
                    if (chunk == null)
                    {
                        return null;
                    }
                    if (offset == 0u)
                    {
                        return chunk;
                    }

                    List<byte> data = new List<byte>(0);
                    data.AddRange(chunk);
                    while (offset != 0u)
                    {
                        chunk = ReadChunk(ref offset);
                        if (chunk == null)
                        {
                            return null;
                        }
                        data.AddRange(chunk);
                    }
                    return data.ToArray();
                }

                /// <summary>
                /// Holds process-wide state that only ReadHeader writes. IsLoaded keeps the header
                /// request from being sent again once it has succeeded.
                /// </summary>
                public static class SmbiosTableState
                {
                    public static bool IsLoaded = false;
                    public static uint TableLength = 0u;
                    public static SmbiosHeader TableHeader = default(SmbiosHeader);

                    /// <summary>
                    /// The fields are laid out in order with no padding: the first ushort sits at
                    /// 8, the second at 22 and the second uint at 24, so Marshal.SizeOf gives 32
                    /// bytes. Reordering or retyping a field changes both the size that ReadHeader
                    /// requests and where PtrToStructure reads each value.
                    /// </summary>
                    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                    public struct SmbiosHeader
                    {
                        private uint anchor;
                        private byte checksum;
                        private byte entryLength;
                        private byte majorVersion;
                        private byte minorVersion;
                        private ushort maxStructureSize;
                        private byte entryRevision;
                        private byte formatted0;
                        private byte formatted1;
                        private byte formatted2;
                        private byte formatted3;
                        private byte formatted4;
                        private byte intermediateAnchor0;
                        private byte intermediateAnchor1;
                        private byte intermediateAnchor2;
                        private byte intermediateAnchor3;
                        private byte intermediateAnchor4;
                        private byte intermediateChecksum;
                        private ushort structureTableLength;
                        private uint structureTableAddress;
                        private ushort structureCount;
                        private byte bcdRevision;
                        private byte reserved;
                    }
                }
            }
        }
    }
}
