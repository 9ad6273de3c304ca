/*
 * Gives the binary layout of an image container's header and of its file-list entries, so raw
 * bytes can be marshalled straight into these structs. Sequential layout with one-byte packing
 * leaves no padding between fields.
 */
using System.Runtime.InteropServices;

namespace GalteTix
{   
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AMF_FileInfo
    {
        /// <summary>
        /// A fixed 128-character slot; when read, the marshaller ends the string at the first null
        /// character.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Filename;
        public uint   Address;
        public uint   Length;
        public uint   reserved1;
        public uint   reserved2;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AMF_Header
    {
       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[]  Signture;
       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public char[]  ReleaseTag;
        public uint FileListAddress;
        public uint NumbersOfOEMfile;
        public uint HeaderSize;
        public uint ImageSize;
    };
}
