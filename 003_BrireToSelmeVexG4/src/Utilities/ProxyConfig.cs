/*
 * Reads the current proxy settings from WinInet in two calls. The first call, with a null buffer,
 * only fills bufferSize with the needed length. The second copies the settings into unmanaged
 * memory, which is marshalled into InternetProxyInfo and freed in the finally block whether or not
 * the call succeeds.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class ProxyConfig {
        private const uint InternetOptionProxy = 38;

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool InternetQueryOption(IntPtr hInternet, uint dwOption,

        IntPtr lpBuffer, ref int lpdwBufferLength);

        public static InternetProxyInfo GetProxyInformation() {
            int bufferSize = 0;
            IntPtr intPtr = IntPtr.Zero;
            InternetQueryOption(IntPtr.Zero, InternetOptionProxy, IntPtr.Zero, ref bufferSize);

            try {
                intPtr = Marshal.AllocHGlobal(bufferSize);
                if (InternetQueryOption(IntPtr.Zero, InternetOptionProxy, intPtr, ref bufferSize)) {
                    return (InternetProxyInfo)Marshal.PtrToStructure(intPtr, typeof(InternetProxyInfo));
                }

                // The parameterless Win32Exception picks up the last Win32 error, which
                // SetLastError on the import keeps available.
                throw new Win32Exception();
            } finally {
                if (intPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(intPtr);
            }
        }
    }
}
