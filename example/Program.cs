/*
 * Checks one workbook and, when a second path is given, converts it. The file extension picks the
 * convertor, and CheckFile reports the feed type and macro flag. ConvertToAce then writes the
 * converted copy, narrowed to a sheet and a cell when those arguments are given. Any error string
 * returned is printed and ends the run with exit code 1.
 */
using System;
using System.IO;
using Solvelin.Ace.Excel;

namespace Example
{
    /// <summary>
    /// Example.exe workbook [converted workbook [sheet [cell]]] - checks a workbook and converts it to Ace
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Example.exe <workbook> [<converted workbook> [<sheet> [<cell>]]]");
                return 1;
            }
            Console.WriteLine("Default Excel extension: {0}", ExcelUtil.DefaultExcelExtension);

            IAceExcelConvertor convertor;
            // Only an .xls extension, in any letter case, picks AceXlsConvertor; every other
            // extension, .xlsm included, goes to AceXlsXConvertor.
            if (Path.GetExtension(args[0]).Equals(".xls", StringComparison.OrdinalIgnoreCase))
                convertor = new AceXlsConvertor();
            else
                convertor = new AceXlsXConvertor();

            ExcelFileProps props;
            string err = convertor.CheckFile(args[0], out props);
            if (err != null)
            {
                Console.WriteLine(err);
                return 1;
            }
            Console.WriteLine("Type: {0}, Macro: {1}", props.Type, props.Macro);

            if (args.Length > 1)
            {
                err = convertor.ConvertToAce(args[0], args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
                if (err != null)
                {
                    Console.WriteLine(err);
                    return 1;
                }
                Console.WriteLine("Converted {0} to {1}", args[0], args[1]);
            }
            return 0;
        }
    }
}
