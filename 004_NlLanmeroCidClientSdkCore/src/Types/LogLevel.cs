/*
 * Severity levels run from Critical at 1 to Verbose at 5, with Undefined as 0.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal enum LogLevel
    {
        Undefined = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5
    }
}
