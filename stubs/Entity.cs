/*
 * Stand-in for the maker's framework library Us.Core.Entity: the online report parameters.
 */
namespace Us.Core.Entity
{
    public class MQTTWebOnlinePara
    {
        public int waittime;
        public string dateformat;
        public string dtype;
        public string version;
        public string url;
        public string name;
        public bool autoreconnect;
        public string WebSocketURL;
        public int prolongedtime;
    }
}
