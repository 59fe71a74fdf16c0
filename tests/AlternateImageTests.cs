/*
 * Checks that the alternate image, read through AlternateImageUpdated and SaveStream, exists only
 * once IsEnabledGetAlternateImage is set, and that a blank image made without any reader is shrunk
 * by the binning and lists no codes.
 */
using Keyence.AR.VncClient.Common;
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace VncClient.Tests
{
    public class AlternateImageTests
    {
        [Fact]
        public void AlternateImagesComeOnlyWhileEnabled()
        {
            using (var reader = new TestReader().Image(TestReader.Gradient).Start())
            {
                var client = reader.Client();
                var alternates = 0;
                Bitmap alternate = null;
                client.AlternateImageUpdated += (sender, e) =>
                {
                    alternate = e.Alternate.Image;
                    ++alternates;
                };
                reader.Started(client);

                // Before the alternate image is enabled, SaveStream throws rather than giving an
                // empty result.
                Assert.Throws<InvalidOperationException>(() => client.SaveStream());
                Assert.Equal(0, alternates);

                client.IsEnabledGetAlternateImage = true;
                reader.WaitForUpdates(2);
                Assert.True(alternates > 0);
                Assert.Equal(TestReader.Width, alternate.Width);
                var image = client.SaveStream().Image;
                Assert.Equal(new Size(TestReader.Width, TestReader.Height), image.Size);
                // At (30, 20) the gradient is 2·30 + 3·20 = 120, so the pixel must be grey 120 in
                // all three channels.
                Assert.Equal(Color.FromArgb(TestReader.Gradient(30, 20), TestReader.Gradient(30, 20), TestReader.Gradient(30, 20)), image.GetPixel(30, 20));
            }
        }

        [Fact]
        public void BlankImageIsReducedByTheBinningAndMarkedInvalid()
        {
            using (var client = new VncClientLib { IsEnabledGetAlternateImage = true })
            {
                client.RegisterHead();
                client.MakeBlankImage(new Rectangle(10, 20, 200, 100), VncImageBinningType.OneQuarter);

                var image = client.SaveStream().Image;
                // OneQuarter halves each side, so the 200×100 area gives 100×50.
                Assert.Equal(new Size(100, 50), image.Size);
                var pixels = Enumerable.Range(0, 100 * 50).Select(i => image.GetPixel(i % 100, i / 100)).ToList();
                var marked = pixels.Count(pixel => pixel.ToArgb() != Color.Black.ToArgb());
                // The invalid mark shows as non-black pixels: at least one, yet at most half of
                // the 5000, so the image stays mostly black.
                Assert.InRange(marked, 1, pixels.Count / 2);
                Assert.Empty(client.GetCodeList());
            }
        }
    }
}
