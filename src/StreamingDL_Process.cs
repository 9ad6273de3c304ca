/*
 * Drives a streaming download to a device over a serial port: it builds command frames, decodes
 * the device's HDLC-framed replies, and runs command sequences that program an image, open and
 * close one, check the partition table, or back up and restore NV items, while showing progress on
 * WinForms controls. ReceiveResponse has the ParameterizedThreadStart shape. It loops on
 * StreamingDL_Receivepacket until SDL_Receive_enable is cleared, stores each reply's type in
 * StreamingDLResponse_CurrentState and releases AckSync for each Block_Written. ProgramImage,
 * ClearImage, CheckPartition and BackupRestoreNVItem are polling state machines: each writes a
 * frame, then sleeps and reads that shared field, with counters for timeouts. They therefore
 * progress only while ReceiveResponse runs on another thread of the same instance.
 * ProgrammingSingleImage instead reads replies straight from the port passed to it and matches
 * fixed byte positions, while the UI helpers move every control update onto the UI thread.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Ports;
using System.Drawing;
using System.Windows.Forms;

namespace GalteTix
{
    /// <summary>
    /// Each instance ties together one port, one device's UI controls, one log writer, one AckSync
    /// semaphore and one exit-event array, all supplied to the constructor. The receive loop and
    /// the polling sequencers talk through fields of this same instance, so ReceiveResponse and
    /// whichever sequencer is running must be called on one object, from different threads.
    /// </summary>
    public class StreamingDL_Process
    {
        #region Sync From TOP
        //由上層下SYNC程序離開的旗標
        public bool StreamingDL_Log_enable = false;
        /// <summary>
        /// Polled on every pass by StreamingDL_Receivepacket, Recevice_packet and ReceiveResponse.
        /// Clearing it makes the packet readers return the length gathered so far, and makes
        /// ReceiveResponse leave its loop, clear SDL_Receive_life and signal
        /// Streaming_Exit_Events[0].
        /// </summary>
        public bool SDL_Receive_enable = false; //Enable Streaming Down program.
        /// <summary>
        /// Within this class ProgramImage polls this flag once per state step, and it also clears
        /// the flag on any write failure. The constructor is the place in this class that sets it
        /// true, so after such a failure a later ProgramImage call on the same instance exits at
        /// its first step and returns false.
        /// </summary>
        public bool SDL_Transfer_enable = false; //Enable Streaming Down program.
        #endregion

        #region Sync to upper layer
        /// <summary>
        /// Set true when ReceiveResponse starts and false just before it signals
        /// Streaming_Exit_Events[0], so it reads true while the receive thread is inside its loop.
        /// </summary>
        public bool SDL_Receive_life = false; //Flag for exiting Streaming Download program.
        public bool SDL_Transfer_life = false; //Flag for exiting Streaming Download program.
        //下SYNC程序離開的旗標
        public bool StreamingDL_Receive_packet_life = false;
        #endregion

        /// <summary>
        /// Upper bound for the frame readers: StreamingDL_Receivepacket drops a frame once it has
        /// gathered StreamingDL_PacketSize * 2 = 14344 decoded bytes, and BackupRestoreNVItem sizes
        /// its packet buffer with it. Receive buffers handed to the readers need at least 14344
        /// bytes, or 14345 for Recevice_packet, whose size check lets one more byte through.
        /// </summary>
        public const int StreamingDL_PacketSize = 7172;
        /// <summary>
        /// Frame delimiter of the asynchronous HDLC framing both readers decode: bytes before the
        /// first 0x7E are discarded, and the next unescaped 0x7E closes the frame.
        /// </summary>
        public const int ASYNC_HDLC_FLAG = 0x7E;
        public const int ASYNC_HDLC_ESC = 0x7D;
        /// <summary>
        /// A byte equal to the flag or escape value travels as ASYNC_HDLC_ESC followed by that byte
        /// XOR this mask. Data 0x7E arrives as 7D 5E and decodes to 0x5E ^ 0x20 = 0x7E, and data
        /// 0x7D arrives as 7D 5D. The second byte is read and un-escaped without being tested as a
        /// flag, so escaped data never ends a frame early.
        /// </summary>
        public const int ASYNC_HDLC_ESC_MASK = 0x20;
        public const int CRC_16_L_SEED = 0xffff;
        /// <summary>
        /// A frame that closes with fewer than three decoded bytes is rejected. For example, 7E 0E
        /// 7E gives length 1, so StreamingDL_Receivepacket logs it and goes back to hunting for a
        /// flag.
        /// </summary>
        public const int MIN_PACKET_LEN = 3;
        /// <summary>
        /// StreamingDL_Receivepacket accepts a frame only when crc_16.get_crc_2() equals this
        /// constant after every decoded byte between the flags has been stepped in, including the
        /// frame's check bytes. Any other value drops the frame and logs the running CRC.
        /// </summary>
        public const int CRC_16_L_OK_NEG = 0xF0B8;

        #region DevideInfo
        /// <summary>
        /// Source of the port name and of the Percentage, PortName, Status and DownloadingProgress
        /// controls. Every UI helper dereferences device.UI, so the constructor stores it before it
        /// calls UIPortNameSetText.
        /// </summary>
        private StaticInformation.DeviceInfoInput device;
        #endregion

        /// <summary>
        /// Stored by the constructor. ProgramImage, ClearImage and CheckPartition take a parameter
        /// of the same name that hides this field inside their bodies, so they use the caller's
        /// folder, not this one.
        /// </summary>
        public string ImageFolder = null;

        //for error code
        internal ErrorCodeList ErrorCode = ErrorCodeList.Pass;
        /// <summary>
        /// Set to the exception text by most of ProgrammingSingleImage's catch blocks. Neither this
        /// nor ErrorCode is cleared at the start of ProgrammingSingleImage, so a value from an
        /// earlier run stays until a new error overwrites it.
        /// </summary>
        public string ErrorMessage = null;

        #region Streaming DL command opcode
        /// <summary>
        /// These byte constants let ReceiveResponse switch directly on the raw opcode in buf[0].
        /// Each has the same value as the StreamingDLCMDType member of the same name, which is how
        /// a case label and the state it stores line up. Changing one value means changing the enum
        /// member too.
        /// </summary>
        public const byte SDLCMD_Hello = 0x01;
        public const byte SDLCMD_Hello_Response = 0x02;
        public const byte SDLCMD_Read = 0x03;
        public const byte SDLCMD_Read_Data = 0x04;
        public const byte SDLCMD_Simple_Write = 0x05;
        public const byte SDLCMD_Wrote_Okay = 0x06;
        public const byte SDLCMD_Stream_Write = 0x07;
        public const byte SDLCMD_Block_Written = 0x08;
        public const byte SDLCMD_Nop = 0x09;
        public const byte SDLCMD_Nop_Response = 0x0a;
        public const byte SDLCMD_Reset = 0x0b;
        public const byte SDLCMD_Reset_Ack = 0x0c;
        public const byte SDLCMD_Error = 0x0d;
        public const byte SDLCMD_Log = 0x0e;
        public const byte SDLCMD_Unlock = 0x0f;
        public const byte SDLCMD_Unlocked = 0x10;
        public const byte SDLCMD_Power_Off = 0x11;
        public const byte SDLCMD_Powering_Down = 0x12;
        public const byte SDLCMD_Open = 0x13;
        public const byte SDLCMD_Opened = 0x14;
        public const byte SDLCMD_Close = 0x15;
        public const byte SDLCMD_Closed = 0x16;
        public const byte SDLCMD_Security_Mode = 0x17;
        public const byte SDLCMD_Security_Mode_Received = 0x18;
        public const byte SDLCMD_Partition_Table = 0x19;
        public const byte SDLCMD_Partition_Table_Received = 0x1a;
        public const byte SDLCMD_Open_Multi_Image = 0x1b;
        public const byte SDLCMD_Opened_Multi_Image = 0x1c;
        public const byte SDLCMD_BackupQcn = 0x1d;
        public const byte SDLCMD_BackupQcn_Rsp = 0x1e;
        public const byte SDLCMD_RestoreQcn = 0x1f;
        public const byte SDLCMD_RestoreQcn_Rsp = 0x20;
        #endregion
        #region Streaming DL Packet status
        /// <summary>
        /// Receive decoder states. HUNT discards bytes until a flag, GOT_FLAG skips repeated flags,
        /// GATHER stores un-escaped bytes, and PACKET_REVD ends the read loop. Neither reader here
        /// assigns HDLC_NORMAL.
        /// </summary>
        public enum HDLC_state : ushort
        {
            HDLC_HUNT_FOR_FLAG = 0,
            HDLC_GOT_FLAG = 1,
            HDLC_GATHER = 2,
            HDLC_PACKET_REVD = 3,
            HDLC_NORMAL = 4
        };
        #endregion
        #region Streaming DL Response packet type
        /// <summary>
        /// Values up to 0x20 equal the opcode bytes, so a reply can be stored by name.
        /// SDLCMD_Waiting is the nothing-yet value the sequencers write around each send.
        /// ReceiveResponse produces Partition_Table_Different and Process_error from a reply's
        /// status byte or from an unknown opcode; neither is taken straight from buf[0].
        /// </summary>
        public enum StreamingDLCMDType : byte
        {
            SDLCMD_Waiting = 0,
            SDLCMD_Hello = 0x01,
            SDLCMD_Hello_Response = 0x02,
            SDLCMD_Read = 0x03,
            SDLCMD_Read_Data = 0x04,
            SDLCMD_Simple_Write = 0x05,
            SDLCMD_Wrote_Okay = 0x06,
            SDLCMD_Stream_Write = 0x07,
            SDLCMD_Block_Written = 0x08,
            SDLCMD_Nop = 0x09,
            SDLCMD_Nop_Response = 0x0a,
            SDLCMD_Reset = 0x0b,
            SDLCMD_Reset_Ack = 0x0c,
            SDLCMD_Error = 0x0d,
            SDLCMD_Log = 0x0e,
            SDLCMD_Unlock = 0x0f,
            SDLCMD_Unlocked = 0x10,
            SDLCMD_Power_Off = 0x11,
            SDLCMD_Powering_Down = 0x12,
            SDLCMD_Open = 0x13,
            SDLCMD_Opened = 0x14,
            SDLCMD_Close = 0x15,
            SDLCMD_Closed = 0x16,
            SDLCMD_Security_Mode = 0x17,
            SDLCMD_Security_Mode_Received = 0x18,
            SDLCMD_Partition_Table = 0x19,
            SDLCMD_Partition_Table_Received = 0x1a,
            SDLCMD_Open_Multi_Image = 0x1b,
            SDLCMD_Opened_Multi_Image = 0x1c,
            SDLCMD_BackupQcn = 0x1d,
            SDLCMD_BackupQcn_Rsp = 0x1e,
            SDLCMD_RestoreQcn = 0x1f,
            SDLCMD_RestoreQcn_Rsp = 0x20,
            SDLCMD_Set_ECC = 0x21,
            SDLCMD_Set_ECC_Response = 0x22,
            SDLCMD_Partition_Table_Different = 0x23,
            SDLCMD_Process_error = 0x24
        };
        /// <summary>
        /// The port passed to the constructor. The sequencers and both frame readers use it, while
        /// ProgrammingSingleImage works on the port given as its own parameter.
        /// </summary>
        private SerialPort serialPort1;

        /// <summary>
        /// Log target for WriteMessageToFile. It can be null while StreamingDL_Log_enable is false,
        /// because the writer is not touched then.
        /// </summary>
        public StreamWriter StreamingDL_sw;

        /// <summary>
        /// Image code sent as the single byte after the Open_Multi_Image opcode. It picks which
        /// image the following stream writes and Close refer to.
        /// </summary>
        public enum OpenMultiImageType : byte
        {
            AMSS_MODEM = 0x05,
            APPS = 0x06,
            APPSBOOT = 0x0A,
            FLASH = 0x0C,
            DSP1 = 0x0D,
            DBL = 0x0F,
            OSBL = 0x10,
            FSBL = 0x11,
            EXTROM = 0x14
        };

        #endregion
        #region Streaming DL Programm status
        /// <summary>
        /// Step values for the four polling sequencers (ProgramImage, ClearImage, CheckPartition,
        /// BackupRestoreNVItem). Each send step writes a command and moves to its _RSP step, which
        /// polls StreamingDLResponse_CurrentState. SDLP_FINISH sets the method's result to true,
        /// and SDLP_EXIT ends its loop.
        /// </summary>
        public enum SDLProgram_status : ushort
        {
            SDLP_WAIT = 0,
            SDLP_EXIT = 1,
            SDLP_HELLO = 2,
            SDLP_HELLO_RSP = 3,
            SDLP_SECURITY_MODE = 4,
            SDLP_SECURITY_RSP = 5,
            SDLP_PARTITION_TABLE = 6,
            SDLP_PARTITION_TABLE_RSP = 7,
            SDLP_OPEN_MULTIIMAGE = 8,
            SDLP_OPEN_MULTIIMAGE_RSP = 9,
            SDLP_STREAM_WRITE = 10,
            SDLP_STREAM_WRITE_RSP = 11,
            SDLP_CLOSE = 12,
            SDLP_CLOSE_RSP = 13,
            SDLP_FINISH = 14,
            SDLP_BACKUPQCN = 15,
            SDLP_BACKUPQCN_RSP = 16,
            SDLP_RESTOREQCN = 17,
            SDLP_RESTOREQCN_RSP = 18,
            SDLP_CHECKMODESTATUS = 19,
            SDLP_RESET_RSP = 20
        };
        #endregion

        public bool DownloadImageIsSuccess = false;
        /// <summary>
        /// Set false at the start of CheckPartition and true only in its SDLP_FINISH step, so after
        /// a call it matches that call's return value.
        /// </summary>
        public bool CheckPartitionStatusIsSuccess = false;
        #region Process status sync
        public System.Threading.AutoResetEvent SDLProgram_status_HELLO = new System.Threading.AutoResetEvent(false);
        #endregion
        /// <summary>
        /// Paces the threads during ProgramImage's stream writes: ReceiveResponse calls Release
        /// once per Block_Written reply, and the writer calls WaitOne(5000) once per block sent.
        /// </summary>
        public System.Threading.Semaphore AckSync;
        /// <summary>
        /// Exit signals supplied by the caller. ReceiveResponse sets element 0 when its loop ends,
        /// so the array needs at least one element.
        /// </summary>
        public System.Threading.AutoResetEvent[] Streaming_Exit_Events;
        /// <summary>
        /// Written by the receive thread and read by the sequencer threads. Each sequencer resets
        /// it to SDLCMD_Waiting just before it writes a command, so an older reply cannot satisfy
        /// the new wait and a quick reply is not overwritten.
        /// </summary>
        public StreamingDLCMDType StreamingDLResponse_CurrentState;
        private delegate void UIPercentageCallback(string text);
        /// <summary>
        /// Shows the text, parsed as a byte count, as a percentage of the progress bar's Maximum:
        /// with Maximum 4096, "1024" becomes 1024 / 4096 * 100 = 25.0%. Text that does not parse
        /// shows 0.0%, because TryParse sets val to 0 when it fails and overwrites the -1. A
        /// Maximum of 0 gives an infinite or NaN ratio rather than an exception, since double
        /// division does not throw.
        /// </summary>
        public void UIPercentageSetText(string text)
        {
            // From a worker thread, the call is run again on the UI thread through Control.Invoke,
            // which blocks until the UI thread has run it. The UI thread must not be waiting on
            // that worker at that moment, or neither can proceed. The other UI helpers below
            // follow the same pattern.
            if (device.UI.Percentage.InvokeRequired)
            {
                UIPercentageCallback MyDelegate = new UIPercentageCallback(UIPercentageSetText);
                device.UI.Percentage.Invoke(MyDelegate, new object[] { text });
            }
            else
            {
                double val = -1;
                if (double.TryParse(text, out val))
                {
                    val /= device.UI.DownloadingProgress.Maximum;
                    val *= 100;
                }

                // Formatted with one decimal place and a percent sign, e.g. 25.0%.
                device.UI.Percentage.Text = val.ToString("0.0") + "%";
            }
        }
        private delegate void UIPortNameCallback(string text);
        /// <summary>
        /// Shows text in the PortName control, moving to the UI thread the same way
        /// UIPercentageSetText does.
        /// </summary>
        public void UIPortNameSetText(string text)
        {
            if (device.UI.PortName.InvokeRequired)
            {
                UIPortNameCallback MyDelegate = new UIPortNameCallback(UIPortNameSetText);
                device.UI.PortName.Invoke(MyDelegate, new object[] { text });
            }
            else
            {
                device.UI.PortName.Text = text;
            }
        }
        private delegate void UIStatusCallback(string text);
        /// <summary>
        /// Shows text in the Status control. The partition steps of ProgramImage and CheckPartition
        /// use it for the overriding message.
        /// </summary>
        public void UIStatusSetText(string text)
        {
            if (device.UI.Status.InvokeRequired)
            {
                UIStatusCallback MyDelegate = new UIStatusCallback(UIStatusSetText);
                device.UI.Status.Invoke(MyDelegate, new object[] { text });
            }
            else
            {
                device.UI.Status.Text = text;
            }
        }
        private delegate void UIStatusBackColorCallback(Color val);
        /// <summary>
        /// Sets the Status control's background colour on the UI thread.
        /// </summary>
        public void UIStatusBackColor(Color val)
        {
            if (device.UI.Status.InvokeRequired)
            {
                UIStatusBackColorCallback MyDelegate = new UIStatusBackColorCallback(UIStatusBackColor);
                device.UI.Status.Invoke(MyDelegate, new object[] { val });
            }
            else
            {
                device.UI.Status.BackColor = val;
            }
        }
        private delegate void UIProgressBarValueCallback(int value);
        /// <summary>
        /// Sets the progress bar position. ProgressBar.Value throws ArgumentOutOfRangeException
        /// outside Minimum..Maximum, so callers keep the value within the Maximum set through
        /// UIProgressBarMaxValue, which is the file or image length.
        /// </summary>
        public void UIProgressBarValue(int value)
        {
            if (device.UI.DownloadingProgress.InvokeRequired)
            {
                UIProgressBarValueCallback MyDelegate = new UIProgressBarValueCallback(UIProgressBarValue);
                device.UI.DownloadingProgress.Invoke(MyDelegate, new object[] { value });
            }
            else
            {
                device.UI.DownloadingProgress.Value = value;
            }
        }
        private delegate void UIProgressBarMaxValueCallback(int value);
        /// <summary>
        /// Sets the progress bar's Maximum. The sequencers call it with the image's byte length
        /// before streaming, so Block_Written addresses and the final length map directly onto the
        /// bar.
        /// </summary>
        public void UIProgressBarMaxValue(int value)
        {
            if (device.UI.DownloadingProgress.InvokeRequired)
            {
                UIProgressBarMaxValueCallback MyDelegate = new UIProgressBarMaxValueCallback(UIProgressBarMaxValue);
                device.UI.DownloadingProgress.Invoke(MyDelegate, new object[] { value });
            }
            else
            {
                device.UI.DownloadingProgress.Maximum = value;
            }
        }
        /// <summary>
        /// Stores the shared port, semaphore, exit events, device UI, log writer and image folder.
        /// It sets both enable flags so the receive loop and ProgramImage may run, and shows the
        /// port name. The port is not opened and nothing is sent here. device.UI must already hold
        /// live controls, because UIPortNameSetText runs before the constructor returns.
        /// </summary>
        public StreamingDL_Process(ref SerialPort serialport_in, StaticInformation.DeviceInfoInput InputDevice ,StreamWriter Input_SW, bool Log_enable,  Semaphore sync,  AutoResetEvent[] TxRxExitEvent , string ImagePath)
        {
            //Rx,Tx sync
            AckSync = sync;
            // The caller's array reference is kept, so the caller waits on the same event objects
            // that ReceiveResponse signals.
            Streaming_Exit_Events = TxRxExitEvent;

            //for ui
            device = InputDevice;

            serialPort1 = serialport_in;
            //for ui
            UIPortNameSetText(device.Deviceinfo.PortName);

            //Streaming download start
            SDL_Receive_enable = true;
            // Both flags start true, and the loops that read them keep running until some caller
            // clears them.
            SDL_Transfer_enable = true;

            //Streaming Log

            StreamingDL_sw = Input_SW;
            StreamingDL_Log_enable = Log_enable;
            ImageFolder = ImagePath;

            // Reset here so a new instance starts with no error recorded.
            ErrorCode = ErrorCodeList.Pass;
            ErrorMessage = null;

            // Written only when logging is enabled; with it off, the writer is ignored.
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Streaming_Initialize Complete!");
        }
        /// <summary>
        /// Writes one line and flushes at once, so the log file is complete up to the last call
        /// even if the program stops afterwards. It returns true only when Enable is set and the
        /// write succeeded. With Enable false, sw is never touched and may be null.
        /// </summary>
        public bool WriteMessageToFile(bool Enable, StreamWriter sw, string text)
        {
            bool Result = false;
            if (Enable)
            {
                try
                {
                    sw.WriteLine(text);
                    sw.Flush();
                    Result = true;
                }
                catch (System.Exception ex)
                {
                    // A write failure shows a modal message box, which blocks the calling thread,
                    // often a worker, until the user closes it. The method then returns false and
                    // the caller carries on.
                    System.Windows.Forms.MessageBox.Show("[StreamingDL]:" + ex.Message);
                }
            }
            return Result;
        }
        /// <summary>
        /// Builds a Hello frame: the opcode, the 32 ASCII bytes of the text, then the fixed bytes
        /// 0x03, 0x03 and SDLCMD_Nop. That is 36 bytes in all before finish_building_packet.
        /// </summary>
        public void StreamingDL_HelloPacket(ref pkt_buffer pkt)
        {
            string text = "QCOM fast download protocol host";

            char[] LetterMessage = text.ToCharArray();
            byte[] ASCIIByte = new byte[LetterMessage.Length];
            // Every builder brackets its bytes with start_building_packet and
            // finish_building_packet on the pkt_buffer passed in. The sequencers reuse one buffer
            // for every command of a run and send pkt.buf up to pkt.length + 1 after each build.
            pkt.start_building_packet();
            for (int i = 0; i < LetterMessage.Length; i++)
            {
                // Masking with 0x00ff keeps the low byte of each UTF-16 character, which for this
                // ASCII text is its code; for example, 'Q' becomes 0x51.
                ASCIIByte[i] = (byte)(LetterMessage[i] & 0x00ff);
            }
            pkt.add_byte_to_packet(SDLCMD_Hello);
            for (int i = 0; i < ASCIIByte.Length; i++)
            {
                pkt.add_byte_to_packet(ASCIIByte[i]);
            }
            pkt.add_byte_to_packet(0x03);
            pkt.add_byte_to_packet(0x03);
            pkt.add_byte_to_packet(SDLCMD_Nop);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a frame holding only the Reset opcode.
        /// </summary>
        public void StreamingDL_ResetPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Reset);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a frame holding only the Close opcode. The sequencers send it both as a first
        /// probe right after Hello and to end an image.
        /// </summary>
        public void StreamingDL_ClosePacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Close);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds the security-mode frame: the opcode followed by the single byte 0x01.
        /// </summary>
        public void StreamingDL_SecurityModePacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Security_Mode);
            pkt.add_byte_to_packet(0x01);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds the partition-table frame: the opcode, one flag byte (1 when Override is true,
        /// else 0), then every byte of sourceData in order. The callers load sourceData from the
        /// table file and test its length first; a null array would throw at the foreach.
        /// </summary>
        public void StreamingDL_PartitionTablePacket(ref byte[] sourceData, ref pkt_buffer pkt, bool Override)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Partition_Table);
            if (Override)
            {
                pkt.add_byte_to_packet(0x01);
            }
            else
            {
                pkt.add_byte_to_packet(0x00);
            }
            foreach (byte Data in sourceData)
            {
                pkt.add_byte_to_packet(Data);
            }
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds the open frame: the opcode followed by the image code as one byte. For example,
        /// APPS gives 1B 06.
        /// </summary>
        public void StreamingDL_OpenMultiImagePacket(OpenMultiImageType Image, ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Open_Multi_Image);
            pkt.add_byte_to_packet((byte)Image);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a stream-write frame: the opcode, Startaddress as four bytes least significant
        /// first, then the first Size bytes of sourceData. For example, Startaddress 0x00012345
        /// gives 07 45 23 01 00 followed by the data. Size must not exceed sourceData.Length, or
        /// the loop throws IndexOutOfRangeException.
        /// </summary>
        public void StreamingDL_StreamWrite(int Startaddress, ref byte[] sourceData, int Size, ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Stream_Write);
            pkt.add_byte_to_packet((byte)(Startaddress & 0x000000ff));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x0000ff00) >> 8));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x00ff0000) >> 16));
            // 0xff000000 is a uint literal, so this expression is evaluated as long. After the
            // shift, the result lies in 0..255 for any int address, and the cast keeps it.
            pkt.add_byte_to_packet((byte)((Startaddress & 0xff000000) >> 24));
            for (int i = 0; i < Size; i++)
            {
                pkt.add_byte_to_packet(sourceData[i]);
            }
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a frame holding only the BackupQcn opcode; BackupRestoreNVItem sends it when
        /// Restore is false.
        /// </summary>
        public void StreamingDL_BackupQcnPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_BackupQcn);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a frame holding only the RestoreQcn opcode; BackupRestoreNVItem sends it when
        /// Restore is true.
        /// </summary>
        public void StreamingDL_RestoreQcnPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_RestoreQcn);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Builds a frame holding only the Power_Off opcode.
        /// </summary>
        public void StreamingDL_PowerdownPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Power_Off);
            pkt.finish_building_packet();
        }
        /// <summary>
        /// Decodes the whole array, not just the received length. Zero padding left by Array.Clear
        /// therefore appears as NUL characters in the log line, and bytes above 0x7F become '?'.
        /// </summary>
        public static string FromASCIIByteArray(byte[] characters)
        {
            return System.Text.Encoding.ASCII.GetString(characters);
        }
        /// <summary>
        /// Reads one HDLC frame from serialPort1 into buf and returns its length: the count of
        /// un-escaped bytes between the opening and closing flags, check bytes included. It returns
        /// once a frame passes the length and CRC checks, or when SDL_Receive_enable turns false;
        /// then it gives the length gathered so far, possibly partial or 0. Short, long or corrupt
        /// frames and read errors all send it back to hunting, so with no valid frame it waits
        /// indefinitely. buf must hold at least StreamingDL_PacketSize * 2 bytes.
        /// </summary>
        public ushort StreamingDL_Receivepacket(ref byte[] buf)
        {
            StreamingDL_Receive_packet_life = true;
            int rx_char = 0;
            ushort rx_len = 0;

            StreamingDL_Process.HDLC_state hdlc_state;
            // A new CRC object for each call. It is reseeded at each frame start below, so a
            // rejected frame's bytes never count toward the next one.
            crc_16 Crc16 = new crc_16();
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]StreamingDL_Receive_packet Start!");
            hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;

            while (hdlc_state != StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD)
            {
                if (SDL_Receive_enable)
                {
                    try
                    {
                        // The port is opened on demand. After the catch below closes it on a read
                        // error, the next pass opens it again.
                        if (serialPort1.IsOpen == false)
                        {
                            serialPort1.Open();
                        }
                        // ReadByte runs only when a byte is already buffered, so it does not block
                        // here. The 15 s ReadTimeout set now also governs the extra read for an
                        // escaped byte, whose second byte may not have arrived yet.
                        if (serialPort1.BytesToRead > 0)
                        {
                            serialPort1.ReadTimeout = 15000;
                            rx_char = serialPort1.ReadByte();
                        }
                        else
                        {
                            // Nothing waiting: wait and poll again, so the state machine below
                            // never sees the previous byte twice.
                            Thread.Sleep(2);
                            continue;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // On a read error, the port is closed and the state goes back to hunting,
                        // so any partly gathered frame is dropped. The next pass reopens the port
                        // and keeps reading.
                        serialPort1.Close();
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL_ERR]StreamingDL_Receive_packet>" + ex.Message);
                        if (serialPort1.IsOpen == true)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, serialPort1.PortName + " Is Open>" + ex.Message);
                        }
                        else
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, serialPort1.PortName + " was Closed>" + ex.Message);
                        }
                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                        continue;
                    }
                    switch (hdlc_state)
                    {
                        case StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG: // Looking for 0x7e
                            // Bytes before the first flag, such as the tail of an earlier frame,
                            // are thrown away.
                            if (rx_char == ASYNC_HDLC_FLAG)
                            {
                                hdlc_state = StreamingDL_Process.HDLC_state.HDLC_GOT_FLAG;
                            }
                            break;
                        case StreamingDL_Process.HDLC_state.HDLC_GOT_FLAG: // Another 0x7e, which we can ignore.
                            if (rx_char == ASYNC_HDLC_FLAG)
                            {
                                // remain in this state
                            }
                            else
                            {
                                // The first non-flag byte after the opening flag begins a frame.
                                // The length and CRC are reset, and the goto lets GATHER store
                                // this same byte as buf[0], the opcode that ReceiveResponse
                                // switches on.
                                rx_len = 0;
                                Crc16.crc_16_L_SEED();
                                hdlc_state = StreamingDL_Process.HDLC_state.HDLC_GATHER;
                                //FALL THROUGH, we want to start gathering this packet.
                                goto case StreamingDL_Process.HDLC_state.HDLC_GATHER;
                            }
                            break;
                        case StreamingDL_Process.HDLC_state.HDLC_GATHER: // Aggregating packet.
                            // A flag while gathering closes the frame, which is then checked for
                            // length and CRC. For example, 7E 0E 7E closes with rx_len 1, below
                            // MIN_PACKET_LEN, so it is logged and dropped.
                            if ((byte)rx_char == ASYNC_HDLC_FLAG)
                            {
                                if (rx_len < MIN_PACKET_LEN)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL ERR]StreamingDL_Receive_packet-Too short packets! Receive_Len=" + rx_len.ToString());
                                    hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                }
                                else
                                {
                                    // The CRC has run over every stored byte, including the
                                    // frame's own check bytes. A good frame is therefore
                                    // recognised by the fixed residue CRC_16_L_OK_NEG, not by
                                    // comparing against the last two bytes.
                                    if (Crc16.get_crc_2() != CRC_16_L_OK_NEG)
                                    {
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL ERR]StreamingDL_Receive_packet-CRC not Equal CRC_16_L_OK_NEG! Receive_Len=" + Crc16.get_crc().ToString("X4"));
                                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    }
                                    else
                                    {
                                        // Apart from SDL_Receive_enable turning false, this is the
                                        // only way out of the while loop.
                                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD;
                                    }
                                }
                                break;
                            }
                            else
                            {
                                // An escape byte means the next byte is data. It is read at once,
                                // blocking up to the 15 s ReadTimeout if it is not yet buffered,
                                // and is XORed with 0x20 below.
                                if ((byte)rx_char == ASYNC_HDLC_ESC)
                                {
                                    try
                                    {
                                        rx_char = serialPort1.ReadByte();
                                    }
                                    catch (System.Exception ex)
                                    {
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL_ERR]StreamingDL_Receive_packet_2>" + ex.Message);
                                        if (serialPort1.IsOpen == true)
                                        {
                                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, serialPort1.PortName + " Is Open_2>" + ex.Message);
                                        }
                                        else
                                        {
                                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, serialPort1.PortName + " was Closed_2>" + ex.Message);
                                        }
                                        // If the escaped byte cannot be read, the frame is
                                        // abandoned and hunting restarts. Unlike after the first
                                        // read, the port is left open here.
                                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                        break;
                                    }
                                    rx_char ^= ASYNC_HDLC_ESC_MASK;
                                }
                                // The length test comes before the store, so indexes 0 to 14343
                                // can be written. A frame that reaches 14344 decoded bytes is
                                // logged and dropped, and its remaining bytes are discarded while
                                // the reader hunts for the next flag.
                                if (rx_len >= StreamingDL_PacketSize * 2)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL ERR]Receive_packet-Too Long packets! Receive_Len=" + rx_len.ToString());
                                    hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                }
                                else
                                {
                                    // The stored byte and the CRC input are the same un-escaped
                                    // value, which is why the residue test above works on decoded
                                    // data.
                                    buf[rx_len++] = (byte)rx_char;
                                    Crc16.CRC_16_L_STEP((byte)rx_char);
                                }
                            }
                            break;
                        default:
                            // States with no case of their own, such as HDLC_NORMAL, restart
                            // hunting.
                            hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                            break;
                    }
                }
                else
                {
                    // Disabling receive ends the read with whatever length was gathered, so a
                    // partial frame can be returned.
                    hdlc_state = StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD;
                    break;
                }
            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]StreamingDL_Receive_packet Exit!");
            StreamingDL_Receive_packet_life = false;
            return rx_len;
        }
        /// <summary>
        /// Body of the receive thread. PacketSize must be a boxed int; it sets the frame buffer
        /// size, which should be at least StreamingDL_PacketSize * 2. Each loop clears the buffer,
        /// reads one frame and turns its first byte into a StreamingDLCMDType stored in
        /// StreamingDLResponse_CurrentState, which the sequencers poll. Once SDL_Receive_enable is
        /// seen false, it clears SDL_Receive_life and sets Streaming_Exit_Events[0].
        /// </summary>
        public void ReceiveResponse(object PacketSize)
        {
            //Data-------------------------------------
            SDL_Receive_life = true;
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse Start!");
            int buf_size = (int)PacketSize;
            byte[] buf = new byte[buf_size];
            uint status;
            int RecvDataTemp = 0;
            while (SDL_Receive_enable)
            {
                // Clearing before each read makes every byte past the new frame's length read as
                // zero. The multi-byte fields and the ASCII log text therefore never pick up the
                // previous frame's bytes.
                Array.Clear(buf, 0, buf.Length);
                Thread.Sleep(2);
                status = StreamingDL_Receivepacket(ref buf);
                // A length of 0 means the read ended through SDL_Receive_enable with nothing
                // gathered, and nothing is stored. Any nonzero length is dispatched below, even a
                // partial frame from that same exit path.
                if (status != 0)
                {
                    // Each case logs the reply and stores one value in
                    // StreamingDLResponse_CurrentState. The field keeps only the latest value. If
                    // another frame, such as a Log, arrives before the sequencer polls, the
                    // expected reply is replaced and that sequencer waits on until its timeout.
                    switch (buf[0])
                    {
                        case SDLCMD_Error:
                            // The four bytes after the opcode form a little-endian code, built by
                            // shifting in buf[4] first. For example, 0D 05 00 00 00 gives
                            // 0x00000005 = 5.
                            RecvDataTemp = buf[4];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[3];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[2];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[1];
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Error = " + RecvDataTemp.ToString() + "(" + FromASCIIByteArray(buf) + ")");
                            // ProgramImage, ClearImage and CheckPartition treat an Error reply to
                            // the Close probe as the cue to run security mode and the partition
                            // table; BackupRestoreNVItem treats it as failure.
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Error;
                            break;
                        case SDLCMD_Log:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Log =" + FromASCIIByteArray(buf));
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Log;
                            break;
                        case SDLCMD_Closed:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Closed!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Closed;
                            break;
                        case SDLCMD_Opened_Multi_Image:
                            // Byte 1 is the open status. 0 stores Opened_Multi_Image. Any other
                            // value stores Process_error, which no sequencer waits for, so the
                            // open wait runs to its timeout and the command is sent again.
                            if (buf[1] == 0)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Opened_Multi_Image=SUCCESS!");
                                StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Opened_Multi_Image;
                            }
                            else
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL ERR]ReceiveResponse SDLCMD_Opened_Multi_Image=" + buf[1].ToString());
                                StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Process_error;
                            }
                            break;
                        case SDLCMD_Security_Mode_Received:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Security_Mode_Received!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Security_Mode_Received;
                            break;
                        case SDLCMD_Partition_Table_Received:
                            // Status 0 means accepted. Status 1 means the device's table differs
                            // from the one sent and is stored as Partition_Table_Different. Any
                            // other value is stored as Process_error.
                            if (buf[1] == 0)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Partition_Table_Received=SUCCESS!");
                                StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Partition_Table_Received;
                            }
                            else if (buf[1] == 1)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Partition_Table_Received=Partition Different!");
                                StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Partition_Table_Different;
                            }
                            else
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Partition_Table_Received=" + buf[1].ToString());
                                StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Process_error;
                            }
                            break;
                        case SDLCMD_Block_Written:
                            // The ack carries a little-endian address in bytes 1 to 4. For
                            // example, 08 00 04 00 00 gives 0x00000400 = 1024, which moves the bar
                            // to 1024 and, with Maximum 4096, shows 25.0%. The value must not
                            // exceed the bar's Maximum, since ProgressBar.Value rejects larger
                            // values.
                            RecvDataTemp = buf[4];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[3];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[2];
                            RecvDataTemp = (RecvDataTemp << 8) + buf[1];
                            UIProgressBarValue(RecvDataTemp);
                            UIPercentageSetText(RecvDataTemp.ToString());
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Block_Written=0x" + RecvDataTemp.ToString("X8"));
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Block_Written;
                            //wait txd thread
                            try
                            {
                                // Lets ProgramImage's WaitOne return so the next block is sent.
                                // Semaphore.Release throws SemaphoreFullException when the count
                                // is already at its maximum, for example for an ack with no writer
                                // waiting. The catch logs that, and the loop keeps running.
                                AckSync.Release();
                            }
                            catch (System.Exception ex)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Block_Written>" + ex.Message);
                            }
                            break;
                        case SDLCMD_Hello_Response:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Hello_Response!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Hello_Response;
                            break;
                        case SDLCMD_Reset_Ack:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Reset_Ack!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Reset_Ack;
                            break;
                        case SDLCMD_Unlocked:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Unlocked!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Unlocked;
                            break;
                        case SDLCMD_BackupQcn_Rsp:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_BackupNV_Rsp!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_BackupQcn_Rsp;
                            break;
                        case SDLCMD_RestoreQcn_Rsp:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_RestoreNV_Rsp!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_RestoreQcn_Rsp;
                            break;
                        case SDLCMD_Powering_Down:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse SDLCMD_Powering_Down_Rsp!");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Powering_Down;
                            break;
                        // An unknown opcode is logged in decimal along with the buffer as text,
                        // and is stored as Process_error.
                        default:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse CMD Not Found=" + buf[0].ToString() + "<" + FromASCIIByteArray(buf) + ">");
                            StreamingDLResponse_CurrentState = StreamingDLCMDType.SDLCMD_Process_error;
                            break;
                    }

                }
            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]ReceiveResponse Exit!");
            SDL_Receive_life = false;
            // Signalled last, after SDL_Receive_life is false, so anyone waiting on this event
            // sees the thread finished.
            Streaming_Exit_Events[0].Set();
        }
        /// <summary>
        /// A second frame reader on serialPort1 that checks no CRC: after a flag it stores
        /// un-escaped bytes and returns their count at the next flag. Unlike
        /// StreamingDL_Receivepacket, it ends on a read exception with the length so far, shows
        /// message boxes for bad lengths, writes no log and leaves StreamingDL_Receive_packet_life
        /// alone. buf needs StreamingDL_PacketSize * 2 + 1 bytes.
        /// </summary>
        public ushort Recevice_packet(ref byte[] buf)
        {
            int rx_char = 0;
            ushort rx_len = 0;
            StreamingDL_Process.HDLC_state hdlc_state;
            hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
            while (hdlc_state != StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD)
            {
                if (SDL_Receive_enable)
                {
                    try
                    {
                        if (serialPort1.IsOpen == false)
                        {
                            serialPort1.Open();
                        }
                        if (serialPort1.BytesToRead > 0)
                        {
                            serialPort1.ReadTimeout = 15000;
                            rx_char = serialPort1.ReadByte();
                        }
                        else
                        {
                            Thread.Sleep(2);
                            continue;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any exception while opening or reading ends the call and returns the
                        // bytes gathered so far.
                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD;
                        break;
                    }
                    switch (hdlc_state)
                    {
                        case StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG: // Looking for 0x7e
                            if (rx_char == ASYNC_HDLC_FLAG)
                            {
                                // The first flag leads straight to gathering with the length
                                // reset; this reader has no separate state for repeated flags.
                                hdlc_state = StreamingDL_Process.HDLC_state.HDLC_GATHER;
                                rx_len = 0;
                            }
                            break;
                        case StreamingDL_Process.HDLC_state.HDLC_GATHER: // Aggregating packet.
                            if (rx_char == ASYNC_HDLC_FLAG)
                            {
                                if (rx_len < MIN_PACKET_LEN)
                                {
                                    if (rx_len == 0)
                                    {
                                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    }
                                    else
                                    {
                                        System.Windows.Forms.MessageBox.Show("Too short packets");
                                        hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    }
                                }
                                // This assignment follows the length checks, so every closing flag
                                // ends the loop. Back-to-back flags 7E 7E return 0, and 7E 01 02
                                // 7E returns 2 after the Too short packets box.
                                hdlc_state = StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD;
                                break;
                            }
                            if (rx_char == ASYNC_HDLC_ESC)
                            {
                                // This read sits outside the try above, so a timeout on the
                                // escaped byte leaves the method as an exception.
                                rx_char = serialPort1.ReadByte();
                                if (rx_char == -1)
                                {
                                    hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    break;
                                }
                                rx_char ^= ASYNC_HDLC_ESC_MASK;
                            }

                            // Uses > rather than >=, so index 14344 can still be written. An
                            // oversize frame shows a box and restarts hunting, and bytes are
                            // discarded until the next flag, which then opens a new frame.
                            if (rx_len > StreamingDL_PacketSize * 2)
                            {
                                System.Windows.Forms.MessageBox.Show("buffer too full");
                                hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                                break;
                            }

                            buf[rx_len++] = (byte)rx_char;
                            break;
                        // This reader does not use GOT_FLAG; like any other state without a case,
                        // it restarts hunting.
                        case StreamingDL_Process.HDLC_state.HDLC_GOT_FLAG:
                        default:
                            hdlc_state = StreamingDL_Process.HDLC_state.HDLC_HUNT_FOR_FLAG;
                            break;
                    }
                }
                else
                {
                    hdlc_state = StreamingDL_Process.HDLC_state.HDLC_PACKET_REVD;
                    break;
                }
            }
            return rx_len;
        }
        /// <summary>
        /// Reads a whole file into data. Any exception, such as a file that cannot be opened or
        /// denied access, shows a modal message box and leaves data null. The sequencers then hit a
        /// NullReferenceException on data.Length, which their catch turns into a closed port and an
        /// exit.
        /// </summary>
        public void OpenBineryFileToByteArray(string path, out byte[] data)
        {
            try
            {
                System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
                if (System.IO.File.Exists(path))
                {
                    // The pre-sized array is replaced by the result of ReadBytes, which reads the
                    // stream's full length.
                    data = new byte[fileStream.Length];
                    using (System.IO.BinaryReader binaryFile = new System.IO.BinaryReader(fileStream))
                    {
                        data = binaryFile.ReadBytes((int)binaryFile.BaseStream.Length);
                        binaryFile.Close();
                    }
                    fileStream.Close();
                }
                else
                {
                    data = null;
                    System.Windows.Forms.MessageBox.Show("[" + path + "]not existing.", "Read file Error");
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error Message:" + ex.Message);
                data = null;
            }
        }
        /// <summary>
        /// Programs one image file through the receive thread. After Hello it sends Close as a
        /// probe: a Closed reply ends at once with success, and an Error reply leads to security
        /// mode, the partition table, Open_Multi_Image for CurrentImage, the file in
        /// WritePacketSize blocks, and a final Close whose Closed reply gives true. A Different
        /// partition reply restarts from Hello with override on. Timeouts resend without limit. A
        /// write failure, an image file that cannot be opened, an empty table file or a cleared
        /// SDL_Transfer_enable ends it early with false.
        /// </summary>
        public bool ProgramImage(string ImageFolder, string ImageName, OpenMultiImageType CurrentImage, int WritePacketSize, bool Partition_override, string PartitionTable)
        {
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Programmimg...[" + ImageName + "]...START!");
            // Sized at twice the block size; the same buffer carries every command of the run.
            pkt_buffer pkt = new pkt_buffer(WritePacketSize * 2);
            StreamingDL_Process.SDLProgram_status DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_WAIT;
            int WaitCounter = 0;
            bool Result = false;
            int CountDataLen = 0;
            int FileOffset = 0;
            try
            {
                //Open Download bin
                System.IO.FileStream fileStream = new System.IO.FileStream(ImageFolder + @"\" + ImageName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // The image is opened at ImageFolder\ImageName before any command is sent. An
                // image that cannot be opened throws into the outer catch, which logs, closes the
                // port, clears SDL_Transfer_enable and returns false.
                using (System.IO.BinaryReader binaryFile = new System.IO.BinaryReader(fileStream))
                {
                    // File length in bytes, cast to int. It becomes the bar Maximum when the image
                    // is opened and the final bar value at FINISH.
                    CountDataLen = (int)binaryFile.BaseStream.Length;
                    while (DLstatus != StreamingDL_Process.SDLProgram_status.SDLP_EXIT)
                    {
                        // Checked before every step. The EXIT value set here has no case of its
                        // own, so the default branch runs once and logs Streaming Command
                        // undefined! before the loop ends.
                        if (SDL_Transfer_enable == false)
                        {
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        switch (DLstatus)
                        {
                            // WAIT only logs and moves on. It is also where a Different partition
                            // reply restarts the whole sequence.
                            case StreamingDL_Process.SDLProgram_status.SDLP_WAIT:
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Ready OK!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_HELLO:
                                try
                                {
                                    //Send Hello
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Transfered!");
                                    StreamingDL_HelloPacket(ref pkt);
                                    StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP;
                                    WaitCounter = 0;
                                }
                                catch (System.Exception ex)
                                {
                                    // A failed write closes the port and clears
                                    // SDL_Transfer_enable, so this instance's later ProgramImage
                                    // calls also stop at their first step.
                                    serialPort1.Close();
                                    SDL_Transfer_enable = false;
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP:
                                // Each poll sleeps at least 2 ms, so the 2000-poll limit below
                                // waits at least about 4 s before Hello is sent again. There is no
                                // cap on resends here.
                                if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    WaitCounter++;
                                }
                                if (WaitCounter > 2000)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO_Timeout! TryAgain...");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE:
                                StreamingDL_ClosePacket(ref pkt);
                                try
                                {
                                    //Send Close
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_CLOSE_Transfered!");
                                    StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP;
                                    WaitCounter = 0;
                                }
                                catch (System.Exception ex)
                                {
                                    serialPort1.Close();
                                    SDL_Transfer_enable = false;
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            // Closed leads to FINISH and Error leads to security mode. Straight
                            // after Hello, this choice decides the path: Closed ends the run
                            // successfully with no data sent, while Error starts the full
                            // download. After the last block, the same step runs again and Closed
                            // then ends the run. Without either reply, 10000 polls (at least 20 s)
                            // pass before Close is resent.
                            case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP:
                                if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Closed)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Closed_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                                }
                                else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Error)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Error_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    WaitCounter++;
                                }
                                if (WaitCounter > 10000)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE_Timeout! TryAgain...");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE:
                                try
                                {
                                    StreamingDL_SecurityModePacket(ref pkt);
                                    //Send Mode
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_SECURITY_MODE_Transfered!");
                                    StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP;
                                    WaitCounter = 0;
                                }
                                catch (System.Exception ex)
                                {
                                    serialPort1.Close();
                                    SDL_Transfer_enable = false;
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_MODE>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            // Waits at least about 6 s (3000 polls of 2 ms or more) before
                            // resending the security-mode command.
                            case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP:
                                if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Security_Mode_Received)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Security_Mode_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    WaitCounter++;
                                }
                                if (WaitCounter > 3000)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_Timeout! TryAgain...");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE:
                                try
                                {
                                    byte[] PartitionTableBinaryData;
                                    // The table is read from ImageFolder\PartitionTable on every
                                    // pass through this step, so a restart after a Different reply
                                    // reloads it.
                                    OpenBineryFileToByteArray(ImageFolder + @"\" + PartitionTable, out PartitionTableBinaryData);
                                    // An empty file ends the run with false before anything is
                                    // sent. A file that could not be read leaves null here, whose
                                    // Length throws into the catch below.
                                    if (PartitionTableBinaryData.Length > 0)
                                    {
                                        try
                                        {
                                            StreamingDL_PartitionTablePacket(ref PartitionTableBinaryData, ref pkt, Partition_override);
                                            //Send Mode
                                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_PARTITION_TABLE_Transfered!");
                                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP;
                                            WaitCounter = 0;
                                        }
                                        catch (System.Exception ex)
                                        {
                                            serialPort1.Close();
                                            SDL_Transfer_enable = false;
                                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                        }
                                    }
                                    else
                                    {
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE File Fail!");
                                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    serialPort1.Close();
                                    SDL_Transfer_enable = false;
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP:
                                if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Received)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE;
                                }
                                else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Different)
                                {
                                    // A Different reply turns the override flag on and restarts
                                    // from WAIT. Hello, the Close probe and security mode run
                                    // again, and the next table frame carries flag byte 1. If the
                                    // device keeps answering Different, this repeats without
                                    // limit.
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table__Differential_Received!");
                                    UIStatusSetText("Partition Table is different!\r\nDevice Partition will be overriding!...");
                                    Partition_override = true;
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_WAIT;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    WaitCounter++;
                                }
                                if (WaitCounter > 10000)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE_Timeout! TryAgain...");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE:
                                try
                                {
                                    StreamingDL_OpenMultiImagePacket(CurrentImage, ref pkt);
                                    //Send mulit packet
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_OPEN_MULTIIMAGE_Transfered!");
                                    StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP;
                                    WaitCounter = 0;
                                }
                                catch (System.Exception ex)
                                {
                                    serialPort1.Close();
                                    SDL_Transfer_enable = false;
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_OPEN_MULTIIMAGE>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            // This wait sleeps 500 ms per poll, so 40 polls give about 20 s before
                            // the open command is resent. A Process_error reply for a bad open
                            // status does not match, so it simply runs this timer out.
                            case StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP:
                                if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Opened_Multi_Image)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_OPEN_MULTIIMAGE_Received!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_STREAM_WRITE;
                                    //for UI
                                    UIProgressBarMaxValue(CountDataLen);
                                    UIPercentageSetText("0");
                                    // Each time the open succeeds, streaming starts from byte 0 of
                                    // the file at address 0, whatever was read before.
                                    FileOffset = 0;
                                    binaryFile.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                                }
                                else
                                {
                                    Thread.Sleep(500);
                                    WaitCounter++;
                                }
                                if (WaitCounter > 40)
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_OPEN_MULTIIMAGE_Timeout! TryAgain...");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE;
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_STREAM_WRITE:
                                // Reads up to WritePacketSize bytes, so the last block is shorter.
                                // A 10000-byte file with WritePacketSize 4096 gives blocks at
                                // offsets 0, 4096 and 8192 of 4096, 4096 and 1808 bytes, then an
                                // empty read that moves on to Close.
                                byte[] ReadData = binaryFile.ReadBytes(WritePacketSize);
                                if (ReadData.Length == 0)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                                }
                                else
                                {
                                    try
                                    {
                                        // Each block write may block for up to 20 s; a timeout
                                        // throws into the catch below and ends the run.
                                        serialPort1.WriteTimeout = 20000;
                                        StreamingDL_StreamWrite(FileOffset, ref ReadData, ReadData.Length, ref pkt);
                                        //Send Data
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                        // This step does not poll the state field; AckSync paces
                                        // the blocks instead.
                                        StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                        // The offset advances by the bytes actually read, so the
                                        // next frame's address starts at the first byte not yet
                                        // sent: 0, 4096 and 8192 in the example above.
                                        FileOffset += ReadData.Length;
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[StreamingDL]SDLP_STREAM_WRITE=0x" + FileOffset.ToString("X8"));
                                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_STREAM_WRITE;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        serialPort1.Close();
                                        SDL_Transfer_enable = false;
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]STREAM_WRITE>" + ex.Message.ToString());
                                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                    }
                                    //wait rxd thread
                                    try
                                    {
                                        // Blocks until ReceiveResponse releases AckSync for a
                                        // Block_Written reply, or until 5 s pass. The boolean
                                        // result is not checked, so after 5 s without an ack the
                                        // next block is sent anyway. After a write failure, this
                                        // wait still runs before the loop ends.
                                        AckSync.WaitOne(5000);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]STREAM_WRITE>AckSync" + ex.Message.ToString());
                                    }
                                }
                                break;
                            case StreamingDL_Process.SDLProgram_status.SDLP_FINISH:
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Programimg...[" + ImageName + "]...Complete!");
                                // When the download ran, the bar Maximum is the file length, so
                                // this fills the bar and shows 100.0%.
                                UIProgressBarValue(CountDataLen);
                                UIPercentageSetText(CountDataLen.ToString());
                                Result = true;
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                break;
                            default:
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]Streaming Command undefined!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                break;
                        }
                    }
                    binaryFile.Close();
                }
                fileStream.Close();
            }
            catch (System.Exception ex)
            {
                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]" + ex.Message.ToString());
                serialPort1.Close();
                SDL_Transfer_enable = false;
                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Programmimg...[" + ImageName + "]...Exit!");
            return Result;
        }

        /// <summary>
        /// Programs one image read from AMF, reading replies straight from serialport instead of
        /// through the receive thread. It sends no Hello, security or partition command. It sends
        /// Open_Multi_Image, streams WritePacketSize blocks, waits for a Block_Written reply before
        /// each next block, then sends Close. It returns true only on a Closed reply with the
        /// expected bytes; each failure stores an ErrorCode and returns false. The port must
        /// already be open.
        /// </summary>
        public bool ProgrammingSingleImage(ref AlririoMergeFile AMF, string ImageName, OpenMultiImageType CurrentImageCode, ref SerialPort serialport,int WritePacketSize)
        {
            bool ProgrammingResult = false;
            // Room for twice the block size plus four bytes; one buffer is reused for every
            // command.
            pkt_buffer pkt = new pkt_buffer((WritePacketSize * 2) + 1 + 2 + 1);
            int WaitCounter = 0;

            // Open and Close replies are polled every 100 ms. After more than 50 empty polls
            // (about 5 s), the command is resent.
            int RetryCounter = 50;
            int CmdCounter = 0;
            // Caps the sends of Open and of Close. The test trips as soon as CmdCounter reaches 4,
            // which is right after the fourth send, so three sends each get a full wait.
            int ForceToCloseWaitingCounter = 3;
            // Block acks are polled with sleeps of at least 1 ms. More than 200 polls without an
            // ack for the current block fail the run.
            int ImageTransferedTimeOut = 200;
            uint CurrentDownloadingImageLength = 0;
            long FileWritedOffset = 0;
            ProgrammingImages_Procedure_Step CurrentStep = ProgrammingImages_Procedure_Step.CheckConnection;
            // The loop runs until a step sets Completed or OccuredError.
            while ((CurrentStep != ProgrammingImages_Procedure_Step.Completed) & (CurrentStep != ProgrammingImages_Procedure_Step.OccuredError))
            {
                switch (CurrentStep)
                {
                    case ProgrammingImages_Procedure_Step.CheckConnection:
                        {
                            // The port is not opened here; a closed port fails at once with the
                            // port-closed error code.
                            if (serialport.IsOpen)
                            {
                                // The image size sets the bar Maximum; a name AMF cannot size
                                // fails with the file-size error code.
                                if (AMF.GetFileSize(ImageName, out CurrentDownloadingImageLength))
                                {
                                    WaitCounter = 0;
                                    CmdCounter = 0;
                                    AMF.ClearFileOffsetToZero();
                                    // Leftover bytes are discarded so the first Read after Open
                                    // sees only the new reply. Output is discarded only when input
                                    // was waiting.
                                    if (serialport.BytesToRead > 0)
                                    {
                                        serialport.DiscardInBuffer();
                                        serialport.DiscardOutBuffer();
                                    }
                                    // With the Maximum at the image length, Block_Written
                                    // addresses show directly as progress.
                                    UIProgressBarMaxValue((int)CurrentDownloadingImageLength);
                                    UIPercentageSetText("0");
                                    UIStatusSetText("Updating " + ImageName + "...");

                                    CurrentStep = ProgrammingImages_Procedure_Step.SendOpenMultiImageCMD;
                                }
                                else
                                {
                                    ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageCheckCurrentFileSizeFailByAlririoBin;
                                    CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                }
                            }
                            else
                            {
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageCheckDeviceSerialPortIsClosed;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.SendOpenMultiImageCMD:
                        {
                            try
                            {
                                //Send mulit packet
                                StreamingDL_OpenMultiImagePacket(CurrentImageCode, ref pkt);
                               serialport.Write(pkt.buf, 0, pkt.length + 1);
                                CurrentStep = ProgrammingImages_Procedure_Step.ReceviceOpenMultiRSP;
                                CmdCounter++;
                            }
                            catch (System.Exception ex)
                            {
                                ErrorMessage = ex.Message;
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageCMDSerialPortWriteException;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.ReceviceOpenMultiRSP:
                        {
                            // CmdCounter is tested before the wait counter: after the fourth send
                            // the run fails at once; otherwise, after more than 50 empty polls,
                            // Open is resent.
                            if (CmdCounter > ForceToCloseWaitingCounter)
                            {
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageOverRetry;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                            else if (WaitCounter > RetryCounter)
                            {
                                WaitCounter = 0;
                                CurrentStep = ProgrammingImages_Procedure_Step.SendOpenMultiImageCMD;
                            }
                            else
                            {
                                try
                                {
                                    if (serialport.BytesToRead > 0)
                                    {

                                        // All buffered bytes are read in one go. Byte 1 is taken
                                        // as the opcode and byte 2 as the status. & evaluates
                                        // every comparison, so a read shorter than five bytes
                                        // throws IndexOutOfRangeException, which the catch turns
                                        // into the read-exception error. A reply with another
                                        // opcode is dropped and counts as an empty poll.
                                        byte[] rsp = new byte[serialport.BytesToRead];
                                        serialport.Read(rsp, 0, rsp.Length);
                                        // Status 0 with its fixed following bytes: the AMF read
                                        // position and the stream offset go back to 0, and break
                                        // skips the sleep below.
                                        if (rsp[1] == SDLCMD_Opened_Multi_Image & rsp[2] == 0x00 & rsp[3] == 0x76 & rsp[4] == 0x33)//'v','3'
                                        {
                                            AMF.ClearFileOffsetToZero();
                                            FileWritedOffset = 0;
                                            CurrentStep = ProgrammingImages_Procedure_Step.SendCurrentData;
                                            break;
                                        }
                                        else if (rsp[1] == SDLCMD_Opened_Multi_Image & rsp[2] == 0x01 & rsp[3] == 0xFF & rsp[4] == 0x22)
                                        {
                                            // Statuses 1 to 4, each with its own fixed byte pair,
                                            // map to the error codes named after them and end the
                                            // run.
                                            ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusPayloadLengthExceededFail;
                                            CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                        }
                                        else if (rsp[1] == SDLCMD_Opened_Multi_Image & rsp[2] == 0x02 & rsp[3] == 0x64 & rsp[4] == 0x10)
                                        {
                                            ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusNoPayloadExpectedFail;
                                            CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                        }
                                        else if (rsp[1] == SDLCMD_Opened_Multi_Image & rsp[2] == 0x03 & rsp[3] == 0xED & rsp[4] == 0x01)
                                        {
                                            ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusPayloadRequiredFail;
                                            CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                        }
                                        else if (rsp[1] == SDLCMD_Opened_Multi_Image & rsp[2] == 0x04 & rsp[3] == 0x52 & rsp[4] == 0x75)//'R','u'
                                        {
                                            ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusBack0WriteProtectedFail;
                                            CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                        }
                                        else if (rsp[1] == SDLCMD_Opened_Multi_Image)
                                        {
                                            // Any other Opened_Multi_Image reply, including a
                                            // known status followed by different bytes, fails as
                                            // not supported.
                                            ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusNotSupport;
                                            CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                        }

                                    }
                                    // One poll per 100 ms. The error branches above also pass
                                    // through this sleep before the loop ends.
                                    Thread.Sleep(100);
                                    WaitCounter++;
                                }
                                catch (System.Exception ex)
                                {
                                    ErrorMessage = ex.Message;
                                    ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendOpenMultiImageCMDSerialPortReadException;
                                    CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                }
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.SendCurrentData:
                        {
                            byte[] ReadData = null;
                            // ReadBytes returning false fails the run; true with an empty array
                            // means the whole image has been sent.
                            if (AMF.ReadBytes(ImageName, out ReadData, WritePacketSize))
                            {
                                if (ReadData.Length > 0)
                                {
                                    try
                                    {
                                        // FileWritedOffset is long, but the frame holds a 4-byte
                                        // address, so offsets must stay within int range for the
                                        // cast to keep them exact.
                                        StreamingDL_StreamWrite((int)FileWritedOffset, ref ReadData, ReadData.Length, ref pkt);
                                       serialport.Write(pkt.buf, 0, pkt.length + 1);
                                        // The next block is sent only after the ack step below
                                        // sees Block_Written, whereas ProgramImage moves on after
                                        // 5 s.
                                        CurrentStep = ProgrammingImages_Procedure_Step.ReveiceCurrentDataRSP;
                                        WaitCounter = 0;
                                        FileWritedOffset += ReadData.Length;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCurrentDataToDeviceSerialPortWriteException;
                                        CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                    }
                                }
                                else if (ReadData.Length == 0)
                                {
                                    // After the last block: a 500 ms pause, counters reset for the
                                    // Close retries, the AMF position rewound, and stale input
                                    // discarded before Close is sent.
                                    System.Threading.Thread.Sleep(500);
                                    CurrentStep = ProgrammingImages_Procedure_Step.SendCloseImageCMD;
                                    WaitCounter = 0;
                                    CmdCounter = 0;
                                    AMF.ClearFileOffsetToZero();
                                    if (serialport.BytesToRead > 0)
                                    {
                                        serialport.DiscardInBuffer();
                                        serialport.DiscardOutBuffer();
                                    }

                                }
                            }
                            else
                            {
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCurrentDataNotFoundInAlririoBin;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.ReveiceCurrentDataRSP:
                        {
                            // WaitCounter was reset when the block was sent, so this limit applies
                            // per block: the 201st empty or non-ack poll fails the run.
                            if (WaitCounter > ImageTransferedTimeOut)
                            {
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCurrentDataToDeviceReceiveRSPTimeout;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                            else
                            {
                                try
                                {
                                    if (serialport.BytesToRead > 0)
                                    {
                                        // The whole buffered reply is read at once. A
                                        // Block_Written reply needs at least six bytes, or the
                                        // index throws into the read-exception error.
                                        byte[] rsp = new byte[serialport.BytesToRead];
                                        serialport.Read(rsp, 0, rsp.Length);

                                        // Byte 1 is the opcode; the address in bytes 2 to 5 is
                                        // little-endian.
                                        if (rsp[1] == SDLCMD_Block_Written)
                                        {
                                            // Built from the top byte down. For example, bytes 08
                                            // 00 10 00 00 at positions 1 to 5 give 0x00001000 =
                                            // 4096.
                                            int RecvDataTemp = rsp[5] & 0x00FF;
                                            RecvDataTemp = (RecvDataTemp << 8) + rsp[4];
                                            RecvDataTemp = (RecvDataTemp << 8) + rsp[3];
                                            RecvDataTemp = (RecvDataTemp << 8) + rsp[2];
                                            // Only values below the image length are shown, which
                                            // keeps ProgressBar.Value under the Maximum set at
                                            // CheckConnection; the bar is filled after Close.
                                            if (RecvDataTemp < CurrentDownloadingImageLength)
                                            {
                                                UIProgressBarValue(RecvDataTemp);
                                                UIPercentageSetText(RecvDataTemp.ToString());
                                            }
                                            // Any Block_Written reply counts as the ack, whatever
                                            // address it carries.
                                            CurrentStep = ProgrammingImages_Procedure_Step.SendCurrentData;
                                        }
                                        else
                                        {
                                            // A reply with another opcode is dropped and counted
                                            // as one poll.
                                            Thread.Sleep(1);
                                            WaitCounter++;
                                        }
                                    }
                                    else
                                    {
                                        Thread.Sleep(1);
                                        WaitCounter++;
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    ErrorMessage = ex.Message;
                                    ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCurrentDataToDeviceSerialPortReadException;
                                    CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                }
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.SendCloseImageCMD:
                        {
                            try
                            {
                                StreamingDL_ClosePacket(ref pkt);
                               serialport.Write(pkt.buf, 0, pkt.length + 1);
                                CmdCounter++;
                                CurrentStep = ProgrammingImages_Procedure_Step.ReceviceCloseImageRSP;
                            }
                            catch (System.Exception ex)
                            {
                                ErrorMessage = ex.Message;
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCloseCMDSerialPortWriteException;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                    case ProgrammingImages_Procedure_Step.ReceviceCloseImageRSP:
                        {
                            // Same retry scheme as Open. CmdCounter was reset after the last
                            // block, so Close also gets three full waits before the over-retry
                            // error.
                            if (CmdCounter > ForceToCloseWaitingCounter)
                            {
                                ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCloseOverRetry;
                                CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                            }
                            else if (WaitCounter > RetryCounter)
                            {
                                WaitCounter = 0;
                                CurrentStep = ProgrammingImages_Procedure_Step.SendCloseImageCMD;
                            }
                            else
                            {
                                try
                                {
                                    if (serialport.BytesToRead > 0)
                                    {

                                        byte[] rsp = new byte[serialport.BytesToRead];
                                        serialport.Read(rsp, 0, rsp.Length);
                                        // Success needs the Closed opcode in byte 1 and a fixed
                                        // pair in bytes 2 and 3, so the reply must have at least
                                        // four bytes. A Closed reply with other bytes is ignored,
                                        // and polling continues.
                                        if (rsp[1] == SDLCMD_Closed & rsp[2] == 0xCF & rsp[3] == 0x85)
                                        {
                                            // The bar is filled to the image length and shows
                                            // 100.0%.
                                            UIProgressBarValue((int)CurrentDownloadingImageLength);
                                            UIPercentageSetText(CurrentDownloadingImageLength.ToString());
                                            CurrentStep = ProgrammingImages_Procedure_Step.Completed;
                                            ProgrammingResult = true;
                                            break;
                                        }
                                    }
                                    Thread.Sleep(100);
                                    WaitCounter++;
                                }
                                catch (System.Exception ex)
                                {
                                    ErrorMessage = ex.Message;
                                    ErrorCode = ErrorCodeList.ProgrammingStreamingSingleImageSendCloseCMDSerialPortReadException;
                                    CurrentStep = ProgrammingImages_Procedure_Step.OccuredError;
                                }

                            }
                        }
                        break;
                }
            }
            return ProgrammingResult;
        }

        /// <summary>
        /// Runs the ProgramImage command sequence without sending image data: Hello, a Close probe,
        /// then, after an Error reply, security mode, the partition table, Open_Multi_Image for
        /// CurrentImage and Close again. It returns true when a Close gets a Closed reply,
        /// including the probe, and a Different partition reply ends it with false. It does not
        /// poll SDL_Transfer_enable and resends on timeout without limit. Some failures show modal
        /// message boxes that block this thread until closed.
        /// </summary>
        public bool ClearImage(string ImageFolder, string ImageName, OpenMultiImageType CurrentImage, int WritePacketSize, bool Partition_override, string PartitionTable)
        {
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Erasing...[" + ImageName + "]...START!");
            // WritePacketSize only sizes the command buffer; no data blocks are sent.
            pkt_buffer pkt = new pkt_buffer(WritePacketSize * 2);
            StreamingDL_Process.SDLProgram_status DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_WAIT;
            int WaitCounter = 0;
            bool Result = false;
            {
                while (DLstatus != StreamingDL_Process.SDLProgram_status.SDLP_EXIT)
                {
                    switch (DLstatus)
                    {
                        case StreamingDL_Process.SDLProgram_status.SDLP_WAIT:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Ready OK!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_HELLO:
                            try
                            {
                                //Send Hello
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Transfered!");
                                StreamingDL_HelloPacket(ref pkt);
                                StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP;
                                WaitCounter = 0;
                            }
                            catch (System.Exception ex)
                            {
                                // A failed write closes the port and ends the run;
                                // SDL_Transfer_enable is left as it is.
                                serialPort1.Close();
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO>" + ex.Message.ToString());
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP:
                            if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Received!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                            }
                            else
                            {
                                Thread.Sleep(2);
                                WaitCounter++;
                            }
                            if (WaitCounter > 2000)
                            {
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO_Timeout! TryAgain...");
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE:
                            StreamingDL_ClosePacket(ref pkt);
                            try
                            {
                                //Send Close
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_CLOSE_Transfered!");
                                StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP;
                                WaitCounter = 0;
                            }
                            catch (System.Exception ex)
                            {
                                serialPort1.Close();
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE>" + ex.Message.ToString());
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP:
                            // As in ProgramImage: Closed finishes, Error leads to security mode,
                            // and 10000 empty polls (at least 20 s) resend Close.
                            if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Closed)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Closed_Received!");

                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                            }
                            else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Error)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Error_Received!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                            }
                            else
                            {
                                Thread.Sleep(2);
                                WaitCounter++;
                            }
                            if (WaitCounter > 10000)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE_Timeout! TryAgain...");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                            }

                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE:
                            try
                            {
                                StreamingDL_SecurityModePacket(ref pkt);
                                //Send Mode
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_SECURITY_MODE_Transfered!");
                                StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP;
                                WaitCounter = 0;
                            }
                            catch (System.Exception ex)
                            {
                                serialPort1.Close();
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_MODE>" + ex.Message.ToString());
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP:
                            if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Security_Mode_Received)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Security_Mode_Received!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                            }
                            else
                            {
                                Thread.Sleep(2);
                                WaitCounter++;
                            }
                            if (WaitCounter > 3000)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_Timeout! TryAgain...");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE:
                            try
                            {
                                byte[] PartitionTableBinaryData;
                                OpenBineryFileToByteArray(ImageFolder + @"\" + PartitionTable, out PartitionTableBinaryData);
                                // An unreadable table leaves null here; its Length throws into the
                                // outer catch, which closes the port.
                                if (PartitionTableBinaryData.Length > 0)
                                {
                                    try
                                    {
                                        StreamingDL_PartitionTablePacket(ref PartitionTableBinaryData, ref pkt, Partition_override);
                                        //Send Mode
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_PARTITION_TABLE_Transfered!");
                                        StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP;
                                        WaitCounter = 0;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                                        // The message box blocks this thread until it is closed;
                                        // then the run ends.
                                        System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]PARTITION_TABLE>" + ex.Message.ToString());
                                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                    }
                                }
                                else
                                {
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE File Fail!");
                                    System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]PARTITION_TABLE File Fail!");
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                serialPort1.Close();
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP:
                            if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Received)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table_Received!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE;
                            }
                            else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Different)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table__Differential_Received!");
                                // Unlike ProgramImage, a Different reply is not retried with
                                // override; the run ends with false.
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            else
                            {
                                Thread.Sleep(2);
                                WaitCounter++;
                            }
                            if (WaitCounter > 10000)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE_Timeout! TryAgain...");
                                // The box holds this thread until it is closed; then the table is
                                // sent again.
                                System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]SDLP_PARTITION_TABLE_Timeout! TryAgain...");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE:
                            try
                            {
                                StreamingDL_OpenMultiImagePacket(CurrentImage, ref pkt);
                                //Send mulit packet
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_OPEN_MULTIIMAGE_Transfered!");
                                StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP;
                                WaitCounter = 0;
                            }
                            catch (System.Exception ex)
                            {
                                serialPort1.Close();
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_OPEN_MULTIIMAGE>" + ex.Message.ToString());
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP:
                            // A successful open goes straight to Close, and the Closed reply to
                            // that second Close finishes the run. A Process_error from a bad open
                            // status does not match, so this waits out 10000 polls and resends
                            // Open.
                            if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Opened_Multi_Image)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_OPEN_MULTIIMAGE_Received!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                            }
                            else
                            {
                                Thread.Sleep(2);
                                WaitCounter++;
                            }
                            if (WaitCounter > 10000)
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_OPEN_MULTIIMAGE_Timeout! TryAgain...");
                                System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]SDLP_OPEN_MULTIIMAGE_Timeout! TryAgain...");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_OPEN_MULTIIMAGE;
                            }
                            break;
                        case StreamingDL_Process.SDLProgram_status.SDLP_FINISH:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Erasing...[" + ImageName + "]...Complete!");
                            Result = true;
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            break;
                        default:
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]Streaming Command undefined!");
                            System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]Streaming Command undefined!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            break;
                    }
                }

            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Erasing...[" + ImageName + "]...Exit!");
            return Result;
        }

        /// <summary>
        /// Sends Hello and a Close probe. After an Error reply it sends security mode and the
        /// partition table, then reports the table reply through IsDifferentPartition. It returns
        /// true, and sets CheckPartitionStatusIsSuccess, on reaching FINISH. That happens through a
        /// Received reply (IsDifferentPartition false), a Different reply (true), or a Closed reply
        /// to the probe, which skips the table check and leaves it false. Hello gives up after 11
        /// timeouts; the later waits resend without limit.
        /// </summary>
        public bool CheckPartition(string ImageFolder, string ImageName, int WritePacketSize, bool Partition_override, string PartitionTable,out bool IsDifferentPartition)
        {
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Check partition...[" + ImageName + "]...START!");
            pkt_buffer pkt = new pkt_buffer(WritePacketSize * 2);
            StreamingDL_Process.SDLProgram_status DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_WAIT;
            int WaitCounter = 0;
            int TryCounter = 0;
            bool Result = false;
            IsDifferentPartition = false;
            CheckPartitionStatusIsSuccess = false;
            while (DLstatus != StreamingDL_Process.SDLProgram_status.SDLP_EXIT)
            {
                switch (DLstatus)
                {
                    case StreamingDL_Process.SDLProgram_status.SDLP_WAIT:
                        // The port is opened here if needed, outside any try, so a failure to open
                        // leaves the method as an exception.
                        if (serialPort1.IsOpen == false)
                        {
                            serialPort1.Open();
                        }
                        // TryCounter counts the Hello timeouts of this call.
                        TryCounter = 0;
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Ready OK!");
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_HELLO:
                        try
                        {
                            //Send Hello
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Transfered!");
                            StreamingDL_HelloPacket(ref pkt);
                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP;
                            WaitCounter = 0;
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO>" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP:
                        if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response)
                        {
                            TryCounter = 0;
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_HELLO_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        if (WaitCounter > 2000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO_Timeout! TryAgain...");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                            // Each Hello timeout counts once, and the test below ends the run
                            // after the 11th. At most 11 Hellos are sent, taking at least about 44
                            // s with no reply.
                            TryCounter++;
                        }
                        if (TryCounter > 10)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_HELLO_Timeout! TryAgain...Over Retry!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE:
                        StreamingDL_ClosePacket(ref pkt);
                        try
                        {
                            //Send Close
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_CLOSE_Transfered!");
                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP;
                            WaitCounter = 0;
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE>" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_CLOSE_RSP:
                        // Closed finishes without the table check and leaves IsDifferentPartition
                        // false; Error continues to security mode and the table.
                        if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Closed)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Closed_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                        }
                        else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Error)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Error_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        if (WaitCounter > 10000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_CLOSE_Timeout! TryAgain...");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_CLOSE;
                        }

                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE:
                        try
                        {
                            StreamingDL_SecurityModePacket(ref pkt);
                            //Send Mode
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_SECURITY_MODE_Transfered!");
                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP;
                            WaitCounter = 0;
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_MODE>" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_RSP:
                        if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Security_Mode_Received)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Security_Mode_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        if (WaitCounter > 3000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_SECURITY_Timeout! TryAgain...");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_SECURITY_MODE;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE:
                        try
                        {
                            byte[] PartitionTableBinaryData;
                            OpenBineryFileToByteArray(ImageFolder + @"\" + PartitionTable, out PartitionTableBinaryData);
                            if (PartitionTableBinaryData.Length > 0)
                            {
                                // With override on, the overriding message is shown and logged
                                // before sending, and the frame's flag byte is 1.
                                if (Partition_override)
                                {
                                    UIStatusSetText("Partition Table is different!\r\nDevice Partition will be overriding!...");
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Partition Table is different!\r\nDevice Partition will be overriding!...");
                                }
                                try
                                {
                                    StreamingDL_PartitionTablePacket(ref PartitionTableBinaryData, ref pkt, Partition_override);
                                    //Send Mode
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_PARTITION_TABLE_Transfered!");
                                    StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP;
                                    WaitCounter = 0;
                                }
                                catch (System.Exception ex)
                                {
                                    serialPort1.Close();
                                    WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                                    DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                                }
                            }
                            else
                            {
                                WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE File Fail!");
                                DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE>" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE_RSP:
                        if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Received)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table_Received!");
                            // Received and Different both end in FINISH, so the method returns
                            // true either way and the caller reads IsDifferentPartition.
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                            IsDifferentPartition = false;
                        }
                        else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Partition_Table_Different)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "]SDLP_Partition_Table__Differential_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                            IsDifferentPartition = true;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        // No retry cap: each 10000-poll timeout (at least 20 s) resends the table.
                        if (WaitCounter > 10000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]SDLP_PARTITION_TABLE_Timeout! TryAgain...");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_PARTITION_TABLE;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_FINISH:
                        // This flag is set here and nowhere else in the method, so it is true
                        // exactly when the method returns true.
                        CheckPartitionStatusIsSuccess = true;
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Check partition...[" + ImageName + "]...Complete!");
                        Result = true;
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        break;
                    default:
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ImageName + "_ERR]Streaming Command undefined!");
                        System.Windows.Forms.MessageBox.Show("[" + ImageName + "_ERR]Streaming Command undefined!");
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        break;
                }
            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "Check partition...[" + ImageName + "]...Exit!");
            return Result;
        }

        /// <summary>
        /// Backs up the device's NV items (BackupQcn), or restores them from that backup
        /// (RestoreQcn), after Hello. It relies on the ReceiveResponse thread for replies and ends
        /// true on the matching reply; an Error reply, or no reply after the retries, ends false.
        /// </summary>
        public bool BackupRestoreNVItem(bool Restore)
        {
            // Names the operation in every log line.
            string ItemName = Restore ? "RestoreQcn" : "BackupQcn";
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, ItemName + "...START!");
            // Sized by StreamingDL_PacketSize; Hello is the largest frame built in this method.
            pkt_buffer pkt = new pkt_buffer(StreamingDL_PacketSize);
            StreamingDL_Process.SDLProgram_status DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_WAIT;
            int WaitCounter = 0;
            int TryCounter = 0;
            bool Result = false;
            while (DLstatus != StreamingDL_Process.SDLProgram_status.SDLP_EXIT)
            {
                switch (DLstatus)
                {
                    case StreamingDL_Process.SDLProgram_status.SDLP_WAIT:
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "]SDLP_Ready OK!");
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_HELLO:
                        try
                        {
                            //Send Hello
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "]SDLP_HELLO_Transfered!");
                            StreamingDL_HelloPacket(ref pkt);
                            // Waiting is set before the write, so that a quick reply is not overwritten.
                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP;
                            WaitCounter = 0;
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_HELLO>" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_HELLO_RSP:
                        if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response)
                        {
                            TryCounter = 0;
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "]SDLP_HELLO_Received!");
                            // Unlike the other sequencers, this one sends no Close probe, security
                            // mode or partition table: Hello leads straight to the backup or
                            // restore command.
                            DLstatus = Restore ? StreamingDL_Process.SDLProgram_status.SDLP_RESTOREQCN : StreamingDL_Process.SDLProgram_status.SDLP_BACKUPQCN;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        if (WaitCounter > 2000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_HELLO_Timeout! TryAgain...");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_HELLO;
                            TryCounter++;
                        }
                        // After the 11th Hello timeout, the run ends with false.
                        if (TryCounter > 10)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_HELLO_Timeout! TryAgain...Over Retry!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    // Both send steps share one body; Restore picks the command, the next step and
                    // the expected reply.
                    case StreamingDL_Process.SDLProgram_status.SDLP_BACKUPQCN:
                    case StreamingDL_Process.SDLProgram_status.SDLP_RESTOREQCN:
                        try
                        {
                            if (Restore)
                            {
                                StreamingDL_RestoreQcnPacket(ref pkt);
                            }
                            else
                            {
                                StreamingDL_BackupQcnPacket(ref pkt);
                            }
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "]SDLP_" + ItemName.ToUpper() + "_Transfered!");
                            StreamingDLResponse_CurrentState = StreamingDL_Process.StreamingDLCMDType.SDLCMD_Waiting;
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            DLstatus = Restore ? StreamingDL_Process.SDLProgram_status.SDLP_RESTOREQCN_RSP : StreamingDL_Process.SDLProgram_status.SDLP_BACKUPQCN_RSP;
                            WaitCounter = 0;
                        }
                        catch (System.Exception ex)
                        {
                            serialPort1.Close();
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_" + ItemName.ToUpper() + ">" + ex.Message.ToString());
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_BACKUPQCN_RSP:
                    case StreamingDL_Process.SDLProgram_status.SDLP_RESTOREQCN_RSP:
                        // Each poll sleeps at least 2 ms. After 10000 polls (at least 20 s), the
                        // run ends with false without resending the command, unlike the Hello
                        // wait.
                        if (StreamingDLResponse_CurrentState == (Restore ? StreamingDL_Process.StreamingDLCMDType.SDLCMD_RestoreQcn_Rsp : StreamingDL_Process.StreamingDLCMDType.SDLCMD_BackupQcn_Rsp))
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "]SDLP_" + ItemName.ToUpper() + "_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_FINISH;
                        }
                        else if (StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Error)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_Error_Received!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        else
                        {
                            Thread.Sleep(2);
                            WaitCounter++;
                        }
                        if (WaitCounter > 10000)
                        {
                            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]SDLP_" + ItemName.ToUpper() + "_Timeout!");
                            DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        }
                        break;
                    case StreamingDL_Process.SDLProgram_status.SDLP_FINISH:
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, ItemName + "...Complete!");
                        Result = true;
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        break;
                    default:
                        WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, "[" + ItemName + "_ERR]Streaming Command undefined!");
                        DLstatus = StreamingDL_Process.SDLProgram_status.SDLP_EXIT;
                        break;
                }
            }
            WriteMessageToFile(StreamingDL_Log_enable, StreamingDL_sw, ItemName + "...Exit!");
            return Result;
        }
    }
}
