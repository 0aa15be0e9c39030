/*
 * Finds the tables listed in the name package of a disassembled SSDT and adds each one that can be
 * fetched and disassembled. ParseSsdtTables scans the newest text in the labels/texts lists and
 * parses name, address and length triples. For each valid triple it calls ReadTable and then
 * DisassembleTable. DisassembleTable writes the blob to a .bin file, runs the compiler with -d as
 * a child process and reads back the .dsl text. A null from either call skips the table; a success
 * is inserted into the FirmwareTable lists after index and appended to labels and texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class AcpiTools
        {
            public static partial class IaslDriver
            {
                /// <summary>
                /// Returns the disassembled text, or null when the compiler runs past the timeout,
                /// exits nonzero, leaves no .dsl file or any step throws. The .bin and .dsl files
                /// stay in outputFolder after the call.
                /// </summary>
                private static string DisassembleTable(byte[] data, string name, ulong address, string workingDirectory, string compilerPath, string outputFolder)
                {
                    string result = null;

                    try
                    {
                        // The address is appended so that tables with the same name at different
                        // addresses get distinct files. Example: "CPU0IST" at 0x7AB3F018 becomes
                        // "CPU0IST_000000007AB3F018", padded to 16 uppercase hex digits.
                        name = string.Concat(name, "_", string.Format("{0:X16}", address));

                        string binaryName = string.Concat(name, ".bin");
                        string sourceName = string.Concat(name, ".dsl");
                        // outputFolder is joined by plain concatenation, so it must already end
                        // with a path separator.
                        string binaryPath = string.Concat(outputFolder, binaryName);
                        string sourcePath = string.Concat(outputFolder, sourceName);

                        // Overwrites any file left by an earlier run for the same name and
                        // address.
                        File.WriteAllBytes(binaryPath, data);
                        // Gives up the rest of this thread's time slice before the compiler is
                        // launched.
                        Thread.Sleep(0);

                        // The path is quoted so that a folder containing spaces reaches the
                        // compiler as one argument.
                        string arguments = string.Concat("-d \"", binaryPath, "\"");

                        ProcessStartInfo startInfo = new ProcessStartInfo(compilerPath, arguments);
                        // With UseShellExecute off, the executable is started directly, so
                        // WorkingDirectory and CreateNoWindow apply to it. Output is not
                        // redirected, so no pipe has to be drained while waiting.
                        startInfo.UseShellExecute = false;
                        startInfo.RedirectStandardError = false;
                        startInfo.RedirectStandardOutput = false;
                        startInfo.CreateNoWindow = true;
                        startInfo.WorkingDirectory = workingDirectory;

                        Process process = Process.Start(startInfo);

                        // Waits at most 60000 ms (one minute); false means the compiler is still
                        // running.
                        bool exited = process.WaitForExit(60000);

                        if (exited)
                        {
                            // Only exit code 0 counts as success. The text is then read from the
                            // .dsl path built beside the .bin with the same base name.
                            if (process.ExitCode == 0)
                            {
                                if (File.Exists(sourcePath))
                                {
                                    result = File.ReadAllText(sourcePath);
                                }
                                else
                                {
                                    result = null;
                                }
                            }
                            else
                            {
                                result = null;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Kill can throw if the process ends on its own in the meantime.
                                // The error is swallowed so the timeout is still reported and null
                                // returned.
                                process.Kill();
                            }
                            catch
                            {
                            }

                            // Passes a message key rather than literal text, together with
                            // Ӥ.Ԁ.ԉ.Ԋ.
                            Ӥ.Ԁ.Ԉ("ACPI_OBJECT_EXPLORER_IASL_NOT_RESPONDING", Ӥ.Ԁ.ԉ.Ԋ);

                            result = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // File and process errors are reported by their message and become null,
                        // so the caller sees a failed table instead of an exception.
                        Ӥ.Ԁ.Ԉ(ex.Message, Ӥ.Ԁ.ԉ.Ӕ);
                        result = null;
                    }

                    return result;
                }

                /// <summary>
                /// labels and texts must be non-empty, or the indexing below throws. The scan works
                /// only on their last entries, which are the table just disassembled.
                /// </summary>
                private static void ParseSsdtTables(bool option, ref Interop.AcpiNative.FirmwareTable table, ref List<string> labels, ref List<string> texts, ref int index, string workingDirectory, string compilerPath, string outputFolder)
                {
                    // Captured once, so tables appended during this call are not themselves
                    // scanned here.
                    string lastLabel = labels[labels.Count - 1];
                    string lastText = texts[texts.Count - 1];

                    // Any other label returns without changing anything.
                    if (lastLabel == "SSDT")
                    {
                        int position = 0;

                        // position turns -1 only when neither header is found after start, which
                        // ends the loop.
                        while (position >= 0)
                        {
                            int start = position;

                            // The code treats -1 from aob as not found. The CSDT header is
                            // searched only when no SSDT header follows start.
                            position = Ԯ.ԭ.StringHelper.aob(lastText, "Name (SSDT, Package (", start);

                            if (position == -1)
                            {
                                position = Ԯ.ԭ.StringHelper.aob(lastText, "Name (CSDT, Package (", start);
                            }

                            if (position >= 0)
                            {
                                // Both headers are 21 characters long, so this skip is correct for
                                // either. The extra 1 steps one more character before searching
                                // for the opening brace.
                                position = position + "Name (SSDT, Package (".Length + 1;

                                int open = Ԯ.ԭ.StringHelper.aob(lastText, "{", position);

                                if (open > 0)
                                {
                                    // Skips the brace so the package body starts after it.
                                    open++;

                                    int close = Ԯ.ԭ.StringHelper.aob(lastText, "})", open);

                                    if (close > 0)
                                    {
                                        // The next search resumes just past this package. If no
                                        // brace or "})" is found, position stays past the header
                                        // and the loop moves on.
                                        position = close + 1;

                                        string package = lastText.Substring(open, close - open);

                                        if (package.Length > 0)
                                        {
                                            // Example body: "CPU0IST ", 0x7AB3F018, 0x000004BA
                                            // splits into three entries forming one triple.
                                            string[] entries = package.Split(Interop.AcpiTools.IaslDriver.CommaSeparators, StringSplitOptions.RemoveEmptyEntries);

                                            if (entries.Length >= 3)
                                            {
                                                // A count that is not a multiple of three discards
                                                // the whole package rather than guessing the
                                                // alignment.
                                                if (entries.Length % 3 == 0)
                                                {
                                                    int entry = 0;

                                                    while (entry < entries.Length)
                                                    {
                                                        string tableName = entries[entry].Trim(Interop.AcpiTools.IaslDriver.TrimChars);
                                                        string addressText = entries[entry + 1].Trim(Interop.AcpiTools.IaslDriver.TrimChars);
                                                        string lengthText = entries[entry + 2].Trim(Interop.AcpiTools.IaslDriver.TrimChars);

                                                        // Advanced before the checks so that each continue
                                                        // below moves on to the next triple.
                                                        entry = entry + 3;

                                                        ulong address = 0;
                                                        int length = 0;

                                                        // A valid name needs a quote pair around at least
                                                        // one character.
                                                        if (tableName.Length <= 2)
                                                        {
                                                            continue;
                                                        }

                                                        if ((tableName[0] != '"') || (tableName[tableName.Length - 1] != '"'))
                                                        {
                                                            continue;
                                                        }

                                                        // Quotes are stripped and then inner padding
                                                        // trimmed, so "CPU0IST " becomes CPU0IST.
                                                        tableName = tableName.Substring(1, tableName.Length - 2);
                                                        tableName = tableName.Trim(Interop.AcpiTools.IaslDriver.TrimChars);

                                                        if (tableName.Length < 1)
                                                        {
                                                            continue;
                                                        }

                                                        if (addressText.Length <= 2)
                                                        {
                                                            continue;
                                                        }

                                                        // Only a lowercase 0x prefix is accepted; other
                                                        // forms skip the triple.
                                                        if (!addressText.StartsWith("0x"))
                                                        {
                                                            continue;
                                                        }

                                                        addressText = addressText.Substring(2, addressText.Length - 2);

                                                        try
                                                        {
                                                            // Non-hex characters or more than 16 digits throw
                                                            // and skip the triple.
                                                            address = Convert.ToUInt64(addressText, 16);
                                                        }
                                                        catch
                                                        {
                                                            continue;
                                                        }

                                                        if (lengthText.Length <= 2)
                                                        {
                                                            continue;
                                                        }

                                                        if (!lengthText.StartsWith("0x"))
                                                        {
                                                            continue;
                                                        }

                                                        lengthText = lengthText.Substring(2, lengthText.Length - 2);

                                                        try
                                                        {
                                                            // Base-16 parsing reads the value as two's
                                                            // complement. "FFFFFFFF" yields -1, which the length
                                                            // > 0 test rejects, and more than 8 digits throws.
                                                            length = Convert.ToInt32(lengthText, 16);
                                                        }
                                                        catch
                                                        {
                                                            continue;
                                                        }

                                                        if (address != 0)
                                                        {
                                                            // 10485760 is 10 × 1024 × 1024. The length is only
                                                            // range-checked and is not passed on; 0x4BA = 1210
                                                            // passes.
                                                            if ((length > 0) && (length < 10485760L))
                                                            {
                                                                // Only the address is passed, with true. A null
                                                                // result skips the table.
                                                                byte[] data = Interop.AcpiTools.IaslDriver.ReadTable(address, true);

                                                                if (data != null)
                                                                {
                                                                    string text = Interop.AcpiTools.IaslDriver.DisassembleTable(data, tableName, address, workingDirectory, compilerPath, outputFolder);

                                                                    if (text != null)
                                                                    {
                                                                        // Increment before inserting so that each new table
                                                                        // lands directly after the current one, and several
                                                                        // tables from one package keep their listed order.
                                                                        // labels and texts hold only the tables that
                                                                        // disassembled, ending with the current one, so the
                                                                        // new table is appended there. On return, index
                                                                        // points at the last table inserted.
                                                                        index = index + 1;

                                                                        table.Addresses.Insert(index, address);
                                                                        table.Blobs.Insert(index, data);
                                                                        // table.Labels takes the signature read from the
                                                                        // blob, while labels below gets the name given in
                                                                        // the package.
                                                                        table.Labels.Insert(index, Interop.AcpiTools.IaslDriver.GetSignature(data));

                                                                        labels.Add(tableName);
                                                                        texts.Add(text);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Removes line breaks, spaces and tabs from both ends of each package entry and
                /// name.
                /// </summary>
                private static readonly char[] TrimChars = new char[] { '\r', '\n', ' ', '\t' };
                private static readonly char[] CommaSeparators = new char[] { ',' };
            }
        }
    }
}
