/*
 * Selects single-threaded (0) or multithreaded (1) execution.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal enum ExecutionMode
    {
        SingleThreaded = 0,
        Multithreaded = 1
    }
}
