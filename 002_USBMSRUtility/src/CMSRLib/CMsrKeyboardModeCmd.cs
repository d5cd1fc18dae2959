using System;

namespace CMSRLib
{
    /// <summary>
    /// Builds the card reader's feature-report commands. Every command starts with the report ID
    /// 0 and the command code; a set command follows it with the fixed byte 4 and the setting, a
    /// query is the code with 0x80 added.
    /// </summary>
    public class CMsrKeyboardModeCmd
    {
        private const byte REPORT_ID = 0x00;
        private const byte FIXED = 0x04;
        private const byte QUERY = 0x80;
        private const byte OUTPUT_FORMAT = 0x01;
        private const byte READER_MODE = 0x02;
        private const byte PACKAGE_PREFIX = 0x03;
        private const byte PACKAGE_SUFFIX = 0x04;
        private const byte PREFIX_TRACK1 = 0x05;
        private const byte SUFFIX_TRACK1 = 0x06;
        private const byte PREFIX_TRACK2 = 0x07;
        private const byte SUFFIX_TRACK2 = 0x08;
        private const byte PREFIX_TRACK3 = 0x09;
        private const byte SUFFIX_TRACK3 = 0x0A;
        private const byte TK1_ERROR = 0x0B;
        private const byte TK2_ERROR = 0x0C;
        private const byte TK3_ERROR = 0x0D;
        private const byte SUCCESS_PREFIX = 0x0E;
        private const byte FAILURE_PREFIX = 0x0F;
        private const byte LANGUAGE_KEYMAP = 0x10;
        private const byte FIRMWARE_VERSION = 0x11;
        /// <summary>
        /// bytes of the keyboard map sent in one part
        /// </summary>
        private const int KEYMAP_PART_LENGTH = 128;

        /// <summary>
        /// Where a string answer keeps its fixed byte, length and first character, by command
        /// code; -1 for the codes with no string.
        /// </summary>
        public void GetCmdInfo(int iCmdCode, out int iFixPosition, out int iLenPosition, out int iStrPosition)
        {
            if (((iCmdCode >= PACKAGE_PREFIX) && (iCmdCode <= FAILURE_PREFIX)) || (iCmdCode == FIRMWARE_VERSION))
            {
                iFixPosition = 2;
                iLenPosition = 3;
                iStrPosition = 4;
            }
            else
            {
                iFixPosition = -1;
                iLenPosition = -1;
                iStrPosition = -1;
            }
        }

        public byte[] CMD_getMSROutputMode()
        {
            return Query(OUTPUT_FORMAT);
        }

        public byte[] CMD_getModeReaderBuzzer()
        {
            return Query(READER_MODE);
        }

        /// <summary>
        /// Starts the run of 13 answers, the strings of codes 0x03 to 0x0F in order.
        /// </summary>
        public byte[] CMD_getPackagePrefix()
        {
            return Query(PACKAGE_PREFIX);
        }

        public byte[] CMD_getFirmwareVersion()
        {
            return Query(FIRMWARE_VERSION);
        }

        /// <summary>
        /// Output format, laid out as stMSROutputDetail.
        /// </summary>
        public byte[] CMD_setMSROutputMode(byte bTK1Decode, byte bTK2Decode, byte bTK3Decode,
                                           char cTK1SS, char cTK1ES, char cTK2SS, char cTK2ES, char cTK3SS, char cTK3ES,
                                           byte bOutputOrder)
        {
            return new byte[] { REPORT_ID, OUTPUT_FORMAT, FIXED, bTK1Decode, bTK2Decode, bTK3Decode,
                                (byte)cTK1SS, (byte)cTK1ES, (byte)cTK2SS, (byte)cTK2ES, (byte)cTK3SS, (byte)cTK3ES,
                                bOutputOrder };
        }

        /// <summary>
        /// Reader's mode, laid out as stModeReadBeep, the flags as 0 or 1.
        /// </summary>
        public byte[] CMD_setModeReaderBuzzer(bool blMode, bool blReader, bool blBeep, bool blOpos, byte bPolling)
        {
            return new byte[] { REPORT_ID, READER_MODE, FIXED, Convert.ToByte(blMode), Convert.ToByte(blReader),
                                Convert.ToByte(blBeep), Convert.ToByte(blOpos), bPolling };
        }

        /// <summary>
        /// Part bPart (0 to 3) of the 512-byte keyboard map.
        /// </summary>
        public byte[] CMD_setLanguageKeyMap(byte[] arrbKeyMap, byte bPart)
        {
            byte[] arrbCmd = new byte[4 + KEYMAP_PART_LENGTH];
            arrbCmd[0] = REPORT_ID;
            arrbCmd[1] = LANGUAGE_KEYMAP;
            arrbCmd[2] = FIXED;
            arrbCmd[3] = bPart;
            Array.Copy(arrbKeyMap, bPart * KEYMAP_PART_LENGTH, arrbCmd, 4, KEYMAP_PART_LENGTH);
            return arrbCmd;
        }

        public byte[] CMD_SetPackagePrefix(String sData)
        {
            return SetString(PACKAGE_PREFIX, sData);
        }

        public byte[] CMD_SetPackageSuffix(String sData)
        {
            return SetString(PACKAGE_SUFFIX, sData);
        }

        public byte[] CMD_SetPrefixTrack1(String sData)
        {
            return SetString(PREFIX_TRACK1, sData);
        }

        public byte[] CMD_SetSuffixTrack1(String sData)
        {
            return SetString(SUFFIX_TRACK1, sData);
        }

        public byte[] CMD_SetPrefixTrack2(String sData)
        {
            return SetString(PREFIX_TRACK2, sData);
        }

        public byte[] CMD_SetSuffixTrack2(String sData)
        {
            return SetString(SUFFIX_TRACK2, sData);
        }

        public byte[] CMD_SetPrefixTrack3(String sData)
        {
            return SetString(PREFIX_TRACK3, sData);
        }

        public byte[] CMD_SetSuffixTrack3(String sData)
        {
            return SetString(SUFFIX_TRACK3, sData);
        }

        public byte[] CMD_SetTK1Err(String sData)
        {
            return SetString(TK1_ERROR, sData);
        }

        public byte[] CMD_SetTK2Err(String sData)
        {
            return SetString(TK2_ERROR, sData);
        }

        public byte[] CMD_SetTK3Err(String sData)
        {
            return SetString(TK3_ERROR, sData);
        }

        public byte[] CMD_SetSuccessPrefix(String sData)
        {
            return SetString(SUCCESS_PREFIX, sData);
        }

        public byte[] CMD_SetFailurePrefix(String sData)
        {
            return SetString(FAILURE_PREFIX, sData);
        }

        /// <summary>
        /// A query: report ID, then the code with 0x80 added.
        /// </summary>
        private byte[] Query(byte bCode)
        {
            return new byte[] { REPORT_ID, (byte)(bCode | QUERY) };
        }

        /// <summary>
        /// A string setting: report ID, code, fixed byte, length, then one byte per character.
        /// </summary>
        private byte[] SetString(byte bCode, String sData)
        {
            byte[] arrbCmd = new byte[4 + sData.Length];
            arrbCmd[0] = REPORT_ID;
            arrbCmd[1] = bCode;
            arrbCmd[2] = FIXED;
            arrbCmd[3] = (byte)sData.Length;
            for (int i = 0; i < sData.Length; i++)
            {
                arrbCmd[4 + i] = (byte)sData[i];
            }
            return arrbCmd;
        }
    }
}
