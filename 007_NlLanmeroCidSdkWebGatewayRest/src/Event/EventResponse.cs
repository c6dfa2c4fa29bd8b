using System;
using System.Text.Json;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event
{
    /// <summary>
    /// One pushed event: the id to acknowledge, the kind ("Kind" or "Ns.Kind, Asm") and the payload,
    /// which the proxies deserialize once the kind is known.
    /// </summary>
    internal class EventResponse
    {
        public Guid MessageId { get; set; }

        public string ResponseType { get; set; }

        public JsonElement Data { get; set; }
    }
}
