/*
 * Registers a known file as the excel.exe App Paths entry under the current user. ExcelUtil is
 * then expected to read back that path and its major version. Once the key is removed, the version
 * is expected to be 0.
 */
using Microsoft.Win32;
using Xunit;

namespace Solvelin.Ace.Excel.Tests
{
    public class ExcelUtilTests
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";

        [Fact]
        public void GetExcelVersion_ReadsTheMajorVersionOfTheRegisteredExcel()
        {
            // xunit.assert.dll stands for excel.exe: its file version is 2.9.3.0
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue(string.Empty, typeof(Assert).Assembly.Location);
            // The finally block removes the key even when an assertion fails, so no run leaves a
            // stray entry behind.
            try
            {
                Assert.Equal(typeof(Assert).Assembly.Location, ExcelUtil.GetExcelPath(Registry.CurrentUser));
                Assert.Equal(2, ExcelUtil.GetExcelVersion());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Key);
            }
            Assert.Equal(0, ExcelUtil.GetExcelVersion());
        }
    }
}
