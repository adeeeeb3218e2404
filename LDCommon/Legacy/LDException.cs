using System;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>A failed meter operation, carrying its result code.</summary>
    public class LDException : Exception
    {
        public LDException(LDError error)
            : this(error, null)
        {
        }

        public LDException(LDError error, string message, Exception innerException = null)
            : base(string.IsNullOrEmpty(message) ? error.ToString() : message, innerException)
        {
            Error = error;
        }

        public LDError Error { get; }
    }
}
