using System;
using System.Drawing;
using System.Net.Sockets;

namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Managed state of one connection, held by <see cref="SR600Protocol"/> through a GCHandle.
    /// </summary>
    internal class SR600ProtocolState
    {
        /// <summary>Image lock (sr600_lock); image, area and codes change only under it</summary>
        public readonly object ImageLock = new object();

        /// <summary>Send lock, so that messages of several threads do not interleave</summary>
        public readonly object SendLock = new object();

        /// <summary>Socket of the connection, null while disconnected</summary>
        public Socket Socket;

        /// <summary>True while sr600_connect is in progress</summary>
        public volatile bool Connecting;

        /// <summary>Sensor size from ServerInit</summary>
        public Size SensorSize;

        /// <summary>Current image, 32 bpp BGRA (unmanaged), IntPtr.Zero before the first image</summary>
        public IntPtr Image;

        /// <summary>Size of the current image</summary>
        public Size ImageSize;

        /// <summary>Area of the current image in sensor pixels</summary>
        public Rectangle ImageArea;

        /// <summary>Codes of the current image</summary>
        public _CODE_INFO[] Codes = new _CODE_INFO[0];

        /// <summary>Codes that passed the filters (unmanaged), filled by sr600_getCodeInfo</summary>
        public IntPtr CodeInfoRaw;

        /// <summary>Count of the codes that the raw buffer holds</summary>
        public int CodeInfoCapacity;

        /// <summary>Decode result filter</summary>
        public DecodeType Condition = DecodeType.kAll;

        /// <summary>Bank number filter</summary>
        public BankNumber Bank = BankNumber.kNotDraw;

        /// <summary>Burst number filter</summary>
        public BankNumber Burst = BankNumber.kNotDraw;
    }
}
