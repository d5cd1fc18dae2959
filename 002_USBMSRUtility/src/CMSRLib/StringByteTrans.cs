using System;
using System.Text;

namespace CMSRLib
{
    /// <summary>
    /// Translates between the symbols typed in the utility's boxes, such as &lt;CR&gt;, and the
    /// control bytes the reader sends. The symbols are the ASCII control names in angle brackets,
    /// &lt;NUL&gt; to &lt;US&gt; and &lt;DEL&gt;; every other character stands for itself.
    /// </summary>
    public class StringByteTrans
    {
        /// <summary>
        /// Control names by code, 0 to 31; 127 is DEL.
        /// </summary>
        private static readonly String[] s_arrsControlNames =
        {
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
            "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US"
        };
        private const byte DEL = 127;

        /// <summary>
        /// sSymbolStr with each symbol replaced by its control character.
        /// </summary>
        public String ReplaceWithByte(String sSymbolStr)
        {
            String sRet = sSymbolStr;
            for (int i = 0; i < s_arrsControlNames.Length; i++)
            {
                sRet = sRet.Replace("<" + s_arrsControlNames[i] + ">", ((char)i).ToString());
            }
            return sRet.Replace("<DEL>", ((char)DEL).ToString());
        }

        /// <summary>
        /// One byte's symbol, or the character itself.
        /// </summary>
        public String ReplaceWithString(byte bVal)
        {
            if (bVal < s_arrsControlNames.Length)
            {
                return "<" + s_arrsControlNames[bVal] + ">";
            }
            if (bVal == DEL)
            {
                return "<DEL>";
            }
            return ((char)bVal).ToString();
        }

        /// <summary>
        /// iLength bytes from iStart, each as ReplaceWithString gives it.
        /// </summary>
        /// <returns>false, with sOut empty, where the run leaves the array</returns>
        public bool ByteArrayTransString(byte[] arrbSrc, int iStart, int iLength, out String sOut)
        {
            StringBuilder sbOut = new StringBuilder();
            sOut = String.Empty;
            if ((iStart < 0) || (iLength < 0) || (iStart + iLength > arrbSrc.Length))
            {
                return false;
            }
            for (int i = iStart; i < iStart + iLength; i++)
            {
                sbOut.Append(ReplaceWithString(arrbSrc[i]));
            }
            sOut = sbOut.ToString();
            return true;
        }
    }
}
