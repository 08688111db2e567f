/*
 * A config tagged with its key; the JSON names are "key" and "data".
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class UpdateConfig<TConfig>
    {
        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("data")]
        public TConfig Data { get; set; }
    }
}
