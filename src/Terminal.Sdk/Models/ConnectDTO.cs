/*
 * Parsed connect response holding the component id, tasks, broker settings and config; Tasks
 * starts as an empty array, so it is never null when the JSON leaves the field out.
 */
using Newtonsoft.Json;
using System;

namespace Terminal.Sdk.Models
{
    public class ConnectDTO
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("tasks")]
        public TerminalTask[] Tasks { get; set; } = Array.Empty<TerminalTask>();
        [JsonProperty("rabbit_mq_config")]
        public RabbitMqConfig RabbitMqConfig { get; set; }
        [JsonProperty("config")]
        public ComponentConfig Config { get; set; }
    }
}
