/*
 * Takes one phone through a full download from a Windows Forms window. The user picks a .bin file
 * and a port, and button2 starts a background thread. That thread checks the file, sends the
 * downloader, extracts the file's contents into a folder named after the port, sends the partition
 * table and each selected image, and then resets the phone. Its internal static helpers cover the
 * shared steps (log, key check, downloader, streaming start and stop, reset) so that subclasses
 * can run other jobs over them. The window keeps one SerialPort and one DownloadThread across
 * runs. Results from the worker reach the controls only through Invoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace GalteTix
{
    /// <summary>
    /// Downloads the images of one merged image file (.bin) into one phone: key check, downloader
    /// over DMSS, partition table, then each selected image over the streaming protocol and reset.
    /// </summary>
    public class Alririo_Single_Download_Tool : Form
    {
        private Label label1;
        private TextBox ImageFile;
        private Button button1;
        private Label label2;
        private ComboBox PortList;
        /// <summary>
        /// Protected so that subclasses can relabel these buttons and give them other jobs through
        /// the virtual click handlers.
        /// </summary>
        protected Button button2;
        protected Button button3;
        private GroupBox Device01;
        private Label PortName01;
        private Label Status01;
        private ProgressBar progressBar01;
        private Label Percentage01;
        private Label InformationBoard;
        /// <summary>
        /// Created with the form's components, so it is disposed with them. Each run sets its
        /// PortName before opening it.
        /// </summary>
        protected SerialPort QC_SerialPort;
        private OpenFileDialog openFileDialog1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Shared by both click handlers: while it is alive, a new run is refused and button3 does
        /// not close the window.
        /// </summary>
        protected Thread DownloadThread = null;

        public Alririo_Single_Download_Tool()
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
            this.button2.Text = "Start";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(408, 52);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 28);
            this.button3.TabIndex = 6;
            this.button3.Text = "Cancel";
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
            this.InformationBoard.Size = new System.Drawing.Size(496, 120);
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
            // Alririo_Single_Download_Tool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 286);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImageFile);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.PortList);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.Device01);
            this.Controls.Add(this.InformationBoard);
            this.Name = "Alririo_Single_Download_Tool";
            this.Text = "Alririo Single Download Tool  v1.0";
            this.Load += new System.EventHandler(this.Alririo_Single_Download_Tool_Load);
            this.Device01.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Event
        /// <summary>
        /// The port list is filled once, when the window loads, so a port that appears later is not
        /// offered.
        /// </summary>
        private void Alririo_Single_Download_Tool_Load(object sender, EventArgs e)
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

        /// <summary>
        /// NewDevice runs here on the UI thread, because it reads and resets controls, and its
        /// result is handed to the worker as the thread's start object.
        /// </summary>
        protected virtual void button2_Click(object sender, EventArgs e)
        {
            if (this.DownloadThread != null && this.DownloadThread.IsAlive)
            {
                return;
            }
            this.DownloadThread = new Thread(this.DownloadProcess);
            this.DownloadThread.IsBackground = true;
            this.DownloadThread.Start(this.NewDevice());
        }

        /// <summary>
        /// While a run is alive this click does nothing, so the window is not closed under a worker
        /// that still uses its controls and port.
        /// </summary>
        protected virtual void button3_Click(object sender, EventArgs e)
        {
            if (this.DownloadThread == null || !this.DownloadThread.IsAlive)
            {
                this.Close();
            }
        }
        #endregion

        #region Download
        /// <summary> The phone of the port list with this window's controls, its status reset
        /// </summary>
        internal StaticInformation.DeviceInfoInput NewDevice()
        {
            StaticInformation.DeviceInfoInput device = new StaticInformation.DeviceInfoInput();
            device.Deviceinfo.PortName = this.PortList.Text;
            device.ImagePath = this.ImageFile.Text;
            device.UI.PortName = this.PortName01;
            device.UI.Status = this.Status01;
            device.UI.DownloadingProgress = this.progressBar01;
            device.UI.Percentage = this.Percentage01;
            device.UI.InformationBoard = this.InformationBoard;
            device.UI.CancelButton = this.button3;
            this.Status01.Text = "Checking image file...";
            this.Status01.BackColor = SystemColors.Control;
            this.InformationBoard.Text = "";
            return device;
        }

        private void DownloadProcess(object Input)
        {
            // From here on everything runs on the background thread, so control changes must go
            // through ShowInformation or ShowResult.
            StaticInformation.DeviceInfoInput device = (StaticInformation.DeviceInfoInput)Input;
            string ErrorMessage = null;
            StreamWriter sw = OpenLog(device.Deviceinfo.PortName);
            AlririoMergeFile AMF = new AlririoMergeFile(device.ImagePath);
            // On success GetImageSelection has filled device.ImageSelection, which
            // ProgrammingPhone later reads to decide which images to send.
            ErrorCodeList ErrorCode = CheckMergeFile(AMF, ref device.ImageSelection);
            if (ErrorCode == ErrorCodeList.Pass)
            {
                this.ShowInformation("Version: " + AMF.VersionString + "\r\nMerge Time: " + AMF.MergeTimeString + "\r\n");
                ErrorCode = this.ProgrammingPhone(AMF, device, sw, out ErrorMessage);
            }
            // The log is closed before the result is shown, so it is complete even if the window
            // is closed right after.
            sw.Close();
            this.ShowResult("Download", ErrorCode == ErrorCodeList.Pass, ErrorCode, ErrorMessage);
        }

        private ErrorCodeList ProgrammingPhone(AlririoMergeFile AMF, StaticInformation.DeviceInfoInput device, StreamWriter sw, out string ErrorMessage)
        {
            SerialPort Port = this.QC_SerialPort;
            ErrorCodeList ErrorCode = TransferDownloader(AMF, Port, device, sw, out ErrorMessage);
            // The folder is named after the port's file name, for example "COM3" gives
            // BaseDirectory\COM3. This keeps phones on different ports apart.
            string WorkFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(device.Deviceinfo.PortName));
            if (ErrorCode == ErrorCodeList.Pass)
            {
                Directory.CreateDirectory(WorkFolder);
                // Any failure to extract is reported as the partition-not-found code, whatever
                // part of the extraction failed.
                if (!AMF.ExtractingAllFiles(WorkFolder + Path.DirectorySeparatorChar))
                {
                    ErrorCode = ErrorCodeList.ProgrammingStreamingCheckPartitionNotFoundInAlririoBin;
                }
            }
            if (ErrorCode == ErrorCodeList.Pass)
            {
                bool IsDifferentPartition;
                StreamingDL_Process SDL = StartStreaming(Port, device, sw, WorkFolder);
                bool CheckPartitionIsPass = SDL.CheckPartition(WorkFolder, "partition.mbn", StreamingDL_Process.StreamingDL_PacketSize, false, "partition.mbn", out IsDifferentPartition);
                if (CheckPartitionIsPass && IsDifferentPartition)
                {
                    CheckPartitionIsPass = SDL.CheckPartition(WorkFolder, "partition.mbn", StreamingDL_Process.StreamingDL_PacketSize, true, "partition.mbn", out IsDifferentPartition);
                }
                StopStreaming(SDL);
                // A failed partition step leaves ErrorCode non-Pass, so the image loop below does
                // not run at all.
                ErrorCode = CheckPartitionIsPass ? ErrorCodeList.Pass : ErrorCodeList.ProgrammingStreamingInitializeImageSendPartitionTableOverRetry;

                // The order of these eight flags must match StaticInformation.ImageNames and
                // ImageTypes, because the i-th flag selects the i-th name and type.
                bool[] ImageSelected = { device.ImageSelection.DBL, device.ImageSelection.FSBL, device.ImageSelection.OSBL, device.ImageSelection.AMSS, device.ImageSelection.APPSBOOT, device.ImageSelection.FLASH, device.ImageSelection.DSP1, device.ImageSelection.EXTROM };
                // The loop condition stops at the first image that fails, so later images are not
                // sent and the first failure's code and message are kept.
                for (int i = 0; i < ImageSelected.Length && ErrorCode == ErrorCodeList.Pass; i++)
                {
                    if (ImageSelected[i] && !SDL.ProgrammingSingleImage(ref AMF, StaticInformation.ImageNames[i], StaticInformation.ImageTypes[i], ref Port, StreamingDL_Process.StreamingDL_PacketSize))
                    {
                        ErrorCode = SDL.ErrorCode;
                        ErrorMessage = SDL.ErrorMessage;
                    }
                }
                // Unlike the NV tool, this download resets the phone only when every step has
                // passed.
                if (ErrorCode == ErrorCodeList.Pass)
                {
                    ErrorCode = ResetDevice(SDL, Port, out ErrorMessage);
                }
            }
            // Runs on every path, including a failure where TransferDownloader left the port open.
            if (Port.IsOpen)
            {
                Port.Close();
            }
            return ErrorCode;
        }

        /// <summary> Opens the phone's log beside the program, named after the port's file name
        /// </summary>
        internal static StreamWriter OpenLog(string PortName)
        {
            // Opened in append mode, so runs on the same port add to one log, for example COM3.log
            // beside the program.
            return new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(PortName) + ".log"), true);
        }

        /// <summary>
        /// The checks run in a fixed order and return the first failure. ISI is only filled when
        /// both the init check and the key check have passed.
        /// </summary>
        internal static ErrorCodeList CheckMergeFile(AlririoMergeFile AMF, ref StaticInformation.ImageSelectionInformation ISI)
        {
            if (!AMF.InitialAlririoMergeFileIsPass)
            {
                return ErrorCodeList.InitializeAlririoMergeFileIsFail;
            }
            if (!AMF.CheckFileSecurityKey())
            {
                return ErrorCodeList.CheckAlririoBinSecurityKeyFail;
            }
            if (!AMF.GetImageSelection(ref ISI))
            {
                return ErrorCodeList.CheckPartitionFileAndDownloaderFileByAlririoIsNotFound;
            }
            return ErrorCodeList.Pass;
        }

        /// <summary> Opens the port and sends the downloader of the .bin over DMSS; the port is
        /// open again for the streaming protocol when it returns Pass.
        /// </summary>
        internal static ErrorCodeList TransferDownloader(AlririoMergeFile AMF, SerialPort Port, StaticInformation.DeviceInfoInput device, StreamWriter sw, out string ErrorMessage)
        {
            ErrorMessage = null;
            try
            {
                Port.PortName = device.Deviceinfo.PortName;
                // If the port name is empty or the port is busy, the exception text goes to
                // ErrorMessage and no DMSS step runs.
                Port.Open();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return ErrorCodeList.WorkerProcessDMSSSerialPortOpenException;
            }
            DMSS_Process DMSS = new DMSS_Process(ref Port, device, sw, true, new Semaphore(0, 1), new AutoResetEvent[] { new AutoResetEvent(false), new AutoResetEvent(false) });
            // On this return and the next one the port stays open; both callers close it when
            // IsOpen is true.
            if (!DMSS.OpenFileSplit(AMF, "NPRG8650.hex"))
            {
                return ErrorCodeList.DownloaderFileNotFoundInAlririoBin;
            }
            DMSS.TransferDownloader_New();
            ErrorMessage = DMSS.ErrorMessage;
            if (!DMSS.TransferDownloaderIsSuccess)
            {
                return DMSS.ErrorCode;
            }
            try
            {
                // SerialPort.Open throws InvalidOperationException on a port that is already open,
                // so this step succeeds only if the DMSS transfer has left the port closed.
                Port.Open();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return ErrorCodeList.ProgrammingStreamingInitializeImageCheckDeviceSerialPortIsClosed;
            }
            return ErrorCodeList.Pass;
        }

        /// <summary> Starts the streaming protocol with its reply thread on an open port
        /// </summary>
        internal static StreamingDL_Process StartStreaming(SerialPort Port, StaticInformation.DeviceInfoInput device, StreamWriter sw, string ImagePath)
        {
            StreamingDL_Process SDL = new StreamingDL_Process(ref Port, device, sw, true, new Semaphore(0, 1), new AutoResetEvent[] { new AutoResetEvent(false) }, ImagePath);
            Thread ReceiveThread = new Thread(SDL.ReceiveResponse);
            ReceiveThread.IsBackground = true;
            // The reply thread gets twice the streaming packet size as its start argument.
            ReceiveThread.Start(StreamingDL_Process.StreamingDL_PacketSize * 2);
            return SDL;
        }

        /// <summary>
        /// The wait on the first exit event is limited to 5000 ms, and the method returns after
        /// that time whether or not the event was set.
        /// </summary>
        internal static void StopStreaming(StreamingDL_Process SDL)
        {
            SDL.SDL_Receive_enable = false;
            SDL.Streaming_Exit_Events[0].WaitOne(5000);
        }

        internal static ErrorCodeList ResetDevice(StreamingDL_Process SDL, SerialPort Port, out string ErrorMessage)
        {
            ErrorMessage = null;
            // 16 bytes is the starting capacity only; pkt_buffer doubles buf if the escaped frame
            // needs more room.
            pkt_buffer ResetPacket = new pkt_buffer(16);
            SDL.StreamingDL_ResetPacket(ref ResetPacket);
            try
            {
                // The port may have been closed by the step before, so it is opened again here if
                // needed rather than treated as an error.
                if (Port.IsOpen == false)
                {
                    Port.Open();
                }
                // length + 1 bytes cover the frame from the opening flag at buf[0] to the closing
                // flag at buf[length].
                Port.Write(ResetPacket.buf, 0, ResetPacket.length + 1);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return ErrorCodeList.SendResetDeviceToDeviceSerialPortWriteException;
            }
            return ErrorCodeList.Pass;
        }
        #endregion

        #region Delegate_UI
        private void ShowInformation(string text)
        {
            // Invoke blocks the worker until the UI thread has set the text.
            this.Invoke((MethodInvoker)delegate { this.InformationBoard.Text = text; });
        }

        /// <summary>
        /// For example, ItemName "Backup" with IsPass false and ErrorCode Pass shows "Backup Fail!"
        /// in red, and the board gets that line with no code line. A message line is added only
        /// when ErrorMessage is not null.
        /// </summary>
        internal void ShowResult(string ItemName, bool IsPass, ErrorCodeList ErrorCode, string ErrorMessage)
        {
            this.Invoke((MethodInvoker)delegate
            {
                this.Status01.Text = ItemName + (IsPass ? " Completed!" : " Fail!");
                this.Status01.BackColor = IsPass ? Color.LightGreen : Color.Red;
                this.InformationBoard.Text += this.Status01.Text + (ErrorCode == ErrorCodeList.Pass ? "" : "\r\n" + ErrorCode.ToString()) + (ErrorMessage == null ? "" : "\r\n" + ErrorMessage);
            });
        }
        #endregion
    }
}
