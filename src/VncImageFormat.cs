/*
 * Image format choices: Bitmap, Jpeg, or Auto, numbered from zero.
 */
namespace Keyence.AR.VncClient.Common
{
    public enum VncImageFormat
    {
        Bitmap,
        Jpeg,
        Auto,
    }
}
