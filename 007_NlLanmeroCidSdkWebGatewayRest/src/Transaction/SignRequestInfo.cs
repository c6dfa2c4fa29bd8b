/*
 * Plain settable holder tying a session id and user name to a SignRequestStatus.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public class SignRequestInfo
    {
        public Guid SessionId { get; set; }

        public string UserName { get; set; }

        public SignRequestStatus Status { get; set; }
    }
}
