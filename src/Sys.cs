using System;
using System.IO;

namespace Aoc
{
    /// <summary>
    /// Sys -help class
    /// </summary>
    public class Sys
    {
        public static bool TryCopyFile(string source, string dest)
        {
            //  clone into a temp file and move it to the destination    
            string tmpFile = GetTempFileName(dest);
            try
            {
                // clone 
                File.Copy(source, tmpFile, true);

                // remove if exist
                if (File.Exists(dest))
                    File.Delete(dest);

                // move new file
                File.Move(tmpFile, dest);

                // Copy the last write time from the original file to the new one so
                // the originals and replacements will all match.
                DateTime lastWriteTime = File.GetLastWriteTime(source);
                File.SetLastWriteTime(dest, lastWriteTime);

                return true;
            }
            catch
            {
                // All failures return false; a temp file already created by a failed step is left
                // behind.
                return false;
            }
        }

        /// <summary>
        /// GetTempFileName
        /// </summary>
        /// <param name="fname">file name</param>
        /// <returns>return the new file name</returns>
        public static string GetTempFileName(string fname)
        {
            // Get the directory path from the file name.
            string sDir = Path.GetDirectoryName(fname);

            // Build the file name from the original name and a fixed extension.
            //Discard the extension of the original given file name.
            string ext = ".tmpcpy";
            string sFileName = Path.GetFileNameWithoutExtension(fname);

            string file = Path.Combine(sDir, sFileName);
            string f = "";
            int max = 100;
            // Tries name.tmpcpy, name1.tmpcpy up to name99.tmpcpy in the target directory before
            // falling back to a system temp file.
            for (int i = 0; i < max; i++)
            {
                f = file + (i == 0 ? "" : i.ToString()) + ext;
                //if the file name is longer then 255 chars, you cannot use the
                //FileInfo object to handle it.
                if (!File.Exists(f))
                {
                    return f;
                }
            }

            // Request a unique file name from the system.
            return Path.GetTempFileName();
        }
        
        /// <summary>
        /// GetNewFileName - try to get new file name by postfix
        /// </summary>
        /// <param name="fileName">exist file and path</param>
        /// <param name="postfix">surfix</param>
        /// <returns>new file name</returns>
        public static string GetNewFileName(string fileName, string postfix)
        {
            string defaultPostfix = "-Copy";
            if (!string.IsNullOrEmpty(postfix))
                defaultPostfix = postfix;

            string name = Path.GetFileNameWithoutExtension(fileName) + defaultPostfix;
            name = Path.Combine(Path.GetDirectoryName(fileName),name);

            // Path.Combine never returns null, so this check never succeeds.
            if (name == null)
            {
                return null;
            }

            string ext = Path.GetExtension(fileName);
            string newFileName = null;

            int i = 0, max = 100;
            for (; i < max; i++)
            {
                // Tries name-Copy.ext, then name-Copy1.ext up to name-Copy99.ext, and throws when
                // all 100 exist.
                newFileName = string.Format("{0}{1}{2}", name , (i == 0 ? "" : i.ToString()) , ext);
                if (!File.Exists(newFileName))
                {
                    break;
                }
            }

            if (i >= max) // ooopps too many copies
            {
                throw new Exception(string.Format("Too many copies of {0}. delete old files", fileName));
            }
            return newFileName;
        }
    }
}
// end of class
