using System;
using System.Text;
using System.Windows.Forms;
using CUSBLib;
using System.IO;
using System.Reflection;
using CMSRLib;

namespace USBMSR_Utility
{
    /// <summary>
    /// Wraps one HID card reader: it builds commands with CMsrKeyboardModeCmd, sends them through
    /// one shared SetFeature buffer and reads replies with GetFeature. It also saves and restores
    /// the form controls to text files. DeclareSetFeature must be called before any device call.
    /// </summary>
    class CSpecifiedHidMSR
    {
        private StringByteTrans m_sbt;
        private CMsrKeyboardModeCmd m_KBCmd;
        private SpecifiedSetFeature m_oSetfeature;

        public StringByteTrans SymbolTrans
        {
            get { return m_sbt; }
        }

        /// <summary>
        /// default constructor method, STEP1: create setfeature
        /// </summary>
        public CSpecifiedHidMSR()
        {
            m_KBCmd = new CMsrKeyboardModeCmd();
            m_sbt = new StringByteTrans();
            m_oSetfeature = null;
        }

        /// <summary>
        /// Set key mapping to ComboBox interface items
        /// Get the file list from current directory.
        /// Match the Keyboard Mapping file extension(.key).
        /// </summary>
        /// <param name="baseDir">current directory</param>
        /// <param name="cobx">Windows.Forms.ComboBox</param>        
        public void InitialLanuageItems(string baseDir, ComboBox cobx)
        {
            string sFullPath = string.Empty, sFileName = string.Empty;
            int isubstrlen = 0, getpos = 0;
            bool blGotEng = false;

            cobx.Items.Clear();
            // An empty directory leaves the list empty and selects nothing.
            if (baseDir == string.Empty) { return; }
            string[] keyfiles = Directory.GetFiles(baseDir, "*.KEY");
            foreach (string ki in keyfiles)
            {
                sFullPath = ki.ToUpper();
                getpos = sFullPath.IndexOf(".KEY");
                // The +1 skips the path separator after baseDir. This assumes GetFiles returns
                // paths that start with baseDir exactly as given.
                isubstrlen = baseDir.Length + 1; 
                getpos -= isubstrlen;
                if (isubstrlen > 0)
                {
                    sFileName = sFullPath.Substring(isubstrlen, getpos);
                    cobx.Items.Add(sFileName);
                    if (sFileName.IndexOf("ENGLISH") > -1)
                    { blGotEng = true; }
                }
            }//foreach

            if (blGotEng)
            {
                cobx.Text = "ENGLISH";
            }
            else
            {//as default, set the first item as the selected item of ComboBox
                if (cobx.Items.Count > 0) { cobx.SelectedIndex = 0; }
            }
        }

        /// <summary>
        /// Get history file path list as of open specified file dialog.
        /// </summary>
        /// <param name="sDir">directory path</param>
        /// <param name="sFileName">file name</param>
        /// <returns>path list of history saved</returns>
        public string[] getHistoryFileList(String sDir, String sFileName)
        {
            string sPath = string.Empty, sInfo = string.Empty;
            char[] splitch = { '\r', '\n' };
            string[] arrsPath = null;
            sPath = CTextStreamReadWrite.CombineDirAndFile(sDir, sFileName);

            try
            {

                if (CTextStreamReadWrite.IsFileExist(sPath))
                {
                    CTextStreamReadWrite tsrw = new CTextStreamReadWrite(sPath);
                    sInfo = tsrw.Read();
                    if (sInfo.Length > 0)
                    {
                        arrsPath = sInfo.Split(splitch, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
                return arrsPath;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }//<History>


        /// <summary>
        /// Obtain current directory path, using GetEntryAssembly() method
        /// It is suggested to put assembly on a specified folder to easily manage.
        /// </summary>
        /// <param name="sbaseDir">output, current pathfolder info</param>
        /// <returns> true: Got  false: NG</returns>
        public bool InitialCurrentDirectoryPath(out  string sbaseDir)
        {
            sbaseDir = string.Empty;
            Assembly selfAssembly = Assembly.GetEntryAssembly();
            sbaseDir = Path.GetDirectoryName(selfAssembly.Location);
            if (sbaseDir.Length > 0) { return true; }
            return false;
        }

        /// <summary>
        /// ShowOpenFileDialog methods, output filespath
        /// </summary>
        /// <param name="opendlg">OpenFileDialog instance</param>        
        /// <param name="sDlgTxt">dialog path info</param>
        /// <returns> dlg ok:true, NG: false</returns>
        public bool ShowOpenFileDialog(OpenFileDialog opendlg, out string sDlgTxt)
        {
            DialogResult drslt = opendlg.ShowDialog();
            if (drslt == DialogResult.OK)
            {
                sDlgTxt = opendlg.FileName;
                return true;
            }
            sDlgTxt = string.Empty;
            return false;
        }

        /// <summary>
        /// ShowSaveFileDialog methods
        /// </summary>
        /// <param name="savedlg">SaveFileDialog instance</param>
        /// <param name="sSavePath">output, dlg ok, save path info</param>
        /// <returns>true: dlg ok, false: dlg cancel</returns>
        public bool ShowSaveFileDialog(SaveFileDialog savedlg, out string sSavePath)
        {
            DialogResult drslt = savedlg.ShowDialog();
            if (drslt == DialogResult.OK)
            {
                sSavePath = savedlg.FileName;
                return true;
            }
            sSavePath = string.Empty;
            return false;
        }

        /// <summary>
        /// If object (ui info) is {TextBox, ComboBox, NumericUpDown, RadionButton}, 
        /// Call the corresponding set set methods.
        /// </summary>
        /// <param name="obx">controls</param>
        /// <param name="sValue">restore data string</param>
        /// <returns>true: set ok, false: set NG</returns>
        public bool SetUIValueFromSaveInfo(object obx, string sValue )
        {
            Type callObjType = obx.GetType();
            if (callObjType == typeof(TextBox))
            {
                return SetTextBoxFromSaveInfo(obx, sValue);
            }
            else if (callObjType == typeof(ComboBox))
            {
                return SetComboBoxFromSaveInfo(obx, sValue);
            }
            else if (callObjType == typeof(NumericUpDown))
            {
                return SetNumericUpDownFromSaveInfo(obx, sValue);
            }
            else if (callObjType == typeof(RadioButton))
            {
                return SetRadioButtonFromSaveInfo(obx, sValue);
            }
            return false;
        }

        private bool SetTextBoxFromSaveInfo(object obx, string sval) 
        {
            TextBox txbx = null;
            if (obx != null) { txbx = (TextBox)obx; }
            if (txbx == null) { return false; }
            txbx.Text = sval;
            return true;
        }
        private bool SetComboBoxFromSaveInfo(object obx, string sval)
        {
            ComboBox cobx = null;
            string sname = string.Empty;
            bool blretval = false;
            int iSelNum =0, iSelIndx=0 ;

            if (obx != null) { cobx = (ComboBox)obx; }
            if (cobx == null) { return false; }
            sname = cobx.Name.ToUpper();
            // A name holding "LANGUAGE", such as cobLanguage, whose text GetUIValueToSaveInfo saves:
            // that combo box takes the saved text. Every other combo box takes a numeric index, and
            // Convert.ToInt32 throws when the text is not a number.
            if (sname.IndexOf("LANGUAGE") > -1)
            {
                try
                {
                    cobx.Text = sval;
                    blretval = true;
                }
                catch
                {
                    if (cobx.Items.Count > 0) { cobx.SelectedIndex = 0; }
                    blretval = false;
                }
            }
            else
            {                
                iSelNum = Convert.ToInt32(sval);
                iSelIndx = cobx.Items.Count;
                // An index outside 0..Count-1, or an empty list, leaves the selection unchanged
                // and returns false.
                if (( iSelIndx > 0) && (iSelNum > -1) && ( iSelNum < iSelIndx))
                {
                    cobx.SelectedIndex = iSelNum;
                    blretval =true;
                }
                else
                {
                    blretval = false;
                }
            }
            return blretval;
        }
        private bool SetNumericUpDownFromSaveInfo(object obx, string sval)
        {
            NumericUpDown numUpDown = null;
            string sname = string.Empty;
            bool blretval = false;
            int iVal = 0;

            if (obx != null) { numUpDown = (NumericUpDown)obx; }
            if (numUpDown == null) { return false; }

            // An empty saved value is treated as 1.
            if (sval.Length <= 0) { sval = "1"; }
            iVal = Convert.ToInt32(sval);
            sname = numUpDown.Name.ToUpper();
            // The name is tested for "SC" before "LEN". A name holding both is handled as a
            // sentinel field. Track limits are 76, 37 and 104 for tracks 1 to 3. An over-limit
            // sentinel value resets to 1, while an over-limit length is clamped to the limit.
            // Setting Value still throws when the number is outside the control's own
            // Minimum/Maximum.
            if (sname.IndexOf("SC") > -1) //sentry character
            {
                if (sname.IndexOf("TK1") > -1)
                {
                    if (iVal > 76) { iVal = 1; }
                    numUpDown.Value = iVal;
                    blretval = true;
                }
                else if (sname.IndexOf("TK2") > -1)
                {
                    if (iVal > 37) { iVal = 1; }
                    numUpDown.Value = iVal;
                    blretval = true;
                }
                else if (sname.IndexOf("TK3") > -1)
                {
                    if (iVal > 104) { iVal = 1; }
                    numUpDown.Value = iVal;
                    blretval = true;
                }
                else
                {
                    blretval = false;
                }
            }
            else if (sname.IndexOf("LEN") > -1)
            {
                if (sname.IndexOf("TK1") > -1)
                {
                    if (iVal > 76) { iVal = 76; }
                    numUpDown.Value = iVal;
                    blretval = true;
                }

                else if (sname.IndexOf("TK2") > -1)
                {
                    if (iVal > 37) { iVal = 37; }
                    numUpDown.Value = iVal;
                    blretval = true;

                }
                else if (sname.IndexOf("TK3") > -1)
                {
                    if (iVal > 104) { iVal = 104; }
                    numUpDown.Value = iVal;
                    blretval = true;

                }
                else
                {
                    blretval = false;
                }
            }
            else
            {
                blretval = false;
            }

            return blretval;
        }
        private bool SetRadioButtonFromSaveInfo(object obx, string sval)
        {
            RadioButton rdbtn = null;
            if (obx != null) { rdbtn = (RadioButton)obx; }
            if (rdbtn == null ) { return false; }
            // Only the exact text "1" checks the button. Any other text unchecks it.
            if (sval.Equals("1")) { rdbtn.Checked = true; }
            else { rdbtn.Checked = false; }
            return true;
        }

        /// <summary>
        /// If object (ui info) is {TextBox, ComboBox, NumericUpDown, RadionButton}, 
        /// Call the corresponding get get methods.
        /// </summary>
        /// <param name="obx">controls</param>
        /// <param name="sDelimeter">segment with Delimeter info</param>
        /// <param name="blAddNewLine">true: add new line </param>
        /// <returns>data string with delimeter</returns>
        public string GetUIValueToSaveInfo(object obx, string sDelimeter, bool blAddNewLine)
        {
            string sRet = string.Empty;//return value
            string sTmp = string.Empty;//temporary storage
            int iLen = 0;

            Type getObjType = obx.GetType();
            if (getObjType == typeof(TextBox))
            {
                TextBox txbx = (TextBox)obx;
                sTmp = txbx.Name;
                iLen = sTmp.Length - 3;
                //controlPrex_controlname-sDelimeter-curVal
                sRet = sTmp.Substring(3, iLen) + sDelimeter
                        + txbx.Text;
            }
            else if (getObjType == typeof(ComboBox))
            {
                ComboBox cobx = (ComboBox)obx;
                sTmp = cobx.Name;
                iLen = sTmp.Length - 3;
                // The language box saves its text. Every other combo box saves SelectedIndex,
                // which is -1 when nothing is selected.
                if (sTmp.Equals("cobLanguage"))
                {
                    //controlPrex_controlname-sDelimeter-text
                    sRet = sTmp.Substring(2, iLen) + sDelimeter
                             + cobx.Text;
                }
                else
                {
                    sRet = sTmp.Substring(2, iLen) + sDelimeter
                        + Convert.ToString(cobx.SelectedIndex);
                }
            }
            else if (getObjType == typeof(NumericUpDown))
            {
                NumericUpDown numUpDown = (NumericUpDown)obx;
                sTmp = numUpDown.Name;
                iLen = sTmp.Length - 3;
                //controlPrex_controlname-sDelimeter-curVal
                sRet = sTmp.Substring(3, iLen) + sDelimeter
                    + Convert.ToString(numUpDown.Value);
            }
            else if (getObjType == typeof(RadioButton))
            {
                string sVal = string.Empty;
                RadioButton rdbtn = (RadioButton)obx;
                sTmp = rdbtn.Name;
                iLen = sTmp.Length - 3;//controlPrex
                if (rdbtn.Checked) { sVal = "1"; }
                else { sVal = "0"; }
                sRet = sTmp.Substring(3, iLen) + sDelimeter
                       + sVal;
            }

            if (blAddNewLine) { sRet += "\r\n"; }
            return sRet;
        }

        /// <summary>
        /// Divide string and return an string[] variable
        /// </summary>
        /// <param name="sSrc">a strin variable</param>
        /// <param name="arrch">Spilt conditions</param>
        /// <returns></returns>
        public string[] StringSpilt(string sSrc, Char[] arrch)
        {
            if (sSrc.Length <= 0) { return null; }
            return sSrc.Split(arrch, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Used for leading restore infomation, need add new lines 
        /// on different branch of restore operation(by steps).
        /// STEP2: read the restore data
        /// </summary>
        /// <param name="sPath">Restore info path</param>
        /// <param name="Delimeter">Delimeter string</param>
        /// <param name="iNeedNum">the amount of pre-defined delimberBuffs</param>
        /// <returns>true: operate ok, false: operate ng</returns>
        public bool ReadSaveInfo(string sPath, string Delimeter , int iNeedNum, out string[] arrVal)
        {
            int iEnd = -1, isubstrlen = 0, index = 0;
            string sTmp = "" , sInfo = "";
            CTextStreamReadWrite readsaveinfo = null;
            arrVal = null;

            readsaveinfo = new CTextStreamReadWrite( sPath );
            sInfo = readsaveinfo.Read();//readbuff

            char[] splitch = { '\r', '\n' };
            // Blank lines are dropped by the split, so they do not count toward iNeedNum.
            arrVal = StringSpilt(sInfo, splitch);
            if (arrVal != null)
            {                
                //handling file content 
                for (index = 0; index < arrVal.Length; index++)
                {
                    sTmp = string.Empty;
                    iEnd = arrVal[index].IndexOf(Delimeter);
                    if (iEnd > 0)
                    {
                        iEnd += Delimeter.Length;
                        isubstrlen = arrVal[index].Length - iEnd;
                        if (isubstrlen > 0) { sTmp = arrVal[index].Substring(iEnd, isubstrlen); }
                    }//index   
                    //Remove Delimeter
                    arrVal[index] = sTmp;//update  
                }
            }//

            if ((arrVal != null) && (arrVal.Length == iNeedNum))
            {
                if (index < iNeedNum)
                {//If restore file has  few restore item, zero fill
                    for (; index < iNeedNum; index++)
                    {
                        arrVal[index] = string.Empty;
                    }//index
                }
                return true;
            }
            

            return false;
        }

        /// <summary>
        /// Import Keyboard Mapping
        /// format: xx = 0000 (& : prefix)
        /// </summary>
        /// <param name="sLanuagePath">key path</param>
        /// <param name="arrbKeyMap">output, key infomation with byte</param>
        /// <returns>true: get ok, false: get fail</returns>
        public bool LoadLanuage(string sLanuagePath, out byte[] arrbKeyMap )
        {
            CTextStreamReadWrite lanuagekeytsrw = null;
            string sKeyMapFile = string.Empty;
            int iValidCounter = 0, key_buff_count = 512 ;
            arrbKeyMap = null;

            try
            {
                lanuagekeytsrw = new CTextStreamReadWrite( sLanuagePath );
                sKeyMapFile = lanuagekeytsrw.Read();
                char[] splitch = { '\r', '\n' };
                string[] oKeyMapLine = StringSpilt(sKeyMapFile, splitch);
                if (oKeyMapLine != null)
                {                    
                    arrbKeyMap = new byte[key_buff_count];
                    foreach (string sKeyMapLine in oKeyMapLine)
                    {
                        // Checked before writing, so iValidCounter + 1 never goes past 511: the
                        // last pair written is at 510 and 511.
                        if (iValidCounter == key_buff_count) { break; }
                        if (!PrepareLanuageKeyMap(sKeyMapLine, ref arrbKeyMap[iValidCounter], ref arrbKeyMap[iValidCounter + 1]))
                        {
                            break;
                        }
                        iValidCounter += 2;
                    }//key line
                }

                if (iValidCounter == key_buff_count) { return true; }
                return false;                
            }
            catch (Exception ex)
            {
                throw ex;
            }            
        }//LoadLanuage

        /// <summary>
        /// Only upper-cased text is parsed. A line with both '=' and ',' goes to the three-part
        /// form "name = a, b". A line with only ',' goes to "a, b". Anything else, including a
        /// blank line, returns false and ends LoadLanuage's loop.
        /// </summary>
        private bool PrepareLanuageKeyMap(string sKeyMapLine, ref byte bCharCode, ref byte bUsage)
        {
            int iEquSymboIndex = -1, iCmaSymboIndex = -1;

            if (sKeyMapLine.Length == 0) { return false; }
            sKeyMapLine = sKeyMapLine.ToUpper();
            iEquSymboIndex = sKeyMapLine.LastIndexOf( '=');
            iCmaSymboIndex = sKeyMapLine.LastIndexOf(",");
            if ((iEquSymboIndex > -1) && (iCmaSymboIndex > -1))
            {//example: xx = 0000
                return TokenEquCmaSymbol(sKeyMapLine, out bCharCode, out bUsage);                
            }
            
            if (iCmaSymboIndex > -1)
            {//example: xx, 0000
                return TokenCmaSymbol(sKeyMapLine, out bCharCode, out bUsage);                
            }
  
            return false;
        }

        /// <summary>
        /// Analysis Key Mapping(example: xx=1234 or xx,1234 ) information.
        /// </summary>
        /// <param name="sKeyMapLine">a specified line of Key content</param>
        /// <param name="bCharCode">Left part of the Key infomation</param>
        /// <param name="bUsage">Right part of the Key infomation</param>
        /// <returns></returns>
        private bool TokenCmaSymbol(string sKeyMapLine, out byte bCharCode, out byte bUsage)
        {
            bool blRetVal = false;
            int iCmaSymboIndex = -1, iSubStrLength = 0,iCharCode = -1, iUsage =-1;
            int iString2IntBase = 10;
            int iSubStrIPosition = 0;
            string sKeyPart = string.Empty, sDigits = string.Empty;
            byte[] arrbKeyPart = null;

            bCharCode = 0;bUsage = 0;
            
            iSubStrLength = sKeyMapLine.Length;
            iCmaSymboIndex = sKeyMapLine.LastIndexOf(",");
            if (iCmaSymboIndex > -1)
            {
                iCmaSymboIndex++;
                iSubStrLength -= iCmaSymboIndex;
            }

            if (iSubStrLength > 0)
            {
                sKeyPart = sKeyMapLine.Substring(iCmaSymboIndex, iSubStrLength).Trim();

                //have sign if &H Exist ,&H010B =010B(hex) =267(dec) 
                iSubStrIPosition = sKeyPart.IndexOf("&H");
                if (iSubStrIPosition >= 0)
                {
                    iString2IntBase = 16;
                    sKeyPart = sKeyPart.Replace("&H", "0X");
                }
                else
                {
                    iString2IntBase = 10;
                }//10

                iUsage = Convert.ToInt32(sKeyPart, iString2IntBase);
                bUsage = Convert.ToByte(iUsage);
            }//iValidCounter

            //buf[i++] Character
            iSubStrLength = iCmaSymboIndex - 1;
            iCmaSymboIndex = 0;
            sKeyPart = sKeyMapLine.Substring(iCmaSymboIndex, iSubStrLength);
            
            iSubStrIPosition = sKeyPart.IndexOf("&H");
            arrbKeyPart = Encoding.ASCII.GetBytes(sKeyPart);
            
            sDigits = string.Empty;
            sKeyPart = string.Empty;
            
            iSubStrLength = arrbKeyPart.Length - 1;
            // Scans back from the end and stops at the first byte that is not an ASCII digit (48
            // to 57). A space before the ',' therefore yields no digits. bCharCode then stays 0,
            // iCharCode stays -1, and the line fails.
            for (int j = iSubStrLength; j >= 0; j--)
            {
                //ACSII: 48 - 57 
                if ((arrbKeyPart[j] < 48) || (arrbKeyPart[j] > 57))
                { break; }
                sKeyPart = Encoding.ASCII.GetString(arrbKeyPart, j, 1);
                sDigits = sDigits.Insert(0, sKeyPart);
            }//j


            iSubStrLength = sDigits.Length;
            if (iSubStrLength > 0)
            {
                // Only digits are collected, so a hex left part can use only the digits 0 to 9.
                // "&H" never survives into sDigits, and this Replace changes nothing.
                if (iSubStrIPosition >= 0)
                {
                    iString2IntBase = 16;
                    sDigits = sDigits.Replace("&H", "0X");
                }
                else
                {
                    iString2IntBase = 10;
                }

                iCharCode = Convert.ToInt32(sDigits, iString2IntBase);
                bCharCode = Convert.ToByte(iCharCode);

            }//iValidCounter           

            if ((iUsage > -1) && (iCharCode > -1))
            {
                blRetVal = true;
            }
            else
            { blRetVal = false; }

            return blRetVal;
        }

        /// <summary>
        /// Analysis Key Mapping, example: xx = 1234, information.
        /// </summary>
        /// <param name="sKeyMapLine">key mapping content</param>
        /// <param name="bCharCode">Left part of the infomation</param>
        /// <param name="bUsage">Right part of the infomation</param>
        /// <returns></returns>
        private bool TokenEquCmaSymbol(string sKeyMapLine,  out byte bCharCode, out byte bUsage)
        {       
            int iEquSymboIndex = -1, iCmaSymboIndex = -1 , iSubStrLength = 0, iUsage = -1 , iCharCode = -1;
            int iString2IntBase = 10;
            int iSubStrIPosition = 0;
            string sUpper = string.Empty;

            bCharCode = 0; bUsage = 0;
            sUpper = sKeyMapLine.ToUpper();
            sKeyMapLine = sUpper;
            iEquSymboIndex = sKeyMapLine.LastIndexOf('=');
            iCmaSymboIndex = sKeyMapLine.LastIndexOf(",");
            iEquSymboIndex++;
            iSubStrLength = iCmaSymboIndex - iEquSymboIndex;//got String2Int_Symbo Substring offset
            if (iSubStrLength > 0)
            {
                sUpper = sKeyMapLine.Substring(iEquSymboIndex, iSubStrLength).Trim();
                //have sign if &H Exist ,&H010B =010B(hex) =267(dec) 
                iSubStrIPosition = sUpper.IndexOf("&H");
                if (iSubStrIPosition >= 0)
                {
                    iString2IntBase = 16;
                    sUpper = sUpper.Replace("&H", "0X");
                }
                else
                {
                    iString2IntBase = 10;
                }//10
                
                iCharCode = Convert.ToInt32(sUpper, iString2IntBase);
                // Convert.ToByte throws for values above 255, and so does a negative parse. The
                // exception rises through LoadLanuage to its caller.
                bCharCode = Convert.ToByte(iCharCode);
            }//iValidCounter

            iSubStrLength  = sKeyMapLine.Length;     
            iCmaSymboIndex++;
            iSubStrLength -= iCmaSymboIndex;//got String2Int_Symbo Substring offset
            if (iSubStrLength > 0)
            {
                sUpper = sKeyMapLine.Substring(iCmaSymboIndex, iSubStrLength).Trim();
                //have sign if &H Exist ,&H010B =010B(hex) =267(dec) 
                iSubStrIPosition = sUpper.IndexOf("&H");                
                if (iSubStrIPosition >= 0)
                {
                    iString2IntBase = 16;
                    sUpper = sUpper.Replace("&H", "0X");
                }
                else
                {
                    iString2IntBase = 10;
                }//10
                
                iUsage = Convert.ToInt32(sUpper, iString2IntBase);
                bUsage = Convert.ToByte(iUsage);
            }//iValidCounter

            // Each of iCharCode and iUsage stays -1 when its part is empty. Either part missing
            // makes the line fail.
            if ((iCharCode > -1) && (iUsage > -1))
            {
                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// use for refresh controls block on demo app gui
        /// post enumerating command to uUsb HID device 
        /// STEP3: GetMSRSetting( oUsb, out blmode, out blread, out blbeep, out blopos, out bpolling );
        /// </summary>
        /// <param name="oUsb">mode</param>
        /// <param name="blMode">a reference of R/W variable for MSR controller</param>
        /// <param name="blRead">a reference of Reade  variable, on or off for MSR controller</param>
        /// <param name="blBeep">a reference of Beep variable, on or off for MSR controller</param>
        /// <param name="blOpos">a reference of OPOS variable for MSR controller</param>
        /// <param name="bPooling">a reference of Pooling variable for MSR controller</param>
        /// <returns>true: post ok, false: post fail</returns>
        public bool GetMSRSetting(SpecifiedHidUsbDevice oUsb, out bool blMode, out bool blRead, out bool blBeep, out bool blOpos, out byte bPooling)
        {
            bool blRetVal = false;

            // Polling defaults to 1 and the flags to false. These defaults are what the caller
            // sees whenever the query fails.
            blMode = false; blRead = false; blBeep = false; blOpos = false; bPooling = 1;
            stModeReadBeep mrb;
            //Get operation, prepare GetFeature
            if (RefreshSendFeature(m_KBCmd.CMD_getModeReaderBuzzer()))
            {//Send GetFeature command to HID MSR device, ret: ok/ng
                //Got Feature Report from GetFeature command via HID MSR device
                blRetVal = ImmediateCommand(oUsb, out mrb); 
            }
            else
            { mrb = new stModeReadBeep(); }

            if (blRetVal)
            {
                blMode = mrb.blMode;
                blRead = mrb.blReaderEnable;
                blBeep = mrb.blBeepEnable;
                blOpos = mrb.blOPOS;
                bPooling = mrb.bPooling;
            }

            return blRetVal;
        }

        /// <summary>
        /// use for update HID MSR Mode, Reade  ON/OFF, Beep ON/OFF, OPOS, Pooling setting
        /// post setting command to uUsb HID device 
        /// STEP4: SetMSRSetting(uUsb, mode, read, beep, opos, polling);
        /// </summary>
        /// <param name="oUsb">mode</param>
        /// <param name="blMode">Mode of MSR controller</param>
        /// <param name="blRead">Read: ON/OFF,</param>
        /// <param name="blBeep">Beep: ON/OFF</param>
        /// <param name="blOpos">Opos</param>
        /// <param name="bPooling">Pooling of MSR controller</param>
        /// <returns></returns>
        public bool SetMSRSetting(SpecifiedHidUsbDevice oUsb,
         bool blMode, bool blRead, bool blBeep, bool blOpos, byte bPooling)
        {
            int iError = 0;
            UpdateSetFeature(oUsb, m_KBCmd.CMD_setModeReaderBuzzer(blMode, blRead, blBeep, blOpos, bPooling), ref iError);
            if (iError == 0) { return true; }
            return false;
        }

        /// <summary>
        ///  Get the FirmwareVersion of current device.
        /// </summary>
        /// <param name="oUsb">specified hid enumerated value</param>
        /// <param name="sFv">out, Firmware version</param>
        /// <returns></returns>
        public bool GetFirmwareVersion(SpecifiedHidUsbDevice oUsb, out string sFv)
        {
            bool blRetVal = false;
            blRetVal =RefreshSendFeature(m_KBCmd.CMD_getFirmwareVersion());
            // false asks for the raw ASCII reply, without symbol translation. The result of
            // preparing the command is replaced by the result of this call.
            blRetVal = ImmediateCommand(oUsb, false, out sFv);
            return blRetVal;
        }

        /// <summary>
        /// STEP5: restore 
        /// </summary>
        /// <param name="oUsb">SpecifiedHidUsbDevice class</param>
        /// <param name="iPropNum">iPropNum: initial numbers.</param>
        /// <param name="arrsVal">restore string buffer.</param>
        /// <returns>The times of failition.</returns>
        public int Restore(SpecifiedHidUsbDevice oUsb, int iPropNum, out string[] arrsVal)
        {
            int iFail = 0;
            int iNeedNum = 23, iCounter = 0;
            bool blRetVal = false;
            arrsVal = new string[iNeedNum];

            // When the caller's count is not 23, nothing is queried and iPropNum itself is
            // returned, so the return value is not a failure count in that case.
            if (iPropNum != iNeedNum) { return iPropNum; }

            stMSROutputDetail msrOO;

            if (RefreshSendFeature(m_KBCmd.CMD_getPackagePrefix()))
            {
                if(ImmediateCommand(oUsb))
                {
                    // One query command is followed by 13 GetFeature reads, 0 to 12 inclusive.
                    // Each read yields the next string, and each read that fails adds one to
                    // iFail.
                    for (int index = 0; index <= 12; index++)
                    {//transNULLSymbol
                        blRetVal = ReplaceGetFeatureWithSymbol(
                                                oUsb.GetFeature(), 
                                                true, out arrsVal[iCounter++]);
                        if (!blRetVal) { iFail++; }
                    }
                }
            }

            // When the output mode query fails, msrOO stays all zero. The entries below are then
            // still written, from zero bytes.
            RestoreOutputMode(oUsb, m_KBCmd.CMD_getMSROutputMode(), ref iFail, out  msrOO);
            arrsVal[iCounter++] = System.Convert.ToString(msrOO.TK1Decode);
            arrsVal[iCounter++] = System.Convert.ToString(msrOO.TK2Decode);
            arrsVal[iCounter++] = System.Convert.ToString(msrOO.TK3Decode);
            arrsVal[iCounter++] = System.Convert.ToString(msrOO.OutputOrder);

            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK1SS));
            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK1ES));
            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK2SS));
            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK2ES));
            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK3SS));
            arrsVal[iCounter++] = m_sbt.ReplaceWithString(Convert.ToByte(msrOO.TK3ES));

            return iFail;
        }

        /// <summary>
        /// A failed send or a failed read adds one to iErrCount. On failure msrOO is all zero.
        /// </summary>
        private void RestoreOutputMode(SpecifiedHidUsbDevice oUsb, byte[] arrbCmd, ref int iErrCount, out stMSROutputDetail msrOO)
        {   
            bool blRetVal = false;

            //post output mode GetFeature command
            if (RefreshSendFeature(arrbCmd))
            {//output decode mode, SS, ES
                blRetVal = ImmediateCommand(oUsb, out msrOO);
            }
            else
            {msrOO = new stMSROutputDetail();
                blRetVal = false;
            }
            //Handling Failure
            if (!blRetVal){ iErrCount++; }

            arrbCmd = null;
        }

        /// <summary>
        /// STEP6: Update 
        /// </summary>
        /// <param name="oUsb">SpecifiedHidUsbDevice class</param>
        /// <param name="sKeyMapPath">KeyMapPath info</param>
        /// <param name="arrsVal">update string buffer collection</param>
        /// <returns>The times of failition.</returns>
        public int Update(SpecifiedHidUsbDevice oUsb, string sKeyMapPath, string[] arrsVal)
        {
            int iErrCount = 0, iCounter = 0;
            string sData = string.Empty;
            byte[] arrbCmd = null;
            stMSROutputDetail msrOO = new stMSROutputDetail();

            UpdateLanuage(oUsb, sKeyMapPath, ref iErrCount);

            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetPackagePrefix(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetPackageSuffix(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetPrefixTrack1(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetSuffixTrack1(sData), ref iErrCount);

            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetPrefixTrack2(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetSuffixTrack2(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetPrefixTrack3(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetSuffixTrack3(sData), ref iErrCount);

            //out put mode Update, orderly update 
            msrOO.TK1Decode = Convert.ToByte(arrsVal[iCounter++]);
            msrOO.TK2Decode = Convert.ToByte(arrsVal[iCounter++]);
            msrOO.TK3Decode = Convert.ToByte(arrsVal[iCounter++]);
            msrOO.OutputOrder = Convert.ToByte(arrsVal[iCounter++]);
            // Index 12 is stepped over and never sent.
            iCounter++;

            msrOO.TK1SS = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);
            msrOO.TK1ES = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);
            msrOO.TK2SS = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);
            msrOO.TK2ES = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);
            msrOO.TK3SS = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);
            msrOO.TK3ES = PrepareSentrySymbolTransByte(arrsVal[iCounter++]);


            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetTK1Err(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetTK2Err(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetTK3Err(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetSuccessPrefix(sData), ref iErrCount);
            sData = m_sbt.ReplaceWithByte(arrsVal[iCounter++]);
            UpdateSetFeature(oUsb, m_KBCmd.CMD_SetFailurePrefix(sData), ref iErrCount);

            // The output mode is sent last in one command, so the decode modes, sentinels and
            // order must all be set on msrOO before this point.
            arrbCmd = m_KBCmd.CMD_setMSROutputMode(msrOO.TK1Decode,
                                                msrOO.TK2Decode,
                                                msrOO.TK3Decode,
                                                msrOO.TK1SS, msrOO.TK1ES,
                                                msrOO.TK2SS, msrOO.TK2ES,
                                                msrOO.TK3SS, msrOO.TK3ES,
                                                msrOO.OutputOrder);
            UpdateSetFeature(oUsb, arrbCmd, ref iErrCount);
            arrbCmd = null;
            return iErrCount;
        }                

        /// <summary>
        /// Only the first byte of the translated sentinel is used. An empty entry gives the NUL
        /// character.
        /// </summary>
        private char PrepareSentrySymbolTransByte(string sSentry)
        {
            byte[] arrbOut = null;
            char SS_ES_char = (char)0x00;
            string sOut = string.Empty;
            sOut = m_sbt.ReplaceWithByte(sSentry);
            arrbOut = Encoding.ASCII.GetBytes(sOut);
            if (arrbOut.Length >= 1)
            {
                SS_ES_char = Convert.ToChar(arrbOut[0]);
            }
            return SS_ES_char;
        }

        /// <summary>
        /// Update Keyboard Mapping
        /// format: xx = 0000 (& : prefix)
        /// </summary>
        /// <param name="oUsb">SpecifiedHidUsbDevice class</param>
        /// <param name="sPath">key path</param>
        /// <param name="iErrCount">fail counts</param>
        private void UpdateLanuage(SpecifiedHidUsbDevice oUsb, string sPath, ref int iErrCount)
        {
            bool bl_ret_val = false;
            byte[] arrbLanuageKey = null;

            try
            {
                bl_ret_val = LoadLanuage(sPath, out arrbLanuageKey);
            }
            catch (Exception)
            {
                bl_ret_val = false;
            }

            if ((bl_ret_val) && (arrbLanuageKey != null))
            {//update keyboard mapping
                // Parts 0 to 3 are sent in order. Each failed part adds one error, and the parts
                // after it are still sent.
                UpdateSetFeature(oUsb, m_KBCmd.CMD_setLanguageKeyMap(arrbLanuageKey, 0), ref iErrCount);
                UpdateSetFeature(oUsb, m_KBCmd.CMD_setLanguageKeyMap(arrbLanuageKey, 1), ref iErrCount);
                UpdateSetFeature(oUsb, m_KBCmd.CMD_setLanguageKeyMap(arrbLanuageKey, 2), ref iErrCount);
                UpdateSetFeature(oUsb, m_KBCmd.CMD_setLanguageKeyMap(arrbLanuageKey, 3), ref iErrCount);
            }
            else { iErrCount += 4; }
            arrbLanuageKey = null;            
        }

        /// <summary>
        /// Sends one command and adds one to iErrCount when the buffer was not prepared, the device
        /// is not connected, or SetFeature fails.
        /// </summary>
        private void UpdateSetFeature(SpecifiedHidUsbDevice oUsb, byte[] arrbCmd, ref int iErrCount)
        { 
            bool blRetVal = false;

            if (RefreshSendFeature(arrbCmd))//post SetFeature command
            {//mode, readback,  reader, beep, opos, pooling
                blRetVal = ImmediateCommand(oUsb);
            }
            else { blRetVal = false; }
            //Handling Failure
            if (!blRetVal) { iErrCount++; }
            arrbCmd = null;
        }

        /// <summary>
        /// Must be called with the connected device before any command. Until then
        /// RefreshSendFeature returns false and every get, set, restore and update fails. The
        /// buffer is rebuilt only when the device's feature report length differs from the current
        /// one. The return value is the buffer length in use.
        /// </summary>
        public int DeclareSetFeature(SpecifiedHidUsbDevice oUsb)
        {
            if (m_oSetfeature != null)
             { 
                if(m_oSetfeature.BufferLength !=oUsb.FeatureReportLength)
                    { m_oSetfeature = null; }
             }
            
            if (m_oSetfeature == null)
            {              
                m_oSetfeature = new SpecifiedSetFeature(oUsb);
            }

            return m_oSetfeature.BufferLength; 
        }

        /// <summary>
        /// Copies the command into the shared SpecifiedSetFeature buffer. The ImmediateCommand
        /// overloads send that buffer, so a command must be prepared here right before each send.
        /// </summary>
        private bool RefreshSendFeature(byte[] arrbData)
        { 
            if (arrbData == null) { return false; }
            if (m_oSetfeature == null) { return false; }
            return m_oSetfeature.SendFeature(arrbData, arrbData.Length);
        }

        /// <summary>
        /// it means SetFeature, and wanna get resuorces from device call the method.
        /// it makes the host enable to writing a feature report
        /// 
        /// use for merely writing a feature report
        /// return bool, ok: true, ng: false
        /// </summary>
        /// <param name="oUsb">it desires a specified device</param>
        /// <returns></returns>
        private bool ImmediateCommand(SpecifiedHidUsbDevice oUsb)
        {
            bool blret_val = false;
            if (oUsb.ConnectStatus && (m_oSetfeature != null))
            {
                blret_val = oUsb.SetFeature(m_oSetfeature.Buffer);
            }
            else { blret_val = false; }

            return blret_val;            
        }

        /// <summary>
        /// it means SetFeature, and wanna get resuorces from device call the method.
        /// it makes the host enable to write a feature report
        /// 
        /// return bool, ok: true, ng: false
        /// </summary>
        /// <param name="oUsb">it desires a specified device</param>
        /// <returns></returns>
        private bool ImmediateCommand(SpecifiedHidUsbDevice oUsb, out stMSROutputDetail msrOO)
        {
            bool blret_val = false;
            byte[] arrbgetfea = null;
            int index = 0, iMeetFF = 0;

            msrOO = new stMSROutputDetail();
            if (oUsb.ConnectStatus && (m_oSetfeature != null) && oUsb.SetFeature(m_oSetfeature.Buffer))
            {
                arrbgetfea = oUsb.GetFeature();
                if (arrbgetfea != null)
                {
                    for (int j = 0; j < arrbgetfea.Length; j++)
                    {
                        // j advances both here and in the loop header, so only bytes 0, 2, 4 and
                        // so on are tested. When 13 of them are 0xFF, the method returns true
                        // before filling msrOO, so the caller gets all-zero fields.
                        if (arrbgetfea[j++] == 0xFF) { iMeetFF++; }
                        if (iMeetFF >= 13)
                        {//if the data is 0xFF, return true
                            return true;
                        }
                    }

                    // Reply layout: report ID, command code, a fixed byte, decode modes for tracks
                    // 1 to 3, start and end sentinels for tracks 1 to 3, then the output order.
                    // That is 13 bytes in all.
                    msrOO.RptID = arrbgetfea[index++];
                    msrOO.CmdCode = arrbgetfea[index++];
                    msrOO.Fixed = arrbgetfea[index++];

                    msrOO.TK1Decode = arrbgetfea[index++];
                    msrOO.TK2Decode = arrbgetfea[index++];
                    msrOO.TK3Decode = arrbgetfea[index++];

                    msrOO.TK1SS = System.Convert.ToChar(arrbgetfea[index++]);
                    msrOO.TK1ES = System.Convert.ToChar(arrbgetfea[index++]);
                    msrOO.TK2SS = System.Convert.ToChar(arrbgetfea[index++]);
                    msrOO.TK2ES = System.Convert.ToChar(arrbgetfea[index++]);
                    msrOO.TK3SS = System.Convert.ToChar(arrbgetfea[index++]);
                    msrOO.TK3ES = System.Convert.ToChar(arrbgetfea[index++]);

                    msrOO.OutputOrder = arrbgetfea[index++];

                    blret_val = true;
                }//if getfeature != null
            }//SetFeature 
            return blret_val;
        }


        /// <summary>
        /// it means SetFeature, and wanna get resuorces from device call the method.
        /// it makes the host enable to writing a feature report
        /// 
        /// return bool, ok: true, ng: false
        /// </summary>
        /// <param name="oUsb">it desires a specified device</param>
        /// <returns></returns>
        private bool ImmediateCommand(SpecifiedHidUsbDevice oUsb, bool blGetFeatureByteTransSymbo, out string sOut)
        {
            bool blret_val = false;
          
            sOut = string.Empty;
            if (oUsb.ConnectStatus && (m_oSetfeature != null) && oUsb.SetFeature(m_oSetfeature.Buffer))
            {
                blret_val = ReplaceGetFeatureWithSymbol(oUsb.GetFeature(),
                                                blGetFeatureByteTransSymbo,
                                                out sOut );
            }

            return blret_val;
        }

        /// <summary>
        /// Reads the reply to a string query. The command code in byte 1 picks, through GetCmdInfo,
        /// the byte that holds the string length (ipos) and the offset where the string starts
        /// (iStrPosition). The method returns true when the length is 0, and false when the symbol
        /// translation reports failure; sFeatureStr then stays empty.
        /// </summary>
        private bool ReplaceGetFeatureWithSymbol(byte[] arrbGetfea, bool blTransSymbo, out string sFeatureStr)
        {
            int  ipos = -1, iMsrCmdFixposition = -1, iStrPosition = -1, iStrLen = -1;
            int iMeetFF = 0;
            bool blret = false;

            sFeatureStr = string.Empty;

            if (arrbGetfea == null) { return false; }
            //Get Operotion 
            m_KBCmd.GetCmdInfo(arrbGetfea[1], out iMsrCmdFixposition, out ipos, out iStrPosition);//use for getting data
            if (ipos >= 0) { iStrLen = arrbGetfea[ipos]; }

            iMeetFF = 0;
            // j advances both here and in the loop header, so only every second byte from
            // iStrPosition on (from 0 for a code with no string position) is tested. When 30 of
            // those bytes are 0xFF, the reply counts as success and sFeatureStr is left empty.
            for (int j = Math.Max(iStrPosition, 0); j < arrbGetfea.Length; j++)
            {
                if (arrbGetfea[j++] == 0xFF) { iMeetFF++; }
                if (iMeetFF >= 30)
                {//if the data is 0xFF, return true
                    return true;
                }
            }

            // Both values come from the device reply. A length of 0, or a command code with no
            // string position, leaves sFeatureStr empty.
            blret = true;
            if ((iStrLen > 0) && (iStrPosition > -1))
            {
                if (blTransSymbo)
                { blret = m_sbt.ByteArrayTransString(arrbGetfea, iStrPosition, iStrLen, out sFeatureStr); }
                else
                { sFeatureStr = Encoding.ASCII.GetString(arrbGetfea, iStrPosition, iStrLen); }
            }//sout
            arrbGetfea = null;
            return blret;
        }


        /// <summary>
        /// it means SetFeature, and wanna get resuorces from device call the method.
        /// it makes the host enable to writing a feature report
        /// 
        /// return bool, ok: true, ng: false
        /// </summary>
        /// <param name="oUsb">it desires a specified device</param>
        /// <returns></returns>
        private bool ImmediateCommand( SpecifiedHidUsbDevice oUsb, out stModeReadBeep mrb)
        {
            bool blret_val = false;
            int index = 0;

            mrb = new stModeReadBeep();

            if (oUsb.ConnectStatus && (m_oSetfeature != null) && oUsb.SetFeature(m_oSetfeature.Buffer))
            {
                byte[] arrbgetfea = oUsb.GetFeature();
                if (arrbgetfea != null)
                {                    
                    mrb.RptID = arrbgetfea[index++];
                    mrb.CmdCode = arrbgetfea[index++];
                    mrb.Fixed = arrbgetfea[index++];
                    mrb.blMode = Convert.ToBoolean(arrbgetfea[index++]);
                    mrb.blReaderEnable = Convert.ToBoolean(arrbgetfea[index++]);
                    mrb.blBeepEnable = Convert.ToBoolean(arrbgetfea[index++]);
                    mrb.blOPOS = Convert.ToBoolean(arrbgetfea[index++]);
                    mrb.bPooling = arrbgetfea[index++];

                    blret_val = true;
                }//if getfeature != null
            }//SetFeature 

            return blret_val;
        }
        
    }
}
