/*
 * Response body naming a closed session and the reason it closed.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal class SessionClosedResponse
    {
        public Guid SessionId { get; set; }

        public SessionClosedReason Reason { get; set; }
    }
}
