/*
 * Checks which attributes TerminalService.GetAttributes builds from WMI data and from settings.
 * The constructor writes a fixed WMI repository to a temp file and points WMI_REPOSITORY at it,
 * where the System.Management searcher reads it; each test then builds a fresh service over that
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    public class GetAttributesTests
    {
        /// <summary>
        /// The two Processor instances check that only the first is used, MaxClockSpeed is a JSON
        /// number to check conversion to text, and the empty BIOS SerialNumber checks that empty
        /// values are dropped.
        /// </summary>
        private const string Wmi = """
            {
                "Win32_ComputerSystemProduct": [{ "UUID": "4c4c4544-0042-3510-8058-b4c04f4a3732" }],
                "Win32_Processor": [{ "Caption": "Intel64 Family 6", "MaxClockSpeed": 3000 }, { "Caption": "Second CPU" }],
                "Win32_BIOS": [{ "Name": "1.4.2", "SerialNumber": "" }]
            }
            """;

        public GetAttributesTests()
        {
            var path = Path.Combine(Path.GetTempPath(), "terminal-sdk-tests-wmi.json");
            File.WriteAllText(path, Wmi);
            // The variable is process-wide; every test writes the same path and content, so all
            // tests read identical data.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
        }

        private static Dictionary<string, string> GetAttributes(bool useDefaultAttributes)
        {
            var settings = new TerminalSdkSettings
            {
                UseDefaultAttributes = useDefaultAttributes,
                Attributes = new Dictionary<string, string> { ["Shop.Name"] = "Main", ["Shop.Blank"] = " ", ["Win32.BIOS.Name"] = "repeated" }
            };
            var terminalService = new TerminalService(Serilog.Core.Logger.None, new DeviceService(), settings);
            return terminalService.GetAttributes().ToDictionary(item => item.Key, item => item.Value);
        }

        [Fact]
        public void WithDefaultAttributesReadsWmiAndAddsSettings()
        {
            var attributes = GetAttributes(true);

            Assert.Equal("4c4c4544-0042-3510-8058-b4c04f4a3732", attributes["Device.DeviceGuid"]);
            Assert.Equal("Intel64 Family 6", attributes["Win32.Processor.Caption"]);
            Assert.Equal("3000", attributes["Win32.Processor.MaxClockSpeed"]);
            Assert.Equal("1.4.2", attributes["Win32.BIOS.Name"]);
            Assert.Equal("Main", attributes["Shop.Name"]);
            Assert.DoesNotContain("Win32.BIOS.SerialNumber", attributes.Keys);
            Assert.DoesNotContain("Shop.Blank", attributes.Keys);
        }

        [Fact]
        public void WithoutDefaultAttributesKeepsDeviceGuidAndSettings()
        {
            var attributes = GetAttributes(false);

            Assert.Equal(new[] { "Device.DeviceGuid", "Shop.Name", "Win32.BIOS.Name" }, attributes.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.Equal("repeated", attributes["Win32.BIOS.Name"]);
        }
    }
}
