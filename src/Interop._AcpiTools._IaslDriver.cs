/*
 * Gathers the machine's firmware tables through AcpiNative and turns them into disassembled source
 * text paired with signatures. CollectTables reads every listed address into a blob and a label,
 * and after an FACP entry it inserts the two tables that FACP points to directly behind it.
 * DisassembleTables then optionally narrows the set to DSDT and SSDT, disassembles each entry and,
 * when not narrowed, puts the Payload and Content sources at the front. Addresses, Blobs and
 * Labels on the FirmwareTable are parallel lists kept index-aligned through every insert and
 * removal. Disassemble returns the two result lists, or null on failure or an empty result.
 */
using System.Collections.Generic;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class AcpiTools
        {
            public static partial class IaslDriver
            {
                private const string TablesFolderName = "AcpiTables";
                private const string SsdtPackageHeader = "Name (SSDT, Package (";
                private const string CsdtPackageHeader = "Name (CSDT, Package (";
                /// <summary>
                /// 10 * 1024 * 1024 = 10,485,760 bytes.
                /// </summary>
                private const uint MaxTableSize = ((uint)10 * 1024) * 1024;
                /// <summary>
                /// The result is an object array holding the signature list and then the source
                /// list, in matching order.
                /// </summary>
                public static object Disassemble(bool definitionBlocksOnly)
                {
                    List<string> signatures = null;
                    List<string> sources = null;
                    bool success = TryDisassemble(definitionBlocksOnly, ref signatures, ref sources);
                    // The loop body returns on its first pass, so this acts as a single check:
                    // failure, or a missing or empty list, gives null.
                    while (!success || signatures == null || signatures.Count == 0 || sources == null || sources.Count == 0)
                    {
                        return null;
                    }
                    return new object[] { signatures, sources };
                }
                private static bool TryDisassemble(bool definitionBlocksOnly, ref List<string> signatures, ref List<string> sources)
                {
                    Interop.AcpiNative.FirmwareTable table = CollectTables();
                    // Gives false only when no firmware table data was gathered; otherwise it
                    // passes on the disassembly outcome.
                    while (table != null)
                    {
                        return DisassembleTables(definitionBlocksOnly, table, ref signatures, ref sources);
                    }
                    return false;
                }
                private static Interop.AcpiNative.FirmwareTable CollectTables()
                {
                    Interop.AcpiNative.FirmwareTable table = Interop.AcpiNative.ReadFirmwareTables();
                    if (table != null)
                    {
                        // Addresses.Count is re-read on each pass because entries are removed here
                        // and inserted by AddLinkedTables.
                        for (int index = 0; index < table.Addresses.Count; index++)
                        {
                            byte[] blob = ReadTable(table.Addresses[index], false);
                            if (blob == null)
                            {
                                // A table that yields no bytes is dropped and index is stepped
                                // back so the next address, now in this slot, is read; Blobs and
                                // Labels have no entry for it yet, so the lists stay aligned.
                                table.Addresses.RemoveAt(index);
                                index--;
                                continue;
                            }
                            table.Blobs.Add(blob);
                            table.Labels.Add(GetSignature(blob));
                            // Receives index by reference and, after an FACP entry, moves it past
                            // the inserted tables so they are not read or expanded again; with
                            // FACP then APIC, the linked tables take slots 1 and 2, index becomes
                            // 2 and APIC, now at 3, is read next.
                            AddLinkedTables(ref table, ref index);
                        }
                    }
                    return table;
                }
                /// <summary>
                /// Reads a table in chunks, passing offset and length by reference to each call,
                /// and joins them; it stops once a successful read leaves offset not above length,
                /// or when a read fails, keeping chunks already read; no bytes gives null.
                /// </summary>
                private static byte[] ReadTable(ulong address, bool definitionBlock)
                {
                    int offset = 0;
                    int length = 0;
                    List<byte> bytes = new List<byte>(0);
                    while (true)
                    {
                        byte[] chunk = null;
                        if (Interop.AcpiNative.ReadTableData(address, definitionBlock, ref offset, ref length, ref chunk))
                        {
                            bytes.AddRange(chunk);
                            if (offset <= length)
                            {
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        break;
                    }
                    if (bytes.Count > 0)
                    {
                        return bytes.ToArray();
                    }
                    return null;
                }
                /// <summary>
                /// Takes the first four bytes as chars; a null blob or one shorter than four bytes
                /// gives null.
                /// </summary>
                private static string GetSignature(byte[] blob)
                {
                    if (blob != null && blob.Length > 3)
                    {
                        char[] chars = { (char)blob[0], (char)blob[1], (char)blob[2], (char)blob[3] };
                        return new string(chars);
                    }
                    return null;
                }
                /// <summary>
                /// Only FACP entries add anything; each linked table is placed right after the
                /// current entry only if it could be read, and index moves onto it.
                /// </summary>
                private static void AddLinkedTables(ref Interop.AcpiNative.FirmwareTable table, ref int index)
                {
                    string signature = table.Labels[index];
                    byte[] fixedTable = table.Blobs[index];
                    switch (signature)
                    {
                        case "FACP":
                            {
                                // Reads the four bytes at offsets 36 to 39 and 40 to 43 as two
                                // addresses, so the FACP blob must be at least 44 bytes long.
                                uint controlAddress = Ԯ.Conversions.Bytes.ToUInt32(fixedTable[36], fixedTable[37], fixedTable[38], fixedTable[39]);
                                uint definitionAddress = Ԯ.Conversions.Bytes.ToUInt32(fixedTable[40], fixedTable[41], fixedTable[42], fixedTable[43]);
                                byte[] control = ReadTable(controlAddress, false);
                                if (control != null)
                                {
                                    index = index + 1;
                                    table.Addresses.Insert(index, controlAddress);
                                    table.Blobs.Insert(index, control);
                                    table.Labels.Insert(index, GetSignature(control));
                                }
                                // The second address is read with definitionBlock set to true,
                                // unlike the first.
                                byte[] definition = ReadTable(definitionAddress, true);
                                if (definition != null)
                                {
                                    index = index + 1;
                                    table.Addresses.Insert(index, definitionAddress);
                                    table.Blobs.Insert(index, definition);
                                    table.Labels.Insert(index, GetSignature(definition));
                                }
                                break;
                            }
                        default:
                            return;
                    }
                }
                private static bool DisassembleTables(bool definitionBlocksOnly, Interop.AcpiNative.FirmwareTable table, ref List<string> signatures, ref List<string> sources)
                {
                    signatures = new List<string>(0);
                    sources = new List<string>(0);
                    // Both the iasl.exe path and the output folder sit under Host.Label/acpi/iASL,
                    // and the output folder is created before any disassembly.
                    string toolFolder = System.IO.Path.Combine(Host.Label, "acpi", "iASL") + System.IO.Path.DirectorySeparatorChar;
                    string compilerPath = toolFolder + "iasl.exe";
                    string outputFolder = toolFolder + "AcpiTables\\";
                    Interop.AcpiTools.ArrayConverter.EnsureFolder(outputFolder);
                    // Entries other than DSDT and SSDT are removed from all three lists at the
                    // same index, with index stepped back so the entry that shifts into the slot
                    // is checked too.
                    if (definitionBlocksOnly)
                    {
                        for (int index = 0; index < table.Blobs.Count; index++)
                        {
                            if (table.Labels[index] == "DSDT" || table.Labels[index] == "SSDT")
                            {
                                continue;
                            }
                            table.Blobs.RemoveAt(index);
                            table.Labels.RemoveAt(index);
                            table.Addresses.RemoveAt(index);
                            index--;
                        }
                    }
                    for (int index = 0; index < table.Blobs.Count; index++)
                    {
                        // An entry that fails to disassemble adds nothing to either list, so
                        // signatures and sources stay paired.
                        string source = DisassembleTable(table.Blobs[index], table.Labels[index], table.Addresses[index], toolFolder, compilerPath, outputFolder);
                        if (source != null)
                        {
                            signatures.Add(table.Labels[index]);
                            sources.Add(source);
                            // Called after each successful entry with index by reference, so it
                            // works on the table list from the current position.
                            ParseSsdtTables(definitionBlocksOnly, ref table, ref signatures, ref sources, ref index, toolFolder, compilerPath, outputFolder);
                        }
                    }
                    // Outside definition-only mode both the Payload and Content disassemblies are
                    // required; if either fails the whole call returns false, even though
                    // per-table results were already collected.
                    if (!definitionBlocksOnly)
                    {
                        string payloadSource = DisassembleTable(table.Payload, table.Signature, table.SecondaryAddress, toolFolder, compilerPath, outputFolder);
                        if (payloadSource == null)
                        {
                            return false;
                        }
                        string contentSource = DisassembleTable(table.Content, table.SignatureName, table.PrimaryAddress, toolFolder, compilerPath, outputFolder);
                        if (contentSource == null)
                        {
                            return false;
                        }
                        // These inserts put Payload first and Content second ahead of the
                        // per-table entries, giving an order such as Signature, SignatureName,
                        // then FACP and so on.
                        signatures.Insert(0, table.Signature);
                        sources.Insert(0, payloadSource);
                        signatures.Insert(1, table.SignatureName);
                        sources.Insert(1, contentSource);
                    }
                    return true;
                }
            }
        }
    }
}
