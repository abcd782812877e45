/*
 * Builds small workbooks with Book and drives AceXlsXConvertor through them. CheckFile must report
 * the feed type and macro flag. ConvertToAce must rewrite link formulas into ACE calls in a
 * separate copy, over all sheets, one sheet or one cell, and answer an error string for a bad
 * cell. Each test gets its own temp directory, made when xunit creates the class for that test and
 * removed in Dispose.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace Solvelin.Ace.Excel.Tests
{
    public class AceXlsXConvertorTests : IDisposable
    {
        /// <summary>
        /// Link order sets the index used in formulas: [1] is the first service|topic pair, [2] the
        /// second.
        /// </summary>
        static readonly string[] Links = { "MEGAMA|onl", "mivzak|global", "TradeOne|cds" };
        /// <summary>
        /// S1 covers a link formula with /100, a call naming C1, a link through the second pair, an
        /// unknown function, an RTD call and a formula with no feed; C1 holds a plain value.
        /// </summary>
        static readonly string[] Sheet1 = { "S1", "A1=[1]!'Last 2'/100", "B1=mv(\"x\",5,$C$1,0)", "C1:100",
            "A2=[2]!Last3", "B2=supd(1)+1", "A3=RTD(\"gto\",,\"ta.tase.5\",\"UPD_5\")", "B3=SUM(1,2)" };
        static readonly string[] Sheet2 = { "S2", "A1=[1]!'Close 7'" };

        readonly string m_Dir = Book.NewDir();

        public void Dispose()
        {
            // The recursive delete also removes the converted copies each test writes beside its
            // source.
            Directory.Delete(m_Dir, true);
        }

        [Theory]
        [InlineData("book.xlsx", "MEGAMA|onl", "A1=[1]!'Last 2'", ExcelFileType.M2kDde, false)]
        [InlineData("book.xlsx", "TradeOne|cds", "A1=[1]!Last2", ExcelFileType.Trade1Dde, false)]
        [InlineData("book.xlsx", null, "A1=RTD(\"gto\",,\"ta.tase.5\",\"UPD_5\")", ExcelFileType.Trade1Rtd, false)]
        [InlineData("book.xlsm", null, "A1=SUM(1,2)", ExcelFileType.None, true)]
        public void CheckFile_ReportsFeedTypeAndMacro(string name, string link, string cell, ExcelFileType type, bool macro)
        {
            // One sheet, one cell and at most one link; in the last row only the .xlsm name, which
            // gives the macro-enabled type in Book, can set the macro flag.
            string file = Book.Create(Path.Combine(m_Dir, name), link == null ? new string[0] : new[] { link }, new[] { "S1", cell });

            ExcelFileProps props;
            Assert.Null(new AceXlsXConvertor().CheckFile(file, out props));
            Assert.Equal(type, props.Type);
            Assert.Equal(macro, props.Macro);
        }

        [Fact]
        public void CheckFile_AnswersErrorForFileThatIsNoWorkbookAndRemovesItsCopy()
        {
            string file = Path.Combine(m_Dir, "broken.xlsx");
            File.WriteAllText(file, "not a zip");

            ExcelFileProps props;
            Assert.StartsWith("Failed to open", new AceXlsXConvertor().CheckFile(file, out props));
            // Only the source may be left, so nothing CheckFile wrote beside it may survive the
            // failure.
            Assert.Equal(new[] { file }, Directory.GetFiles(m_Dir));
        }

        [Fact]
        public void ConvertToAce_ConvertsEverySheetIntoTheCopy()
        {
            string src = Book.Create(Path.Combine(m_Dir, "book.xlsx"), Links, Sheet1, Sheet2);
            byte[] before = File.ReadAllBytes(src);
            string dest = Path.Combine(m_Dir, "book-ace.xlsx");

            Assert.Null(new AceXlsXConvertor().ConvertToAce(src, dest, null, null));

            // Conversion writes to dest and must leave the source bytes untouched.
            Assert.Equal(before, File.ReadAllBytes(src));
            using (var doc = SpreadsheetDocument.Open(dest, false))
            {
                Assert.Equal("ACE(2,\"lastprice\")", Book.Cell(doc, "S1", "A1"));
                Assert.Equal("ACE(5,$C$1)", Book.Cell(doc, "S1", "B1"));
                // C1 is named by B1, so its value is rewritten as well, from 100 to lastprice.
                Assert.Equal("lastprice", Book.Cell(doc, "S1", "C1"));
                // A2 links through [2], the second pair, and the converted sheet is expected to
                // hold no A2 at all.
                Assert.Null(Book.Cell(doc, "S1", "A2"));
                Assert.Equal("NOT_IN_USE_supd(1)+1", Book.Cell(doc, "S1", "B2"));
                Assert.Equal("ACE(5,\"lastprice\")", Book.Cell(doc, "S1", "A3"));
                Assert.Equal("SUM(1,2)", Book.Cell(doc, "S1", "B3"));
                Assert.Equal("ACE(7,\"closeprice\")", Book.Cell(doc, "S2", "A1"));

                var wb = doc.WorkbookPart;
                // Link parts, their references and the calculation chain must be gone, and full
                // calculation on load must be set so the rewritten formulas are computed when the
                // copy is opened.
                Assert.Empty(wb.ExternalWorkbookParts);
                Assert.Null(wb.Workbook.ExternalReferences);
                Assert.Null(wb.CalculationChainPart);
                Assert.True(wb.Workbook.CalculationProperties.FullCalculationOnLoad.Value);
            }
            ExcelFileProps props;
            Assert.Null(new AceXlsXConvertor().CheckFile(dest, out props));
        }

        [Fact]
        public void ConvertToAce_ConvertsOnlyTheNamedSheetAndAgainAfterClear()
        {
            string src = Book.Create(Path.Combine(m_Dir, "book.xlsx"), Links, Sheet1, Sheet2);
            string dest = Path.Combine(m_Dir, "book-ace.xlsx");
            var convertor = new AceXlsXConvertor();

            // Converting S2 twice to the same dest, with Clear between, must succeed both times;
            // S1 keeps its raw link formula.
            Assert.Null(convertor.ConvertToAce(src, dest, "S2", null));
            convertor.Clear();
            Assert.Null(convertor.ConvertToAce(src, dest, "S2", null));

            using (var doc = SpreadsheetDocument.Open(dest, false))
            {
                Assert.Equal("ACE(7,\"closeprice\")", Book.Cell(doc, "S2", "A1"));
                Assert.Equal("[1]!'Last 2'/100", Book.Cell(doc, "S1", "A1"));
            }
        }

        [Fact]
        public void ConvertToAce_ConvertsOneCellAlone()
        {
            string src = Book.Create(Path.Combine(m_Dir, "book.xlsx"), Links, Sheet1);
            string dest = Path.Combine(m_Dir, "book-ace.xlsx");

            Assert.Null(new AceXlsXConvertor().ConvertToAce(src, dest, "S1", "B1"));

            using (var doc = SpreadsheetDocument.Open(dest, false))
            {
                Assert.Equal("ACE(5,$C$1)", Book.Cell(doc, "S1", "B1"));
                // Converting only B1 leaves C1 at 100, unlike the whole-sheet run where it becomes
                // lastprice.
                Assert.Equal("100", Book.Cell(doc, "S1", "C1"));
                Assert.Equal("[1]!'Last 2'/100", Book.Cell(doc, "S1", "A1"));
                Assert.Equal("supd(1)+1", Book.Cell(doc, "S1", "B2"));
            }
        }

        /// <summary>
        /// One case each: text that is no reference, a reference with no cell on the sheet, and a
        /// cell holding a value instead of a formula.
        /// </summary>
        [Theory]
        [InlineData("!!", "bad cell reference")]
        [InlineData("Z9", "Cannot given find cell reference Z9")]
        [InlineData("C1", "Bad cell reference - must be a formula cell.")]
        public void ConvertToAce_AnswersBadCellReference(string cell, string error)
        {
            string src = Book.Create(Path.Combine(m_Dir, "book.xlsx"), Links, Sheet1);

            Assert.StartsWith(error, new AceXlsXConvertor().ConvertToAce(src, Path.Combine(m_Dir, "out.xlsx"), "S1", cell));
        }
    }
}
