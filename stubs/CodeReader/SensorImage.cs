// Stand-in for the code reader, a device: one sensor image, in grey, and the codes read in it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CodeReader
{
    /// <summary>
    /// A sensor image and the codes of the .codes file beside it, one a line:
    /// result bank burst x1 y1 x2 y2 x3 y3 x4 y4, in sensor pixels.
    /// </summary>
    public class SensorImage
    {
        /// <summary>Grey pixels, row by row</summary>
        private readonly byte[] _grey;

        /// <summary>Codes as their lines give them</summary>
        private readonly List<float[]> _codes = new List<float[]>();

        public SensorImage(string path)
        {
            using (var bitmap = new Bitmap(path))
            {
                Size = bitmap.Size;
                var data = bitmap.LockBits(new Rectangle(Point.Empty, Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var argb = new int[Size.Width * Size.Height];
                Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                bitmap.UnlockBits(data);
                _grey = argb.Select(c => (byte)((((c >> 16) & 255) * 299 + ((c >> 8) & 255) * 587 + (c & 255) * 114 + 500) / 1000)).ToArray();
            }

            var codes = Path.ChangeExtension(path, ".codes");
            if (File.Exists(codes))
            {
                foreach (var line in File.ReadAllLines(codes))
                {
                    var values = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length == 11)
                    {
                        _codes.Add(values.Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray());
                    }
                }
            }
        }

        /// <summary>Sensor size</summary>
        public Size Size { get; }

        /// <summary>The frame of the area: binned by the mean of r×r blocks, raw or JPEG, and the
        /// codes with their centre added, relative to the area</summary>
        public byte[] Frame(Rectangle area, int binning, bool jpeg, int quality, bool autoFormat)
        {
            int ratio = binning + 1, width = area.Width / ratio, height = area.Height / ratio;
            var raw = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var sum = 0;
                    for (int dy = 0; dy < ratio; dy++)
                    {
                        for (int dx = 0; dx < ratio; dx++)
                        {
                            sum += _grey[(area.Y + y * ratio + dy) * Size.Width + area.X + x * ratio + dx];
                        }
                    }
                    raw[y * width + x] = (byte)((sum + ratio * ratio / 2) / (ratio * ratio));
                }
            }

            byte encoding = 0;
            var payload = raw;
            if (jpeg)
            {
                var compressed = Jpeg(raw, width, height, quality);
                if (!autoFormat || compressed.Length < raw.Length)
                {
                    encoding = 1;
                    payload = compressed;
                }
            }

            var frame = new MemoryStream();
            frame.Write(new byte[] { 0, encoding, (byte)binning, 0 }, 0, 4);
            foreach (var value in new[] { area.X, area.Y, area.Width, area.Height })
            {
                CodeReaderServer.Put(frame, value, 2);
            }
            CodeReaderServer.Put(frame, payload.Length, 4);
            frame.Write(payload, 0, payload.Length);
            CodeReaderServer.Put(frame, _codes.Count, 2);
            foreach (var code in _codes)
            {
                frame.Write(new byte[] { (byte)code[0], (byte)code[1], (byte)code[2], 0 }, 0, 4);
                var points = new float[10];
                for (int k = 0; k < 8; k++)
                {
                    points[k] = code[3 + k] - (k % 2 == 0 ? area.X : area.Y);
                    points[8 + k % 2] += points[k] / 4;
                }
                foreach (var point in points)
                {
                    CodeReaderServer.Put(frame, BitConverter.ToUInt32(BitConverter.GetBytes(point), 0), 4);
                }
            }
            return frame.ToArray();
        }

        /// <summary>JPEG file of a grey image at quality×10</summary>
        private static byte[] Jpeg(byte[] grey, int width, int height, int quality)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = new byte[data.Stride];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = grey[y * width + x];
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                bitmap.UnlockBits(data);

                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality * 10L);
                var stream = new MemoryStream();
                bitmap.Save(stream, codec, parameters);
                return stream.ToArray();
            }
        }
    }
}
