/*
 * Runs a once-a-day status report. A single shared instance loops on its thread, wakes every
 * waittime seconds and starts ConnRunTrue when the formatted date changes. ConnRunTrue builds a
 * status request for the device and connects a web MQTT client whose last will is that request
 * marked offline. It then publishes the request marked online, subscribes to a per-device receive
 * topic, stays connected for prolongedtime seconds and disconnects. The static isRunConn flag
 * keeps a second report from starting while one is in progress.
 */
using System;
using Us.Core.Entity;
using Us.Core.Ext.MQTT.WebMQTT;
using Us.Core.FrameWork.Utils;
using Us.Standard.UsTools;

namespace Us.Core.Ext.MQTT
{
    public class KServerOnlineRunTools
    {
        #region -- property --

        private string MName = "KIOP Status";

        public bool IsRunning = false;

        private MQTTWebOnlinePara _para = null;

        /// <summary>
        /// Last formatted date seen; it starts empty, so the first check after start always
        /// triggers a report.
        /// </summary>
        private String LastDay = "";
        #endregion



        #region -- 公共方法 --

        #region -- 静态单体模式 --
        /// <summary>
        /// Lazily creates the one instance under a lock, so concurrent first calls share it.
        /// </summary>
        public static KServerOnlineRunTools GetInstance()
        {
            lock (lockInstance)
            {
                if (_SingleInstance == null)
                {
                    _SingleInstance = new KServerOnlineRunTools();
                }
            }
            return _SingleInstance;
        }

        private static Object lockInstance = new Object();
        private static KServerOnlineRunTools _SingleInstance = null;

        #endregion


        /// <summary>
        /// Thread start routine: the parameter must be an MQTTWebOnlinePara, and the call blocks
        /// for the life of the loop.
        /// </summary>
        public static void ThreadEntrance(object para)
        {
            GetInstance().ServerStart((MQTTWebOnlinePara)para);
        }

        /// <summary>
        /// Static and set only by ConnRunTrue: true from the start of a report until it ends or
        /// fails.
        /// </summary>
        public static bool isRunConn = false;

        /// <summary>
        /// Only swaps the parameters read by later checks and reports; the loop's wait time keeps
        /// the value it started with.
        /// </summary>
        public void ReServerStart(MQTTWebOnlinePara para)
        {
            _para = para;
        }

        #endregion

        #region -- 系统方法 --

        /// <summary>
        /// 服务启动
        /// </summary>
        public bool ServerStart(MQTTWebOnlinePara para)
        {
            _para = para;
            // When the loop is not yet running, it runs on the calling thread and this method
            // returns only once IsRunning turns false; when it is already running, the call just
            // updates _para and returns true.
            if (!IsRunning)
            {
                ServerThread(para);
            }
            return true;
        }



        /// <summary>
        /// 服务线程
        /// </summary>
        private void ServerThread(MQTTWebOnlinePara para)
        {
            IsRunning = true;
            while (IsRunning)
            {
                try
                {
                    // Each pass waits waittime seconds before checking, and exceptions from the
                    // check are swallowed so the loop keeps going.
                    System.Threading.Thread.Sleep(1000 * para.waittime);
                    Server_Data_Check();
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// 按日期变化开始检测
        /// </summary>
        private void Server_Data_Check()
        {
            string _today = UsKDateTools.Now().ToString(_para.dateformat);
            // Example: with a day-only format, every check on the same day gives the same string
            // and does nothing. The first check after midnight differs, updates LastDay and starts
            // a report unless one is still running. LastDay is updated even when a report is
            // skipped, so a skipped day is not retried.
            if (LastDay != _today)
            {
                LastDay = _today;
                if (!isRunConn)
                {
                    ConnRunTrue(_para);
                }
            }

        }


        /// <summary>
        /// async void, so the loop does not wait on it, and it catches its own exceptions. Code
        /// before the first await, including the random sleep, still runs on the calling thread.
        /// </summary>
        private async void ConnRunTrue(MQTTWebOnlinePara para)
        {
            try
            {

                isRunConn = true;

                // Random pause between the two bounds, in milliseconds, before any network work.
                System.Threading.Thread.Sleep(UsKGUIDTools.UsGetRandomV2(1000, 10000));

                KWebMqttTools webMqtt = new KWebMqttTools();

                string dtype = para.dtype;
                // An empty device type falls back to ckiop.
                if (string.IsNullOrEmpty(dtype)) dtype = KWebMqttPara.KC_Device_Type.ckiop.ToString();
                KWebMqttPara.KC_Device_Info devrun = new KWebMqttPara.KC_Device_Info()
                {
                    dtype = dtype,
                    state = KWebMqttPara.KC_Device_State.offline.ToString(),
                    version = para.version,
                    ip = "",
                    mac = "",
                    roomid = ""
                };


                UsK_Get_Default_Device device = UsKDeviceTools.GetDefault_Device_Mac();
                // Example: a MAC of AA:BB:CC:DD:EE:FF is stored as aabbccddeeff, though the mac
                // field is later replaced by para.name.
                devrun.mac = device.mac.ToLower().Replace(":", "");
                devrun.ip = UsKDeviceTools.GetDefault_Device_IP().ip;
                if (!string.IsNullOrEmpty(para.url))
                {
                    devrun.ip = para.url;
                }

                // fcode is the lowercase hash of the raw MAC text joined with the CPU id; it also
                // names the receive topic below.
                string WebSignature = UsKMD5Tools.MD5Encrypt2018(device.mac + UsKDeviceTools
                       .UsK_Get_CPU_ID(), "");


                devrun.mac = para.name;
                devrun.fcode = WebSignature.ToLower();


                KWebMqttPara.KC_Request request = new KWebMqttPara.KC_Request();
                request.key = KWebMqttPara.KC_Main_Key.status.ToString();
                request.data.cdata = devrun;
                // Serialized while state is still offline and used as the last will, so the broker
                // publishes this offline status if the client drops without a clean disconnect.
                string willpayload = UsKJSONTools.SerializeObjectV2(request);


                MQTTWebConnection _con = KServerOnlineTools.CreateDefaultConn();

                // The name plus a fresh GUID gives each report its own client id.
                _con.ClientId = para.name + "_" + UsKGUIDTools.UsGetGUID(32);
                _con.willtopic = _con.topic_status;
                _con.willpayload = willpayload;
                _con.autoReconnect = para.autoreconnect;
                if (!string.IsNullOrEmpty(para.WebSocketURL))
                {
                    _con.WebSocketURL = para.WebSocketURL;
                }

                webMqtt.SetConfig(_con);

                //开启当前的MQTT通讯服务 - 异步接受消息
                webMqtt.OnKReveiveEvent += delegate (object topic, OnKWebReveiveEventArgs message)
                {
                };
                APIResult ret = await webMqtt.ConnWebServer();
                // Only a successful connect publishes the online status. Both branches and the
                // catch clear isRunConn, so the next date change can report again.
                if (ret.result == 0)
                {
                    devrun.state = KWebMqttPara.KC_Device_State.online.ToString();
                    willpayload = UsKJSONTools.SerializeObjectV2(request, true);
                    await webMqtt.PublishAsync(webMqtt._con.topic_status, willpayload);


                    await webMqtt.SubscribeAsync(webMqtt._con.topic_receive + "." + devrun.fcode);
                    // Keeps the connection open for prolongedtime seconds before a normal
                    // disconnect.
                    System.Threading.Thread.Sleep(1000 * para.prolongedtime);
                    await webMqtt.StopWebServer();
                    isRunConn = false;
                }
                else
                {
                    isRunConn = false;
                }


            }
            catch (Exception)
            {
                isRunConn = false;
            }


        }

        #endregion


    }
}
