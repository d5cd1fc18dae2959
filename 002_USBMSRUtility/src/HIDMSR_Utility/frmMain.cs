using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using CMSRLib;
using CUSBLib;
using USBMSR_Utility;

namespace HIDMSR_Utility
{
    /// <summary>
    /// The utility's main window: looks for the reader, reads its settings into the controls and
    /// writes them back, and saves and loads them as settings files, keeping a list of recent ones.
    /// </summary>
    public class frmMain : Form
    {
        /// <summary>
        /// The 24 setting controls, in the order of Update's values.
        /// </summary>
        private static readonly String[] s_arrsSettingNames =
        {
            "txtPackagePrefix", "txtPackageSuffix", "txtTK1Prefix", "txtTK1Suffix", "txtTK2Prefix", "txtTK2Suffix",
            "txtTK3Prefix", "txtTK3Suffix", "cobTK1Decode", "cobTK2Decode", "cobTK3Decode", "txtOutputOrder",
            "cobLanguage", "txtTK1SS", "txtTK1ES", "txtTK2SS", "txtTK2ES", "txtTK3SS", "txtTK3ES",
            "txtTK1Err", "txtTK2Err", "txtTK3Err", "txtSuccessPrefix", "txtFailurePrefix"
        };
        /// <summary>
        /// For each of Restore's 23 values, the index of its setting control: the 13 strings, the
        /// three decode modes, the output order, then the six sentinels.
        /// </summary>
        private static readonly int[] s_arriRestoreToSetting =
        {
            0, 1, 2, 3, 4, 5, 6, 7, 19, 20, 21, 22, 23, 8, 9, 10, 11, 13, 14, 15, 16, 17, 18
        };

        /// <summary>
        /// between a setting's name and its value in a settings file
        /// </summary>
        private const String DELIMITER = "=";
        /// <summary>
        /// the recent settings files, one path a line, beside the program
        /// </summary>
        private const String HISTORY_FILE = "History.txt";

        private System.ComponentModel.IContainer components;
        internal UsbHidComm m_UsbHidComm;
        internal CSpecifiedHidMSR m_HidMSR;
        /// <summary>
        /// the program's folder, where the *.KEY keyboard maps are
        /// </summary>
        private String m_sBaseDir;
        /// <summary>
        /// connected or not, and the firmware version
        /// </summary>
        private String m_sConnectState = String.Empty;
        internal Control[] m_arrSettingControls;
        internal ComboBox cobLanguage;
        internal RadioButton rdbKeyboardMode;
        internal RadioButton rdbUSBMode;
        internal CheckBox chkReader;
        internal CheckBox chkBeep;
        internal CheckBox chkOPOS;
        internal NumericUpDown numPolling;
        internal Button btnRead;
        internal Button btnWrite;
        internal Button btnSave;
        internal Button btnLoad;
        internal ListBox lstHistory;
        private SaveFileDialog sfdSettings;
        private OpenFileDialog ofdSettings;
        internal Label lblStatus;

        public frmMain()
        {
            m_HidMSR = new CSpecifiedHidMSR();
            InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            m_HidMSR.InitialCurrentDirectoryPath(out m_sBaseDir);
            m_HidMSR.InitialLanuageItems(m_sBaseDir, cobLanguage);
            ShowHistory();
            m_UsbHidComm.ReCreateSpecifedUsbPort();
        }

        private void m_UsbHidComm_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            String sFv;
            m_HidMSR.DeclareSetFeature(m_UsbHidComm.SpecifiedUsbhid);
            m_HidMSR.GetFirmwareVersion(m_UsbHidComm.SpecifiedUsbhid, out sFv);
            ShowStatus("Connected, firmware " + sFv, String.Empty);
        }

        private void m_UsbHidComm_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            ShowStatus("Not connected", String.Empty);
        }

        /// <summary>
        /// The reader's mode into the mode controls, and Restore's values onto the setting controls.
        /// </summary>
        private void btnRead_Click(object sender, EventArgs e)
        {
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            bool blMode, blRead, blBeep, blOpos;
            byte bPolling;
            String[] arrsVal;
            int iFail = m_HidMSR.GetMSRSetting(oUsb, out blMode, out blRead, out blBeep, out blOpos, out bPolling) ? 0 : 1;
            rdbUSBMode.Checked = blMode;
            rdbKeyboardMode.Checked = !blMode;
            chkReader.Checked = blRead;
            chkBeep.Checked = blBeep;
            chkOPOS.Checked = blOpos;
            numPolling.Value = bPolling;
            iFail += m_HidMSR.Restore(oUsb, s_arriRestoreToSetting.Length, out arrsVal);
            for (int i = 0; i < arrsVal.Length; i++)
            {
                m_HidMSR.SetUIValueFromSaveInfo(m_arrSettingControls[s_arriRestoreToSetting[i]], arrsVal[i]);
            }
            ShowStatus(m_sConnectState, "Read: " + iFail + " failure(s)");
        }

        /// <summary>
        /// The mode controls, the chosen language's keyboard map and the setting controls to the reader.
        /// </summary>
        private void btnWrite_Click(object sender, EventArgs e)
        {
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            String[] arrsVal = new String[m_arrSettingControls.Length];
            int iFail = m_HidMSR.SetMSRSetting(oUsb, rdbUSBMode.Checked, chkReader.Checked, chkBeep.Checked, chkOPOS.Checked, (byte)numPolling.Value) ? 0 : 1;
            for (int i = 0; i < arrsVal.Length; i++)
            {
                // The value is what follows the delimiter, as a settings file holds it.
                String sLine = m_HidMSR.GetUIValueToSaveInfo(m_arrSettingControls[i], DELIMITER, false);
                arrsVal[i] = sLine.Substring(sLine.IndexOf(DELIMITER) + DELIMITER.Length);
            }
            try
            {
                iFail += m_HidMSR.Update(oUsb, CTextStreamReadWrite.CombineDirAndFile(m_sBaseDir, cobLanguage.Text + ".KEY"), arrsVal);
                ShowStatus(m_sConnectState, "Write: " + iFail + " failure(s)");
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // The output order must be a number from 0 to 255.
                ShowStatus(m_sConnectState, "Write: " + ex.Message);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            String sPath;
            if (m_HidMSR.ShowSaveFileDialog(sfdSettings, out sPath))
            {
                SaveSettingsFile(sPath);
            }
        }

        private void btnLoad_Click(object sender, EventArgs e)
        {
            String sPath;
            if (m_HidMSR.ShowOpenFileDialog(ofdSettings, out sPath))
            {
                LoadSettingsFile(sPath);
            }
        }

        private void lstHistory_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstHistory.SelectedIndex >= 0)
            {
                LoadSettingsFile((String)lstHistory.SelectedItem);
            }
        }

        /// <summary>
        /// One line per setting control, then the file goes into the recent list.
        /// </summary>
        internal void SaveSettingsFile(String sPath)
        {
            StringBuilder sbInfo = new StringBuilder();
            foreach (Control ctrl in m_arrSettingControls)
            {
                sbInfo.Append(m_HidMSR.GetUIValueToSaveInfo(ctrl, DELIMITER, true));
            }
            new CTextStreamReadWrite(sPath).Write(sbInfo.ToString());
            AddToHistory(sPath);
        }

        /// <summary>
        /// The file's values onto the setting controls, and the file into the recent list; a file
        /// with another number of lines is refused and changes nothing.
        /// </summary>
        internal void LoadSettingsFile(String sPath)
        {
            String[] arrsVal;
            if (!m_HidMSR.ReadSaveInfo(sPath, DELIMITER, m_arrSettingControls.Length, out arrsVal))
            {
                MessageBox.Show(this, sPath + " is not a settings file.", "Load settings");
                return;
            }
            for (int i = 0; i < arrsVal.Length; i++)
            {
                m_HidMSR.SetUIValueFromSaveInfo(m_arrSettingControls[i], arrsVal[i]);
            }
            AddToHistory(sPath);
        }

        /// <summary>
        /// Adds the path to the history file, once, and shows the list again.
        /// </summary>
        private void AddToHistory(String sPath)
        {
            List<String> lstPaths = new List<String>(m_HidMSR.getHistoryFileList(m_sBaseDir, HISTORY_FILE) ?? new String[0]);
            if (!lstPaths.Contains(sPath))
            {
                lstPaths.Add(sPath);
                new CTextStreamReadWrite(CTextStreamReadWrite.CombineDirAndFile(m_sBaseDir, HISTORY_FILE)).Write(String.Join("\r\n", lstPaths) + "\r\n");
                ShowHistory();
            }
        }

        private void ShowHistory()
        {
            String[] arrsPaths = m_HidMSR.getHistoryFileList(m_sBaseDir, HISTORY_FILE);
            lstHistory.Items.Clear();
            if (arrsPaths != null)
            {
                lstHistory.Items.AddRange(arrsPaths);
            }
        }

        private void ShowStatus(String sConnectState, String sResult)
        {
            m_sConnectState = sConnectState;
            lblStatus.Text = (sResult == String.Empty) ? sConnectState : sConnectState + " - " + sResult;
        }

        /// <summary>
        /// The container holds m_UsbHidComm, which closes the reader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            m_UsbHidComm = new UsbHidComm(components);
            m_UsbHidComm.Vendor_ID = "0x0483";
            m_UsbHidComm.Product_ID = "0x5750";
            m_UsbHidComm.OnSpecifiedDeviceArrived += new EventHandler(m_UsbHidComm_OnSpecifiedDeviceArrived);
            m_UsbHidComm.OnSpecifiedDeviceRemoved += new EventHandler(m_UsbHidComm_OnSpecifiedDeviceRemoved);

            TableLayoutPanel tblSettings = new TableLayoutPanel();
            tblSettings.ColumnCount = 4;
            tblSettings.Dock = DockStyle.Top;
            tblSettings.AutoSize = true;
            m_arrSettingControls = new Control[s_arrsSettingNames.Length];
            for (int i = 0; i < s_arrsSettingNames.Length; i++)
            {
                String sName = s_arrsSettingNames[i];
                Control ctrl = new TextBox();
                if (sName.StartsWith("cob"))
                {
                    ComboBox cobx = new ComboBox();
                    cobx.DropDownStyle = ComboBoxStyle.DropDownList;
                    if (sName != "cobLanguage")
                    {
                        cobx.Items.AddRange(new object[] { "Scan code", "HID usage code" });
                        cobx.SelectedIndex = 0;
                    }
                    ctrl = cobx;
                }
                ctrl.Name = sName;
                ctrl.Width = 160;
                Label lbl = NewControl<Label>("lbl" + sName.Substring(3), sName.Substring(3));
                lbl.Anchor = AnchorStyles.Left;
                tblSettings.Controls.Add(lbl);
                tblSettings.Controls.Add(ctrl);
                m_arrSettingControls[i] = ctrl;
            }
            cobLanguage = (ComboBox)m_arrSettingControls[12];
            // Update reads the output order as a number.
            m_arrSettingControls[11].Text = "0";

            FlowLayoutPanel pnlMode = new FlowLayoutPanel();
            pnlMode.Dock = DockStyle.Top;
            pnlMode.AutoSize = true;
            rdbKeyboardMode = NewControl<RadioButton>("rdbKeyboardMode", "HID keyboard");
            rdbKeyboardMode.Checked = true;
            rdbUSBMode = NewControl<RadioButton>("rdbUSBMode", "USB peripheral");
            chkReader = NewControl<CheckBox>("chkReader", "Reader");
            chkBeep = NewControl<CheckBox>("chkBeep", "Beep");
            chkOPOS = NewControl<CheckBox>("chkOPOS", "OPOS");
            Label lblPolling = NewControl<Label>("lblPolling", "Polling (10 ms)");
            numPolling = new NumericUpDown();
            numPolling.Name = "numPolling";
            numPolling.Maximum = 255;
            numPolling.Width = 60;
            btnRead = NewControl<Button>("btnRead", "Read");
            btnRead.Click += new EventHandler(btnRead_Click);
            btnWrite = NewControl<Button>("btnWrite", "Write");
            btnWrite.Click += new EventHandler(btnWrite_Click);
            btnSave = NewControl<Button>("btnSave", "Save");
            btnSave.Click += new EventHandler(btnSave_Click);
            btnLoad = NewControl<Button>("btnLoad", "Load");
            btnLoad.Click += new EventHandler(btnLoad_Click);
            pnlMode.Controls.AddRange(new Control[] { rdbKeyboardMode, rdbUSBMode, chkReader, chkBeep, chkOPOS, lblPolling, numPolling, btnRead, btnWrite, btnSave, btnLoad });
            sfdSettings = new SaveFileDialog();
            ofdSettings = new OpenFileDialog();

            lstHistory = new ListBox();
            lstHistory.Dock = DockStyle.Fill;
            lstHistory.SelectedIndexChanged += new EventHandler(lstHistory_SelectedIndexChanged);

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Height = 24;

            Controls.Add(lstHistory);
            Controls.Add(tblSettings);
            Controls.Add(pnlMode);
            Controls.Add(lblStatus);
            ClientSize = new Size(800, 560);
            Text = "HIDMSR Utility";
            Load += new EventHandler(frmMain_Load);
        }

        private static T NewControl<T>(String sName, String sText) where T : Control, new()
        {
            T ctrl = new T();
            ctrl.Name = sName;
            ctrl.Text = sText;
            ctrl.AutoSize = true;
            return ctrl;
        }
    }
}
