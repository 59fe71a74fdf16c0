using Keyence.AR.VncClient.Common;
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace VncClient.Tests
{
    public class LiveImageTests
    {
        [Fact]
        public void DeliversTheReadersImagesAgainAfterStopAndStart()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start(interval: 100))
            {
                var client = reader.Client();
                var connected = 0;
                client.Connected += (sender, e) => ++connected;
                reader.Started(client);
                reader.WaitForUpdates(11);

                Assert.True(client.IsConnected);
                Assert.Equal(1, connected);
                // 10 a second: the rate counts the intervals between images, not the images.
                Assert.InRange(client.Fps, 9, 10.6);
                Assert.True(client.Lock());
                try
                {
                    foreach (var (x, y) in new[] { (0, 0), (47, 0), (5, 20), (47, 35) })
                    {
                        // The buffer holds 4-byte pixels, rows 48 wide, read only while Lock holds
                        // it; each must be opaque grey, so (47, 35) of grey 199 reads 0xFFC7C7C7.
                        var pixel = (uint)Marshal.ReadInt32(client.Image, (y * TestReader.Width + x) * 4);
                        Assert.Equal(0xFF000000u | (uint)TestReader.Gradient(x, y) * 0x010101u, pixel);
                    }
                }
                finally
                {
                    // Unlock sits in finally so a failing assert still releases the lock.
                    client.Unlock();
                }

                client.Stop();
                Assert.False(client.IsConnected);
                Assert.True(client.Start());
                reader.WaitForUpdates(2);
                Assert.Equal(2, connected);
            }
        }

        [Fact]
        public void ReportsDisconnectedWhenTheReaderGoesAway()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Client();
                var disconnected = 0;
                client.Disconnected += (sender, e) => ++disconnected;
                reader.Started(client);

                reader.Server.Stop();
                TestReader.WaitUntil(() => disconnected == 1);
                Assert.False(client.IsConnected);
            }
        }

        [Fact]
        public void ReductionRatioFollowsTheBinningType()
        {
            Assert.Equal(1, VncClientLib.GetReductionRatio((int)VncImageBinningType.None));
            Assert.Equal(2, VncClientLib.GetReductionRatio((int)VncImageBinningType.OneQuarter));
            Assert.Equal(3, VncClientLib.GetReductionRatio((int)VncImageBinningType.OneNinth));
            Assert.Equal(4, VncClientLib.GetReductionRatio((int)VncImageBinningType.OneSixteenth));
            // Each binning type gives its ratio per side, 1 to 4, and the value 4 throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => VncClientLib.GetReductionRatio(4));
        }

        [Fact]
        public void FinishWinSockEndsOneStartupOfARegisteredHead()
        {
            // Drains startups left by earlier tests, since the count is shared by the whole
            // process; FinishWinSock returns true while one remained to end.
            while (VncClientLib.FinishWinSock())
            {
            }
            using (var client = new VncClientLib())
            {
                client.RegisterHead();
            }

            // Disposing the client does not end the startup its RegisterHead made, so exactly one
            // is left to finish.
            Assert.True(VncClientLib.FinishWinSock());
            Assert.False(VncClientLib.FinishWinSock());
        }

        [Fact]
        public void DisposeStopsAndReleasesTheImage()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Started(reader.Client());

                client.Dispose();
                Assert.False(client.IsConnected);
                // TestReader.Dispose disposes this client once more at the end, so Dispose must
                // bear being called twice.
                Assert.False(client.Lock());
            }
        }
    }
}
