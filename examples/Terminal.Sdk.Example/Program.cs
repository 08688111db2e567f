/*
 * Connects one terminal component to the server, logs each config it receives and answers each
 * "echo" task by completing it with that task's own payload as the result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;

var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
// Needs four arguments in this order: server, terminal GUID, component key, token; fewer arguments
// or a malformed GUID throw before any connection is made.
var settings = new TerminalSdkSettings
{
    Server = args[0],
    TerminalId = Guid.Parse(args[1]),
    ComponentKey = args[2],
    ComponentToken = args[3],
    UseDefaultAttributes = true
};
var terminalService = new TerminalService(logger, new DeviceService(), settings);

terminalService.OnConfigUpdated<JObject>(config => logger.Information("[Example] Config: {Config}", config.ToString(Formatting.None)));
terminalService.OnTaskCreated<JObject>("echo", async task => await terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Completed, task.Payload));

await terminalService.ConnectWithMqAsync();
await Task.Delay(Timeout.Infinite);
