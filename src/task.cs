/*
 * Runs a batch of record edits, described by a tab-delimited task file, against a record file from
 * the console. RunTask loads the task file from the task data folder and expands the
 * {inputbox_...}, {current_file} and {current_filename} placeholders in each line. It then
 * dispatches on the first column to a method of a meedit60 instance. Each such method takes the
 * current working file path and returns another path, which RunTask carries from action to action
 * and finally copies to the destination. task_list lines call RunTask recursively, and the static
 * tasks_in_process table, emptied only by PrepTask, keeps a nested task from being entered twice
 * in one run.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace cmarcedit
{
    /// <summary>
    /// Holds the task runner and the table of nested task files already started, which is shared by
    /// every RunTask call in the process, recursive ones included.
    /// </summary>
    internal static class TaskClass
    {
        /// <summary>
        /// Keys are full nested task file paths (task data folder plus file name); values are the
        /// action name. RunTask only adds keys and never removes them, so the table grows across a
        /// whole run and, within one run, a nested task can be entered only once.
        /// </summary>
        static Hashtable tasks_in_process = new Hashtable();

        /// <summary>
        /// Resets the nested-task guard. Call it before each top-level RunTask; otherwise a
        /// task_list entry already seen by an earlier run is refused with a console prompt.
        /// </summary>
        internal static void PrepTask()
        {
            tasks_in_process.Clear();
        }

        /// <summary>
        /// Executes every action in the task file named by lpath against sSource, then leaves the
        /// result in sDest. bSilent hides only the progress lines; result messages and input
        /// prompts are still shown. On any exception the remaining actions and the final copy are
        /// skipped, the message goes to standard error and Environment.ExitCode becomes 1.
        /// </summary>
        internal static void RunTask(string sSource, string sDest, string lpath, bool bSilent = false)
        {
            // Path of the file the next action reads. It starts at the source and is replaced by
            // each action's returned path when that action reports a usable result, so edits
            // accumulate in order.
            string workingFile = sSource;
            try
            {
                string currentLine = "";
                string criteria = "";
                string indicators = "";
                // One editor instance per call, so a nested task_list run works with its own
                // instance.
                meedit60.meedit60 m = new meedit60.meedit60();
                System.Collections.ArrayList action_list = new System.Collections.ArrayList();
                // Task files are always looked up in the task data folder: a rooted path keeps
                // only its file name, and a relative path is appended as is, e.g. "C:\x\fix.txt"
                // becomes TaskDataPath() + "fix.txt".
                if (Path.IsPathRooted(lpath))
                {
                    lpath = helpers.TaskDataPath() + Path.GetFileName(lpath);
                }
                else
                {
                    lpath = helpers.TaskDataPath() + lpath;
                }

                // All non-blank lines are read up front, so console prompts for placeholders only
                // happen later, once per action, while the actions run.
                StreamReader taskReader = new StreamReader(lpath);
                while (taskReader.Peek() > -1)
                {
                    currentLine = taskReader.ReadLine();
                    if (currentLine.Trim().Length > 0)
                    {
                        action_list.Add(currentLine);
                    }
                }
                taskReader.Close();

                if (!bSilent) { Console.WriteLine("Prepping Tasks..."); }
                // Each line is processed in file order; an earlier action's output file is the
                // input of the next one.
                for (int i = 0; i < action_list.Count; i++)
                {
                    string tempString = (string)action_list[i];
                    // Each pass asks the user for the first {inputbox_name} token and substitutes
                    // the reply everywhere that exact token occurs, looping until none is left.
                    while (System.Text.RegularExpressions.Regex.IsMatch(tempString, @"\{inputbox_[^}]*"))
                    {
                        string filter = System.Text.RegularExpressions.Regex.Match(tempString, @"\{inputbox_[^}]*\}").ToString();
                        string reply = "";
                        // The prompt shows only the name inside the token, e.g. "{inputbox_Field}"
                        // prompts "Enter data for Field".
                        Console.WriteLine("Enter data for " + filter.Replace("{inputbox_", "").Replace("}", ""));
                        reply = Console.ReadLine();
                        if (reply.Trim().Length > 0)
                        {
                            tempString = tempString.Replace(filter, reply);
                        }
                        else
                        {
                            // A blank reply clears the whole line, which ends the loop; the empty
                            // first column then matches no case, so the action is skipped.
                            tempString = "";
                        }
                    }

                    // {current_file} becomes the path passed in as sSource, not the current
                    // working file; in a nested run that is the outer run's working file at the
                    // time of the call.
                    while (tempString.IndexOf("{current_file}") > -1)
                    { tempString = tempString.Replace("{current_file}", sSource); }
                    while (tempString.IndexOf("{current_filename}") > -1)
                    {
                        // The finally step strips any token left over, so if GetFileName throws
                        // the token is removed rather than looping forever.
                        try { tempString = tempString.Replace("{current_filename}", Path.GetFileName(sSource)); }
                        catch { }
                        finally { tempString = tempString.Replace("{current_filename}", ""); }
                    }

                    // Columns are tab separated. Column 0 is the action name; the meaning of each
                    // later column depends on the action, and a missing required column throws
                    // IndexOutOfRangeException, ending the whole task.
                    string[] action = tempString.Split(("\t").ToCharArray());
                    if (!bSilent){Console.WriteLine("Processing action: " + action[0]);}
                    // The name is matched case-insensitively after trimming; a name with no case
                    // below does nothing.
                    string function = action[0].ToLower().Trim();
                    switch (function)
                    {
                        // Runs another task file, named in column 2, as a nested silent step;
                        // column 1 is only used in the warning text.
                        case "task_list":
                            string task_value = action[2];
                            if(Path.IsPathRooted(task_value)){ task_value = Path.GetFileName(task_value);}
                            task_value = helpers.TaskDataPath() + task_value;
                            // Guards against a task that lists itself, directly or through other
                            // task files; the user must press Enter and the line is skipped.
                            if (tasks_in_process.ContainsKey(task_value))
                            {
                                Console.WriteLine("You are attempting to run a task that is already running.\nTask: " + action[1] + "\nThis task will not be run.  Click Enter to continue.");
                                Console.ReadLine();
                                continue;
                            }

                            // The key is recorded before the existence check, so a missing file is
                            // also remembered and reported as already running if listed again.
                            tasks_in_process.Add(task_value, action[0]);
                            // The nested run reads the current working file and writes its result
                            // to sDest, so the outer run continues from sDest; if the file does
                            // not exist, nothing changes.
                            if (File.Exists(task_value))
                            {
                                RunTask(workingFile, sDest, task_value, true);
                                workingFile = sDest;
                            }
                            break;
                        // Find/replace over the working file. Column 1 is the find text, column 2
                        // the replacement and column 3 an integer mode passed to Replace_Special;
                        // optional columns 4 and 5 restrict the change to given fields.
                        case "replace":
                            string find = action[1];
                            string replace = action[2];
                            string fixed_values = string.Empty;
                            int field_specific = -1;
                            // Columns 4 and 5 are both needed; if column 5 is missing or not an
                            // integer, the exception is swallowed and field_specific stays -1, so
                            // column 4 is ignored.
                            if (action.Length > 4)
                            {
                                try
                                {
                                    fixed_values = action[4];
                                    field_specific = Convert.ToInt32(action[5]);
                                }
                                catch { }
                            }

                            string r_temp = "";
                            string tags = string.Empty;
                            // Column 3 must parse as an integer or the whole task fails.
                            int isTag = Convert.ToInt32(action[3]);
                            int repcount = 0;
                            int num_changes = 0;
                            // With a field restriction, column 4 goes through fixRegEx to become
                            // the tags argument and column 5 takes the place of the column 3 mode,
                            // e.g. columns "245" and "1" give tags fixRegEx("245") and mode 1.
                            if (field_specific > -1)
                            {
                                tags = fixed_values;
                                tags = m.fixRegEx(tags);
                                isTag = field_specific;
                            }

                            // find, replace and tags are passed by ref, so the summary below
                            // prints whatever values Replace_Special leaves in them.
                            r_temp = m.Replace_Special(ref workingFile, ref find, ref replace, repcount, ref tags, isTag, out num_changes);
                            // The returned path is used only when at least one change was made and
                            // it is not empty; otherwise the previous working file stays in use.
                            if (num_changes > 0 && r_temp.Length > 0)
                            {
                                workingFile = r_temp;
                            }
                            Console.WriteLine("Replace Results:\nFind: " + find + "\nReplace: " + replace + "\nResults: " + num_changes + " modifications were made.\n\n");

                            break;
                        // Copies data into another field. Column 1 is the destination field,
                        // column 2 the source as field or field$subfield, column 3 the destination
                        // indicators, column 4 optional options and column 6 an optional
                        // do-not-replace flag.
                        case "copy":
                            string dest_field = action[1];
                            string copy_temp = "";
                            // Layout passed to Copy_Fields: [0] "=" plus destination, [1] source
                            // field, [2] destination indicators, [3] do-not-replace flag text, [4]
                            // source subfield.
                            string[] fieldvalue = new string[5] { "", "", "", "false", "" };
                            string options = "";
                            string sourceData = action[2];
                            string destIndicators = action[3];
                            string dontReplaceValue = "false";
                            if (action.Length >= 5 && action[4] != null) { options = action[4]; }
                            if (action.Length >= 7 && action[6] != null) { dontReplaceValue = action[6]; }
                            fieldvalue[3] = "false";
                            fieldvalue[4] = "";

                            fieldvalue[0] = "=" + dest_field;
                            // Only the text around the first "$" is used, e.g. "245$a" gives field
                            // "245" in slot 1 and subfield "a" in slot 4; without "$" the subfield
                            // slot stays empty.
                            if (sourceData.IndexOf("$") > -1)
                            {
                              fieldvalue[4] = sourceData.Split(("$").ToCharArray())[1];
                              fieldvalue[1] = sourceData.Split(("$").ToCharArray())[0];
                            }
                            else{ fieldvalue[1] = sourceData; }
                            fieldvalue[2] = destIndicators;
                            fieldvalue[3] = dontReplaceValue;
                            int num_copy_changes = 0;
                            copy_temp = m.Copy_Fields(ref workingFile, ref fieldvalue, ref options, out num_copy_changes);
                            // Unlike replace, the result is accepted when either the returned path
                            // is non-blank or a change was counted.
                            if (copy_temp.Trim().Length > 0 || num_copy_changes > 0)
                            {
                                workingFile = copy_temp;
                            }
                            Console.WriteLine("Copy Field Results:\n" + num_copy_changes + " modifications were made.\n\n");

                            break;
                        // Adds a field. Column 1 is the field tag, column 2 its indicators, column
                        // 3 an integer position and column 4 optional options.
                        case "add":
                            int position = 0;
                            string opt = "";
                            criteria = action[1];
                            indicators = action[2];
                            position = Convert.ToInt32(action[3]);
                            if (action.Length > 4)
                            {
                                opt = action[4];
                            }

                            int num_add_changes = 0;
                            // AddField receives one string built as "=", tag, two spaces,
                            // indicators, e.g. "500" and "10" give "=500  10"; the built string is
                            // also what the summary prints.
                            criteria = "=" + criteria + "  " + indicators;
                            string add_temp = m.AddField(ref workingFile, ref criteria, position, opt, out num_add_changes);
                            // The result is accepted when either the path is non-blank or a change
                            // was counted.
                            if (add_temp.Trim().Length > 0 || num_add_changes > 0)
                            {
                                workingFile = add_temp;
                            }

                            Console.WriteLine("Add Field Results:\nCriteria: " + criteria + "\n" + num_add_changes + " modifications were made.\n\n");

                            break;
                        // Deletes fields. Column 1 is the field, column 2 indicators, column 3 an
                        // integer count and columns 4 and 5 optional flags.
                        case "delete":
                            int num_of_reps = 0;
                            bool delete_ind = false;
                            bool case_sensative = false;
                            criteria = action[1];
                            indicators = action[2];
                            num_of_reps = Convert.ToInt32(action[3]);
                            // Convert.ToBoolean on a string accepts only "true" or "false" in any
                            // case; "1" or "0" throws FormatException and ends the whole task.
                            if (action.Length > 4)
                            {
                                delete_ind = Convert.ToBoolean(action[4]);
                                if (action.Length > 5)
                                {
                                    case_sensative = Convert.ToBoolean(action[5]);
                                }
                            }
                            int num_delete_changes = 0;
                            string delete_temp = m.DeleteField(ref workingFile, ref criteria, ref indicators, num_of_reps, delete_ind, case_sensative, out num_delete_changes);
                            if (delete_temp.Trim().Length > 0 || num_delete_changes > 0)
                            {
                                workingFile = delete_temp;
                            }

                            Console.WriteLine("Delete Field Results:\nCriteria: " + criteria + "\n" + num_delete_changes + " modifications were made.\n\n");

                            break;
                        // The plain subfield edit and the five case conversions share one path:
                        // each fills a four-slot values array and a two-slot options array and
                        // then chooses an edit method by field type.
                        case "subfield_edit":
                        case "lowercase":
                        case "uppercase":
                        case "titlecase":
                        case "initialcase":
                        case "initialcharactercase":
                          // options_for_edit[0] is a mode number (103 selects Advanced_Edit) and
                          // options_for_edit[1] a comparison mode; values holds "="+field, field
                          // selector text, and two further strings whose meaning depends on the
                          // edit method.
                          int[] options_for_edit = new int[2] { 0, 0 };
                          string[] values = new string[4] { "", "", "", "" };
                          if (action[0].ToLower() == "subfield_edit")
                          {
                              criteria = action[1];
                              string execution_info = action[2];
                              indicators = action[3];
                              string indicator_info = action[4];
                              options_for_edit[0] = 0;
                              values[0] = "=" + criteria;
                              values[1] = execution_info;
                              values[2] = indicators;
                              values[3] = indicator_info;

                              int left = 0;
                              int right = 0;
                              // Column 5 is "mode|comparison" with blanks read as 0, e.g. "103|1"
                              // gives mode 103 and comparison 1, "|2" gives 0 and 2, and a single
                              // "5" gives mode 0 and comparison 5.
                              string[] case_sensative_spliter = action[5].Split("|".ToCharArray());
                              if (case_sensative_spliter.Length == 1)
                              {
                                left = 0;
                                right = Convert.ToInt32(case_sensative_spliter[0]);
                              }
                              else
                              {
                                if (case_sensative_spliter[0] == "")
                                {
                                  case_sensative_spliter[0] = "0";
                                }
                                left = Convert.ToInt32(case_sensative_spliter[0]);
                                if (case_sensative_spliter[1] == "")
                                {
                                  case_sensative_spliter[1] = "0";
                                }
                                right = Convert.ToInt32(case_sensative_spliter[1]);
                              }
                              options_for_edit[1] = right; //Specifiy case sensative search
                              options_for_edit[0] = left;
                          }
                          else
                          {
                              //Use the function information to deteremine the appropriate options...
                            options_for_edit[0] = 0;
                            // Case conversions always use regex comparison and mode 0, so they go
                            // to Edit_ControlField or Edit_Subfield, never Advanced_Edit.
                            options_for_edit[1] = Convert.ToInt32(meedit60.meedit60.TextCompare.REGEX);
                            string editField = "";
                            string editCase = "";
                            // Column 1 must be field$subfield, e.g. "245$a" gives values[0] "=245"
                            // and values[1] "a"; any parts after a second "$" are ignored.
                            string[] spliter = action[1].Split("$".ToCharArray());
                            if (spliter.Length > 1)
                            {
                              editField = spliter[0];
                              editCase = spliter[1];
                              values[0] = "=" + editField;
                              values[1] = editCase;
                              // Each case fills values[2] with a capture pattern and values[3]
                              // with a replacement that wraps capture groups in lcase(), ucase()
                              // or titlecase() markers, keeping the first captured character as it
                              // is.
                              switch (action[0].ToLower())
                              {
                                case "lowercase":
                                  string lc_pattern = "(.)(.*)";
                                  string lc_replaceFields = "$1lcase($+)";
                                  values[2] = lc_pattern;
                                  values[3] = lc_replaceFields;
                                  break;
                                case "uppercase":
                                  string uc_pattern = "(.)(.*)";
                                  string uc_replaceFields = "$1ucase($+)";
                                  values[2] = uc_pattern;
                                  values[3] = uc_replaceFields;
                                  break;
                                case "titlecase":
                                  string tc_pattern = "(.)(.*)";
                                  string tc_replaceFields = "$1titlecase($2)";
                                  values[2] = tc_pattern;
                                  values[3] = tc_replaceFields;
                                  break;
                                case "initialcase":
                                  // Captures three groups so the second character is uppercased
                                  // and the rest lowercased while the first is kept.
                                  string ic_pattern = "(.)(.)(.*)";
                                  string ic_replaceFields = "$1ucase($2)lcase($3)";
                                  values[2] = ic_pattern;
                                  values[3] = ic_replaceFields;
                                  break;
                                case "initialcharactercase":
                                  // Only the second character of the value is uppercased;
                                  // everything after it is left untouched because the pattern does
                                  // not capture it.
                                  string ich_pattern = "(^.)(.)";
                                  string ich_replaceFields = "$1ucase($2)";
                                  values[2] = ich_pattern;
                                  values[3] = ich_replaceFields;
                                  break;
                              }
                            }
                            else
                            {
                              // Without a "$" there is no subfield to edit, so the action is
                              // skipped with no message.
                              continue;
                            }
                          }

                          string edit_temp = "";
                          int num_edit_changes = 0;
                        // Any edit using regex comparison, including a subfield_edit whose
                        // comparison number equals TextCompare.REGEX, has its replacement text
                        // passed through fixRegEx first.
                        if(options_for_edit[1] == Convert.ToInt32(meedit60.meedit60.TextCompare.REGEX))
                        {
                            values[3] = m.fixRegEx(values[3]);
                        }

                          // The text after "=" decides the route: "ldr" or a number below 10 is a
                          // control field, e.g. "=008"; a number of 10 or more such as "=245", or
                          // any other text, is a data field.
                          if (helpers.IsNumeric(values[0].Substring(1)) || values[0].Substring(1).ToLower() == "ldr")
                          {
                            //Control Field or LDR - use edit controlfield
                            if (values[0].Substring(1).ToLower() == "ldr" || Convert.ToInt32(values[0].Substring(1)) < 10)
                            {
                              // Control fields use Edit_ControlField unless mode 103 asks for
                              // Advanced_Edit; the "$" in values[1] is kept here.
                              if (options_for_edit[0] == 103)
                              {
                                edit_temp = m.Advanced_Edit(ref workingFile, ref values, ref options_for_edit, out num_edit_changes);
                              }
                              else
                              {
                                edit_temp = m.Edit_ControlField(ref workingFile, ref values, out num_edit_changes);
                              }
                            }
                            else{ 
                              // For data fields every "$" is removed from values[1] before the
                              // call, e.g. "$a" becomes "a".
                              if (values[1].IndexOf("$") > -1) { values[1] = values[1].Replace("$", ""); }
                              if (options_for_edit[0] == 103) { 
                                options_for_edit[0] = 103;
                                edit_temp = m.Advanced_Edit(ref workingFile, ref values, ref options_for_edit, out num_edit_changes); 
                              }
                              else { edit_temp = m.Edit_Subfield(ref workingFile, ref values, ref options_for_edit, out num_edit_changes); }
                            }
                          }
                          else{ 
                            // Non-numeric field names other than ldr take the same data-field
                            // route as numbers of 10 or more.
                            if (values[1].IndexOf("$") > -1) { values[1] = values[1].Replace("$", ""); }
                            if (options_for_edit[0] == 103) {
                                options_for_edit[0] = 103;
                                edit_temp = m.Advanced_Edit(ref workingFile, ref values, ref options_for_edit, out num_edit_changes); 
                            }
                            else { edit_temp = m.Edit_Subfield(ref workingFile, ref values, ref options_for_edit, out num_edit_changes); }
                          }

                          // The returned path is used only when a change was made and the path is
                          // non-blank.
                          if (num_edit_changes > 0 && edit_temp.Trim().Length > 0)
                          {
                            workingFile = edit_temp;
                          }
                          Console.WriteLine("Edit Subfield Results:\n" + num_edit_changes + " modifications were made.\n\n");

                          break;
                        // Removes subfields or subfield text. Column 1 is the field, column 2 the
                        // value, column 3 indicators and column 4 "mode|comparison".
                        case "subfield_remove":

                          string remove_subfield = action[1];
                          string editValue = action[2];
                          string remove_indicators = action[3];

                          int remove_index = 0;
                          int remove_case_sensative = 0;
                          int[] remove_options = new int[2] { 0, 0 };
                          // Slot 3 stays at two spaces; only slots 0 to 2 are set from the task
                          // line.
                          string[] remove_values = new string[4] { "".PadRight(2), "".PadRight(2), "".PadRight(2), "".PadRight(2) };
                          remove_values[0] = "=" + remove_subfield;
                          remove_values[1] = editValue;
                          remove_values[2] = remove_indicators;

                          // Parsed like subfield_edit's column 5: a single value is the comparison
                          // with mode 0, and blank parts count as 0.
                          string[] case_sensative_editor_remover = action[4].Split("|".ToCharArray());
                          if (case_sensative_editor_remover.Length <= 1)
                          {
                            remove_index = 0;
                            remove_case_sensative = Convert.ToInt32(case_sensative_editor_remover[0]);
                          }
                          else
                          {
                            if (case_sensative_editor_remover[0] == "")
                            {
                              case_sensative_editor_remover[0] = "0";
                            }
                            remove_index = Convert.ToInt32(case_sensative_editor_remover[0]);

                            if (case_sensative_editor_remover[1] == "")
                            {
                              case_sensative_editor_remover[1] = "0";
                            }
                            remove_case_sensative = Convert.ToInt32(case_sensative_editor_remover[1]);
                          }
                          remove_options[1] = remove_case_sensative;
                          remove_options[0] = remove_index;

                          int num_remove_changes = 0;
                          string remove_temp = "";
                          // Mode 107 removes whole subfields through Remove_Subfield; any other
                          // mode removes matching text through Remove_Subfield_Text.
                          if (remove_options[0] == 107)
                          {
                            remove_temp = m.Remove_Subfield(ref workingFile, ref remove_values, ref remove_options, out num_remove_changes);
                          }
                          else
                          {
                            remove_temp = m.Remove_Subfield_Text(ref workingFile, ref remove_values, ref remove_options, out num_remove_changes);
                          }
                          // The summary is printed only when something changed, so an action that
                          // changed nothing prints nothing.
                          if (num_remove_changes > 0 && remove_temp.Trim().Length > 0)
                          {
                            workingFile = remove_temp;
                            Console.WriteLine("Delete Subfield Results:\n" + num_remove_changes + " modifications were made.\n\n");
                          }

                          break;
                        // Edits whole fields. Column 1 is the field, column 2 indicators, column 3
                        // an integer option, column 4 the pattern and column 5 optional subfield
                        // criteria.
                        case "editfield":

                          string edit_Criteria = action[1];
                          string edit_Indicators = action[2];
                          string edit_Pattern = action[4];
                          int edit_options = Convert.ToInt32(action[3]);
                          string edit_SubfieldCriteria = "";
                          if (action.Length > 5)
                          {
                            edit_SubfieldCriteria = action[5];
                          }

                          // && binds tighter than ||, so this reads (numeric and below 10) or
                          // "ldr", and the number is parsed only for numeric text; control fields
                          // get the criteria appended after a "|", e.g. "008" and "abc" give
                          // "008|abc".
                          if (helpers.IsNumeric(edit_Criteria) && Convert.ToInt32(edit_Criteria) < 10 || edit_Criteria.ToLower() == "ldr")
                          {
                            edit_Criteria = edit_Criteria + "|" + edit_SubfieldCriteria;
                          }
                          int num_fieldedit_changes = 0;
                          string fieldedit_temp = m.Edit_Field(ref workingFile, ref edit_Criteria, ref edit_Indicators, ref edit_Pattern, edit_options, out num_fieldedit_changes);
                          if (num_fieldedit_changes > 0 && fieldedit_temp.Trim().Length > 0)
                          {
                            workingFile = fieldedit_temp;
                          }
                          Console.WriteLine("Edit Field Process Complete\n" + num_fieldedit_changes + " modifications made.");
                          break;
                        // Builds linked-data links. Columns 1 to 3 are required 0/1 flags; columns
                        // 4 to 6 are optional and default to "0", "001" and "0".
                        case "linkeddata":
                          string LCID = action[1];
                          string AutoTopic = action[2];
                          string VIAF = action[3];
                          string OCLCWorkID = "0";
                          string OCLCField = "001";
                          string fix3xx = "0";
                          // Each optional column is read only when the line is long enough, so a
                          // short line keeps the defaults above.
                          if (action.Length > 4) { OCLCWorkID = action[4]; }
                          if (action.Length > 5) { OCLCField = action[5]; }
                          if (action.Length > 6) { fix3xx = action[6]; }

                          Hashtable linkedData = new Hashtable();
                          linkedData["option1"] = LCID;
                          linkedData["option2"] = AutoTopic;
                          linkedData["option3"] = VIAF;
                          linkedData["option4"] = OCLCWorkID;
                          linkedData["option5"] = OCLCField;
                          linkedData["option6"] = fix3xx;

                          m.MARCEDIT_VERSION = "6.2";

                          Hashtable currentPrefs = new Hashtable();
                          // Flags go through an integer first, so "0" is false and any other
                          // number true; non-numeric text throws and ends the whole task.
                          currentPrefs["VIAF"] = Convert.ToBoolean(Convert.ToInt32(linkedData["option3"]));
                          currentPrefs["VIAFINDEX"] = "";
                          currentPrefs["LCID"] = Convert.ToBoolean(Convert.ToInt32(linkedData["option1"]));
                          currentPrefs["OCLCWORKID"] = Convert.ToBoolean(Convert.ToInt32(linkedData["option4"]));
                          currentPrefs["AUTOSUBJECT"] = Convert.ToBoolean(Convert.ToInt32(linkedData["option2"]));
                          currentPrefs["OCLCFIELD"] = linkedData["option5"];
                          currentPrefs["F3xx"] = Convert.ToBoolean(Convert.ToInt32(linkedData["option6"]));
                          currentPrefs["LIMITCOLLECTION"] = "";
                          // The rules file entry is added only when that file exists in the
                          // configuration folder; otherwise the key is absent.
                          if (File.Exists(helpers.ConfigDataPath() + "linked_data_profile.xml")) { currentPrefs["RULESFILE"] = helpers.ConfigDataPath() + "linked_data_profile.xml"; }


                          // BuildLinks also receives sDest; its returned path is used whenever it
                          // is non-blank, since no change count is returned.
                          string links_temp = m.BuildLinks(workingFile, sDest, currentPrefs);
                          if (links_temp.Trim().Length > 0)
                          {
                            workingFile = links_temp;
                          }

                          Console.WriteLine("Build Links Process has completed.\n");
                          
                          break;
                        // Builds a new field from a pattern. Column 1 is the pattern, columns 2
                        // and 3 integer flags, and columns 4 and 5 optional integer flags.
                        case "buildnewfield":
                            Hashtable buildNewFieldInfo = new Hashtable();

                            buildNewFieldInfo["pattern"] = "0";
                            buildNewFieldInfo["isEscaped"] = 0;
                            buildNewFieldInfo["ReplaceIfFound"] = 0;
                            buildNewFieldInfo["ifNotPresent"] = 0;
                            buildNewFieldInfo["AlwayAdd"] = 0;

                            buildNewFieldInfo["pattern"] = action[1];
                            buildNewFieldInfo["isEscaped"] = Convert.ToInt32(action[2]);
                            buildNewFieldInfo["ReplaceIfFound"] = Convert.ToInt32(action[3]);
                            // If column 4 parses but column 5 is missing or bad, the exception is
                            // swallowed after ifNotPresent is set, so AlwayAdd stays 0.
                            if (action.Length > 4)
                            {
                                try
                                {
                                    buildNewFieldInfo["ifNotPresent"] = Convert.ToInt32(action[4]);
                                    buildNewFieldInfo["AlwayAdd"] = Convert.ToInt32(action[5]);
                                }
                                catch { }
                            }

                            ArrayList proxyStrings = new ArrayList();
                            string inputString = (string)buildNewFieldInfo["pattern"];
                            // Finds brace tokens of four shapes: {xxx$sub.func(args)},
                            // {xxx.func(args)}, {xxx$sub} and {xxx}, where xxx is any three
                            // characters and sub is 1 to 8 characters; the longer shapes are
                            // listed first so they win at the same opening brace.
                            string regexPattern = @"(\{.{3}\$[^\}]{1,8}\.[a-z]*\([^{]*\)\})|(\{.{3}\.[a-z]*\([^{]*\)\})|(\{.{3}\$[^\}]{1,8}\})|(\{.{3}\})";
                            foreach (System.Text.RegularExpressions.Match newValue in System.Text.RegularExpressions.Regex.Matches(inputString, regexPattern))
                            {
                              proxyStrings.Add(newValue.ToString().Trim("{}".ToCharArray()));
                            }
                            // Tokens are stored without their braces and in pattern order, e.g.
                            // "{245$a}" becomes "245$a".
                            buildNewFieldInfo["proxyParams"] = proxyStrings;

                            int num_bnfChanges = 0;
                            string bnfString = m.BuildNewField(workingFile, buildNewFieldInfo, out num_bnfChanges);
                            if (num_bnfChanges > 0 && bnfString.Trim().Length > 0)
                            {
                              workingFile = bnfString;
                            }
                            Console.WriteLine("Build New Field Task has completed.\nCritiera: " + buildNewFieldInfo["pattern"] + "\n" + num_bnfChanges + " modifications have been made.");

                            break;
                        // Runs the RDA helper conversion. Column 1 is a "|" separated list of 0/1
                        // flags in a fixed order; without a "|" nothing is run.
                        case "rdahelper":
                            meedit60.meedit60.RDAFields rda = new meedit60.meedit60.RDAFields();
                            if (action[1].IndexOf("|") > -1)
                            {

                                string[] rdaSettings = action[1].Split("|".ToCharArray());
                                // Flags map by position to the RDAFields members; positions past
                                // 15 are ignored and missing positions keep their default, e.g.
                                // "1|0" sets only f336 true and f337_338 false.
                                for (int j = 0; j < rdaSettings.Length; j++)
                                {
                                    switch (j)
                                    {
                                        case 0: rda.f336 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 1: rda.f337_338 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 2: rda.f344 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 3: rda.f345 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 4: rda.f346 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 5: rda.f347 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 6: rda.f380 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 7: rda.f381 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 8: rda.fQualified_Info = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 9: rda.f040 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 10: rda.f260 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 11: rda.dGMD = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 12: rda.fGMD = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 13: rda.fAbbrev = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 14: rda.f264_sign = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                        case 15: rda.f502 = Convert.ToBoolean(Convert.ToInt32(rdaSettings[j]));
                                            break;
                                    }
                                }

                                string rdaAbbrPath = helpers.ConfigDataPath() + "rda_abbrev.txt";
                                string rdaReplacePath = helpers.ConfigDataPath() + "rda_fields.txt";
                                int num_rdaChanged = 0;
                                // AACR2TwoRDA writes directly to sDest, so the working file
                                // becomes sDest whether or not anything changed.
                                m.AACR2TwoRDA(workingFile, sDest, rda, rdaAbbrPath, rdaReplacePath, out num_rdaChanged);
                                workingFile = sDest;

                                Console.WriteLine("RDA Process has completed.");
                            }

                            break;


                        // Changes indicators. Column 1 is the field, column 2 the new indicator
                        // value, column 3 indicators and column 4 a string; slot 2 of the array is
                        // always empty.
                        case "indicator":
                            criteria = action[1];
                            indicators = action[3];
                            string subcriteria = "";
                            string newIndicator = action[2];
                            string newString = action[4];
                            string[] indicator_values = new string[4] { "".PadRight(2), "".PadRight(2), "".PadRight(2), "".PadRight(2) };
                            int num_indicator_changes = 0;
                            indicator_values[0] = "=" + criteria;
                            indicator_values[1] = newIndicator;
                            indicator_values[2] = subcriteria;
                            indicator_values[3] = newString;
                            string indicator_temp = m.Change_Indicators(ref workingFile, ref indicator_values, out num_indicator_changes);
                            // Only the change count decides whether the result path is used; this
                            // action prints no summary.
                            if (num_indicator_changes > 0) { workingFile = indicator_temp; }
                            break;

                        // Swaps or moves field data. Columns 1 to 9 are required; columns 10 to 14
                        // are optional and are read one by one only while the line is long enough.
                        case "swap":
                            string criteria1 = action[1];
                            string apply_criteria1 = action[2];
                            string subcriteria1 = action[3];
                            
                            string criteria2 = action[4];
                            string apply_criteria2 = action[5];
                            string subcriteria2 = action[6];
                            string criteria3 = action[7];
                            
                            string requiredInd = "";
                            int reqIndPOSInt = Convert.ToInt32(action[8]);
                            int deleteSource = Convert.ToInt32(action[9]);
                            int newIndSet = 1;
                            int mergeField = 0;
                            int replaceField = 0;
                            int ignoreInd = 0;

                            // Defaults for a short line: new indicator setting 1, no required
                            // indicator, no merge, no replace and indicators not ignored.
                            if (action.Length >= 11) { newIndSet = Convert.ToInt32(action[10]); }
                            if (action.Length >= 12) { requiredInd = action[11]; }
                            if (action.Length >= 13) { mergeField = Convert.ToInt32(action[12]); }
                            if (action.Length >= 14) { replaceField = Convert.ToInt32(action[13]); }
                            if (action.Length >= 15) { ignoreInd = Convert.ToInt32(action[14]); }


                            string[] swap_source = new string[5] { "", "", "", "", "" };
                            string[] swap_dest = new string[5] { "", "", "", "", "" };
                            int[] swap_options = new int[4] { 0, 0, 0, 0 };
                            int num_swap_changes = 0;

                            swap_source[0] = criteria1;
                            swap_source[1] = apply_criteria1;
                            swap_source[2] = subcriteria1;
                            swap_source[3] = criteria2;
                            swap_source[4] = ignoreInd.ToString();

                            // An empty source indicator match becomes "**".
                            if(swap_source[1].Length == 0) { swap_source[1] = "**"; }

                            swap_dest[0] = apply_criteria2;
                            swap_dest[1] = subcriteria2;
                            swap_dest[2] = criteria3;
                            swap_dest[3] = requiredInd;
                            // The replace option is passed as text, "False" for 0 and "True" for
                            // any other number.
                            if(replaceField == 0)
                            {
                                swap_dest[4] = false.ToString(); 
                            }
                            else
                            {
                                swap_dest[4] = true.ToString(); 
                            }

                            // Option order expected by Swap_Fields: required indicator position,
                            // delete source, new indicator setting, merge.
                            swap_options[0] = reqIndPOSInt;
                            swap_options[1] = deleteSource;
                            swap_options[2] = newIndSet;
                            swap_options[3] = mergeField;

                            string swap_temp = m.Swap_Fields(ref workingFile, ref swap_source, ref swap_dest, ref swap_options, out num_swap_changes);
                            if (num_swap_changes > 0 && swap_temp.Trim().Length > 0)
                            {
                                workingFile = swap_temp;
                            }
                            Console.WriteLine("Swap Field Function Completed.\n" + num_swap_changes + " modifications were made.");

                            break;
                        // Converts coordinates to decimal degrees. Column 1 is colon separated: a
                        // field followed by four coordinates, e.g. "034:d:e:f:g".
                        case "converttodecimal":
                          if (!string.IsNullOrEmpty(action[1]))
                          {
                            string[] decimalInfo = new string[4];
                            string[] spitdecdegrees = action[1].Split(":".ToCharArray());



                            // Text with no colon is rejected with a message and the action
                            // skipped; decimalInfo is only filled here, and
                            // ConvertToDecimalDegrees receives the unsplit column 1.
                            if (spitdecdegrees.Length > 1)
                            {
                              decimalInfo[0] = spitdecdegrees[1];
                              decimalInfo[1] = spitdecdegrees[2];
                              decimalInfo[2] = spitdecdegrees[3];
                              decimalInfo[3] = spitdecdegrees[4];
                            }
                            else 
                            { 
                                Console.WriteLine("Convert degrees to decimal degrees failed. Function requires the definition of a field and four coordinates.");
                                continue; 
                            }
                            int num_dd_changes = 0;
                            // The result is used, and the summary printed, only when at least one
                            // change was made.
                            string ddd_temp = m.ConvertToDecimalDegrees(workingFile, action[1], out num_dd_changes);
                            if (num_dd_changes > 0)
                            {
                              workingFile = ddd_temp;
                              Console.WriteLine("Convert to Decimal Degrees completed.\n" + num_dd_changes + " modifications made.");
                            }
                          }
                          else { Console.WriteLine("Convert degrees to decimal degrees failed. Task provided no field data for evaluation."); }
                          break;
                        // Cleans characters using a mapping file from the configuration folder,
                        // named in column 1.
                        case "cleansmartcharacters":
                          Hashtable regexforscleanup = new Hashtable();
                          // The file is read as UTF-8 with byte order mark detection turned off.
                          StreamReader lineRead = new StreamReader(helpers.ConfigDataPath() + action[1], Encoding.UTF8, false);
                          string tempValue = "";
                          string dcode_op = "";
                          while (lineRead.Peek() > -1)
                          {
                            tempValue = lineRead.ReadLine();
                            if (tempValue.Trim().Length > 0)
                            {
                              // Comment lines starting with "#" and containing "regex" switch the
                              // key prefix to "#regex_" for all later lines; a "basic" header does
                              // not switch it back.
                              if (tempValue.StartsWith("#") && tempValue.ToLower().IndexOf("basic") > -1) { }
                              else if (tempValue.StartsWith("#") && tempValue.ToLower().IndexOf("regex") > -1)
                              {
                                dcode_op = "#regex_";
                              }
                              if (tempValue.IndexOf("\t") > -1)
                              {
                                string[] tempValuePair = tempValue.Split("\t".ToCharArray());
                                // Each tab-separated line becomes key (with the current prefix)
                                // and replacement; the first occurrence of a key wins, e.g. "x\ty"
                                // after a regex header is stored as "#regex_x" mapped to "y".
                                if (!regexforscleanup.ContainsKey(dcode_op + tempValuePair[0]))
                                {
                                  regexforscleanup.Add(dcode_op + tempValuePair[0], tempValuePair[1]);
                                }
                              }
                            }
                          }
                          lineRead.Close();
                          string scc_temp = "";
                          bool scc_changed = false;
                          scc_temp = m.CleanSmartCharaters(workingFile, regexforscleanup, out scc_changed);
                          // When nothing changed the action is skipped, so neither the path nor
                          // the message is updated.
                          if (!scc_changed) { continue; }
                          workingFile = scc_temp;
                          Console.WriteLine("Smart Character Clean-up has completed.");

                          break;
                        // Removes blank lines; the result is used only when some were removed and
                        // the returned path is non-blank.
                        case "removeblanklines":
                          int value = 0;
                          string btemp = m.RemoveBlankLines(ref workingFile, out value);
                          if (value > 0 && btemp.Trim().Length > 0) { workingFile = btemp; }
                          Console.WriteLine("Remove Blank Lines Processed.\n" + value + " modifications made.");
                          break;
                    }
                }
                // The destination always ends up with the final result: if no action produced a
                // new path, the untouched source is copied over sDest, overwriting it.
                if (workingFile != sDest) { File.Copy(workingFile, sDest, true); }
            }
            catch (Exception ex)
            {
                // Only the message is written; the failed action and any later actions leave no
                // result in sDest from this run.
                Console.Error.WriteLine("Task failed: " + ex.Message);
                Environment.ExitCode = 1;
            }
        }

    }
}
