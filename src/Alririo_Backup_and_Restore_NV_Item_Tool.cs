/*
 * Runs a backup or a restore of one phone's NV items on a background thread, reusing the
 * single-download window and its static steps. The merged image file is checked, its downloader is
 * sent, the streaming protocol is started, the backup or restore command is sent, and then the
 * phone is reset. Backup and Restore are the base window's two buttons under new labels, and their
 * overridden click handlers choose which job runs. The port is closed and the log finished before
 * the result is shown.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace GalteTix
{
    /// <summary>
    /// Backs up one phone's NV items, or restores them from that backup: key check of the merged
    /// image file (.bin), its downloader over DMSS, BackupQcn or RestoreQcn over the streaming
    /// protocol, then reset. It has the single-phone window's layout with Backup and Restore in
    /// place of Start and Cancel.
    /// </summary>
    public class Alririo_Backup_and_Restore_NV_Item_Tool : Alririo_Single_Download_Tool
    {
        public Alririo_Backup_and_Restore_NV_Item_Tool()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Runs after the base constructor has built and wired every control, so it only changes
        /// the texts of the two buttons and the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // button2
            // 
            this.button2.Text = "Backup";
            // 
            // button3
            // 
            this.button3.Text = "Restore";
            // 
            // Alririo_Backup_and_Restore_NV_Item_Tool
            // 
            this.Name = "Alririo_Backup_and_Restore_NV_Item_Tool";
            this.Text = "Alririo Backup and Restore NV Item Tool  v1.0";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Event
        /// <summary>
        /// The base window wired button2 and button3 to these virtual handlers, so a click runs
        /// these overrides and the base's Start and Cancel behaviour is not used.
        /// </summary>
        protected override void button2_Click(object sender, EventArgs e)
        {
            this.StartNVItemProcess(false);
        }

        protected override void button3_Click(object sender, EventArgs e)
        {
            this.StartNVItemProcess(true);
        }
        #endregion

        #region NV Item
        private void StartNVItemProcess(bool Restore)
        {
            if (this.DownloadThread != null && this.DownloadThread.IsAlive)
            {
                return;
            }
            StaticInformation.DeviceInfoInput device = this.NewDevice();
            // The lambda captures the device and the flag, so the thread needs no start argument,
            // unlike the base's download thread.
            this.DownloadThread = new Thread(() => this.NVItemProcess(device, Restore));
            this.DownloadThread.IsBackground = true;
            this.DownloadThread.Start();
        }

        private void NVItemProcess(StaticInformation.DeviceInfoInput device, bool Restore)
        {
            string ItemName = Restore ? "Restore" : "Backup";
            string ErrorMessage = null;
            bool IsPass = false;
            SerialPort Port = this.QC_SerialPort;
            StreamWriter sw = OpenLog(device.Deviceinfo.PortName);
            AlririoMergeFile AMF = new AlririoMergeFile(device.ImagePath);
            ErrorCodeList ErrorCode = CheckMergeFile(AMF, ref device.ImageSelection);
            if (ErrorCode == ErrorCodeList.Pass)
            {
                ErrorCode = TransferDownloader(AMF, Port, device, sw, out ErrorMessage);
            }
            if (ErrorCode == ErrorCodeList.Pass)
            {
                // No image folder is passed, because this job extracts no files from the .bin.
                StreamingDL_Process SDL = StartStreaming(Port, device, sw, null);
                SDL.UIStatusSetText(ItemName + " NV-item...");
                IsPass = SDL.BackupRestoreNVItem(Restore);
                // The reset is sent whether or not the NV step passed, and it overwrites
                // ErrorCode. The result shown is a pass only when both the NV step and the reset
                // pass.
                ErrorCode = ResetDevice(SDL, Port, out ErrorMessage);
                StopStreaming(SDL);
            }
            if (Port.IsOpen)
            {
                Port.Close();
            }
            sw.Close();
            this.ShowResult(ItemName, IsPass && ErrorCode == ErrorCodeList.Pass, ErrorCode, ErrorMessage);
        }
        #endregion
    }
}
