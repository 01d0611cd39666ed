// Runs each job of the library once against the brokers that .ci/brokers starts.
// Arguments: [RabbitMQ host] [MQTT TCP port] [WebSocket URL], defaults 127.0.0.1, 1883, ws://127.0.0.1:9001.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Us.Core.Entity;
using Us.Core.Ext.MQTT;
using Us.Core.Ext.MQTT.WebMQTT;
using Us.Core.FrameWork.Utils;
using Us.Standard.UsTools;

// Any second argument that is not a whole number makes int.Parse throw a FormatException before
// anything connects.
string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 1883;
string wsUrl = args.Length > 2 ? args[2] : "ws://127.0.0.1:9001";
// MqttTests reads result 0 as a good connect and -1 as a failed one, with the exception in data,
// so each printed line shows which case occurred.
void Print(string step, APIResult r) => Console.WriteLine($"{step}: result={r.result} msg={r.msg}");

Console.WriteLine("== 1. RabbitMQ (KMQTTTools)");
// The bus handler is added before any client exists. In the UsKEventTools shown here, NotifyAsync
// runs handlers on the thread pool, so "bus:" lines can interleave with the other output.
UsKEventTools.AddEvent(UsKEvent_Key.key_send_mqtt, e => Console.WriteLine($"bus: {e.msg} {e.data}"));
var rabbit = new KMQTTTools();
// Both handlers are attached before Start, so they are in place for anything raised while Start
// runs.
rabbit.OnKReveiveEvent += (s, e) => Console.WriteLine($"received: {e.topic} {e.body}");
rabbit.OnKErrorEvent += (s, e) => Console.WriteLine($"error: {e.etype}");
var config = new MQTTConfigItem();
config.connection = new MQTTConfig_Conn() { UserName = "guest", Password = "guest", HostName = host };
// Going by RabbitMqTests, the broker-side queue is MQueuesName plus "_" and today's yyyyMMdd date.
// Both topics listed here are published to below, so each should come back through
// OnKReveiveEvent.
config.mqtt_key = new MQTTConfig_Key() { MQConnName = "example", MQueuesName = "example.queue", TopicList = new List<string>() { "example.a", "example.b" } };
config.config = new MQTTConfig_Exchange() { ExchangeName = "example.exchange", ExchangeType = "topic", AutoDelete = true };
Print("Start", rabbit.Start(config));
Print("MQTT_Publish example.a", rabbit.MQTT_Publish("example.a", "hello a"));
Print("MQTT_Publish example.b", rabbit.MQTT_Publish("example.b", "hello b"));
// Gives the consumer a second to print the two echoes before the MQTT steps start writing.
Thread.Sleep(1000);

// Works for both clients because KWebMqttTools derives from KTcpMqttTools and changes only
// WithServer. It connects first with a broken copy of the settings to show the failure result,
// then with the real settings, and then runs one subscribe, two publishes and a stop.
async Task RoundTrip(string name, KTcpMqttTools client, MQTTWebConnection conn, Action<MQTTWebConnection> wrong)
{
    Console.WriteLine($"== {name}");
    client.OnKReveiveEvent += (s, e) => Console.WriteLine($"received: {e.topic} {e.body}");
    // UserName, Password and autoReconnect are not copied, so the broken copy keeps their
    // defaults: null, null and false.
    var bad = new MQTTWebConnection() { HostName = conn.HostName, Port = conn.Port, WebSocketURL = conn.WebSocketURL, ClientId = conn.ClientId, KeepAlivePeriod = 30 };
    // The callback changes only the copy, so conn is still intact for the second SetConfig.
    wrong(bad);
    client.SetConfig(bad);
    Print("ConnWebServer (wrong address)", await client.ConnWebServer());
    client.SetConfig(conn);
    Print("ConnWebServer", await client.ConnWebServer());
    await client.SubscribeAsync("example/topic");
    await client.PublishAsync("example/topic", "first");
    await client.PublishAsync("example/topic", "second");
    // Leaves time for both echoes to arrive before StopWebServer ends the session.
    await Task.Delay(1000);
    await client.StopWebServer();
}
var tcp = new MQTTWebConnection() { HostName = host, Port = port, ClientId = "example-tcp", KeepAlivePeriod = 30, autoReconnect = true };
// Nothing listens on port 1, so the first attempt fails, just as
// WrongPortReturnsErrorWithException expects.
await RoundTrip("2. MQTT over TCP (KTcpMqttTools)", new KTcpMqttTools(), tcp, c => c.Port = 1);
var web = new MQTTWebConnection() { WebSocketURL = wsUrl, ClientId = "example-web", KeepAlivePeriod = 30, autoReconnect = true };
// For the WebSocket client, WithServer reads only WebSocketURL, so the broken case has to change
// the URL rather than the port.
await RoundTrip("3. MQTT over WebSocket (KWebMqttTools)", new KWebMqttTools(), web, c => c.WebSocketURL = "ws://127.0.0.1:1/");

Console.WriteLine("== 4. Online status report (KServerOnlineTools)");
var watcher = new KTcpMqttTools();
// The semaphore counts reports. Each received message releases it once, and each WaitAsync below
// consumes one.
var arrived = new SemaphoreSlim(0);
watcher.OnKReveiveEvent += (s, e) => { Console.WriteLine($"status report: {e.topic} {e.body}"); arrived.Release(); };
watcher.SetConfig(new MQTTWebConnection() { HostName = host, Port = port, ClientId = "example-watch", KeepAlivePeriod = 30 });
Print("ConnWebServer", await watcher.ConnWebServer());
// The watcher subscribes before KServerOnlineIn publishes, so it is already listening when the
// first report goes out.
await watcher.SubscribeAsync(KServerOnlineTools.CreateDefaultConn().topic_status);
var para = new MQTTWebOnlinePara() { waittime = 1, prolongedtime = 1, dateformat = "yyyyMMdd", name = "example", version = "1.0", WebSocketURL = wsUrl };
KServerOnlineTools.KServerOnlineIn(para);
// WaitAsync returns false after 20 seconds without a release, which prints "report arrived:
// False".
Console.WriteLine("report arrived: " + await arrived.WaitAsync(TimeSpan.FromSeconds(20)));
// The next report starts once the first one has ended and the new date format gives a new date.
for (int i = 0; i < 20 && KServerOnlineRunTools.isRunConn; i++) await Task.Delay(500);
KServerOnlineTools.KServerOnlineIn(new MQTTWebOnlinePara() { waittime = 1, prolongedtime = 1, dateformat = "yyyyMMddHHmm", name = "example2", version = "1.1", WebSocketURL = wsUrl });
// The same semaphore is reused, so any extra first report still waiting in it would also make this
// print True.
Console.WriteLine("second report arrived: " + await arrived.WaitAsync(TimeSpan.FromSeconds(20)));
await watcher.StopWebServer();
