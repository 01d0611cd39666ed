/*
 * Starts the status-report loop on one background thread and supplies default web MQTT connection
 * settings for it. The first call to KServerOnlineIn creates and starts the thread with the given
 * parameters; later calls only hand new parameters to the running instance. CreateDefaultConn
 * returns a new settings object on each call, and ConnRunTrue overwrites its ClientId and, when
 * one is configured, its WebSocketURL.
 */
using Us.Core.Entity;
using Us.Core.FrameWork.Utils;

namespace Us.Core.Ext.MQTT
{
    public class KServerOnlineTools
    {
        private static System.Threading.Thread TimePlanThread;
        public static void KServerOnlineIn(MQTTWebOnlinePara para)
        {
            if (TimePlanThread == null)
            {
                TimePlanThread = new System.Threading.Thread(KServerOnlineRunTools.ThreadEntrance); //初始化监控线程
                TimePlanThread.Name = "kiop:autockiopservice";
                // Background, so the loop does not keep the process alive.
                TimePlanThread.IsBackground = true;
                TimePlanThread.Start(para);
            }
            else
            {
                KServerOnlineRunTools.GetInstance().ReServerStart(para);
            }
        }

        public static MQTTWebConnection CreateDefaultConn()
        {
            MQTTWebConnection config_con = new MQTTWebConnection()
            {
                UserName = "admin",
                Password = "YOUR_PASSWORD",
                WebSocketURL = "ws://broker.example/ws",
                ClientId = "########00000000#########",
                MqttProtocolVersion = 4,
                KeepAlivePeriod = 30,
                autoReconnect = true
            };
            return config_con;
        }

    }
}
