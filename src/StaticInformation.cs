/*
 * Process-wide state shared between the tool windows: value types describing a device, its
 * on-screen controls and the images chosen for it, plus static device lists and a lock object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


namespace GalteTix
{
    public static class StaticInformation
    {
        public static int DeviceCount = 0;

        public struct UI_Object
        {
            public Label PortName;
            public Label Status;
            public ProgressBar DownloadingProgress;
            public Label Percentage;
            public Label InformationBoard;
            public Button CancelButton;
        }
        /// <summary>
        /// This is a value type, so reading an item from DownloadingList or WaitingList gives a
        /// copy. A changed field must be stored back into the list.
        /// </summary>
        public struct USBDevice_info
        {
            public string USBPortID;
            public string PortName;
            public bool IsDLmode;
            public bool IsFTMmode;
            public uint ComportNumber;
            public int PlugInCount;
        }

       public struct DeviceInfoInput
        {
            public USBDevice_info Deviceinfo;
            public UI_Object UI;
            public string ImagePath;
            public ImageSelectionInformation ImageSelection;
            public string AlririoBackupNVFFile;
            public Byte[] SFIS_Data_SerialNumber;
        }

        /// <summary>
        /// Filled by AlririoMergeFile.GetImageSelection. Each flag is true when the archive holds a
        /// non-empty entry with the matching name.
        /// </summary>
        public struct ImageSelectionInformation
        {
            public bool PartitionTable;
            public bool NPRG8650;
            public bool ENPRG8650;
            public bool DBL;
            public bool FSBL;
            public bool OSBL;
            public bool AMSS;
            public bool APPSBOOT;
            public bool FLASH;
            public bool DSP1;
            public bool EXTROM;
        }


        /// <summary>
        /// The images a tool programs, in the order of ImageSelectionInformation, and the type
        /// that opens each one.
        /// </summary>
        public static readonly string[] ImageNames = { "dbl.mbn", "fsbl.mbn", "osbl.mbn", "amss.mbn", "appsboot.mbn", "FLASH.bin", "dsp1.mbn", "EXTROM.bin" };
        /// <summary>
        /// Parallel to ImageNames: index i in each array describes the same image. An added image
        /// needs an entry at the same position in both arrays.
        /// </summary>
        public static readonly StreamingDL_Process.OpenMultiImageType[] ImageTypes =
        {
            StreamingDL_Process.OpenMultiImageType.DBL, StreamingDL_Process.OpenMultiImageType.FSBL,
            StreamingDL_Process.OpenMultiImageType.OSBL, StreamingDL_Process.OpenMultiImageType.AMSS_MODEM,
            StreamingDL_Process.OpenMultiImageType.APPSBOOT, StreamingDL_Process.OpenMultiImageType.FLASH,
            StreamingDL_Process.OpenMultiImageType.DSP1, StreamingDL_Process.OpenMultiImageType.EXTROM
        };

        public static List<USBDevice_info> DownloadingList = new List<USBDevice_info>();
        public static List<USBDevice_info> WaitingList = new List<USBDevice_info>();

        /// <summary>
        /// List&lt;T&gt; is not safe for concurrent use, so threads that change the shared lists
        /// need one common lock, such as this object.
        /// </summary>
        public static object thisLock = new Object(); 

    }
}
