// Stand-in for the terminal management server, for running Terminal.Sdk on one machine: the calls the SDK makes and the operator's side, with its state in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

var app = WebApplication.CreateBuilder(args).Build();
var rabbitMq = app.Configuration.GetSection("RabbitMq");
var rabbitMqConfig = new
{
    host = rabbitMq["Host"] ?? "localhost",
    port = int.Parse(rabbitMq["Port"] ?? "5672"),
    user = rabbitMq["User"] ?? "guest",
    password = rabbitMq["Password"] ?? "guest",
    vhost = rabbitMq["Vhost"] ?? "/"
};
var state = new object();
var terminals = new Dictionary<Guid, JsonObject>();
var tasks = new Dictionary<Guid, (Guid TerminalId, string ComponentKey, JsonObject Task)>();

JsonObject Terminal(Guid terminalId)
{
    return terminals.TryGetValue(terminalId, out var terminal) ? terminal : terminals[terminalId] = new JsonObject { ["attributes"] = new JsonObject(), ["configs"] = new JsonObject() };
}

void SetAttributes(Guid terminalId, JsonArray body)
{
    lock (state)
    {
        foreach (var attribute in body)
        {
            Terminal(terminalId)["attributes"][(string)attribute["key"]] = (string)attribute["value"];
        }
    }
}

void SetConfig(Guid terminalId, string componentKey, JsonNode data)
{
    lock (state)
    {
        Terminal(terminalId)["configs"][componentKey] = data?.DeepClone();
    }
}

void Publish(Guid terminalId, string componentKey, string method, JsonNode data)
{
    var factory = new ConnectionFactory { HostName = rabbitMqConfig.host, Port = rabbitMqConfig.port, UserName = rabbitMqConfig.user, Password = rabbitMqConfig.password, VirtualHost = rabbitMqConfig.vhost };
    using var connection = factory.CreateConnection();
    using var channel = connection.CreateModel();
    var message = new JsonObject { ["method"] = method, ["data"] = data.DeepClone() };
    channel.BasicPublish("", $"{terminalId}-{componentKey}", null, Encoding.UTF8.GetBytes(message.ToJsonString()));
}

app.MapPut("/api/v1/terminals/{terminalId:guid}/components/{componentKey}/connect", (Guid terminalId, string componentKey, JsonObject body) =>
{
    SetAttributes(terminalId, body["attributes"].AsArray());
    lock (state)
    {
        var data = Terminal(terminalId)["configs"][componentKey]?.DeepClone();
        return Results.Json(new
        {
            id = terminalId,
            tasks = tasks.Values.Where(item => item.TerminalId == terminalId && item.ComponentKey == componentKey && (string)item.Task["status"] == "InProcess").Select(item => item.Task.DeepClone()).ToList(),
            rabbit_mq_config = rabbitMqConfig,
            config = data == null ? null : new { key = componentKey, data }
        });
    }
});

app.MapPut("/api/v1/terminals/{terminalId:guid}/attributes", (Guid terminalId, JsonArray body) => SetAttributes(terminalId, body));

app.MapPut("/api/v1/terminals/{terminalId:guid}/configs", (Guid terminalId, JsonArray body) =>
{
    foreach (var config in body)
    {
        SetConfig(terminalId, (string)config["key"], config["data"]);
    }
});

app.MapPut("/api/v1/tasks/{taskId:guid}", async (Guid taskId, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["result_file"];
    lock (state)
    {
        if (!tasks.TryGetValue(taskId, out var stored))
        {
            return Results.NotFound();
        }

        stored.Task["status"] = form["status"].ToString();
        stored.Task["result"] = JsonNode.Parse(form["result"].ToString());
        stored.Task["result_file"] = file == null ? null : new JsonObject { ["name"] = file.FileName, ["length"] = file.Length };
        return Results.Ok();
    }
});

app.MapPost("/api/v1/terminals/{terminalId:guid}/components/{componentKey}/tasks", (Guid terminalId, string componentKey, JsonObject body) =>
{
    var task = new JsonObject
    {
        ["id"] = Guid.NewGuid(),
        ["method"] = body["method"]?.DeepClone(),
        ["status"] = "InProcess",
        ["payload"] = body["payload"]?.DeepClone(),
        ["created_at"] = DateTimeOffset.UtcNow,
        ["relative_expiration"] = body["relative_expiration"]?.DeepClone()
    };
    lock (state)
    {
        tasks[(Guid)task["id"]] = (terminalId, componentKey, task.DeepClone().AsObject());
    }

    Publish(terminalId, componentKey, "create_task", task);
    return task;
});

app.MapPost("/api/v1/terminals/{terminalId:guid}/components/{componentKey}/config", (Guid terminalId, string componentKey, JsonNode body) =>
{
    SetConfig(terminalId, componentKey, body);
    Publish(terminalId, componentKey, "update_config", new JsonObject { ["key"] = componentKey, ["data"] = body.DeepClone() });
});

app.MapGet("/api/v1/terminals/{terminalId:guid}", (Guid terminalId) =>
{
    lock (state)
    {
        return Terminal(terminalId).DeepClone();
    }
});

app.MapGet("/api/v1/tasks/{taskId:guid}", (Guid taskId) =>
{
    lock (state)
    {
        return tasks.TryGetValue(taskId, out var stored) ? Results.Json(stored.Task.DeepClone()) : Results.NotFound();
    }
});

app.Run();
