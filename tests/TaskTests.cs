using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cmarcedit.tests
{
    public class TaskTests
    {
        internal const string Book = "=LDR  00000nam  2200000 a 4500\n=001  ocm12345\n=245  10$aThe title :$bsub title /$cby someone.\n=650  \\0$aCats.\n\n";
        internal const string Score = "=LDR  00000ncm  2200000 a 4500\n=001  ocm999\n=245  00$aMusic.\n\n";
        internal static string Source, Dest;

        internal static void Task(string name, params string[] lines)
        {
            Directory.CreateDirectory(helpers.TaskDataPath());
            File.WriteAllText(helpers.TaskDataPath() + name, string.Join("\n", lines));
        }

        // Runs test.txt, holding the lines, on the records as the program does, and returns DEST.
        internal static string Run(string mrk, params string[] lines)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Source = Path.Combine(dir, "in.mrk");
            Dest = Path.Combine(dir, "out.mrk");
            File.WriteAllText(Source, mrk);
            Task("test.txt", lines);
            TaskClass.PrepTask();
            TaskClass.RunTask(Source, Dest, "test.txt");
            Assert.Equal(mrk, File.ReadAllText(Source));
            return File.ReadAllText(Dest);
        }

        [Fact]
        public void MainRunsTheTaskFileOrPrintsUsage()
        {
            Run(Book, "replace\tcats\tDogs\t0");
            File.Delete(Dest);
            Program.Main(new string[] { Source, Dest, "test.txt" });
            Assert.Contains("=650  \\0$aDogs.", File.ReadAllText(Dest));

            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Program.Main(new string[] { Source, Dest });
            Assert.StartsWith("Usage:", output.ToString());

            StringWriter error = new StringWriter();
            Console.SetError(error);
            Task("bad.txt", "replace\tcats\tDogs\tnot a number");
            Program.Main(new string[] { Source, Dest + ".bad", "bad.txt" });
            Assert.StartsWith("Task failed:", error.ToString());
            Assert.Equal(1, Environment.ExitCode);
            Assert.False(File.Exists(Dest + ".bad"));
            Environment.ExitCode = 0;
        }

        [Fact]
        public void ReplaceIgnoresCaseOrKeepsToTheNamedTags()
        {
            Assert.Equal(Book.Replace("title", "name"), Run(Book, "replace\tTITLE\tname\t0"));
            string result = Run(Book + Score, "replace\t^(=\\d+  ..)\\$a(\\w)\t$1$a[$2]\t0\t2..|650\t2");
            Assert.Contains("=245  10$a[T]he title", result);
            Assert.Contains("=650  \\0$a[C]ats.", result);
            Assert.Contains("=245  00$a[M]usic.", result);
            Assert.Contains("=001  ocm12345", result);
        }

        [Fact]
        public void AddPutsTheFieldInTagOrderOrLastWhereTheConditionHolds()
        {
            string result = Run(Book + Score, "add\t300\t\\\\$a1 v.\t0", "add\t590\t\\\\$aNote.\t1\tCats");
            Assert.Contains("=245  10$aThe title :$bsub title /$cby someone.\n=300  \\\\$a1 v.\n=650  \\0$aCats.\n=590  \\\\$aNote.\n\n", result);
            Assert.EndsWith("=245  00$aMusic.\n=300  \\\\$a1 v.\n\n", result);
        }

        [Fact]
        public void DeleteRemovesFieldsHoldingTheTextUpToTheCount()
        {
            string mrk = Book.Replace("\n\n", "\n=650  \\0$aDogs.\n=650  \\0$aBirds.\n\n");
            Assert.Equal(mrk.Replace("=650  \\0$aDogs.\n", ""), Run(mrk, "delete\t650\tdogs\t0"));
            Assert.Equal(mrk.Replace("=650  \\0$aCats.\n", ""), Run(mrk, "delete\t650\t\t1"));
            Assert.Equal(mrk, Run(mrk, "delete\t650\tdogs\t0\tfalse\ttrue"));
        }

        [Fact]
        public void RemoveBlankLinesDropsBlankLinesAndEmptyFields()
        {
            string mrk = "\n" + Book.Replace("=650", "\n=500  \\\\$a \n=650") + "\n\n" + Score;
            Assert.Equal(Book + Score, Run(mrk, "removeblanklines"));
        }

        [Fact]
        public void TaskListRunsTheNestedTaskOnceAndGoesOnFromItsResult()
        {
            Task("nested.txt", "task_list\tagain\tnested.txt", "replace\tCats\tDogs\t0");
            Console.SetIn(new StringReader("\n"));
            string result = Run(Book, "task_list\tnested\tnested.txt", "replace\tDogs\tBirds\t0");
            Assert.Equal(Book.Replace("Cats", "Birds"), result);
        }

        [Fact]
        public void InputboxUsesTheReplyAndAnEmptyReplyDropsTheLine()
        {
            Console.SetIn(new StringReader("Dogs\n\n"));
            string result = Run(Book, "replace\tCats\t{inputbox_animal}\t0", "delete\t{inputbox_tag}\t\t0");
            Assert.Equal(Book.Replace("Cats", "Dogs"), result);
        }
    }
}
