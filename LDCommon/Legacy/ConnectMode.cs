namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>How a meter is reached.</summary>
    public enum ConnectMode
    {
        USB = 0,
        TCPIP
    }
}
