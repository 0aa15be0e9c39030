/*
 * Two helpers of the CPU hardware layer live here: CpuControlLoader reads CPU control settings
 * from XML through Utilities.Xml.XmlConfigReader, and PreProcessor screens source text against
 * forbidden words. The loader checks attribute sets for required and optional entries, reads a
 * temperature sensor's MSR register and bit field into the shared ConfigRoot.Registers.MsrValues,
 * gathers custom function codes, and parses "EAX/EDX,low,high" field descriptors. PreProcessor
 * first blanks string contents (RemoveQuotes), then strips comments from a string (StripComments)
 * or from a whole stream (ReadSourceLines), and passes the result to IsAllowedLine. Each public
 * entry point resets the shared ErrorMessage first, and LastError exposes it afterwards.
 */
namespace DORDEREX
{
    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CpuControlLoader
            {
                /// <summary>
                /// Public list of twelve attribute names describing a CPU entry, from its name to
                /// its image and free text.
                /// </summary>
                public static readonly string[] CpuFieldNames = {
                "name",
                "codename",
                "bus",
                "dynamic_clock",
                "maximum_clock",
                "stepping",
                "architecture",
                "cache",
                "maximum_temperature",
                "power",
                "image",
                "text"
            };
                /// <summary>
                /// Attribute name sets for multiplier and voltage nodes: the three-name sets pair a
                /// register with a bound and a decode value, and the range sets name only the two
                /// bounds.
                /// </summary>
                private static readonly string[] MultiplierKeys = { "register", "multiplier" };
                private static readonly string[] MinMultiplierKeys = { "register", "minMultiplier", "decodeValue" };
                private static readonly string[] MaxMultiplierKeys = { "register", "maxMultiplier", "decodeValue" };
                private static readonly string[] MultiplierRangeKeys = { "minMultiplier", "maxMultiplier" };
                private static readonly string[] VoltageKeys = { "register", "voltage" };
                private static readonly string[] MinVoltageKeys = { "register", "minVoltage", "decodeValue" };
                private static readonly string[] MaxVoltageKeys = { "register", "maxVoltage", "decodeValue" };
                private static readonly string[] VoltageRangeKeys = { "minVoltage", "maxVoltage" };
                /// <summary>
                /// Eight names that describe a limited value: lower and upper limits, a step, each
                /// with an identifier, plus decode and encode step identifiers.
                /// </summary>
                private static readonly string[] LimitKeys = { "lowerLimit", "lowerLimitId", "upperLimit", "upperLimitId", "step", "stepId", "decodeStepId", "encodeStepId" };
                /// <summary>
                /// Shaped for the optional argument of MatchNodeNames: with a three-name set such
                /// as MinVoltageKeys, register and bound are required and only the third
                /// (decodeValue) may be missing.
                /// </summary>
                private static readonly bool[] RangeFlags = { false, false, true };
                /// <summary>
                /// Plain holder for a CPU entry's flags and texts; nothing in it checks that a Has
                /// flag matches its string.
                /// </summary>
                public class BoundsSettings
                {
                    public bool IsSupported, HasDynamicClock, HasMaximumClock;
                    public string Name, CodeName, VoltageDecodeStep, Stepping;
                    public bool HasCache, HasMaxMultiplier, HasPower, HasText;
                    public string Image, Architecture, Cache, Text;
                }
                /// <summary>
                /// Succeeds only when every attribute whose optional flag is false (or every
                /// attribute, when optional is null) is present. For example, names
                /// MaxMultiplierKeys with RangeFlags and found {"0x198", "EAX,8,15", null} gives
                /// true. values is written only on success, so on false the caller's array is left
                /// untouched.
                /// </summary>
                private static bool MatchNodeNames(Utilities.Xml.XmlConfigReader reader, System.Xml.XmlNode node, string[] names, ref string[] values, bool[] optional)
                //========================================================
                {
                    // Busca todas las ocurrencias de los atributos y verifica
                    // que se cumplan los requisitos de cada uno. Devuelve
                    // el resultado en el parámetro [values]:
                    string[] found = reader.ReadAttributes(node, names);
                    // A null result from ReadAttributes means the node itself is unusable, unlike
                    // a single missing attribute, which shows up as a null entry.
                    if (found == null)
                        return false; // El nodo no es correcto.
                    else if (optional == null)
                    {
                        // No optional flags given: any absent attribute fails the whole node.
                        for (int index = 0; index < found.Length; index++)
                            if (found[index] == null)
                                return false;
                    }
                    else
                        for (int index = 0; index < found.Length; index++)
                            if (found[index] == null && optional[index] == false)
                                return false;
                    // The array from the reader is handed over as is; absent optional attributes
                    // stay null inside it.
                    values = found;
                    return true;
                }
                /// <summary>
                /// Result of a control read: IsValid and IsAvailable are set together, and only
                /// when a decode value is found.
                /// </summary>
                public class CpuControlState
                {
                    public bool IsAvailable, IsValid;
                    public string DecodeValue;
                }
                /// <summary>
                /// Returns false for a malformed definition and true both when a temperature
                /// reading is stored and when none is declared. On success the register number and
                /// bit field go into the shared ConfigRoot.Registers.MsrValues, not into state;
                /// state changes only when a decodeValue is given.
                /// </summary>
                private static bool ReadTemperature(Utilities.Xml.XmlConfigReader reader, System.Xml.XmlNode node, System.Xml.XmlNode context, ref CpuControlState state)
                //=====================================================
                {
                    string[] values;
                    // A missing Sensor child is an error, whereas a Sensor with no Temperature
                    // element is accepted.
                    System.Xml.XmlNode sensor = reader.GetChildNode(node, "Sensor");
                    if (sensor == null)
                        return false;
                    else
                        values = reader.ReadElement(sensor, "Temperature",
                        new string[] { "Status" }, "MSR", new string[] { "register", "value", "decodeValue" });
                    // values[0] is the register, values[1] the "EAX/EDX,low,high" descriptor,
                    // values[2] the optional decode value, in the order of the names passed above.
                    if (values == null)
                        return true; // No se especifica ningún sensor de temperatura.
                    else if (values[0] == null || values[1] == null)
                        return false;
                    else
                    {
                        // The register is stored before the descriptor is checked, so a false
                        // return from the next step can still leave TemperatureRegister changed.
                        ConfigRoot.Registers.MsrValues.TemperatureRegister = Utilities.Conversions.Number.ToUInt32(values[0]);
                        // ParseRegisterPair writes the field kind and both bit positions straight
                        // into the shared MsrValues fields.
                        if (ParseRegisterPair(values[1], ref ConfigRoot.Registers.MsrValues.TemperatureField, ref ConfigRoot.Registers.MsrValues.TemperatureLowBit, ref ConfigRoot.Registers.MsrValues.TemperatureHighBit) == false)
                            return false; // Parámetro del Value no válido.
                        // Without a decode value the reading is stored but state keeps its
                        // previous flags.
                        if (values[2] != null)
                        {
                            state.DecodeValue = values[2];
                            state.IsValid = true;
                            state.IsAvailable = true;
                        }
                        return true;
                    }
                }
                /// <summary>
                /// Collected function codes; the list starts empty and HasFunctions turns true only
                /// once at least one code has been read.
                /// </summary>
                public class CustomFunctions
                {
                    public bool HasFunctions;
                    public System.Collections.Generic.List<string> Functions = new System.Collections.Generic.List<string>(0);
                }
                /// <summary>
                /// Reads Function elements under Custom by index 0, 1, 2 and so on, appending each
                /// code attribute to functions.Functions until the reader returns null. For
                /// example, three Function entries give codes at indices 0 to 2, index 3 yields
                /// null, and the call ends with three new codes and true. Codes are appended, never
                /// cleared, so repeated calls add to the same list.
                /// </summary>
                private static bool ReadCustomFunctions(Utilities.Xml.XmlConfigReader reader, System.Xml.XmlNode node, System.Xml.XmlNode context, ref CustomFunctions functions)
                //================================================
                {
                    System.Xml.XmlNode custom = reader.GetChildNode(node, "Custom");
                    if (custom == null)
                        return false; // El nodo no es válido.
                    else
                    {
                        bool found = false;
                        // The loop has no condition; it ends only through the returns below when a
                        // lookup yields null.
                        for (int index = 0; ; )
                        {
                            System.Xml.XmlNode functionNode = null;
                            // index++ moves to the next Function element for the following pass; a
                            // null code, whether from the end of the list or an entry without
                            // code, stops the scan there.
                            string code = reader.ReadElement(custom, null, "Function", "code", index++, ref functionNode);
                            if (code == null)
                            {
                                // A Custom node with no readable function counts as invalid.
                                if (found == false)
                                    return false;
                                functions.HasFunctions = true;
                                return true;
                            }
                            functions.Functions.Add(code);
                            found = true;
                        }
                    }
                }
                /// <summary>
                /// Matches the name "VALUE" in any letter case; on a match the text becomes a raw
                /// 32-bit number, otherwise both ref values stay as they were and false tells the
                /// caller to try another form.
                /// </summary>
                private static bool ReadValueRegister(string name, string text, ref uint value, ref NHC_DEFINITION.Core.FieldKind kind)
                //==========================================
                {
                    // Comparing lengths first skips the upper-casing for names that cannot match.
                    if (name.Length == "VALUE".Length && name.ToUpper() == "VALUE")
                    {
                        value = Utilities.Conversions.Number.ToUInt32(text);
                        kind = NHC_DEFINITION.Core.FieldKind.Raw;
                        return true;
                    }
                    else
                        return false;
                }
                /// <summary>
                /// Parses "REG,low,high", for example "EAX,8,15", into kind Low, lowBit 8 and
                /// highBit 15. Empty entries are dropped, so "EAX,,8,15" parses the same, and parts
                /// past the third are ignored. The ref values are written as parsing goes, so on a
                /// false return some of them may already be changed.
                /// </summary>
                private static bool ParseRegisterPair(string text, ref NHC_DEFINITION.Core.FieldKind kind, ref int lowBit, ref int highBit)
                //========================================
                {
                    // Fewer than three non-empty parts, such as "EAX,8", fails.
                    string[] parts = text.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (parts == null)
                        return false;
                    else if (parts.Length < 3)
                        return false;
                    else
                    {
                        // The match is exact and case-sensitive, with no trimming: "eax" or " EAX"
                        // is rejected. EAX and EDX hold the low and high 32 bits of a
                        // model-specific register as read by RDMSR.
                        if (parts[0] == "EAX")
                            kind = NHC_DEFINITION.Core.FieldKind.Low;
                        else if (parts[0] == "EDX")
                            kind = NHC_DEFINITION.Core.FieldKind.High;
                        else
                            return false;
                        lowBit = Utilities.Conversions.Number.ToInt32(parts[1]);
                        highBit = Utilities.Conversions.Number.ToInt32(parts[2]);
                        // Each bit position must fit a 32-bit half, so 31 is the highest accepted
                        // value.
                        if (lowBit > 31)
                            return false;
                        else if (highBit > 31)
                            return false;
                        else
                            return true;
                    }
                }

            }
            /// <summary>
            /// TOOLS
            /// </summary>
            public static partial class PreProcessor
            {
                /// <summary>
                /// Message of the last failed check; every Validate call resets it to null first.
                /// </summary>
                public static string LastError
                { get { return ErrorMessage; } }
                /// <summary>
                /// Builds a localized message from the text for the given key, a space and the
                /// offending word.
                /// </summary>
                private static string FormatKeywordError(string keyword)
                {
                    return Language.GetText("ERROR_COMPILER_KEYWORD_NOT_ALLOWED") + " " + keyword;
                }
                private static string FormatNamespaceError(string name)
                {
                    return Language.GetText("ERROR_COMPILER_NAMESPACE_NOT_ALLOWED") + " " + name;
                }
                /// <summary>
                /// The name is shown with a "System." prefix, so "IO.File" is reported as
                /// "System.IO.File".
                /// </summary>
                private static string FormatSystemMemberError(string name)
                {
                    return Language.GetText("ERROR_COMPILER_SYSTEM_MEMBER_NOT_ALLOWED") + " System." + name;
                }
                /// <summary>
                /// Cleans a string from a code line to get a precompilation text form. Deletes comments.
                /// Returns false if the code includes some unallowed keyword.
                /// </summary>
                public static bool ValidateSource(string source)
                {
                    // Reset first so a stale message from an earlier call is never reported with
                    // this result.
                    ErrorMessage = null;
                    // Empty or null source has nothing to reject.
                    if (source == null || source.Length == 0)
                        return true;
                    // A null result means stripping threw; the call then fails with ErrorMessage
                    // still null.
                    string line = StripComments(source);
                    if (line == null)
                        return false;
                    // Text that was only comments ends up empty and passes without further checks.
                    if (line != "")
                        return IsAllowedLine(line);
                    return true;
                }
                /// <summary>
                /// Reads a text reader and cleans all the comments. A file can be 
                /// considered as a whole block without line separations. This function returns false if
                /// the code includes some unallowed keyword.
                /// </summary>
                public static bool ValidateStream(System.IO.StreamReader reader)
                {
                    // A null reader or base stream is treated as nothing to check and passes.
                    ErrorMessage = null;
                    if (reader != null && reader.BaseStream != null)
                    {
                        // The whole stream is cleaned into one text, which is checked as a single
                        // block.
                        string text = ReadSourceLines(reader);
                        if (text == null)
                            return false;
                        if (text != "")
                            return IsAllowedLine(text);
                    }
                    return true;
                }
                private static string StripComments(string text)
                //=============================================
                {
                    int lineStart, lineEnd, blockStart, blockEnd;
                    try
                    {
                        // String contents are blanked first, so comment marks inside strings are
                        // gone; RemoveQuotes leaves comments as they are.
                        text = RemoveQuotes(text);
                        // Each pass removes the earliest comment found and rescans, until no
                        // opening mark is left.
                        while (true)
                        {
                            // A "//" cuts off the rest of its line.
                            lineStart = Utilities.Text.StringHelper.IndexOf(text, "//");
                            // "#region" is taken as a line comment only once no "//" remains in
                            // the text.
                            if (lineStart == -1)
                                lineStart = Utilities.Text.StringHelper.IndexOf(text, "#region");
                            blockStart = Utilities.Text.StringHelper.IndexOf(text, "/*");
                            if (lineStart != -1 && (lineStart < blockStart || blockStart == -1))
                            //-----------------------------------------------------------------
                            {
                                // Comentario de línea.
                                lineEnd = Utilities.Text.StringHelper.IndexOf(text, "\n", lineStart);
                                // The removal stops before the newline, so the line break itself
                                // stays; with no newline the rest of the text goes.
                                text = text.Remove(lineStart, (lineEnd == -1 ? text.Length : lineEnd) - lineStart);
                                continue;
                            }
                            if (blockStart == -1)
                                break;
                            blockEnd = Utilities.Text.StringHelper.IndexOf(text, "*/", blockStart + 2);
                            if (blockEnd > blockStart)
                            {
                                text = text.Remove(blockStart, blockEnd - blockStart + 2);
                                continue;
                            }
                            // An unclosed block runs to the end of the text, and nothing after it
                            // is left to scan.
                            text = text.Remove(blockStart, text.Length - blockStart);
                            break;
                        }
                        return text;
                    }
                    catch
                    {
                        return null;
                    }
                }
                private static string ReadSourceLines(System.IO.StreamReader reader)
                //========================================================
                {
                    bool pending = false;
                    string line = null;
                    int lineStart, blockStart, blockEnd;
                    try
                    {
                        // The stream length is used only as the builder's starting capacity.
                        System.Text.StringBuilder builder = new System.Text.StringBuilder((int)reader.BaseStream.Length);
                        // Reading starts from the beginning of the stream whatever its current
                        // position.
                        reader.BaseStream.Position = 0L;
                        while (true)
                        {
                            // When leftover text is pending, no new line is read and the leftover
                            // goes through the same checks.
                            if (pending == false)
                            {
                                line = reader.ReadLine();
                                if (line == null)
                                    break;
                                else if (line.Length == 0)
                                    continue;
                            }
                            pending = false;
                            // String contents are blanked first, so comment marks inside strings
                            // are gone.
                            line = RemoveQuotes(line);
                            // Each line is cleaned on its own, so quotes are matched within a line
                            // only.
                            lineStart = Utilities.Text.StringHelper.IndexOf(line, "//");
                            if (lineStart == -1)
                                lineStart = Utilities.Text.StringHelper.IndexOf(line, "#region");
                            if (lineStart == -1)
                                lineStart = Utilities.Text.StringHelper.IndexOf(line, "#endregion");
                            blockStart = Utilities.Text.StringHelper.IndexOf(line, "/*");
                            // Text before the line comment is kept, and the rest of the line goes.
                            if (lineStart != -1 && (lineStart < blockStart || blockStart == -1))
                            {
                                // Comentario de línea.
                                builder.AppendLine(line.Remove(lineStart, line.Length - lineStart));
                                continue;
                            }
                            if (blockStart == -1)
                            {
                                builder.AppendLine(line);
                                continue;
                            }
                            builder.AppendLine(line.Remove(blockStart, line.Length - blockStart));
                            line = line.Remove(0, blockStart + 2);
                            if (line.Length == 0)
                            {
                                line = reader.ReadLine();
                                if (line == null)
                                    break;
                            }
                            blockEnd = Utilities.Text.StringHelper.IndexOf(line, "*/");
                            while (blockEnd == -1)
                            {
                                line = reader.ReadLine();
                                if (line == null)
                                    break;
                                blockEnd = Utilities.Text.StringHelper.IndexOf(line, "*/");
                            }
                            if (line == null)
                                break;
                            line = line.Remove(0, blockEnd + 2);
                            pending = line.Length != 0;
                        }
                        // The position is rewound again so the caller's stream is left at its
                        // start.
                        reader.BaseStream.Position = 0L;
                        return builder.ToString();
                    }
                    catch
                    {
                        return null;
                    }
                }
                /// <summary>
                /// Blanks the characters inside string and char literals, keeping the quote marks,
                /// so words inside literals are not checked. Text shorter than three characters or
                /// without any double quote is returned unchanged, so char literals alone are not
                /// blanked.
                /// </summary>
                private static string RemoveQuotes(string text)
                //================================
                {
                    // At least three characters are needed for a quote, a character and a closing
                    // quote.
                    if (text.Length >= 3)
                        if (Utilities.Text.StringHelper.IndexOf(text, "\"") >= 0)
                        //-----------------------------------
                        {
                            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
                            char quoted = '\0';
                            bool verbatim = false;
                            // quoted holds the opening quote while inside a literal and '\0'
                            // outside; only characters outside literals, the quote marks and
                            // ending newlines are copied.
                            for (int index = 0; index < text.Length; index++)
                                if (quoted == '\0' && text[index] == '/' && index + 1 < text.Length && (text[index + 1] == '/' || text[index + 1] == '*'))
                                {
                                    // A comment is kept as it is, up to the end of its line or
                                    // its closing mark, so a quote in it opens no string.
                                    int end = text[index + 1] == '/' ? text.IndexOf('\n', index) : text.IndexOf("*/", index + 2, System.StringComparison.Ordinal) + 1;
                                    end = end > 0 ? end : text.Length - 1;
                                    builder.Append(text, index, end - index + 1);
                                    index = end;
                                }
                                else if (quoted != '\0' && verbatim == false && text[index] == '\\')
                                    index++; // An escaped character, such as \", ends nothing.
                                else if (quoted == '\0' ? text[index] == '"' || text[index] == '\'' : text[index] == quoted || text[index] == '\n' && verbatim == false)
                                {
                                    // The quote characters are kept and only the characters
                                    // between them are dropped. For example, x="abc"; becomes
                                    // x="";, so keywords inside strings are not checked. Char
                                    // literals such as '"' are treated alike; a @"..." string
                                    // (whose "" reopens it) takes no escapes, and any other
                                    // ends at the end of its line.
                                    if (quoted == '\0')
                                        verbatim = text[index] == '"' && index > 0 && (text[index - 1] == '@' || verbatim && text[index - 1] == '"');
                                    // Toggles between outside and inside; a newline that ends a
                                    // regular literal is copied, so line breaks survive.
                                    quoted = quoted == '\0' ? text[index] : '\0';
                                    builder.Append(text[index]);
                                }
                                else if (quoted == '\0')
                                    builder.Append(text[index]);
                            text = builder.ToString();
                        }
                    return text;
                }
                /// <summary>
                /// The three checks run in order and the first one returning false rejects the
                /// text.
                /// </summary>
                private static bool IsAllowedLine(string line)
                //===============
                {
                    if (ContainsReservedWord(line) == false) return false;
                    if (HasForbiddenPrefix(line) == false) return false;
                    if (UsesSystemType(line) == false) return false;
                    return true;
                }
            }
        }
    }
}
