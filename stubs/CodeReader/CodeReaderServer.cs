// Stand-in for the code reader, a device: the reader's side of its protocol, one thread a client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CodeReader
{
    /// <summary>
    /// Serves the sensor images, one a frame in turn: a frame every interval in push mode (the
    /// start), one a request in pull mode, as the client's SetSetting says.
    /// </summary>
    public class CodeReaderServer
    {
        /// <summary>Message type of the image request</summary>
        private const byte MESSAGE_IMAGE_REQUEST = 3;

        /// <summary>Message type of SetSetting</summary>
        private const byte MESSAGE_SET_SETTING = 200;

        /// <summary>RFB pixel format of ServerInit: 8 bpp grey, true colour</summary>
        private static readonly byte[] PIXEL_FORMAT = { 8, 8, 1, 1, 0, 255, 0, 255, 0, 255, 0, 0, 0, 0, 0, 0 };

        private readonly TcpListener _listener;
        private readonly int _interval;
        private readonly Rectangle _area;
        private readonly SensorImage[] _images;
        private readonly List<Socket> _clients = new List<Socket>();

        /// <param name="port">Port on 127.0.0.1; 0 takes a free one</param>
        /// <param name="interval">Push interval [ms]</param>
        /// <param name="area">Image area in sensor pixels; null for the whole sensor</param>
        /// <param name="imagePaths">Sensor images, each with its .codes file beside it</param>
        public CodeReaderServer(int port, int interval, Rectangle? area, string[] imagePaths)
        {
            _images = imagePaths.Select(path => new SensorImage(path)).ToArray();
            _area = area ?? new Rectangle(Point.Empty, _images[0].Size);
            _interval = interval;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Port listened on</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Stop listening and close every client's connection</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(client => client.Close());
            }
        }

        /// <summary>Big-endian unsigned value of the given byte count</summary>
        internal static void Put(Stream stream, long value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptSocket();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop ended the listener.
            }
        }

        private void Serve(Socket client)
        {
            try
            {
                // Handshake: version, no authentication, the client's shared flag, ServerInit.
                client.Send(Encoding.ASCII.GetBytes("RFB 003.003\n"));
                Receive(client, 12);
                client.Send(new byte[] { 0, 0, 0, 1 });
                Receive(client, 1);
                var serverInit = new MemoryStream();
                Put(serverInit, _images[0].Size.Width, 2);
                Put(serverInit, _images[0].Size.Height, 2);
                serverInit.Write(PIXEL_FORMAT, 0, PIXEL_FORMAT.Length);
                var name = Encoding.ASCII.GetBytes("CodeReader");
                Put(serverInit, name.Length, 4);
                serverInit.Write(name, 0, name.Length);
                client.Send(serverInit.ToArray());

                bool pull = false, jpeg = false, autoFormat = false;
                int quality = 5, binning = 0, frame = 0;
                var clock = Stopwatch.StartNew();
                long due = _interval;
                while (true)
                {
                    bool send;
                    var wait = pull ? 1000 : Math.Max(0, due - clock.ElapsedMilliseconds);
                    if (client.Poll((int)wait * 1000, SelectMode.SelectRead))
                    {
                        var type = Receive(client, 1)[0];
                        if (type == MESSAGE_SET_SETTING)
                        {
                            var setting = Receive(client, 5);
                            pull = setting[0] != 0;
                            jpeg = setting[1] != 0;
                            quality = setting[2];
                            binning = setting[3];
                            autoFormat = setting[4] != 0;
                            due = clock.ElapsedMilliseconds + _interval;
                            continue;
                        }
                        if (type != MESSAGE_IMAGE_REQUEST)
                        {
                            return;
                        }
                        Receive(client, 9);
                        send = pull;
                    }
                    else
                    {
                        send = !pull && clock.ElapsedMilliseconds >= due;
                        due += send ? _interval : 0;
                    }

                    if (send)
                    {
                        client.Send(_images[frame++ % _images.Length].Frame(_area, binning, jpeg, quality, autoFormat));
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is EndOfStreamException)
            {
                // The client went away, or Stop closed the connection.
            }
            finally
            {
                client.Close();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }

        private static byte[] Receive(Socket client, int count)
        {
            var buffer = new byte[count];
            for (int offset = 0, received; offset < count; offset += received)
            {
                received = client.Receive(buffer, offset, count - offset, SocketFlags.None);
                if (received == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buffer;
        }
    }
}
