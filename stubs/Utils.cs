/*
 * Stand-in for the maker's framework library Us.Core.FrameWork.Utils (configs, results, events):
 * only the members that this library calls.
 */
using System;
using System.Collections.Generic;

namespace Us.Core.FrameWork.Utils
{
    public class MQTTConnection { }

    public class MQTTConfig_Conn
    {
        public string UserName;
        public string Password;
        public string HostName;
    }

    public class MQTTConfig_Key
    {
        public string MQConnName;
        public string MQueuesName;
        public List<string> TopicList = new List<string>();
    }

    public class MQTTConfig_Exchange
    {
        public bool AutoDelete;
        public bool Durable;
        public string ExchangeName;
        public string ExchangeType;
    }

    public class MQTTConfigItem
    {
        public MQTTConfig_Conn connection = new MQTTConfig_Conn();
        public MQTTConfig_Key mqtt_key = new MQTTConfig_Key();
        public MQTTConfig_Exchange config = new MQTTConfig_Exchange();
    }

    public class MQTTExchange
    {
        public bool autodelete;
        public bool durable;
        public string exchangename;
        public string exchangetype;
    }

    public class APIResult
    {
        public int result;
        public string msg;
        public object data;
    }

    public class OnKWebReveiveEventArgs : EventArgs
    {
        public string topic;
        public string body;
    }

    public delegate void OnKWebReveiveEventHandler(object sender, OnKWebReveiveEventArgs e);

    public enum UsK_MQTT_Error_Type
    {
        MQTT_Error_Type_ConnectionShutdown,
        MQTT_Error_Type_ConnectionBlocked,
        MQTT_Error_Type_ConnectionUnblocked,
        MQTT_Error_Type_CallbackException
    }

    public class OnKErrorEventArgs : EventArgs
    {
        public UsK_MQTT_Error_Type etype;
        public object data;
    }

    public delegate void OnKErrorEventHandler(object sender, OnKErrorEventArgs e);

    public class MQTTWebConnection
    {
        public string UserName;
        public string Password;
        public string HostName;
        public int Port;
        public string WebSocketURL;
        public string ClientId;
        public int MqttProtocolVersion;
        public int KeepAlivePeriod;
        public bool autoReconnect;
        public string willtopic;
        public string willpayload;
        public string topic_status = "kiop.status";
        public string topic_receive = "kiop.receive";
    }
}
