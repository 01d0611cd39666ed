/*
 * Wraps an MQTTnet client over TCP. SetConfig must supply the settings before ConnWebServer builds
 * a new client, connects with them and returns result 0 or -1. Received messages are decoded as
 * UTF-8 and passed through MQTT_MessageReceive to the event bus and OnKReveiveEvent. Topics
 * subscribed through SubscribeAsync are remembered in topicauto; after a disconnect, the handler
 * reconnects once with the same options and resubscribes them while autoReconnect is on.
 * StopWebServer turns autoReconnect off before disconnecting, so that handler does not reconnect.
 */
using Us.Core.FrameWork.Utils;
using Us.Standard.UsTools;
using MQTTnet;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using Us.Core.FrameWork;

namespace Us.Core.Ext.MQTT
{
    public class KTcpMqttTools
    {
        /// <summary>
        /// Created in ConnWebServer. StopWebServer, SubscribeAsync and PublishAsync dereference it,
        /// so ConnWebServer must run first.
        /// </summary>
        private IMqttClient _mqttClient;

        public MQTTWebConnection ConnectionConfig;

        /// <summary>
        /// Topics to resubscribe after a reconnect; cleared by each ConnWebServer and filled by
        /// SubscribeAsync without duplicates.
        /// </summary>
        List<String> topicauto = new List<String>();
        public void SetConfig(MQTTWebConnection conn)
        {
            ConnectionConfig = conn;
        }

        /// <summary>
        /// 接收消息事件Event
        /// </summary>
        public event OnKWebReveiveEventHandler OnKReveiveEvent;

        /// <summary>
        /// 异常事件Event
        /// </summary>
        public event OnKErrorEventHandler OnKErrorEvent;
        private string MName = "88.TCP_MQTT Server：";
        /// <summary>
        /// MQTT启动。订阅消息。。
        /// </summary>
        public async Task<APIResult> ConnWebServer()
        {
            APIResult r = new APIResult();
            var factory = new MqttClientFactory();
            // A new client on each call; the handlers below are attached to this client only.
            _mqttClient = factory.CreateMqttClient();
            // Process the received message
            _mqttClient.ApplicationMessageReceivedAsync += e =>
            {
                var message = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                MQTT_MessageReceive(e.ApplicationMessage.Topic, message);
                return Task.CompletedTask;
            };
            topicauto.Clear();
            // Clean session means the broker keeps no subscriptions across connections, which is
            // why the disconnect handler resubscribes from topicauto. KeepAlivePeriod is read as
            // seconds, so 30 gives a 30-second keep-alive.
            var optionsBuilder = WithServer(new MqttClientOptionsBuilder())
                .WithCredentials(ConnectionConfig.UserName, ConnectionConfig.Password)
                .WithClientId(ConnectionConfig.ClientId)
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                .WithCleanSession(true)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(ConnectionConfig.KeepAlivePeriod));
            // Will topic and payload are each set only when non-empty.
            if (!string.IsNullOrEmpty(ConnectionConfig.willtopic))
            {
                optionsBuilder.WithWillTopic(ConnectionConfig.willtopic);
            }
            if (!string.IsNullOrEmpty(ConnectionConfig.willpayload))
            {
                optionsBuilder.WithWillPayload(ConnectionConfig.willpayload);
            }
            var options = optionsBuilder.Build();

            // 绑定连接事件等
            try
            {
                // A failed connect is logged with the exception kept in r.data; the result itself
                // is set below from IsConnected.
                await _mqttClient.ConnectAsync(options, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                r.data = ex;
                MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_ConnectionFailed, ex, LogType.LogInfo);
            }
            // Attached after the first connect attempt, so a failure of that attempt does not
            // start a reconnect through this handler.
            _mqttClient.DisconnectedAsync +=  async (e) =>
            {
                MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_Disconnect, null, LogType.LogInfo);
                UsK_MQTT_Error_Back(UsK_MQTT_Error_Type.MQTT_Error_Type_ConnectionShutdown, e);
                try
                {
                    // Read at disconnect time, so StopWebServer setting it false stops the
                    // reconnect. A single reconnect is tried; a failure is logged and this handler
                    // makes no further attempt.
                    if (ConnectionConfig.autoReconnect)
                    {
                        await _mqttClient.ConnectAsync(options, System.Threading.CancellationToken.None);
                        if (_mqttClient.IsConnected)
                        {
                            // SubscribeAsync's Contains check keeps topicauto from changing while
                            // it is being enumerated here.
                            foreach (var topic in topicauto)
                            {
                                await SubscribeAsync(topic);
                            }
                        }
                        MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_StartAutoReconnect, null, LogType.LogInfo);
                    }
                }
                catch (Exception ex)
                {
                    MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_ReconnectionFailed, ex, LogType.LogInfo);
                }
            };

            if (_mqttClient.IsConnected)
            {
                r.result = 0;
                r.msg = Us.Core.FrameWork.Resources.KRF_Ext.Ext_ConnectionSuccess;
            }
            else
            {
                r.result = -1;
                r.msg = Us.Core.FrameWork.Resources.KRF_Ext.Ext_ConnectionFailed;
            }
            MQTT_Log(r.msg, null, LogType.LogInfo);

            return r;
        }

        /// <summary>
        /// The server part of the options: TCP here; KWebMqttTools connects over WebSocket instead.
        /// </summary>
        protected virtual MqttClientOptionsBuilder WithServer(MqttClientOptionsBuilder builder)
        {
            return builder.WithTcpServer(ConnectionConfig.HostName, ConnectionConfig.Port);
        }

        /// <summary>
        /// 停止链接
        /// </summary>
        /// <returns></returns>
        public async Task StopWebServer()
        {
            // Does nothing when already disconnected, and leaves autoReconnect as it was.
            if (!_mqttClient.IsConnected) return;
            ConnectionConfig.autoReconnect = false;
            MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_UserDisconnected, null, LogType.LogInfo);
            await _mqttClient.DisconnectAsync();
        }


        /// <summary>
        /// 订阅主题
        /// </summary>
        /// <param name="topic"></param>
        /// <returns></returns>
        public async Task SubscribeAsync(string topic)
        {
            // While disconnected, the call is dropped and the topic is not remembered, so a later
            // reconnect will not restore it.
            if (!_mqttClient.IsConnected) return;
            if (!topicauto.Contains(topic))
            {
                topicauto.Add(topic);
            }
            await _mqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).Build());
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        public async Task PublishAsync(string topic, string payload)
        {
            // The message is dropped silently when disconnected; callers get no result either way.
            if (!_mqttClient.IsConnected) return;
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .Build();
            await _mqttClient.PublishAsync(message);
        }

        /// <summary>
        /// 崩溃时反馈给业务
        /// </summary>
        /// <param name="eType"></param>
        /// <param name="data"></param>
        private void UsK_MQTT_Error_Back(UsK_MQTT_Error_Type eType, object data)
        {
            // Only listeners are told here; listener exceptions are logged and swallowed.
            if (OnKErrorEvent != null)
            {
                try
                {
                    OnKErrorEventArgs e = new OnKErrorEventArgs();
                    e.etype = eType;
                    e.data = data;
                    OnKErrorEvent(this, e);
                }
                catch (Exception ex)
                {
                    MQTT_Log("MQTT_Error:", ex, LogType.LogError);
                }
            }
        }

        private void MQTT_MessageReceive(string topic, string body)
        {
            // The event bus is called first, with the topic as msg and the text as data, then
            // OnKReveiveEvent; listener exceptions are logged and swallowed.
            UsKEventTools.NotifyAsync(UsKEvent_Key.key_send_mqtt, new UsKEvent_System() { msg = topic, data = body });
            if (OnKReveiveEvent != null)
            {
                try
                {
                    OnKWebReveiveEventArgs e = new OnKWebReveiveEventArgs();
                    e.topic = topic;
                    e.body = body;
                    OnKReveiveEvent(this, e);
                }
                catch (Exception ex)
                {
                    MQTT_Log("MQTT_MessageReceive:", ex, LogType.LogError);
                }
            }
        }

        /// <summary>
        /// Writes to the console as well as the file log, each prefixed with MName.
        /// </summary>
        public void MQTT_Log(string sInfo, Exception ex = null, LogType logtype = LogType.LogInfo)
        {
            Console.WriteLine(MName + sInfo);
            UsKFileLogTools.AddLog(MName + sInfo, ex, logtype);
        }
    }
}
