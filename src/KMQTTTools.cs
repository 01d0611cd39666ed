/*
 * Keeps one RabbitMQ connection and channel for a service. Start stores the config and calls
 * MQTT_Conn, which opens the connection, hooks its events, creates the channel and runs
 * MQTT_Exchange; that declares the exchange and a queue, then calls MQTT_QueueBind to bind each
 * configured topic and start a consumer. Each received message is decoded and handed through
 * MQTT_MessageReceive to the event bus and to OnKReveiveEvent. MQTT_Publish sends on the shared
 * channel; when a send fails it closes the connection, reconnects and sends once more. Shutdown,
 * blocking, unblocking and callback errors go to OnKErrorEvent and the error log, and a shutdown
 * that the broker or the network causes also triggers a reconnect.
 */
using System;
using RabbitMQ.Client;
using System.Reflection;
using RabbitMQ.Client.Events;
using System.Text;
using System.Threading;
using Us.Core.FrameWork.Utils;
using Us.Standard.UsTools;
using Us.Core.FrameWork;


namespace Us.Core.Ext.MQTT
{
    public class KMQTTTools
    {
        private Us.Core.FrameWork.Utils.MQTTConnection conn;
        private IConnection connection = null;

        /// <summary>
        /// The single channel used for declaring, binding, consuming and publishing; MQTT_Conn
        /// replaces it on every connect or reconnect.
        /// </summary>
        private IModel channel = null;
        /// <summary>
        /// 是否自动回调
        /// </summary>
        public bool _autoAck = true;
        /// <summary>
        /// Exchange name from the config, set in MQTT_Exchange; publishing falls back to it when
        /// the caller gives no exchange.
        /// </summary>
        string exchangename = "";
        /// <summary>
        /// Queue name built in MQTT_Exchange and used by both binding and consuming.
        /// </summary>
        string _queuename = "";
        /// <summary>
        /// Shared result of Start and MQTT_Conn; MQTT_Conn sets a fresh one when it connects and
        /// writes the failure code into it when an attempt fails.
        /// </summary>
        private APIResult r = new APIResult();


        private MQTTConfigItem _config = new MQTTConfigItem();
        /// <summary>
        /// 接收消息事件Event
        /// </summary>
        public event OnKWebReveiveEventHandler OnKReveiveEvent;

        /// <summary>
        /// 异常事件Event
        /// </summary>
        public event OnKErrorEventHandler OnKErrorEvent;
        private string MName = "88.MQTT Server：";


        #region API


        /// <summary>
        /// The config is stored before connecting because MQTT_Conn and every step after it read
        /// _config. Any exception that escapes MQTT_Conn becomes result -1 with the exception in
        /// data; failures caught inside MQTT_Conn give -2 instead.
        /// </summary>
        public APIResult Start(Us.Core.FrameWork.Utils.MQTTConfigItem config)
        {
            MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_SystemStarting, LogType.LogInfo);
            _config = config;
            try
            {
                r = MQTT_Conn(); //消息发送服务器
            }
            catch (Exception ex)
            {
                r.result = -1;
                r.msg = ex.Message;
                r.data = ex;
            }
            return r;
        }





        /// <summary>
        /// 创建链接
        /// </summary>
        public APIResult MQTT_Conn(bool isFirst = false)
        {

            Us.Core.FrameWork.Utils.MQTTConfig_Conn config = _config.connection;

            ConnectionFactory factory = new ConnectionFactory()
            {
                UserName = config.UserName,
                Password = config.Password,
                HostName = config.HostName
            };
            try
            {
                string conname = _config.mqtt_key.MQConnName;
                // The client library also recovers the connection on its own, while the
                // ConnectionShutdown handler below starts a separate reconnect through
                // MQTT_Close_ClearAndConn.
                factory.AutomaticRecoveryEnabled = true;
                connection = factory.CreateConnection(conname);


                // Each of these four events goes to UsK_MQTT_Error_Back; only a shutdown also
                // reconnects.
                connection.ConnectionShutdown += MQTT_ConnectionShutdown;
                connection.ConnectionBlocked += MQTT_Connection_ConnectionBlocked;
                connection.ConnectionUnblocked += MQTT_Connection_ConnectionUnblocked;
                connection.CallbackException += MQTT_Connection_CallbackException;
                //创建通讯通道
                channel = connection.CreateModel();

                //开启交换区
                MQTT_Exchange();

                MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_MQTTConnectionSuccess, LogType.LogSuccess);
                r = new APIResult();
            }
            catch (Exception ex)
            {
                string msg = MethodBase.GetCurrentMethod().Name + "," + ex.Message;
                MQTT_Log(msg, LogType.LogInfo);
                r.msg = msg;
                r.data = ex;
                r.result = -2;
                // A connection that opened before the failure is aborted, so a retry doesn't leak it.
                connection?.Abort();
                // isFirst true skips the retry. With the default false, MQTT_System_ReConn retries
                // once a second until a connection succeeds.
                if (!isFirst)
                {
                    MQTT_System_ReConn();
                }    
            }
            return r;
        }

        /// <summary>
        /// 创建交换队列
        /// </summary>
        public void MQTT_Exchange()
        {
            // The queue name gets a suffix from the current date string, so a connection made
            // after that string changes declares and binds a new queue rather than the previous
            // one.
            _queuename = _config.mqtt_key.MQueuesName + "_" + UsKDateTools.UsExportStringDate();
            Us.Core.FrameWork.Utils.MQTTExchange exchange = new MQTTExchange()
            {
                autodelete = _config.config.AutoDelete,
                durable = _config.config.Durable,
                exchangename = _config.config.ExchangeName,
                exchangetype = _config.config.ExchangeType,
            };
            exchangename = _config.config.ExchangeName;
            // Declare failures are only logged, and setup carries on to the queue and binding
            // steps.
            try
            {
                channel.ExchangeDeclare(exchange.exchangename, exchange.exchangetype
                    , exchange.durable, exchange.autodelete, null);
            }
            catch (Exception exE)
            {
                MQTT_Log(MethodBase.GetCurrentMethod().Name + "," + exE.Message, LogType.LogInfo);
            }

            try
            {
                // The arguments are name, durable, exclusive and auto-delete. The queue is always
                // exclusive, so it belongs to this connection alone, while durability and
                // auto-delete follow the exchange settings.
                channel.QueueDeclare(_queuename, exchange.durable, true, exchange.autodelete, null);
            }
            catch (Exception exE)
            {
                MQTT_Log(MethodBase.GetCurrentMethod().Name + "," + exE.Message, LogType.LogInfo);
            }

            MQTT_QueueBind();
        }

        /// <summary>
        /// 绑定队列，开启自动回调
        /// </summary>
        public void MQTT_QueueBind()
        {
            string topic = "";
            var topiclist = _config.mqtt_key.TopicList;
            // A failed bind is logged and the loop moves on to the next topic, so the consumer
            // still starts with whatever bindings succeeded. An empty topic list binds nothing,
            // but the consumer is still started.
            for (Int32 i = 0; i < topiclist.Count; i++)
            {
                topic = topiclist[i];

                try
                {
                    channel.QueueBind(_queuename, exchangename, topic);
                }
                catch (Exception exE)
                {
                    MQTT_Log(MethodBase.GetCurrentMethod().Name + "," + exE.Message, LogType.LogInfo);
                }


            }

            var consumer = new EventingBasicConsumer(channel);
            MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_StartMQTTDataCallback, LogType.LogInfo);
            //绑定消息接收后的事件委托
            consumer.Received += (s, e) =>
            {
                // Listeners run synchronously inside the consumer callback, before any ack.
                byte[] message = e.Body.ToArray();
                string str = Encoding.Default.GetString(message);

                MQTT_MessageReceive(e.RoutingKey, str);


                // With manual ack (_autoAck false), the ack is sent only after MQTT_MessageReceive
                // returns; false as the second argument acknowledges this delivery tag alone.
                if (!_autoAck)
                {
                    channel.BasicAck(e.DeliveryTag, false);
                }
                Thread.Sleep(1);

            };
            //启动消费者
            channel.BasicConsume(_queuename, _autoAck, "", false, false, null, consumer);
        }


        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="topic">路由</param>
        /// <param name="body">发送的消息</param>
        /// <param name="_exchangename">交换区</param>
        public APIResult MQTT_Publish(string topic, string body, string _exchangename = "")
        {
            // Retries exactly once. A nonzero result from the first attempt closes the connection,
            // waits one second, reconnects through MQTT_Conn and sends again, and the second
            // result is returned whatever it is. Example: a send on a closed channel returns -1,
            // the reconnect follows, and a successful second send returns its fresh APIResult.
            APIResult r = MQTT_Publish_True(topic, body, _exchangename);
            if (r.result != 0)
            {
                MQTT_Close_ClearAndConn();
                r = MQTT_Publish_True(topic, body, _exchangename);
            }
            return r;
        }

        private APIResult MQTT_Publish_True(string topic, string body, string _exchangename = "")
        {
            APIResult r = new APIResult();
            try
            {
                // A null or empty exchange argument means the exchange from the config, stored by
                // MQTT_Exchange.
                if (string.IsNullOrEmpty(_exchangename))
                {
                    _exchangename = exchangename;
                }
                var message = Encoding.UTF8.GetBytes(body);
                // _lock is static, so publishes from every instance of this class are serialized
                // on one lock around the channel.
                lock (_lock)
                {
                    channel.BasicPublish(exchange: _exchangename,
                                  routingKey: topic,
                                  basicProperties: null,
                                  body: message);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a channel that is still null before the first connection,
                // becomes result -1. Success returns the new APIResult untouched, which
                // MQTT_Publish compares against 0.
                string msg = MethodBase.GetCurrentMethod().Name + "," + ex.Message;
                MQTT_Log(msg, LogType.LogInfo);
                r.result = -1;
                r.msg = msg;
                r.data = ex;
            }
            return r;
        }

        /// <summary>
        /// 对service中方法的一个转发
        /// </summary>
        /// <param name="topic">路由</param>
        /// <param name="body">消息主体</param>
        private void MQTT_MessageReceive(string topic, string body)
        {
            // Every message goes to the event bus first, with the routing key as msg and the text
            // as data, whether or not anyone has subscribed to OnKReveiveEvent.
            UsKEventTools.NotifyAsync(UsKEvent_Key.key_send_mqtt, new UsKEvent_System() { msg = topic, data = body });
            if (OnKReveiveEvent != null)
            {
                try
                {
                    OnKWebReveiveEventArgs e = new OnKWebReveiveEventArgs();
                    e.topic = topic;
                    e.body = body;
                    // An exception from a listener is logged and swallowed, so it never reaches
                    // the consumer callback; with manual ack the message is still acked.
                    OnKReveiveEvent(this, e);
                }
                catch (Exception ex)
                {
                    MQTT_Log("MQTT_MessageReceive:" + ex.Message, LogType.LogError);
                }
            }
        }

        public void MQTT_Log(string sInfo, LogType logtype = LogType.LogInfo)
        {
            UsKFileLogTools.AddLog(MName + sInfo, logtype);
            
        }
        #endregion


        #region -- METHOD --

        /// <summary>
        /// Closes and drops the connection, ignoring close errors, then reconnects; both the
        /// publish retry and the shutdown handler use it.
        /// </summary>
        private void MQTT_Close_ClearAndConn()
        {
            MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_SystemConnectionLost, LogType.LogError);

            try
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            catch (Exception)
            {

            }
            MQTT_System_ReConn();

        }

        private void MQTT_System_ReConn()
        {
            // Fixed one-second pause before each attempt; MQTT_Conn is called with isFirst true,
            // so its failures come back to this loop rather than nesting another call.
            do
            {
                Thread.Sleep(1000);
                MQTT_Log(Us.Core.FrameWork.Resources.KRF_Ext.Ext_MQTTReconnecting, LogType.LogInfo);
            } while (MQTT_Conn(true).result != 0);

        }

        /// <summary>
        /// Runs inside the connection's shutdown event, so the one-second sleep and the whole
        /// reconnect happen there before it returns. A close that this class started itself is
        /// only reported: MQTT_Close_ClearAndConn reconnects after it.
        /// </summary>
        public void MQTT_ConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            Thread.Sleep(1000);
            UsK_MQTT_Error_Back(UsK_MQTT_Error_Type.MQTT_Error_Type_ConnectionShutdown, e);
            if (e.Initiator == ShutdownInitiator.Application) return;
            MQTT_Close_ClearAndConn();
        }



        /// <summary>
        /// 崩溃时反馈给业务
        /// </summary>
        /// <param name="eType"></param>
        /// <param name="data"></param>
        private void UsK_MQTT_Error_Back(UsK_MQTT_Error_Type eType, object data)
        {

            // Listeners are called first and their exceptions logged. The error is then always
            // written to the error log with the type name and the data serialized to JSON.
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
                    MQTT_Log("MQTT_Error:" + ex.Message, LogType.LogError);
                }
            }
            string s = "UsK_MQTT_Error_Back:" + eType.ToString() + ":" + UsKJSONTools.SerializeObjectV3(data);
            UsKLogTools.E(s, null);
        }
        /// <summary>
        /// ConnectionUnblocked事件发生时候触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MQTT_Connection_ConnectionUnblocked(object sender, EventArgs e)
        {
            UsK_MQTT_Error_Back(UsK_MQTT_Error_Type.MQTT_Error_Type_ConnectionUnblocked, e);
        }

        /// <summary>
        /// ConnectionBlocked事件发生时候触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MQTT_Connection_ConnectionBlocked(object sender, ConnectionBlockedEventArgs e)
        {
            UsK_MQTT_Error_Back(UsK_MQTT_Error_Type.MQTT_Error_Type_ConnectionBlocked, e);
        }

        /// <summary>
        /// CallbackException事件发生时候触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MQTT_Connection_CallbackException(object sender, CallbackExceptionEventArgs e)
        {
            UsK_MQTT_Error_Back(UsK_MQTT_Error_Type.MQTT_Error_Type_CallbackException, e);
        }
        /// <summary>
        /// Static, so one lock serves all instances; it is used only around BasicPublish.
        /// </summary>
        private static object _lock = new object();
        #endregion
    }
}
