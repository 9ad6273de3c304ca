/*
 * Runs the multi-phone windows against StandInPhone processes on /dev/ttyUSB paths. The first test
 * starts CysaLins with the image folder and plugs in a silent cable and two phones. It then
 * compares each phone's flash folder with the image folder and checks that slots and counters
 * return to idle. The second test gives Alririo_Multiple_Download a folder with only a partition
 * table and checks that a plugged phone is left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> The eight-phone window, as Program.Main creates CysaLins
    /// </summary>
    public class MultipleDownloadTests
    {
        [Fact]
        public void TwoPhonesAreFlashedFromTheFolderAndTheirSlotsFreed()
        {
            using (var window = new ShownForm<CysaLins>(() => new CysaLins()))
            {
                var statuses = new List<string>();
                var counts = new List<string>();
                window.On(() =>
                {
                    for (int i = 1; i <= 8; i++)
                    {
                        Control status = window.Find("Status0" + i);
                        // TextChanged fires on the window thread while the test thread reads the
                        // lists at the end, hence the locks. Each entry keeps the label name so
                        // the slots can be told apart.
                        status.TextChanged += (s, e) => { lock (statuses) statuses.Add(status.Name + ":" + status.Text); };
                    }
                    Control downloading = window.Find("DownloadingCount");
                    downloading.TextChanged += (s, e) => { lock (counts) counts.Add(downloading.Text); };
                    window.Find("ImageFolder").Text = Helpers.Images;
                });
                window.Click("button2");
                // This cable has nothing behind it; no Status03 change may ever be recorded.
                var silentPort = Helpers.StartCable("/dev/ttyUSB69");
                try
                {
                    using (var phone1 = new StandInPhone("/dev/ttyUSB70"))
                    using (var phone2 = new StandInPhone("/dev/ttyUSB71"))
                    {
                        Assert.True(phone1.WaitForExit(90000) && phone2.WaitForExit(90000), "phones not reset");
                        foreach (var phone in new[] { phone1, phone2 })
                        {
                            for (int i = 0; i < StaticInformation.ImageNames.Length; i++)
                            {
                                string source = Path.Combine(Helpers.Images, StaticInformation.ImageNames[i]);
                                // Each image must land in image-XX.bin, where XX is the hex byte
                                // of its type; a type of 0x0F gives image-0F.bin. An image missing
                                // from the folder must also be missing on the phone.
                                string flashed = phone.Flash("image-" + ((byte)StaticInformation.ImageTypes[i]).ToString("X2") + ".bin");
                                Assert.Equal(File.Exists(source), File.Exists(flashed));
                                if (File.Exists(source))
                                    Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(flashed));
                            }
                        }
                        Assert.True(Helpers.WaitUntil(() => window.Text("DownloadingCount") == "0" && window.Text("WaitingCount") == "0" && window.Text("Status01") == "Phone Disconnected" && window.Text("Status02") == "Phone Disconnected", 10000));
                    }
                }
                finally
                {
                    // Placed in finally so the socat process ends even when an assert above fails.
                    Helpers.Stop(silentPort);
                }
                lock (statuses)
                {
                    Assert.Contains("Status01:Download Completed!", statuses);
                    Assert.Contains("Status02:Download Completed!", statuses);
                    Assert.DoesNotContain(statuses, status => status.StartsWith("Status03"));
                }
                // A recorded count of 2 shows both phones were downloading at the same time.
                lock (counts)
                    Assert.Contains("2", counts);
            }
        }

        [Fact]
        public void StartWithoutDownloaderInTheFolderStartsNothing()
        {
            string folder = StandInPhone.NewFolder();
            File.Copy(Path.Combine(Helpers.Images, "partition.mbn"), Path.Combine(folder, "partition.mbn"));
            using (var window = new ShownForm<Alririo_Multiple_Download>(() => new Alririo_Multiple_Download()))
            {
                window.On(() => window.Find("ImageFolder").Text = folder);
                window.Click("button2");
                // Any second open form counts as the message. It is closed before the phone is
                // plugged in.
                Assert.True(Helpers.WaitUntil(() => window.On(() => Application.OpenForms.Count) > 1, 10000), "no message shown");
                window.On(() => { foreach (Form message in Application.OpenForms.Cast<Form>().Where(f => f != window.Form).ToArray()) message.Close(); });
                using (var phone = new StandInPhone("/dev/ttyUSB72"))
                {
                    // After 5 s the phone.sh process must still be running, meaning no reset. No
                    // downloader.bin may have been written, and the slot must still show as
                    // disconnected.
                    System.Threading.Thread.Sleep(5000);
                    Assert.False(phone.WaitForExit(0));
                    Assert.Empty(Directory.GetFiles(phone.Folder, "downloader.bin"));
                    Assert.Equal("Phone Disconnected", window.Text("Status01"));
                }
            }
        }
    }
}
