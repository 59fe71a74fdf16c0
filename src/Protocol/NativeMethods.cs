using Keyence.AR.VncClient.Common;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Protocol engine: connects to the reader, receives its images with the positions of
    /// the codes it read, and sends the image settings. Every function but sr600_create and
    /// WSACleanup takes the control structure first.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>Return value of a failed Winsock call</summary>
        private const int SOCKET_ERROR = -1;

        /// <summary>Message type of the image request (RFB FramebufferUpdateRequest)</summary>
        private const byte MESSAGE_IMAGE_REQUEST = 3;

        /// <summary>Message type of SetSetting</summary>
        private const byte MESSAGE_SET_SETTING = 200;

        /// <summary>Frame encoding of a JPEG payload; 0 is raw 8-bit grey</summary>
        private const byte ENCODING_JPEG = 1;

        /// <summary>Largest binning of a frame (1/16)</summary>
        private const byte MAX_BINNING = 3;

        /// <summary>Size of one code in a frame [byte]</summary>
        private const int CODE_SIZE = 44;

        /// <summary>Lock object of the Winsock startup count</summary>
        private static readonly object _winsockLock = new object();

        /// <summary>Winsock startups counted by sr600_create and not ended by WSACleanup yet</summary>
        private static int _winsockStartups;

        /// <summary>Create a control structure; this counts a Winsock startup.</summary>
        /// <returns>Control structure</returns>
        public static SR600Protocol* sr600_create()
        {
            Monitor.Enter(_winsockLock);
            ++_winsockStartups;
            Monitor.Exit(_winsockLock);

            var p = (SR600Protocol*)Marshal.AllocHGlobal(sizeof(SR600Protocol));
            p->state = GCHandle.ToIntPtr(GCHandle.Alloc(new SR600ProtocolState()));
            return p;
        }

        /// <summary>Disconnect and free a control structure</summary>
        public static void sr600_destroy(SR600Protocol* p)
        {
            sr600_disconnect(p);
            var handle = GCHandle.FromIntPtr(p->state);
            var state = (SR600ProtocolState)handle.Target;
            Marshal.FreeHGlobal(state.Image);
            Marshal.FreeHGlobal(state.CodeInfoRaw);
            handle.Free();
            Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>End a Winsock startup</summary>
        /// <returns>0 when a startup was ended, SOCKET_ERROR when none is left</returns>
        public static int WSACleanup()
        {
            var result = SOCKET_ERROR;
            Monitor.Enter(_winsockLock);
            if (_winsockStartups > 0)
            {
                --_winsockStartups;
                result = 0;
            }
            Monitor.Exit(_winsockLock);
            return result;
        }

        /// <summary>Connect to the reader and shake hands (RFB 3.3, no authentication, shared)</summary>
        /// <returns>True when connected</returns>
        public static bool sr600_connect(SR600Protocol* p, IPAddress address, short port,
            ushort major, ushort minor, int timeout)
        {
            var state = State(p);
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            state.Socket = socket;
            state.Connecting = true;
            try
            {
                // The port is unsigned 16-bit on the wire.
                var connecting = socket.BeginConnect(address, (ushort)port, null, null);
                if (connecting.AsyncWaitHandle.WaitOne(timeout))
                {
                    socket.EndConnect(connecting);
                    socket.ReceiveTimeout = timeout;
                    var version = new byte[12];
                    var security = new byte[4];
                    var serverInit = new byte[24];
                    var clientVersion = Encoding.ASCII.GetBytes(string.Format("RFB {0:D3}.{1:D3}\n", major, minor));
                    // The reader's version, ours, no authentication (1), shared (1), then ServerInit
                    // and the reader's name.
                    if (Receive(socket, version) && Encoding.ASCII.GetString(version, 0, 4) == "RFB "
                        && Send(state, clientVersion)
                        && Receive(socket, security) && ReadUInt32(security, 0) == 1
                        && Send(state, new byte[] { 1 })
                        && Receive(socket, serverInit)
                        && Receive(socket, new byte[ReadUInt32(serverInit, 20)]))
                    {
                        state.SensorSize = new Size(ReadUInt16(serverInit, 0), ReadUInt16(serverInit, 2));
                        return true;
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                state.Connecting = false;
            }

            sr600_disconnect(p);
            return false;
        }

        /// <summary>Close the connection</summary>
        public static void sr600_disconnect(SR600Protocol* p)
        {
            var state = State(p);
            var socket = state.Socket;
            state.Socket = null;
            socket?.Close();
        }

        /// <summary>End a connect attempt in progress</summary>
        public static void sr600_command_break(SR600Protocol* p)
        {
            var state = State(p);
            if (state.Connecting)
            {
                state.Socket?.Close();
            }
        }

        /// <summary>Make a blocked sr600_recvImage return false at once</summary>
        public static void sr600_StopRecv(SR600Protocol* p)
        {
            try
            {
                State(p).Socket?.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Receive one frame: its image, area and codes become the current ones</summary>
        /// <param name="p">Control structure</param>
        /// <param name="timeout">Receive timeout [ms]</param>
        /// <returns>False on timeout, close, StopRecv or a malformed message</returns>
        public static bool sr600_recvImage(SR600Protocol* p, int timeout)
        {
            var state = State(p);
            var socket = state.Socket;
            if (socket == null)
            {
                return false;
            }

            Bitmap jpeg = null;
            try
            {
                socket.ReceiveTimeout = timeout;
                var header = new byte[16];
                var count = new byte[2];
                if (!Receive(socket, header) || header[0] != 0 || header[1] > ENCODING_JPEG || header[2] > MAX_BINNING)
                {
                    return false;
                }
                var payload = new byte[ReadUInt32(header, 12)];
                if (!Receive(socket, payload) || !Receive(socket, count))
                {
                    return false;
                }

                var codes = new _CODE_INFO[ReadUInt16(count, 0)];
                var entry = new byte[CODE_SIZE];
                for (int i = 0; i < codes.Length; i++)
                {
                    if (!Receive(socket, entry))
                    {
                        return false;
                    }
                    var info = new _CODE_INFO { result = entry[0], bank = entry[1], burst = entry[2] };
                    // x1 to cy lie one after another in the structure, as on the wire.
                    var point = &info.x1;
                    for (int k = 0; k < 10; k++)
                    {
                        var bits = ReadUInt32(entry, 4 + 4 * k);
                        point[k] = *(float*)&bits;
                    }
                    codes[i] = info;
                }

                var area = new Rectangle(ReadUInt16(header, 4), ReadUInt16(header, 6), ReadUInt16(header, 8), ReadUInt16(header, 10));
                var ratio = header[2] + 1;
                var size = new Size(area.Width / ratio, area.Height / ratio);
                if (header[1] == ENCODING_JPEG)
                {
                    jpeg = new Bitmap(new MemoryStream(payload));
                    size = jpeg.Size;
                }
                else if (payload.Length != size.Width * size.Height)
                {
                    return false;
                }

                Monitor.Enter(state.ImageLock);
                try
                {
                    var image = NewImage(state, size, area, codes);
                    if (jpeg == null)
                    {
                        // Grey to opaque BGRA.
                        for (int i = 0; i < payload.Length; i++)
                        {
                            image[i] = 0xFF000000u | payload[i] * 0x010101u;
                        }
                    }
                    else
                    {
                        CopyBitmap(jpeg, image);
                    }
                }
                finally
                {
                    Monitor.Exit(state.ImageLock);
                }
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                // A JPEG payload that does not decode.
                return false;
            }
            finally
            {
                jpeg?.Dispose();
            }
        }

        /// <summary>Current image (32 bpp BGRA), null before the first image</summary>
        public static byte* sr600_getColorImage(SR600Protocol* p)
        {
            return (byte*)State(p).Image;
        }

        /// <summary>Size of the current image</summary>
        public static void sr600_getColorImageSize(SR600Protocol* p, int* width, int* height)
        {
            var state = State(p);
            Monitor.Enter(state.ImageLock);
            *width = state.ImageSize.Width;
            *height = state.ImageSize.Height;
            Monitor.Exit(state.ImageLock);
        }

        /// <summary>Area of the current image in sensor pixels</summary>
        public static void sr600_getImageArea(SR600Protocol* p, int* top, int* left, int* width, int* height)
        {
            var state = State(p);
            Monitor.Enter(state.ImageLock);
            *top = state.ImageArea.Top;
            *left = state.ImageArea.Left;
            *width = state.ImageArea.Width;
            *height = state.ImageArea.Height;
            Monitor.Exit(state.ImageLock);
        }

        /// <summary>Lock the image, its area and codes</summary>
        public static void sr600_lock(SR600Protocol* p)
        {
            Monitor.Enter(State(p).ImageLock);
        }

        /// <summary>Unlock the image, its area and codes</summary>
        public static void sr600_unlock(SR600Protocol* p)
        {
            Monitor.Exit(State(p).ImageLock);
        }

        /// <summary>Send the image settings (SetSetting)</summary>
        /// <returns>False when they cannot be sent</returns>
        public static bool sr600_updateSetting(SR600Protocol* p, bool pull, bool jpeg, int quality, int binning, bool autoFormat)
        {
            return Send(State(p), new byte[] { MESSAGE_SET_SETTING, Convert.ToByte(pull), Convert.ToByte(jpeg),
                (byte)quality, (byte)binning, Convert.ToByte(autoFormat) });
        }

        /// <summary>Request one image of the whole sensor</summary>
        /// <returns>False when it cannot be sent</returns>
        public static bool sr600_requestPullImage(SR600Protocol* p)
        {
            var state = State(p);
            var size = state.SensorSize;
            return Send(state, new byte[] { MESSAGE_IMAGE_REQUEST, 0, 0, 0, 0, 0,
                (byte)(size.Width >> 8), (byte)size.Width, (byte)(size.Height >> 8), (byte)size.Height });
        }

        /// <summary>Set which decode results sr600_getCodeInfo keeps</summary>
        /// <returns>False for a value outside DecodeType</returns>
        public static bool sr600_setPositionDisplayCondition(SR600Protocol* p, DecodeType type)
        {
            if (!Enum.IsDefined(typeof(DecodeType), type))
            {
                return false;
            }
            State(p).Condition = type;
            return true;
        }

        /// <summary>Set which bank (burst false) or burst number (burst true) sr600_getCodeInfo keeps</summary>
        public static void sr600_setCodePositionDisplayFlag(SR600Protocol* p, BankNumber number, bool burst)
        {
            var state = State(p);
            if (burst)
            {
                state.Burst = number;
            }
            else
            {
                state.Bank = number;
            }
        }

        /// <summary>Copy the current image's codes that pass the filters to the raw buffer</summary>
        /// <returns>Count of the codes copied</returns>
        public static int sr600_getCodeInfo(SR600Protocol* p)
        {
            var state = State(p);
            Monitor.Enter(state.ImageLock);
            try
            {
                var kept = Array.FindAll(state.Codes, info => IsKept(state, info));
                // The buffer only grows, so a pointer taken by another thread stays valid while the
                // filters run again.
                if (state.CodeInfoCapacity < kept.Length)
                {
                    Marshal.FreeHGlobal(state.CodeInfoRaw);
                    state.CodeInfoRaw = Marshal.AllocHGlobal(kept.Length * sizeof(_CODE_INFO));
                    state.CodeInfoCapacity = kept.Length;
                }
                for (int i = 0; i < kept.Length; i++)
                {
                    ((_CODE_INFO*)state.CodeInfoRaw)[i] = kept[i];
                }
                return kept.Length;
            }
            finally
            {
                Monitor.Exit(state.ImageLock);
            }
        }

        /// <summary>Codes copied by sr600_getCodeInfo</summary>
        public static _CODE_INFO* sr600_getCodeInfoRaw(SR600Protocol* p)
        {
            return (_CODE_INFO*)State(p).CodeInfoRaw;
        }

        /// <summary>Make the image a blank one of the rectangle, reduced by the binning, with INVALID
        /// drawn on it and no codes</summary>
        public static void sr600_insertInvalidateImage(SR600Protocol* p, int top, int left, int width, int height, int binning)
        {
            var state = State(p);
            var ratio = VncClientLib.GetReductionRatio(binning);
            var size = new Size(width / ratio, height / ratio);
            using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Min(size.Width / 6f, size.Height / 4f), GraphicsUnit.Pixel))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.Clear(Color.Black);
                    graphics.DrawString("INVALID", font, Brushes.White, new RectangleF(PointF.Empty, size), format);
                }

                Monitor.Enter(state.ImageLock);
                try
                {
                    CopyBitmap(bitmap, NewImage(state, size, new Rectangle(left, top, width, height), new _CODE_INFO[0]));
                }
                finally
                {
                    Monitor.Exit(state.ImageLock);
                }
            }
        }

        /// <summary>Make the buffer of the next image its size and take its area and codes
        /// (image lock held)</summary>
        /// <returns>Image buffer, one BGRA pixel an element</returns>
        private static uint* NewImage(SR600ProtocolState state, Size size, Rectangle area, _CODE_INFO[] codes)
        {
            if (state.Image == IntPtr.Zero || state.ImageSize != size)
            {
                Marshal.FreeHGlobal(state.Image);
                state.Image = Marshal.AllocHGlobal(size.Width * size.Height * 4);
                state.ImageSize = size;
            }
            state.ImageArea = area;
            state.Codes = codes;
            return (uint*)state.Image;
        }

        /// <summary>Copy a bitmap of the image's size to the image buffer</summary>
        private static void CopyBitmap(Bitmap bitmap, uint* image)
        {
            var size = bitmap.Size;
            var data = bitmap.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < size.Height; y++)
            {
                Buffer.MemoryCopy((byte*)data.Scan0 + y * data.Stride, image + y * size.Width, size.Width * 4, size.Width * 4);
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>True when a code passes the decode result, bank and burst filters</summary>
        private static bool IsKept(SR600ProtocolState state, _CODE_INFO info)
        {
            var resultKept = state.Condition == DecodeType.kAll
                || state.Condition == DecodeType.kDecodeSucceededOnly && info.result == (int)VncDecodeResult.Succeeded
                || state.Condition == DecodeType.kDecodeFailedOnly && info.result == (int)VncDecodeResult.Failed;
            return resultKept
                && (state.Bank == BankNumber.kNotDraw || info.bank == (int)state.Bank)
                && (state.Burst == BankNumber.kNotDraw || info.burst == (int)state.Burst);
        }

        /// <summary>Send one message</summary>
        /// <returns>False when it cannot be sent</returns>
        private static bool Send(SR600ProtocolState state, byte[] message)
        {
            var socket = state.Socket;
            if (socket == null)
            {
                return false;
            }
            Monitor.Enter(state.SendLock);
            try
            {
                return socket.Send(message) == message.Length;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            finally
            {
                Monitor.Exit(state.SendLock);
            }
        }

        /// <summary>Receive the whole buffer</summary>
        /// <returns>False when the connection closes first</returns>
        private static bool Receive(Socket socket, byte[] buffer)
        {
            for (int offset = 0, received; offset < buffer.Length; offset += received)
            {
                received = socket.Receive(buffer, offset, buffer.Length - offset, SocketFlags.None);
                if (received == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Big-endian unsigned 16-bit value</summary>
        private static int ReadUInt16(byte[] buffer, int index)
        {
            return buffer[index] << 8 | buffer[index + 1];
        }

        /// <summary>Big-endian unsigned 32-bit value</summary>
        private static uint ReadUInt32(byte[] buffer, int index)
        {
            return (uint)(ReadUInt16(buffer, index) << 16 | ReadUInt16(buffer, index + 2));
        }

        /// <summary>Connection state of a control structure</summary>
        private static SR600ProtocolState State(SR600Protocol* p)
        {
            return (SR600ProtocolState)GCHandle.FromIntPtr(p->state).Target;
        }
    }
}
