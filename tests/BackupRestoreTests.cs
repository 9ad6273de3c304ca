/*
 * Drives the NV item window through backup and restore. Run sets the image and port on the
 * window's thread, clicks a button and waits for the Status01 text. The backup is taken in one
 * window and restored from a later window, so the saved copy must outlive each window instance.
 */
using System.IO;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> The NV item window with a stand-in phone whose nv.bin the test writes
    /// </summary>
    public class BackupRestoreTests
    {
        /// <summary>
        /// If the status never appears, the InformationBoard text becomes the failure message.
        /// After the status appears, the phone.sh process must also exit, which these tests take as
        /// the phone being reset.
        /// </summary>
        private static void Run(string button, StandInPhone phone, string expected)
        {
            using (var window = new ShownForm<Alririo_Backup_and_Restore_NV_Item_Tool>(() => new Alririo_Backup_and_Restore_NV_Item_Tool()))
            {
                window.On(() =>
                {
                    window.Find("ImageFile").Text = Helpers.SampleBin;
                    window.Find("PortList").Text = phone.Port;
                });
                window.Click(button);
                Assert.True(Helpers.WaitUntil(() => window.Text("Status01") == expected, 30000), window.Text("InformationBoard"));
                Assert.True(phone.WaitForExit(10000), "phone not reset");
            }
        }

        [Fact]
        public void BackupThenRestoreBringsTheNVItemsBack()
        {
            string folder = StandInPhone.NewFolder();
            File.WriteAllText(Path.Combine(folder, "nv.bin"), "first NV items");
            using (var phone = new StandInPhone("/tmp/galtetix-nv-1", folder))
                Run("button2", phone, "Backup Completed!");
            // The second StandInPhone reuses the same port path and flash folder. The restore
            // therefore sees the changed nv.bin and must put the backed-up text back.
            File.WriteAllText(Path.Combine(folder, "nv.bin"), "changed NV items");
            using (var phone = new StandInPhone("/tmp/galtetix-nv-1", folder))
                Run("button3", phone, "Restore Completed!");
            Assert.Equal("first NV items", File.ReadAllText(Path.Combine(folder, "nv.bin")));
        }

        [Fact]
        public void RestoreWithoutBackupFails()
        {
            using (var phone = new StandInPhone("/tmp/galtetix-nv-2"))
                Run("button3", phone, "Restore Fail!");
        }
    }
}
