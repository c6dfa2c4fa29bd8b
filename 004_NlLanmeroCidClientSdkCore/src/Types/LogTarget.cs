/*
 * Where logs go; no member is 0, so a default value names neither target.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal enum LogTarget
    {
        File = 1,
        Event = 2
    }
}
