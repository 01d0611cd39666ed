/*
 * Stand-in for the maker's framework library Us.Core.FrameWork (log types and message resources):
 * only the members that this library calls.
 */
namespace Us.Core.FrameWork
{
    public enum LogType { LogInfo, LogSuccess, LogError }
}

namespace Us.Core.FrameWork.Resources
{
    public static class KRF_Ext
    {
        public static string Ext_SystemStarting => "system starting";
        public static string Ext_MQTTConnectionSuccess => "MQTT connection success";
        public static string Ext_StartMQTTDataCallback => "start MQTT data callback";
        public static string Ext_SystemConnectionLost => "system connection lost";
        public static string Ext_MQTTReconnecting => "MQTT reconnecting";
        public static string Ext_ConnectionFailed => "connection failed";
        public static string Ext_Disconnect => "disconnected";
        public static string Ext_StartAutoReconnect => "auto reconnect started";
        public static string Ext_ReconnectionFailed => "reconnection failed";
        public static string Ext_ConnectionSuccess => "connection success";
        public static string Ext_UserDisconnected => "user disconnected";
    }
}
