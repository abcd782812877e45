using System;


namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// File type - will be M2kDde or Trade1Dde or Trade1Rtd , M1_1 no files  
    /// </summary>
    public enum ExcelFileType { None, M2kDde,Trade1Dde,Trade1Rtd };

    public interface IAceExcelConvertor
    {
        bool Is2007 { get; }

        /// <summary>
        /// CheckFile
        /// </summary>
        /// <param name="fileName">the file to check</param>
        /// <param name="props">the file properties</param>      
        string CheckFile(string fileName, out ExcelFileProps props);

        string ConvertToAce(string srcFile, string destFie, string sheetName,string cellReference);

        void   Clear();
    }

    public class ExcelFileProps
    {
        public ExcelFileType Type;
        public bool Macro;
    }

    
}
