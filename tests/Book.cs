/*
 * Builds workbooks with the Open XML SDK from short text lists and reads cells back for the tests.
 * Create adds styles, shared strings, one worksheet per list, one external link part per
 * service|topic pair, calcPr and a calculation chain of the formula cells; the document is saved
 * when disposed. Cell finds a sheet by name and returns a cell's formula or value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Solvelin.Ace.Excel.Tests
{
    /// <summary>
    /// Writes and reads workbooks for the tests, as Excel writes them: styles, shared strings,
    /// calcPr, a calculation chain, one external link part a DDE link.
    /// </summary>
    static class Book
    {
        public static string NewDir()
        {
            // The N format gives 32 hex digits without dashes, so each call gets a fresh directory
            // under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "ace-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <param name="links">"service|topic", one link part each, [1] first</param>
        /// <param name="sheets">sheet name, then its cells as "A1=formula" or "A1:value"</param>
        public static string Create(string path, string[] links, params string[][] sheets)
        {
            // The match is case-sensitive, so a name ending in XLSM would give a plain workbook.
            var type = path.EndsWith("xlsm") ? DocumentFormat.OpenXml.SpreadsheetDocumentType.MacroEnabledWorkbook
                                             : DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook;
            using (var doc = SpreadsheetDocument.Create(path, type))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook(new Sheets());
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(new Fonts(new Font()),
                    new Fills(new Fill()), new Borders(new Border()), new CellFormats(new CellFormat()));
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable();
                var chain = new CalculationChain();
                // sheetId starts at 1 and serves both the sheet entry and its chain entries, so
                // each chain cell points at its own sheet.
                uint sheetId = 1;
                foreach (var sheet in sheets)
                {
                    var data = new SheetData();
                    foreach (var text in sheet.Skip(1))
                    {
                        // For B12=SUM(1) the groups are B, 12, = and SUM(1); text that fails to
                        // match leaves the row group empty and uint.Parse throws.
                        var m = Regex.Match(text, @"^([A-Z]+)(\d+)([=:])(.*)$");
                        uint rowIndex = uint.Parse(m.Groups[2].Value);
                        // Cells of one row share a Row element, and rows and cells keep the order
                        // they are listed in, so list them row by row.
                        var row = data.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
                        if (row == null)
                            row = data.AppendChild(new Row { RowIndex = rowIndex });
                        // Every cell starts with a cached value of 1, which value cells replace
                        // below.
                        var cell = new Cell { CellReference = m.Groups[1].Value + m.Groups[2].Value, CellValue = new CellValue("1") };
                        if (m.Groups[3].Value == "=")
                        {
                            cell.CellFormula = new CellFormula(m.Groups[4].Value);
                            // Only formula cells get a chain entry.
                            chain.Append(new CalculationCell { CellReference = cell.CellReference, SheetId = (int)sheetId });
                        }
                        else
                            cell.CellValue = new CellValue(m.Groups[4].Value);
                        row.Append(cell);
                    }
                    var ws = wb.AddNewPart<WorksheetPart>();
                    ws.Worksheet = new Worksheet(data);
                    wb.Workbook.Sheets.Append(new Sheet { Name = sheet[0], SheetId = sheetId++, Id = wb.GetIdOfPart(ws) });
                }
                if (links.Length > 0)
                {
                    // Link parts are added in list order, so the first pair is the one a formula
                    // calls [1].
                    var refs = wb.Workbook.AppendChild(new ExternalReferences());
                    foreach (var link in links)
                    {
                        var part = wb.AddNewPart<ExternalWorkbookPart>();
                        // MEGAMA|onl splits into service MEGAMA and topic onl; a pair without |
                        // throws when index 1 is read.
                        part.ExternalLink = new ExternalLink(new DdeLink { DdeService = link.Split('|')[0], DdeTopic = link.Split('|')[1] });
                        refs.Append(new ExternalReference { Id = wb.GetIdOfPart(part) });
                    }
                }
                // calcPr is appended after externalReferences, the order the workbook schema
                // requires.
                wb.Workbook.Append(new CalculationProperties { CalculationId = 191029 });
                // An empty chain gets no part, so a book holding only values has none.
                if (chain.HasChildren)
                    wb.AddNewPart<CalculationChainPart>().CalculationChain = chain;
            }
            return path;
        }

        /// <summary>
        /// The formula of a cell, else its value; null when the sheet has no such cell.
        /// </summary>
        public static string Cell(SpreadsheetDocument doc, string sheetName, string reference)
        {
            // First throws when no sheet has the name; only a missing cell answers null.
            var sheet = doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == sheetName);
            var ws = (WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id);
            var cell = ws.Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference == reference);
            if (cell == null)
                return null;
            return cell.CellFormula != null ? cell.CellFormula.Text : cell.CellValue.Text;
        }
    }
}
