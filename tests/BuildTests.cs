/*
 * xUnit facts that run task lines through Run on small .mrk texts built from Book and Score, then
 * compare the whole output text. They cover placeholder filling and its flags, degree conversion
 * and the smart-character table.
 */
using Xunit;
using static cmarcedit.tests.TaskTests;

namespace cmarcedit.tests
{
    public class BuildTests
    {
        [Fact]
        public void BuildNewFieldFillsThePlaceholders()
        {
            string result = Run(Book + Score, "buildnewfield\t=999  \\\\$a{245$ab.replace(title,name).ucase()} ({001.substring(3,2)}) {650}\t0\t0");
            // 245$ab joins its subfields with a space before replace and ucase run, and 650 yields
            // its subfields with the indicators cut off, so its own $a stays.
            Assert.Equal(Book.Replace("\n\n", "\n=999  \\\\$aTHE NAME : SUB NAME / (12) $aCats.\n\n") + Score, result);
        }

        [Fact]
        public void BuildNewFieldFlagsDecideWhereTheFieldGoes()
        {
            string mrk = Book.Replace("\n\n", "\n=999  \\\\$aOld.\n\n") + Score;
            string result = Run(mrk, "buildnewfield\t=999  \\\\$a{650.trim()}\t1\t1\t0\t1");
            Assert.Equal(mrk.Replace("$aOld.", "$a{dollar}aCats.").Replace("$aMusic.\n", "$aMusic.\n=999  \\\\$a\n"), result);
            result = Run(mrk, "buildnewfield\t=999  \\\\$a{001.lcase()}\t0\t0\t1\t0");
            Assert.Equal(mrk.Replace("$aMusic.\n", "$aMusic.\n=999  \\\\$aocm999\n"), result);
        }

        [Fact]
        public void ConvertToDecimalChangesDegreesAndSkipsALineWithoutCoordinates()
        {
            string mrk = "=LDR  00000nem  2200000 a 4500\n=034  1\\$aa$dW0793000$e-77.5$fN0430000$gS0413000\n\n";
            string result = Run(mrk, "converttodecimal\t034", "converttodecimal\t034:d:e:f:g");
            // W0793000 is 79 + 30/60 = 79.5, negated for west; $e is already decimal, fails the
            // hdddmmss shape and stays as it is.
            Assert.Equal(mrk.Replace("$dW0793000$e-77.5$fN0430000$gS0413000", "$d-79.5$e-77.5$f43$g-41.5"), result);
        }

        [Fact]
        public void CleanSmartCharactersUsesTheShippedTable()
        {
            string result = Run(Book.Replace("The title", "\u201cThe\u201d title\u2019s \u2014 \u2026"), "cleansmartcharacters\tsmart_characters.txt");
            Assert.Equal(Book.Replace("The title", "\"The\" title's -- ..."), result);
        }
    }
}
