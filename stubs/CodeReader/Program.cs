// Stand-in for the code reader, a device: it serves images and the positions of the codes read in
// them over the reader's protocol on 127.0.0.1, so that the library can be tried without a reader.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace CodeReader
{
    /// <summary>
    /// mono CodeReader.exe [--port N] [--interval MS] [--area LEFT,TOP,WIDTH,HEIGHT] IMAGE...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5910;
            var interval = 100;
            Rectangle? area = null;
            var images = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[++i]);
                        break;
                    case "--interval":
                        interval = int.Parse(args[++i]);
                        break;
                    case "--area":
                        var values = args[++i].Split(',').Select(int.Parse).ToArray();
                        area = new Rectangle(values[0], values[1], values[2], values[3]);
                        break;
                    default:
                        images.Add(args[i]);
                        break;
                }
            }
            if (images.Count == 0)
            {
                Console.Error.WriteLine("usage: CodeReader.exe [--port N] [--interval MS] [--area LEFT,TOP,WIDTH,HEIGHT] IMAGE...");
                return 1;
            }

            var reader = new CodeReaderServer(port, interval, area, images.ToArray());
            reader.Start();
            Console.WriteLine("Code reader stand-in listening on 127.0.0.1:{0}", reader.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
