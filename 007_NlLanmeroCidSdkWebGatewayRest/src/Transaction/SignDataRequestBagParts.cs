// Lower-case names on purpose (CS8981).
#pragma warning disable CS8981
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    // Positional wrappers used by SignDataRequestBagExtension; their property names are the JSON
    // of POST /v1/transactions.
    internal sealed record c<T1, T2>(T1 Key, T2 Value);
    internal sealed record d<T1, T2>(T1 SessionId, T2 SignDataRequestBag);
    internal sealed record e<T1, T2>(T1 Username, T2 SignDataRequestBag);
    internal sealed record f<T1, T2, T3, T4>(T1 TransactionId, T2 Content, T3 RequestOptions, T4 Instant);
    internal sealed record g<T1, T2, T3, T4, T5, T6, T7>(T1 CallbackUri, T2 Profile, T3 OriginalProfile, T4 SignatureOptions, T5 SignatureDisplayOptions, T6 RequestDisplayOptions, T7 ExpirationDate);
    internal sealed record h<T1, T2, T3, T4, T5>(T1 Format, T2 HashAlgorithm, T3 Hash, T4 PropertyBag, T5 CertificateFilter);
    internal sealed record i<T1>(T1 CertificateKeyUsageFilter);
    internal sealed record j<T1, T2>(T1 FormattingType, T2 PropertyBag);
}
