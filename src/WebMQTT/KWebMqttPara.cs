/*
 * The status request that KServerOnlineRunTools publishes over web MQTT: a key and the device it
 * reports on.
 */
namespace Us.Core.Ext.MQTT.WebMQTT
{
    public class KWebMqttPara
    {
        public enum KC_Device_Type { ckiop }

        public enum KC_Device_State { offline, online }

        public enum KC_Main_Key { status }

        public class KC_Device_Info
        {
            public string dtype;
            public string state;
            public string version;
            public string ip;
            public string mac;
            public string roomid;
            public string fcode;
        }

        public class KC_Request_Data
        {
            public KC_Device_Info cdata;
        }

        public class KC_Request
        {
            public string key;
            public KC_Request_Data data = new KC_Request_Data();
        }
    }
}
