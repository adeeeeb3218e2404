namespace BrireTo.SelmeVex.G4.Utilities {
    /// <summary>
    /// Explicit values; 2 is not used.
    /// </summary>
    public enum InternetOpenType {
        PreConfig = 0,
        Direct = 1,
        Proxy = 3,
        PreConfigWithNoAutoProxy = 4
    }

    /// <summary>
    /// Value type, so assignment copies the fields. The strings are marshalled in the character set
    /// of ProxyConfig's InternetQueryOption (Auto), which fills them.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct InternetProxyInfo {
        public InternetOpenType AccessType;
        public string ProxyAddress;
        public string ProxyBypass;
    }
}
