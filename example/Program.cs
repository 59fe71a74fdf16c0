using Keyence.AR.VncClient.Common;
using System;
using System.Drawing.Imaging;
using System.Net;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Example [ADDRESS] [PORT] [PNG]: takes a few live images from a code reader, prints the image
    /// area, the frame rate and the code positions, and saves the last image as a PNG.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            var port = args.Length > 1 ? int.Parse(args[1]) : 5910;
            var png = args.Length > 2 ? args[2] : "live.png";

            using (var client = new VncClientLib())
            using (var received = new ManualResetEvent(false))
            {
                var images = 0;
                client.IPAddress = address;
                // The cast keeps the low 16 bits, so 5910 is unchanged but a port above 32767
                // becomes negative.
                client.PortNumber = (short)port;
                client.IsAutoUpdateImageArea = true;
                client.IsEnabledGetAlternateImage = true;
                client.Connected += (sender, e) => Console.WriteLine("Connected to {0}:{1}", address, port);
                client.Updated += (sender, e) =>
                {
                    // Interlocked keeps the count exact if updates arrive on several threads; only
                    // the 20th update sets the event.
                    if (Interlocked.Increment(ref images) == 20)
                    {
                        received.Set();
                    }
                };

                client.RegisterHead();
                client.Start();
                // The wait fails after 10000 ms with fewer than 20 updates; the using blocks still
                // dispose the client and the event on this early return.
                if (!received.WaitOne(10000))
                {
                    Console.Error.WriteLine("No images from {0}:{1}", address, port);
                    return 1;
                }

                Console.WriteLine("Image area: {0}", client.ImageRectangle);
                Console.WriteLine("Frame rate: {0:F1} fps", client.Fps);
                foreach (var code in client.GetCodeList())
                {
                    Console.WriteLine("Code: {0} {1} {2} {3}, centre {4}",
                        code.Point1, code.Point2, code.Point3, code.Point4, code.PointCenter);
                }
                client.SaveStream().Image.Save(png, ImageFormat.Png);
                Console.WriteLine("Image saved to {0}", png);
                client.Stop();
            }
            return 0;
        }
    }
}
