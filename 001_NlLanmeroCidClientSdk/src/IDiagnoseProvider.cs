/*
 * Pairs a request method for diagnostic data with the event that carries that data.
 */
namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface IDiagnoseProvider
    {
        event DiagnoseInformationRetrievedEventHandler DiagnoseInformationRetrieved;

        void RequestDiagnoseInformation();
    }
}
