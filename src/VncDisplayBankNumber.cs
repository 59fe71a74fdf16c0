namespace Keyence.AR.VncClient.Common
{
    public enum VncDisplayBankNumber
    {
        /// <summary>
        /// Minus one selects every bank at once; single banks run from 0 to 15.
        /// </summary>
        AllBank = -1,
        /// <summary>
        /// Bank numbers match the value each name carries.
        /// </summary>
        Bank0 = 0,    //!< 表示/表示色データのバンク番号
        Bank1 = 1,    //!< 表示/表示色データのバンク番号
        Bank2 = 2,    //!< 表示/表示色データのバンク番号
        Bank3 = 3,    //!< 表示/表示色データのバンク番号
        Bank4 = 4,    //!< 表示/表示色データのバンク番号
        Bank5 = 5,    //!< 表示/表示色データのバンク番号
        Bank6 = 6,    //!< 表示/表示色データのバンク番号
        Bank7 = 7,    //!< 表示/表示色データのバンク番号
        Bank8 = 8,    //!< 表示/表示色データのバンク番号
        Bank9 = 9,    //!< 表示/表示色データのバンク番号
        Bank10 = 10,   //!< 表示/表示色データのバンク番号
        Bank11 = 11,   //!< 表示/表示色データのバンク番号
        Bank12 = 12,   //!< 表示/表示色データのバンク番号
        Bank13 = 13,   //!< 表示/表示色データのバンク番号
        Bank14 = 14,   //!< 表示/表示色データのバンク番号
        Bank15 = 15,   //!< 表示/表示色データのバンク番号
    }
}
