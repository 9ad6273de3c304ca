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
        private static int portNumber = 0;
        private static string NewPort() { return "/tmp/galtetix-port-" + Interlocked.Increment(ref portNumber); }

        [Fact]
        public void DownloaderFromFolderThenPhoneAnswersHello()
        {
            using (var phone = new StandInPhone(NewPort()))
            {
                SerialPort port = Helpers.OpenPort(phone.Port);
                var device = Helpers.Device(phone.Port);
                var DMSS = new DMSS_Process(ref port, device, null, false, new Semaphore(0, 1), new[] { new AutoResetEvent(false), new AutoResetEvent(false) });
                Assert.True(DMSS.OpenFileSplit(Helpers.Images));
                DMSS.TransferDownloader_New();
                Assert.True(DMSS.TransferDownloaderIsSuccess);
                Assert.True(Helpers.WaitUntil(() => File.Exists(phone.Flash("downloader.bin")), 5000));
                Assert.Equal(Helpers.HexData(Helpers.Images + "/NPRG8650.hex"), File.ReadAllBytes(phone.Flash("downloader.bin")));

                port.Open();
                var SDL = new StreamingDL_Process(ref port, device, null, false, new Semaphore(0, 1), new[] { new AutoResetEvent(false) }, Helpers.Images);
                new Thread(SDL.ReceiveResponse) { IsBackground = true }.Start(StreamingDL_Process.StreamingDL_PacketSize * 2);
                pkt_buffer hello = new pkt_buffer(128);
                SDL.StreamingDL_HelloPacket(ref hello);
                port.Write(hello.buf, 0, hello.length + 1);
                Assert.True(Helpers.WaitUntil(() => SDL.StreamingDLResponse_CurrentState == StreamingDL_Process.StreamingDLCMDType.SDLCMD_Hello_Response, 5000));
                Alririo_Single_Download_Tool.StopStreaming(SDL);
                port.Close();
            }
        }
    }
}
