/*
 * Stand-in for the desktop client that the TelriRia library talks to; it is not the client.
 * It serves port 5505 from the JSON data file named on its command line: POST /connect gives a
 * session id, /channel?session_id=... is the websocket channel, and GET /api runs the commands.
 * Each line typed on its standard input is sent as it is to every open channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TelriRia;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace Communicator
{
    public class ClientData
    {
        public string capabilities { get; set; }
        public Dictionary<string, string> settings { get; set; }
        public Contact[] contacts { get; set; }
    }

    public class Contact
    {
        public string id { get; set; }
        public string comms_caps { get; set; }
        public string presence { get; set; }
        public Dictionary<string, string> properties { get; set; }
    }

    /// <summary>
    /// One client's websocket channel; it is accepted only for a session id that /connect gave.
    /// </summary>
    public class Channel : WebSocketBehavior
    {
        public string SessionId;

        protected override void OnOpen()
        {
            SessionId = Context.QueryString["session_id"];
            connecionInfo info = Program.registration(SessionId);
            if (info == null)
            {
                Console.WriteLine("channel refused: unknown session " + SessionId);
                Sessions.CloseSession(ID);
                return;
            }
            // A client whose name and description match a channel already open is declined.
            bool accepted;
            lock (Program.Channels)
            {
                accepted = !Program.Channels.Values.Any(c => sameClient(Program.registration(c.SessionId), info));
                if (accepted)
                    Program.Channels[SessionId] = this;
            }
            Console.WriteLine("channel open " + SessionId + ", registration accepted: " + accepted.ToString().ToLower());
            send(Program.notification("registration", new Parameters { accepted = accepted.ToString().ToLower() }));
            if (!accepted)
                return;
            send(Program.notification("ApplicationData", new Parameters { process_id = Process.GetCurrentProcess().Id.ToString() }));
            send(Program.notification("SessionCapabilities", new Parameters { capabilities = Program.Data.capabilities }));
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            lock (Program.Channels)
            {
                if (SessionId != null && Program.Channels.ContainsKey(SessionId) && Program.Channels[SessionId] == this)
                    Program.Channels.Remove(SessionId);
            }
            Console.WriteLine("channel closed " + SessionId);
        }

        public void send(string text)
        {
            Console.WriteLine("event to " + SessionId + ": " + text);
            Send(text);
        }

        private static bool sameClient(connecionInfo a, connecionInfo b)
        {
            return a.localized_strings.en.name == b.localized_strings.en.name &&
                   a.localized_strings.en.description == b.localized_strings.en.description;
        }
    }

    public class Program
    {
        public static ClientData Data;
        public static readonly Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();
        private static readonly Dictionary<string, connecionInfo> m_registrations = new Dictionary<string, connecionInfo>();
        private static readonly JavaScriptSerializer m_json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            Data = m_json.Deserialize<ClientData>(File.ReadAllText(args[0]));
            HttpServer server = new HttpServer(5505);
            server.AddWebSocketService<Channel>("/channel");
            server.OnPost += (sender, e) => onPost(e.Request, e.Response);
            server.OnGet += (sender, e) => onGet(e.Request, e.Response);
            server.Start();
            Console.WriteLine("Communicator stand-in listening on port 5505");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (Channels)
                {
                    foreach (Channel channel in Channels.Values)
                        channel.send(line);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public static connecionInfo registration(string sessionId)
        {
            lock (m_registrations)
            {
                connecionInfo info;
                return sessionId != null && m_registrations.TryGetValue(sessionId, out info) ? info : null;
            }
        }

        public static string notification(string eventName, Parameters parameters)
        {
            return m_json.Serialize(new notificationReceivedParams { notification = new ReceivedParams { Event = eventName, parameters = parameters } });
        }

        private static void onPost(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath != "/connect")
            {
                reply(response, 404, "");
                return;
            }
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string sessionId = Guid.NewGuid().ToString();
            lock (m_registrations)
                m_registrations[sessionId] = m_json.Deserialize<connecionInfo>(body);
            Console.WriteLine("connect " + sessionId + ": " + body);
            reply(response, 200, m_json.Serialize(new Dictionary<string, string> { { "session_id", sessionId } }));
        }

        private static void onGet(HttpListenerRequest request, HttpListenerResponse response)
        {
            var query = request.QueryString;
            string sessionId = query["session_id"];
            Channel channel;
            lock (Channels)
                Channels.TryGetValue(sessionId ?? "", out channel);
            if (request.Url.AbsolutePath != "/api" || channel == null)
            {
                Console.WriteLine("request refused: " + request.Url.AbsolutePath + " for session " + sessionId);
                reply(response, 403, "");
                return;
            }
            string cmd = query["cmd"];
            Console.WriteLine("api " + cmd + " from " + sessionId);
            switch (cmd)
            {
                case "SubscribeEvents":
                    Console.WriteLine("subscribed to " + query["events"]);
                    break;
                case "RequestContacts":
                    foreach (Contact contact in Data.contacts)
                        channel.send(notification("ContactProperties", new Parameters
                        {
                            id = contact.id,
                            comms_caps = contact.comms_caps,
                            properties = contact.properties.Select(p => new ContactProperties { property = new cProperty { key = p.Key, value = p.Value } }).ToArray()
                        }));
                    break;
                case "RequestContactPresence":
                    Contact found = Data.contacts.FirstOrDefault(c => c.id == query["id"]);
                    if (found != null)
                        channel.send(notification("Presence", new Parameters { id = found.id, PresenceStatus = found.presence }));
                    break;
                case "RequestSettings":
                    channel.send(notification("ApplicationSettings", new Parameters
                    {
                        settings = Data.settings.Select(s => new ApplicationSettings { setting = new cProperty { key = s.Key, value = s.Value } }).ToArray()
                    }));
                    break;
                case "StartCommunication":
                    Console.WriteLine("StartCommunication type=" + query["type"] +
                                      (query["addr"] != null ? " addr=" + query["addr"] : " id=" + query["id"]));
                    break;
                case "ShowClientWindow":
                    Console.WriteLine("ShowClientWindow");
                    break;
            }
            reply(response, 200, "{}");
        }

        private static void reply(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
