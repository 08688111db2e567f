/*
 * Task states, written to JSON by name (such as "InProcess") rather than as numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Terminal.Sdk.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TerminalTaskStatus
    {
        InProcess,
        Completed,
        Failed
    }
}
