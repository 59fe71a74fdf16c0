using System;
using System.Runtime.InteropServices;

namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Control structure of one connection, allocated in unmanaged memory by sr600_create and freed by
    /// sr600_destroy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SR600Protocol
    {
        /// <summary>GCHandle of the connection state (<see cref="SR600ProtocolState"/>)</summary>
        public IntPtr state;
    }
}
