/*
 * One attribute as a key/value string pair in JSON.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class UpdateAttributeBody
    {
        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
