/*
 * Runs parallel phone downloads over serial ports, with up to eight slots on screen. After Start
 * checks the image folder, a 2-second timer reads the port list and starts a probe thread for each
 * port it has not seen. Ports whose device answers the probe join a shared waiting list, and each
 * waiting phone is given a free slot and its own download thread. The shared lists and ProbingList
 * are changed here only under StaticInformation.thisLock. A 300 ms timer shows the list counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace GalteTix
{
    public class Alririo_Multiple_Download : Form
    {
        private Button button2;
        private Label Percentage08;
        private ProgressBar progressBar07;
        private Label Status08;
        private Label Percentage07;
        private Label PortName08;
        private ProgressBar progressBar08;
        private Label Status07;
        private ProgressBar progressBar06;
        private GroupBox Device08;
        private GroupBox Device07;
        private Label PortName07;
        private TextBox ImageFolder;
        private SerialPort QC_SerialPort;
        private Button button5;
        private Button button4;
        private Label label2;
        private System.Windows.Forms.Timer timer1;
        private Label label1;
        private Button button3;
        private GroupBox groupBox2;
        private Label DownloadingCount;
        private GroupBox groupBox1;
        private Label WaitingCount;
        public System.Windows.Forms.Timer UpdateUITimer;
        private GroupBox Device06;
        private Label Percentage06;
        private Label Status06;
        private Label PortName06;
        private TextBox BackupNVFolderPath;
        private ProgressBar progressBar02;
        private Label Percentage02;
        private Label Status02;
        private Label PortName05;
        private Label PortName02;
        private GroupBox Device03;
        private ProgressBar progressBar03;
        private Label Percentage03;
        private Label Status03;
        private Label PortName03;
        private GroupBox Device02;
        private GroupBox Device01;
        private ProgressBar progressBar01;
        private Label Percentage01;
        private Label Status01;
        private Label PortName01;
        private Button button1;
        private Button button6;
        private Label Percentage05;
        private Label Status05;
        private ProgressBar progressBar05;
        private GroupBox Device05;
        private GroupBox Device04;
        private ProgressBar progressBar04;
        private Label Percentage04;
        private Label Status04;
        private Label PortName04;
        private FolderBrowserDialog folderBrowserDialog1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Each Device slot's controls, the port of the phone in it (null when free) and the
        /// thread that downloads it; ProbingList holds the new ports whose NOP probe still runs.
        /// </summary>
        private StaticInformation.UI_Object[] DeviceUI = null;
        /// <summary>
        /// All three arrays are indexed by slot, 0 to 7 for Device01 to Device08; DevicePort[i] and
        /// DeviceThread[i] are set together, so an occupied slot always has a thread.
        /// </summary>
        private string[] DevicePort = new string[8];
        private Thread[] DeviceThread = new Thread[8];
        private List<string> ProbingList = new List<string>();
        public Alririo_Multiple_Download()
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
            this.button2 = new System.Windows.Forms.Button();
            this.Percentage08 = new System.Windows.Forms.Label();
            this.progressBar07 = new System.Windows.Forms.ProgressBar();
            this.Status08 = new System.Windows.Forms.Label();
            this.Percentage07 = new System.Windows.Forms.Label();
            this.PortName08 = new System.Windows.Forms.Label();
            this.progressBar08 = new System.Windows.Forms.ProgressBar();
            this.Status07 = new System.Windows.Forms.Label();
            this.progressBar06 = new System.Windows.Forms.ProgressBar();
            this.Device08 = new System.Windows.Forms.GroupBox();
            this.Device07 = new System.Windows.Forms.GroupBox();
            this.PortName07 = new System.Windows.Forms.Label();
            this.ImageFolder = new System.Windows.Forms.TextBox();
            this.QC_SerialPort = new System.IO.Ports.SerialPort(this.components);
            this.button5 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.DownloadingCount = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.WaitingCount = new System.Windows.Forms.Label();
            this.UpdateUITimer = new System.Windows.Forms.Timer(this.components);
            this.Device06 = new System.Windows.Forms.GroupBox();
            this.Percentage06 = new System.Windows.Forms.Label();
            this.Status06 = new System.Windows.Forms.Label();
            this.PortName06 = new System.Windows.Forms.Label();
            this.BackupNVFolderPath = new System.Windows.Forms.TextBox();
            this.progressBar02 = new System.Windows.Forms.ProgressBar();
            this.Percentage02 = new System.Windows.Forms.Label();
            this.Status02 = new System.Windows.Forms.Label();
            this.PortName05 = new System.Windows.Forms.Label();
            this.PortName02 = new System.Windows.Forms.Label();
            this.Device03 = new System.Windows.Forms.GroupBox();
            this.progressBar03 = new System.Windows.Forms.ProgressBar();
            this.Percentage03 = new System.Windows.Forms.Label();
            this.Status03 = new System.Windows.Forms.Label();
            this.PortName03 = new System.Windows.Forms.Label();
            this.Device02 = new System.Windows.Forms.GroupBox();
            this.Device01 = new System.Windows.Forms.GroupBox();
            this.progressBar01 = new System.Windows.Forms.ProgressBar();
            this.Percentage01 = new System.Windows.Forms.Label();
            this.Status01 = new System.Windows.Forms.Label();
            this.PortName01 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.Percentage05 = new System.Windows.Forms.Label();
            this.Status05 = new System.Windows.Forms.Label();
            this.progressBar05 = new System.Windows.Forms.ProgressBar();
            this.Device05 = new System.Windows.Forms.GroupBox();
            this.Device04 = new System.Windows.Forms.GroupBox();
            this.progressBar04 = new System.Windows.Forms.ProgressBar();
            this.Percentage04 = new System.Windows.Forms.Label();
            this.Status04 = new System.Windows.Forms.Label();
            this.PortName04 = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.Device08.SuspendLayout();
            this.Device07.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.Device06.SuspendLayout();
            this.Device03.SuspendLayout();
            this.Device02.SuspendLayout();
            this.Device01.SuspendLayout();
            this.Device05.SuspendLayout();
            this.Device04.SuspendLayout();
            this.SuspendLayout();
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(320, 570);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(124, 43);
            this.button2.TabIndex = 24;
            this.button2.Text = "Start";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // Percentage08
            // 
            this.Percentage08.Location = new System.Drawing.Point(586, 23);
            this.Percentage08.Name = "Percentage08";
            this.Percentage08.Size = new System.Drawing.Size(47, 23);
            this.Percentage08.TabIndex = 1;
            this.Percentage08.Text = "0%";
            this.Percentage08.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar07
            // 
            this.progressBar07.Location = new System.Drawing.Point(320, 18);
            this.progressBar07.Name = "progressBar07";
            this.progressBar07.Size = new System.Drawing.Size(262, 32);
            this.progressBar07.TabIndex = 2;
            // 
            // Status08
            // 
            this.Status08.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status08.Location = new System.Drawing.Point(79, 18);
            this.Status08.Name = "Status08";
            this.Status08.Size = new System.Drawing.Size(235, 32);
            this.Status08.TabIndex = 0;
            this.Status08.Text = "Phone Disconnected";
            this.Status08.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Percentage07
            // 
            this.Percentage07.Location = new System.Drawing.Point(586, 23);
            this.Percentage07.Name = "Percentage07";
            this.Percentage07.Size = new System.Drawing.Size(47, 23);
            this.Percentage07.TabIndex = 1;
            this.Percentage07.Text = "0%";
            this.Percentage07.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName08
            // 
            this.PortName08.Location = new System.Drawing.Point(6, 27);
            this.PortName08.Name = "PortName08";
            this.PortName08.Size = new System.Drawing.Size(67, 23);
            this.PortName08.TabIndex = 0;
            this.PortName08.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar08
            // 
            this.progressBar08.Location = new System.Drawing.Point(320, 18);
            this.progressBar08.Name = "progressBar08";
            this.progressBar08.Size = new System.Drawing.Size(262, 32);
            this.progressBar08.TabIndex = 2;
            // 
            // Status07
            // 
            this.Status07.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status07.Location = new System.Drawing.Point(79, 18);
            this.Status07.Name = "Status07";
            this.Status07.Size = new System.Drawing.Size(235, 32);
            this.Status07.TabIndex = 0;
            this.Status07.Text = "Phone Disconnected";
            this.Status07.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar06
            // 
            this.progressBar06.Location = new System.Drawing.Point(320, 18);
            this.progressBar06.Name = "progressBar06";
            this.progressBar06.Size = new System.Drawing.Size(262, 32);
            this.progressBar06.TabIndex = 2;
            // 
            // Device08
            // 
            this.Device08.Controls.Add(this.progressBar08);
            this.Device08.Controls.Add(this.Percentage08);
            this.Device08.Controls.Add(this.Status08);
            this.Device08.Controls.Add(this.PortName08);
            this.Device08.Location = new System.Drawing.Point(12, 499);
            this.Device08.Name = "Device08";
            this.Device08.Size = new System.Drawing.Size(643, 58);
            this.Device08.TabIndex = 20;
            this.Device08.TabStop = false;
            this.Device08.Text = "Device08";
            // 
            // Device07
            // 
            this.Device07.Controls.Add(this.progressBar07);
            this.Device07.Controls.Add(this.Percentage07);
            this.Device07.Controls.Add(this.Status07);
            this.Device07.Controls.Add(this.PortName07);
            this.Device07.Location = new System.Drawing.Point(12, 436);
            this.Device07.Name = "Device07";
            this.Device07.Size = new System.Drawing.Size(643, 59);
            this.Device07.TabIndex = 19;
            this.Device07.TabStop = false;
            this.Device07.Text = "Device07";
            // 
            // PortName07
            // 
            this.PortName07.Location = new System.Drawing.Point(6, 27);
            this.PortName07.Name = "PortName07";
            this.PortName07.Size = new System.Drawing.Size(67, 23);
            this.PortName07.TabIndex = 0;
            this.PortName07.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ImageFolder
            // 
            this.ImageFolder.Font = new System.Drawing.Font("微軟正黑體", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.ImageFolder.Location = new System.Drawing.Point(12, 20);
            this.ImageFolder.Name = "ImageFolder";
            this.ImageFolder.Size = new System.Drawing.Size(542, 25);
            this.ImageFolder.TabIndex = 14;
            this.ImageFolder.TabStop = false;
            // 
            // QC_SerialPort
            // 
            this.QC_SerialPort.BaudRate = 115200;
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(141, 674);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(137, 39);
            this.button5.TabIndex = 31;
            this.button5.TabStop = false;
            this.button5.Text = "ConnectServer_GetFile";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Visible = false;
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(12, 674);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(123, 39);
            this.button4.TabIndex = 30;
            this.button4.TabStop = false;
            this.button4.Text = "SacnPhoneSNtag";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 5);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 12);
            this.label2.TabIndex = 29;
            this.label2.Text = "Image Folder:";
            // 
            // timer1
            // 
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 616);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(120, 12);
            this.label1.TabIndex = 28;
            this.label1.Text = "Backup NV-item Folder:";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(541, 632);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(114, 25);
            this.button3.TabIndex = 27;
            this.button3.Text = "...";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.DownloadingCount);
            this.groupBox2.Location = new System.Drawing.Point(12, 564);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(148, 49);
            this.groupBox2.TabIndex = 26;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Downloading List Count";
            // 
            // DownloadingCount
            // 
            this.DownloadingCount.AutoSize = true;
            this.DownloadingCount.Font = new System.Drawing.Font("新細明體", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.DownloadingCount.ForeColor = System.Drawing.Color.Blue;
            this.DownloadingCount.Location = new System.Drawing.Point(66, 18);
            this.DownloadingCount.Name = "DownloadingCount";
            this.DownloadingCount.Size = new System.Drawing.Size(22, 24);
            this.DownloadingCount.TabIndex = 0;
            this.DownloadingCount.Text = "0";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.WaitingCount);
            this.groupBox1.Location = new System.Drawing.Point(166, 564);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(148, 49);
            this.groupBox1.TabIndex = 25;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Waiting List Count";
            // 
            // WaitingCount
            // 
            this.WaitingCount.AutoSize = true;
            this.WaitingCount.Font = new System.Drawing.Font("新細明體", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.WaitingCount.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
            this.WaitingCount.Location = new System.Drawing.Point(65, 18);
            this.WaitingCount.Name = "WaitingCount";
            this.WaitingCount.Size = new System.Drawing.Size(22, 24);
            this.WaitingCount.TabIndex = 0;
            this.WaitingCount.Text = "0";
            // 
            // UpdateUITimer
            // 
            this.UpdateUITimer.Interval = 300;
            this.UpdateUITimer.Tick += new System.EventHandler(this.UpdateUITimer_Tick);
            // 
            // Device06
            // 
            this.Device06.Controls.Add(this.progressBar06);
            this.Device06.Controls.Add(this.Percentage06);
            this.Device06.Controls.Add(this.Status06);
            this.Device06.Controls.Add(this.PortName06);
            this.Device06.Location = new System.Drawing.Point(12, 373);
            this.Device06.Name = "Device06";
            this.Device06.Size = new System.Drawing.Size(643, 57);
            this.Device06.TabIndex = 17;
            this.Device06.TabStop = false;
            this.Device06.Text = "Device06";
            // 
            // Percentage06
            // 
            this.Percentage06.Location = new System.Drawing.Point(586, 23);
            this.Percentage06.Name = "Percentage06";
            this.Percentage06.Size = new System.Drawing.Size(47, 23);
            this.Percentage06.TabIndex = 1;
            this.Percentage06.Text = "0%";
            this.Percentage06.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status06
            // 
            this.Status06.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status06.Location = new System.Drawing.Point(79, 18);
            this.Status06.Name = "Status06";
            this.Status06.Size = new System.Drawing.Size(235, 32);
            this.Status06.TabIndex = 0;
            this.Status06.Text = "Phone Disconnected";
            this.Status06.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName06
            // 
            this.PortName06.Location = new System.Drawing.Point(6, 27);
            this.PortName06.Name = "PortName06";
            this.PortName06.Size = new System.Drawing.Size(67, 23);
            this.PortName06.TabIndex = 0;
            this.PortName06.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // BackupNVFolderPath
            // 
            this.BackupNVFolderPath.Font = new System.Drawing.Font("微軟正黑體", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.BackupNVFolderPath.Location = new System.Drawing.Point(12, 632);
            this.BackupNVFolderPath.Name = "BackupNVFolderPath";
            this.BackupNVFolderPath.Size = new System.Drawing.Size(523, 25);
            this.BackupNVFolderPath.TabIndex = 13;
            // 
            // progressBar02
            // 
            this.progressBar02.Location = new System.Drawing.Point(320, 18);
            this.progressBar02.Name = "progressBar02";
            this.progressBar02.Size = new System.Drawing.Size(262, 32);
            this.progressBar02.TabIndex = 2;
            // 
            // Percentage02
            // 
            this.Percentage02.Location = new System.Drawing.Point(588, 23);
            this.Percentage02.Name = "Percentage02";
            this.Percentage02.Size = new System.Drawing.Size(47, 23);
            this.Percentage02.TabIndex = 1;
            this.Percentage02.Text = "0%";
            this.Percentage02.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status02
            // 
            this.Status02.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status02.Location = new System.Drawing.Point(79, 18);
            this.Status02.Name = "Status02";
            this.Status02.Size = new System.Drawing.Size(235, 32);
            this.Status02.TabIndex = 0;
            this.Status02.Text = "Phone Disconnected";
            this.Status02.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName05
            // 
            this.PortName05.Location = new System.Drawing.Point(6, 27);
            this.PortName05.Name = "PortName05";
            this.PortName05.Size = new System.Drawing.Size(67, 23);
            this.PortName05.TabIndex = 0;
            this.PortName05.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName02
            // 
            this.PortName02.Location = new System.Drawing.Point(6, 27);
            this.PortName02.Name = "PortName02";
            this.PortName02.Size = new System.Drawing.Size(67, 23);
            this.PortName02.TabIndex = 0;
            this.PortName02.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Device03
            // 
            this.Device03.Controls.Add(this.progressBar03);
            this.Device03.Controls.Add(this.Percentage03);
            this.Device03.Controls.Add(this.Status03);
            this.Device03.Controls.Add(this.PortName03);
            this.Device03.Location = new System.Drawing.Point(12, 178);
            this.Device03.Name = "Device03";
            this.Device03.Size = new System.Drawing.Size(643, 59);
            this.Device03.TabIndex = 18;
            this.Device03.TabStop = false;
            this.Device03.Text = "Device03";
            // 
            // progressBar03
            // 
            this.progressBar03.Location = new System.Drawing.Point(320, 18);
            this.progressBar03.Name = "progressBar03";
            this.progressBar03.Size = new System.Drawing.Size(262, 32);
            this.progressBar03.TabIndex = 2;
            // 
            // Percentage03
            // 
            this.Percentage03.Location = new System.Drawing.Point(588, 23);
            this.Percentage03.Name = "Percentage03";
            this.Percentage03.Size = new System.Drawing.Size(47, 23);
            this.Percentage03.TabIndex = 1;
            this.Percentage03.Text = "0%";
            this.Percentage03.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status03
            // 
            this.Status03.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status03.Location = new System.Drawing.Point(79, 18);
            this.Status03.Name = "Status03";
            this.Status03.Size = new System.Drawing.Size(235, 32);
            this.Status03.TabIndex = 0;
            this.Status03.Text = "Phone Disconnected";
            this.Status03.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName03
            // 
            this.PortName03.Location = new System.Drawing.Point(6, 27);
            this.PortName03.Name = "PortName03";
            this.PortName03.Size = new System.Drawing.Size(67, 23);
            this.PortName03.TabIndex = 0;
            this.PortName03.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Device02
            // 
            this.Device02.Controls.Add(this.progressBar02);
            this.Device02.Controls.Add(this.Percentage02);
            this.Device02.Controls.Add(this.Status02);
            this.Device02.Controls.Add(this.PortName02);
            this.Device02.Location = new System.Drawing.Point(12, 114);
            this.Device02.Name = "Device02";
            this.Device02.Size = new System.Drawing.Size(643, 57);
            this.Device02.TabIndex = 16;
            this.Device02.TabStop = false;
            this.Device02.Text = "Device02";
            // 
            // Device01
            // 
            this.Device01.Controls.Add(this.progressBar01);
            this.Device01.Controls.Add(this.Percentage01);
            this.Device01.Controls.Add(this.Status01);
            this.Device01.Controls.Add(this.PortName01);
            this.Device01.Location = new System.Drawing.Point(12, 51);
            this.Device01.Name = "Device01";
            this.Device01.Size = new System.Drawing.Size(643, 57);
            this.Device01.TabIndex = 22;
            this.Device01.TabStop = false;
            this.Device01.Text = "Device01";
            // 
            // progressBar01
            // 
            this.progressBar01.Location = new System.Drawing.Point(322, 18);
            this.progressBar01.Name = "progressBar01";
            this.progressBar01.Size = new System.Drawing.Size(262, 32);
            this.progressBar01.TabIndex = 2;
            // 
            // Percentage01
            // 
            this.Percentage01.Location = new System.Drawing.Point(586, 23);
            this.Percentage01.Name = "Percentage01";
            this.Percentage01.Size = new System.Drawing.Size(47, 23);
            this.Percentage01.TabIndex = 1;
            this.Percentage01.Text = "0%";
            this.Percentage01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status01
            // 
            this.Status01.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status01.Location = new System.Drawing.Point(79, 18);
            this.Status01.Name = "Status01";
            this.Status01.Size = new System.Drawing.Size(235, 32);
            this.Status01.TabIndex = 0;
            this.Status01.Text = "Phone Disconnected";
            this.Status01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName01
            // 
            this.PortName01.Location = new System.Drawing.Point(6, 27);
            this.PortName01.Name = "PortName01";
            this.PortName01.Size = new System.Drawing.Size(67, 23);
            this.PortName01.TabIndex = 0;
            this.PortName01.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(560, 20);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 25);
            this.button1.TabIndex = 15;
            this.button1.Text = "Browser";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(284, 674);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(143, 39);
            this.button6.TabIndex = 32;
            this.button6.TabStop = false;
            this.button6.Text = "ConnectServer_SaveStatus";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Visible = false;
            // 
            // Percentage05
            // 
            this.Percentage05.Location = new System.Drawing.Point(586, 23);
            this.Percentage05.Name = "Percentage05";
            this.Percentage05.Size = new System.Drawing.Size(47, 23);
            this.Percentage05.TabIndex = 1;
            this.Percentage05.Text = "0%";
            this.Percentage05.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status05
            // 
            this.Status05.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status05.Location = new System.Drawing.Point(79, 18);
            this.Status05.Name = "Status05";
            this.Status05.Size = new System.Drawing.Size(235, 32);
            this.Status05.TabIndex = 0;
            this.Status05.Text = "Phone Disconnected";
            this.Status05.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar05
            // 
            this.progressBar05.Location = new System.Drawing.Point(320, 18);
            this.progressBar05.Name = "progressBar05";
            this.progressBar05.Size = new System.Drawing.Size(262, 32);
            this.progressBar05.TabIndex = 2;
            // 
            // Device05
            // 
            this.Device05.Controls.Add(this.progressBar05);
            this.Device05.Controls.Add(this.Percentage05);
            this.Device05.Controls.Add(this.Status05);
            this.Device05.Controls.Add(this.PortName05);
            this.Device05.Location = new System.Drawing.Point(12, 306);
            this.Device05.Name = "Device05";
            this.Device05.Size = new System.Drawing.Size(643, 61);
            this.Device05.TabIndex = 21;
            this.Device05.TabStop = false;
            this.Device05.Text = "Device05";
            // 
            // Device04
            // 
            this.Device04.Controls.Add(this.progressBar04);
            this.Device04.Controls.Add(this.Percentage04);
            this.Device04.Controls.Add(this.Status04);
            this.Device04.Controls.Add(this.PortName04);
            this.Device04.Location = new System.Drawing.Point(12, 243);
            this.Device04.Name = "Device04";
            this.Device04.Size = new System.Drawing.Size(643, 57);
            this.Device04.TabIndex = 23;
            this.Device04.TabStop = false;
            this.Device04.Text = "Device04";
            // 
            // progressBar04
            // 
            this.progressBar04.Location = new System.Drawing.Point(320, 18);
            this.progressBar04.Name = "progressBar04";
            this.progressBar04.Size = new System.Drawing.Size(262, 32);
            this.progressBar04.TabIndex = 2;
            // 
            // Percentage04
            // 
            this.Percentage04.Location = new System.Drawing.Point(586, 23);
            this.Percentage04.Name = "Percentage04";
            this.Percentage04.Size = new System.Drawing.Size(47, 23);
            this.Percentage04.TabIndex = 1;
            this.Percentage04.Text = "0%";
            this.Percentage04.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Status04
            // 
            this.Status04.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Status04.Location = new System.Drawing.Point(79, 18);
            this.Status04.Name = "Status04";
            this.Status04.Size = new System.Drawing.Size(235, 32);
            this.Status04.TabIndex = 0;
            this.Status04.Text = "Phone Disconnected";
            this.Status04.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PortName04
            // 
            this.PortName04.Location = new System.Drawing.Point(6, 27);
            this.PortName04.Name = "PortName04";
            this.PortName04.Size = new System.Drawing.Size(67, 23);
            this.PortName04.TabIndex = 0;
            this.PortName04.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Alririo_Multiple_Download
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(663, 661);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.Device08);
            this.Controls.Add(this.Device07);
            this.Controls.Add(this.ImageFolder);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.Device06);
            this.Controls.Add(this.BackupNVFolderPath);
            this.Controls.Add(this.Device03);
            this.Controls.Add(this.Device02);
            this.Controls.Add(this.Device01);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.Device05);
            this.Controls.Add(this.Device04);
            this.Name = "Alririo_Multiple_Download";
            this.Text = "Alririo Multiple Download Tool  v1.0";
            this.Device08.ResumeLayout(false);
            this.Device07.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.Device06.ResumeLayout(false);
            this.Device03.ResumeLayout(false);
            this.Device02.ResumeLayout(false);
            this.Device01.ResumeLayout(false);
            this.Device05.ResumeLayout(false);
            this.Device04.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Event
        private void button1_Click(object sender, EventArgs e)
        {
            // Cancel leaves the text box as it was; the same dialog also serves the backup folder
            // button.
            if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                this.ImageFolder.Text = this.folderBrowserDialog1.SelectedPath;
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                this.BackupNVFolderPath.Text = this.folderBrowserDialog1.SelectedPath;
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Only these two files are required up front; every other image is optional and is
            // checked per phone in DownloadProcess.
            if (!File.Exists(Path.Combine(this.ImageFolder.Text, "NPRG8650.hex")) || !File.Exists(Path.Combine(this.ImageFolder.Text, "partition.mbn")))
            {
                MessageBox.Show("[" + this.ImageFolder.Text + "] has no NPRG8650.hex or partition.mbn!");
                return;
            }
            // DeviceUI is built before the timers start, so the first tick never indexes a null
            // array; a second Start rebuilds it from the same controls.
            this.DeviceUI = new StaticInformation.UI_Object[]
            {
                NewUI(this.PortName01, this.Status01, this.progressBar01, this.Percentage01),
                NewUI(this.PortName02, this.Status02, this.progressBar02, this.Percentage02),
                NewUI(this.PortName03, this.Status03, this.progressBar03, this.Percentage03),
                NewUI(this.PortName04, this.Status04, this.progressBar04, this.Percentage04),
                NewUI(this.PortName05, this.Status05, this.progressBar05, this.Percentage05),
                NewUI(this.PortName06, this.Status06, this.progressBar06, this.Percentage06),
                NewUI(this.PortName07, this.Status07, this.progressBar07, this.Percentage07),
                NewUI(this.PortName08, this.Status08, this.progressBar08, this.Percentage08)
            };
            this.timer1.Start();
            this.UpdateUITimer.Start();
        }

        /// <summary>
        /// Every 2 s: a port that went away frees its slot once its download has ended, a new port
        /// is probed, and a waiting phone takes the first free slot.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The port snapshot is taken outside the lock; a port appearing after this is handled
            // on the next tick.
            List<string> Ports = new List<string>(SerialPort.GetPortNames());
            lock (StaticInformation.thisLock)
            {
                for (int i = 0; i < this.DevicePort.Length; i++)
                {
                    // A slot frees only when all three hold. Example: slot 2 holds COM7, COM7
                    // vanishes while its thread still runs, so the slot is kept until a later tick
                    // after the thread ends.
                    if (this.DevicePort[i] != null && !Ports.Contains(this.DevicePort[i]) && !this.DeviceThread[i].IsAlive)
                    {
                        // While a port stays in DownloadingList it is never probed again, so a
                        // finished phone left plugged in keeps its slot until it is unplugged.
                        StaticInformation.DownloadingList.RemoveAll(t => t.PortName == this.DevicePort[i]);
                        this.DevicePort[i] = null;
                        // Forms timer ticks run on the UI thread, so the slot's controls can be
                        // reset directly.
                        this.DeviceUI[i].PortName.Text = "";
                        this.DeviceUI[i].Status.Text = "Phone Disconnected";
                        this.DeviceUI[i].Status.BackColor = SystemColors.Control;
                        this.DeviceUI[i].DownloadingProgress.Value = 0;
                        this.DeviceUI[i].Percentage.Text = "0%";
                    }
                }
                // Waiting phones whose port has vanished are dropped before any slot is assigned.
                StaticInformation.WaitingList.RemoveAll(t => !Ports.Contains(t.PortName));
                foreach (string Port in Ports)
                {
                    // A port that failed its probe is in none of the three lists, so it is probed
                    // again on the next tick.
                    if (!this.ProbingList.Contains(Port) && !StaticInformation.DownloadingList.Exists(t => t.PortName == Port) && !StaticInformation.WaitingList.Exists(t => t.PortName == Port))
                    {
                        // The port is added to ProbingList under the lock before its thread
                        // starts, so a later tick cannot start a second probe for it.
                        this.ProbingList.Add(Port);
                        Thread ProbeThread = new Thread(this.ProbePort);
                        ProbeThread.IsBackground = true;
                        ProbeThread.Start(Port);
                    }
                }
                // Waiting phones are taken from the front and given to the lowest free slots.
                // Example: slots 0 and 3 free, three waiting, so the first two go to slots 0 and 3
                // and the third waits.
                for (int i = 0; i < this.DevicePort.Length && StaticInformation.WaitingList.Count > 0; i++)
                {
                    if (this.DevicePort[i] == null)
                    {
                        StaticInformation.DeviceInfoInput device = new StaticInformation.DeviceInfoInput();
                        device.Deviceinfo = StaticInformation.WaitingList[0];
                        device.UI = this.DeviceUI[i];
                        // The folder paths are read at assignment time, so editing the text boxes
                        // affects only phones assigned later.
                        device.ImagePath = this.ImageFolder.Text;
                        device.AlririoBackupNVFFile = this.BackupNVFolderPath.Text;
                        StaticInformation.WaitingList.RemoveAt(0);
                        // The move from the waiting list to the downloading list happens inside
                        // one lock, so the port is never in neither list, which would let it be
                        // probed again.
                        StaticInformation.DownloadingList.Add(device.Deviceinfo);
                        this.DevicePort[i] = device.Deviceinfo.PortName;
                        this.DeviceThread[i] = new Thread(this.DownloadProcess);
                        this.DeviceThread[i].IsBackground = true;
                        this.DeviceThread[i].Start(device);
                    }
                }
            }
        }

        private void UpdateUITimer_Tick(object sender, EventArgs e)
        {
            lock (StaticInformation.thisLock)
            {
                // Worker threads change these lists, so their counts are read under the same lock.
                this.DownloadingCount.Text = StaticInformation.DownloadingList.Count.ToString();
                this.WaitingCount.Text = StaticInformation.WaitingList.Count.ToString();
            }
        }
        #endregion

        #region Download
        private static StaticInformation.UI_Object NewUI(Label PortName, Label Status, ProgressBar DownloadingProgress, Label Percentage)
        {
            StaticInformation.UI_Object UI = new StaticInformation.UI_Object();
            UI.PortName = PortName;
            UI.Status = Status;
            UI.DownloadingProgress = DownloadingProgress;
            UI.Percentage = Percentage;
            return UI;
        }

        /// <summary>
        /// A port whose device ACKs the DMSS NOP is a phone in download mode: it joins the waiting
        /// list. A port that does not answer is probed again at a later tick.
        /// </summary>
        private void ProbePort(object PortName)
        {
            bool IsPhone = false;
            // The probe opens its own port at 115200 and closes it before the lock below, so a
            // download thread can open the same port later.
            SerialPort Port = new SerialPort((string)PortName, 115200);
            try
            {
                Port.Open();
                StaticInformation.DeviceInfoInput Probe = new StaticInformation.DeviceInfoInput();
                // The probe gets a Label that is not on the form, so nothing the probe writes to
                // it is shown.
                Probe.UI.PortName = new Label();
                DMSS_Process DMSS = new DMSS_Process(ref Port, Probe, null, false, null, null);
                pkt_buffer NopPacket = new pkt_buffer(16);
                DMSS.NopCommandPacket(ref NopPacket);
                Port.Write(NopPacket.buf, 0, NopPacket.length + 1);
                // Each ReadByte waits at most 2 s; a silent port throws TimeoutException, which
                // the catch swallows, leaving IsPhone false.
                Port.ReadTimeout = 2000;
                int Previous = 0;
                int Data = 0;
                while (!IsPhone)
                {
                    Data = Port.ReadByte();
                    // Only an ACK byte directly after a flag byte counts; an ACK after any other
                    // byte is skipped and reading continues.
                    IsPhone = (Previous == DMSS_Process.ASYNC_HDLC_FLAG && Data == DMSS_Process.CMD_ACK);
                    Previous = Data;
                }
            }
            catch (Exception)
            {
                // No answer in time, or no such device: not a phone.
            }
            if (Port.IsOpen)
            {
                Port.Close();
            }
            lock (StaticInformation.thisLock)
            {
                // The port leaves ProbingList in both outcomes, which is what lets a failed port
                // be probed again.
                this.ProbingList.Remove((string)PortName);
                if (IsPhone)
                {
                    StaticInformation.USBDevice_info Info = new StaticInformation.USBDevice_info();
                    Info.PortName = (string)PortName;
                    // The port name also serves as USBPortID, and the phone is marked as already
                    // in download mode.
                    Info.USBPortID = (string)PortName;
                    Info.IsDLmode = true;
                    Info.PlugInCount = 1;
                    StaticInformation.WaitingList.Add(Info);
                }
            }
        }

        /// <summary>
        /// One phone from the image folder: downloader over DMSS, partition table, each image
        /// present in the folder over the streaming protocol, then reset.
        /// </summary>
        private void DownloadProcess(object Input)
        {
            StaticInformation.DeviceInfoInput device = (StaticInformation.DeviceInfoInput)Input;
            string ImageFolder = device.ImagePath;
            bool IsPass = false;
            // One log per port name; it is closed after the catch.
            StreamWriter sw = Alririo_Single_Download_Tool.OpenLog(device.Deviceinfo.PortName);
            SerialPort Port = new SerialPort(device.Deviceinfo.PortName, 115200);
            try
            {
                Port.Open();
                DMSS_Process DMSS = new DMSS_Process(ref Port, device, sw, true, new Semaphore(0, 1), new AutoResetEvent[] { new AutoResetEvent(false), new AutoResetEvent(false) });
                // The downloader is sent only when OpenFileSplit succeeds; streaming then depends
                // on TransferDownloaderIsSuccess.
                if (DMSS.OpenFileSplit(ImageFolder))
                {
                    DMSS.TransferDownloader_New();
                }
                if (DMSS.TransferDownloaderIsSuccess)
                {
                    // The port is opened again here for the streaming stage.
                    Port.Open();
                    StreamingDL_Process SDL = Alririo_Single_Download_Tool.StartStreaming(Port, device, sw, ImageFolder);
                    bool IsDifferentPartition;
                    // The partition table is checked first, and its IsDifferentPartition result is
                    // passed to every ProgramImage call.
                    IsPass = SDL.CheckPartition(ImageFolder, "partition.mbn", StreamingDL_Process.StreamingDL_PacketSize, false, "partition.mbn", out IsDifferentPartition);
                    // The loop stops at the first failed image, and missing images are skipped
                    // rather than failed. Example: the second of three names is absent, so only
                    // the first and third are programmed.
                    for (int i = 0; i < StaticInformation.ImageNames.Length && IsPass; i++)
                    {
                        if (File.Exists(Path.Combine(ImageFolder, StaticInformation.ImageNames[i])))
                        {
                            SDL.UIStatusSetText("Programming " + StaticInformation.ImageNames[i] + "...");
                            IsPass = SDL.ProgramImage(ImageFolder, StaticInformation.ImageNames[i], StaticInformation.ImageTypes[i], StreamingDL_Process.StreamingDL_PacketSize, IsDifferentPartition, "partition.mbn");
                        }
                    }
                    string ErrorMessage;
                    // The && short-circuits, so the reset is sent only when every earlier step
                    // passed.
                    IsPass = IsPass && Alririo_Single_Download_Tool.ResetDevice(SDL, Port, out ErrorMessage) == ErrorCodeList.Pass;
                    Alririo_Single_Download_Tool.StopStreaming(SDL);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and IsPass keeps its last value, so a throw after the
                // reset still reports the earlier result.
                sw.WriteLine("[Download_ERR]" + ex.Message);
            }
            Port.Close();
            sw.Close();
            // Invoke runs the status update on the UI thread and blocks until it is done; the
            // thread ends after this, which lets timer1_Tick free the slot once the port
            // disappears.
            this.Invoke((MethodInvoker)delegate
            {
                device.UI.Status.Text = IsPass ? "Download Completed!" : "Download Fail!";
                device.UI.Status.BackColor = IsPass ? Color.LightGreen : Color.Red;
            });
        }
        #endregion
    }
}
