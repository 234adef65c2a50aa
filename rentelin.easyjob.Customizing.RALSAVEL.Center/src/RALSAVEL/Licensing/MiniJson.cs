/*
 * Parse moves one position index, passed by ref, through recursive readers. ReadValue looks at the
 * first non-blank character and hands off to the object, array, string, number or literal reader,
 * each of which moves pos past what it read. Parse then allows only whitespace after the value.
 * Write recurses through WriteValue and picks the JSON form from each value's runtime type. No
 * state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RALSAVEL.Licensing
{
    // A small JSON reader and writer for license payloads and the license server's answers.
    //
    //   objects -> Dictionary<string, object> (member order kept), arrays -> List<object>,
    //   every number -> double, plus string, bool and null.
    //
    // Malformed text throws FormatException. Write gives the compact, normalised form that
    // CreateKey signs, so Write(Parse(Write(x))) is Write(x).
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            // A null text throws FormatException here, so callers only need to catch
            // FormatException for any bad input.
            if (json == null) throw new FormatException("no JSON text.");
            int pos = 0;
            object value = ReadValue(json, ref pos);
            SkipWhitespace(json, ref pos);
            // For "1 2", ReadValue stops at the '2' with pos 2, not 3, so this throws instead of
            // ignoring the rest.
            if (pos != json.Length) throw new FormatException("unexpected text after the JSON value at position " + pos + ".");
            return value;
        }

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Reading.
        // -----------------------------------------------------------------

        private static object ReadValue(string s, ref int pos)
        {
            SkipWhitespace(s, ref pos);
            // Empty or blank text ends here, so Parse("") throws FormatException rather than
            // reading past the end.
            if (pos >= s.Length) throw new FormatException("the JSON text ends too early.");
            char c = s[pos];
            if (c == '{') return ReadObject(s, ref pos);
            if (c == '[') return ReadArray(s, ref pos);
            if (c == '"') return ReadString(s, ref pos);
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(s, ref pos);
            // Word compares only the literal's own characters, so "trueX" reads true and leaves
            // pos on 'X', where the caller's check for ',', a closing bracket or the end throws.
            if (Word(s, ref pos, "true")) return true;
            if (Word(s, ref pos, "false")) return false;
            if (Word(s, ref pos, "null")) return null;
            throw new FormatException("unexpected character '" + c + "' at position " + pos + ".");
        }

        private static Dictionary<string, object> ReadObject(string s, ref int pos)
        {
            var result = new Dictionary<string, object>();
            pos++;
            SkipWhitespace(s, ref pos);
            // An empty object is handled before the loop, so after a comma a member name must
            // follow: {"a":1,} fails at the name check below.
            if (pos < s.Length && s[pos] == '}') { pos++; return result; }
            while (true)
            {
                SkipWhitespace(s, ref pos);
                // Member names must be strings; an unquoted name such as {a:1} throws here.
                if (pos >= s.Length || s[pos] != '"') throw new FormatException("a member name is expected at position " + pos + ".");
                string name = ReadString(s, ref pos);
                SkipWhitespace(s, ref pos);
                if (pos >= s.Length || s[pos] != ':') throw new FormatException("':' is expected at position " + pos + ".");
                pos++;
                // A repeated member name keeps its last value, in the place of its first.
                result[name] = ReadValue(s, ref pos);
                SkipWhitespace(s, ref pos);
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                if (pos < s.Length && s[pos] == '}') { pos++; return result; }
                throw new FormatException("',' or '}' is expected at position " + pos + ".");
            }
        }

        private static List<object> ReadArray(string s, ref int pos)
        {
            var result = new List<object>();
            pos++;
            SkipWhitespace(s, ref pos);
            // As with objects, a trailing comma fails: in [1,] the next ReadValue meets ']' and
            // throws.
            if (pos < s.Length && s[pos] == ']') { pos++; return result; }
            while (true)
            {
                result.Add(ReadValue(s, ref pos));
                SkipWhitespace(s, ref pos);
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                if (pos < s.Length && s[pos] == ']') { pos++; return result; }
                throw new FormatException("',' or ']' is expected at position " + pos + ".");
            }
        }

        private static string ReadString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            // pos starts on the opening quote; the loop returns just after the closing one.
            pos++;
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                // Raw characters below a space, such as a literal newline, must come escaped.
                if (c < ' ') throw new FormatException("a control character inside a string at position " + (pos - 1) + ".");
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and reports an unclosed
                // string.
                if (pos >= s.Length) break;
                char e = s[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("a bad \\u escape at position " + pos + ".");
                        sb.Append((char) code);
                        pos += 4;
                        break;
                    default: throw new FormatException("a bad escape '\\" + e + "' at position " + (pos - 1) + ".");
                }
            }
            throw new FormatException("a string is not closed.");
        }

        private static double ReadNumber(string s, ref int pos)
        {
            int start = pos;
            if (s[pos] == '-') pos++;
            while (pos < s.Length && "0123456789.eE+-".IndexOf(s[pos]) >= 0) pos++;
            double d;
            // The scan above takes any run of digits, '.', 'e', 'E', '+' and '-', and
            // double.TryParse checks it: "-1.5e3" gives -1500, while "1-2" fails and throws with
            // the number's start.
            if (!double.TryParse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("a bad number at position " + start + ".");
            return d;
        }

        private static bool Word(string s, ref int pos, string word)
        {
            // On a mismatch pos stays put, so ReadValue can try the next literal.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void SkipWhitespace(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
        }

        // -----------------------------------------------------------------
        // Writing.
        // -----------------------------------------------------------------

        private static void WriteValue(StringBuilder sb, object value)
        {
            // Null is handled first because the type tests below never match it.
            if (value == null) { sb.Append("null"); return; }
            if (value is string) { WriteString(sb, (string) value); return; }
            if (value is bool) { sb.Append((bool) value ? "true" : "false"); return; }
            // A DateTime becomes a date-only string, so its time is dropped, and it is read back
            // as a string, not a DateTime.
            if (value is DateTime) { WriteString(sb, ((DateTime) value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); return; }
            // Float and decimal go through double first, so a decimal keeps only the digits a
            // double can hold.
            if (value is double || value is float || value is decimal)
            {
                // "R" round-trips, so a number read back is written the same way again.
                sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // A char is excluded here, so it reaches the last line and is written as a
            // one-character string; an int such as 42 is written as 42.
            if (value is IConvertible && !(value is char))
            {
                // The other numbers: int, long and the like.
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are tested before IEnumerable because they are enumerable too. Keys
            // become strings, and members follow the dictionary's own enumeration order.
            var dict = value as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, entry.Value);
                }
                sb.Append('}');
                return;
            }
            // Strings were handled above, so this takes lists, arrays and other sequences.
            var list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Any other object is written as its ToString text in quotes.
            WriteString(sb, value.ToString());
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int) c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
