/*
 * Reads a merged image archive. The constructor parses a fixed header, then a text block holding a
 * version string, a merge time and a 32-byte key, then a table of entries giving each packed
 * file's name, address and length. Later calls reopen the archive by path each time instead of
 * holding a stream. The stored key is checked as the SHA-256 of the whole archive with the key
 * field replaced by a fixed 32-byte placeholder. Entries are found by name and read whole,
 * extracted to disk, or read in chunks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace GalteTix
{
    public class AlririoMergeFile
    {
        #region const


        /// <summary>
        /// Field widths of the text block after the header: version at 0–127, merge time at 128–191
        /// and key at 192–223. Entries therefore start at 128+64+32 = 224, and the key sits at
        /// Marshal.SizeOf(header)+192 in the file, the offset every key method seeks to.
        /// </summary>
        public const int VersionString_MaxSize = 128;
        public const int MergeTimeString_MaxSize = 64;
        public const int KeySecurity_MaxSize = 32;


        #endregion

        #region Private
        private System.IO.FileInfo FileInfo;



        #endregion

        #region Parameters

        /// <summary>
        /// Read from the first Marshal.SizeOf(header) bytes of the archive. HeaderSize spans the
        /// header, the text block and the entry table, and NumbersOfOEMfile gives the entry count.
        /// </summary>
        public AMF_Header Static_Header;

        /// <summary>
        /// Entries in file order. Lookups stop at the first name match, so a later entry with a
        /// duplicate name is never reached by name.
        /// </summary>
        public List<AMF_FileInfo> AMF_FileList = new List<AMF_FileInfo>();


        public string AlririoMergeFileName = null;
        public string VersionString;
        public string MergeTimeString;
        /// <summary>
        /// Hex form of the 32 stored key bytes: 64 uppercase characters with no separators. The
        /// hash checks produce the same form, so a plain string comparison decides them.
        /// </summary>
        public string KeySecurity;
        /// <summary>
        /// Raw key bytes as read at open time. CheckFileSecurityKey writes these back over the
        /// placeholder after hashing, so it needs them set.
        /// </summary>
        public Byte[] KeySecurity_Temp;

        public bool KeyIsPass = false;
        /// <summary>
        /// Read position shared by the chunked ReadBytes overload across all entries. It is not
        /// reset when the entry name changes, so call ClearFileOffsetToZero before reading another
        /// entry from its start.
        /// </summary>
        public long AMF_FileOffset = 0;

        /// <summary>
        /// True only when the constructor finished without an exception; otherwise ErrorMessage
        /// holds the exception text.
        /// </summary>
        public bool InitialAlririoMergeFileIsPass = false;
        public string ErrorMessage = null;
        #endregion

        public AlririoMergeFile(string FileName)
        {

            this.InitialAlririoMergeFileIsPass = false;
            System.IO.FileStream FileStream = null;
            try
            {
                this.AlririoMergeFileName = FileName;
                this.AMF_FileOffset = 0;
                this.FileInfo = new System.IO.FileInfo(FileName);
                FileStream = this.FileInfo.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);

                // The header is read at its marshalled size, and everything after it up to
                // HeaderSize is read as one buffer. If HeaderSize is not larger, the strings and
                // key stay null and the list stays empty, yet the open still counts as passed.
                int AMF_Header_Size = Marshal.SizeOf(this.Static_Header);
                byte[] AMF_Header_temp = new byte[AMF_Header_Size];

                FileStream.Read(AMF_Header_temp, 0, AMF_Header_temp.Length);

                this.Static_Header = (AMF_Header)ByteArray2Struct(AMF_Header_temp, 0, typeof(AMF_Header));

                if (((long)this.Static_Header.HeaderSize - AMF_Header_Size) > 0)
                {
                    byte[] Buffer = new byte[(long)this.Static_Header.HeaderSize - AMF_Header_Size];
                    FileStream.Read(Buffer, 0, Buffer.Length);

                    this.VersionString = byte2string(Buffer, 0, VersionString_MaxSize);
                    this.MergeTimeString = byte2string(Buffer, VersionString_MaxSize, MergeTimeString_MaxSize);
                    this.KeySecurity_Temp = new byte[KeySecurity_MaxSize];
                    // The key bytes start at 192 = 128 + 64 inside the buffer. A buffer shorter
                    // than 224 bytes makes this copy throw, which lands in the catch and leaves
                    // the pass flag false.
                    Array.Copy(Buffer, 192, this.KeySecurity_Temp, 0, KeySecurity_MaxSize);
                    this.KeySecurity = ByteArray2HexString(Buffer, 192, KeySecurity_MaxSize);

                    int FileSizeMark = 224;
                    // Entries follow each other without gaps. With entry size s, entry i starts at
                    // 224 + i × s, so the third entry starts at 224 + 2s.
                    for (int i = 0; i < this.Static_Header.NumbersOfOEMfile; i++)
                    {
                        AMF_FileInfo TempFileInfo = (AMF_FileInfo)ByteArray2Struct(Buffer, FileSizeMark, typeof(AMF_FileInfo));
                        FileSizeMark += Marshal.SizeOf(TempFileInfo);
                        this.AMF_FileList.Add(TempFileInfo);
                    }

                }

                this.InitialAlririoMergeFileIsPass = true;

            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
            }
            finally
            {
                // Closed however the header turns out, so the archive is not left open.
                if (FileStream != null)
                {
                    FileStream.Flush();
                    FileStream.Close();
                }
            }

        }
        /// <summary> Convert Byte[] to Structure
        /// </summary>
        private object ByteArray2Struct(byte[] data, int offset, Type type)
        {
            object obj;
            // Pinning stops the garbage collector from moving the array while PtrToStructure
            // copies out of it through a raw address. The caller must leave Marshal.SizeOf(type)
            // bytes after offset.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr ptr2 = Marshal.UnsafeAddrOfPinnedArrayElement(data, offset);
            obj = Marshal.PtrToStructure(ptr2, type);
            handle.Free();
            return obj;
        }
        /// <summary> Byte[] change to string
        /// </summary>
        private string byte2string(byte[] data, int offset, int size)
        {
            // Decodes the whole fixed-width field and drops every NUL, not only the trailing
            // padding.
            return Encoding.ASCII.GetString(data, offset, size).Replace("\0", "");
        }
        /// <summary> Byte[] change to Hex
        /// </summary>
        private string ByteArray2HexString(byte[] data, int offset, int size)
        {
            // BitConverter gives uppercase pairs joined by dashes, so bytes 0x0A, 0xFF become
            // "0A-FF" and then "0AFF". 32 bytes give 64 characters.
            string str = BitConverter.ToString(data, offset, size).Replace("-", string.Empty);
            return str;
        }

        /// <summary>
        /// Verifies the key by editing the archive in place: the placeholder is written into the
        /// key field, the whole file is hashed, and the saved key bytes are written back before
        /// comparing. This needs a successful open with a full text block, because it writes
        /// KeySecurity_Temp. While it runs, the file on disk holds the placeholder.
        /// </summary>
        public bool CheckFileSecurityKey()
        {
            bool KeyPass = false; //(WDT---Flag)

            System.IO.FileStream fileStream = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            fileStream.Seek(Marshal.SizeOf(this.Static_Header) + VersionString_MaxSize + MergeTimeString_MaxSize, SeekOrigin.Begin);
            byte[] Temp_String = System.Text.Encoding.ASCII.GetBytes("ACERACERACERACERACERACERACERACER");
            fileStream.Write(Temp_String, 0, Temp_String.Length);
            fileStream.Flush();
            fileStream.Close();


            fileStream = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            SHA256Managed systemSecurityManged = new SHA256Managed();
            // The stream was just reopened, so its position is 0 and the hash covers the whole
            // archive with the placeholder in place.
            byte[] sumSHA = systemSecurityManged.ComputeHash(fileStream);
            string KeySecurity_temp = BitConverter.ToString(sumSHA).Replace("-", string.Empty);



            fileStream.Seek(Marshal.SizeOf(this.Static_Header) + VersionString_MaxSize + MergeTimeString_MaxSize, SeekOrigin.Begin);
            // The original key bytes are restored before any comparison, so the key field is back
            // to its opened content whether or not the hash matches.
            fileStream.Write(this.KeySecurity_Temp, 0, this.KeySecurity_Temp.Length);
            fileStream.Flush();
            fileStream.Close();

            this.KeyIsPass = false;

            if (String.Compare(this.KeySecurity, KeySecurity_temp) == 0)
            {
                this.KeyIsPass = true;
                KeyPass = true; //(WDT---Flag)
            }
            else
            {
                this.KeyIsPass = false;
                KeyPass = false; //(WDT---Flag)
            }

            // On a match, the key field is read back to confirm the restore. If those bytes differ
            // from KeySecurity, a fixed 32-byte marker is written there and the result is false.
            if (this.KeyIsPass == true)
            {
                byte[] temp_KeySecurity = new byte[KeySecurity_MaxSize];


                fileStream = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                fileStream.Seek(Marshal.SizeOf(this.Static_Header) + VersionString_MaxSize + MergeTimeString_MaxSize, SeekOrigin.Begin);
                fileStream.Read(temp_KeySecurity, 0, KeySecurity_MaxSize);

                string ReadToKeySecurity = ByteArray2HexString(temp_KeySecurity, 0, temp_KeySecurity.Length);
                fileStream.Close();

                if (String.Compare(this.KeySecurity, ReadToKeySecurity) == 0)
                {
                    this.KeyIsPass = true;
                    KeyPass = true; //(WDT---Flag)
                }
                else
                {
                    fileStream = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                    fileStream.Seek(Marshal.SizeOf(this.Static_Header) + VersionString_MaxSize + MergeTimeString_MaxSize, SeekOrigin.Begin);
                    byte[] Error_Str = System.Text.Encoding.ASCII.GetBytes("ERRORERRORERRORERRORERRORERROR!!");
                    fileStream.Write(Error_Str, 0, Error_Str.Length);
                    fileStream.Flush();
                    fileStream.Close();

                    this.KeyIsPass = false;
                    KeyPass = false; //(WDT---Flag)

                }
            }
            return KeyPass;
        }

        /// <summary>
        /// Checks the same hash without touching the archive. A copy named with ".tmp" appended
        /// gets the placeholder in its key field, is hashed from position 0, and is then deleted.
        /// If the archive path no longer exists, the result is false without any hashing. An
        /// existing file with the .tmp name is overwritten and then deleted.
        /// </summary>
        public bool CheckFileKey()
        {
            bool isPass = false;
            if (System.IO.File.Exists(this.AlririoMergeFileName) == true)
            {
                String ReleaseFileName = AlririoMergeFileName + ".tmp";

                // 複製檔案到release file
                FileInfo.CopyTo(ReleaseFileName, true);

                FileStream fsReleaseFile = new System.IO.FileStream(ReleaseFileName, System.IO.FileMode.Open, System.IO.FileAccess.Write);

                fsReleaseFile.Seek(Marshal.SizeOf(this.Static_Header) + VersionString_MaxSize + MergeTimeString_MaxSize, SeekOrigin.Begin);

                byte[] bEmptyKey = System.Text.Encoding.ASCII.GetBytes("ACERACERACERACERACERACERACERACER");

                fsReleaseFile.Write(bEmptyKey, 0, bEmptyKey.Length);
                fsReleaseFile.Flush();
                fsReleaseFile.Close();

                FileStream fsReadReleaseFile = new System.IO.FileStream(ReleaseFileName, System.IO.FileMode.Open);

                SHA256Managed sha256 = new SHA256Managed();
                byte[] sha256Hash = sha256.ComputeHash(fsReadReleaseFile);
                string ReleaseKey = BitConverter.ToString(sha256Hash).Replace("-", string.Empty);

                if (String.Compare(this.KeySecurity, ReleaseKey) == 0)
                {
                    isPass = true;
                }
                else
                {
                    isPass = false;
                }
                fsReadReleaseFile.Close();

                System.IO.File.Delete(ReleaseFileName);
            }
            return isPass;
        }

        /// <summary>
        /// Writes every entry to disk. The output path is StoreFilePath with the entry name
        /// appended directly, so StoreFilePath normally ends in a separator; otherwise its last
        /// part acts as a name prefix inside its parent folder. Returns true whenever the loop
        /// completes.
        /// </summary>
        public bool ExtractingAllFiles(string StoreFilePath)
        {
            System.IO.FileStream FileTemp = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

            string ExtractionFolder = GetExtractionFolder(StoreFilePath);

            foreach (AMF_FileInfo fileInfo in AMF_FileList)
            {
                string OutputPath = Path.GetFullPath(StoreFilePath + fileInfo.Filename);
                // Skips entries whose full path leaves the extraction folder or names the folder
                // itself. With folder "C:\out\", "a.bin" gives "C:\out\a.bin" and is written,
                // while "..\a.bin" gives "C:\a.bin" and is skipped.
                if (!OutputPath.StartsWith(ExtractionFolder, StringComparison.OrdinalIgnoreCase) || OutputPath.Length <= ExtractionFolder.Length)
                {
                    continue;
                }

                // FileMode.Create replaces an existing file, so a later entry with the same name
                // overwrites an earlier one.
                FileStream outfile = new FileStream(OutputPath, FileMode.Create);
                BinaryWriter outfileWriter = new BinaryWriter(outfile);

                FileTemp.Seek(fileInfo.Address, System.IO.SeekOrigin.Begin);

                byte[] FileB = new byte[fileInfo.Length];
                // The whole entry is held in memory, and the int cast limits one read to
                // int.MaxValue bytes.
                FileTemp.Read(FileB, 0, (int)fileInfo.Length);


                outfileWriter.Write(FileB, 0, FileB.Length);
                outfileWriter.Flush();
                outfileWriter.Close();

            }
            FileTemp.Close();

            return true;
        }

        /// <summary> Folder that the extracted files are written into
        /// </summary>
        private static string GetExtractionFolder(string StoreFilePath)
        {
            string FullPath = Path.GetFullPath(string.IsNullOrEmpty(StoreFilePath) ? "." + Path.DirectorySeparatorChar : StoreFilePath);
            // A trailing separator marks a folder, which is used as is. Otherwise the last segment
            // is taken as a name prefix and its parent is used, so "C:\out\img_" gives "C:\out".
            string Folder = FullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? FullPath : (Path.GetDirectoryName(FullPath) ?? FullPath);
            // Appending the separator keeps the prefix test from accepting a sibling such as
            // "C:\outer" for the folder "C:\out".
            if (!Folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                Folder += Path.DirectorySeparatorChar;
            }
            return Folder;
        }


        /// <summary>
        /// Reads an entry in chunks from the shared AMF_FileOffset, which advances by the bytes
        /// taken. A 1000-byte entry read with ReadSize 400 gives 400, 400 and 200 bytes, then empty
        /// arrays. Past the end, Data stays null but the result is still true; false means only
        /// that no entry has that name.
        /// </summary>
        public bool ReadBytes(string FileName, out Byte[] Data, int ReadSize)
        {

            bool FindFile = false;
            Data = null;



            foreach (AMF_FileInfo fileInfo in this.AMF_FileList)
            {
                // Uppercasing both sides makes the match ignore case, and the first match ends the
                // search.
                if (fileInfo.Filename.ToUpper() == FileName.ToUpper())
                {
                    System.IO.FileStream FileTemp;


                    FileTemp = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    FileTemp.Seek(fileInfo.Address + AMF_FileOffset, System.IO.SeekOrigin.Begin);

                    long RemainLength = fileInfo.Length - AMF_FileOffset;

                    if (RemainLength >= 0)
                    {
                        if (RemainLength >= ReadSize)
                        {
                            Data = new byte[ReadSize];
                            FileTemp.Read(Data, 0, ReadSize);
                            AMF_FileOffset += ReadSize;
                        }
                        else
                        {
                            Data = new byte[RemainLength];
                            FileTemp.Read(Data, 0, (int)RemainLength);
                            AMF_FileOffset += RemainLength;
                        }
                    }

                    FileTemp.Close();



                    FindFile = true;


                    break;
                }
            }

            return FindFile;
        }

        /// <summary>
        /// Same chunked read, but from a caller-given DataPointer, leaving AMF_FileOffset
        /// untouched. DataPointer is passed by value, so its increments stay local; the caller must
        /// advance its own pointer by Data.Length.
        /// </summary>
        public bool ReadBytes(string FileName, out Byte[] Data, int ReadSize, long DataPointer)
        {

            bool FindFile = false;
            Data = null;

            foreach (AMF_FileInfo fileInfo in this.AMF_FileList)
            {
                if (fileInfo.Filename.ToUpper() == FileName.ToUpper())
                {
                    System.IO.FileStream FileTemp;


                    FileTemp = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    FileTemp.Seek(fileInfo.Address + DataPointer, System.IO.SeekOrigin.Begin);

                    long RemainLength = fileInfo.Length - DataPointer;

                    if (RemainLength >= 0)
                    {
                        if (RemainLength >= ReadSize)
                        {
                            Data = new byte[ReadSize];
                            FileTemp.Read(Data, 0, ReadSize);
                            DataPointer += ReadSize;
                        }
                        else
                        {
                            Data = new byte[RemainLength];
                            FileTemp.Read(Data, 0, (int)RemainLength);
                            DataPointer += RemainLength;
                        }
                    }

                    FileTemp.Close();
                    FindFile = true;
                    break;
                }
            }

            return FindFile;
        }
        /// <summary>
        /// Reads the whole entry regardless of AMF_FileOffset. Data stays null when no entry has
        /// the name.
        /// </summary>
        public bool ReadAllBytes(string FileName, out Byte[] Data)
        {
            Data = null;
            bool FindFile = false;
            foreach (AMF_FileInfo fileInfo in this.AMF_FileList)
            {
                if (fileInfo.Filename.ToUpper() == FileName.ToUpper())
                {
                    System.IO.FileStream FileTemp;

                    FileTemp = this.FileInfo.Open(FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    FileTemp.Seek(fileInfo.Address, System.IO.SeekOrigin.Begin);
                    Data = new Byte[fileInfo.Length];
                    FileTemp.Read(Data, 0, (int)fileInfo.Length);
                    FileTemp.Close();
                    FindFile = true;
                    break;
                }
            }
            return FindFile;
        }

        public void ClearFileOffsetToZero()
        {
            this.AMF_FileOffset = 0;
        }

        /// <summary>
        /// Returns false both for an unknown name and for a zero-length entry, with FileSize 0 in
        /// each case.
        /// </summary>
        public bool GetFileSize(string FileName, out UInt32 FileSize)
        {
            bool FindFile = false;
            FileSize = 0;
            foreach (AMF_FileInfo fileInfo in AMF_FileList)
            {
                if (fileInfo.Filename.ToUpper() == FileName.ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        FileSize = fileInfo.Length;
                        FindFile = true;
                    }
                    break;
                }
            }

            return FindFile;
        }

        /// <summary>
        /// Clears every flag, then sets one for each listed name present with a non-zero length,
        /// with names matched without case. Names not in the list are ignored. The result is true
        /// only when both the partition table and the NPRG8650 entry are present; the other images
        /// are optional.
        /// </summary>
        public bool GetImageSelection(ref StaticInformation.ImageSelectionInformation ISI)
        {
            bool IsPass = false;

            ISI.PartitionTable = false;
            ISI.NPRG8650 = false;
            ISI.ENPRG8650 = false;
            ISI.DBL = false;
            ISI.FSBL = false;
            ISI.OSBL = false;
            ISI.AMSS = false;
            ISI.DSP1 = false;
            ISI.APPSBOOT = false;
            ISI.FLASH = false;
            ISI.EXTROM = false;



            foreach (AMF_FileInfo fileInfo in AMF_FileList)
            {


                if (fileInfo.Filename.ToUpper() == "partition.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.PartitionTable = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "NPRG8650.hex".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.NPRG8650 = true;
                    }
                }

                else if (fileInfo.Filename.ToUpper() == "ENPRG8650.hex".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.ENPRG8650 = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "dbl.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.DBL = true;
                    }
                }

                else if (fileInfo.Filename.ToUpper() == "fsbl.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.FSBL = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "osbl.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.OSBL = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "amss.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.AMSS = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "dsp1.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.DSP1 = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "appsboot.mbn".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.APPSBOOT = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "FLASH.bin".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.FLASH = true;
                    }
                }
                else if (fileInfo.Filename.ToUpper() == "EXTROM.bin".ToUpper())
                {
                    if (fileInfo.Length != 0)
                    {
                        ISI.EXTROM = true;
                    }
                }
            }

            if (ISI.PartitionTable == true && ISI.NPRG8650 == true)
            {
                IsPass = true;
            }

            return IsPass;

        }
    }
}
