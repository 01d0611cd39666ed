/*
 * Stand-in for the maker's framework library Us.Standard.UsTools (dates, event bus, logs, JSON,
 * ids, device facts, MD5): only the members that this library and its example call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Us.Core.FrameWork;

namespace Us.Standard.UsTools
{
    public static class UsKDateTools
    {
        public static DateTime Now() => DateTime.Now;

        public static string UsExportStringDate() => DateTime.Now.ToString("yyyyMMdd");
    }

    public enum UsKEvent_Key { key_send_mqtt }

    public class UsKEvent_System
    {
        public string msg;
        public object data;
    }

    public static class UsKEventTools
    {
        private static readonly ConcurrentDictionary<UsKEvent_Key, Action<UsKEvent_System>> handlers = new();

        public static void AddEvent(UsKEvent_Key key, Action<UsKEvent_System> handler)
        {
            handlers.AddOrUpdate(key, handler, (k, old) => old + handler);
        }

        /// <summary>
        /// Hands the event to the handlers of its key on the thread pool, so the caller never waits.
        /// </summary>
        public static void NotifyAsync(UsKEvent_Key key, UsKEvent_System e)
        {
            if (handlers.TryGetValue(key, out var handler))
            {
                Task.Run(() => handler(e));
            }
        }
    }

    public static class UsKFileLogTools
    {
        private static readonly object fileLock = new object();

        public static void AddLog(string sInfo, LogType logtype) => AddLog(sInfo, null, logtype);

        /// <summary>
        /// Appends one line to logs/yyyyMMdd.log beside the program.
        /// </summary>
        public static void AddLog(string sInfo, Exception ex, LogType logtype)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "logs");
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + logtype + "] " + sInfo
                + (ex == null ? "" : " " + ex.GetType().Name + ": " + ex.Message) + Environment.NewLine;
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, UsKDateTools.UsExportStringDate() + ".log"), line);
            }
        }
    }

    public static class UsKLogTools
    {
        public static void E(string sInfo, object data)
        {
            UsKFileLogTools.AddLog(data == null ? sInfo : sInfo + " " + data, LogType.LogError);
        }
    }

    public static class UsKJSONTools
    {
        public static string SerializeObjectV2(object o) => JsonConvert.SerializeObject(o);

        public static string SerializeObjectV2(object o, bool ignoreNull)
        {
            return JsonConvert.SerializeObject(o, new JsonSerializerSettings()
            {
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include
            });
        }

        /// <summary>
        /// For objects of other libraries, such as event args: loops and members that fail to read
        /// are left out instead of throwing.
        /// </summary>
        public static string SerializeObjectV3(object o)
        {
            return JsonConvert.SerializeObject(o, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Error = (s, e) => e.ErrorContext.Handled = true
            });
        }
    }

    public static class UsKGUIDTools
    {
        public static int UsGetRandomV2(int min, int max) => Random.Shared.Next(min, max);

        public static string UsGetGUID(int length) => Guid.NewGuid().ToString("N").Substring(0, length);
    }

    public class UsK_Get_Default_Device
    {
        public string mac = "";
        public string ip = "";
    }

    public static class UsKDeviceTools
    {
        private static NetworkInterface DefaultInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        public static UsK_Get_Default_Device GetDefault_Device_Mac()
        {
            var nic = DefaultInterface();
            var bytes = nic == null ? Array.Empty<byte>() : nic.GetPhysicalAddress().GetAddressBytes();
            return new UsK_Get_Default_Device() { mac = string.Join(":", bytes.Select(b => b.ToString("X2"))) };
        }

        public static UsK_Get_Default_Device GetDefault_Device_IP()
        {
            var address = DefaultInterface()?.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return new UsK_Get_Default_Device() { ip = address == null ? "" : address.Address.ToString() };
        }

        /// <summary>
        /// No processor serial is readable here, so the machine id stands for it: stable per machine.
        /// </summary>
        public static string UsK_Get_CPU_ID()
        {
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        }
    }

    public static class UsKMD5Tools
    {
        public static string MD5Encrypt2018(string text, string salt)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text + salt)));
        }
    }
}
