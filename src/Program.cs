/*
 * Entry point of the Windows Forms application: it sets up visual styles and text rendering, then
 * runs one tool window, chosen by a switch, until that window closes.
 */
using System;
using System.Windows.Forms;

namespace GalteTix
{
    static class Program
    {
        /// <summary>
        /// 取得如何執行此應用程式.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The switch tests ProgramApplication.CysaLin, which is also a case label, and case
            // values cannot repeat, so the CysaLin window is the one that runs. Change this
            // expression to launch another tool.
            switch (ProgramApplication.CysaLin)
            {
                case ProgramApplication.Alririo_Multiple_Download_Tool:
                    Application.Run(new Alririo_Multiple_Download());
                    break;
                case ProgramApplication.Alririo_Single_Download_Tool:
                    Application.Run(new Alririo_Single_Download_Tool());
                    break;
                case ProgramApplication.CysaLin:
                    Application.Run(new CysaLin());
                    break;
                case ProgramApplication.CysaLins:
                    Application.Run(new CysaLins());
                    break;
                case ProgramApplication.Alririo_Backup_Restore_NV_Item_Tool:
                    Application.Run(new Alririo_Backup_and_Restore_NV_Item_Tool());
                    break;
                default:
                    MessageBox.Show("[ProgramApplication ERR]");
                    break;
            }
        }
    }
}
