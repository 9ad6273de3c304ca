/*
 * Loads an Intel HEX image into a byte array, sends it to a device over a serial port in
 * async-HDLC framed command packets, and then sends a Go command to start it at the base address
 * found in the image. OpenFileSplit must run before either transfer method, because it fills
 * HEXFILE_DATA, its byte count and the start addresses that they read. TransferDownloader sends
 * 1024-byte write packets and blocks on the AckSync semaphore, which ReceiveResponse releases from
 * another thread whenever Recevice_packet_new decodes an ACK frame. TransferDownloader_New instead
 * polls the port for ACK bytes itself. HexReceive_enable and HexTransfer_enable act as the shared
 * stop switches, and completion is signalled through DMSS_Exit_Events. Progress and status go to
 * the device's WinForms controls through Invoke-marshalled setters, and log lines go to an
 * optional StreamWriter.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Drawing; //DMSS...
using System.IO; //DMSS...
using System.IO.Ports;


namespace GalteTix
{
    /// <summary>
    /// Holds the state for one device: its serial port, its UI controls, its log writer, the parsed
    /// image, and the flags that the receive and transfer loops read and write.
    /// </summary>
    public class DMSS_Process
    {

        #region _DMSS_

        //DMSS Public Parameters
        #region Public Parameters
        public const int Recevice_PacketSize = 1024;
        /// <summary>
        /// 0x7e marks frame boundaries. Inside a frame, a 0x7d byte means the next byte was XORed
        /// with 0x20, so 0x7d 0x5e decodes to 0x7e and 0x7d 0x5d decodes to 0x7d, as in async HDLC
        /// byte stuffing. Recevice_PacketSize above is the write chunk size that both transfer
        /// methods use.
        /// </summary>
        public const int ASYNC_HDLC_FLAG = 0x7e;
        public const int ASYNC_HDLC_ESC = 0x7d;
        public const int ASYNC_HDLC_ESC_MASK = 0x20;
        /// <summary>
        /// Counts every byte stored before the closing flag, the two CRC bytes included, so a
        /// one-byte command such as ACK plus its CRC is exactly 3 long and is accepted.
        /// </summary>
        public const int MIN_PACKET_LEN = 3;
        /// <summary>
        /// Recevice_packet_new runs the CRC over all gathered bytes, the received CRC included, and
        /// accepts the frame only when crc.get_crc_2() equals this value.
        /// </summary>
        public const int CRC_16_L_OK_NEG = 0xf0b8;

        /// <summary>
        /// The first byte of every packet that is built or parsed here is one of these codes.
        /// ReceiveResponse dispatches on ACK, NAK and NO_DATA, and the builders below emit GO, NOP
        /// and WRITE_32BIT.
        /// </summary>
        public const byte CMD_NO_DATA = 0x00; /* Not *really* a command */
        public const byte CMD_WRITE = 0x01; /* Write Flash */
        public const byte CMD_ACK = 0x02; /* Acknowledge command Response*/
        public const byte CMD_NAK = 0x03; /* Error response */
        public const byte CMD_ERASE = 0x04; /* Erase Flash */
        public const byte CMD_GO = 0x05; /* Start running a program */
        public const byte CMD_NOP = 0x06; /* Receiver should ignore and send back Ack */
        public const byte CMD_PREQ = 0x07; /* Parameter request */
        public const byte CMD_PARAMS = 0x08; /* Download parameters */
        public const byte CMD_DUMP = 0x09; /* Read Memory */
        public const byte CMD_RESET = 0x0A; /* Reset Phone */
        public const byte CMD_UNLOCK = 0x0B; /* Unlock Mode Switch */
        public const byte CMD_VERREQ = 0x0C; /* Version request */
        public const byte CMD_VERRSP = 0x0D; /* Version response */
        public const byte CMD_PWROFF = 0x0E; /* Power off command */


        public const byte CMD_WRITE_32BIT = 0x0F; /* Write Flash 32Bit address support command */
        public const byte CMD_MEM_DEBUG_QUERY = 0x10;
        public const byte CMD_MEM_DEBUG_INFO = 0x11;
        public const byte CMD_MEM_READ_REQ = 0x12;
        public const byte CMD_MEM_READ_RESP = 0x13;

        public const byte CMD_DLOAD_SWITCH = 0x3A;   /*for Tx Failure Handle HDLC RX Framing Error Switch to DLMODE when PBL fail */

        /// <summary>
        /// Every log call passes this writer together with DMSS_Log_enable, so nothing is written
        /// to it while logging is off.
        /// </summary>
        public StreamWriter DMSS_sw = null;

        /// <summary>
        /// Shared by the receive loop and the transfer loop, and both of them open and close it, so
        /// a Close on one side makes reads or writes on the other side throw.
        /// </summary>
        SerialPort serialPort1 = null;
        /// <summary>
        /// TransferDownloader waits on it for up to 500 ms per chunk, and ReceiveResponse releases
        /// it once for each ACK frame decoded.
        /// </summary>
        public Semaphore AckSync = null;
        /// <summary>
        /// Index 0 is set when ReceiveResponse or TransferDownloader_New returns, and index 1 is
        /// set when TransferDownloader returns.
        /// </summary>
        public AutoResetEvent[] DMSS_Exit_Events = null;
        #endregion

        //DMSS Public Flag...
        #region Public Flag..
        public bool DMSS_Log_enable = false;
        /// <summary>
        /// These flags are true only while Recevice_packet_new or ReceiveResponse is running. The
        /// transfer loops poll the second one to wait until the receive thread has stopped.
        /// </summary>
        public bool DMSS_Receive_packet_life = false;
        public bool DMSS_ReceviceComportResponse_life = false;
        /// <summary>
        /// Cleared when TransferDownloader starts, and set by either transfer method only after the
        /// Go command was written or the device was seen again on its USB port.
        /// </summary>
        public bool TransferDownloaderIsSuccess = false;
        #endregion

        //DMSS Internal Parameters
        #region Internal Parameters
        //Hex Transfer...
        bool HexTransfer_life = false;
        bool HexReceive_life = false;

        //Hex Transfer...
        string DMSS_log_path;

        //Data...
        byte[] HEXFILE_DATA = null;
        /// <summary>
        /// Number of valid image bytes. It can be smaller than HEXFILE_DATA.Length, which is sized
        /// at 16 bytes per text line, so chunking and the end-of-image test use this count.
        /// </summary>
        uint HEXFILE_DATA_COUNT = 0;
        /// <summary>
        /// Text lines of the last loaded image. TransferDownloader tests its length, so it reaches
        /// null if no OpenFileSplit ran first.
        /// </summary>
        string[] HexDataTempSplit = null;

        //Flag...
        bool HexTransfer_enable = false;
        bool Ack_Response = false;

        //DMSS...
        uint GoStartAddress = 0;
        /// <summary>
        /// Upper bound on a received frame, and the buffer size that TransferDownloader_New gives
        /// its packet builder.
        /// </summary>
        int MaxPacketSize = 2048;
        /// <summary>
        /// Base address taken from the first two-byte record of the image. Each chunk is written at
        /// this address plus its offset into HEXFILE_DATA.
        /// </summary>
        uint DeviceRamStartAddress = 0;

        //Flag...
        bool GetStartAddressOk = false;
        byte StreamingDLResponse_CurrentState = 0;
        StaticInformation.DeviceInfoInput device;

        string ImageFolder = null;
        /// <summary>
        /// While this is true, Recevice_packet_new keeps reading and ReceiveResponse keeps looping.
        /// A transfer clears it to end both of them.
        /// </summary>
        bool HexReceive_enable = true;
        #endregion

        //Error Code
        #region Error_Code
        internal ErrorCodeList ErrorCode = ErrorCodeList.Pass;
        /// <summary>
        /// Set, together with ErrorCode above, by TransferDownloader_New and by the archive
        /// overload of OpenFileSplit when a step fails.
        /// </summary>
        public String ErrorMessage = null;
        #endregion

        //-------------------------
        #region __Public_Method__
        public DMSS_Process(ref SerialPort serialport_in, StaticInformation.DeviceInfoInput InputDevice, StreamWriter Input_SW, bool Log_enable, Semaphore sync, AutoResetEvent[] TxRxExitEvent)
        {
            // The semaphore and the exit events are shared with the threads that run
            // ReceiveResponse and the transfer methods, so these callers must pass the same
            // instances.
            AckSync = sync;
            DMSS_Exit_Events = TxRxExitEvent;
            device = InputDevice;
            serialPort1 = serialport_in;
            // Must come after device is assigned, since the setter reads device.UI. When called
            // off the UI thread, Control.Invoke blocks until the UI thread applies the text.
            UIPortNameSetText(device.Deviceinfo.PortName);
            // Both switches start on, so a fresh instance lets the receive loop and a transfer
            // run.
            HexTransfer_enable = true;
            HexReceive_enable = true;
            DMSS_sw = Input_SW;
            DMSS_Log_enable = Log_enable;

            // The buffers are cleared only when input is already pending, so stale bytes from an
            // earlier session do not show up as replies to the first packet.
            if (serialPort1.BytesToRead > 0)
            {
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
            }
            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "DMSS_Initialize Complete!");
        }

        /// <summary>
        /// Returns true only when logging is on and the line was written and flushed. A failure,
        /// including a null writer while logging is enabled, shows a modal MessageBox that blocks
        /// the calling thread until it is dismissed.
        /// </summary>
        public bool WriteMessageToFile(bool Enable, StreamWriter sw, string text)
        {
            bool bRetVal = false;
            if (Enable)
            {
                try
                {
                    sw.WriteLine(text);
                    sw.Flush();
                    bRetVal = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("[DMSS]:" + ex.Message);
                }
            }
            return bRetVal;
        }

        //Delegate UI Method
        #region Delegate_UI
        delegate void UIProgressBarValueCallback(int value);
        /// <summary>
        /// Each setter in this region follows the same pattern. If the control belongs to another
        /// thread, the setter re-invokes itself through a delegate with Control.Invoke, which waits
        /// for the UI thread. Otherwise it assigns the property directly.
        /// </summary>
        public void UIProgressBarValue(int value)
        {
            if (device.UI.DownloadingProgress.InvokeRequired)
            {
                UIProgressBarValueCallback d = new UIProgressBarValueCallback(UIProgressBarValue);
                device.UI.DownloadingProgress.Invoke(d, new object[] { value });
            }
            else
            {
                device.UI.DownloadingProgress.Value = value;
            }
        }


        delegate void UIProgressBarMaxValueCallback(int value);
        /// <summary>
        /// The transfers set this maximum to HEXFILE_DATA.Length, and UIPercentageSetText divides
        /// by it.
        /// </summary>
        public void UIProgressBarMaxValue(int value)
        {
            if (device.UI.DownloadingProgress.InvokeRequired)
            {
                UIProgressBarMaxValueCallback d = new UIProgressBarMaxValueCallback(UIProgressBarMaxValue);
                device.UI.DownloadingProgress.Invoke(d, new object[] { value });
            }
            else
            {
                device.UI.DownloadingProgress.Maximum = value;
            }
        }


        delegate void UIStatusCallback(string text);
        public void UIStatusSetText(string text)
        {
            if (device.UI.Status.InvokeRequired)
            {
                UIStatusCallback d = new UIStatusCallback(UIStatusSetText);
                device.UI.Status.Invoke(d, new object[] { text });
            }
            else
            {
                device.UI.Status.Text = text;
            }
        }


        delegate void UIStatusBackColorCallback(Color val);
        public void UIStatusBackColor(Color val)
        {
            if (device.UI.Status.InvokeRequired)
            {
                UIStatusBackColorCallback d = new UIStatusBackColorCallback(UIStatusBackColor);
                device.UI.Status.Invoke(d, new object[] { val });
            }
            else
            {
                device.UI.Status.BackColor = val;
            }
        }


        delegate void UIPortNameCallback(string text);
        public void UIPortNameSetText(string text)
        {
            if (device.UI.PortName.InvokeRequired)
            {
                UIPortNameCallback d = new UIPortNameCallback(UIPortNameSetText);
                device.UI.PortName.Invoke(d, new object[] { text });
            }
            else
            {
                device.UI.PortName.Text = text;
            }
        }

        delegate void UIPercentageCallback(string text);
        /// <summary>
        /// Converts a byte count into a percentage of the progress bar maximum. For example, "512"
        /// with a Maximum of 1024 gives 512 / 1024 * 100, shown as "50.0%". Maximum must be set
        /// first, because a zero maximum gives a non-finite result.
        /// </summary>
        public void UIPercentageSetText(string text)
        {
            if (device.UI.Percentage.InvokeRequired)
            {
                UIPercentageCallback d = new UIPercentageCallback(UIPercentageSetText);
                device.UI.Percentage.Invoke(d, new object[] { text });
            }
            else
            {
                // If the text does not parse as a number, this -1 stays and "-1.0%" is shown.
                double dTemp = -1;
                if (double.TryParse(text, out dTemp))
                {
                    dTemp /= device.UI.DownloadingProgress.Maximum;
                    dTemp *= 100.0;
                }
                device.UI.Percentage.Text = dTemp.ToString("0.0") + "%";
            }
        }

        delegate void UIInformationBoardCallback(string text);
        public void UIInformationBoardSetText(string text)
        {
            if (device.UI.InformationBoard.InvokeRequired)
            {
                UIInformationBoardCallback d = new UIInformationBoardCallback(UIInformationBoardSetText);
                device.UI.InformationBoard.Invoke(d, new object[] { text });
            }
            else
            {
                device.UI.InformationBoard.Text = text;
            }
        }
        #endregion

        /// <summary>
        /// Decodes the whole array, so zero padding becomes NUL characters, and Encoding.ASCII
        /// turns bytes above 0x7F into '?'.
        /// </summary>
        public static String FromASCIIByteArray(byte[] characters)
        {
            return Encoding.ASCII.GetString(characters);
        }

        //DMSS...
        public enum HDLC_state : ushort
        {
            /// <summary>
            /// Recevice_packet_new handles only the first four states. Any other state, such as
            /// HDLC_NORMAL, falls to its default case and restarts the flag hunt.
            /// </summary>
            HDLC_HUNT_FOR_FLAG = 0,
            HDLC_GOT_FLAG = 1,
            HDLC_GATHER = 2,
            HDLC_PACKET_REVD = 3,
            HDLC_NORMAL = 4,
        }

        /// <summary>
        /// Reads bytes one at a time until a complete frame with a good CRC sits in buf, and
        /// returns the number of unescaped bytes stored, trailing CRC included. Bad, short or
        /// over-long frames are dropped, and the search continues. The call returns early only when
        /// HexReceive_enable is cleared, and then len holds whatever partial frame had been
        /// gathered.
        /// </summary>
        public ushort Recevice_packet_new(ref byte[] buf)
        {
            DMSS_Receive_packet_life = true;
            int data = 0;
            ushort len = 0;
            ushort recLen = 0;
            HDLC_state state = HDLC_state.HDLC_HUNT_FOR_FLAG;
            // A new CRC object for each call. It is seeded only when a frame's first data byte
            // arrives.
            crc_16 crc = new crc_16();

            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]Receive_packet Start!");
            while (state != HDLC_state.HDLC_PACKET_REVD)
            {
                // This is the only way out other than a good frame. Read errors below never end
                // the call, they only restart the hunt.
                if (HexReceive_enable == true)
                {
                    try
                    {
                        // Reopens the port when the other thread closed it, so reception can
                        // resume after a transfer closed and reopened the port.
                        if (serialPort1.IsOpen == false)
                            serialPort1.Open();

                        // Polls with a 2 ms sleep instead of a blocking read, so the enable flag
                        // is checked again while the line is idle.
                        if (serialPort1.BytesToRead > 0)
                        {
                            // This timeout matters mainly for the blocking read after an escape
                            // byte. The read here only runs when a byte is already buffered.
                            serialPort1.ReadTimeout = 15000;
                            data = serialPort1.ReadByte();
                        }
                        else
                        {
                            Thread.Sleep(2);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]Receive_packet>" + ex.Message);
                        if (serialPort1.IsOpen == true)
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, serialPort1.PortName + " Is Open>" + ex.Message);
                        else
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, serialPort1.PortName + " was Closed>" + ex.Message);
                        // Any partial frame is discarded. The next frame needs a fresh opening
                        // flag.
                        state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                        continue;
                    }
                    #region CMD_ANALYSIS
                    switch (state)
                    {
                        // Each call starts here, so a flag that closed an earlier frame is not
                        // reused as the next opening flag.
                        case HDLC_state.HDLC_HUNT_FOR_FLAG:
                            if (data == ASYNC_HDLC_FLAG)
                                state = HDLC_state.HDLC_GOT_FLAG;
                            break;
                        // Repeated flags keep the machine in this state. The first non-flag byte
                        // starts a frame.
                        case HDLC_state.HDLC_GOT_FLAG:
                            if (data != ASYNC_HDLC_FLAG)
                            {
                                len = 0;
                                crc.crc_16_L_SEED();
                                state = HDLC_state.HDLC_GATHER;
                                // The byte that ended GOT_FLAG is frame data, so control jumps
                                // into GATHER to store it instead of dropping it.
                                goto case HDLC_state.HDLC_GATHER;
                            }
                            break;
                        case HDLC_state.HDLC_GATHER:
                            if (data == ASYNC_HDLC_FLAG)
                            {
                                // The closing flag arrived, and the frame is judged here. Fewer
                                // than 3 bytes cannot hold a command and a 16-bit CRC.
                                if (len < MIN_PACKET_LEN)
                                {
                                    WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]DMSS_Receive_packet-Too short packets! Receive_Len=" + len.ToString());
                                    state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    break;
                                }
                                // A mismatch drops the frame silently as far as the caller can
                                // tell. Only the log records it.
                                if (crc.get_crc_2() != CRC_16_L_OK_NEG)
                                {
                                    WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]DMSS_Receive_packet-CRC not Equal CRC_16_L_OK_NEG! Receive_Len=" + crc.get_crc().ToString("X4"));
                                    state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    break;
                                }
                                state = HDLC_state.HDLC_PACKET_REVD;
                                break;
                            }
                            // An escaped byte is read straight from the port with a blocking read,
                            // so the 0x7d and the byte after it count as a single stored byte.
                            if (data == ASYNC_HDLC_ESC)
                            {
                                try
                                {
                                    data = serialPort1.ReadByte();
                                }
                                catch (Exception ex)
                                {
                                    WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]DMSS_Receive_packet_2>" + ex.Message);
                                    if (serialPort1.IsOpen == true)
                                        WriteMessageToFile(DMSS_Log_enable, DMSS_sw, serialPort1.PortName + " Is Open_2>" + ex.Message);
                                    else
                                        WriteMessageToFile(DMSS_Log_enable, DMSS_sw, serialPort1.PortName + " was Closed_2>" + ex.Message);
                                    state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    break;
                                }
                                // For example, 0x5e ^ 0x20 = 0x7e, which restores a flag value
                                // that was sent as data.
                                data ^= ASYNC_HDLC_ESC_MASK;
                            }
                            // Frames of MaxPacketSize bytes or more are dropped, so buf must hold at
                            // least MaxPacketSize bytes or the store below throws on a long frame.
                            if (len >= MaxPacketSize)
                            {
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]Receive_packet-Too Long packets! Receive_Len=" + len.ToString());
                                state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                break;
                            }
                            // CRC bytes are stored like data. An ACK frame therefore comes back
                            // with length 3, and its last two bytes are the CRC.
                            buf[len++] = (byte)data;
                            crc.CRC_16_L_STEP((byte)data);
                            break;
                        default:
                            state = HDLC_state.HDLC_HUNT_FOR_FLAG;
                            break;
                    }
                    #endregion
                }
                else
                {
                    state = HDLC_state.HDLC_PACKET_REVD;
                    break;
                }
            }
            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]Receive_packet Exit!");
            DMSS_Receive_packet_life = false;
            return len;
        }


        /// <summary>
        /// Receive loop for the threaded transfer. Its object parameter carries the buffer size as
        /// a boxed int, and any other boxed type throws on the cast. It decodes frames until
        /// HexReceive_enable is cleared, releases AckSync for each ACK, logs the other frames, and
        /// sets exit event 0 when it stops.
        /// </summary>
        public void ReceiveResponse(object PacketSize)
        {
            int Recevie_pkt_size = (int)PacketSize;
            DMSS_ReceviceComportResponse_life = true;
            // Recevice_packet_new can store up to MaxPacketSize bytes, so a size below 2048 lets a
            // long frame overrun this buffer.
            byte[] Receive_Pkt = new byte[Recevie_pkt_size];
            uint ReceiveLength = 0;
            int ERROR_CODE = 0;

            while (HexReceive_enable == true)
            {
                // Cleared each pass, so the ASCII log of a short frame does not show bytes left
                // over from a longer one.
                Array.Clear(Receive_Pkt, 0, Receive_Pkt.Length);
                ReceiveLength = Recevice_packet_new(ref Receive_Pkt);

                // A frame that passed the CRC check has at least 3 bytes. This mainly filters the
                // short partial result returned when the loop is being stopped.
                if (ReceiveLength > 1)
                {
                    switch (Receive_Pkt[0])
                    {
                        case CMD_ACK:
                            try
                            {
                                // Semaphore.Release throws when the count is already at its
                                // maximum. That ACK is then logged and lost instead of waking the
                                // sender twice.
                                AckSync.Release();
                            }
                            catch (Exception ex)
                            {
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ReceiveResponse]CMD_ACK AckSync Exception!@" + ex.Message);
                            }
                            break;
                        case CMD_NAK:
                            // The NAK error code is read big-endian from the two bytes after the
                            // command. For example, 0x00 0x05 logs code 5.
                            ERROR_CODE = Receive_Pkt[1] << 8;
                            ERROR_CODE += Receive_Pkt[2];
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ReceiveResponse]CMD_NAK Error Code=" + ERROR_CODE.ToString());
                            break;
                        case CMD_NO_DATA:
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]NO DATA");
                            break;
                        default:
                            // Logs the whole cleared buffer, trailing CRC and zero padding
                            // included.
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]DATA=" + FromASCIIByteArray(Receive_Pkt));
                            break;
                    }
                }
            }
            // Set only after the loop ends, so a waiter on this event knows the port is no longer
            // being read here.
            DMSS_Exit_Events[0].Set();
            DMSS_ReceviceComportResponse_life = false;
        }

        /// <summary>
        /// Parses the file named NPRG8650.hex in the given folder into HEXFILE_DATA, and takes the
        /// base address from the first record with two data bytes. Any read or parse error shows a
        /// MessageBox and returns false, and the fields may then be partly filled.
        /// </summary>
        public bool OpenFileSplit(string ImageFolder)
        {
            try
            {
                StreamReader sr = new StreamReader(ImageFolder + "\\NPRG8650.hex");
                IntelHexType HexTemp = new IntelHexType();
                string sHEX_Data = sr.ReadToEnd();
                // Closed once read, so a line that fails to parse leaves no file handle open.
                sr.Close();
                // Only CRLF separates records. A file with bare LF endings stays one string, so
                // only its first record is parsed.
                HexDataTempSplit = sHEX_Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // Assumes at most 16 data bytes per line on average. Longer records can overflow
                // the buffer, which throws and is reported through the catch.
                HEXFILE_DATA = new byte[HexDataTempSplit.Length * 16];
                HEXFILE_DATA_COUNT = 0;

                for (int i = 0; i < HexDataTempSplit.Length; i++)
                {
                    HexTemp = StringToIntelHexFormat(HexDataTempSplit[i]);


                    // LoadOffset is not used. Data bytes are packed back to back in file order, so
                    // any address gap between records is closed up.
                    if (HexTemp.RecTyp == 0x00)
                    {
                        foreach (byte address in HexTemp.Data)
                        {
                            HEXFILE_DATA[HEXFILE_DATA_COUNT] = address;
                            HEXFILE_DATA_COUNT++;
                        }
                    }

                    // The test is on length alone, so the first record of any type that carries
                    // two data bytes supplies the address. Data bytes 0x20 and 0x00 give
                    // 0x20000000, and that value is used both as the write base and as the Go
                    // target.
                    if (HexTemp.RecLen == 0x02)
                    {
                        if (GetStartAddressOk == false)
                        {
                            DeviceRamStartAddress = (uint)HexTemp.Data[0] << 24;
                            DeviceRamStartAddress += (uint)HexTemp.Data[1] << 16;
                            GoStartAddress = DeviceRamStartAddress;
                            GetStartAddressOk = true;

                        }
                    }
                }
                // Cleared after the loop, so the next load picks up its own first two-byte record.
                GetStartAddressOk = false;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same parsing as the folder overload, but the text comes from a named entry in an
        /// AlririoMergeFile. It returns false without a message when the entry is absent or empty,
        /// and it stores the message in ErrorMessage when parsing throws.
        /// </summary>
        public bool OpenFileSplit(AlririoMergeFile AMF, string FileName)
        {
            //Return Value
            bool bRetVal = false;

            //Variables
            IntelHexType HexTemp = new IntelHexType();
            string sHEX_Data = null;
            byte[] byteStream = null;

            //if the file named FileName does exist in an AlririoMergeFile
            if (AMF.ReadAllBytes(FileName, out byteStream))
            {
                if (byteStream.Length > 0)
                {
                    #region
                    try
                    {
                        sHEX_Data = System.Text.Encoding.ASCII.GetString(byteStream);
                        HexDataTempSplit = sHEX_Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        HEXFILE_DATA = new byte[HexDataTempSplit.Length * 16];
                        HEXFILE_DATA_COUNT = 0;

                        for (int i = 0; i < HexDataTempSplit.Length; i++)
                        {
                            HexTemp = StringToIntelHexFormat(HexDataTempSplit[i]);

                            if (HexTemp.RecTyp == 0x00)
                            {
                                foreach (byte address in HexTemp.Data)
                                {
                                    HEXFILE_DATA[HEXFILE_DATA_COUNT] = address;
                                    HEXFILE_DATA_COUNT++;
                                }
                            }

                            if (HexTemp.RecLen == 0x02)
                            {
                                if (GetStartAddressOk == false)
                                {
                                    DeviceRamStartAddress = (uint)HexTemp.Data[0] << 24;
                                    DeviceRamStartAddress += (uint)HexTemp.Data[1] << 16;
                                    GoStartAddress = DeviceRamStartAddress;
                                    GetStartAddressOk = true;

                                }
                            }
                        }
                        // Cleared as in the folder overload, so the next load takes its own base
                        // address.
                        GetStartAddressOk = false;
                        bRetVal = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                    }
                    #endregion
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Builds CMD_GO followed by the address in big-endian order. For example, 0x20000000 gives
        /// 05 20 00 00 00 before the packet builder finishes the frame.
        /// </summary>
        public void GoCommandPacket_new(ref pkt_buffer GoCommand_pkt, uint Startaddress)
        {
            GoCommand_pkt.start_building_packet();
            GoCommand_pkt.add_byte_to_packet(CMD_GO);
            GoCommand_pkt.add_byte_to_packet((byte)((Startaddress & 0xff000000) >> 24));
            GoCommand_pkt.add_byte_to_packet((byte)((Startaddress & 0xff0000) >> 16));
            GoCommand_pkt.add_byte_to_packet((byte)((Startaddress & 0xff00) >> 8));
            GoCommand_pkt.add_byte_to_packet((byte)((Startaddress & 0xff) >> 0));

            GoCommand_pkt.finish_building_packet();
        }

        public void NopCommandPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(CMD_NOP);
            pkt.finish_building_packet();
        }

        /// <summary>
        /// Parses one Intel HEX line laid out as a mark character, two hex digits of length, four
        /// of load offset, two of record type, then the data and a two-digit checksum. For example,
        /// a line whose length field is "10" holds 16 data bytes in characters 9 to 40, and its
        /// checksum sits at characters 41 and 42. A line that is too short or holds bad hex throws.
        /// </summary>
        public IntelHexType StringToIntelHexFormat(string StringData)
        {
            IntelHexType HexType = new IntelHexType();
            int i = 0;
            byte _RecLen = 0;
            // The length is parsed first because it sizes Data and locates the checksum.
            _RecLen = Byte.Parse(StringData.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);

            HexType.Data = new byte[_RecLen];
            HexType.RecLen = _RecLen;
            HexType.RecordMark = Char.Parse(StringData.Substring(0, 1));
            HexType.LoadOffset = UInt16.Parse(StringData.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
            HexType.RecTyp = Byte.Parse(StringData.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

            for (i = 0; i < _RecLen; i++)
            {
                HexType.Data[i] = Byte.Parse(StringData.Substring((9 + (i * 2)), 2), System.Globalization.NumberStyles.HexNumber);
            }
            HexType.CheckSum = Byte.Parse(StringData.Substring((9 + (_RecLen * 2)), 2), System.Globalization.NumberStyles.HexNumber);
            return HexType;
        }

        /// <summary>
        /// Holds one parsed HEX record. StringToIntelHexFormat fills every field except checkFlag.
        /// </summary>
        public struct IntelHexType
        {
            public char RecordMark;
            public byte RecLen;
            public UInt16 LoadOffset;
            public byte RecTyp;
            public byte[] Data;
            public byte CheckSum;
            public bool checkFlag;
        }

        /// <summary>
        /// Builds CMD_WRITE_32BIT, a big-endian 32-bit address, a big-endian 16-bit length, and
        /// then length bytes from data starting at dataPointer. For address 0x20000400 and length
        /// 1024, the header is 0F 20 00 04 00 04 00. The range dataPointer to dataPointer+length-1
        /// must lie inside data.
        /// </summary>
        public void Write32bitCommandPacket(ref pkt_buffer Write32bit_pkt, uint Startaddress, ushort length, ref byte[] data, uint dataPointer)
        {
            Write32bit_pkt.start_building_packet();
            Write32bit_pkt.add_byte_to_packet(CMD_WRITE_32BIT);
            Write32bit_pkt.add_byte_to_packet((byte)((Startaddress & 0xff000000) >> 24));
            Write32bit_pkt.add_byte_to_packet((byte)((Startaddress & 0xff0000) >> 16));
            Write32bit_pkt.add_byte_to_packet((byte)((Startaddress & 0xff00) >> 8));
            Write32bit_pkt.add_byte_to_packet((byte)((Startaddress & 0xff) >> 0));
            Write32bit_pkt.add_byte_to_packet((byte)((length & 0xff00) >> 8));
            Write32bit_pkt.add_byte_to_packet((byte)((length & 0xff) >> 0));
            for (int i = 0; i < length; i++)
            {
                Write32bit_pkt.add_byte_to_packet(data[dataPointer + i]);
            }
            Write32bit_pkt.finish_building_packet();
        }



        /// <summary>
        /// States of the TransferDownloader loop. TIMEOUT and EXIT have no case of their own and
        /// reach its default branch.
        /// </summary>
        public enum DeviceResponse : ushort
        {
            WAIT_ACK = 0x00,
            EXIT = 0x01,
            TRANS = 0x02,
            TIMEOUT = 0x03,
            RESET = 0x04,
        }

        #region
        /// <summary>
        /// Threaded transfer. It loops between TRANS, which writes the next chunk, and WAIT_ACK,
        /// which waits on AckSync, until the whole image is acknowledged. It then writes Go and
        /// clears both enable flags so ReceiveResponse stops. It always finishes by clearing the
        /// flags and setting exit event 1, even when no image was loaded.
        /// </summary>
        public void TransferDownloader()
        {
            HexTransfer_life = true;
            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "Programming Downloader...");
            TransferDownloaderIsSuccess = false; //init
            DeviceResponse WaitforResponse = DeviceResponse.TRANS;
            // Each write carries at most 1024 image bytes. The last chunk carries the remainder.
            ushort Send_DataLength = Recevice_PacketSize;
            int Response_counter = 0;
            ushort Chunk_DataLength = 0;
            int R_COUNTER = 0;

            #region TX_NPRG
            // The builder gets room for twice the chunk size, 2048 bytes, for the header and frame
            // bytes around the data.
            pkt_buffer pkt = new pkt_buffer(Send_DataLength * 2);

            // Requires OpenFileSplit to have run, because HexDataTempSplit is null before then.
            if (HexDataTempSplit.Length > 0)
            {
                UIProgressBarValue(0);
                UIPercentageSetText("0");
                UIProgressBarMaxValue(HEXFILE_DATA.Length);
                UIStatusSetText("Programming Downloader...");
                WaitforResponse = DeviceResponse.TRANS;
                while (WaitforResponse != DeviceResponse.EXIT)
                {
                    // Lets another thread stop the loop by clearing the flag. The switch still
                    // runs once with EXIT and only logs it.
                    if (HexTransfer_enable == false)
                        WaitforResponse = DeviceResponse.EXIT;

                    switch (WaitforResponse)
                    {
                        case DeviceResponse.WAIT_ACK:
                            // Waits up to 500 ms for ReceiveResponse to release one ACK.
                            if (AckSync.WaitOne(500))
                            {
                                R_COUNTER = 0;
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "DeviceResponse.WAIT_ACK! Count=" + Response_counter.ToString() + "/" + HEXFILE_DATA_COUNT.ToString());
                                WaitforResponse = DeviceResponse.TRANS;
                                UIProgressBarValue(Response_counter);
                                UIPercentageSetText(Response_counter.ToString());
                                // The check comes before the offset moves, so the last real chunk
                                // is followed by one more write of zero bytes, and that write's
                                // ACK triggers Go. With 2500 bytes, the writes go at offsets 0,
                                // 1024 and 2048 with 1024, 1024 and 452 bytes, then at 2500 with 0
                                // bytes.
                                if (Response_counter >= HEXFILE_DATA_COUNT)
                                {
                                    GoCommandPacket_new(ref pkt, GoStartAddress);
                                    try
                                    {
                                        // Go is written twice, and the frame length is taken as
                                        // pkt.length + 1.
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                        // Clearing the receive switch ends ReceiveResponse, and
                                        // clearing the transfer switch ends this loop at its next
                                        // pass.
                                        HexReceive_enable = false;
                                        HexTransfer_enable = false;
                                        UIProgressBarValue(HEXFILE_DATA.Length);
                                        UIPercentageSetText(HEXFILE_DATA.Length.ToString());
                                        UIStatusSetText("Transfer Downloader Completed...");
                                        TransferDownloaderIsSuccess = true;

                                    }
                                    catch (Exception ex)
                                    {
                                        // A write failure closes the port and stops both loops
                                        // without setting success.
                                        serialPort1.Close();
                                        HexReceive_enable = false;
                                        HexTransfer_enable = false;
                                    }
                                    WaitforResponse = DeviceResponse.EXIT;
                                    break;
                                }
                                else
                                {
                                    // Advances by the size of the chunk just acknowledged;
                                    // Chunk_DataLength is set in TRANS before each send.
                                    Response_counter += Chunk_DataLength;
                                }
                            }
                            else
                            {
                                // A timeout leaves Response_counter unchanged, so TRANS resends
                                // the same chunk. A later ACK resets this counter.
                                R_COUNTER++;
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]ACK Timeout Try again!");
                                WaitforResponse = DeviceResponse.TRANS;
                            }

                            // Sixteen timeouts with no ACK between them abort with a blocking
                            // MessageBox and close the port.
                            if (R_COUNTER > 15)
                            {
                                MessageBox.Show("[DMSS]Over Retry!");
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]ACK Over Retry!");
                                serialPort1.Close();
                                WaitforResponse = DeviceResponse.EXIT;
                                HexTransfer_enable = false;
                            }
                            break;
                        case DeviceResponse.TRANS:
                            // For example, with 300 bytes left the chunk shrinks to 300, and with
                            // none left it becomes 0.
                            Chunk_DataLength = Send_DataLength;

                            if ((HEXFILE_DATA_COUNT - Response_counter) < Send_DataLength)
                                Chunk_DataLength = (ushort)(HEXFILE_DATA_COUNT - Response_counter);

                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "DeviceResponse.TRANS! Count=" + Response_counter.ToString() + "/" + HEXFILE_DATA_COUNT.ToString());

                            serialPort1.WriteTimeout = 20000; //Write Time-Out 20 seconds...
                            // The device address and the array offset advance together, so image
                            // byte n is written to DeviceRamStartAddress + n.
                            Write32bitCommandPacket(ref pkt, (uint)(DeviceRamStartAddress + Response_counter), Chunk_DataLength, ref HEXFILE_DATA, (uint)Response_counter);
                            try
                            {
                                if (serialPort1.IsOpen == false)
                                    serialPort1.Open();
                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                WaitforResponse = DeviceResponse.WAIT_ACK;
                            }
                            catch (Exception ex)
                            {
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]DeviceResponse.TRANS!" + ex.Message);
                                serialPort1.Close();
                                WaitforResponse = DeviceResponse.EXIT;
                                HexTransfer_enable = false;
                            }
                            break;
                        // Repeats once every 3 s until the device shows up in download mode or the
                        // retry limit is passed. Each pass rescans the shared device list, and
                        // while the device is not found it writes Go twice again.
                        case DeviceResponse.RESET:
                            //Check USB Device State by DeviceInfoList.USBPortID & DLmode...
                            #region Check Downloader Mode Plug-In
                            lock (StaticInformation.thisLock)
                            {
                                // The shared device list is scanned under
                                // StaticInformation.thisLock, so updates made elsewhere under the
                                // same lock cannot interleave with the scan.
                                foreach (StaticInformation.USBDevice_info t in StaticInformation.DownloadingList)
                                {

                                    // & on bools evaluates all three operands. Success needs the
                                    // same USB port ID, download mode and at least one plug-in.
                                    if ((device.Deviceinfo.USBPortID == t.USBPortID) &
                                        t.IsDLmode &
                                        (t.PlugInCount > 0))
                                    {
                                        HexReceive_enable = false;
                                        HexTransfer_enable = false;
                                        UIStatusSetText("Transfer Downloader Completed...");

                                        // This sleeps while holding thisLock, so anything else
                                        // that takes that lock waits until the receive thread has
                                        // stopped.
                                        while (DMSS_ReceviceComportResponse_life == true)
                                        {
                                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]Waiting for DMSS_ReceviceComportResponse_life1");
                                            Thread.Sleep(1000);
                                        }
                                        TransferDownloaderIsSuccess = true;

                                        WaitforResponse = DeviceResponse.EXIT;
                                        // Leaves only the foreach. The retry check and the 3 s
                                        // sleep below still run on this pass.
                                        break;
                                    }
                                }
                            }
                            #endregion
                            // Only reached while the device has not been seen in download mode.
                            // The receive loop is stopped and awaited after Go is sent.
                            if (TransferDownloaderIsSuccess == false)
                            {
                                GoCommandPacket_new(ref pkt, GoStartAddress);
                                try
                                {
                                    if (serialPort1.IsOpen == false)
                                        serialPort1.Open();
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                    WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]Go COMMAND~~OK");
                                    serialPort1.Close();
                                    HexReceive_enable = false;
                                    while (DMSS_ReceviceComportResponse_life == true)
                                    {
                                        WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]Waiting for DMSS_ReceviceComportResponse_life2");
                                        Thread.Sleep(1000);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS_ERR]TransferDownloader >" + ex.Message);
                                    serialPort1.Close();
                                }
                            }
                            // Checked before the increment, so the loop ends on the first pass
                            // that starts with R_COUNTER above 4.
                            if (R_COUNTER > 4)
                            {
                                MessageBox.Show("[DMSS]RESET ACK Over Retry!");
                                WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[DMSS]RESET ACK Over Retry!");
                                serialPort1.Close();
                                WaitforResponse = DeviceResponse.EXIT;
                                HexTransfer_enable = false;
                                HexReceive_enable = false;
                            }
                            Thread.Sleep(3000);
                            R_COUNTER++;
                            break;
                        default:
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "NowState=" + WaitforResponse);
                            break;
                    }
                }
            }
            else
            {
                MessageBox.Show("HexFileTransferToUart HEX FILE NOT READY");
            }
            #endregion
            // Both switches end off whichever way the loop exited, and this also stops
            // ReceiveResponse.
            HexReceive_enable = false;
            HexTransfer_enable = false;
            // TransferDownloader signals index 1, while ReceiveResponse and TransferDownloader_New
            // signal index 0.
            DMSS_Exit_Events[1].Set();
        }        
        #endregion
        #region TransferDownloader_New
        /// <summary>
        /// Steps of TransferDownloader_New. The loop runs until Completed or OccuredError.
        /// </summary>
        enum TransferDownloader_Procedure_Step
        {
            CheckConnection = 0x00,
            TransferData = 0x01,
            ReceiveAck = 0x02,
            SendGo = 0x03,
            ReceiveGoResponse = 0x04,
            OccuredError = 0x05,
            Completed = 0x06,
        }


        /// <summary>
        /// Transfer that reads ACKs itself from the port, so ReceiveResponse must not be reading at
        /// the same time. It writes each chunk twice and waits about 500 polls for an ACK,
        /// resending up to 10 times. After the last ACK it writes Go, closes the port, and sets
        /// exit event 0. Failures record ErrorCode and ErrorMessage instead of showing a dialog.
        /// </summary>
        public void TransferDownloader_New()
        {
            HexTransfer_life = true;
            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "Programming Downloader...");

            int Response_counter = 0;
            ushort Send_DataLength = 0;
            pkt_buffer pkt = new pkt_buffer(MaxPacketSize);
            int AckTime = 0;
            int RetryCount = 0;
            int GoWaitCount = 10;
            int GoRetryCount = 3;
            // Snapshot of the plug-in count, so a re-enumeration can later be recognised by a
            // larger count.
            int USBCount = device.Deviceinfo.PlugInCount;


            TransferDownloader_Procedure_Step op_step = TransferDownloader_Procedure_Step.CheckConnection;

            while ((op_step != TransferDownloader_Procedure_Step.Completed) & (op_step != TransferDownloader_Procedure_Step.OccuredError))
            {
                switch (op_step)
                {
                    case TransferDownloader_Procedure_Step.CheckConnection:
                        // The port must already be open. This step does not open it.
                        if (serialPort1.IsOpen)
                        {
                            Response_counter = 0;
                            AckTime = 0;
                            RetryCount = 0;
                            UIProgressBarValue(0);
                            UIPercentageSetText("0");
                            UIProgressBarMaxValue(HEXFILE_DATA.Length);
                            UIStatusSetText("Programming Downloader...");
                            op_step = TransferDownloader_Procedure_Step.TransferData;
                        }
                        else
                        {
                            ErrorCode = ErrorCodeList.SendDownloaderNotConnection;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                        }
                        break;
                    case TransferDownloader_Procedure_Step.TransferData:
                        Send_DataLength = Recevice_PacketSize;
                        // As in TransferDownloader, the chunk becomes zero once the whole image
                        // has been sent.
                        if ((HEXFILE_DATA_COUNT - Response_counter) < Recevice_PacketSize) Send_DataLength = (ushort)(HEXFILE_DATA_COUNT - Response_counter);
                        WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "DeviceResponse.TRANS! Count=" + Response_counter.ToString() + "/" + HEXFILE_DATA_COUNT.ToString());
                        Write32bitCommandPacket(ref pkt, (uint)(DeviceRamStartAddress + Response_counter), Send_DataLength, ref HEXFILE_DATA, (uint)Response_counter);
                        try
                        {
                            serialPort1.WriteTimeout = 5000;
                            // Each chunk packet is written twice.
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            op_step = TransferDownloader_Procedure_Step.ReceiveAck;
                        }
                        catch (Exception ex)
                        {
                            WriteMessageToFile(DMSS_Log_enable, DMSS_sw, "[SendDownloader_ERR]:" + ex.Message);
                            ErrorCode = ErrorCodeList.SendDownloaderSendDataSerialIOException;
                            ErrorMessage = ex.Message;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                        }
                        break;
                    case TransferDownloader_Procedure_Step.ReceiveAck:
                        if (RetryCount > 10)
                        {
                            ErrorCode = ErrorCodeList.SendDownloaderSendDataOverRetry;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                        }
                        else if (AckTime > 500)
                        {
                            // About 500 polls of at least 1 ms each have passed without a matching
                            // ACK. The same offset is resent, and the 11th resend in a row reports
                            // over-retry.
                            op_step = TransferDownloader_Procedure_Step.TransferData;
                            RetryCount++;
                            AckTime = 0;
                        }
                        else
                        {
                            try
                            {
                                // Reads whatever bytes are buffered in one go. A reply split
                                // across two reads, or preceded by extra bytes, does not match and
                                // is consumed.
                                if (serialPort1.BytesToRead > 0)
                                {
                                    byte[] ReadBuffer = new byte[serialPort1.BytesToRead];
                                    serialPort1.Read(ReadBuffer, 0, ReadBuffer.Length);
                                    // Expects one leading byte, CMD_ACK at index 1, and fixed
                                    // values at indexes 2 and 3.
                                    if (ReadBuffer.Length >= 4 && (ReadBuffer[1] == CMD_ACK & ReadBuffer[2] == 0x6a & ReadBuffer[3] == 0xd3))
                                    {
                                        RetryCount = 0;
                                        UIProgressBarValue(Response_counter);
                                        UIPercentageSetText(Response_counter.ToString());
                                        // As in TransferDownloader, the end test comes before the
                                        // advance, so Go follows the ACK of a final zero-length
                                        // write.
                                        if (Response_counter >= HEXFILE_DATA_COUNT)
                                        {
                                            if (serialPort1.BytesToRead > 0)
                                            {
                                                serialPort1.DiscardInBuffer();
                                            }
                                            op_step = TransferDownloader_Procedure_Step.SendGo;
                                            RetryCount = 0;
                                            AckTime = 0;
                                        }
                                        else
                                        {
                                            Response_counter += Send_DataLength;
                                            op_step = TransferDownloader_Procedure_Step.TransferData;
                                        }
                                    }
                                }
                                // Counts polls rather than time, so the 500-poll limit lasts at
                                // least 500 ms.
                                System.Threading.Thread.Sleep(1);
                                AckTime++;
                            }
                            catch (Exception ex)
                            {
                                ErrorCode = ErrorCodeList.CheckDeviceIsStreamingModeSerialPortReadException;
                                ErrorMessage = ex.Message;
                                op_step = TransferDownloader_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                    case TransferDownloader_Procedure_Step.SendGo:
                        // Opens the port if needed and drops pending bytes before Go. The break in
                        // the catch leaves the switch with the error step set.
                        GoCommandPacket_new(ref pkt, GoStartAddress);
                        try
                        {
                            if (serialPort1.IsOpen == false)
                                serialPort1.Open();

                            if (serialPort1.BytesToRead > 0)
                            {
                                serialPort1.DiscardInBuffer();
                                serialPort1.DiscardOutBuffer();
                            }

                        }
                        catch (Exception ex)
                        {
                            ErrorCode = ErrorCodeList.SendDownloaderSendGoCMDToOpenSerialPortException;
                            ErrorMessage = ex.Message;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                            break;
                        }
                        try
                        {
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                            // The port is closed right after Go, and the step is marked complete
                            // without waiting for a reply.
                            serialPort1.Close();
                            UIProgressBarValue(HEXFILE_DATA.Length);
                            UIPercentageSetText(HEXFILE_DATA.Length.ToString());
                            UIStatusSetText("Transfer Downloader Completed...");
                            op_step = TransferDownloader_Procedure_Step.Completed;
                            TransferDownloaderIsSuccess = true;
                        }
                        catch (Exception ex)
                        {
                            ErrorCode = ErrorCodeList.SendDownloaderSendGoSerialIOException;
                            ErrorMessage = ex.Message;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                        }
                        break;
                    case TransferDownloader_Procedure_Step.ReceiveGoResponse:
                        // Waits up to GoWaitCount 1 s polls for the device's plug-in count on the
                        // same USB port to exceed the starting snapshot. After that it resends Go,
                        // and it fails after more than GoRetryCount resends.
                        if (RetryCount > GoRetryCount)
                        {
                            ErrorCode = ErrorCodeList.SendDownloaderSendGoOverRetry;
                            op_step = TransferDownloader_Procedure_Step.OccuredError;
                        }
                        else if (AckTime > GoWaitCount)
                        {
                            op_step = TransferDownloader_Procedure_Step.SendGo;
                            RetryCount++;
                            AckTime = 0;
                        }
                        else
                        {
                            try
                            {

                                //Check USB Device State by DeviceInfoList.USBPortID & DLmode...
                                #region Check Downloader Mode Plug-In

                                lock (StaticInformation.thisLock)
                                {
                                    foreach (StaticInformation.USBDevice_info t in StaticInformation.DownloadingList)
                                    {
                                        // A larger plug-in count than the one seen at start means
                                        // the device re-enumerated after Go.
                                        if ((device.Deviceinfo.USBPortID == t.USBPortID) & (t.PlugInCount > USBCount))
                                        {
                                            UIProgressBarValue(HEXFILE_DATA.Length);
                                            UIPercentageSetText(HEXFILE_DATA.Length.ToString());
                                            UIStatusSetText("Transfer Downloader Completed...");
                                            op_step = TransferDownloader_Procedure_Step.Completed;
                                            TransferDownloaderIsSuccess = true;
                                            break;
                                        }
                                    }
                                }
                                #endregion
                                // This sleep runs even after the step is set to Completed, so a
                                // success still costs one extra second.
                                System.Threading.Thread.Sleep(1000);
                                AckTime++;
                            }
                            catch (Exception ex)
                            {
                                ErrorCode = ErrorCodeList.SendDownloaderReadGoSerialIOException;
                                ErrorMessage = ex.Message;
                                op_step = TransferDownloader_Procedure_Step.OccuredError;
                            }
                        }
                        break;
                }
            }
            // Set only on exit from the loop. Callers waiting on event 0 see it whether the
            // transfer succeeded or failed.
            HexTransfer_life = false;
            DMSS_Exit_Events[0].Set();
        }
        #endregion
        #endregion
        #endregion


    }
}
