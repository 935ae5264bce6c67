using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace meedit60
{
    // The editing engine that TaskClass calls: each method reads the source .mrk file and
    // writes its result to a new temporary file, whose path it returns.
    public class meedit60
    {
        public enum TextCompare { IgnoreCase = 0, MatchCase = 1, REGEX = 2 }

        public class RDAFields
        {
            public bool f336, f337_338, f344, f346, f347, f380, f381, fQualified_Info, f040, f260, dGMD, fGMD, fAbbrev, f264_sign, f502;
        }

        public string MARCEDIT_VERSION = "";

        private delegate string LineEdit(string line);
        // the blank lines that the last ReadRecords passed over, beyond one between two records
        private int blank_lines = 0;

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
                    if (tag != null && string.Compare(Tag(line), tag, true) != 0) { continue; }
                    string changed = edit(line);
                    if (changed == line) { continue; }
                    count++;
                    if (changed == null) { record.RemoveAt(i--); }
                    else { record[i] = changed; }
                }
            }
            return WriteRecords(records);
        }

        private static string Tag(string line) { return line.Length > 3 ? line.Substring(1, 3) : ""; }

        private static string Data(string line) { return line.Length > 6 ? line.Substring(6) : ""; }

        private static string Field(string tag, string data) { return "=" + tag + "  " + data; }

        private static bool IsControl(string tag) { return tag.ToUpper() == "LDR" || string.CompareOrdinal(tag, "010") < 0; }

        // Inserts a field line before the first field whose tag sorts after its own.
        private static void Insert(ArrayList record, string line)
        {
            int i = 0;
            while (i < record.Count && (Tag((string)record[i]) == "LDR" || string.CompareOrdinal(Tag((string)record[i]), Tag(line)) <= 0)) { i++; }
            record.Insert(i, line);
        }

        // '*' or a blank in the pattern matches any indicator.
        private static bool IndicatorsMatch(string data, string pattern)
        {
            data = data.PadRight(2);
            for (int i = 0; i < 2 && i < pattern.Length; i++)
            {
                if (pattern[i] != '*' && pattern[i] != ' ' && pattern[i] != data[i]) { return false; }
            }
            return true;
        }

        private static Regex Pattern(string find, int mode)
        {
            if (mode != (int)TextCompare.REGEX) { find = Regex.Escape(find); }
            return new Regex(find, mode == (int)TextCompare.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        // Find/replace by compare mode; in REGEX mode the replacement may hold lcase(...), ucase(...) and titlecase(...).
        private static string Change(string text, string find, string replace, int mode, int limit = 0)
        {
            if (find.Length == 0) { return text; }
            return Pattern(find, mode).Replace(text, delegate (Match found)
            {
                if (mode != (int)TextCompare.REGEX) { return replace; }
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
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower());
        }

        public string fixRegEx(string s)
        {
            return s.Replace("\\$", "$$");
        }

        public string Replace_Special(ref string sSource, ref string find, ref string replace, int repcount, ref string tags, int mode, out int count)
        {
            string sFind = find, sReplace = replace, sTags = tags;
            return EditLines(sSource, null, delegate (string line)
            {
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
                if (opt.Length > 0 && string.Join("\n", record.ToArray()).IndexOf(opt) < 0) { continue; }
                if (position == 0) { Insert(record, criteria); }
                else { record.Add(criteria); }
                count++;
            }
            return WriteRecords(records);
        }

        public string DeleteField(ref string sSource, ref string tag, ref string text, int limit, bool byIndicators, bool caseKept, out int count)
        {
            count = 0;
            Regex holds = Pattern(text, caseKept ? (int)TextCompare.MatchCase : (int)TextCompare.IgnoreCase);
            ArrayList records = ReadRecords(sSource);
            foreach (ArrayList record in records)
            {
                int removed = 0;
                for (int i = 0; i < record.Count; i++)
                {
                    string line = (string)record[i];
                    if (string.Compare(Tag(line), tag, true) != 0 || (limit > 0 && removed >= limit)) { continue; }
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
                return IsControl(Tag(line)) || Regex.IsMatch(Data(line), @"\$[^$][^$]*[^$\s]") ? line : null;
            }, out count);
            count += blank_lines;
            return result;
        }

        public string Copy_Fields(ref string sSource, ref string[] fieldvalue, ref string options, out int count) { throw new NotImplementedException(); }

        public string Edit_Subfield(ref string sSource, ref string[] values, ref int[] options, out int count) { throw new NotImplementedException(); }

        public string Advanced_Edit(ref string sSource, ref string[] values, ref int[] options, out int count) { throw new NotImplementedException(); }

        public string Edit_ControlField(ref string sSource, ref string[] values, out int count) { throw new NotImplementedException(); }

        public string Remove_Subfield(ref string sSource, ref string[] values, ref int[] options, out int count) { throw new NotImplementedException(); }

        public string Remove_Subfield_Text(ref string sSource, ref string[] values, ref int[] options, out int count) { throw new NotImplementedException(); }

        public string Edit_Field(ref string sSource, ref string criteria, ref string find, ref string replace, int mode, out int count) { throw new NotImplementedException(); }

        public string Change_Indicators(ref string sSource, ref string[] options, out int count) { throw new NotImplementedException(); }

        public string Swap_Fields(ref string sSource, ref string[] source, ref string[] dest, ref int[] options, out int count) { throw new NotImplementedException(); }

        public string BuildNewField(string sSource, Hashtable info, out int count) { throw new NotImplementedException(); }

        public string ConvertToDecimalDegrees(string sSource, string fields, out int count) { throw new NotImplementedException(); }

        public string CleanSmartCharaters(string sSource, Hashtable pairs, out bool changed) { throw new NotImplementedException(); }

        public string AACR2TwoRDA(string sSource, string sDest, RDAFields rda, string abbrevPath, string fieldsPath, out int count) { throw new NotImplementedException(); }

        public string BuildLinks(string sSource, string sDest, Hashtable prefs) { throw new NotImplementedException(); }
    }
}
