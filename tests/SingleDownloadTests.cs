using System.IO;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> The single-phone window through CysaLin, as Program.Main creates it
    /// </summary>
    public class SingleDownloadTests
    {
        private static string CopyOfSample()
        {
            // A fresh folder per test lets a test alter its copy without touching
            // Helpers.SampleBin.
            string file = Path.Combine(StandInPhone.NewFolder(), "sample.bin");
            File.Copy(Helpers.SampleBin, file);
            return file;
        }

        private static void Start(ShownForm<CysaLin> window, string file, string port)
        {
            // The fields are set inside window.On, before the click, so the window reads them when
            // the download starts.
            window.On(() =>
            {
                window.Find("ImageFile").Text = file;
                window.Find("PortList").Text = port;
            });
            window.Click("button2");
        }

        [Fact]
        public void SampleBinIsFlashedIntoThePhone()
        {
            string file = CopyOfSample();
            using (var phone = new StandInPhone("/tmp/galtetix-single-1"))
            using (var window = new ShownForm<CysaLin>(() => new CysaLin()))
            {
                Assert.Equal("CysaLin", window.On(() => window.Form.Text));
                Start(window, file, phone.Port);
                // The phone's exit marks its reset after the download, so it is awaited before the
                // status is read.
                Assert.True(phone.WaitForExit(60000), "phone not reset");
                Assert.True(Helpers.WaitUntil(() => window.Text("Status01") == "Download Completed!", 10000), window.Text("InformationBoard"));
                Assert.Contains("SAMPLE 1.0.0", window.Text("InformationBoard"));
                Assert.Contains("2026-12-13 16:00:00", window.Text("InformationBoard"));
                var AMF = new AlririoMergeFile(file);
                byte[] data;
                Assert.True(AMF.ReadAllBytes("partition.mbn", out data));
                Assert.Equal(data, File.ReadAllBytes(phone.Flash("partition.mbn")));
                for (int i = 0; i < StaticInformation.ImageNames.Length; i++)
                {
                    // The flash file name carries the image type byte as two hex digits, e.g. type
                    // 0x0A gives image-0A.bin.
                    string flashed = phone.Flash("image-" + ((byte)StaticInformation.ImageTypes[i]).ToString("X2") + ".bin");
                    // An image missing from the merge file must leave no flash file.
                    Assert.Equal(AMF.ReadAllBytes(StaticInformation.ImageNames[i], out data), File.Exists(flashed));
                    if (data != null)
                        Assert.Equal(data, File.ReadAllBytes(flashed));
                }
            }
        }

        [Fact]
        public void ChangedBinStopsAtTheKeyCheckAndSendsNothing()
        {
            string file = CopyOfSample();
            byte[] bytes = File.ReadAllBytes(file);
            // Flipping the last byte's low bit breaks the security key.
            bytes[bytes.Length - 1] ^= 0x01;
            File.WriteAllBytes(file, bytes);
            using (var phone = new StandInPhone("/tmp/galtetix-single-2"))
            using (var window = new ShownForm<CysaLin>(() => new CysaLin()))
            {
                Start(window, file, phone.Port);
                Assert.True(Helpers.WaitUntil(() => window.Text("Status01") == "Download Fail!", 10000));
                Assert.Contains(ErrorCodeList.CheckAlririoBinSecurityKeyFail.ToString(), window.Text("InformationBoard"));
                // The phone must still be running, so it was never reset.
                Assert.False(phone.WaitForExit(1000));
                // Only nv.bin is present, so no image was written.
                Assert.Equal(new[] { phone.Flash("nv.bin") }, Directory.GetFiles(phone.Folder));
                using (var port = Helpers.OpenPort(phone.Port))
                    Assert.Equal(0, port.BytesToRead);
            }
        }
    }
}
