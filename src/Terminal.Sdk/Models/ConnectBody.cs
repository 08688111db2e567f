/*
 * JSON body for the connect request, carrying device attributes under "attributes".
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class ConnectBody
    {
        [JsonProperty("attributes")]
        public UpdateAttributeBody[] Attributes { get; set; }
    }
}
