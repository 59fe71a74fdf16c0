/*
 * Checks how image settings shape what the client receives: binning shrinks each side, JPEG keeps
 * grey levels near the gradient, the automatic format picks the binning from the view, and pull
 * mode fetches images only while on.
 */
using Keyence.AR.VncClient.Common;
using System;
using System.Drawing;
using System.Threading;
using Xunit;

namespace VncClient.Tests
{
    public class ImageSettingsTests
    {
        /// <summary>The latest image once it has the given width</summary>
        private static Bitmap ImageOfWidth(VncClientLib client, int width)
        {
            Bitmap image = null;
            // Images taken before a setting applies keep the old width, so this polls SaveStream,
            // which may give null, until the width matches, failing after 10 seconds.
            TestReader.WaitUntil(() => (image = client.SaveStream()?.Image)?.Width == width);
            return image;
        }

        [Fact]
        public void BinningOneQuarterServesTheMeanOfTwoByTwoBlocks()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Client();
                client.IsEnabledGetAlternateImage = true;
                client.BinningType = VncImageBinningType.OneQuarter;
                reader.Started(client);

                var image = ImageOfWidth(client, TestReader.Width / 2);
                // Pixel (5, 7) averages sensor pixels x 10 to 11, y 14 to 15, of grey 62, 64, 65
                // and 67, whose mean 64.5 may round either way.
                Assert.Equal(TestReader.Height / 2, image.Height);
                // The mean of the block's four pixels, 2x + 3y + (0 + 2 + 3 + 5) / 4, rounded.
                Assert.InRange(image.GetPixel(5, 7).R, 2 * 10 + 3 * 14 + 2, 2 * 10 + 3 * 14 + 3);
            }
        }

        [Fact]
        public void JpegServesThePictureWithinASmallTolerance()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Client();
                client.IsEnabledGetAlternateImage = true;
                client.ImageFormat = VncImageFormat.Jpeg;
                client.ImageQuality = 10;
                reader.Started(client);

                var image = ImageOfWidth(client, TestReader.Width);
                foreach (var (x, y) in new[] { (3, 3), (40, 10), (20, 30) })
                {
                    Assert.InRange(image.GetPixel(x, y).G, TestReader.Gradient(x, y) - 4, TestReader.Gradient(x, y) + 4);
                }
            }
        }

        [Fact]
        public void AutoFormatBinsByTheViewsRatioUnlessZoomedPastFit()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Client();
                var view = new Rectangle(0, 0, TestReader.Width, TestReader.Height);
                client.IsEnabledGetAlternateImage = true;
                client.ImageFormat = VncImageFormat.Auto;
                client.UpdateViewParam(view, view, 0.3f, 1f);
                reader.Started(client);

                // These view parameters make the client choose OneNinth, a third of each side, so
                // frames arrive 16 × 12.
                Assert.Equal(VncImageBinningType.OneNinth, client.BinningType);
                Assert.Equal(TestReader.Height / 3, ImageOfWidth(client, TestReader.Width / 3).Height);

                client.UpdateViewParam(view, new Rectangle(1, 1, 8, 8), 0.3f, 0.2f);
                // Checked right after UpdateViewParam, so the switch to None happens within the
                // call; full-width images follow later.
                Assert.Equal(VncImageBinningType.None, client.BinningType);
                ImageOfWidth(client, TestReader.Width);
            }
        }

        [Fact]
        public void PullModeRequestsImagesUntilItIsTurnedOff()
        {
            // With the reader's interval at a minute, the images counted here come from the
            // client's pulls every 50 ms.
            using (var reader = new TestReader().Image(TestReader.Gradient).Start(interval: 60000))
            {
                var client = reader.Client();
                client.PullTimeSpan = 50;
                client.IsEnablePullMode = true;
                reader.Started(client);
                reader.WaitForUpdates(3);

                client.IsEnablePullMode = false;
                // The first pause lets requests already sent be answered; then the count must not
                // move for a second.
                Thread.Sleep(300);
                var updates = reader.Updates;
                Thread.Sleep(1000);
                Assert.Equal(updates, reader.Updates);
            }
        }
    }
}
