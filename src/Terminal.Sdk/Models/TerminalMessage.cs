/*
 * JSON message envelope: a method name, plus, in the generic subclass, a typed data part, under
 * the names "method" and "data".
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class TerminalMessage
    {
        [JsonProperty("method")]
        public string Method { get; set; }
    }

    public class TerminalMessage<T> : TerminalMessage
    {
        public TerminalMessage(string method, T data)
        {
            Method = method;
            Data = data;
        }

        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
