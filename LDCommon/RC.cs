using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon
{
    /// <summary>Result codes of meter file operations, by what they mean to the caller.</summary>
    public static class RC
    {
        /// <summary>The file is open in another viewer served by the meter helper.</summary>
        public const LDError OwInUseByServer = LDError.LDERR_FileInUseByServer;
    }
}
