/*
 * Static helpers for Windows-style file paths: split a full name into drive, folder, name and
 * extension pieces, step up one folder, read a file's last write time as text, and check a
 * candidate file name. The path-splitting helpers catch their own exceptions and report failure
 * through an all-empty info object or null.
 */
using System;
using System.IO;
using System.Linq;

namespace Hmi_Bridge
{
    public class FileEx
    {
        /// <summary>
        /// Nested type that hides System.IO.FileInfo inside FileEx; every field starts as "", which
        /// is what callers get back when splitting fails.
        /// </summary>
        public class FileInfo
        {
            public string Drive = "";

            public string Path = "";
            public string FileName = "";
            public string Extension = "";
            public string FileNameExt = "";
            public string PathFileName = "";
            public string PathFileNameExt = "";
        }

        public static string GetLastModified(string FileName)
        {
            if (File.Exists(FileName))
            {
                // Local last write time, day first with a two-digit year; a missing file gives "".
                return File.GetLastWriteTime(FileName).ToString("dd/MM/yy HH:mm:ss");
            }
            else
            {
                return "";
            }
        }

        public static FileInfo GetInformation(string fullFileName)
        {
            FileInfo TheFile = new FileInfo();

            try
            {
                // Text before the first colon is taken as the drive, so "C:\Data\a.txt" gives "C",
                // and a path with no colon puts the whole string here.
                string[] DividDrive = fullFileName.Split(':');

                if (DividDrive.Length >= 1)
                {
                    TheFile.Drive = DividDrive[0];
                }

                // For "C:\Data\a.txt" this gives "C:\Data", name "a" and extension "txt"; a null
                // name throws at Split and lands in the catch.
                TheFile.Path = Path.GetDirectoryName(fullFileName);
                TheFile.FileName = Path.GetFileNameWithoutExtension(fullFileName);
                TheFile.Extension = Path.GetExtension(fullFileName).Replace(".", "");
                TheFile.FileNameExt = TheFile.FileName + (TheFile.Extension == "" ? "" : "." + TheFile.Extension);
                // Pieces are rejoined with a backslash on any platform, giving "C:\Data\a" and
                // "C:\Data\a.txt".
                TheFile.PathFileName = TheFile.Path + '\\' + TheFile.FileName;
                TheFile.PathFileNameExt = TheFile.Path + '\\' + TheFile.FileNameExt;

                return TheFile;
            }
            catch
            {
                return new FileInfo();
            }
        }

        /// <summary>
        /// Keeps every backslash-separated segment except the last, each followed by a backslash:
        /// "C:\Data\a.txt" gives "C:\Data\"; "C:" has one segment, so the drive root "C:\" is built
        /// instead, and null returns null.
        /// </summary>
        public static string GetPathPrev(string Path)
        {
            try
            {
                string[] DividDrive = Path.Split(':');

                string TheDrive = "";
                if (DividDrive.Length >= 1)
                {
                    TheDrive = DividDrive[0];
                }

                string[] DividPath = Path.Split('\\');

                string TempS = "";

                int x;

                for (x = 0; x <= DividPath.Length - 2; x++)
                {
                    TempS += DividPath[x] + "\\";
                }

                if (TempS == "")
                {
                    TempS = TheDrive + ":\\";
                }

                return TempS;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rejects blank names, names over 255 characters and any character in the current
        /// platform's Path.GetInvalidFileNameChars list.
        /// </summary>
        public static bool IsValidFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (fileName.Length > 255)
                return false;

            char[] invalidChars = Path.GetInvalidFileNameChars();

            if (fileName.Any(c => invalidChars.Contains(c)))
                return false;

            return true;
        }



    }
}
