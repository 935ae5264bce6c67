/*
 * Batch editing of MARC records held as .mrk text, one field per line, written as "=", the tag,
 * two spaces, then the data. ReadRecords splits the source into records, starting a new one at
 * each =LDR line. The public operations change those lists of lines in memory, and WriteRecords
 * saves them with an empty line after each record. Most line edits go through EditLines, and
 * EditSubfields builds on it by splitting a field's data at each '$' after the two indicator
 * characters. Insert keeps added fields in tag order, and BuildLinks with Lookup and Link asks
 * linked-data web services for identifier URIs to add.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Xml;

namespace meedit60
{
    // The editing engine that TaskClass calls: each method reads the source .mrk file and
    // writes its result to a new temporary file, whose path it returns.
    public class meedit60
    {
        /// <summary>
        /// Numeric values of the mode arguments: only IgnoreCase makes Pattern case-insensitive,
        /// and only REGEX leaves find unescaped and turns on the case functions in Change.
        /// </summary>
        public enum TextCompare { IgnoreCase = 0, MatchCase = 1, REGEX = 2 }

        /// <summary>
        /// Flags for AACR2TwoRDA, each turning on one conversion; f337_338 allows both 337 and 338
        /// from the table file, and fGMD clears bracketed $h from 7XX and 8XX fields as well as
        /// from the 245 that dGMD alone clears.
        /// </summary>
        public class RDAFields
        {
            public bool f336, f337_338, f344, f345, f346, f347, f380, f381, fQualified_Info, f040, f260, dGMD, fGMD, fAbbrev, f264_sign, f502;
        }

        /// <summary>
        /// Goes into the User-Agent header of the web lookups; it must be set before the first
        /// Lookup, because the client and its headers are built only once.
        /// </summary>
        public string MARCEDIT_VERSION = "";

        /// <summary>
        /// An edit returns its input unchanged to keep it, another string to replace it, or null to
        /// remove it; every result but the unchanged text is counted.
        /// </summary>
        private delegate string LineEdit(string line);
        // the blank lines that the last ReadRecords passed over, beyond one between two records
        private int blank_lines = 0;

        /// <summary>
        /// Blank lines never enter a record; the first non-blank line opens a record even without
        /// =LDR, and each later =LDR line opens another. Worked case: record A, two blank lines,
        /// then B's =LDR gives blanks 2, one is taken as the separator, so blank_lines gains 1;
        /// three trailing blank lines add 2. The count is reset on each call and RemoveBlankLines
        /// reads it straight after its EditLines call.
        /// </summary>
        private ArrayList ReadRecords(string sSource)
        {
            ArrayList records = new ArrayList();
            ArrayList record = null;
            int blanks = 0;
            blank_lines = 0;
            StreamReader reader = new StreamReader(sSource, Encoding.UTF8);
            while (reader.Peek() > -1)
            {
                string line = reader.ReadLine();
                if (line.Trim().Length == 0) { blanks++; continue; }
                if (record == null || line.StartsWith("=LDR"))
                {
                    if (record != null && blanks > 0) { blanks--; }
                    record = new ArrayList();
                    records.Add(record);
                }
                blank_lines += blanks;
                blanks = 0;
                record.Add(line);
            }
            reader.Close();
            if (blanks > 1) { blank_lines += blanks - 1; }
            return records;
        }

        /// <summary>
        /// Without sDest the output goes to a new temporary file. Every record, the last included,
        /// is followed by one empty line, and the text is UTF-8 without a byte-order mark.
        /// </summary>
        private string WriteRecords(ArrayList records, string sDest = null)
        {
            if (sDest == null) { sDest = Path.GetTempFileName(); }
            StreamWriter writer = new StreamWriter(sDest, false, new UTF8Encoding(false));
            foreach (ArrayList record in records)
            {
                foreach (string line in record) { writer.WriteLine(line); }
                writer.WriteLine();
            }
            writer.Close();
            return sDest;
        }

        // Runs edit on each line (with the tag, unless tag is null) of every record; a null result removes the line.
        private string EditLines(string sSource, string tag, LineEdit edit, out int count)
        {
            count = 0;
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                for (int i = 0; i < record.Count; i++)
                {
                    string line = (string)record[i];
                    // The tag test ignores case; a null tag lets every line through, LDR included.
                    if (tag != null && string.Compare(Tag(line), tag, true) != 0) { continue; }
                    string changed = edit(line);
                    // String == compares text, so an edit that rebuilds an equal string is not
                    // counted.
                    if (changed == line) { continue; }
                    count++;
                    // Stepping i back keeps the line that slides into slot i from being skipped.
                    if (changed == null) { record.RemoveAt(i--); }
                    else { record[i] = changed; }
                }
            }
            return WriteRecords(records);
        }

        /// <summary>
        /// Lines of three characters or fewer give an empty tag, which no tag test matches.
        /// </summary>
        private static string Tag(string line) { return line.Length > 3 ? line.Substring(1, 3) : ""; }

        /// <summary>
        /// Skips "=", the tag and the two spaces after it; for a data field the result starts with
        /// the two indicators.
        /// </summary>
        private static string Data(string line) { return line.Length > 6 ? line.Substring(6) : ""; }

        private static string Field(string tag, string data) { return "=" + tag + "  " + data; }

        /// <summary>
        /// LDR and tags that sort ordinally below 010 count as control fields, with no indicators
        /// or subfields; a tag starting with a letter sorts above 010 and counts as a data field.
        /// </summary>
        private static bool IsControl(string tag) { return tag.ToUpper() == "LDR" || string.CompareOrdinal(tag, "010") < 0; }

        // Inserts a field line before the first field whose tag sorts after its own.
        private static void Insert(ArrayList record, string line)
        {
            int i = 0;
            // Worked case: adding a 500 to LDR, 001, 245, 500, 650 steps past the existing 500 and
            // lands before 650, so equal tags keep their order of arrival; on an unsorted record
            // the field goes before the first larger tag.
            while (i < record.Count && (Tag((string)record[i]) == "LDR" || string.CompareOrdinal(Tag((string)record[i]), Tag(line)) <= 0)) { i++; }
            record.Insert(i, line);
        }

        // '*' or a blank in the pattern matches any indicator.
        private static bool IndicatorsMatch(string data, string pattern)
        {
            // Padding makes missing indicators compare as blanks; a pattern shorter than two tests
            // only the positions it has, and an empty pattern matches every field.
            data = data.PadRight(2);
            for (int i = 0; i < 2 && i < pattern.Length; i++)
            {
                if (pattern[i] != '*' && pattern[i] != ' ' && pattern[i] != data[i]) { return false; }
            }
            return true;
        }

        private static Regex Pattern(string find, int mode)
        {
            // Non-REGEX modes match find as literal text; MatchCase and REGEX are both
            // case-sensitive.
            if (mode != (int)TextCompare.REGEX) { find = Regex.Escape(find); }
            return new Regex(find, mode == (int)TextCompare.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        // Find/replace by compare mode; in REGEX mode the replacement may hold lcase(...), ucase(...) and titlecase(...).
        private static string Change(string text, string find, string replace, int mode, int limit = 0)
        {
            // An empty find would match at every position, so the text is returned as it is.
            if (find.Length == 0) { return text; }
            // A limit of 0 becomes -1, which replaces every match; any other limit replaces at
            // most that many matches per text, from the left.
            return Pattern(find, mode).Replace(text, delegate (Match found)
            {
                if (mode != (int)TextCompare.REGEX) { return replace; }
                // Split keeps the two captured groups, so parts runs literal, function, argument,
                // literal and so on, and the loop steps by three. Worked case: find (a)(b) and
                // replace $1-ucase($2) on ab give parts $1-, ucase, $2 and an empty literal, so
                // the result is a- then B, that is a-B. found.Result expands $1 and the like
                // inside both literals and arguments.
                string[] parts = Regex.Split(replace, @"(lcase|ucase|titlecase)\(([^)]*)\)");
                string result = "";
                for (int i = 0; i < parts.Length; i += 3)
                {
                    result += found.Result(parts[i]);
                    if (i + 2 < parts.Length) { result += ChangeCase(parts[i + 1], found.Result(parts[i + 2])); }
                }
                return result;
            }, limit == 0 ? -1 : limit);
        }

        private static string ChangeCase(string how, string text)
        {
            if (how == "lcase") { return text.ToLower(); }
            if (how == "ucase") { return text.ToUpper(); }
            // Lower-casing first matters because TextInfo.ToTitleCase leaves words in all capitals
            // as they are; the casing follows the current culture.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower());
        }

        public string fixRegEx(string s)
        {
            // In a .NET replacement string $$ stands for one literal dollar sign, so an escaped \$
            // turns into that.
            return s.Replace("\\$", "$$");
        }

        public string Replace_Special(ref string sSource, ref string find, ref string replace, int repcount, ref string tags, int mode, out int count)
        {
            // Anonymous methods cannot capture ref parameters, so the values are copied to locals
            // first, as in the other public methods here.
            string sFind = find, sReplace = replace, sTags = tags;
            return EditLines(sSource, null, delegate (string line)
            {
                // sTags is a regex alternation matched against the whole tag; an empty sTags
                // applies the change to every line, LDR included, and repcount caps the
                // replacements per line.
                if (sTags.Length > 0 && !Regex.IsMatch(Tag(line), "^(?:" + sTags + ")$")) { return line; }
                return Change(line, sFind, sReplace, mode, repcount);
            }, out count);
        }

        public string AddField(ref string sSource, ref string criteria, int position, string opt, out int count)
        {
            count = 0;
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                // opt, when given, is a plain substring that must occur somewhere in the record's
                // lines; criteria is a whole field line.
                if (opt.Length > 0 && string.Join("\n", record.ToArray()).IndexOf(opt) < 0) { continue; }
                // Position 0 places the field in tag order; any other value appends it after the
                // record's last line.
                if (position == 0) { Insert(record, criteria); }
                else { record.Add(criteria); }
                count++;
            }
            return WriteRecords(records);
        }

        public string DeleteField(ref string sSource, ref string tag, ref string text, int limit, bool byIndicators, bool caseKept, out int count)
        {
            count = 0;
            // For the data test, text is a literal substring; an empty text matches every field
            // with the tag.
            Regex holds = Pattern(text, caseKept ? (int)TextCompare.MatchCase : (int)TextCompare.IgnoreCase);
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                int removed = 0;
                for (int i = 0; i < record.Count; i++)
                {
                    string line = (string)record[i];
                    // limit caps removals per record, not per file; 0 removes every match.
                    if (string.Compare(Tag(line), tag, true) != 0 || (limit > 0 && removed >= limit)) { continue; }
                    // With byIndicators, text is an indicator pattern as in IndicatorsMatch rather
                    // than a substring.
                    if (byIndicators ? IndicatorsMatch(Data(line), text) : holds.IsMatch(Data(line)))
                    {
                        record.RemoveAt(i--);
                        removed++;
                        count++;
                    }
                }
            }
            return WriteRecords(records);
        }

        // Drops blank lines inside records and between them (the reader passes them over) and data fields with no subfield text.
        public string RemoveBlankLines(ref string sSource, out int count)
        {
            string result = EditLines(sSource, null, delegate (string line)
            {
                // LDR and control fields stay whatever they hold; a data field stays only if some
                // $ is followed by a code and text ending in a character that is neither a space
                // nor $, so a field holding only $a, or $a and spaces, is removed.
                return IsControl(Tag(line)) || Regex.IsMatch(Data(line), @"\$[^$][^$]*[^$\s]") ? line : null;
            }, out count);
            // Blank lines never become records, so the ones ReadRecords passed over are added to
            // the count of removed lines.
            count += blank_lines;
            return result;
        }

        // Runs edit on each subfield (code and text, e.g. "aThe title") whose code is in codes (all when codes is empty)
        // of the data fields with the tag; a null result removes the subfield.
        private string EditSubfields(string sSource, string tag, string codes, LineEdit edit, out int count)
        {
            return EditLines(sSource, tag, delegate (string line)
            {
                // Padding guarantees the two-character indicator slice; subfields[0] is any text
                // between the indicators and the first $, and it is kept as it is.
                string data = Data(line).PadRight(2);
                if (IsControl(Tag(line))) { return line; }
                string[] subfields = data.Substring(2).Split('$');
                string newData = data.Substring(0, 2) + subfields[0];
                for (int j = 1; j < subfields.Length; j++)
                {
                    string subfield = subfields[j];
                    // An empty piece, from $$ or a trailing $, is never passed to edit.
                    if (subfield.Length > 0 && (codes.Length == 0 || codes.IndexOf(subfield[0]) > -1)) { subfield = edit(subfield); }
                    if (subfield != null) { newData += "$" + subfield; }
                }
                // Returning the original line when nothing changed keeps EditLines from counting
                // the field.
                return newData == data ? line : Field(Tag(line), newData);
            }, out count);
        }

        // Returns the subfields whose code is in codes (all when codes is empty), each code renamed to the one at
        // its position in newCodes; rest gets the others.
        private static string TakeSubfields(string subfieldData, string codes, string newCodes, out string rest)
        {
            string taken = "";
            rest = "";
            // Worked case: $aX$bY$cZ with codes ab and newCodes d gives taken $dX$bY, since a is
            // renamed by position 0 and b has no partner, and rest $cZ. With empty codes
            // everything is taken unrenamed; text before the first $ goes into neither result.
            string[] subfields = subfieldData.Split('$');
            for (int j = 1; j < subfields.Length; j++)
            {
                int k = subfields[j].Length > 0 ? codes.IndexOf(subfields[j][0]) : -1;
                if (codes.Length > 0 && k < 0) { rest += "$" + subfields[j]; }
                else { taken += "$" + (k > -1 && k < newCodes.Length ? newCodes[k] + subfields[j].Substring(1) : subfields[j]); }
            }
            return taken;
        }

        // The texts of the subfields whose code is in codes, each with the trim characters cut from its end, joined by separator.
        private static string JoinSubfields(string subfieldData, string codes, string separator, string trim)
        {
            string rest;
            string[] subfields = TakeSubfields(subfieldData, codes, "", out rest).Split('$');
            string text = "";
            // Worked case: $aSmith, John,$d1900- with codes a, a space as separator and trim " .,"
            // gives Smith, John.
            for (int j = 1; j < subfields.Length; j++) { text += (j > 1 ? separator : "") + subfields[j].Substring(1).TrimEnd(trim.ToCharArray()); }
            return text;
        }

        private static int IndexOfTag(ArrayList record, string tag)
        {
            for (int i = 0; i < record.Count; i++)
            {
                // The tag match is exact and case-sensitive, unlike the one in EditLines; the
                // first match wins.
                if (Tag((string)record[i]) == tag) { return i; }
            }
            return -1;
        }

        private static void RemoveTag(ArrayList record, string tag)
        {
            // Walks backwards so a removal never shifts a line still to be visited.
            for (int i = record.Count - 1; i >= 0; i--)
            {
                if (Tag((string)record[i]) == tag) { record.RemoveAt(i); }
            }
        }

        // Writes replace over the characters at position "N" or "N-M" when they equal find (or find is empty).
        private static string AtPosition(string data, string position, string find, string replace)
        {
            // Positions are zero-based into the data, so in a data field 0 and 1 are the
            // indicators. Worked case: data nam a, position 1-2, find am, replace xx gives nxx a;
            // replace may differ in length and shifts what follows. A bad number, a reversed
            // range, a range past the end or a mismatch returns the data unchanged.
            string[] range = position.Split('-');
            int start, end;
            if (!int.TryParse(range[0], out start)) { return data; }
            if (range.Length < 2 || !int.TryParse(range[1], out end)) { end = start; }
            if (start < 0 || end < start || end >= data.Length || (find.Length > 0 && data.Substring(start, end - start + 1) != find)) { return data; }
            return data.Substring(0, start) + replace + data.Substring(end + 1);
        }

        public string Copy_Fields(ref string sSource, ref string[] fieldvalue, ref string options, out int count)
        {
            count = 0;
            // fieldvalue holds the destination tag with its first character dropped, the source
            // tag, new indicators (blank keeps the source's), an exists rule and the subfield
            // codes.
            string destTag = fieldvalue[0].Substring(1);
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                // Copies are gathered first and inserted after the scan, because the record cannot
                // change under the foreach.
                ArrayList copies = new ArrayList();
                foreach (string line in record)
                {
                    string data = Data(line).PadRight(2);
                    // options is a plain substring that the padded data must contain; an empty
                    // options passes every field.
                    if (Tag(line) != fieldvalue[1] || data.IndexOf(options) < 0) { continue; }
                    // Control fields are copied whole, with no indicators or subfield filter.
                    if (IsControl(fieldvalue[1])) { copies.Add(Field(destTag, Data(line))); continue; }
                    string rest;
                    string taken = TakeSubfields(data.Substring(2), fieldvalue[4], "", out rest);
                    if (taken.Length > 0) { copies.Add(Field(destTag, (fieldvalue[2].Trim().Length > 0 ? fieldvalue[2] : data.Substring(0, 2)) + taken)); }
                }
                // With fieldvalue[3] true the record is left alone if it already has the
                // destination tag; false removes the existing destination fields first; any other
                // value adds the copies alongside them.
                if (copies.Count == 0 || (IndexOfTag(record, destTag) > -1 && fieldvalue[3].ToLower() == "true")) { continue; }
                if (fieldvalue[3].ToLower() == "false") { RemoveTag(record, destTag); }
                foreach (string copy in copies) { Insert(record, copy); }
                count += copies.Count;
            }
            return WriteRecords(records);
        }

        public string Edit_Subfield(ref string sSource, ref string[] values, ref int[] options, out int count)
        {
            // values holds the tag with its first character dropped, the subfield codes, find and
            // replace; options[1] is the TextCompare mode.
            string find = values[2], replace = values[3];
            int mode = options[1];
            return EditSubfields(sSource, values[0].Substring(1), values[1], delegate (string subfield)
            {
                // In REGEX mode the pattern also sees the code character, so it can anchor on it
                // or rewrite it; the other modes change only the text after the code.
                if (mode == (int)TextCompare.REGEX) { return Change(subfield, find, replace, mode); }
                return subfield[0] + Change(subfield.Substring(1), find, replace, mode);
            }, out count);
        }

        public string Advanced_Edit(ref string sSource, ref string[] values, ref int[] options, out int count)
        {
            string codes = values[1], find = values[2], replace = values[3];
            int mode = options[1];
            return EditLines(sSource, values[0].Substring(1), delegate (string line)
            {
                string rest;
                // Only fields holding a subfield with one of the codes are edited (any subfield
                // when codes is empty), but the change runs over the whole data, indicators
                // included; control fields are always edited.
                if (!IsControl(Tag(line)) && TakeSubfields(Data(line), codes, "", out rest).Length == 0) { return line; }
                return Field(Tag(line), Change(Data(line), find, replace, mode));
            }, out count);
        }

        public string Edit_ControlField(ref string sSource, ref string[] values, out int count)
        {
            string position = values[1], find = values[2], replace = values[3];
            return EditLines(sSource, values[0].Substring(1), delegate (string line)
            {
                // Every field with the tag gets the same position edit; only fields whose text
                // actually changes are counted.
                return Field(Tag(line), AtPosition(Data(line), position, find, replace));
            }, out count);
        }

        public string Remove_Subfield(ref string sSource, ref string[] values, ref int[] options, out int count)
        {
            Regex holds = Pattern(values[2], options[1]);
            // Stripping $ lets codes be given as $a$b; values[2] is tested against the subfield
            // text, and an empty values[2] removes every subfield with those codes.
            return EditSubfields(sSource, values[0].Substring(1), values[1].Replace("$", ""), delegate (string subfield)
            {
                return holds.IsMatch(subfield.Substring(1)) ? null : subfield;
            }, out count);
        }

        public string Remove_Subfield_Text(ref string sSource, ref string[] values, ref int[] options, out int count)
        {
            string text = values[2];
            int mode = options[1];
            return EditSubfields(sSource, values[0].Substring(1), values[1].Replace("$", ""), delegate (string subfield)
            {
                // The code stays and only the matching text is cut, so a subfield can end up empty
                // but is not removed.
                return subfield[0] + Change(subfield.Substring(1), text, "", mode);
            }, out count);
        }

        public string Edit_Field(ref string sSource, ref string criteria, ref string find, ref string replace, int mode, out int count)
        {
            // criteria is TAG or TAG|position; with a position the edit is AtPosition on the data
            // and mode is not used, otherwise it is a find and replace over the whole data,
            // indicators included.
            string[] tagPosition = criteria.Split('|');
            string sFind = find, sReplace = replace;
            return EditLines(sSource, tagPosition[0], delegate (string line)
            {
                if (tagPosition.Length > 1 && tagPosition[1].Length > 0) { return Field(Tag(line), AtPosition(Data(line), tagPosition[1], sFind, sReplace)); }
                return Field(Tag(line), Change(Data(line), sFind, sReplace, mode));
            }, out count);
        }

        public string Change_Indicators(ref string sSource, ref string[] options, out int count)
        {
            // options holds the tag with its first character dropped, the indicators to match and,
            // at index 3, the new ones.
            string match = options[1], newIndicators = options[3];
            return EditLines(sSource, options[0].Substring(1), delegate (string line)
            {
                string data = Data(line).PadRight(2);
                if (IsControl(Tag(line)) || !IndicatorsMatch(data, match)) { return line; }
                string indicators = "";
                // A '*' or a missing character in newIndicators keeps the current indicator.
                // Worked case: data 10$a with newIndicators *4 becomes 14$a.
                for (int i = 0; i < 2; i++) { indicators += i < newIndicators.Length && newIndicators[i] != '*' ? newIndicators[i] : data[i]; }
                return Field(Tag(line), indicators + data.Substring(2));
            }, out count);
        }

        public string Swap_Fields(ref string sSource, ref string[] source, ref string[] dest, ref int[] options, out int count)
        {
            count = 0;
            // source: tag, indicator pattern, subfield codes, destination tag, and "1" to skip the
            // indicator test. dest: new indicators, new codes for renaming, a substring the data
            // must hold, a character required at the one-based position options[0], and "true" to
            // clear destination fields. options: that position (0 for none), 1 to move rather than
            // copy, 1 to use dest[0] as indicators, and 1 to append to the first destination
            // field.
            string tag = source[0], destTag = source[3];
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                ArrayList moved = new ArrayList();
                for (int i = 0; i < record.Count; i++)
                {
                    string data = Data((string)record[i]).PadRight(2);
                    if (Tag((string)record[i]) != tag || (source[4] != "1" && !IndicatorsMatch(data, source[1])) || data.IndexOf(dest[2]) < 0
                        || (options[0] > 0 && data[options[0] - 1].ToString() != dest[3])) { continue; }
                    string rest;
                    string taken = TakeSubfields(data.Substring(2), source[2], dest[1], out rest);
                    if (taken.Length == 0) { continue; }
                    moved.Add((options[2] == 1 && dest[0].Trim().Length > 0 ? dest[0] : data.Substring(0, 2)) + taken);
                    // When moving, the source keeps its other subfields, or is set to null when
                    // none remain; the nulls are removed after the loop so that indices stay valid
                    // during it.
                    if (options[1] == 1) { record[i] = rest.Length > 0 ? Field(tag, data.Substring(0, 2) + rest) : null; }
                }
                while (record.Contains(null)) { record.Remove(null); }
                // Clearing happens only when something moved and before any appending, so with
                // both flags set the first moved field is inserted and later ones join it.
                if (moved.Count > 0 && dest[4].ToLower() == "true") { RemoveTag(record, destTag); }
                foreach (string field in moved)
                {
                    int first = IndexOfTag(record, destTag);
                    // field.Substring(2) drops the moved field's indicators, so only its subfields
                    // join the existing field.
                    if (options[3] == 1 && first > -1) { record[first] = (string)record[first] + field.Substring(2); }
                    else { Insert(record, Field(destTag, field)); }
                    count++;
                }
            }
            return WriteRecords(records);
        }

        // The value of a buildnewfield placeholder (TAG or TAG$codes, then any .function(args)), or null when the record lacks the field.
        private static string Placeholder(ArrayList record, string proxy)
        {
            // Only the first field with the tag is read. Worked case: an 001 holding ocm12345 with
            // .substring(3,2) gives start 3 and length min(2, 5), so 12. Functions run left to
            // right, unknown names are skipped, and arguments are split at commas without
            // trimming.
            int i = IndexOfTag(record, proxy.Substring(0, 3));
            if (i < 0) { return null; }
            Match name = Regex.Match(proxy, @"^.{3}(\$([^.]*))?");
            string value = Data((string)record[i]);
            // Data fields lose their indicators, so a bare TAG placeholder yields the subfields
            // with their $ codes.
            if (!IsControl(Tag((string)record[i]))) { value = value.PadRight(2).Substring(2); }
            if (name.Groups[2].Success) { value = JoinSubfields(value, name.Groups[2].Value, " ", ""); }
            foreach (Match function in Regex.Matches(proxy.Substring(name.Length), @"\.([a-z]+)\(([^)]*)\)"))
            {
                string[] args = function.Groups[2].Value.Split(',');
                switch (function.Groups[1].Value)
                {
                    case "substring":
                        // Start and length are clamped to the value, so a range past its end gives
                        // a shorter or empty result.
                        int start = Math.Min(int.Parse(args[0]), value.Length);
                        value = args.Length > 1 ? value.Substring(start, Math.Min(int.Parse(args[1]), value.Length - start)) : value.Substring(start);
                        break;
                    case "replace": value = value.Replace(args[0], args[1]); break;
                    case "trim": value = value.Trim(); break;
                    case "lcase": value = value.ToLower(); break;
                    case "ucase": value = value.ToUpper(); break;
                }
            }
            return value;
        }

        public string BuildNewField(string sSource, Hashtable info, out int count)
        {
            count = 0;
            // pattern is the whole new field line with {placeholder} markers, proxyParams lists
            // the placeholder texts, and the four flags are ints where 1 means on; count is the
            // number of records given a field.
            string pattern = (string)info["pattern"];
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                string line = pattern;
                foreach (string proxy in (ArrayList)info["proxyParams"])
                {
                    string value = Placeholder(record, proxy);
                    // A missing source field drops the record unless AlwayAdd is 1, in which case
                    // the placeholder becomes empty.
                    if (value == null && (int)info["AlwayAdd"] != 1) { line = null; break; }
                    if (value == null) { value = ""; }
                    // Escaping keeps a $ in copied text from opening a new subfield in the built
                    // line.
                    if ((int)info["isEscaped"] == 1) { value = value.Replace("$", "{dollar}"); }
                    line = line.Replace("{" + proxy + "}", value);
                }
                // ifNotPresent is tested before ReplaceIfFound removes anything, so with both set
                // a record that already has the tag is skipped.
                if (line == null || ((int)info["ifNotPresent"] == 1 && IndexOfTag(record, Tag(pattern)) > -1)) { continue; }
                if ((int)info["ReplaceIfFound"] == 1) { RemoveTag(record, Tag(pattern)); }
                Insert(record, line);
                count++;
            }
            return WriteRecords(records);
        }

        // fields is "TAG:c1:c2:c3:c4"; hdddmmss values in those subfields become decimal degrees.
        public string ConvertToDecimalDegrees(string sSource, string fields, out int count)
        {
            // Worked case: W0793000 is 79 + 30/60 + 0/3600 = 79.5, negated for W or S to -79.5; a
            // value not shaped as a hemisphere letter plus seven digits, such as -77.5, is left as
            // it is. Rounding to six places and the invariant culture keep a point as the decimal
            // separator.
            string[] parts = fields.Split(':');
            return EditSubfields(sSource, parts[0], parts[1] + parts[2] + parts[3] + parts[4], delegate (string subfield)
            {
                Match degrees = Regex.Match(subfield.Substring(1), @"^([NSEW])(\d{3})(\d{2})(\d{2})$");
                if (!degrees.Success) { return subfield; }
                double value = int.Parse(degrees.Groups[2].Value) + int.Parse(degrees.Groups[3].Value) / 60.0 + int.Parse(degrees.Groups[4].Value) / 3600.0;
                if (degrees.Groups[1].Value == "W" || degrees.Groups[1].Value == "S") { value = -value; }
                return subfield[0] + Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);
            }, out count);
        }

        // pairs maps find to replace; a find that starts with "#regex_" is a regular expression.
        public string CleanSmartCharaters(string sSource, Hashtable pairs, out bool changed)
        {
            int count;
            string result = EditLines(sSource, null, delegate (string line)
            {
                // Hashtable enumeration order is not the order the entries were added, so pairs
                // whose finds overlap may apply in any order; every line, LDR included, is
                // processed. The #regex_ prefix is seven characters long.
                foreach (DictionaryEntry pair in pairs)
                {
                    string find = (string)pair.Key;
                    line = find.StartsWith("#regex_") ? Regex.Replace(line, find.Substring(7), (string)pair.Value) : line.Replace(find, (string)pair.Value);
                }
                return line;
            }, out count);
            changed = count > 0;
            return result;
        }

        // Writes sDest (read after the whole source); rows of fieldsPath are TAG, leader/06 codes, field line; rows of abbrevPath abbreviation, expansion.
        public string AACR2TwoRDA(string sSource, string sDest, RDAFields rda, string abbrevPath, string fieldsPath, out int count)
        {
            count = 0;
            // Maps each tag from the table file to the flag that allows adding it.
            Hashtable wanted = new Hashtable();
            wanted["336"] = rda.f336;
            wanted["337"] = rda.f337_338;
            wanted["338"] = rda.f337_338;
            wanted["344"] = rda.f344;
            wanted["345"] = rda.f345;
            wanted["346"] = rda.f346;
            wanted["347"] = rda.f347;
            wanted["380"] = rda.f380;
            wanted["381"] = rda.f381;
            string[] rows = File.ReadAllLines(fieldsPath, Encoding.UTF8);
            string[] abbreviations = File.ReadAllLines(abbrevPath, Encoding.UTF8);
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                for (int i = 0; i < record.Count; i++)
                {
                    string line = (string)record[i];
                    string tag = Tag(line);
                    // Worked case: $a0123456789 (pbk.) becomes $a0123456789$qpbk.; in the
                    // replacement $$ is a literal $.
                    if (rda.fQualified_Info && tag == "020") { line = Regex.Replace(line, @"(\$a[^$\s]+) \(([^)]*)\)", "$1$$q$2"); }
                    if (rda.f040 && tag == "040" && line.IndexOf("$erda") < 0) { line += "$erda"; }
                    // && binds tighter than ||, so dGMD or fGMD clears the 245, and fGMD alone
                    // also clears 7XX and 8XX; the optional space before $h goes too.
                    if ((rda.dGMD || rda.fGMD) && tag == "245" || rda.fGMD && (tag.StartsWith("7") || tag.StartsWith("8"))) { line = Regex.Replace(line, @" ?\$h\[[^\]]*\]", ""); }
                    // Worked case: $aThesis (M.A.)--State University, 1990. becomes $bM.A.$cState
                    // University$d1990.; a 502 in any other shape is kept.
                    if (rda.f502 && tag == "502") { line = Regex.Replace(line, @"\$aThesis \(([^)]*)\)--(.*), (\d{4}\.?)$", "$$b$1$$c$2$$d$3"); }
                    if (rda.fAbbrev && (tag == "250" || tag == "300"))
                    {
                        foreach (string row in abbreviations)
                        {
                            string[] pair = row.Split('\t');
                            // An abbreviation is replaced only where it starts after whitespace,
                            // an opening bracket or a subfield code and is not followed by a word
                            // character, so it never changes inside a longer word. Rows without a
                            // tab are ignored.
                            if (pair.Length > 1) { line = Regex.Replace(line, @"(?<=[\s(\[]|\$.)" + Regex.Escape(pair[0]) + @"(?!\w)", pair[1]); }
                        }
                    }
                    if (rda.f260 && tag == "260")
                    {
                        string data = Data(line).PadRight(2);
                        // The 260 becomes a 264 with second indicator 1, keeping its first
                        // indicator.
                        line = Field("264", data[0] + "1" + data.Substring(2));
                        // Worked case: $aNew York :$bPub,$cc1999. matches $c, c and 1999; the line
                        // is cut to $bPub, and its trailing comma, gets a period, and a 264 with
                        // second indicator 4 and $cc1999 ($c©1999 with f264_sign) is inserted just
                        // after. The loop visits that inserted line next, but no rule matches it.
                        Match date = Regex.Match(line, @"(\$c|, )([c©])(\d{4})\.?$");
                        if (date.Success)
                        {
                            line = line.Substring(0, date.Index).TrimEnd(',', ' ');
                            if (!line.EndsWith(".")) { line += "."; }
                            record.Insert(i + 1, Field("264", data[0] + "4$c" + (rda.f264_sign ? "©" : date.Groups[2].Value) + date.Groups[3].Value));
                            count++;
                        }
                    }
                    // Each changed line counts once, however many rules touched it; each inserted
                    // 264 has already added one.
                    if (line != (string)record[i]) { record[i] = line; count++; }
                }
                string leader = Data((string)record[0]);
                // Leader position 6 is the record type; when the first line is not LDR it is a
                // space, so only table rows listing a space apply.
                char type = Tag((string)record[0]) == "LDR" && leader.Length > 6 ? leader[6] : ' ';
                foreach (string row in rows)
                {
                    string[] cols = row.Split('\t');
                    // A row adds its field line only when its tag is wanted, its code list holds
                    // the record type and the record has no field with that tag; rows with fewer
                    // than three columns are skipped.
                    if (cols.Length < 3 || !true.Equals(wanted[cols[0]]) || cols[1].IndexOf(type) < 0 || IndexOfTag(record, cols[0]) > -1) { continue; }
                    Insert(record, cols[2]);
                    count++;
                }
            }
            return WriteRecords(records, sDest);
        }

        private HttpClient client;

        // The URI that a linked-data service answers for url with a redirect (X-Uri, else Location), or null.
        private string Lookup(string url)
        {
            // Redirects are off so that the 3xx answer itself comes back with its headers, rather
            // than being followed.
            if (client == null)
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.AllowAutoRedirect = false;
                client = new HttpClient(handler);
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "cmarcedit/" + MARCEDIT_VERSION);
            }
            // Send is synchronous and blocks until the answer arrives; a network failure throws
            // out of this method and so out of BuildLinks.
            HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Get, url));
            int status = (int)response.StatusCode;
            if (status < 300 || status > 399) { return null; }
            System.Collections.Generic.IEnumerable<string> values;
            // The first X-Uri value wins over Location.
            if (response.Headers.TryGetValues("X-Uri", out values)) { foreach (string value in values) { return value; } }
            return response.Headers.Location == null ? null : response.Headers.Location.ToString();
        }

        // Adds the URI that url answers to the field as $0, unless the field has it.
        private string Link(string line, string url)
        {
            string uri = Lookup(url);
            // A URI already present anywhere in the line is not added again.
            return uri == null || line.IndexOf(uri) > -1 ? line : line + "$0" + uri;
        }

        // Writes sDest (read after the whole source) with the URIs of names, subjects, 336-338 and the OCLC work.
        public string BuildLinks(string sSource, string sDest, Hashtable prefs)
        {
            // Default service bases; each child element of the RULESFILE root overrides or adds
            // one, keyed by element name, with its trimmed text.
            Hashtable services = new Hashtable();
            services["idloc"] = "https://id.loc.gov/";
            services["viaf"] = "https://viaf.org/viaf/";
            services["oclc"] = "https://experiment.worldcat.org/oclc/";
            if (prefs["RULESFILE"] != null)
            {
                XmlDocument profile = new XmlDocument();
                profile.Load((string)prefs["RULESFILE"]);
                foreach (XmlNode node in profile.DocumentElement.ChildNodes) { services[node.Name] = node.InnerText.Trim(); }
            }
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                for (int i = 0; i < record.Count; i++)
                {
                    string line = (string)record[i];
                    string tag = Tag(line);
                    string data = Data(line).PadRight(2);
                    // Name headings: 100, 110 and 111 and the matching 6XX and 7XX tags.
                    bool name = Regex.IsMatch(tag, "^[167](00|10|11)$");
                    string label = "", vocabulary = "";
                    // prefs flags count only when they hold the boolean true. Names use $a, $b,
                    // $c, $d and $q joined by spaces, with trailing spaces, periods and commas cut
                    // from each.
                    if (name && true.Equals(prefs["LCID"])) { label = JoinSubfields(data.Substring(2), "abcdq", " ", " .,"); vocabulary = "authorities/names"; }
                    // Only 650 and 651 with second indicator 0 are looked up; their $a, $x, $y and
                    // $z are joined with --.
                    if ((tag == "650" || tag == "651") && data[1] == '0' && true.Equals(prefs["AUTOSUBJECT"])) { label = JoinSubfields(data.Substring(2), "axyz", "--", " .,"); vocabulary = "authorities/subjects"; }
                    if ((tag == "336" || tag == "337" || tag == "338") && true.Equals(prefs["F3xx"]))
                    {
                        label = JoinSubfields(data.Substring(2), "a", "", " .,");
                        vocabulary = tag == "336" ? "vocabulary/contentTypes" : tag == "337" ? "vocabulary/mediaTypes" : "vocabulary/carriers";
                    }
                    // Worked case: a 650 with $aCats$xBehavior. gives the label Cats--Behavior,
                    // escaped into the lookup URL.
                    if (label.Length > 0) { line = Link(line, services["idloc"] + vocabulary + "/label/" + Uri.EscapeDataString(label)); }
                    Match lc = Regex.Match(line, @"id\.loc\.gov/authorities/names/([^$\s]+)");
                    // The second lookup uses the identifier from a names URI already in the line,
                    // including one added just above; %7C is an escaped |.
                    if (name && lc.Success && true.Equals(prefs["VIAF"])) { line = Link(line, services["viaf"] + "sourceID/LC%7C" + lc.Groups[1].Value); }
                    record[i] = line;
                }
                if (!true.Equals(prefs["OCLCWORKID"])) { continue; }
                for (int i = 0; i < record.Count; i++)
                {
                    // Matches a number at the very start of the data, as in a control field, or
                    // after (OCoLC), with an optional ocm, ocn or on prefix that is left out of
                    // the lookup.
                    Match number = Regex.Match(Data((string)record[i]), @"(^|\(OCoLC\))(ocm|ocn|on)?(\d+)");
                    if (Tag((string)record[i]) != (string)prefs["OCLCFIELD"] || !number.Success) { continue; }
                    string uri = Lookup(services["oclc"] + number.Groups[3].Value);
                    // The 758 is skipped when its URI already appears anywhere in the record, and
                    // goes in by tag order.
                    if (uri != null && string.Join("\n", record.ToArray()).IndexOf(uri) < 0) { Insert(record, "=758  \\\\$1" + uri); }
                    // Only the first field with the OCLCFIELD tag and a number is looked up,
                    // whether or not a URI comes back.
                    break;
                }
            }
            return WriteRecords(records, sDest);
        }
    }
}
