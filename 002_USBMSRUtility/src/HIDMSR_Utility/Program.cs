using System;
using System.Windows.Forms;

namespace HIDMSR_Utility
{
    static class Program
    {
        /// <summary>
        /// The utility's start: opens the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
