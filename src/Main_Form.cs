/*
 * Names the tool's program variants, the ways an image can be obtained, the result codes for each
 * update stage, and the step states of four procedures: the overall update, image initialization,
 * the reset application hand-off and streaming programming. All are int-backed enums, so a
 * member's integer comes from its position unless it is assigned explicitly.
 */
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.NetworkInformation;



namespace GalteTix
{
    /// <summary>
    /// Values are assigned explicitly, so reordering members leaves their integers unchanged; a new
    /// variant needs its own unused number.
    /// </summary>
    enum ProgramApplication
    {
        Alririo_Multiple_Download_Tool = 0,
        Alririo_Single_Download_Tool = 1,
        CysaLin = 2,
        CysaLins = 3,
        Alririo_Backup_Restore_NV_Item_Tool = 4
    }

    /// <summary>
    /// Numbered implicitly in declaration order: ViaSFIS is 0, FromCurrentDirectory is 1 and
    /// ByLocalToSelect is 2.
    /// </summary>
    enum GetImageMethod { ViaSFIS, FromCurrentDirectory, ByLocalToSelect }

    /// <summary>
    /// Pass is the first member, so it equals 0, the default of an unset ErrorCodeList. Every other
    /// code is numbered by position, so inserting a member shifts every later value; for example,
    /// one placed before ConnectionError would move it from 1 to 2.
    /// </summary>
    enum ErrorCodeList
    {
        /* ==================同步軟體==================*/
        Pass,
        /// <summary>
        /// The codes up to CeRegQueryValueExError cover the device connection and its registry open
        /// and query calls, ahead of the update-stage group.
        /// </summary>
        ConnectionError,
        CeRegOpenKeyExError,
        CeRegQueryValueExError,
        /* ==================EUU==================*/
        SKU_incompatible,
        ReadImageVersionFileNotFound,
        AlririoBinNotFound,
        AlririoBinInitializeFail,
        AlririoResetApplicationFileNotFound,
        AlririoResetApplicationSendCeWriteFileToPhoneFail,
        AlririoResetApplicationCreateFileByPhoneFail,
        AlririoResetApplicationWriteFileByPhoneFail,
        AlririoResetApplicationRunProcessByPhoneFail,
        UpdateCancelByUser,
        AlririoResetApplicationResponseIsCancelUpdate,
        AlririoResetApplicationResponseIsTimeout,
        AlririoResetApplicationResponseIsInitValue,
        /// <summary>
        /// From here codes are grouped by stage prefix, starting with the DMSS and streaming mode
        /// checks, each split into port closed, write exception, read exception and retries
        /// exhausted.
        /// </summary>
        WorkerProcessDMSSSerialPortOpenException,
        CheckDeviceIsDMSSModeSerialPortIsClosed,
        CheckDeviceIsDMSSModeSerialPortWriteException,
        CheckDeviceIsDMSSModeSerialPortReadException,
        CheckDeviceIsDMSSModeSendNOPCMDOverRetry,
        CheckDeviceIsStreamingModeSerialPortIsClosed,
        CheckDeviceIsStreamingModeSerialPortWriteException,
        CheckDeviceIsStreamingModeSerialPortReadException,
        CheckDeviceIsStreamingModeSendHelloCMDOverRetry,
        CheckDeviceModeError,
        InitializeAlririoMergeFileIsFail,
        CheckAlririoBinSecurityKeyFail,        
        DownloaderFileNotFoundInAlririoBin,
        /// <summary>
        /// Downloader transfer failures: timeouts, a lost connection, serial IO exceptions and
        /// retries exhausted while sending data or the go command.
        /// </summary>
        SendDownloaderToSlowlyTimeout,
        SendDownloaderNotConnection,
        SendDownloaderConnectionException,
        SendDownloaderSendDataOverRetry,
        SendDownloaderSendGoSerialIOException,
        SendDownloaderReadGoSerialIOException,
        SendDownloaderSendGoOverRetry,
        SendDownloaderSendDataSerialIOException,
        SendDownloaderProcessIsFail,
        GetNewUSBInfoAfterDownloaderLoadedTimeout,
        /// <summary>
        /// Streaming codes follow the command order hello, security mode, partition table, then
        /// per-image open, data and close. The RSPStatus members name the reasons the device gave
        /// for refusing.
        /// </summary>
        ProgrammingStreamingInitializeImageCheckDeviceSerialPortIsClosed,
        ProgrammingStreamingInitializeImageSendHelloCMDOverRetry,
        ProgrammingStreamingInitializeImageSendHelloCMDSerialPortWriteException,
        ProgrammingStreamingInitializeImageSendHelloCMDSerialPortReadException,
        ProgrammingStreamingInitializeImageSendSecurityModeCMDSerialPortWriteException,
        ProgrammingStreamingInitializeImageSendSecurityModeCMDSerialPortReadException,
        ProgrammingStreamingInitializeImageSendSecurityModeoCMDOverRetry,
        ProgrammingStreamingCheckPartitionNotFoundInAlririoBin,
        ProgrammingStreamingCheckPartitionReadFileSizeIsFail,
        ProgrammingStreamingCheckPartitionSerialPortIsClosed,
        ProgrammingStreamingInitializeImageSendPartitionTableSerialPortWriteException,
        ProgrammingStreamingInitializeImageSendPartitionTableSerialPortReadException,
        ProgrammingStreamingInitializeImageSendPartitionTableOverRetry,
        ProgrammingStreamingInitializeImageSendPartitionTableRSPStatusNotSupport,
        ProgrammingStreamingInitializeImageSendPartitionTableRSPStatusPartitionTableDifferent,
        ProgrammingStreamingInitializeImageSendPartitionTableRSPStatusPartitionTableFormatNotRecognized,
        ProgrammingStreamingInitializeImageSendPartitionTableRSPStatusPartitionTableEraseOperationFailed,
        ProgrammingStreamingCheckPartitionCheckFileSizeIsFail,
        ProgrammingStreamingSingleImageCheckDeviceSerialPortIsClosed,
        ProgrammingStreamingSingleImageSendOpenMultiImageCMDSerialPortWriteException,
        ProgrammingStreamingSingleImageSendOpenMultiImageCMDSerialPortReadException,
        ProgrammingStreamingSingleImageSendOpenMultiImageOverRetry,
        ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusNotSupport,
        ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusPayloadLengthExceededFail,
        ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusNoPayloadExpectedFail,
        ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusPayloadRequiredFail,
        ProgrammingStreamingSingleImageSendOpenMultiImageRSPStatusBack0WriteProtectedFail,
        ProgrammingStreamingSingleImageSendCurrentDataNotFoundInAlririoBin,
        ProgrammingStreamingSingleImageSendCurrentDataToDeviceSerialPortWriteException,
        ProgrammingStreamingSingleImageSendCurrentDataToDeviceSerialPortReadException,
        ProgrammingStreamingSingleImageSendCurrentDataToDeviceReceiveRSPTimeout,
        ProgrammingStreamingSingleImageSendCloseCMDSerialPortWriteException,
        ProgrammingStreamingSingleImageSendCloseCMDSerialPortReadException,
        ProgrammingStreamingSingleImageSendCloseOverRetry,
        ProgrammingStreamingSingleImageCheckCurrentFileSizeFailByAlririoBin,
        /// <summary>
        /// The remaining codes cover missing partition or downloader files, the reset command,
        /// opening the port for the go command, and the model name and version string checks.
        /// </summary>
        CheckPartitionFileAndDownloaderFileByAlririoIsNotFound,
        SendResetDeviceToDeviceSerialPortIsClosed,
        SendResetDeviceToDeviceSerialPortWriteException,
        SendResetDeviceToDeviceSerialPortReadException,
        SendResetDeviceToDeviceSendResetCMDOverRetry,
        SendDownloaderSendGoCMDToOpenSerialPortException,
        CheckDeviceModelNameIncompatible,
        AlririoImageVersionStringFormatMistake

    };

    /// <summary>
    /// Top-level update states, Welcome (0) through ExitProcedure (7). The names trace
    /// confirmation, the reset into download mode, the reset app's response and programming.
    /// </summary>
    enum EUU_Procedure_Step
    {
        Welcome,
        ConfirmUpdateProcedurre,
        SendResetToDownloadMode,
        CheckResetAPResponse,
        ProgrammingImage,
        ProgramCompleted,
        OccuredError,
        ExitProcedure
    };

    /// <summary>
    /// Image initialization states: the connection check comes first, and the device and image SKUs
    /// are both read before CheckSKU.
    /// </summary>
    enum InitializeImage_Procedure_Step
    {
        CheckActiveSync,
        ReadDeviceSKU,
        ReadImageSKU,
        CheckSKU,
        CheckCompleted,
        OccuredError
    };

    /// <summary>
    /// States for handing the reset application to the phone: check the connection and the file,
    /// create and write the file on the phone, then run it.
    /// </summary>
    enum SendResetAP_Procedure_Step
    {
        CheckActiveSyncConnection,
        CheckResetApFile,
        GetCeCreateFileFromPhone,
        SendCeWriteFileToPhone,
        RunResetApFromPhone,
        SuccessfulCompleted,
        OccuredError
    };

    /// <summary>
    /// Streaming programming states, mostly in Send/Receive pairs, so each command has its own
    /// state for waiting on the device's response.
    /// </summary>
    enum ProgrammingImages_Procedure_Step
    {
        CheckConnection,
        SendStreamingHelloCMD,
        ReceiveStreamingHelloRSP,
        SendStreamingSecurityModeCMD,
        ReceiveStreamingSecurityModeRSP,
        SendPartitionTableCMD,
        ReceivePartitionTableRSP,
        SendOpenMultiImageCMD,
        ReceviceOpenMultiRSP,
        SendCloseImageCMD,
        ReceviceCloseImageRSP,
        SendCurrentData,
        ReveiceCurrentDataRSP,
        SendResetDeviceCMD,
        ReceiveResetDeviceRSP,
        /// <summary>
        /// OccuredError comes before Completed, so Completed has the highest value (16) and the
        /// error state is 15.
        /// </summary>
        OccuredError,
        Completed
    };

}//namespace GalteTix
