using System.Runtime.InteropServices;

namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Position of one code in the image area, in unbinned pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct _CODE_INFO
    {
        /// <summary>Decode result (a VncDecodeResult value)</summary>
        public int result;
        /// <summary>Bank number</summary>
        public int bank;
        /// <summary>Burst number</summary>
        public int burst;
        /// <summary>Corner points</summary>
        public float x1, y1, x2, y2, x3, y3, x4, y4;
        /// <summary>Centre point</summary>
        public float cx, cy;
    }
}
