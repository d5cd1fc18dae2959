using System;
using System.IO;

namespace CMSRLib
{
    /// <summary>
    /// Reads and writes one text file whole.
    /// </summary>
    public class CTextStreamReadWrite
    {
        private String m_sPath;

        /// <summary>
        /// constructor, the file path
        /// </summary>
        public CTextStreamReadWrite(String sPath)
        {
            m_sPath = sPath;
        }

        /// <summary>
        /// The whole text of the file.
        /// </summary>
        public String Read()
        {
            return File.ReadAllText(m_sPath);
        }

        /// <summary>
        /// Replaces the file's text with sText, creating the file when it is missing.
        /// </summary>
        public void Write(String sText)
        {
            File.WriteAllText(m_sPath, sText);
        }

        /// <summary>
        /// The path of sFileName in sDir.
        /// </summary>
        public static String CombineDirAndFile(String sDir, String sFileName)
        {
            return Path.Combine(sDir, sFileName);
        }

        /// <summary>
        /// true when the file exists
        /// </summary>
        public static bool IsFileExist(String sPath)
        {
            return File.Exists(sPath);
        }
    }
}
