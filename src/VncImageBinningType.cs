namespace Keyence.AR.VncClient.Common
{
    /// <summary>
    /// Each step shrinks both sides, 2, 3 or 4 times, giving a quarter, ninth or sixteenth of the
    /// area.
    /// </summary>
    public enum VncImageBinningType
    {
        /** @brief Binning処理をしない */
        None,

        /** @brief 1/4のサイズにする */
        OneQuarter,

        /** @brief 1/9のサイズにする */
        OneNinth,

        /** @brief 1/16のサイズにする */
        OneSixteenth,
    }
}
