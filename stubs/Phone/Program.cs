// Stand-in phone (not part of GalteTix): no phone is attached to these machines, so this program
// answers on the phone end of a pseudo-terminal cable as a phone does, first in download (DMSS)
// mode, then, after Go, as the downloader (streaming mode). Its flash is a folder of files.
// It has its own framing and CRC code, so each side checks the other.
// Usage: mono Phone.exe PHONEPORT FOLDER (stubs/phone.sh starts it with its cable).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Phone
{
    static class Program
    {
        const byte Flag = 0x7E, Escape = 0x7D;
        static SerialPort port;
        static string folder;
        static bool streaming;
        static readonly Dictionary<uint, byte> ram = new Dictionary<uint, byte>();
        static MemoryStream openImage;
        static byte openImageType;

        static int Main(string[] args)
        {
            folder = args[1];
            Directory.CreateDirectory(folder);
            if (!File.Exists(Flash("nv.bin")))
                File.WriteAllBytes(Flash("nv.bin"), Encoding.ASCII.GetBytes("NV-ITEMS OF THE STAND-IN PHONE"));
            port = new SerialPort(args[0], 115200);
            port.ReadTimeout = SerialPort.InfiniteTimeout;
            port.Open();
            var frame = new List<byte>();
            bool inFrame = false, escaped = false;
            while (true)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (IOException)
                {
                    // The host end closing and opening again can make a read fail for a moment.
                    System.Threading.Thread.Sleep(1);
                    continue;
                }
                if (b == Flag)
                {
                    if (inFrame && frame.Count >= 3 && Checks(frame) && !Handle(frame.GetRange(0, frame.Count - 2).ToArray()))
                        return 0;
                    frame.Clear();
                    inFrame = true;
                    escaped = false;
                }
                else if (inFrame && b == Escape)
                    escaped = true;
                else if (inFrame)
                {
                    frame.Add((byte)(escaped ? b ^ 0x20 : b));
                    escaped = false;
                }
            }
        }

        static string Flash(string name) { return Path.Combine(folder, name); }

        // CRC-16, reflected polynomial 0x8408, by table.
        static readonly ushort[] table = MakeTable();
        static ushort[] MakeTable()
        {
            var t = new ushort[256];
            for (int n = 0; n < 256; n++)
            {
                int v = n;
                for (int k = 0; k < 8; k++)
                    v = (v & 1) != 0 ? (v >> 1) ^ 0x8408 : v >> 1;
                t[n] = (ushort)v;
            }
            return t;
        }
        static ushort Crc(IList<byte> data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
                crc = (crc >> 8) ^ table[(crc ^ data[i]) & 0xFF];
            return (ushort)(~crc & 0xFFFF);
        }
        static bool Checks(List<byte> frame)
        {
            ushort crc = Crc(frame, frame.Count - 2);
            return frame[frame.Count - 2] == (crc & 0xFF) && frame[frame.Count - 1] == (crc >> 8);
        }

        static void Reply(params byte[] payload)
        {
            ushort crc = Crc(payload, payload.Length);
            var output = new List<byte> { Flag };
            foreach (byte b in Concat(payload, new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) }))
            {
                if (b == Flag || b == Escape)
                    output.AddRange(new[] { Escape, (byte)(b ^ 0x20) });
                else
                    output.Add(b);
            }
            output.Add(Flag);
            port.Write(output.ToArray(), 0, output.Count);
        }
        static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }
        static uint BigEndian(byte[] p, int at, int size)
        {
            uint v = 0;
            for (int i = 0; i < size; i++)
                v = (v << 8) | p[at + i];
            return v;
        }
        static void Error(uint code, string text)
        {
            Reply(Concat(new byte[] { 0x0D, (byte)code, (byte)(code >> 8), (byte)(code >> 16), (byte)(code >> 24) }, Encoding.ASCII.GetBytes(text)));
        }

        // Returns false when the phone resets and so ends.
        static bool Handle(byte[] p)
        {
            if (!streaming)
            {
                switch (p[0])
                {
                    case 0x06:
                        Reply(0x02);
                        break;
                    case 0x0F:
                        uint address = BigEndian(p, 1, 4);
                        int length = (int)BigEndian(p, 5, 2);
                        for (int i = 0; i < length; i++)
                            ram[address + (uint)i] = p[7 + i];
                        Reply(0x02);
                        break;
                    case 0x05:
                        var downloader = new List<byte>();
                        for (uint at = BigEndian(p, 1, 4); ram.ContainsKey(at); at++)
                            downloader.Add(ram[at]);
                        File.WriteAllBytes(Flash("downloader.bin"), downloader.ToArray());
                        streaming = true;
                        break;
                    default:
                        Reply(0x03, 0x00, 0x01);
                        break;
                }
                return true;
            }
            switch (p[0])
            {
                case 0x01:
                    // This stub answers every hello with 0x02 and a short ASCII text, whatever the
                    // host sent. The downloader on a real phone checks the host's magic string and
                    // version, and answers with its own magic string, protocol versions, block
                    // size and flash details.
                    Reply(Concat(new byte[] { 0x02 }, Encoding.ASCII.GetBytes("STAND-IN")));
                    break;
                case 0x17:
                    Reply(0x18);
                    break;
                case 0x19:
                    byte[] partition = new byte[p.Length - 2];
                    Array.Copy(p, 2, partition, 0, partition.Length);
                    if (File.Exists(Flash("partition.mbn")) && p[1] == 0 && Convert.ToBase64String(File.ReadAllBytes(Flash("partition.mbn"))) != Convert.ToBase64String(partition))
                        Reply(0x1A, 0x01);
                    else
                    {
                        File.WriteAllBytes(Flash("partition.mbn"), partition);
                        Reply(0x1A, 0x00);
                    }
                    break;
                case 0x1B:
                    openImage = new MemoryStream();
                    openImageType = p[1];
                    Reply(0x1C, 0x00);
                    break;
                case 0x07:
                    openImage.Position = p[1] | (p[2] << 8) | (p[3] << 16) | (p[4] << 24);
                    openImage.Write(p, 5, p.Length - 5);
                    Reply(0x08, p[1], p[2], p[3], p[4]);
                    break;
                case 0x15:
                    if (openImage == null)
                        Error(1, "no image open");
                    else
                    {
                        File.WriteAllBytes(Flash("image-" + openImageType.ToString("X2") + ".bin"), openImage.ToArray());
                        openImage = null;
                        Reply(0x16);
                    }
                    break;
                case 0x1D:
                    File.Copy(Flash("nv.bin"), Flash("nv-backup.bin"), true);
                    Reply(0x1E);
                    break;
                case 0x1F:
                    if (!File.Exists(Flash("nv-backup.bin")))
                        Error(2, "no backup");
                    else
                    {
                        File.Copy(Flash("nv-backup.bin"), Flash("nv.bin"), true);
                        Reply(0x20);
                    }
                    break;
                case 0x0B:
                    Reply(0x0C);
                    port.BaseStream.Flush();
                    return false;
                case 0x09:
                    Reply(0x0A);
                    break;
                default:
                    Error(3, "unknown command");
                    break;
            }
            return true;
        }
    }
}
