namespace Keyence.AR.VncClient.Protocol
{
    /// <summary>
    /// Decode results whose code positions are kept.
    /// </summary>
    internal enum DecodeType
    {
        kAll,
        kDecodeSucceededOnly,
        kDecodeFailedOnly,
    }
}
