/*
 * Exercises the download protocols end to end. DMSS_Process sends the downloader, from the image
 * folder or from a merge file, and StreamingDL_Process then talks to stubs/phone.sh; the tests
 * check the phone's flash folder afterwards. Streaming is the shared setup, and StopStreaming is
 * called before the port is closed. Two tests use a bare socat cable instead: one drains the far
 * end so no acknowledgement ever comes, and one writes replies by hand to drive the receive
 * framers.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> DMSS_Process and StreamingDL_Process talking to the stand-in phone
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Incremented atomically, so every call yields a new /tmp path (galtetix-port-1, -2 and so
        /// on) and no test meets another's link.
        /// </summary>
        private static int portNumber = 0;
        private static string NewPort() { return "/tmp/galtetix-port-" + Interlocked.Increment(ref portNumber); }

        /// <summary>
        /// DMSS_Process takes two exit events. The reply-thread test waits on the first one.
        /// </summary>
        private static AutoResetEvent[] ExitEvents() { return new[] { new AutoResetEvent(false), new AutoResetEvent(false) }; }

        private static void AssertHelloAnswered(StreamingDL_Process SDL, SerialPort port)
        {
            // The phone's answer is seen only through the reply thread, which sets
            // StreamingDLResponse_CurrentState.
            pkt_buffer hello = new pkt_buffer(128);
            SDL.StreamingDL_HelloPacket(ref hello);
            port.Write(hello.buf, 0, hello.length + 1);
            Assert.True(Helpers.WaitUntil(() => SDL.StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response, 5000));
            Alririo_Single_Download_Tool.StopStreaming(SDL);
        }

        /// <summary> The downloader sent from the folder, then the streaming protocol with its reply thread
        /// </summary>
        private static StreamingDL_Process Streaming(StandInPhone phone, string folder, out SerialPort port)
        {
            port = Helpers.OpenPort(phone.Port);
            var device = Helpers.Device(phone.Port);
            var DMSS = new DMSS_Process(ref port, device, null, false, new Semaphore(0, 1), ExitEvents());
            Assert.True(DMSS.OpenFileSplit(Helpers.Images));
            // SerialPort.Open throws on a port that is already open, so the test requires
            // TransferDownloader_New to leave the port closed. StartStreaming then runs on the
            // reopened port.
            DMSS.TransferDownloader_New();
            Assert.True(DMSS.TransferDownloaderIsSuccess);
            port.Open();
            return Alririo_Single_Download_Tool.StartStreaming(port, device, StreamWriter.Null, folder);
        }

        private static string CopyOfImages()
        {
            // A private copy is used because CheckPartitionMatchingDifferingThenOverride rewrites
            // partition.mbn, and the shared image folder must not change.
            string folder = StandInPhone.NewFolder();
            foreach (string file in Directory.GetFiles(Helpers.Images))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        [Fact]
        public void DownloaderFromFolderThenPhoneAnswersHello()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                SerialPort port;
                var SDL = Streaming(phone, Helpers.Images, out port);
                Assert.True(Helpers.WaitUntil(() => File.Exists(phone.Flash("downloader.bin")), 5000));
                // The bytes the phone stored must equal the data records of NPRG8650.hex as
                // decoded by HexData.
                Assert.Equal(Helpers.HexData(Helpers.Images + "/NPRG8650.hex"), File.ReadAllBytes(phone.Flash("downloader.bin")));
                AssertHelloAnswered(SDL, port);
                port.Close();
            }
        }

        [Fact]
        public void DownloaderToADeviceThatNeverAcksEndsOverRetry()
        {
            string name = NewPort();
            var cable = Helpers.StartCable(name);
            try
            {
                SerialPort port = Helpers.OpenPort(name);
                SerialPort other = Helpers.OpenPort(name + ".other");
                // Reads and drops everything arriving at the far end, which never answers.
                // ReadByte throws once other is closed, and the catch ends the thread.
                new Thread(() => { try { while (true) other.ReadByte(); } catch (Exception) { } }) { IsBackground = true }.Start();
                var DMSS = new DMSS_Process(ref port, Helpers.Device(name), null, false, new Semaphore(0, 1), ExitEvents());
                Assert.True(DMSS.OpenFileSplit(Helpers.Images));
                DMSS.TransferDownloader_New();
                // With no acknowledgement, the transfer must give up with
                // SendDownloaderSendDataOverRetry.
                Assert.False(DMSS.TransferDownloaderIsSuccess);
                Assert.Equal(ErrorCodeList.SendDownloaderSendDataOverRetry, DMSS.ErrorCode);
                port.Close();
                other.Close();
            }
            finally
            {
                Helpers.Stop(cable);
            }
        }

        [Fact]
        public void DownloaderFromBinWithReplyThreadThenPhoneAnswersHello()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                SerialPort port = Helpers.OpenPort(phone.Port);
                var device = Helpers.Device(phone.Port);
                var DMSS = new DMSS_Process(ref port, device, null, false, new Semaphore(0, 1), ExitEvents());
                Assert.True(DMSS.OpenFileSplit(new AlririoMergeFile(Helpers.SampleBin), "NPRG8650.hex"));
                // Here replies are read by a separate ReceiveResponse thread, started with twice
                // Recevice_PacketSize as its parameter. After the transfer, that thread must end
                // and set the first exit event within 5 s.
                new Thread(DMSS.ReceiveResponse) { IsBackground = true }.Start(DMSS_Process.Recevice_PacketSize * 2);
                DMSS.TransferDownloader();
                Assert.True(DMSS.TransferDownloaderIsSuccess);
                Assert.True(DMSS.DMSS_Exit_Events[0].WaitOne(5000), "reply thread still running");
                Assert.True(Helpers.WaitUntil(() => File.Exists(phone.Flash("downloader.bin")), 5000));
                Assert.Equal(Helpers.HexData(Helpers.Images + "/NPRG8650.hex"), File.ReadAllBytes(phone.Flash("downloader.bin")));
                AssertHelloAnswered(Alririo_Single_Download_Tool.StartStreaming(port, device, StreamWriter.Null, Helpers.Images), port);
                port.Close();
            }
        }

        [Fact]
        public void CheckPartitionMatchingDifferingThenOverride()
        {
            string folder = CopyOfImages();
            using (var phone = new StandInPhone(NewPort()))
            {
                // Phone and folder start with the same table, so the first check must find no
                // difference.
                File.Copy(Path.Combine(folder, "partition.mbn"), phone.Flash("partition.mbn"));
                SerialPort port;
                var SDL = Streaming(phone, folder, out port);
                bool different;
                Assert.True(SDL.CheckPartition(folder, "partition.mbn", 1024, false, "partition.mbn", out different));
                Assert.False(different);

                // With the boolean argument false, a differing folder table is only reported and
                // the phone's copy stays unchanged. With true, the table is written and the result
                // no longer reports a difference.
                File.WriteAllText(Path.Combine(folder, "partition.mbn"), "another partition table");
                Assert.True(SDL.CheckPartition(folder, "partition.mbn", 1024, false, "partition.mbn", out different));
                Assert.True(different);
                Assert.NotEqual("another partition table", File.ReadAllText(phone.Flash("partition.mbn")));

                Assert.True(SDL.CheckPartition(folder, "partition.mbn", 1024, true, "partition.mbn", out different));
                Assert.False(different);
                Assert.Equal("another partition table", File.ReadAllText(phone.Flash("partition.mbn")));
                Alririo_Single_Download_Tool.StopStreaming(SDL);
                port.Close();
            }
        }

        [Fact]
        public void ProgramImageWritesTheImageAndOverridesADifferingTable()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                File.WriteAllText(phone.Flash("partition.mbn"), "the phone's own partition table");
                SerialPort port;
                var SDL = Streaming(phone, Helpers.Images, out port);
                bool programmed = false;
                // ProgramImage runs on its own thread, so a hang on the differing partition table
                // fails the Join after 60 s instead of blocking the test run.
                var program = new Thread(() => programmed = SDL.ProgramImage(Helpers.Images, "amss.mbn", StreamingDL_Process.OpenMultiImageType.AMSS_MODEM, StreamingDL_Process.StreamingDL_PacketSize, false, "partition.mbn"));
                program.IsBackground = true;
                program.Start();
                Assert.True(program.Join(60000), "ProgramImage does not end on a differing partition table");
                Assert.True(programmed);
                // The AMSS_MODEM image must land in image-05.bin. The phone's own table must also
                // be replaced by the folder's, even though false is passed as the boolean
                // argument.
                Assert.Equal(File.ReadAllBytes(Helpers.Images + "/amss.mbn"), File.ReadAllBytes(phone.Flash("image-05.bin")));
                Assert.Equal(File.ReadAllBytes(Helpers.Images + "/partition.mbn"), File.ReadAllBytes(phone.Flash("partition.mbn")));
                Alririo_Single_Download_Tool.StopStreaming(SDL);
                port.Close();
            }
        }

        [Fact]
        public void ProgrammingSingleImageFromBin()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                SerialPort port;
                var SDL = Streaming(phone, Helpers.Images, out port);
                // Streaming is stopped first, so ProgrammingSingleImage works on the port passed
                // by ref without the reply thread. dbl.mbn from the merge file must land in
                // image-0F.bin.
                Alririo_Single_Download_Tool.StopStreaming(SDL);
                var AMF = new AlririoMergeFile(Helpers.SampleBin);
                Assert.True(SDL.ProgrammingSingleImage(ref AMF, "dbl.mbn", StreamingDL_Process.OpenMultiImageType.DBL, ref port, StreamingDL_Process.StreamingDL_PacketSize));
                Assert.Equal(File.ReadAllBytes(Helpers.Images + "/dbl.mbn"), File.ReadAllBytes(phone.Flash("image-0F.bin")));

                // Asking the same bin for osbl.mbn must fail with the merge-file size error code.
                Assert.False(SDL.ProgrammingSingleImage(ref AMF, "osbl.mbn", StreamingDL_Process.OpenMultiImageType.OSBL, ref port, StreamingDL_Process.StreamingDL_PacketSize));
                Assert.Equal(ErrorCodeList.ProgrammingStreamingSingleImageCheckCurrentFileSizeFailByAlririoBin, SDL.ErrorCode);
                port.Close();
            }
        }

        [Fact]
        public void ClearImageLeavesTheImageEmpty()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                // The image file is filled first, so a zero length afterwards shows that
                // ClearImage emptied it.
                File.WriteAllText(phone.Flash("image-0C.bin"), "old image");
                SerialPort port;
                var SDL = Streaming(phone, Helpers.Images, out port);
                Assert.True(SDL.ClearImage(Helpers.Images, "FLASH.bin", StreamingDL_Process.OpenMultiImageType.FLASH, 1024, false, "partition.mbn"));
                Assert.Equal(0, new FileInfo(phone.Flash("image-0C.bin")).Length);
                Alririo_Single_Download_Tool.StopStreaming(SDL);
                port.Close();
            }
        }

        /// <summary> The receive loop over a bare cable whose other end the test writes
        /// </summary>
        [Fact]
        public void ReplyInTwoPiecesIsDecodedByBothFramersAndABadCrcDropped()
        {
            string port = NewPort();
            var cable = Helpers.StartCable(port);
            try
            {
                SerialPort host = Helpers.OpenPort(port);
                SerialPort other = Helpers.OpenPort(port + ".other");
                // Only one exit event is passed and no reply thread is started; the framers below
                // are called directly.
                var SDL = new StreamingDL_Process(ref host, Helpers.Device(port), null, false, new Semaphore(0, 1), new[] { new AutoResetEvent(false) }, null);
                byte[] buf = new byte[StreamingDL_Process.StreamingDL_PacketSize * 2];
                ushort length = 0;
                // Each framer: the Opened reply 7E 1C 00 76 33 7E in two pieces; the CRC-checking
                // one first gets Closed with a wrong CRC
                var framers = new Func<ushort>[] { () => SDL.StreamingDL_Receivepacket(ref buf), () => SDL.Recevice_packet(ref buf) };
                foreach (var framer in framers)
                {
                    // length is written on the receive thread, and the Join below orders that
                    // write before the read.
                    var receive = new Thread(() => length = framer());
                    receive.IsBackground = true;
                    receive.Start();
                    if (framer == framers[0])
                    {
                        other.Write(new byte[] { 0x7E, 0x16, 0xCF, 0x86, 0x7E }, 0, 5);
                        Thread.Sleep(100);
                    }
                    other.Write(new byte[] { 0x7E, 0x1C, 0x00 }, 0, 3);
                    // The pause splits the reply across separate reads, so a framer must keep
                    // collecting until the closing flag.
                    Thread.Sleep(100);
                    other.Write(new byte[] { 0x76, 0x33, 0x7E }, 0, 3);
                    Assert.True(receive.Join(5000));
                    // The length 4 counts every byte between the two flags, and the frame is
                    // stored from buf[0] without the flags. buf is shared, so each framer's result
                    // is checked before the next one runs.
                    Assert.Equal(4, length);
                    Assert.Equal(new byte[] { 0x1C, 0x00, 0x76, 0x33 }, new ArraySegment<byte>(buf, 0, 4));
                }
                host.Close();
                other.Close();
            }
            finally
            {
                Helpers.Stop(cable);
            }
        }
    }
}
