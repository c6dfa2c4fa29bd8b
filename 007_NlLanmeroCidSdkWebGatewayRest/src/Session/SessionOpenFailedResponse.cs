/*
 * Names a session that failed to open and the status it reached.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal class SessionOpenFailedResponse
    {
        public Guid SessionId { get; set; }

        public SessionStatus Status { get; set; }
    }
}
