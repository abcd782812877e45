/*
 * Carries one formula cell's reference, formula and type to M2kFormula, which may rewrite them;
 * RefToM2kField lists the field cells it names.
 */
using System.Collections.Generic;

namespace Solvelin.Ace.Excel
{
    public class CellInfo
    {
        public string Reference;
        public string Formula;
        public string CellType;
        public List<string> RefToM2kField;  // another cell has field number

        public CellInfo(string cellReferance, string formula, string cellType)
        {
            Formula = formula;
            CellType = cellType;
            Reference = cellReferance;
        }
    }
}
