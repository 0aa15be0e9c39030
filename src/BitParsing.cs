/*
 * Turns a raw 32-bit value into a list of named bit fields, driven by Decode entries read through
 * an XML config reader. ReadBitFields walks those entries in order and drops any that lack a bit
 * spec or name or whose condition fails. For each kept entry it uses BitRangeParser to cut out the
 * field's bits and format them, and can also map the bits to text through a named decode table or
 * a four-character ASCII rendering. BitRangeParser parses decimal or hex numbers, extracts a
 * single bit or an inclusive bit range, evaluates comparison conditions, and resolves
 * register-prefixed specs against the four words of a CPUID result.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using GARVETRA_DEFINITION = NHC_DEFINITION;

namespace DORDEREX
{
    public static partial class Hardware
    {
        public static partial class CpuProbe
        {
            public static partial class BitParsing
            {
                /// <summary>
                /// The tag order is fixed: ReadBitFields reads the returned array by position, so
                /// index 0 is the bit spec, 1 the name, 2 the description, 3 the decode selector
                /// and 4 the condition.
                /// </summary>
                private static string[] BitFieldTags = new string[] { "bit", "name", "description", "ValueDecode", "condition" };

                /// <summary>
                /// Builds one BitFieldInfo per usable Decode entry under node, evaluated against
                /// value. decodeNames and decodeNodes are parallel lists: a name at position l
                /// selects the table node at the same position. Returns null rather than an empty
                /// list when no entry survives.
                /// </summary>
                private static List<GARVETRA_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo> ReadBitFields(Common.Xml.XmlConfigReader reader, XmlNode node, uint value, List<string> decodeNames, List<XmlNode> decodeNodes)
                {
                    int index;
                    string[] strArrayNode;
                    bool bConTrue;
                    GARVETRA_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo tResult;
                    uint uBits;
                    string strInput, strOutput;
                    bool bFound;

                    List<GARVETRA_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo> liResult = null;

                    // There is no upper bound; the loop ends only when the reader returns null for
                    // the next index.
                    for (index = 0; ; index++)
                    {
                        XmlNode itemNode = null;

                        strArrayNode = reader.Read(node, null, "Decode", BitFieldTags, index, ref itemNode);
                        if (strArrayNode == null) break;

                        // A field needs both a bit spec and a name, so entries with either one
                        // null or empty are skipped without ending the scan.
                        if (strArrayNode[0] == null || strArrayNode[1] == null) continue;
                        if (strArrayNode[0].Length == 0 || strArrayNode[1].Length == 0) continue;

                        // An entry with no condition always applies; a condition is tested against
                        // the whole value, not against the extracted field.
                        bConTrue = true;
                        if (strArrayNode[4] != null)
                            bConTrue = BitRangeParser.EvaluateCondition(strArrayNode[4], value);
                        if (bConTrue == false) continue;

                        tResult = new GARVETRA_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo();
                        tResult.Bit = strArrayNode[0];
                        tResult.Name = strArrayNode[1];
                        tResult.Description = strArrayNode[2];

                        // For example, spec "7:4" on value 0xAB gives 10, so Value becomes "10"
                        // and HexValue "0x0000000A".
                        uBits = BitRangeParser.ExtractBits(tResult.Bit, value);
                        tResult.Value = uBits.ToString();
                        tResult.HexValue = "0x" + string.Format("{0:X8}", uBits);

                        if (strArrayNode[3] != null)
                        {
                            // The literal selector "string" bypasses the decode tables and renders
                            // the extracted bits as four characters.
                            if (strArrayNode[3] == "string")
                                tResult.Value = BitRangeParser.ToAsciiString(uBits);
                            else if (decodeNames != null)
                            {
                                // Only the first decode table whose name equals the selector is
                                // used, because of the break at the end of this body; a selector
                                // with no matching name leaves Value and HexValue unchanged.
                                for (int l = 0; l < decodeNames.Count; l++)
                                {
                                    if (decodeNames[l] != strArrayNode[3]) continue;

                                    bFound = false;
                                    strOutput = null;
                                    // Scans the table's Value children in order and takes the
                                    // output of the first one whose input parses to the extracted
                                    // bits. An input that fails to parse counts as 0.
                                    for (int p = 0; ; p++)
                                    {
                                        XmlNode valueNode = null;
                                        strInput = reader.Read(decodeNodes[l], null, "Value", "intput", p, ref valueNode);
                                        if (strInput == null) break;
                                        if (BitRangeParser.ParseNumber(strInput) != uBits) continue;
                                        strOutput = reader.Read(decodeNodes[l], null, "Value", "output", p, ref valueNode);
                                        bFound = true;
                                        break;
                                    }

                                    // If no Value child matched, the table's Default output is
                                    // used. This may itself be null if the table has no default.
                                    if (bFound == false)
                                        strOutput = reader.Read(decodeNodes[l], null, "Default", "output");

                                    // The decoded text fills an empty description. Otherwise it is
                                    // appended in parentheses to both the decimal and hex forms,
                                    // for example "10   (text)".
                                    if (tResult.Description == null || tResult.Description == "")
                                        tResult.Description = strOutput;
                                    else
                                    {
                                        tResult.Value = tResult.Value + "   (" + strOutput + ")";
                                        tResult.HexValue = tResult.HexValue + "   (" + strOutput + ")";
                                    }
                                    break;
                                }
                            }
                        }

                        // The list is created only on the first successful entry, which is why the
                        // caller gets null when nothing matched.
                        if (liResult == null)
                            liResult = new List<GARVETRA_DEFINITION.FeatureSet.FeatureFunction.RegisterInfo.BitFieldInfo>();
                        liResult.Add(tResult);
                    }
                    return liResult;
                }

                internal static partial class BitRangeParser
                {
                    /// <summary>
                    /// Accepts decimal or hex digits with optional underscore separators. A
                    /// trailing h or H, or a leading lowercase 0x, selects hex. For example, "1F_h"
                    /// becomes "1F" and then 31.
                    /// </summary>
                    public static uint ParseNumber(string text)
                    {
                        uint u;
                        bool hexFlag = false;
                        text = text.Replace("_", "");

                        if (text.EndsWith("h"))
                        {
                            hexFlag = true;
                            text = text.Remove(text.Length - 1, 1);
                        }
                        else if (text.EndsWith("H"))
                        {
                            hexFlag = true;
                            text = text.Remove(text.Length - 1, 1);
                        }
                        else if (text.StartsWith("0x"))
                        {
                            hexFlag = true;
                            text = text.Remove(0, 2);
                        }

                        // Any conversion failure yields 0, so callers cannot tell a malformed
                        // number from a literal zero.
                        try
                        {
                            if (hexFlag)
                                u = Convert.ToUInt32(text, 16);
                            else
                                u = Convert.ToUInt32(text);
                        }
                        catch { u = 0; }

                        return u;
                    }


                    /// <summary>
                    /// Returns one bit when the spec has no colon. Otherwise it returns the
                    /// inclusive range between the two numbers, shifted down to bit 0, in either
                    /// order. Null, empty or unparsable specs give 0.
                    /// </summary>
                    public static uint ExtractBits(string text, uint value)
                    {
                        int _s, _e;
                        int bitNumber;
                        uint uRsult = 0;
                        int length;
                        string[] strArray;

                        if (text == null)
                            return 0;
                        else if (text.Length == 0)
                            return 0;

                        if (!Common.Text.StringHelper.Contains(text, ":"))
                        {
                            try
                            {
                                bitNumber = (int)ParseNumber(text);
                                // ParseNumber returns uint, so a value of 2^31 or more becomes
                                // negative after the cast; both that case and anything above 31
                                // give 0 instead of shifting.
                                if (bitNumber < 0 || bitNumber > 31)
                                    uRsult = 0;
                                else
                                    uRsult = value >> bitNumber & 1;
                            }
                            catch { uRsult = 0; }

                            return uRsult;
                        }

                        // The first part is treated as one end of the range and the second as the
                        // other; any parts after the second are ignored.
                        strArray = text.Split(new char[] { ':' });
                        if (strArray.Length < 2)
                            return 0;

                        try
                        {
                            _e = (int)ParseNumber(strArray[0]);
                            _s = (int)ParseNumber(strArray[1]);

                            if (_e == _s)
                                uRsult = 0;
                            else if (_e > _s)
                            {
                                // For "7:4", length is 4, so the value is shifted right by 4 and
                                // masked with 0xF.
                                length = _e - _s + 1;
                                if (length > 32 || _e < 0)
                                    uRsult = 0;
                                else
                                    uRsult = value >> _s & BuildMask(length);
                            }
                            else
                            {
                                // A spec written low-first, such as "4:7", takes this branch and
                                // yields the same field as "7:4".
                                length = _s - _e + 1;
                                if (length > 32 || _e < 0)
                                    uRsult = 0;
                                else
                                    uRsult = value >> _e & BuildMask(length);
                            }
                        }
                        catch { uRsult = 0; }

                        return uRsult;
                    }


                    /// <summary>
                    /// Sets the low width bits, so width 4 gives 0xF and width 32 gives 0xFFFFFFFF.
                    /// Building the mask bit by bit avoids (1u &lt;&lt; 32) - 1, which in C# is 0
                    /// because shift counts are taken modulo 32.
                    /// </summary>
                    private static uint BuildMask(int width)
                    {
                        int b;
                        uint uRsult = 0;

                        for (b = 0; b < width; b++)
                            uRsult |= (uint)1 << b;

                        return uRsult;
                    }


                    /// <summary>
                    /// Reads the value as four characters, least significant byte first. Any byte
                    /// below space becomes a space, so 0x00434241 gives "ABC ".
                    /// </summary>
                    public static string ToAsciiString(uint value)
                    {
                        char[] a = new char[4];
                        int i;
                        string r;

                        a[0] = (char)(byte)value;
                        a[1] = (char)(byte)(value >> 8);
                        a[2] = (char)(byte)(value >> 16);
                        a[3] = (char)(byte)(value >> 24);

                        for (i = 0; i < 4; i++)
                        {
                            if (a[i] >= ' ')
                                continue;

                            a[i] = ' ';
                        }

                        r = new string(a);
                        return r;
                    }


                    /// <summary>
                    /// Maps a register prefix in the spec to a BitLevel. It returns 0 when no
                    /// prefix matches, and ResolveRegisterBits treats 0 as no register.
                    /// </summary>
                    private static BitLevel GetRegisterKind(string text)
                    {
                        if (Common.Text.StringHelper.Contains(text, "EAX#"))
                            return BitLevel.Eax;
                        else if (text.StartsWith("EBX#"))
                            return BitLevel.Ebx;
                        else if (text.StartsWith("ECX#"))
                            return BitLevel.Ecx;
                        else if (text.StartsWith("EDX#"))
                            return BitLevel.Edx;

                        return 0;
                    }


                    /// <summary>
                    /// Resolves a spec such as "ECX#bit#3" by choosing the matching word of the
                    /// CPUID result and extracting the bits after "bit#". It returns 0 when the
                    /// register or the "bit#" marker is missing.
                    /// </summary>
                    public static int ResolveRegisterBits(string text, CpuProbe.CpuidResult cpuid)
                    {
                        uint uV = 0;
                        int idx;
                        string strBits;

                        BitLevel enumRegister = GetRegisterKind(text);
                        if (enumRegister == 0)
                            return 0;

                        switch (enumRegister)
                        {
                            case BitLevel.Eax:
                                uV = cpuid.FirstWord;
                                break;
                            case BitLevel.Ebx:
                                uV = cpuid.SecondWord;
                                break;
                            case BitLevel.Ecx:
                                uV = cpuid.ThirdWord;
                                break;
                            case BitLevel.Edx:
                                uV = cpuid.FourthWord;
                                break;
                        }

                        // Everything after the marker is the bit spec, with spaces removed so that
                        // "bit# 7 : 4" parses like "7:4".
                        idx = Common.Text.StringHelper.IndexOf(text, "bit#");
                        if (idx == -1)
                            return 0;

                        strBits = text.Substring(idx + 4, text.Length - (idx + 4));
                        strBits = strBits.Replace(" ", "");
                        return (int)ExtractBits(strBits, uV);
                    }


                    /// <summary>
                    /// Splits text around a comparison operator into two operands using
                    /// ParseBitSpec and compares them. It returns false when no operator is found
                    /// or ParseBitSpec reports failure.
                    /// </summary>
                    public static bool EvaluateCondition(string text, uint value)
                    {
                        uint a1 = 0;
                        uint a0_ = 0;

                        // Two-character operators are tested before single-character ones because
                        // ">=" also contains ">" and "=", and "==" also contains "=". Testing "="
                        // first would misread those conditions.
                        if (Common.Text.StringHelper.Contains(text, "=="))
                        {
                            if (ParseBitSpec(text, "==", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 == a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, "!="))
                        {
                            if (ParseBitSpec(text, "!=", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 != a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, ">="))
                        {
                            if (ParseBitSpec(text, ">=", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 >= a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, "<="))
                        {
                            if (ParseBitSpec(text, "<=", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 <= a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, ">"))
                        {
                            if (ParseBitSpec(text, ">", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 > a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, "<"))
                        {
                            if (ParseBitSpec(text, "<", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 < a0_;
                        }
                        else if (Common.Text.StringHelper.Contains(text, "="))
                        {
                            if (ParseBitSpec(text, "=", ref a1, ref a0_, value) == false)
                                return false;

                            return a1 == a0_;
                        }

                        return false;
                    }
                }
            }
        }
    }
}
