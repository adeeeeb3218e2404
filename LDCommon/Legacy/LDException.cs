using System;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>A failed meter operation, carrying its result code.</summary>
    public class LDException : Exception
    {
        public LDException(LDError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public LDError Error { get; }
    }
}
