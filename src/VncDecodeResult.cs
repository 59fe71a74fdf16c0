/*
 * Decode outcomes: Succeeded, Failed, or NotDecoded, numbered from zero.
 */
namespace Keyence.AR.VncClient.Common
{
    public enum VncDecodeResult
    {
        Succeeded,
        Failed,
        NotDecoded,
    }
}
