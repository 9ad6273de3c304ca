/*
 * Builds merge files with WriteBin and checks AlririoMergeFile against them. The tests cover
 * header fields and the file list, the SHA-256 key over the whole file, extraction into a folder,
 * chunked and whole reads by name, and image selection. WriteSampleBin gives three entries; other
 * tests pass their own, such as a name leading out of the folder or a set without the downloader.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> AlririoMergeFile on a small .bin written in the layout of DESIGN.md
    /// </summary>
    public class MergeFileTests
    {
        /// <summary>
        /// Partition is 15 bytes. Downloader is 28 bytes: one data record of one byte and an end
        /// record. Dbl holds the values 0 to 249, so every offset within a chunk can be told apart.
        /// </summary>
        private static readonly byte[] Partition = Encoding.ASCII.GetBytes("partition table");
        private static readonly byte[] Downloader = Encoding.ASCII.GetBytes(":0100000055AA\r\n:00000001FF\r\n");
        private static readonly byte[] Dbl = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Produces ASCII text padded with zero bytes to a fixed width. Text longer than size makes
        /// GetBytes throw.
        /// </summary>
        private static byte[] Field(string text, int size)
        {
            byte[] field = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, text.Length, field, 0);
            return field;
        }

        /// <summary> Header, version, merge time, key, file list, then the files
        /// </summary>
        public static string WriteBin(params Tuple<string, byte[]>[] files)
        {
            // The header is 256 bytes plus 144 per list entry: 128 name bytes, then the offset,
            // the length and two zero words. For the sample's three files headerSize is 688, so
            // the offsets are 688, 703 and 731 and the total size is 981.
            int headerSize = 256 + 144 * files.Length;
            var list = new MemoryStream();
            var body = new MemoryStream();
            foreach (var file in files)
            {
                list.Write(Field(file.Item1, 128), 0, 128);
                foreach (int value in new[] { headerSize + (int)body.Length, file.Item2.Length, 0, 0 })
                    list.Write(BitConverter.GetBytes(value), 0, 4);
                body.Write(file.Item2, 0, file.Item2.Length);
            }
            var bin = new MemoryStream();
            bin.Write(Field("AMF", 4), 0, 4);
            bin.Write(Field("TEST", 12), 0, 12);
            // The fields add up to 4 + 12 + 16 + 128 + 64 + 32 = 256 bytes, which matches the
            // first value written. This puts the 32 key bytes at offset 224.
            foreach (int value in new[] { 256, files.Length, headerSize, headerSize + (int)body.Length })
                bin.Write(BitConverter.GetBytes(value), 0, 4);
            bin.Write(Field("TEST 2.0.1", 128), 0, 128);
            bin.Write(Field("2026-12-01 08:30:00", 64), 0, 64);
            bin.Write(Encoding.ASCII.GetBytes("ACERACERACERACERACERACERACERACER"), 0, 32);
            list.WriteTo(bin);
            body.WriteTo(bin);
            byte[] bytes = bin.ToArray();
            // The SHA-256 of the whole file, taken with the 32 bytes written above in place,
            // overwrites those bytes at offset 224. The stored key therefore depends on every byte
            // of the bin.
            Array.Copy(new SHA256Managed().ComputeHash(bytes), 0, bytes, 224, 32);
            string path = Path.Combine(StandInPhone.NewFolder(), "test.bin");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static string WriteSampleBin()
        {
            return WriteBin(Tuple.Create("partition.mbn", Partition), Tuple.Create("NPRG8650.hex", Downloader), Tuple.Create("dbl.mbn", Dbl));
        }

        [Fact]
        public void HeaderIsReadAndTheKeyChecksUntilOneByteChanges()
        {
            string path = WriteSampleBin();
            byte[] original = File.ReadAllBytes(path);
            var AMF = new AlririoMergeFile(path);
            Assert.True(AMF.InitialAlririoMergeFileIsPass);
            Assert.Equal(3u, AMF.Static_Header.NumbersOfOEMfile);
            Assert.Equal("TEST 2.0.1", AMF.VersionString);
            Assert.Equal("2026-12-01 08:30:00", AMF.MergeTimeString);
            Assert.Equal(new[] { "partition.mbn", "NPRG8650.hex", "dbl.mbn" }, AMF.AMF_FileList.Select(f => f.Filename));
            Assert.Equal(new uint[] { 15, 28, 250 }, AMF.AMF_FileList.Select(f => f.Length));
            Assert.True(AMF.CheckFileSecurityKey());
            Assert.True(AMF.CheckFileKey());
            // The key checks must only read: the file has to stay byte for byte as written.
            Assert.Equal(original, File.ReadAllBytes(path));

            // Flipping the lowest bit of the last byte, which lies inside dbl.mbn, must make both
            // key checks fail.
            original[original.Length - 1] ^= 0x01;
            File.WriteAllBytes(path, original);
            AMF = new AlririoMergeFile(path);
            Assert.False(AMF.CheckFileSecurityKey());
            Assert.False(AMF.CheckFileKey());
        }

        [Fact]
        public void ExtractingAllFilesWritesEveryFileInsideTheFolderOnly()
        {
            // The second entry's name leads out of the extraction folder. The call must still
            // report true while writing only dbl.mbn.
            string path = WriteBin(Tuple.Create("dbl.mbn", Dbl), Tuple.Create("../climbs-out.bin", Partition));
            string folder = Path.Combine(Path.GetDirectoryName(path), "extracted");
            Directory.CreateDirectory(folder);
            Assert.True(new AlririoMergeFile(path).ExtractingAllFiles(folder + Path.DirectorySeparatorChar));
            Assert.Equal(Dbl, File.ReadAllBytes(Path.Combine(folder, "dbl.mbn")));
            Assert.Single(Directory.GetFiles(folder));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(path), "climbs-out.bin")));
        }

        [Fact]
        public void ReadBytesReadsOnFromWhereItStoppedAndReadAllBytesFromTheStart()
        {
            var AMF = new AlririoMergeFile(WriteSampleBin());
            byte[] data;
            // Names match without regard to case, and each call continues from where the previous
            // one stopped. The reads return 100, 100 and then the last 50 of 250 bytes, followed
            // by an empty read that still returns true.
            Assert.True(AMF.ReadBytes("DBL.MBN", out data, 100));
            Assert.Equal(Dbl.Take(100), data);
            Assert.True(AMF.ReadBytes("dbl.mbn", out data, 100));
            Assert.Equal(Dbl.Skip(100).Take(100), data);
            Assert.True(AMF.ReadBytes("dbl.mbn", out data, 100));
            Assert.Equal(Dbl.Skip(200), data);
            Assert.True(AMF.ReadBytes("dbl.mbn", out data, 100));
            Assert.Empty(data);
            Assert.True(AMF.ReadAllBytes("dbl.mbn", out data));
            Assert.Equal(Dbl, data);
            Assert.False(AMF.ReadBytes("amss.mbn", out data, 100));

            uint size;
            Assert.True(AMF.GetFileSize("dbl.mbn", out size));
            Assert.Equal(250u, size);
            Assert.False(AMF.GetFileSize("amss.mbn", out size));
        }

        [Fact]
        public void ImageSelectionNeedsTheDownloaderAndThePartitionTable()
        {
            var ISI = new StaticInformation.ImageSelectionInformation();
            // ISI is reused. The second call must overwrite the NPRG8650 flag set by the first,
            // and must return false when the bin has no downloader.
            Assert.True(new AlririoMergeFile(WriteSampleBin()).GetImageSelection(ref ISI));
            Assert.True(ISI.DBL && ISI.PartitionTable && ISI.NPRG8650 && !ISI.AMSS);

            var AMF = new AlririoMergeFile(WriteBin(Tuple.Create("partition.mbn", Partition), Tuple.Create("dbl.mbn", Dbl)));
            Assert.False(AMF.GetImageSelection(ref ISI));
            Assert.True(ISI.DBL && !ISI.NPRG8650);
        }
    }
}
