/*
 * Registers a component with a terminal server over HTTP, then consumes a RabbitMQ queue and
 * funnels every message text into one Rx subject. ConnectAsync sends device attributes, keeps the
 * returned ConnectDTO and replays its in-process tasks and matching config into the subject as if
 * they came from the broker. ConnectWithMqAsync takes broker settings from that DTO and consumes a
 * queue named from terminal id and component key. OnConfigUpdated and OnTaskCreated filter the
 * subject by the message's method field, and task outcomes go back over HTTP through
 * TaskCompleteAsync. Since a Subject keeps no history, handlers registered after connecting miss
 * the replayed items.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    public sealed class TerminalService : ITerminalService
    {
        private readonly ILogger _logger;
        private readonly TerminalSdkSettings _settings;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Each ConnectWithMqAsync call replaces the connection, channel and consumer, disposing
        /// the earlier connection and channel first.
        /// </summary>
        private IConnection _connection;
        private IModel _channel;
        private EventingBasicConsumer _consumer;
        /// <summary>
        /// Stays null until a connect request succeeds; ConnectWithMqAsync reads the broker
        /// settings from it and calls ConnectAsync only while it is still null.
        /// </summary>
        private ConnectDTO _connect;
        /// <summary>
        /// Shared stream of raw JSON message texts, fed both by the connect replay and by
        /// OnReceived; each subscriber deserializes the text itself, and OnNext runs the
        /// subscribers synchronously on the thread that pushes.
        /// </summary>
        private readonly Subject<string> _received;

        public TerminalService(ILogger logger, IDeviceService deviceService, TerminalSdkSettings settings)
        {
            _logger = logger;
            _settings = settings;
            _deviceService = deviceService;
            _received = new Subject<string>();
        }

        /// <summary>
        /// Only logs the consumer shutdown; nothing here reconnects, so consuming resumes only with
        /// a new ConnectWithMqAsync call.
        /// </summary>
        private void OnShutdown(object sender, ShutdownEventArgs e)
        {
            _logger.Information("[TerminalService] OnShutdown");
        }

        /// <summary>
        /// Each call adds its own subscription. A message is parsed once as a plain TerminalMessage
        /// to check for "update_config", then again with the typed config, and the inner Data of
        /// the UpdateConfig is passed to the handler.
        /// </summary>
        public void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class
        {
            _received.AsObservable()
                    .Where(text => JsonConvert.DeserializeObject<TerminalMessage>(text).Method == "update_config")
                    .Select(text => JsonConvert.DeserializeObject<TerminalMessage<UpdateConfig<TConfig>>>(text).Data.Data)
                    .Subscribe(item =>
                    {
                        _logger.Information("[TerminalService] Config received: {@Config}", item);
                        handler(item);
                    });
        }

        /// <summary>
        /// Each call adds its own subscription; a message passes only when its method is
        /// "create_task" and the embedded task's Method equals methodName, so two handlers
        /// registered under the same name both run. The lambda is async, so OnNext returns at its
        /// first await and the broker ack in OnReceived can come before the failure report
        /// finishes.
        /// </summary>
        public void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler) where TPayload : class
        {
            _received.AsObservable()
                    .Where(text => JsonConvert.DeserializeObject<TerminalMessage>(text).Method == "create_task")
                    .Where(text => JsonConvert.DeserializeObject<TerminalMessage<TerminalTask>>(text).Data.Method == methodName)
                    .Subscribe(async (text) =>
                    {
                        // The id is read with the untyped task type before the try, so the catch
                        // can still report a failure when the typed payload fails to deserialize.
                        var taskId = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask>>(text).Data.Id;
                        try
                        {
                            var task = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask<TPayload>>>(text).Data;

                            // Expiry is CreatedAt plus RelativeExpiration seconds: a task created
                            // at T with 30 expires at T+30s, so one processed at T+31s is reported
                            // Failed with an error message and the handler never runs.
                            var expirationDate = task.CreatedAt.AddSeconds(task.RelativeExpiration);
                            var dateNow = DateTimeOffset.UtcNow;
                            if (expirationDate < dateNow)
                            {
                                await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, new { ErrorMessage = $"Task received by handler expired. Expiration time: {expirationDate}, processing time: {dateNow}." });
                                return;
                            }

                            _logger.Information("[TerminalService] Task received. Expiration time: {expirationDate}, processing time: {dateNow}. Data: {@Task}", expirationDate, dateNow, task);
                            // The handler runs synchronously and is left to report success itself;
                            // any exception it throws is caught below and reported as Failed.
                            handler(task);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                            // The exception object itself becomes the result, and
                            // TaskCompleteAsync serializes it to JSON.
                            await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, ex);
                        }
                    });
        }

        /// <summary>
        /// Sends a multipart PUT to the task endpoint: the status as the enum member name, the
        /// result as JSON text and, when filePath is given, the file under "result_file" with its
        /// file name. Every failure is logged and swallowed, including a non-success status or a
        /// file that cannot be opened, so callers cannot tell whether the report arrived.
        /// </summary>
        public async Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result, string filePath = null) where TResult : class
        {
            try
            {
                var server = _settings.Server;
                var url = $"{server}/api/v1/tasks/{taskId}";
                using var client = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Put, url);
                request.Headers.Add("Component-Token", _settings.ComponentToken);
                var content = new MultipartFormDataContent{
                        { new StringContent(terminalTaskStatus.ToString()), "status" },
                        { new StringContent(JsonConvert.SerializeObject(result)), "result" }
                    };
                // The file is opened before sending and closed only when the method ends, after
                // the response; if opening throws, nothing is sent.
                using var stream = filePath != null ? System.IO.File.OpenRead(filePath) : null;
                if (stream != null)
                {
                    var fileInfo = new System.IO.FileInfo(filePath);
                    var name = fileInfo.Name;
                    content.Add(new StreamContent(stream), "result_file", name);
                }

                request.Content = content;

                using var response = await client.SendAsync(request);

                response.EnsureSuccessStatusCode();

                // The response body is read and discarded.
                await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Wraps the config in a one-element list with the component key and PUTs it as JSON to the
        /// terminal's configs endpoint. Unlike TaskCompleteAsync, nothing is caught:
        /// EnsureSuccessStatusCode throws on a non-success status and the exception reaches the
        /// caller.
        /// </summary>
        public async Task UpdateConfigAsync<TConfig>(TConfig config) where TConfig : class
        {
            var body = new List<UpdateConfig<TConfig>>() { new UpdateConfig<TConfig>() { Key = _settings.ComponentKey, Data = config } };
            var server = _settings.Server;
            var terminalId = _settings.TerminalId;
            var url = $"{server}/api/v1/terminals/{terminalId}/configs";
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Add("Component-Token", _settings.ComponentToken);
            using var content = new StringContent(JsonConvert.SerializeObject(body), null, "application/json");
            request.Content = content;

            using var response = await client.SendAsync(request);

            response.EnsureSuccessStatusCode();

            await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// PUTs the given array as JSON to the terminal's attributes endpoint; as in
        /// UpdateConfigAsync, errors and non-success statuses reach the caller.
        /// </summary>
        public async Task UpdateAttributesAsync(UpdateAttributeBody[] attributes)
        {
            var server = _settings.Server;
            var terminalId = _settings.TerminalId;
            var url = $"{server}/api/v1/terminals/{terminalId}/attributes";
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Add("Component-Token", _settings.ComponentToken);
            using var content = new StringContent(JsonConvert.SerializeObject(attributes), null, "application/json");
            request.Content = content;

            using var response = await client.SendAsync(request);

            response.EnsureSuccessStatusCode();

            await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Tries the connect request up to 20 times, with a one-second blocking sleep after each of
        /// the first 19 failures. The filter lets the inner catch handle only attempts 0 to 18; the
        /// 20th failure skips it and lands in the outer catch, which logs it and returns normally.
        /// _connect is then left as it was, which is null if no earlier connect succeeded.
        /// </summary>
        public async Task ConnectAsync()
        {
            try
            {
                var terminalId = _settings.TerminalId;
                var componentName = _settings.ComponentKey;
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        _connect = await ConnectAsync(terminalId, componentName);
                        return;
                    }
                    catch (Exception ex) when (i < 19)
                    {
                        // The attempt number is zero-based, so the first failure logs 0.
                        _logger.Information("Connection was faled atempt:{Retry} with error: {Message}", i, ex.Message);
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Runs the HTTP connect first when no connect result is stored yet; if _connect is still
        /// null after that, reading its RabbitMqConfig below throws a NullReferenceException to the
        /// caller.
        /// </summary>
        public async Task ConnectWithMqAsync()
        {
            if (_connect == null)
            {
                await ConnectAsync();
            }

            var terminalId = _settings.TerminalId;
            var componentName = _settings.ComponentKey;
            // The queue is named from the terminal id and component key: terminal id G with key
            // "scanner" gives "G-scanner".
            var routingKey = $"{terminalId}-{componentName}";

            var factory = new ConnectionFactory
            {
                HostName = _connect.RabbitMqConfig.Host,
                VirtualHost = _connect.RabbitMqConfig.Vhost,
                Port = _connect.RabbitMqConfig.Port,
                UserName = _connect.RabbitMqConfig.User,
                Password = _connect.RabbitMqConfig.Password
            };

            // The earlier connection and channel are disposed before being replaced, so calling
            // this again reconnects rather than keeping a second connection open.
            _connection?.Dispose();
            _connection = factory.CreateConnection();
            _channel?.Dispose();
            _channel = _connection.CreateModel();
            // RabbitMQ accepts a redeclaration of an existing queue with the same flags;
            // autoDelete lets the broker remove the queue once its last consumer goes away.
            _ = _channel.QueueDeclare(routingKey,
                                durable: true,
                                exclusive: false,
                                autoDelete: true,
                                arguments: null);

            // The handlers are attached before BasicConsume starts deliveries, so no message
            // arrives while no handler is attached.
            _consumer = new EventingBasicConsumer(_channel);
            _consumer.Received += OnReceived;
            _consumer.Shutdown += OnShutdown;

            // With autoAck false, each message stays unacknowledged until OnReceived calls
            // BasicAck, and the broker redelivers unacknowledged messages if the channel closes
            // first.
            _ = _channel.BasicConsume(queue: routingKey,
                                              autoAck: false,
                                              consumer: _consumer);
        }

        /// <summary>
        /// PUTs the collected attributes to the component's connect endpoint and parses the
        /// response into a ConnectDTO. Before returning it pushes synthetic messages into the
        /// subject: one "create_task" message per task still InProcess, and one "update_config"
        /// message when the returned config's key equals the component key. Pending work therefore
        /// reaches handlers the same way broker messages do. Errors are logged and rethrown, so the
        /// retry loop in the public ConnectAsync sees them.
        /// </summary>
        private async Task<ConnectDTO> ConnectAsync(Guid terminalId, string componentName)
        {
            try
            {
                var body = new ConnectBody
                {
                    Attributes = GetAttributes()
                };

                var server = _settings.Server;
                var url = $"{server}/api/v1/terminals/{terminalId}/components/{componentName}/connect";

                using var client = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Put, url);
                request.Headers.Add("Component-Token", _settings.ComponentToken);
                using var content = new StringContent(JsonConvert.SerializeObject(body), null, "application/json");
                request.Content = content;

                using var response = await client.SendAsync(request);

                response.EnsureSuccessStatusCode();

                var stringResult = await response.Content.ReadAsStringAsync();
                var info = JsonConvert.DeserializeObject<ConnectDTO>(stringResult);

                // Only InProcess tasks are replayed; null entries, other statuses, a null task
                // array and a null response are skipped.
                info?.Tasks?.Where(item => item?.Status == TerminalTaskStatus.InProcess)
                                .ToList().ForEach(item => _received.OnNext(JsonConvert.SerializeObject(new TerminalMessage<TerminalTask>("create_task", item))));

                // A config for another key, or no config at all, is not replayed.
                if (info?.Config?.Key == componentName)
                {
                    var data = JsonConvert.SerializeObject(new TerminalMessage<ComponentConfig>("update_config", info.Config));
                    _received.OnNext(data);
                }

                return info;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Decodes the body as UTF-8 and pushes the text into the subject, so subscribers run
        /// inside this call on the consumer's thread. Because of the inner catch, a message whose
        /// handling throws is still acknowledged and so is not redelivered; the outer catch covers
        /// only a failing acknowledgement.
        /// </summary>
        private void OnReceived(object ch, BasicDeliverEventArgs ea)
        {
            try
            {
                try
                {
                    var body = ea.Body;

                    var content = Encoding.UTF8.GetString(body.ToArray());
                    _logger.Information("EventingBasicConsumer Received Content: {content}", content);

                    _received.OnNext(content);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                _channel.BasicAck(ea.DeliveryTag, multiple: false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Builds the attribute list sent on connect, and always tries to add the device GUID. With
        /// UseDefaultAttributes each hardware group is read in its own try, so one failing group
        /// does not stop the others, though keys added inside a group before its failure stay.
        /// Entries from settings come last; Dictionary.Add throws on a duplicate key, so a settings
        /// entry with an existing key is logged and the earlier value is kept.
        /// </summary>
        public UpdateAttributeBody[] GetAttributes()
        {
            var defaultAttributes = new Dictionary<string, string>();

            try
            {
                defaultAttributes.Add("Device.DeviceGuid", _deviceService.TryGetDeviceGuid().ToString());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
            }

            if (_settings.UseDefaultAttributes)
            {
                try
                {
                    defaultAttributes.Add("Device.MacAddress", _deviceService.TryGetMacAddress());
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {
                    var deviceProcessor = _deviceService.GetDeviceProcessor();
                    defaultAttributes.Add("Win32.Processor.Caption", deviceProcessor.Caption);
                    defaultAttributes.Add("Win32.Processor.DeviceID", deviceProcessor.DeviceID);
                    defaultAttributes.Add("Win32.Processor.Manufacturer", deviceProcessor.Manufacturer);
                    defaultAttributes.Add("Win32.Processor.MaxClockSpeed", deviceProcessor.MaxClockSpeed);
                    defaultAttributes.Add("Win32.Processor.Name", deviceProcessor.Name);
                    defaultAttributes.Add("Win32.Processor.SocketDesignation", deviceProcessor.SocketDesignation);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {
                    var deviceSystemEnclosure = _deviceService.GetDeviceSystemEnclosure();
                    defaultAttributes.Add("Win32.SystemEnclosure.Manufacturer", deviceSystemEnclosure.Manufacturer);
                    defaultAttributes.Add("Win32.SystemEnclosure.Model", deviceSystemEnclosure.Model);
                    defaultAttributes.Add("Win32.SystemEnclosure.LockPresent", deviceSystemEnclosure.LockPresent);
                    defaultAttributes.Add("Win32.SystemEnclosure.SerialNumber", deviceSystemEnclosure.SerialNumber);
                    defaultAttributes.Add("Win32.SystemEnclosure.SMBIOSAssetTag", deviceSystemEnclosure.SMBIOSAssetTag);
                    defaultAttributes.Add("Win32.SystemEnclosure.SecurityStatus", deviceSystemEnclosure.SecurityStatus);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {

                    var deviceComputerSystem = _deviceService.GetDeviceComputerSystem();
                    defaultAttributes.Add("Win32.ComputerSystem.Domain", deviceComputerSystem.Domain);
                    defaultAttributes.Add("Win32.ComputerSystem.Manufacturer", deviceComputerSystem.Manufacturer);
                    defaultAttributes.Add("Win32.ComputerSystem.Model", deviceComputerSystem.Model);
                    defaultAttributes.Add("Win32.ComputerSystem.Name", deviceComputerSystem.Name);
                    defaultAttributes.Add("Win32.ComputerSystem.PrimaryOwnerName", deviceComputerSystem.PrimaryOwnerName);
                    defaultAttributes.Add("Win32.ComputerSystem.TotalPhysicalMemory", deviceComputerSystem.TotalPhysicalMemory);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {
                    var deviceOperatingSystem = _deviceService.GetDeviceOperatingSystem();
                    defaultAttributes.Add("Win32.OperatingSystem.OperatingSystem", deviceOperatingSystem.OperatingSystem);
                    defaultAttributes.Add("Win32.OperatingSystem.Organization", deviceOperatingSystem.Organization);
                    defaultAttributes.Add("Win32.OperatingSystem.BuildNumber", deviceOperatingSystem.BuildNumber);
                    defaultAttributes.Add("Win32.OperatingSystem.RegisteredUser", deviceOperatingSystem.RegisteredUser);
                    defaultAttributes.Add("Win32.OperatingSystem.SerialNumber", deviceOperatingSystem.SerialNumber);
                    defaultAttributes.Add("Win32.OperatingSystem.Version", deviceOperatingSystem.Version);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {
                    var deviceDiskDrive = _deviceService.GetDeviceDiskDrive();
                    defaultAttributes.Add("Win32.DiskDrive.Partitions", deviceDiskDrive.Partitions);
                    defaultAttributes.Add("Win32.DiskDrive.DeviceID", deviceDiskDrive.DeviceID);
                    defaultAttributes.Add("Win32.DiskDrive.Model", deviceDiskDrive.Model);
                    defaultAttributes.Add("Win32.DiskDrive.Size", deviceDiskDrive.Size);
                    defaultAttributes.Add("Win32.DiskDrive.Caption", deviceDiskDrive.Caption);
                    defaultAttributes.Add("Win32.DiskDrive.SerialNumber", deviceDiskDrive.SerialNumber);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }

                try
                {
                    var deviceBIOS = _deviceService.GetDeviceBIOS();
                    defaultAttributes.Add("Win32.BIOS.SMBIOSBIOSVersion", deviceBIOS.SMBIOSBIOSVersion);
                    defaultAttributes.Add("Win32.BIOS.Manufacturer", deviceBIOS.Manufacturer);
                    defaultAttributes.Add("Win32.BIOS.Name", deviceBIOS.Name);
                    defaultAttributes.Add("Win32.BIOS.SerialNumber", deviceBIOS.SerialNumber);
                    defaultAttributes.Add("Win32.BIOS.Version", deviceBIOS.Version);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[TerminalService] {ErrorMessage}", ex.Message);
                }
            }

            if (_settings.Attributes != null)
            {
                foreach (var attribute in _settings.Attributes)
                {
                    try
                    {
                        defaultAttributes.Add(attribute.Key, attribute.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                    }
                }
            }

            // Entries with null, empty or whitespace values are dropped: an empty MAC address
            // string, for example, yields no "Device.MacAddress" attribute.
            var attributes = defaultAttributes.Where(item => !string.IsNullOrWhiteSpace(item.Value)).Select(item => new UpdateAttributeBody
            {
                Key = item.Key,
                Value = item.Value
            }).ToArray();

            return attributes;
        }
    }
}
