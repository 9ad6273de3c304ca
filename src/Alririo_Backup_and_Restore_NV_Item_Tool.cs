using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace GalteTix
{
    /// <summary>
    /// Backs up one phone's NV items, or restores them from that backup: key check of the merged
    /// image file (.bin), its downloader over DMSS, BackupQcn or RestoreQcn over the streaming
    /// protocol, then reset.
    /// </summary>
    public class Alririo_Backup_and_Restore_NV_Item_Tool : Form
    {
        private Label label1;
        private TextBox ImageFile;
        private Button button1;
        private Label label2;
        private ComboBox PortList;
        private Button button2;
        private Button button3;
        private GroupBox Device01;
        private Label PortName01;
        private Label Status01;
        private ProgressBar progressBar01;
        private Label Percentage01;
        private Label InformationBoard;
        private SerialPort QC_SerialPort;
        private OpenFileDialog openFileDialog1;
        private System.ComponentModel.IContainer components = null;

        private Thread NVItemThread = null;

        public Alririo_Backup_and_Restore_NV_Item_Tool()
        {
            this.InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.ImageFile = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.PortList = new System.Windows.Forms.ComboBox();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.Device01 = new System.Windows.Forms.GroupBox();
            this.PortName01 = new System.Windows.Forms.Label();
            this.Status01 = new System.Windows.Forms.Label();
            this.progressBar01 = new System.Windows.Forms.ProgressBar();
            this.Percentage01 = new System.Windows.Forms.Label();
            this.InformationBoard = new System.Windows.Forms.Label();
            this.QC_SerialPort = new System.IO.Ports.SerialPort(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.Device01.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "Image File:";
            // 
            // ImageFile
            // 
            this.ImageFile.Location = new System.Drawing.Point(12, 24);
            this.ImageFile.Name = "ImageFile";
            this.ImageFile.Size = new System.Drawing.Size(400, 22);
            this.ImageFile.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(418, 22);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(90, 25);
            this.button1.TabIndex = 2;
            this.button1.Text = "Browser";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(27, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "Port:";
            // 
            // PortList
            // 
            this.PortList.Location = new System.Drawing.Point(50, 56);
            this.PortList.Name = "PortList";
            this.PortList.Size = new System.Drawing.Size(180, 20);
            this.PortList.TabIndex = 4;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(302, 52);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(100, 28);
            this.button2.TabIndex = 5;
            this.button2.Text = "Backup";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(408, 52);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 28);
            this.button3.TabIndex = 6;
            this.button3.Text = "Restore";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // Device01
            // 
            this.Device01.Controls.Add(this.progressBar01);
            this.Device01.Controls.Add(this.Percentage01);
            this.Device01.Controls.Add(this.Status01);
            this.Device01.Controls.Add(this.PortName01);
            this.Device01.Location = new System.Drawing.Point(12, 88);
            this.Device01.Name = "Device01";
            this.Device01.Size = new System.Drawing.Size(496, 58);
            this.Device01.TabIndex = 7;
            this.Device01.TabStop = false;
            this.Device01.Text = "Device01";
            // 
            // PortName01
            // 
            this.PortName01.Location = new System.Drawing.Point(6, 23);
            this.PortName01.Name = "PortName01";
            this.PortName01.Size = new System.Drawing.Size(67, 23);
            this.PortName01.TabIndex = 0;
            this.PortName01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status01
            // 
            this.Status01.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status01.Location = new System.Drawing.Point(79, 18);
            this.Status01.Name = "Status01";
            this.Status01.Size = new System.Drawing.Size(200, 32);
            this.Status01.TabIndex = 0;
            this.Status01.Text = "Ready";
            this.Status01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar01
            // 
            this.progressBar01.Location = new System.Drawing.Point(285, 18);
            this.progressBar01.Name = "progressBar01";
            this.progressBar01.Size = new System.Drawing.Size(150, 32);
            this.progressBar01.TabIndex = 2;
            // 
            // Percentage01
            // 
            this.Percentage01.Location = new System.Drawing.Point(441, 23);
            this.Percentage01.Name = "Percentage01";
            this.Percentage01.Size = new System.Drawing.Size(47, 23);
            this.Percentage01.TabIndex = 1;
            this.Percentage01.Text = "0%";
            this.Percentage01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // InformationBoard
            // 
            this.InformationBoard.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.InformationBoard.Location = new System.Drawing.Point(12, 154);
            this.InformationBoard.Name = "InformationBoard";
            this.InformationBoard.Size = new System.Drawing.Size(496, 80);
            this.InformationBoard.TabIndex = 8;
            // 
            // QC_SerialPort
            // 
            this.QC_SerialPort.BaudRate = 115200;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "Alririo Merge File (*.bin)|*.bin";
            // 
            // Alririo_Backup_and_Restore_NV_Item_Tool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 246);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImageFile);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.PortList);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.Device01);
            this.Controls.Add(this.InformationBoard);
            this.Name = "Alririo_Backup_and_Restore_NV_Item_Tool";
            this.Text = "Alririo Backup and Restore NV Item Tool  v1.0";
            this.Load += new System.EventHandler(this.Alririo_Backup_and_Restore_NV_Item_Tool_Load);
            this.Device01.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Event
        private void Alririo_Backup_and_Restore_NV_Item_Tool_Load(object sender, EventArgs e)
        {
            this.PortList.Items.AddRange(SerialPort.GetPortNames());
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                this.ImageFile.Text = this.openFileDialog1.FileName;
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            this.StartNVItemProcess(false);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            this.StartNVItemProcess(true);
        }
        #endregion

        #region NV Item
        private void StartNVItemProcess(bool Restore)
        {
            if (this.NVItemThread != null && this.NVItemThread.IsAlive)
            {
                return;
            }
            StaticInformation.DeviceInfoInput device = new StaticInformation.DeviceInfoInput();
            device.Deviceinfo.PortName = this.PortList.Text;
            device.ImagePath = this.ImageFile.Text;
            device.UI.PortName = this.PortName01;
            device.UI.Status = this.Status01;
            device.UI.DownloadingProgress = this.progressBar01;
            device.UI.Percentage = this.Percentage01;
            device.UI.InformationBoard = this.InformationBoard;
            this.Status01.Text = "Checking image file...";
            this.Status01.BackColor = SystemColors.Control;
            this.InformationBoard.Text = "";
            this.NVItemThread = new Thread(() => this.NVItemProcess(device, Restore));
            this.NVItemThread.IsBackground = true;
            this.NVItemThread.Start();
        }

        private void NVItemProcess(StaticInformation.DeviceInfoInput device, bool Restore)
        {
            string ItemName = Restore ? "Restore" : "Backup";
            string ErrorMessage = null;
            bool IsPass = false;
            SerialPort Port = this.QC_SerialPort;
            StreamWriter sw = Alririo_Single_Download_Tool.OpenLog(device.Deviceinfo.PortName);
            AlririoMergeFile AMF = new AlririoMergeFile(device.ImagePath);
            ErrorCodeList ErrorCode = Alririo_Single_Download_Tool.CheckMergeFile(AMF, ref device.ImageSelection);
            if (ErrorCode == ErrorCodeList.Pass)
            {
                ErrorCode = Alririo_Single_Download_Tool.TransferDownloader(AMF, Port, device, sw, out ErrorMessage);
            }
            if (ErrorCode == ErrorCodeList.Pass)
            {
                StreamingDL_Process SDL = Alririo_Single_Download_Tool.StartStreaming(Port, device, sw, null);
                SDL.UIStatusSetText(ItemName + " NV-item...");
                IsPass = SDL.BackupRestoreNVItem(Restore);
                ErrorCode = Alririo_Single_Download_Tool.ResetDevice(SDL, Port, out ErrorMessage);
                Alririo_Single_Download_Tool.StopStreaming(SDL);
            }
            if (Port.IsOpen)
            {
                Port.Close();
            }
            sw.Close();
            IsPass = IsPass && ErrorCode == ErrorCodeList.Pass;
            this.Invoke((MethodInvoker)delegate
            {
                this.Status01.Text = ItemName + (IsPass ? " Completed!" : " Fail!");
                this.Status01.BackColor = IsPass ? Color.LightGreen : Color.Red;
                this.InformationBoard.Text = ItemName + " NV-item " + (IsPass ? "Completed!" : "Fail!") + (ErrorCode == ErrorCodeList.Pass ? "" : "\r\n" + ErrorCode.ToString()) + (ErrorMessage == null ? "" : "\r\n" + ErrorMessage);
            });
        }
        #endregion
    }
}
