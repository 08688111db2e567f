/*
 * A task as sent to a terminal, read with Newtonsoft under snake_case JSON names; the caller
 * chooses the payload type.
 */
using Newtonsoft.Json;
using System;

namespace Terminal.Sdk.Models
{
    /// <summary>
    /// A task whose payload is left untyped.
    /// </summary>
    public class TerminalTask : TerminalTask<object>
    {
    }

    public class TerminalTask<TPayload>
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("status")]
        public TerminalTaskStatus Status { get; set; }
        [JsonProperty("payload")]
        public TPayload Payload { get; set; }
        [JsonProperty("created_at")]
        public DateTimeOffset CreatedAt { get; set; }
        [JsonProperty("relative_expiration")]
        public int RelativeExpiration { get; set; }
    }
}
