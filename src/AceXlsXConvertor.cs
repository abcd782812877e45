/*
 * Detects and rewrites DDE and RTD links in Open XML workbooks. CheckFile opens the package
 * read-only, falling back to a copy when the file is locked, classifies it by its external DDE
 * links and, failing that, by scanning formulas for RTD calls. ConvertToAce works on a copy:
 * LoadAndGetDDE fills m_DdeInfoList, which M2kFormula uses while ProcessCell rewrites each formula
 * cell; cells named by rewritten formulas are then updated, recognised links and the calculation
 * chain are removed, and full recalculation on load is forced. The three fields carry state
 * between these steps and across calls until Clear empties them.
 */
using System;
using System.Collections.Generic;
using Aoc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
 
 

namespace Solvelin.Ace.Excel
{
    public class AceXlsXConvertor : IAceExcelConvertor
    {
        private const string LogPrefix = "Mdde convertor-";        
        /// <summary>
        /// Cell references whose values hold M2k field numbers; ProcessCell fills it,
        /// UpdateM2kFieldCell reads it, and it is recreated for each converted sheet.
        /// </summary>
        private HashSet<string> m_CellsWithM2kFields;
        /// <summary>
        /// Keyed by the 1-based running number of each external link item across the workbook;
        /// unrecognised items are stored as null so recognised ones keep their position.
        /// </summary>
        private SortedList<int, DdeInfo> m_DdeInfoList;
        /// <summary>
        /// Per-sheet counters: formulas seen, updated, deleted and field cells updated. Entries
        /// accumulate across ConvertToAce calls, and Dictionary.Add throws on a sheet name already
        /// present, so Clear is needed between workbooks that share sheet names.
        /// </summary>
        private Dictionary<string, int[]> m_Log4Sheet;
     
        public bool Is2007
        {
            get { return true; }
        }
        /// <summary>
        /// Empties the collections but keeps the instances; this is the only place m_Log4Sheet is
        /// reset.
        /// </summary>
        public void Clear()
        {
            if (m_DdeInfoList != null)
                 m_DdeInfoList.Clear();
            if (m_CellsWithM2kFields != null)
                 m_CellsWithM2kFields.Clear();
            if (m_Log4Sheet != null)
                m_Log4Sheet.Clear();
        }

        public string CheckFile(string fileName, out ExcelFileProps props)
        {
            props = new ExcelFileProps();
            // Macros are judged by extension alone, without case, so Book.XLSM counts while a
            // macro-bearing file with another extension does not.
            if (fileName.EndsWith("xlsm", StringComparison.CurrentCultureIgnoreCase))
                props.Macro = true;
            SpreadsheetDocument xlsDoc = null;
            string newFile = null;
            try
            {
                // false opens read-only; an exception of any kind, such as a lock held by Excel,
                // leads to opening a copy.
                xlsDoc = SpreadsheetDocument.Open(fileName, false);
            }
            catch (Exception )
            {
                // trying to copy - chance is that excel engine has lock file and it still works                
                newFile = Sys.GetNewFileName(fileName, null);
                // A missing copy name or a failed copy ends with an error message instead of an
                // exception; null is returned only on success.
                if (string.IsNullOrEmpty(newFile) || !Sys.TryCopyFile(fileName, newFile))
                {
                    return string.Format("Failed to to open or copy {0}.", fileName);
                }
                try
                {
                    xlsDoc = SpreadsheetDocument.Open(newFile, false);
                }
                catch (Exception ex)
                {
                    if (xlsDoc != null)
                        xlsDoc.Close();
                    DelExistFile(newFile);
                    return string.Format("Failed to open {0} or duplicate file {1}", newFile, ex.Message);
                }
            }

            try
            {
                // checkOnly stops at the first recognised DDE link, leaving m_DdeInfoList only
                // partly filled.
                props.Type = LoadAndGetDDE(xlsDoc.WorkbookPart, true);
                // Formulas are scanned for RTD only when no DDE link was recognised.
                if (props.Type == ExcelFileType.None)
                    props.Type = CheckRtd(xlsDoc.WorkbookPart);
                return null;
            }
            catch (Exception ex)
            {
                return "Failed to pre-open Xls: " + ex.Message;
            }
            finally
            {
                if (xlsDoc != null)
                    xlsDoc.Close();
                // Runs even when the original file opened; DelExistFile does nothing for a null
                // name.
                DelExistFile(newFile);
            }
        }

        /// <summary>
        /// Best-effort delete: any exception from File.Delete is swallowed.
        /// </summary>
        private void DelExistFile(string fileName)
        {
            if (fileName != null && File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch { }
            }
        }

        /// <summary>
        /// An empty sheetName converts every sheet; a non-empty cellReference converts just that
        /// cell on each matching sheet and skips the field-cell update and the per-sheet log entry.
        /// Returns null on success or a message; only IOException becomes a message, other
        /// exceptions propagate.
        /// </summary>
        public string ConvertToAce(string srcFile, string destFile, string sheetName, string cellReference)
        {

            try
            {
                // we create copy and do nothing with srcFile
                if (!Sys.TryCopyFile(srcFile, destFile))
                {
                    return string.Format("Cannot copy {0} to {1}", srcFile, destFile);
                }
                // Open the copy (true = writable)
                SpreadsheetDocument spreadSheet = SpreadsheetDocument.Open(destFile, true);
                // Disposing at the end of the block closes the package.
                using (spreadSheet)
                {
                    WorkbookPart wbPart = spreadSheet.WorkbookPart;
                    // checkOnly false builds the full DDE list, which must exist before M2kFormula
                    // is created from it.
                    ExcelFileType excelFileType = LoadAndGetDDE(wbPart, false);
                    if (excelFileType == ExcelFileType.None)
                        excelFileType = CheckRtd(spreadSheet.WorkbookPart);
                    
                  var m2kFormula = new M2kFormula(true, m_DdeInfoList, excelFileType);

                    foreach (Sheet aSheet in wbPart.Workbook.Sheets)
                    {
                        WorksheetPart wsPart = (WorksheetPart)wbPart.GetPartById(aSheet.Id);
                       if (string.IsNullOrEmpty(sheetName) || sheetName == aSheet.Name)
                        {
                            SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
                            Logger.WriteInfo("{0} start convert sheet {1}", LogPrefix, aSheet.Name);

                            // Counter slots: 0 formulas seen, 1 updated, 2 deleted, 3 field cells
                            // updated.
                            int[] totalNo = {0, 0, 0, 0};
                            m_CellsWithM2kFields = new HashSet<string>();
                            if (!string.IsNullOrEmpty(cellReference))
                            {
                                // Accepts word characters ending in digits, such as B12; a range
                                // such as B12:C3 or a bare column B is rejected.
                                if (!Regex.IsMatch(cellReference, @"^\w+\d+$"))
                                    return "bad cell reference";
                                Cell cell = GetCell(sheetData, cellReference);
                                if (cell == null)
                                    return string.Format("Cannot given find cell reference {0} ", cellReference);
                                if (cell.CellFormula == null)
                                    return "Bad cell reference - must be a formula cell.";

                                var act = ProcessCell(m2kFormula, cell, totalNo);
                                // Removed at once, since no enumeration of the row is running
                                // here.
                                if (act == Action.Delete)
                                    cell.Remove();
  
                            }
                            else
                            {
                                foreach (DocumentFormat.OpenXml.Spreadsheet.Row aRow in sheetData.Elements())
                                {
                                    // Deletions wait until the row has been walked, because
                                    // removing a cell while enumerating aRow.Elements() would
                                    // disturb the enumeration.
                                    var deleteCells = new List<Cell>();
                                    foreach (DocumentFormat.OpenXml.Spreadsheet.Cell aCell in aRow.Elements())
                                    {
                                      
                                        var act = ProcessCell(m2kFormula, aCell, totalNo);
                                        if (act == Action.Delete)
                                            deleteCells.Add(aCell);
                                    }
                                    foreach (var delcell in deleteCells)
                                        delcell.Remove();
                                }
                                // Runs after every row so m_CellsWithM2kFields holds all field
                                // references found on this sheet.
                                totalNo[3] = UpdateM2kFieldCell(m2kFormula, sheetData, wbPart);

                                if (m_Log4Sheet == null)
                                    m_Log4Sheet = new Dictionary<string, int[]>();
                                m_Log4Sheet.Add(aSheet.Name, totalNo);

                            }
                        }
                    }
                    // Logs every sheet held in m_Log4Sheet, including earlier calls not yet
                    // cleared. For counters 5, 3, 1, 0 the line reports 5 formulas, 3 updated, 1
                    // deleted and no field total.
                    if (m_Log4Sheet != null)
                    {
                        foreach (var log in m_Log4Sheet)
                        {
                            string total = null;
                            if (log.Value[3] != 0)
                                total = string.Format("Update {0} cell with M2k field num.", log.Value[3]);
                            Logger.WriteInfo("{0} - sheet {1} found {2} cells with formulas.  update {3}. delete {4}. {5}", LogPrefix, log.Key,
                                log.Value[0], log.Value[1], log.Value[2], total);
                        }
                    }
                    
                    // Removes only the links recorded with a DdeInfo in m_DdeInfoList.
                    ClearExternalRef(wbPart);
                    // The calculation chain lists formula cells; after cells are rewritten or
                    // removed it could name cells without formulas, so it is dropped and left for
                    // Excel to rebuild.
                    var calcChainPart = wbPart.CalculationChainPart;
                    if (calcChainPart != null)
                        wbPart.DeletePart(calcChainPart);

                    CalcRebuild(wbPart);
                    wbPart.Workbook.Save();
                }
                return null;
            }
            catch (IOException ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Outcome of ProcessCell; Delete tells the caller to remove the cell from its row.
        /// </summary>
        enum Action
        {
            None = 0, 
            Update = 1,
            Delete = 2,
        }
        /// <summary>
        /// Skips cells without formula text; otherwise counts the formula and passes a CellInfo to
        /// M2kFormula.ReplaceFormula. False leaves the cell unchanged, logging err if given; true
        /// with an emptied formula strips the formula and asks for deletion; any other result
        /// writes the new formula and type back and collects the referenced field cells.
        /// </summary>
        private Action ProcessCell(M2kFormula m2k, Cell cell, int[] totalNo)    
        {
             if (cell.CellFormula == null)
                return Action.None;
            string f = cell.CellFormula.Text;
            if (string.IsNullOrEmpty(f))
                return Action.None;

            totalNo[0]++;
            string cellType = null;
            if (cell.DataType != null)
                cellType = cell.DataType.InnerText;
            var cellInfo = new CellInfo(cell.CellReference, f, cellType);

            string log = string.Format("{0} cell [{1}] - [{2}] ({3})", LogPrefix, cellInfo.Reference,
                                       cellInfo.Formula, cellInfo.CellType); 
            string err;
            if (!m2k.ReplaceFormula(cellInfo, out err))
            {
                if (!string.IsNullOrEmpty(err))
                    Logger.WriteError("Failed  to change -{0}", err);
                else
                    Logger.WriteVerbose(log);

                return Action.None;
            }
            if (string.IsNullOrEmpty(cellInfo.Formula))
            {
                // remove DDE formula from file
                cell.CellFormula.Remove();
                Logger.WriteVerbose("{0} - remove cell.", log);

                totalNo[2]++;
                return Action.Delete;
            }
            else
            {
                Logger.WriteVerbose("{0} - changed to [{1}] ({2})", log, cellInfo.Formula, cellInfo.CellType);
                cell.CellFormula.Text = cellInfo.Formula;
                if (cellInfo.CellType != null)
                {
                    // A type supplied by the rewrite needs a DataType attribute even when the cell
                    // had none; the text is written only when it differs.
                    if (cell.DataType == null)
                        cell.DataType = new EnumValue<CellValues>();
                    if (!cellInfo.CellType.Equals(cell.DataType.InnerText))
                        cell.DataType.InnerText = cellInfo.CellType;
                }

                // if M2k fill filled with name of M2kField - need to collect to update the value of cell
                if (cellInfo.RefToM2kField != null)
                {
                    foreach (var aField in cellInfo.RefToM2kField)
                    {
                        // The set keeps each field cell once even when several formulas point at
                        // it.
                        if (!m_CellsWithM2kFields.Contains(aField))
                            m_CellsWithM2kFields.Add(aField);
                    }
                }

                totalNo[1]++;
                return Action.Update;

            }
        }

        // read External Data Relations - for example 
        // "xl/externalLinks/externalLink1.xml" will tell dde connection between cell
        // formula and m2k field or trade one

        private ExcelFileType LoadAndGetDDE(WorkbookPart wbPart, bool checkOnly)
        {
            // Example: two external link parts, the first linking another workbook and the second
            // a DdeLink whose service contains MEGAMA; key 1 is stored as null, key 2 with its
            // DdeInfo, and M2kDde is returned. Without checkOnly the last recognised type wins.
            ExcelFileType ret = ExcelFileType.None;
            if (wbPart == null || wbPart.Workbook == null)
                return ret;
            var externalReferences = wbPart.Workbook.ExternalReferences; //External excel files
            if (externalReferences == null)
                return ret;

            // A fresh list replaces any earlier one on each call that finds external references.
            m_DdeInfoList = new SortedList<int, DdeInfo>();
            int iNum = 0;
            foreach (ExternalReference aExternalRef in externalReferences)
            {
                string externalLinkId = aExternalRef.Id; 
                var externalWorkbookPart = wbPart.GetPartById(externalLinkId) as ExternalWorkbookPart;
                // Skipped parts add nothing to the running number.
                if (externalWorkbookPart == null || externalWorkbookPart.ExternalLink == null)
                    continue;
                var externalLinkItems = externalWorkbookPart.ExternalLink.Elements();
                foreach (var aItem in externalLinkItems)
                {
                    // Every item is numbered, DDE or not, so the key follows the item's position.
                    iNum++;

                    if (aItem is DdeLink)
                    {
                        var ddeLink = (DdeLink) aItem;      
                        // Matched as a substring without case, so any service name containing
                        // megama or mivzak qualifies.
                        if (Regex.IsMatch(ddeLink.DdeService, "megama|mivzak", RegexOptions.IgnoreCase))
                        {
                            ret = ExcelFileType.M2kDde;
                            if (checkOnly)
                                return ret;
                            m_DdeInfoList.Add(iNum, new DdeInfo(ddeLink.DdeService, ddeLink.DdeTopic, externalLinkId));
                        }
                        else if (Regex.IsMatch(ddeLink.DdeService, "tradeone", RegexOptions.IgnoreCase))
                        {
                            ret = ExcelFileType.Trade1Dde;
                            if (checkOnly)
                                return ret;
                            m_DdeInfoList.Add(iNum, new DdeInfo(ddeLink.DdeService, ddeLink.DdeTopic, externalLinkId));
                        }
                        else
                        {
                            m_DdeInfoList.Add(iNum, null);
                        }

                    }
                    else
                    {
                        m_DdeInfoList.Add(iNum, null);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Scans every formula cell of every sheet and returns Trade1Rtd at the first one that
        /// passes the RTD test.
        /// </summary>
        private ExcelFileType CheckRtd(WorkbookPart wbPart)
        {
            if (wbPart == null || wbPart.Workbook == null)
                return ExcelFileType.None;

            foreach (Sheet aSheet in wbPart.Workbook.Sheets)
            {
                WorksheetPart wsPart = (WorksheetPart)wbPart.GetPartById(aSheet.Id);
                SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
               
                foreach (DocumentFormat.OpenXml.Spreadsheet.Row aRow in sheetData.Elements())
                {
                    foreach (DocumentFormat.OpenXml.Spreadsheet.Cell aCell in aRow.Elements())
                    {
                        if (aCell.CellFormula == null)
                            continue;
                        string f = aCell.CellFormula.Text;
                        if (f != null && !(f != (rx)(rx_i)@"rtd\s*\(\s*[""']gto[""'],([^,]*),([^,]*),"))
                            return ExcelFileType.Trade1Rtd;

                    }
                }
            }
            return ExcelFileType.None;
        }

        // Given a cell name, finds the cell in the sheet.
        private Cell GetCell(SheetData sheetData, string cellReference)
        {
            IEnumerable<Cell> cells = sheetData.Descendants<Cell>();
            // The comparison is exact and case-sensitive, so b12 does not find B12; null when no
            // cell matches.
            return cells.FirstOrDefault(x => x.CellReference == cellReference);
        }


        /// <summary>
        /// Expects a shared string table and a styles part; First throws InvalidOperationException
        /// when either is missing.
        /// </summary>
        private static string GetCellValue(WorkbookPart wbPart, Cell cell)
        {
            var sstpart = wbPart.GetPartsOfType<SharedStringTablePart>().First();
            var sst = sstpart.SharedStringTable;
            var cellFormats = wbPart.GetPartsOfType<WorkbookStylesPart>().First().Stylesheet.CellFormats;

            if (cell.DataType == null)
            {
                if (cell.CellValue == null)
                    return null;

                CellFormat cellFormat = null;
                if (cell.StyleIndex != null)
                    cellFormat = cellFormats.Descendants<CellFormat>().ElementAt(Convert.ToInt32(cell.StyleIndex.Value));
                // Number formats 14 to 22 are the built-in date and time formats, so such a number
                // is read as an OLE Automation date and returned as current-culture text.
                if (cellFormat != null && cellFormat.NumberFormatId >= 14 && cellFormat.NumberFormatId <= 22)
                {
                    var d = DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text));
                    return d.ToString();
                }

                return cell.CellValue.Text;
            }


            switch (cell.DataType.Value)
            {
                case CellValues.SharedString:

                    // The stored value is a zero-based index into the shared string table, so 3
                    // returns the fourth entry's text.
                    return sst.ChildElements[Convert.ToInt32(cell.CellValue.Text)].InnerText;

                case CellValues.Boolean:
                    // Only 1 reads as true; any other text gives false.
                    return cell.CellValue.Text == "1" ? "true" : "false";
                case CellValues.Date:
                    return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();

                default:
                    if (cell.CellValue != null)
                    {
                        return cell.CellValue.Text;
                    }
                    return null;
            }

        }
     
        /// <summary>
        /// For each collected reference, reads the cell's displayed value and passes it by ref to
        /// GetAceField; a non-null result means cellValue now holds the replacement, which is
        /// written back as a string cell. Returns the number of cells changed, stored in counter
        /// slot 3.
        /// </summary>
        private int UpdateM2kFieldCell(M2kFormula m2kFormula, SheetData sheetData, WorkbookPart wbPart )
        {
            int iCount = 0;
            if (m_CellsWithM2kFields == null)
                return iCount;
            foreach (var aCellRef in m_CellsWithM2kFields)
            {
                Logger.WriteInfo("{0} strat process cell with m2k field number", LogPrefix);
              
                Cell cell = GetCell(sheetData, aCellRef);
                // Missing cells and cells without a value are logged and skipped.
                if (cell == null || cell.CellValue == null || cell.CellValue.Text == null)
                {
                    Logger.WriteError("{0} -bad cellReference or Cell dont have value - cannot update field cell", LogPrefix);
                    continue;
                }
                string cellValue = GetCellValue(wbPart, cell);
                var aceField = m2kFormula.GetAceField(ref cellValue);
                if (aceField != null)
                {
                    // The log shows the raw stored value being replaced, which for a shared string
                    // is the table index.
                    Logger.WriteInfo("{0} - cell [{1}] - Update field [{2}] to [{3}] ", LogPrefix, cell.CellReference, cell.CellValue.Text, cellValue);
                    cell.CellValue = new CellValue(cellValue);
                    cell.DataType = CellValues.String;

                    iCount++;
                }
            }
            return iCount;
        }

        // remove the converted dde links from the external link parts
        private void ClearExternalRef(WorkbookPart wbPart)
        {
            if (m_DdeInfoList == null)
                return;

            foreach (var aInfo in m_DdeInfoList.Values)
            {
                // Only recognised links carry an Id; null entries are placeholders from
                // LoadAndGetDDE.
                if (aInfo == null || aInfo.Id == null)
                    continue;

                // get the part from the id
                var xlPart = wbPart.GetPartById(aInfo.Id) as ExternalWorkbookPart;
                if (xlPart == null)
                    continue;

                var externalLink = xlPart.ExternalLink;

                // loop through the dde link elements, remove the matching ones
                var links = new List<DdeLink>();
                // Links match on both service and topic; they are collected first and removed
                // afterwards so the element list is not changed while being enumerated.
                foreach (var aLink in externalLink.Elements<DdeLink>())
                {
                    if (aLink.DdeService == aInfo.Service && aLink.DdeTopic == aInfo.Topic)
                        links.Add(aLink);

                }
                foreach (var link in links)
                {
                    xlPart.ExternalLink.RemoveChild(link);
                }
                // Filter to see if there are any links left - if not, remove the part & the reference
                if (externalLink.Count() == 0)
                {
                    // An external link part left with no children is deleted together with its
                    // reference.
                    var externalReferences = wbPart.Workbook.ExternalReferences;
                    // First throws if no reference carries this Id.
                    externalReferences.RemoveChild(externalReferences.Elements<ExternalReference>().First(r => r.Id.Value == aInfo.Id));
                    // An empty externalReferences element is dropped because the schema expects at
                    // least one externalReference inside it.
                    if (!externalReferences.HasChildren)
                        externalReferences.Remove();
                    wbPart.DeletePart(xlPart);
                }
            }
            
        }
        // force excel to recalc formulas
        private void CalcRebuild(WorkbookPart wb)
        {
            // Together these make Excel recalculate every formula on open, so rewritten formulas
            // do not show stale cached values.
            wb.Workbook.CalculationProperties.ForceFullCalculation = true;
            wb.Workbook.CalculationProperties.FullCalculationOnLoad = true;
        }
    }
}
