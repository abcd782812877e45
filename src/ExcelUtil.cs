using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// ExcelUtil class has support for excel file checking 2007/97-2003 or csv
    /// </summary>
    public class ExcelUtil
    {
        private const string RegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";

        private static string m_DefaultExcelExtension = null;   // one time init
        public static string DefaultExcelExtension
        {
            get
            {
                // one time init
                if (m_DefaultExcelExtension == null)
                {
                    int v = GetExcelVersion();

                    // Major version 12 or above writes xlsx; an undetected version (0) falls back
                    // to xls.
                    if (v >= 12)
                    {
                        m_DefaultExcelExtension = "xlsx";
                    }
                    else 
                    {
                        m_DefaultExcelExtension = "xls";
                    }
                }

                return m_DefaultExcelExtension;
            }
        }
        /// <summary>
        /// GetExcelVersion
        /// </summary>
        /// <returns>return 0 if not found ,... 12-2007 , 11-2003, ...</returns>
        public static int GetExcelVersion()
        {
            // try current user and than local machine
            string path = GetExcelPath(Registry.CurrentUser);
            // The per-user App Paths entry takes precedence over the machine-wide one.
            if (string.IsNullOrEmpty(path))
                path = GetExcelPath(Registry.LocalMachine);

            if (string.IsNullOrEmpty(path))
                return 0;

            // file exists? 
            if (!System.IO.File.Exists(path))
                return 0;

            try
            {
                // get version
                FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(path);
                // Only the major part is returned, e.g. 12 for 12.0.6425.1000.
                return vInfo.FileMajorPart;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// GetExcelPath - read Excel.exe from registry if fond return path 
        /// </summary>
        /// <param name="mainKey"></param>
        /// <returns></returns>
        public static string GetExcelPath(RegistryKey mainKey)
        {
            RegistryKey regKey = null;
            try
            {
                regKey = mainKey.OpenSubKey(RegKey + @"\excel.exe", false);

                if (regKey != null)
                {
                    // The default (unnamed) value of the App Paths key holds the full executable
                    // path.
                    return regKey.GetValue(string.Empty).ToString();
                }

                return null;
            }
            catch // just return the default value 
            {
                return null;
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();
            }
        }
        
    }
}
