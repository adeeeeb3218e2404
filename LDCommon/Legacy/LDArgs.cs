using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Named arguments of a meter SDK call (name = value pairs of the request's query).
    /// </summary>
    public class LDArgs : Dictionary<string, object>
    {
    }
}
