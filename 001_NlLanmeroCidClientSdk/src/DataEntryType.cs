/*
 * Byte-sized entry kinds; 0 means unset, and the value 1 has no name.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    public enum DataEntryType : byte
    {
        NotSet = 0,
        WidData = 2,
        PlainTextData = 3
    }
}
