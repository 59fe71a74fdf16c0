/*
 * Filter for display decode results: all, succeeded only, or failed only.
 */
namespace Keyence.AR.VncClient.Common
{
    public enum VncDisplayDecodeResult
    {
        AllResult = 0,
        SucceededOnly = 1,
        FailedOnly = 2,
    }
}
