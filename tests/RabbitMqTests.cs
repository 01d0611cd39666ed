// KMQTTTools against the RabbitMQ broker that .ci/brokers starts on 127.0.0.1 (guest/guest).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using Us.Core.Ext.MQTT;
using Us.Core.FrameWork.Utils;
using Us.Standard.UsTools;
using Xunit;

public class RabbitMqTests
{
    private readonly BlockingCollection<OnKWebReveiveEventArgs> received = new();
    private readonly BlockingCollection<OnKErrorEventArgs> errors = new();

    /// <summary>
    /// The name is used as the connection name, the queue name and the topic prefix. All tests
    /// share test.exchange, and only the name keeps their traffic apart.
    /// </summary>
    private KMQTTTools Start(string name, bool autoAck = true)
    {
        var tools = new KMQTTTools() { _autoAck = autoAck };
        tools.OnKReveiveEvent += (s, e) => received.Add(e);
        tools.OnKErrorEvent += (s, e) => errors.Add(e);
        var config = new MQTTConfigItem();
        config.connection = new MQTTConfig_Conn() { UserName = "guest", Password = "guest", HostName = "127.0.0.1" };
        config.mqtt_key = new MQTTConfig_Key() { MQConnName = name, MQueuesName = name, TopicList = new List<string>() { name + ".a", name + ".b" } };
        config.config = new MQTTConfig_Exchange() { ExchangeName = "test.exchange", ExchangeType = "topic", AutoDelete = true };
        Assert.Equal(0, tools.Start(config).result);
        return tools;
    }

    private void AssertReceived(string topic, string body)
    {
        Assert.True(received.TryTake(out var e, TimeSpan.FromSeconds(10)), "nothing received");
        Assert.Equal((topic, body), (e.topic, e.body));
    }

    /// <summary>
    /// Needs rabbitmqctl on the PATH of the test machine. Output is read to the end before
    /// WaitForExit, so a full pipe cannot stall the child; the wait is capped at 30 seconds.
    /// </summary>
    private static string Rabbitmqctl(string arguments)
    {
        var p = Process.Start(new ProcessStartInfo("rabbitmqctl", arguments) { RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(30000);
        return output;
    }

    [Fact]
    public void PublishedMessageReachesReceiveEventAndIsAcked()
    {
        // Auto-ack is off, so a count of 0 unacknowledged messages below shows the library
        // acknowledged the message itself.
        var tools = Start("test.ack", autoAck: false);
        Assert.Equal(0, tools.MQTT_Publish("test.ack.b", "hello").result);
        AssertReceived("test.ack.b", "hello");
        // Gives the acknowledgement time to reach the broker before the queue is listed.
        Thread.Sleep(500);
        string queue = "test.ack_" + UsKDateTools.UsExportStringDate();
        // With -s the output is tab-separated name and count lines. Single throws unless exactly
        // one line matches the dated queue.
        var line = Rabbitmqctl("list_queues -s name messages_unacknowledged").Split('\n').Single(l => l.StartsWith(queue + "\t"));
        Assert.Equal(queue + "\t0", line.Trim());
    }

    [Fact]
    public void StartReportsSuccessWhenARetryConnects()
    {
        // Another connection holds the exclusive dated queue, so the first attempt fails.
        var holder = new ConnectionFactory() { HostName = "127.0.0.1" }.CreateConnection();
        // The arguments are durable false, exclusive true, autoDelete true and no extra arguments.
        // Being exclusive to holder, the queue blocks the library's declare of the same name until
        // holder closes.
        holder.CreateModel().QueueDeclare("test.locked_" + UsKDateTools.UsExportStringDate(), false, true, true, null);
        var start = Task.Run(() => Start("test.locked"));
        // After 1.5 seconds the holder closes and frees the queue, so a later retry inside Start
        // can declare it.
        Thread.Sleep(1500);
        holder.Close();
        // A failed assertion inside Start would surface here as an AggregateException from Wait.
        Assert.True(start.Wait(TimeSpan.FromSeconds(15)), "Start did not return");
    }

    [Fact]
    public void PublishOnClosedChannelReconnectsAndSendsAgain()
    {
        var tools = Start("test.retry");
        // The broker closes the channel after a publish to an exchange that does not exist.
        tools.MQTT_Publish("test.retry.a", "lost", "test.no.such.exchange");
        Thread.Sleep(500);
        // Runs on a task with a 15 second limit, so a publish that hangs fails the test instead of
        // blocking it.
        var again = Task.Run(() => tools.MQTT_Publish("test.retry.a", "again"));
        Assert.True(again.Wait(TimeSpan.FromSeconds(15)), "publish did not return");
        Assert.Equal(0, again.Result.result);
        AssertReceived("test.retry.a", "again");
    }

    [Fact]
    public void BrokerClosingTheConnectionRaisesErrorAndReconnects()
    {
        var tools = Start("test.shutdown");
        // Picks the connection whose client properties contain the name "test.shutdown". The pid
        // is the first tab-separated field.
        string pid = Rabbitmqctl("list_connections -s pid client_properties").Split('\n')
            .Single(l => l.Contains("\"test.shutdown\"")).Split('\t')[0];
        // "test" is the reason text that rabbitmqctl passes to the closed connection.
        Rabbitmqctl($"close_connection \"{pid}\" test");
        Assert.True(errors.TryTake(out var error, TimeSpan.FromSeconds(10)), "no error event");
        Assert.Equal(UsK_MQTT_Error_Type.MQTT_Error_Type_ConnectionShutdown, error.etype);
        // Allows three seconds for the reconnect before publishing on the restored connection.
        Thread.Sleep(3000);
        Assert.Equal(0, tools.MQTT_Publish("test.shutdown.a", "back").result);
        AssertReceived("test.shutdown.a", "back");
    }
}
