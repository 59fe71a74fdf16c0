using CodeReader;
using Keyence.AR.VncClient.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// The Winsock startup count and the readers' timing are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VncClient.Tests
{
    /// <summary>
    /// A stand-in reader on loopback serving 48×36 grey images written to a temporary folder, and
    /// the clients pointed at it.
    /// </summary>
    internal sealed class TestReader : IDisposable
    {
        public const int Width = 48;
        public const int Height = 36;

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> _images = new List<string>();
        private readonly List<VncClientLib> _clients = new List<VncClientLib>();
        private CodeReaderServer _server;
        private int _updates;

        public TestReader()
        {
            Directory.CreateDirectory(_folder);
        }

        /// <summary>Grey of the served gradient</summary>
        public static int Gradient(int x, int y) => 2 * x + 3 * y;

        /// <summary>Images received by all clients</summary>
        public int Updates => _updates;

        public CodeReaderServer Server => _server;

        /// <summary>Add an image with the lines of its .codes file</summary>
        public TestReader Image(Func<int, int, int> grey, params string[] codes)
        {
            var path = Path.Combine(_folder, _images.Count + ".png");
            using (var bitmap = new Bitmap(Width, Height))
            {
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        var value = grey(x, y);
                        bitmap.SetPixel(x, y, Color.FromArgb(value, value, value));
                    }
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            File.WriteAllLines(Path.ChangeExtension(path, ".codes"), codes);
            _images.Add(path);
            return this;
        }

        public TestReader Start(int interval = 50, Rectangle? area = null)
        {
            _server = new CodeReaderServer(0, interval, area, _images.ToArray());
            _server.Start();
            return this;
        }

        /// <summary>A client of this reader asking for raw images without binning</summary>
        public VncClientLib Client()
        {
            var client = new VncClientLib
            {
                IPAddress = IPAddress.Loopback,
                PortNumber = (short)_server.Port,
                ImageRectangle = new Rectangle(0, 0, Width, Height),
                ImageFormat = VncImageFormat.Bitmap,
                BinningType = VncImageBinningType.None,
            };
            client.Updated += (sender, e) => Interlocked.Increment(ref _updates);
            _clients.Add(client);
            return client;
        }

        /// <summary>Start the client and wait for its first images</summary>
        public VncClientLib Started(VncClientLib client)
        {
            client.RegisterHead();
            client.Start();
            WaitForUpdates(2);
            return client;
        }

        /// <summary>Wait until the clients have received count more images</summary>
        public void WaitForUpdates(int count)
        {
            var target = _updates + count;
            WaitUntil(() => _updates >= target);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            _clients.ForEach(client => client.Dispose());
            _server?.Stop();
            Directory.Delete(_folder, true);
        }
    }
}
