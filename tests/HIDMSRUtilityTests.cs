/*
 * Drives the HIDMSR utility end to end: frmMain through its buttons and setting controls,
 * CSpecifiedHidMSR directly against the reader's SpecifiedHidUsbDevice, and then the helpers these
 * rest on, such as settings-file parsing, key-map loading and symbol translation. The static
 * constructor runs the program's Main once through RunProgram before any test, and U1 runs it
 * again to inspect the window as started. Other tests build frmMain with ShowMainWindow and keep
 * it in m_frmMain, which Dispose closes down. CloseNextDialog lets a call that opens a dialog
 * return by closing that dialog on the next idle pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CUSBLib;
using HIDMSR_Utility;
using USBMSR_Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The utility's jobs U1 to U3 through its main window and CSpecifiedHidMSR on the stand-in
    /// reader, then the rules they rest on.
    /// </summary>
    public class HIDMSRUtilityTests : IDisposable
    {
        /// <summary>
        /// Set only by ShowMainWindow; null in tests that build no window, which Dispose checks.
        /// </summary>
        private frmMain m_frmMain;

        /// <summary>
        /// The program's own start runs first: it makes the program this domain's entry
        /// assembly, whose folder InitialCurrentDirectoryPath gives.
        /// </summary>
        static HIDMSRUtilityTests()
        {
            // The empty action makes the window close on its first idle pass.
            RunProgram(delegate { });
        }

        public HIDMSRUtilityTests()
        {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", null);
        }

        /// <summary>
        /// Runs the program's Main; once its window is up and idle, hands it to onShown, then closes it.
        /// </summary>
        private static void RunProgram(Action<frmMain> onShown)
        {
            // Declared before it is assigned so the handler can detach itself by name and run only
            // once.
            EventHandler idle = null;
            idle = delegate
            {
                Application.Idle -= idle;
                // Taken as the first open form, the window Main showed.
                frmMain frmShown = (frmMain)Application.OpenForms[0];
                try
                {
                    onShown(frmShown);
                }
                finally
                {
                    // Closed in finally so the window goes away even when onShown throws.
                    frmShown.Close();
                }
            };
            Application.Idle += idle;
            // Blocks until Main returns; the idle handler does the test's work from inside Main's
            // message loop.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(frmMain).Assembly.Location);
        }

        public void Dispose()
        {
            if (m_frmMain != null)
            {
                // Closes the reader the window opened before the window itself is disposed.
                m_frmMain.m_UsbHidComm.SpecifiedUsbhid.DisabledDevice();
                m_frmMain.Dispose();
            }
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", null);
        }

        private frmMain ShowMainWindow()
        {
            m_frmMain = new frmMain();
            m_frmMain.Show();
            return m_frmMain;
        }

        /// <summary>
        /// Runs action, closing the first window that opens over the main one; gives its caption.
        /// </summary>
        private static string CloseNextDialog(Action action)
        {
            string sText = null;
            EventHandler idle = null;
            idle = delegate
            {
                // The first open form that is not a frmMain counts as the dialog; until one
                // appears, the handler stays attached and checks again on each idle pass.
                Form frmDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(frm => !(frm is frmMain));
                if (frmDialog != null)
                {
                    Application.Idle -= idle;
                    sText = frmDialog.Text;
                    frmDialog.Close();
                }
            };
            Application.Idle += idle;
            action();
            // Detached again in case no dialog opened, so the handler does not outlive this call
            // and sText stays null.
            Application.Idle -= idle;
            return sText;
        }

        private Control Setting(string sName)
        {
            // Finds a setting control by its Name, or null when none matches.
            return Array.Find(m_frmMain.m_arrSettingControls, ctrl => ctrl.Name == sName);
        }

        [Fact]
        public void U1_StartListsTheKeyMapsAndShowsTheConnectedReadersFirmware()
        {
            string sLanguage = null, sStatus = null;
            object[] arrItems = null;
            bool blConnected = false;
            SpecifiedHidUsbDevice oUsb = null;
            RunProgram(delegate (frmMain frmShown)
            {
                // Read inside the handler because the window is closed once it returns.
                arrItems = frmShown.cobLanguage.Items.Cast<object>().ToArray();
                sLanguage = frmShown.cobLanguage.Text;
                oUsb = frmShown.m_UsbHidComm.SpecifiedUsbhid;
                blConnected = oUsb.ConnectStatus;
                sStatus = frmShown.lblStatus.Text;
            });
            Assert.Equal(new object[] { "ENGLISH" }, arrItems);
            Assert.Equal("ENGLISH", sLanguage);
            Assert.True(blConnected);
            // The status line carries the firmware string the reader returns to its feature query.
            Assert.Equal("Connected, firmware STUB-MSR 1.00", sStatus);
            // Closing the window closes the reader.
            Assert.False(oUsb.ConnectStatus);
        }

        [Fact]
        public void U1_StartWithoutTheReaderSaysSoAndWriteCountsFailures()
        {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", "none");
            ShowMainWindow();
            Assert.Equal("Not connected", m_frmMain.lblStatus.Text);
            // 1 + 4 + 13 + 1 = 19 parts, each failing against the absent reader.
            m_frmMain.btnWrite.PerformClick();
            // The mode, the four parts of the keyboard map, the 13 strings and the output format.
            Assert.Equal("Not connected - Write: 19 failure(s)", m_frmMain.lblStatus.Text);
        }

        [Fact]
        public void U2_ReadFillsTheControlsFromTheReader()
        {
            ShowMainWindow();
            // A second helper writes known values straight to the reader so that Read has distinct
            // values to fetch.
            CSpecifiedHidMSR oHidMSR = new CSpecifiedHidMSR();
            SpecifiedHidUsbDevice oUsb = m_frmMain.m_UsbHidComm.SpecifiedUsbhid;
            oHidMSR.DeclareSetFeature(oUsb);
            // In order: USB mode, reader on, beep off, OPOS on and polling 42, matching the checks
            // after Read.
            Assert.True(oHidMSR.SetMSRSetting(oUsb, true, true, false, true, 42));
            // 24 values in m_arrSettingControls order; index 12, the language slot, is left empty
            // here and reads back as ENGLISH.
            string[] arrsVal = { "PP", "PS", "1P", "1S", "2P", "2S", "3P", "3S", "1", "0", "1", "27", "",
                                 "%", "?", ";", "=", "+", "<DEL>", "E1", "E2", "E3", "<STX>", "<ETX><CR>" };
            // Update returns its failure count.
            Assert.Equal(0, oHidMSR.Update(oUsb, "ENGLISH.KEY", arrsVal));

            m_frmMain.btnRead.PerformClick();

            Assert.True(m_frmMain.rdbUSBMode.Checked);
            Assert.False(m_frmMain.rdbKeyboardMode.Checked);
            Assert.True(m_frmMain.chkReader.Checked);
            Assert.False(m_frmMain.chkBeep.Checked);
            Assert.True(m_frmMain.chkOPOS.Checked);
            Assert.Equal(42, m_frmMain.numPolling.Value);
            for (int i = 0; i < arrsVal.Length; i++)
            {
                Control ctrl = m_frmMain.m_arrSettingControls[i];
                // Decode combo boxes are compared by selected index, the language box by its text.
                string sShown = (ctrl is ComboBox && ctrl != m_frmMain.cobLanguage) ? ((ComboBox)ctrl).SelectedIndex.ToString() : ctrl.Text;
                Assert.Equal(i == 12 ? "ENGLISH" : arrsVal[i], sShown);
            }
            Assert.Equal("Connected, firmware STUB-MSR 1.00 - Read: 0 failure(s)", m_frmMain.lblStatus.Text);
        }

        [Fact]
        public void U3_WriteSendsTheControlsAndASymbolGoesOutAsItsControlByte()
        {
            ShowMainWindow();
            m_frmMain.rdbKeyboardMode.Checked = true;
            m_frmMain.chkBeep.Checked = true;
            m_frmMain.chkReader.Checked = false;
            m_frmMain.numPolling.Value = 7;
            // <CR> here must reach the reader as the single byte 0x0D.
            Setting("txtPackagePrefix").Text = "AB<CR>";
            Setting("txtFailurePrefix").Text = "NO";
            ((ComboBox)Setting("cobTK2Decode")).SelectedIndex = 1;
            Setting("txtOutputOrder").Text = "57";
            Setting("txtTK3ES").Text = "?";

            m_frmMain.btnWrite.PerformClick();
            Assert.Equal("Connected, firmware STUB-MSR 1.00 - Write: 0 failure(s)", m_frmMain.lblStatus.Text);

            SpecifiedHidUsbDevice oUsb = m_frmMain.m_UsbHidComm.SpecifiedUsbhid;
            Assert.True(oUsb.SetFeature(new byte[] { 0x00, 0x83 }));
            // After the report ID come bytes 0x03 and 0x04, then the length 3 and the bytes A, B
            // and 0x0D.
            Assert.Equal(new byte[] { 0x00, 0x03, 0x04, 3, (byte)'A', (byte)'B', 0x0D, 0 }, oUsb.GetFeature().Take(8));

            CSpecifiedHidMSR oHidMSR = new CSpecifiedHidMSR();
            oHidMSR.DeclareSetFeature(oUsb);
            bool blMode, blRead, blBeep, blOpos;
            byte bPolling;
            string[] arrsVal;
            Assert.True(oHidMSR.GetMSRSetting(oUsb, out blMode, out blRead, out blBeep, out blOpos, out bPolling));
            // Keyboard mode reads back as false for the mode flag, with reader off, beep on, OPOS
            // off and polling 7.
            Assert.Equal(new object[] { false, false, true, false, (byte)7 }, new object[] { blMode, blRead, blBeep, blOpos, bPolling });
            // Restore's order differs from the controls': package prefix at 0, failure prefix at
            // 12, the three decode indexes and the output order at 13 to 16, and the TK3ES text at
            // 22.
            Assert.Equal(0, oHidMSR.Restore(oUsb, 23, out arrsVal));
            Assert.Equal("AB<CR>", arrsVal[0]);
            Assert.Equal("NO", arrsVal[12]);
            Assert.Equal(new[] { "0", "1", "0", "57" }, arrsVal.Skip(13).Take(4));
            Assert.Equal("?", arrsVal[22]);
        }

        /// <summary>
        /// The setting controls' values as a settings file holds them.
        /// </summary>
        private string[] SettingValues()
        {
            // Combo boxes other than the language box give their index as text; every other
            // control gives its Text.
            return m_frmMain.m_arrSettingControls.Select(ctrl => ctrl is ComboBox && ctrl != m_frmMain.cobLanguage
                                                                  ? ((ComboBox)ctrl).SelectedIndex.ToString() : ctrl.Text).ToArray();
        }

        private string SaveDistinctValues()
        {
            string sPath = Path.GetTempFileName();
            for (int i = 0; i < m_frmMain.m_arrSettingControls.Length; i++)
            {
                if (m_frmMain.m_arrSettingControls[i] is TextBox)
                {
                    // Each text box gets its own index plus <CR>, so every saved line differs and
                    // a value in the wrong slot would show.
                    m_frmMain.m_arrSettingControls[i].Text = i + "<CR>";
                }
            }
            ((ComboBox)Setting("cobTK3Decode")).SelectedIndex = 1;
            m_frmMain.SaveSettingsFile(sPath);
            return sPath;
        }

        private void ChangeAllValues()
        {
            foreach (Control ctrl in m_frmMain.m_arrSettingControls)
            {
                if (ctrl is ComboBox)
                {
                    ((ComboBox)ctrl).SelectedIndex = -1;
                }
                else
                {
                    ctrl.Text = "changed";
                }
            }
        }

        [Fact]
        public void U4_SaveWritesOneLinePerSettingControl()
        {
            ShowMainWindow();
            string sPath = SaveDistinctValues();
            string[] arrsLines = File.ReadAllLines(sPath);
            File.Delete(sPath);
            // One name=value line per control, 24 in all; combo lines hold the index, the language
            // line holds the text.
            Assert.Equal(24, arrsLines.Length);
            Assert.Equal("PackagePrefix=0<CR>", arrsLines[0]);
            Assert.Equal("bTK3Decod=1", arrsLines[10]);
            Assert.Equal("OutputOrder=11<CR>", arrsLines[11]);
            Assert.Equal("bLanguag=ENGLISH", arrsLines[12]);
            Assert.Equal("FailurePrefix=23<CR>", arrsLines[23]);
        }

        [Fact]
        public void U5_LoadGivesEveryControlItsSavedValueAndRefusesAnotherLineCount()
        {
            ShowMainWindow();
            string sPath = SaveDistinctValues();
            string[] arrsSaved = SettingValues();
            ChangeAllValues();
            m_frmMain.LoadSettingsFile(sPath);
            Assert.Equal(arrsSaved, SettingValues());
            Assert.Equal("ENGLISH", m_frmMain.cobLanguage.Text);

            // Three lines where 24 are needed: LoadSettingsFile refuses the file, shows a dialog
            // and changes no control.
            File.WriteAllText(sPath, "PackagePrefix=a\r\nPackageSuffix=b\r\nTK1Prefix=c\r\n");
            ChangeAllValues();
            string[] arrsBefore = SettingValues();
            string sCaption = CloseNextDialog(() => m_frmMain.LoadSettingsFile(sPath));
            File.Delete(sPath);
            Assert.Equal("Load settings", sCaption);
            Assert.Equal(arrsBefore, SettingValues());
        }

        [Fact]
        public void U6_SavedAndLoadedFilesAreListedOnceAndChoosingOneLoadsIt()
        {
            ShowMainWindow();
            string sPath = SaveDistinctValues();
            string[] arrsSaved = SettingValues();
            // Loading the file that was just saved adds no second history entry.
            m_frmMain.LoadSettingsFile(sPath);
            string[] arrsHistory = m_frmMain.lstHistory.Items.Cast<string>().ToArray();
            Assert.Single(arrsHistory, sPath);
            // History.txt in the program's folder holds the same list, line for line.
            Assert.Equal(arrsHistory, File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "History.txt")));

            ChangeAllValues();
            // Selecting an entry loads that file at once; the file is deleted only afterwards, so
            // the values must come from that load.
            m_frmMain.lstHistory.SelectedIndex = Array.IndexOf(arrsHistory, sPath);
            File.Delete(sPath);
            Assert.Equal(arrsSaved, SettingValues());
        }

        [Fact]
        public void ReadSaveInfoTakesOnlyTheNeededNumberOfLines()
        {
            string sPath = Path.GetTempFileName();
            CSpecifiedHidMSR oHidMSR = new CSpecifiedHidMSR();
            string[] arrsVal;
            // Blank lines do not count; a line without the delimiter gives an empty value.
            File.WriteAllText(sPath, "A=1\r\n\r\nB=x=y\nno delimiter\r\n");
            // Needing 3: the blank line is skipped, B=x=y splits at the first delimiter only, and
            // the last line gives an empty value.
            Assert.True(oHidMSR.ReadSaveInfo(sPath, "=", 3, out arrsVal));
            Assert.Equal(new[] { "1", "x=y", "" }, arrsVal);
            // Asking for 4 or for 2 fails, so the file must hold exactly the needed number of
            // non-blank lines.
            Assert.False(oHidMSR.ReadSaveInfo(sPath, "=", 4, out arrsVal));
            Assert.False(oHidMSR.ReadSaveInfo(sPath, "=", 2, out arrsVal));
            File.Delete(sPath);
        }

        [Fact]
        public void SetComboBoxFromSaveInfoTakesAnIndexInRangeOrTheLanguageText()
        {
            ShowMainWindow();
            ComboBox cobDecode = (ComboBox)Setting("cobTK1Decode");
            // A decode box takes an index string; 2 is past its last item and -1 is refused, both
            // leaving the selection at 1.
            Assert.True(m_frmMain.m_HidMSR.SetUIValueFromSaveInfo(cobDecode, "1"));
            Assert.Equal(1, cobDecode.SelectedIndex);
            Assert.False(m_frmMain.m_HidMSR.SetUIValueFromSaveInfo(cobDecode, "2"));
            Assert.False(m_frmMain.m_HidMSR.SetUIValueFromSaveInfo(cobDecode, "-1"));
            Assert.Equal(1, cobDecode.SelectedIndex);
            // Non-numeric text throws for any box but the language box, which is set by item text
            // instead.
            Assert.Throws<FormatException>(() => m_frmMain.m_HidMSR.SetUIValueFromSaveInfo(cobDecode, "ENGLISH"));

            m_frmMain.cobLanguage.SelectedIndex = -1;
            Assert.True(m_frmMain.m_HidMSR.SetUIValueFromSaveInfo(m_frmMain.cobLanguage, "ENGLISH"));
            Assert.Equal(0, m_frmMain.cobLanguage.SelectedIndex);
        }

        [Fact]
        public void CallsBeforeTheReaderIsConnectedFailAndCount()
        {
            // Built directly and never enabled, so not connected.
            SpecifiedHidUsbDevice oUsb = new SpecifiedHidUsbDevice("0x0483", "0x5750");
            CSpecifiedHidMSR oHidMSR = new CSpecifiedHidMSR();
            bool blMode, blRead, blBeep, blOpos;
            byte bPolling;
            string sFv;
            Assert.False(oHidMSR.GetMSRSetting(oUsb, out blMode, out blRead, out blBeep, out blOpos, out bPolling));
            // bPolling is still set to 1 when the call fails.
            Assert.Equal(1, bPolling);
            Assert.False(oHidMSR.GetFirmwareVersion(oUsb, out sFv));
            Assert.False(oHidMSR.SetMSRSetting(oUsb, false, true, true, false, 1));
            Assert.Equal(18, oHidMSR.Update(oUsb, "ENGLISH.KEY", new string[24].Select(s => "0").ToArray()));

            // Declared on the device but not connected: nothing is sent either.
            oUsb.EnabledDevice();
            oHidMSR.DeclareSetFeature(oUsb);
            oUsb.DisabledDevice();
            Assert.False(oHidMSR.GetFirmwareVersion(oUsb, out sFv));
            // The firmware string comes back empty, not null, on failure.
            Assert.Equal(string.Empty, sFv);
        }

        [Fact]
        public void LoadLanuageReadsBothLineFormsInDecimalAndHex()
        {
            string sPath = Path.GetTempFileName();
            // Line forms: "name = char, code" and "char, code"; numbers are decimal or &H hex in
            // either letter case.
            File.WriteAllText(sPath, "a = 97, &H04\r\nb = &H62, 5\r\n99, &h06\r\n\r\nd = 100, 7\r\nnot a key line\r\ne = 101, 8\r\n");
            byte[] arrbKeyMap;
            // A line of neither form ends the map, which then falls short of 256 keys.
            Assert.False(new CSpecifiedHidMSR().LoadLanuage(sPath, out arrbKeyMap));
            File.Delete(sPath);
            // Even a short map is 512 bytes, one character and one code byte per key.
            Assert.Equal(512, arrbKeyMap.Length);
            // Four lines were read before the bad one, filling 8 bytes; the rest stay zero and e
            // is never reached.
            Assert.Equal(new byte[] { 97, 0x04, 0x62, 5, 99, 0x06, 100, 7, 0, 0 }, arrbKeyMap.Take(10));

            Assert.True(new CSpecifiedHidMSR().LoadLanuage("ENGLISH.KEY", out arrbKeyMap));
            Assert.Equal(new byte[] { 32, 0x2C, 33, 0x1E }, arrbKeyMap.Take(4));
            // Offset 188 is pair 94, character 32 + 94 = 126; the last pair is 255 and 0.
            Assert.Equal(new byte[] { 126, 0x35, 0, 0 }, arrbKeyMap.Skip(188).Take(4));
            Assert.Equal(new byte[] { 255, 0 }, arrbKeyMap.Skip(510));
        }

        [Fact]
        public void AReplyWhoseCodeHoldsNoStringReadsAsEmpty()
        {
            // What the reader answers to a GetFeature with no query before it.
            object[] arroArgs = { new byte[133], true, null };
            // Invoked by reflection because the method is private; Invoke writes the out string
            // back into arroArgs[2].
            Assert.True((bool)typeof(CSpecifiedHidMSR).GetMethod("ReplaceGetFeatureWithSymbol", BindingFlags.NonPublic | BindingFlags.Instance)
                                                       .Invoke(new CSpecifiedHidMSR(), arroArgs));
            Assert.Equal(string.Empty, arroArgs[2]);
        }

        [Fact]
        public void StringByteTransTurnsSymbolsIntoControlBytesAndBack()
        {
            CSpecifiedHidMSR oHidMSR = new CSpecifiedHidMSR();
            // Only upper-case known symbols become bytes: <STX>, <CR>, <LF> and <DEL> do, while
            // <B> and <cr> stay as text.
            Assert.Equal("\u0002A<B>\r\n\u007F<cr>", oHidMSR.SymbolTrans.ReplaceWithByte("<STX>A<B><CR><LF><DEL><cr>"));
            // Bytes 0 to 31 and 127 turn back into symbols, printable bytes into themselves.
            Assert.Equal("<NUL>", oHidMSR.SymbolTrans.ReplaceWithString(0));
            Assert.Equal("<US>", oHidMSR.SymbolTrans.ReplaceWithString(31));
            Assert.Equal(" ", oHidMSR.SymbolTrans.ReplaceWithString(32));
            Assert.Equal("<DEL>", oHidMSR.SymbolTrans.ReplaceWithString(127));
            string sOut;
            // Starts at index 1 for 3 bytes, turning 0x0D into <CR>; the next call would run past
            // the 2-byte array, so it fails with an empty string.
            Assert.True(oHidMSR.SymbolTrans.ByteArrayTransString(new byte[] { 0, 0x41, 0x0D, 0x42 }, 1, 3, out sOut));
            Assert.Equal("A<CR>B", sOut);
            Assert.False(oHidMSR.SymbolTrans.ByteArrayTransString(new byte[] { 0x41, 0x42 }, 1, 2, out sOut));
            Assert.Equal(string.Empty, sOut);
        }
    }
}
