/*
 * Settings the caller supplies: the server base URL, terminal id, component key, the token sent as
 * the Component-Token header, extra attributes and the switch for default device attributes.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Sdk.Models
{
    public class TerminalSdkSettings
    {
        public string Server { get; set; } = "http://203.0.113.10:5341";
        public Guid TerminalId { get; set; } = Guid.Empty;
        public string ComponentKey { get; set; } = string.Empty;
        public Dictionary<string, string> Attributes { get; set; }
        public string ComponentToken { get; set; }
        public bool UseDefaultAttributes { get; set; }
    }
}
