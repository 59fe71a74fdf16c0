/*
 * Reader type values named after chemical elements, numbered 1 to 11, with Invalid at -999 and
 * Error at 0.
 */
namespace Keyence.AR.VncClient.Common
{
    public enum ReaderTypes
    {
        Invalid = -999,
        Error = 0,
        Hydrogen = 1, Helium = 2, Lithium = 3, Beryllium = 4, Boron = 5, Carbon = 6,
        Nitrogen = 7, Oxygen = 8, Fluorine = 9, Neon = 10, Sodium = 11,
    }
}
