using Xunit;
using static cmarcedit.tests.TaskTests;

namespace cmarcedit.tests
{
    public class EditTests
    {
        const string Ldr = "=LDR  00000nam  2200000 a 4500\n";

        [Fact]
        public void CopyCopiesTheNamedSubfieldsKeepingOrReplacingTheDestField()
        {
            string mrk = Book.Replace("=650", "=246  1\\$aOld.\n=650") + Score;
            string result = Run(mrk, "copy\t246\t245$ab\t30\ttitle\t\tfalse");
            Assert.Equal(mrk.Replace("=246  1\\$aOld.", "=246  30$aThe title :$bsub title /"), result);
            result = Run(mrk, "copy\t246\t245\t\t\t\ttrue");
            Assert.Equal(mrk.Replace("$aMusic.\n", "$aMusic.\n=246  00$aMusic.\n"), result);
        }

        [Fact]
        public void SubfieldEditFindsInTheNamedSubfieldsOrTheWholeField()
        {
            Assert.Equal(Book.Replace("by someone", "by anyone"), Run(Book, "subfield_edit\t245\tbc\tSOMEONE\tanyone\t0|0"));
            Assert.Equal(Book, Run(Book, "subfield_edit\t245\tbc\tSOMEONE\tanyone\t0|1"));
            Assert.Equal(Book.Replace("$bsub", "$csub"), Run(Book, "subfield_edit\t245\tb\t^b(.*)\tc$1\t0|2"));
            Assert.Equal(Book.Replace("title :$b", "title$b"), Run(Book, "subfield_edit\t245\tc\t :\t\t103|0"));
        }

        [Fact]
        public void CaseActionsChangeTheCaseOfTheSubfieldText()
        {
            string mrk = Ldr + "=100  1\\$aSMITH, JOHN.\n=245  10$aTHE TITLE\n=246  30$athe other title\n=500  \\\\$aa note.\n=650  \\0$aCATS AND DOGS.\n\n";
            string result = Run(mrk, "lowercase\t100$a", "lowercase\t245", "initialcase\t245$a", "uppercase\t246$a", "titlecase\t650$a", "initialcharactercase\t500$a");
            Assert.Equal(Ldr + "=100  1\\$asmith, john.\n=245  10$aThe title\n=246  30$aTHE OTHER TITLE\n=500  \\\\$aA note.\n=650  \\0$aCats And Dogs.\n\n", result);
        }

        [Fact]
        public void ControlFieldsAreEditedAtAPositionWhereTheFindMatches()
        {
            string mrk = Ldr + "=008  920219s1992    nyu           000 1 eng d\n\n";
            string result = Run(mrk, "subfield_edit\tLDR\t6\ta\tc\t0|0", "subfield_edit\tLDR\t7\ta\tc\t0|0", "editfield\t008\teng\t0\tfre\t35-37", "editfield\t008\tger\t0\tfre\t35-37");
            Assert.Equal(mrk.Replace("nam", "ncm").Replace("eng", "fre"), result);
        }

        [Fact]
        public void SubfieldRemoveRemovesTheSubfieldsOrTheirText()
        {
            Assert.Equal(Book.Replace(" /$cby someone.", " /"), Run(Book, "subfield_remove\t245\tbc\tsomeone\t107|0"));
            Assert.Equal(Book.Replace("$bsub title", "$btitle"), Run(Book, "subfield_remove\t245\t$b\tsub \t0|0"));
        }

        [Fact]
        public void EditFieldFindsInTheWholeFieldData()
        {
            Assert.Equal(Book.Replace("=245  10$aThe title", "=245  00$aA title"), Run(Book, "editfield\t245\t^10\\$aThe\t2\t00$$aA"));
        }

        [Fact]
        public void IndicatorChangesMatchingIndicatorsKeepingThoseMarkedStar()
        {
            string mrk = Book.Replace("\n\n", "\n=650  \\7$aDogs.\n\n");
            Assert.Equal(mrk.Replace("\\0$a", "70$a"), Run(mrk, "indicator\t650\t*0\t\t7*"));
        }

        [Fact]
        public void SwapMovesTheSubfieldsToANewDestField()
        {
            string mrk = Ldr + "=650  \\0$aCats.$xHistory.\n=650  \\7$aDogs.$2local.\n=651  \\0$aOld.\n\n";
            string result = Run(mrk, "swap\t650\t**\tax\t651\t\\4\tab\t\t2\t0\t1\t0\t0\t1\t0");
            Assert.Equal(mrk.Replace("=651  \\0$aOld.", "=651  \\4$aCats.$bHistory."), result);
        }

        [Fact]
        public void SwapMergesIntoTheFirstDestFieldAndDeletesTheSource()
        {
            string mrk = Ldr + "=500  \\\\$aFirst.\n=500  \\\\$aSecond.\n=590  \\\\$aLocal one.$5XX\n=590  \\\\$aLocal two.\n\n";
            string result = Run(mrk, "swap\t590\t00\ta\t500\t\t\t\t0\t1\t0\t\t1\t0\t1");
            Assert.Equal(Ldr + "=500  \\\\$aFirst.$aLocal one.$aLocal two.\n=500  \\\\$aSecond.\n=590  \\\\$5XX\n\n", result);
        }
    }
}
