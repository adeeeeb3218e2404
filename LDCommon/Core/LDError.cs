namespace BrireTo.SelmeVex.LDCommon.Core
{
    /// <summary>
    /// Result codes of the meter commands. The HttpLD helper returns them as "ResultCode" in its JSON
    /// replies, and the meter's own socket protocol answers 0 for success, so LDERR_NoError is 0.
    /// </summary>
    public enum LDError
    {
        LDERR_NoError = 0,
        LDERR_DataCannotBeRead,
        LDERR_DataRequestFailure,
        LDERR_DownloadCancelled,
        LDERR_FileSystemCannotPrepareFileForDownload,
        LDERR_FileSystemDownloadFailure,
        LDERR_FileInUseByServer,
        LDERR_HttpLdKeyNotFound,
        LDERR_HttpLdNoErrorCode,
        LDERR_HttpLdUnknownErrorCode,
        LDERR_JsonParseFailure,
        LDERR_NoResponse,
        NET_ServerOffLine,
        NET_Send,
        NET_Receive,
        TimeoutOccurred
    }
}
