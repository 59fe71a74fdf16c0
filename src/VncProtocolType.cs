/*
 * Protocol choices: Ether has value 0 and USB has value 1.
 */
namespace Keyence.AR.VncClient.Common
{
    public enum VncProtocolType
    {
        Ether,
        USB,
    }
}
