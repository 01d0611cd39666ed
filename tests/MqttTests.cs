// KTcpMqttTools, KWebMqttTools and KServerOnlineTools against the mosquitto broker that
// .ci/brokers starts on 127.0.0.1 (TCP 1883, WebSocket 9001).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Us.Core.Entity;
using Us.Core.Ext.MQTT;
using Us.Core.Ext.MQTT.WebMQTT;
using Us.Core.FrameWork.Utils;
using Xunit;

public class MqttTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this queue never carries messages from one
    /// test into another.
    /// </summary>
    private readonly BlockingCollection<OnKWebReveiveEventArgs> received = new();

    /// <summary>
    /// Every connection built here has autoReconnect on. Passing port 1 gives an address where
    /// nothing listens.
    /// </summary>
    private static MQTTWebConnection Tcp(string clientId, int port = 1883) => new MQTTWebConnection()
    {
        HostName = "127.0.0.1", Port = port, ClientId = clientId, KeepAlivePeriod = 30, autoReconnect = true
    };

    /// <summary>
    /// The handler is added before connecting so no delivery is missed. The connect must return
    /// result 0 before the subscribe is sent.
    /// </summary>
    private async Task<KTcpMqttTools> Connect(KTcpMqttTools client, MQTTWebConnection conn, string topic)
    {
        client.OnKReveiveEvent += (s, e) => received.Add(e);
        client.SetConfig(conn);
        Assert.Equal(0, (await client.ConnWebServer()).result);
        await client.SubscribeAsync(topic);
        return client;
    }

    private void AssertReceived(string topic, string body)
    {
        // Waits up to 10 seconds and takes messages in arrival order, so a test that expects two
        // messages calls this twice.
        Assert.True(received.TryTake(out var e, TimeSpan.FromSeconds(10)), "nothing received");
        // Comparing tuples checks topic and body in one assertion, and both values show in the
        // failure message.
        Assert.Equal((topic, body), (e.topic, e.body));
    }

    [Fact]
    public async Task TcpRoundTrip()
    {
        var client = await Connect(new KTcpMqttTools(), Tcp("test-tcp"), "test/tcp");
        await client.PublishAsync("test/tcp", "hello");
        AssertReceived("test/tcp", "hello");
        await client.StopWebServer();
    }

    [Fact]
    public async Task WrongPortReturnsErrorWithException()
    {
        var client = new KTcpMqttTools();
        client.SetConfig(Tcp("test-wrong", port: 1));
        var r = await client.ConnWebServer();
        Assert.Equal(-1, r.result);
        // A failed connect is expected to carry its exception in data.
        Assert.IsAssignableFrom<Exception>(r.data);
    }

    [Fact]
    public async Task WebSocketRoundTrip()
    {
        // No HostName or Port is set, because KWebMqttTools builds its server only from
        // WebSocketURL. autoReconnect stays false.
        var conn = new MQTTWebConnection() { WebSocketURL = "ws://127.0.0.1:9001", ClientId = "test-web", KeepAlivePeriod = 30 };
        var client = await Connect(new KWebMqttTools(), conn, "test/web");
        await client.PublishAsync("test/web", "hello");
        AssertReceived("test/web", "hello");
        await client.StopWebServer();
    }

    [Fact]
    public async Task ReconnectRestoresSubscriptionsUntilStopped()
    {
        var client = await Connect(new KTcpMqttTools(), Tcp("test-kicked"), "test/kick");
        // The sender subscribes to an unused topic because both clients feed the shared queue.
        // Subscribing to test/kick would put each message in it twice.
        var sender = await Connect(new KTcpMqttTools(), Tcp("test-sender"), "test/none");
        // A second client with the same id makes the broker drop the first one.
        var intruder = new KTcpMqttTools();
        intruder.SetConfig(Tcp("test-kicked"));
        // With reconnect off, only the kicked client tries to come back, so the two do not keep
        // taking the id from each other.
        intruder.ConnectionConfig.autoReconnect = false;
        await intruder.ConnWebServer();
        bool back = false;
        // Up to 20 rounds of a 500 ms pause, one publish and a 500 ms wait, so about 20 seconds in
        // all before the test gives up.
        for (int i = 0; i < 20 && !back; i++)
        {
            await Task.Delay(500);
            await sender.PublishAsync("test/kick", "again");
            back = received.TryTake(out var e, TimeSpan.FromMilliseconds(500));
            // Anything that does arrive must be this test's "again" message.
            Assert.True(!back || e.body == "again");
        }
        Assert.True(back, "subscription not restored after reconnect");
        await client.StopWebServer();
        await Task.Delay(500);
        // Drains echoes left over from earlier rounds, so the check below sees only traffic
        // published after the stop.
        while (received.TryTake(out _)) { }
        await sender.PublishAsync("test/kick", "after stop");
        // Nothing must arrive within 2 seconds, which shows that StopWebServer also ends automatic
        // reconnecting.
        Assert.False(received.TryTake(out _, TimeSpan.FromSeconds(2)), "received after StopWebServer");
        await sender.StopWebServer();
    }

    [Fact]
    public async Task OnlineReportArrivesOnStatusTopic()
    {
        string topic = KServerOnlineTools.CreateDefaultConn().topic_status;
        var watcher = await Connect(new KTcpMqttTools(), Tcp("test-watch"), topic);
        KServerOnlineTools.KServerOnlineIn(new MQTTWebOnlinePara()
        {
            waittime = 1, prolongedtime = 1, dateformat = "yyyyMMdd", name = "test", version = "1.0", WebSocketURL = "ws://127.0.0.1:9001"
        });
        Assert.True(received.TryTake(out var e, TimeSpan.FromSeconds(20)), "no status report");
        // The body is the JSON form of KWebMqttPara.KC_Request: key "status", and data.cdata.state
        // "online" with a non-empty fcode.
        var request = JObject.Parse(e.body);
        Assert.Equal("status", (string)request["key"]);
        Assert.Equal("online", (string)request["data"]["cdata"]["state"]);
        Assert.False(string.IsNullOrEmpty((string)request["data"]["cdata"]["fcode"]));
        await watcher.StopWebServer();
    }
}
