/*
 * The WebSocket twin of KTcpMqttTools: the same client, subscriptions, reconnect and events, but
 * connecting to ConnectionConfig.WebSocketURL. _con gives the settings handed to SetConfig.
 */
using MQTTnet;
using Us.Core.FrameWork.Utils;

namespace Us.Core.Ext.MQTT.WebMQTT
{
    public class KWebMqttTools : KTcpMqttTools
    {
        public MQTTWebConnection _con => ConnectionConfig;

        protected override MqttClientOptionsBuilder WithServer(MqttClientOptionsBuilder builder)
        {
            return builder.WithWebSocketServer(o => o.WithUri(ConnectionConfig.WebSocketURL));
        }
    }
}
