/*
 * Writes plain text bytes, not a real workbook, to a temp file in ASCII or UTF-16. The .xls
 * convertor is expected to find the feed names and the VBAProject mark in those bytes, and to
 * refuse conversion as not supported.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Solvelin.Ace.Excel.Tests
{
    public class AceXlsConvertorTests
    {
        /// <summary>
        /// A feed name alone is not enough: the last row has megama without its onl topic and
        /// expects no type.
        /// </summary>
        [Theory]
        [InlineData("us-ascii", "\u0001VBAProject\u0000megama\u0001onl\u0000tradeone.cds", true, ExcelFileType.M2kDde)]
        [InlineData("utf-16", "\u0001mivzak.global\u0000", false, ExcelFileType.M2kDde)]
        [InlineData("utf-16", "\u0001tradeone.cds\u0000", false, ExcelFileType.Trade1Dde)]
        [InlineData("us-ascii", "\u0001megama\u0000", false, ExcelFileType.None)]
        public void CheckFile_FindsFeedAndMacroInTheBytes(string encoding, string text, bool macro, ExcelFileType type)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Encoding.GetEncoding(encoding).GetBytes(text));
            try
            {
                var convertor = new AceXlsConvertor();
                ExcelFileProps props;
                Assert.Null(convertor.CheckFile(file, out props));
                Assert.Equal(macro, props.Macro);
                Assert.Equal(type, props.Type);
                Assert.Contains("not supported", convertor.ConvertToAce(file, file + ".xls", null, null));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
