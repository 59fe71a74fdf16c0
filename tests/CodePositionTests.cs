using Keyence.AR.VncClient.Common;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace VncClient.Tests
{
    public class CodePositionTests
    {
        [Fact]
        public void CodesAndImageSizeFollowTheReadersArea()
        {
            var area = new Rectangle(8, 4, 32, 24);
            using (var reader = new TestReader()
                .Image(TestReader.Gradient, "0 0 0 10 6 20 6 20 16 10 16", "1 1 2 24 10 34 12 32 22 22 20")
                .Start(area: area))
            {
                var client = reader.Client();
                var changes = new List<Rectangle>();
                client.ImageSizeChanged += (sender, e) => changes.Add(e.ImageArea);
                client.IsAutoUpdateImageArea = true;
                reader.Started(client);

                // With IsAutoUpdateImageArea set before the start, the reader's area is taken
                // exactly once, raising ImageSizeChanged with that area.
                Assert.Equal(new[] { area }, changes);
                Assert.Equal(area, client.ImageRectangle);
                var codes = client.GetCodeList();
                Assert.Equal(2, codes.Count);
                // The reader sends corners relative to its area, (10, 6) becoming (2, 2) for the
                // area at (8, 4), so getting the .codes values back shows the client adds the
                // origin again; the centre is the corners' mean, (10 + 20 + 20 + 10) / 4 = 15 and
                // (6 + 6 + 16 + 16) / 4 = 11.
                Assert.Equal(new[] { new PointF(10, 6), new PointF(20, 6), new PointF(20, 16), new PointF(10, 16), new PointF(15, 11) },
                    new[] { codes[0].Point1, codes[0].Point2, codes[0].Point3, codes[0].Point4, codes[0].PointCenter });
                Assert.Equal(new[] { new PointF(24, 10), new PointF(34, 12), new PointF(32, 22), new PointF(22, 20), new PointF(28, 16) },
                    new[] { codes[1].Point1, codes[1].Point2, codes[1].Point3, codes[1].Point4, codes[1].PointCenter });

                var kept = new Rectangle(0, 0, 48, 36);
                client.IsAutoUpdateImageArea = false;
                // Once automatic updating is off, a rectangle set by hand must survive further
                // images and raise no more ImageSizeChanged.
                client.ImageRectangle = kept;
                reader.WaitForUpdates(3);
                Assert.Equal(kept, client.ImageRectangle);
                Assert.Single(changes);
            }
        }

        [Fact]
        public void DisplayFiltersKeepOnlyTheirCodes()
        {
            // Codes told apart by x1: result, bank and burst as below.
            using (var reader = new TestReader()
                .Image(TestReader.Gradient, "0 0 0 1 1 2 1 2 2 1 2", "1 1 0 2 1 3 1 3 2 2 2", "0 1 1 3 1 4 1 4 2 3 2", "2 2 1 4 1 5 1 5 2 4 2")
                .Start())
            {
                var client = reader.Started(reader.Client());
                IEnumerable<float> Codes(VncDisplayDecodeResult result, VncDisplayBankNumber bank, VncDisplayBankNumber burst)
                {
                    client.DisplayDecodeResult = result;
                    client.DisplayBankNumber = bank;
                    client.DisplayBurstNumber = burst;
                    // Two updates rather than one, so that at least one image is received after
                    // the filters change.
                    reader.WaitForUpdates(2);
                    return client.GetCodeList().Select(code => code.Point1.X);
                }

                var all = VncDisplayBankNumber.AllBank;
                // The codes are result/bank/burst 0/0/0, 1/1/0, 0/1/1 and 2/2/1: result 0 counts
                // as succeeded, 1 as failed and 2 as neither, and bank or burst 1 matches Bank1,
                // so all three filters together leave only x1 = 3.
                Assert.Equal(new[] { 1f, 2f, 3f, 4f }, Codes(VncDisplayDecodeResult.AllResult, all, all));
                Assert.Equal(new[] { 1f, 3f }, Codes(VncDisplayDecodeResult.SucceededOnly, all, all));
                Assert.Equal(new[] { 2f }, Codes(VncDisplayDecodeResult.FailedOnly, all, all));
                Assert.Equal(new[] { 2f, 3f }, Codes(VncDisplayDecodeResult.AllResult, VncDisplayBankNumber.Bank1, all));
                Assert.Equal(new[] { 3f, 4f }, Codes(VncDisplayDecodeResult.AllResult, all, VncDisplayBankNumber.Bank1));
                Assert.Equal(new[] { 3f }, Codes(VncDisplayDecodeResult.SucceededOnly, VncDisplayBankNumber.Bank1, VncDisplayBankNumber.Bank1));
            }
        }

        [Fact]
        public void DecodeSucceededImageReceivedComesOnlyForImagesWithASucceededCode()
        {
            using (var reader = new TestReader()
                .Image(TestReader.Gradient, "0 0 0 1 1 2 1 2 2 1 2")
                .Image(TestReader.Gradient, "1 0 0 1 1 2 1 2 2 1 2")
                .Start())
            {
                var client = reader.Client();
                var signalled = false;
                var images = new List<(bool signalled, int succeeded)>();
                client.DisplayDecodeResult = VncDisplayDecodeResult.SucceededOnly;
                client.DecodeSucceededImageReceived += (sender, e) => signalled = true;
                // The flag from DecodeSucceededImageReceived is read and cleared in Updated, so
                // the check relies on that event coming before the Updated of the same image.
                client.Updated += (sender, e) =>
                {
                    images.Add((signalled, client.GetCodeList().Count));
                    signalled = false;
                };
                reader.Started(client);
                reader.WaitForUpdates(4);
                // Stopping first keeps the handlers from adding to the list while it is checked.
                client.Stop();

                Assert.Contains((true, 1), images);
                Assert.Contains((false, 0), images);
                // The event must come for exactly the images that list a code under SucceededOnly.
                Assert.All(images, image => Assert.Equal(image.succeeded == 1, image.signalled));
            }
        }
    }
}
