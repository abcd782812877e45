/*
 * Classifies legacy binary Excel workbooks by scanning their raw bytes rather than parsing the
 * format. CheckFile reads the whole file, decodes it as ASCII and as UTF-16 and looks for a VBA
 * project marker and for M2k or TradeOne text clues. A locked file is read through a temporary
 * copy, which is deleted afterwards. Conversion of this format is not supported.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Sys = Aoc.Sys;

namespace Solvelin.Ace.Excel
{
    public class AceXlsConvertor : IAceExcelConvertor
    {
        public bool Is2007
        {
            get { return false; }
        }

        public void Clear()
        {
        }

        // assuming xls is not zip: 
        //     any clues to M2K DDE - will known by M2K service name
        //     any clues to T1 - will known by T1 service name

        public virtual string CheckFile(string fileName, out ExcelFileProps props)
        {
            // The out parameter is assigned first so every return path, errors included, hands
            // back a props object.
            props = new ExcelFileProps();
            FileStream stream=null;
            string tempFile = null;
            try
            {
                try
                {
                     // An IOException here, such as a sharing lock held by a running Excel, leads
                     // to reading a copy instead.
                     stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                 }
                catch (IOException)
                {
                     // If no temp name is produced or the copy fails, an error message is returned
                     // instead of an exception; null means success.
                     tempFile = Sys.GetTempFileName(fileName);
                    
                    // trying to copy - chance is that excel engine has lock file and it still works
                    if (string.IsNullOrEmpty(tempFile) || !Sys.TryCopyFile(fileName, tempFile))
                    {
                        return "Failed to pre-open Xls: " + fileName; 
                    }
                    stream = new FileStream(tempFile, FileMode.Open, FileAccess.Read);
                }
                
                long  length = stream.Length;

                var reader = new BinaryReader(stream);
                // The whole file is loaded into memory and decoded both ways so clues stored as
                // single-byte text or as UTF-16LE can be matched.
                var array = reader.ReadBytes((int)length);
                var reStringASCII = Encoding.ASCII.GetString(array);
                var reStringUnicode = Encoding.Unicode.GetString(array);
                
               if (Regex.IsMatch(reStringASCII, "VBAProject"))
                    props.Macro = true;
                else if (Regex.IsMatch(reStringUnicode , "VBAProject"))
                    props.Macro = true;

                // The order sets priority: an M2k clue wins over a TradeOne clue when both appear.
                if (FindM2kClue(array, Encoding.ASCII))
                    props.Type = ExcelFileType.M2kDde;
                else if (FindM2kClue(array, Encoding.Unicode))
                    props.Type = ExcelFileType.M2kDde;
                else if (FindT1DdeClue(array, Encoding.ASCII))
                    props.Type = ExcelFileType.Trade1Dde;
                else if (FindT1DdeClue(array, Encoding.Unicode))
                    props.Type = ExcelFileType.Trade1Dde;
                
                return null;
            }
            catch (IOException ex)
            {
                return "Failed to pre-open Xls: " + ex.Message;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                // The stream is closed before the temp copy is deleted so the copy is no longer
                // held open.
                if (tempFile != null)
                    File.Delete(tempFile);
            }
       }

        private bool FindM2kClue(byte[] array, Encoding encoder)
        {
            var re = encoder.GetString(array);
            // The dot matches any one character, so both megama.tbl and mivzak_db count as clues.
            return Regex.IsMatch(re, @"(megama|mivzak).(tbl|onl|db|name|global)");
        }
        private bool FindT1DdeClue(byte[] array, Encoding encoder)
        {
            var re = encoder.GetString(array);
            return Regex.IsMatch(re, @"tradeone.cds");
        }

        public virtual string ConvertToAce(string srcFile, string destFile, string sheetName, string cellReference)
        {
            // Always returns this message, which callers read as failure, as with a non-null
            // CheckFile result.
            return string.Format("Mdde convertor -  this file format not is not supported: {0}", srcFile);
        }
    }
}
