/*
 * Feeds single formulas to M2kFormula.ReplaceFormula and checks whether the cell's formula is
 * rewritten, left alone or reported. Also checks that GetAceField maps a field name through its
 * table.
 */
using System.Collections.Generic;
using Xunit;

namespace Solvelin.Ace.Excel.Tests
{
    public class M2kFormulaTests
    {
        /// <summary>
        /// The older form names service|topic inline, so no link list is passed. The /100 goes with
        /// it, parentheses go only when they wrap the whole formula, and an upds_no topic clears
        /// the formula to null.
        /// </summary>
        [Theory]
        [InlineData("MEGAMA|onl!'Last 2'/100", "ACE(2,\"lastprice\")")]
        [InlineData("(MEGAMA|onl!Basis101)", "ACE(101,\"baseprice\")")]
        [InlineData("(MEGAMA|onl!Basis101)*(2)", "(ACE(101,\"baseprice\"))*(2)")]
        [InlineData("mv(\"x\",5,\"Close\",0)/100", "ACE(5,\"closeprice\")")]
        [InlineData("mconn(1)", "NOT_IN_USE_mconn(1)")]
        [InlineData("MEGAMA|upds_no!Last1", null)]
        public void ReplaceFormula_RewritesTheOlderLinkForm(string formula, string expected)
        {
            var cell = new CellInfo("A1", formula, null);
            string err;

            Assert.True(new M2kFormula(false, null, ExcelFileType.M2kDde).ReplaceFormula(cell, out err));
            Assert.Null(err);
            Assert.Equal(expected, cell.Formula);
        }

        [Theory]
        [InlineData("[9]!Last1", "Dde links not exists")]
        [InlineData("[1]!'?'", "Unknown dde expression")]
        [InlineData("SUM(1,2)", null)]
        public void ReplaceFormula_LeavesFormulaItCannotRewrite(string formula, string error)
        {
            // Only link 1 exists, so [9] has no link to resolve.
            var links = new SortedList<int, DdeInfo> { { 1, new DdeInfo("MEGAMA", "onl", "rId1") } };
            var cell = new CellInfo("A1", formula, null);
            string err;

            // A false result leaves the formula untouched; err stays null when there was simply
            // nothing to rewrite.
            Assert.False(new M2kFormula(true, links, ExcelFileType.M2kDde).ReplaceFormula(cell, out err));
            Assert.Equal(formula, cell.Formula);
            if (error == null)
                Assert.Null(err);
            else
                Assert.StartsWith(error, err);
        }

        [Fact]
        public void GetAceField_LooksUpTheAceName()
        {
            var m2k = new M2kFormula(true, null, ExcelFileType.Trade1Rtd);
            string field = "MktDepthL", unknown = "NoSuch";

            // On a hit the ref argument is replaced by the Ace name; on a miss the result is null
            // and the name stays as given.
            Assert.False(m2k.GetAceField(ref field).DivBy100);
            Assert.Equal("DepthLevel", field);
            Assert.Null(m2k.GetAceField(ref unknown));
            Assert.Equal("NoSuch", unknown);
        }
    }
}
