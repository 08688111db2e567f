/*
 * Integration tests that drive TerminalService against a live server whose address comes from
 * TERMINAL_SERVER or a local default. Each test plays the operator through the server's HTTP
 * routes, creating tasks and configs, and awaits the SDK's handlers through TaskCompletionSource,
 * bounded by Timeout. xUnit builds a new instance per test, so each test has its own TerminalId
 * and its own server-side state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    public class TerminalServiceTests
    {
        public class EchoPayload
        {
            public string Text { get; set; }
        }

        public class KioskConfig
        {
            public int Volume { get; set; }
        }

        /// <summary>
        /// Bounds every wait, so a handler that never runs fails the test after ten seconds instead
        /// of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly string Server = Environment.GetEnvironmentVariable("TERMINAL_SERVER") ?? "http://127.0.0.1:5341";
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Server) };
        private readonly TerminalSdkSettings _settings = new TerminalSdkSettings
        {
            Server = Server,
            TerminalId = Guid.NewGuid(),
            ComponentKey = "kiosk",
            ComponentToken = "token"
        };
        private readonly TerminalService _terminalService;

        public TerminalServiceTests()
        {
            _terminalService = new TerminalService(Serilog.Core.Logger.None, new DeviceService(), _settings);
        }

        private async Task<JsonNode> CreateTaskAsync(string method, int relativeExpiration)
        {
            // Operator route; the response is the created task, whose id the tests compare with
            // what the SDK receives. A relativeExpiration of 0 makes a task the SDK is expected to
            // fail.
            var response = await Http.PostAsJsonAsync($"/api/v1/terminals/{_settings.TerminalId}/components/kiosk/tasks", new { method, payload = new { text = "hello" }, relative_expiration = relativeExpiration });
            return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonNode>();
        }

        private async Task SetConfigAsync(int volume)
        {
            var response = await Http.PostAsJsonAsync($"/api/v1/terminals/{_settings.TerminalId}/components/kiosk/config", new { volume });
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Polls every 100 ms until done holds or the deadline passes, and returns the last node
        /// either way, so the caller's assertion reports a timeout instead of an exception.
        /// </summary>
        private static async Task<JsonNode> WaitForAsync(string path, Func<JsonNode, bool> done)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                var node = await Http.GetFromJsonAsync<JsonNode>(path);
                if (done(node) || DateTime.UtcNow > deadline)
                {
                    return node;
                }

                await Task.Delay(100);
            }
        }

        [Fact]
        public async Task ConnectAsyncSendsAttributesAndHandsOnStoredConfigAndTasks()
        {
            // Set after the service was built, on the same settings object; the test expects these
            // attributes to reach the server when it connects.
            _settings.Attributes = new() { ["Shop.Name"] = "Main" };
            // The config and the task are created before ConnectAsync, so the handlers must get
            // them from the connect step itself.
            await SetConfigAsync(5);
            var created = await CreateTaskAsync("echo", 60);
            var config = new TaskCompletionSource<KioskConfig>();
            var task = new TaskCompletionSource<TerminalTask<EchoPayload>>();
            _terminalService.OnConfigUpdated<KioskConfig>(item => config.SetResult(item));
            _terminalService.OnTaskCreated<EchoPayload>("echo", item => task.SetResult(item));

            await _terminalService.ConnectAsync();

            // The posted JSON has lower-case "volume"; the handler is expected to get 5 in Volume,
            // because Newtonsoft matches property names without regard to case.
            Assert.Equal(5, (await config.Task.WaitAsync(Timeout)).Volume);
            var received = await task.Task.WaitAsync(Timeout);
            Assert.Equal((Guid)created["id"], received.Id);
            Assert.Equal("hello", received.Payload.Text);
            var terminal = await Http.GetFromJsonAsync<JsonNode>($"/api/v1/terminals/{_settings.TerminalId}");
            Assert.Equal("Main", (string)terminal["attributes"]["Shop.Name"]);
        }

        [Fact]
        public async Task ConnectWithMqAsyncHandsTasksToTheirMethodAndFailsExpiredOnes()
        {
            var other = new TaskCompletionSource<TerminalTask<EchoPayload>>();
            var echo = new TaskCompletionSource<TerminalTask<EchoPayload>>();
            // A handler for another method must not fire: each task is expected to reach only the
            // handler whose name matches.
            _terminalService.OnTaskCreated<EchoPayload>("reboot", item => other.SetResult(item));
            _terminalService.OnTaskCreated<EchoPayload>("echo", item => echo.SetResult(item));
            // Connect first, so both tasks arrive over the queue.
            await _terminalService.ConnectWithMqAsync();

            var expired = await CreateTaskAsync("echo", 0);
            var created = await CreateTaskAsync("echo", 60);

            var received = await echo.Task.WaitAsync(Timeout);
            Assert.Equal((Guid)created["id"], received.Id);
            Assert.Equal("hello", received.Payload.Text);
            Assert.False(other.Task.IsCompleted);
            // The expired task must not reach the echo handler; the test expects the SDK to report
            // it Failed and polls until its status changes.
            var expiredTask = await WaitForAsync($"/api/v1/tasks/{expired["id"]}", node => (string)node["status"] != "InProcess");
            Assert.Equal("Failed", (string)expiredTask["status"]);
        }

        [Fact]
        public async Task OnConfigUpdatedReceivesConfigOverTheQueue()
        {
            var config = new TaskCompletionSource<KioskConfig>();
            _terminalService.OnConfigUpdated<KioskConfig>(item => config.SetResult(item));
            // The handler is registered and the queue connected before the config is posted, so
            // the update can only arrive as a queue message.
            await _terminalService.ConnectWithMqAsync();

            await SetConfigAsync(7);

            Assert.Equal(7, (await config.Task.WaitAsync(Timeout)).Volume);
        }

        [Fact]
        public async Task TaskCompleteAsyncSendsStatusResultAndFile()
        {
            var created = await CreateTaskAsync("echo", 60);
            var filePath = Path.GetTempFileName();
            File.WriteAllText(filePath, "12345");

            await _terminalService.TaskCompleteAsync((Guid)created["id"], TerminalTaskStatus.Completed, new { text = "done" }, filePath);
            // This id is unknown to the server; the test expects the call to complete without
            // throwing.
            await _terminalService.TaskCompleteAsync(Guid.NewGuid(), TerminalTaskStatus.Completed, new { text = "unknown" });
            File.Delete(filePath);

            var task = await Http.GetFromJsonAsync<JsonNode>($"/api/v1/tasks/{created["id"]}");
            Assert.Equal("Completed", (string)task["status"]);
            Assert.Equal("done", (string)task["result"]["text"]);
            Assert.Equal(Path.GetFileName(filePath), (string)task["result_file"]["name"]);
            // 5 is the byte length of "12345" written above; the server is expected to record the
            // uploaded file's name and length.
            Assert.Equal(5, (int)task["result_file"]["length"]);
        }

        [Fact]
        public async Task UpdateConfigAndAttributesReachTheServer()
        {
            await _terminalService.UpdateConfigAsync(new KioskConfig { Volume = 3 });
            await _terminalService.UpdateAttributesAsync(new[] { new UpdateAttributeBody { Key = "Shop.Name", Value = "Main" } });

            var terminal = await Http.GetFromJsonAsync<JsonNode>($"/api/v1/terminals/{_settings.TerminalId}");
            // SetConfigAsync posts "volume" in lower case, but here the key is expected as
            // "Volume", the name the SDK serializes from KioskConfig.
            Assert.Equal(3, (int)terminal["configs"]["kiosk"]["Volume"]);
            Assert.Equal("Main", (string)terminal["attributes"]["Shop.Name"]);
        }
    }
}
