/*
 * Links the add-in to a locally running desktop client. A background thread checks every two
 * seconds and, when the client process exists and no session is active, posts registration JSON
 * over HTTP, takes a session id from the reply and opens a websocket channel with it. Incoming
 * websocket events then do the rest: an accepted registration subscribes to events and requests
 * contacts, contact events fill two caches that share per-contact dictionaries, and in gateway
 * mode events are passed to the observer. Commands go out as fire-and-forget HTTP GETs carrying
 * the session id, and cleanUpConnection lets the polling thread reconnect.
 */
using System;
using WebSocketSharp;
using System.Threading;
using MELMEFENLogger;
using System.Web;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
namespace TelriRia
{
    /// <summary>
    /// Connection state, session id and caches are written from the polling thread, websocket
    /// callbacks and public callers without shared locking, so a change to one
    /// path should be checked against the others.
    /// </summary>
    public class TelriRiaWrapper
    {
        /// <summary>
        /// Non-null only from startChannel until cleanUpConnection; startConnection treats a null
        /// socket as one of its conditions for a new attempt.
        /// </summary>
        private WebSocket m_webSocket;
        /// <summary>
        /// Disconnected by default; set to Connecting before the HTTP registration, to Connected in
        /// onWebSocketOpen, and back to Disconnected by cleanUpConnection.
        /// </summary>
        private connectionState m_currentState;
        /// <summary>
        /// An empty string means no session; it is also one of startConnection's conditions for
        /// reconnecting.
        /// </summary>
        private String m_strSessionId = "";
        /// <summary>
        /// Chooses both the scheme and the port in createDefaultUrlforRequest.
        /// </summary>
        private Boolean m_bUsingSsl;
        private Thread m_communicatorThread;
        /// <summary>
        /// Assigned only in gateway mode, and every use in onEventReceived is guarded by
        /// m_bIsFromGatewayProcess, so it is never touched otherwise.
        /// </summary>
        private MELMEFENApiObserverWrapper m_MelmefenApiObserverHandler;
        /// <summary>
        /// Bitmask of eMELMEFENCommunicationType flags built from the last SessionCapabilities
        /// event; 0 by default, which the event handler reads as "no working session".
        /// </summary>
        private int m_nSessionCapabilities;
        /// <summary>
        /// Created unsignaled; startConnection keeps polling until this event is set.
        /// </summary>
        private ManualResetEvent mResetEvent = new ManualResetEvent(false);
        private Mutex m_mutexData = new Mutex();
        private string m_strComponentUuid;
        /// <summary>
        /// Filled from the ApplicationData event and used as the process id passed to
        /// AllowSetForegroundWindow; stays null until that event arrives.
        /// </summary>
        private string m_communicatorProcessId;
        private Boolean m_bIsFromGatewayProcess;
   
        /// <summary>
        /// Windows API that lets the given process bring its window to the foreground;
        /// startCommunication calls it before asking the client to show its window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
        // "this" client indexing by email
        Dictionary<String, Dictionary<String, String>> m_ContactDictionaryByEmail = new Dictionary<String, Dictionary<String, String>>();
        // "this" client indexing by JID
        Dictionary<String, Dictionary<String, String>> m_ContactDictionaryByJid = new Dictionary<String, Dictionary<String, String>>();
        // "this" client application settings
        Dictionary<String, String> m_appSettings = new Dictionary<String, String>();

        /// <summary>
        /// Public view of the capability bitmask; any value set here is overwritten by the next
        /// SessionCapabilities event.
        /// </summary>
        public int sessionCapabilities { get { return m_nSessionCapabilities; } set { m_nSessionCapabilities = value; } }

        public TelriRiaWrapper(string strComponentUuid, bool bIsFromGatewayProcess, Object melmefenApiObserverHandler)
        {
            m_strComponentUuid = strComponentUuid;
            m_bIsFromGatewayProcess = bIsFromGatewayProcess;
            // Request from GW process? 
            if (m_bIsFromGatewayProcess)
            {
                // The cast throws InvalidCastException if a non-null object of another type is
                // passed in gateway mode.
                m_MelmefenApiObserverHandler = (MELMEFENApiObserverWrapper)melmefenApiObserverHandler;
            }
        }

        ~TelriRiaWrapper()
        {
        }

        /// <summary>
        /// Resets exactly the conditions startConnection checks (state, socket, session id), so the
        /// next poll will reconnect while the client process is running. The contact caches are
        /// emptied, but application settings and the capability bitmask are left as they are.
        /// </summary>
        public void cleanUpConnection()
        {
            m_currentState = connectionState.Disconnected;
            // Close is only called on a socket that reports itself connected; an unconnected
            // socket is just dropped.
            if (isWebSocketConnected())
                m_webSocket.Close();
            m_webSocket = null;
            m_ContactDictionaryByEmail.Clear();
            m_ContactDictionaryByJid.Clear();
            m_strSessionId = "";
        }

        public void initwebsocket()
        {
            // Runs startConnection on its own thread so the two-second polling and the blocking
            // HTTP registration stay off the caller's thread.
            m_communicatorThread = new Thread(new ThreadStart(startConnection));
            // A background thread, so the polling loop does not keep the host process alive.
            m_communicatorThread.IsBackground = true;
            m_communicatorThread.Start();
        }

        public bool isWebSocketConnected()
        {
            if (m_webSocket != null && m_webSocket.IsConnected)
                return true;

            return false;
        }

        /// <summary>
        /// Matches by process name only; one or more running instances count as running.
        /// </summary>
        public bool isCommunicatorRunning()
        {
            Process[] processes = Process.GetProcessesByName("Communicator");

            if (processes.Length == 0)
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                     MethodBase.GetCurrentMethod().Name, "Communicator is not running");
                return false;
            }

            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                    MethodBase.GetCurrentMethod().Name, "Communicator is running");
            
            return true;
        }

        private void startConnection()
        {
             Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name, MethodBase.GetCurrentMethod().Name, "Enter");
            // WaitOne returns false after each two-second timeout, so the loop body runs every two
            // seconds until mResetEvent is signaled.
            while (!mResetEvent.WaitOne(2000))
            {
               // All four conditions must hold, so a session that is still registering
               // (Connecting) or open is never replaced; only cleanUpConnection or the initial
               // state lets a new attempt start.
               if (isCommunicatorRunning() && m_webSocket == null && m_strSessionId == "" && m_currentState == connectionState.Disconnected)
               {
                    Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name, 
                                                            MethodBase.GetCurrentMethod().Name, "Connect to communicator");
                    connectToCommunicator();
                }
            }
        }

        /// <summary>
        /// Builds the registration body, shaped as {"uuid", "version":"major.minor",
        /// "localized_strings":{"en":{"name","description","vendor"}}}. Returns an empty string
        /// when no component UUID was given, which connectToCommunicator treats as a reason not to
        /// connect.
        /// </summary>
        public string getConnectionInfoJsonString()
        {
            if (Ext.IsNullOrEmpty(m_strComponentUuid))
                return "";

            connecionInfo connectioninfo = new connecionInfo();

            connectioninfo.uuid = m_strComponentUuid;
            connectioninfo.version = Globals.ApplicationGlobals.getVersionMajor() + "." +
                                        Globals.ApplicationGlobals.getVersionMinor();
            connectioninfo.localized_strings = new localizationString();
            connectioninfo.localized_strings.en = new localizationStringEn();
            connectioninfo.localized_strings.en.name = Globals.ApplicationGlobals.getProductName() + " Outlook Add-in";
            connectioninfo.localized_strings.en.vendor = Globals.ApplicationGlobals.getCompanyName();
            connectioninfo.localized_strings.en.description = "Outlook Add-in for " +
                                                                    Globals.ApplicationGlobals.getProductName();

            // Communicator ignores any clients that look like us so gotta make our descriptions different.    
            if (m_bIsFromGatewayProcess)
            {
                // Both name and description get the same suffix, so the two kinds of registration
                // differ in each field.
                connectioninfo.localized_strings.en.name += ", Gateway Process";
                connectioninfo.localized_strings.en.description += ", Gateway Process";
            }
            
            var json = new JavaScriptSerializer();
            return json.Serialize(connectioninfo);
        }

        /// <summary>
        /// Returns the base address for HTTP calls, or for the websocket when isWebSocket is
        /// true. The scheme (http/ws or https/wss) and the port both follow m_bUsingSsl, so the
        /// secure and plain forms never mix.
        /// </summary>
        private string createDefaultUrlforRequest(bool isWebSocket = false)
        {
            string strUrl = "localhost.ucclient.net:" + (m_bUsingSsl ? "5506" : "5505");
            if (isWebSocket)
                return (m_bUsingSsl ? "wss" : "ws") + "://" + strUrl;
            else
                return (m_bUsingSsl ? "https" : "http") + "://" + strUrl;
        }

        /// <summary>
        /// Registration, step one: posts the connection info, reads the reply and, if a session id
        /// is found, opens the websocket with it. It runs on the polling thread and blocks there
        /// until the HTTP exchange ends.
        /// </summary>
        private void connectToCommunicator()
        {
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_TRACE, GetType().Name, MethodBase.GetCurrentMethod().Name, "Enter");
            string data = getConnectionInfoJsonString();
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_TRACE, GetType().Name, MethodBase.GetCurrentMethod().Name, "Connection info string: "+data);
            
            // An empty body means no component UUID; the method returns before changing state, so
            // the next poll tries again.
            if (Ext.IsNullOrEmpty(data))
                return;
            
            // Setting Connecting here stops startConnection from starting a parallel attempt while
            // this one is running.
            m_currentState = connectionState.Connecting;
            // Step 1 : post to localhost.ucclient.net:550x/connect with appropriate json
            // This intial request should give you the session id that you will use in the web socket connection. 
            string strRequest = createDefaultUrlforRequest() + "/connect";
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(strRequest);
                request.KeepAlive = false;
                request.Method = "POST";
                var postData = Encoding.UTF8.GetBytes(data);
                request.ContentType = "application/json; charset=UTF-8";
                request.ContentLength = postData.Length;
                Stream stream = request.GetRequestStream();
                stream.Write(postData, 0, postData.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string strResponse;
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    strResponse = sr.ReadToEnd();
                    // Parse the session id
                    Regex sessionIDRegEx = new Regex("[0-9a-f]{8}-?[0-9a-f]{4}-?4[0-9a-f]{3}-?[89ab][0-9a-f]{3}-?[0-9a-f]{12}", RegexOptions.IgnoreCase);
                    if (sessionIDRegEx.IsMatch(strResponse))
                    {
                        m_strSessionId = sessionIDRegEx.Match(strResponse).ToString();
                        Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_TRACE, GetType().Name,
                                                        MethodBase.GetCurrentMethod().Name, "Got session id");
                        // Step 2 : tell the client about a webSocket
                        startChannel();
                    }
                    else
                        cleanUpConnection();
                }
            }
            catch (Exception ex)
            {
                // Any failure (client not listening, HTTP error, socket error) resets the state,
                // so the polling loop retries two seconds later.
                cleanUpConnection();
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_ERROR, GetType().Name,
                                                        MethodBase.GetCurrentMethod().Name, "Exception in getting session Id Http request: " + ex.Message);
            }
        }

        private void startChannel()
        {
            // The websocket is bound to this session by the session_id query parameter taken from
            // the HTTP reply.
            string strUrl = createDefaultUrlforRequest(true) + "/channel?session_id=" + m_strSessionId;
            m_webSocket = new WebSocket(strUrl);
            // State becomes Connected only when the open callback fires, not when Connect returns.
            m_webSocket.OnOpen += (sender, e) => onWebSocketOpen();
            m_webSocket.OnMessage += (sender, e) => onEventReceived(e.Data);
            m_webSocket.OnError += (sender, e) => onWebSocketError(e.Message);
            m_webSocket.OnClose += (sender, e) => onWebSocketClose(e.Reason);
            m_webSocket.Connect();
        }

        public void onWebSocketOpen()
        {
            m_currentState = connectionState.Connected;
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, "WebSocket open");
        }

        /// <summary>
        /// Only logs; reconnecting is left to onWebSocketClose.
        /// </summary>
        public void onWebSocketError(string data)
        {
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, "WebSocket error: " + data);
        }

        public void onWebSocketClose(string data)
        {
            // Closing the channel drops the session and both contact caches, and the polling loop
            // then registers again.
            cleanUpConnection();
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, "WebSocket close: " + data);
        }

        /// <summary>
        /// Parses each websocket message into notificationReceivedParams and dispatches on its
        /// Event name. Events not listed in the switch are ignored, and gateway-only forwarding is
        /// skipped when not running in gateway mode.
        /// </summary>
        public void onEventReceived(string data)
        {
            var json = new JavaScriptSerializer();
            notificationReceivedParams receivedEventParams = json.Deserialize<notificationReceivedParams>(data);

            // If keep alive event ignore...
            if (receivedEventParams.notification.Event == "heartbeat")
            {
                return;
            }
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                MethodBase.GetCurrentMethod().Name, "Event received: " + receivedEventParams.notification.Event);

            switch (receivedEventParams.notification.Event)
            {
                case "registration":
                    // Convert.ToBoolean accepts "true"/"false" in any letter case and gives false
                    // for null; any other text throws FormatException.
                    Boolean succeed = Convert.ToBoolean(receivedEventParams.notification.parameters.accepted);
                    Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, (succeed ? "Registration accepted" : "Registration declined"));
                    if (succeed)
                    {
                        // Acceptance is what starts the event subscription and the first contact
                        // request; a decline drops the session instead.
                        goOnOnline();
                    }
                    else
                    {
                        cleanUpConnection();
                    }
                    break;
                case "SignedOut":
                    Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, "User signed out");
                    if (m_bIsFromGatewayProcess)
                    {
                        m_MelmefenApiObserverHandler.signedOut();
                    }
                    // Clear contacts dictionary
                    m_ContactDictionaryByEmail.Clear();
                    m_ContactDictionaryByJid.Clear();
                    break;
                case "ContactProperties":
                    if (Ext.IsNullOrEmpty(receivedEventParams.notification.parameters.id))
                        return;
                    // Later pairs with the same key overwrite earlier ones, and the ContactID and
                    // ContactCapabilities entries added next overwrite any property with those
                    // names.
                    Dictionary<String, String> propertyDic = new Dictionary<String, String>();
                    foreach (ContactProperties curContactProps in receivedEventParams.notification.parameters.properties)
                    {
                        propertyDic[curContactProps.property.key] = curContactProps.property.value;
                    }
                    // Add ID and capabilities into the dictionary.
                    propertyDic["ContactID"] = receivedEventParams.notification.parameters.id;
                    propertyDic["ContactCapabilities"] = receivedEventParams.notification.parameters.comms_caps;

                    // A contact with neither Email nor Jid is dropped: it is neither forwarded nor
                    // cached.
                    if (!propertyDic.ContainsKey("Email"))
                    {
                        if (propertyDic.ContainsKey("Jid"))
                        {
                            propertyDic["Email"] = propertyDic["Jid"];
                        }
                        else
                        {
                            // Should never hit this
                            return;
                        }
                    }
                    if (m_bIsFromGatewayProcess)
                    {
                        // The id string must parse as an Int32 or Convert.ToInt32 throws;
                        // capabilities go up as a bitmask, e.g. "IM,VideoCall" becomes the IM and
                        // Video bits.
                        m_MelmefenApiObserverHandler.contactProperties(Convert.ToInt32(receivedEventParams.notification.parameters.id), propertyDic,communicationCapabilitiesFromString(receivedEventParams.notification.parameters.comms_caps));
                        // Request contact's presence
                        requestContactPresence(receivedEventParams.notification.parameters.id);
                    }
                    // Cache contact...
                    if (propertyDic["Email"] != "")
                    {
                        // Both indexes store the same dictionary instance, so one contact seen
                        // under an email and a JID is one shared object; a later contact with the
                        // same key replaces the earlier entry.
                        m_ContactDictionaryByEmail[propertyDic["Email"]] = propertyDic;
                    }
                    if (propertyDic.ContainsKey("Jid") && propertyDic["Jid"] != "")
                    {
                        m_ContactDictionaryByJid[propertyDic["Jid"]] = propertyDic;
                    }
                    break;
                case "ApplicationSettings":
                    
                    // Settings are merged into the stored dictionary, so keys from earlier events
                    // stay unless overwritten, and the observer always receives the whole merged
                    // set.
                    foreach (ApplicationSettings curSetting in receivedEventParams.notification.parameters.settings)
                    {
                        m_appSettings[curSetting.setting.key] = curSetting.setting.value;
                    }
                    if (m_bIsFromGatewayProcess)
                    {
                        m_MelmefenApiObserverHandler.applicationSettings(m_appSettings);
                    }
                    break;
                case "ApplicationData":
                    // received Communicator ProcessID
                    if (!Ext.IsNullOrEmpty(receivedEventParams.notification.parameters.process_id))
                        m_communicatorProcessId = receivedEventParams.notification.parameters.process_id;
                    Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                        MethodBase.GetCurrentMethod().Name, "ApplicationData process Id: " + m_communicatorProcessId);

                    break;
                case "SessionCapabilities":
                    Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                        MethodBase.GetCurrentMethod().Name, "Session capabilities: " + receivedEventParams.notification.parameters.capabilities);
                    int oldIntSessionCapabilities = m_nSessionCapabilities;
                    // An empty capabilities string yields 0, which counts as the session going
                    // down below.
                    m_nSessionCapabilities = communicationCapabilitiesFromString(receivedEventParams.notification.parameters.capabilities);
                    if (m_bIsFromGatewayProcess)
                    {
                        m_MelmefenApiObserverHandler.sessionCapabilities(m_nSessionCapabilities);
                    }
                    // if any of these guys become zero then indicating to "this" client that previously on working session went down.
                    if (m_nSessionCapabilities == 0)
                    {
                        m_ContactDictionaryByEmail.Clear();
                        m_ContactDictionaryByJid.Clear();
                        // break leaves the switch here, so a drop to 0 never triggers the requests
                        // that follow.
                        break;
                    }
                    // Requests are sent only on a rise from 0: e.g. 0 to IM|Contacts sends
                    // RequestSettings and RequestContacts, while IM to IM|Video sends nothing.
                    if (oldIntSessionCapabilities == 0 && m_nSessionCapabilities > 0)
                    {
                        Dictionary<String, String> curParam = new Dictionary<String, String>();
                        // Request for setting...
                        apiRequest("RequestSettings", curParam);
                        // apiRequest added session_id and cmd to curParam, so it must be cleared
                        // before reuse or the second call's Add would throw on the duplicate keys.
                        curParam.Clear();
                        // Request for contacts...
                        apiRequest("RequestContacts", curParam);
                    }
                    break;
                case "Presence":
                    // Presence is only passed on to the observer; nothing is cached here.
                    if (m_bIsFromGatewayProcess)
                    {
                        // Find contact and send up contact presence
                        m_MelmefenApiObserverHandler.contactPresence(Convert.ToInt32(receivedEventParams.notification.parameters.id), 
                                (int)(stringToPresenceState(receivedEventParams.notification.parameters.PresenceStatus)));
                    }                   
                    break;
                case "ContactRemoved":
                    if (m_bIsFromGatewayProcess)
                    {
                        m_MelmefenApiObserverHandler.contactRemoved(Convert.ToInt32(receivedEventParams.notification.parameters.id));
                    }
                    // Each index is scanned for the first entry with a matching ContactID and the
                    // key is removed after the loop, because removing an entry inside the foreach
                    // would invalidate the enumerator.
                    String strTempKey = "";
                    // Remove Contact from cache
                    foreach (var contact in m_ContactDictionaryByEmail)
                    {
                        if (contact.Value["ContactID"] == receivedEventParams.notification.parameters.id)
                        {
                            strTempKey = contact.Key;
                            break;
                        }
                    }

                    if(!Ext.IsNullOrEmpty(strTempKey))
                        m_ContactDictionaryByEmail.Remove(strTempKey);

                    strTempKey = "";
                    foreach (var contact in m_ContactDictionaryByJid)
                    {
                        if (contact.Value["ContactID"] == receivedEventParams.notification.parameters.id)
                        {
                            strTempKey = contact.Key;
                            break;
                        }
                    }
                    if(!Ext.IsNullOrEmpty(strTempKey))
                        m_ContactDictionaryByJid.Remove(strTempKey);
                    
                    break;                
                default:
                    break;
            };
        }

        /// <summary>
        /// Maps a comma-separated list to a bitmask by exact, case-sensitive matching:
        /// "IM,VideoCall,Foo" sets the IM and Video bits and ignores Foo, and " VideoCall" with a
        /// leading space matches nothing. An empty string splits into one empty item and gives 0; a
        /// null argument throws.
        /// </summary>
        private static int communicationCapabilitiesFromString(string capabilities)
        {
            int capabilitiesCode = 0;
            string[] capabilitiesArray = capabilities.Split(',');
            foreach (string curCapability in capabilitiesArray)
            {
                if (curCapability == "IM") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeIM;
                else if (curCapability == "VoipCall") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeVoIP;
                else if (curCapability == "VideoCall") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeVideo;
                else if (curCapability == "FileTransfer") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeFileTransfer;
                else if (curCapability == "WebCollab") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeWebCollab;
                else if (curCapability == "GroupChat") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeGroupChat;
                else if (curCapability == "Contacts") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeContacts;
                else if (curCapability == "XsiCall") capabilitiesCode |= (int)eMELMEFENCommunicationType.melmefenTypeXsiCall;
            }
            return capabilitiesCode;
        }

        private Boolean IsBitSet(int b, int v)
        {
            return (b & v) != 0;
        }

        /// <summary>
        /// Converts a bitmask back to bracketed tags in a fixed order, e.g. the IM and VoIP bits
        /// give "[chat][voip_call]"; 0 gives an empty string.
        /// </summary>
        public string decodeCommunicationCapabilitiesCode(int iCode)
        {
            string strDecodedCapability = "";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeIM))            
                strDecodedCapability += "[chat]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeFileTransfer))
                strDecodedCapability += "[file_transfer]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeVoIP))
                strDecodedCapability += "[voip_call]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeVideo))
                strDecodedCapability += "[video_call]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeSMS))
                strDecodedCapability += "[sms]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeWebCollab))
                strDecodedCapability += "[share]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeGroupChat))
                strDecodedCapability += "[group_chat]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeContacts))
                strDecodedCapability += "[cap_contacts]";
            if (IsBitSet(iCode, (int)eMELMEFENCommunicationType.melmefenTypeXsiCall))
                strDecodedCapability += "[xsi_call]";

            return strDecodedCapability;
        }

        /// <summary>
        /// Exact, case-sensitive match on lowercase names; anything else, including "Online" or
        /// null, maps to Offline.
        /// </summary>
        public static PresenceState stringToPresenceState(string str)
        {
            if (str == "online")
                return PresenceState.Online;
            else if (str == "chatty")
                return PresenceState.Chatty;
            else if (str == "away")
                return PresenceState.Away;
            else if (str == "extaway")
                return PresenceState.ExtendedAway;
            else if (str == "busy")
                return PresenceState.Busy;
            else if (str == "offline")
                return PresenceState.Offline;
            else if (str == "busyincall")
                return PresenceState.BusyInCall;
            else if (str == "busyinmeeting")
                return PresenceState.BusyInMeeting;
            else
                return PresenceState.Offline;
        }

        /// <summary>
        /// Looks the key up in the email index first, then in the JID index, so a JID also works as
        /// the argument. Returns 0 when the contact is not cached; the stored capability string is
        /// parsed again on each call.
        /// </summary>
        public int getCommunicationCapabilities(String strEmail)
        {
            int capabilities = 0; // none
            if (m_ContactDictionaryByEmail.ContainsKey(strEmail))
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, "Contact found by email dictionary : " + strEmail);
                capabilities = communicationCapabilitiesFromString(m_ContactDictionaryByEmail[strEmail]["ContactCapabilities"]);
            }
            else if (m_ContactDictionaryByJid.ContainsKey(strEmail))
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, "Contact found by jid dictionary : " + strEmail);
                capabilities = communicationCapabilitiesFromString(m_ContactDictionaryByJid[strEmail]["ContactCapabilities"]);
            }
            return capabilities;
        }

        /// <summary>
        /// Same lookup order as getCommunicationCapabilities; returns -1 when the contact is not
        /// cached or its ContactID is empty, and throws if the stored id is not a valid Int32.
        /// </summary>
        public int getContactId(String strEmail)
        {
            int nId = -1;
            if (m_ContactDictionaryByEmail.ContainsKey(strEmail))
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, "Contact found by email dictionary : " + strEmail);
                Dictionary<String, String> contactDic = m_ContactDictionaryByEmail[strEmail];
                if(! Ext.IsNullOrEmpty(contactDic["ContactID"]))
                nId = Convert.ToInt32(contactDic["ContactID"]);
            }
            else if (m_ContactDictionaryByJid.ContainsKey(strEmail))
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                    MethodBase.GetCurrentMethod().Name, "Contact found by jid dictionary : " + strEmail);
                Dictionary<String, String> contactDic = m_ContactDictionaryByJid[strEmail];
                if (!Ext.IsNullOrEmpty(contactDic["ContactID"]))
                    nId = Convert.ToInt32(contactDic["ContactID"]);
            }
            return nId;
        }

        /// <summary>
        /// Sends one command as a GET to the /api endpoint with every entry of param as a query
        /// argument. It adds session_id and cmd to the caller's dictionary, so the caller must
        /// clear it before reuse. Nothing is sent while the websocket is not connected, and the
        /// reply is not read.
        /// </summary>
        private void apiRequest(String reqname, Dictionary<String, String> param)
        {
            if (!isWebSocketConnected())
                return;
                    
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, "Request Name: " + reqname);
            param.Add("session_id", m_strSessionId);
            param.Add("cmd", reqname);

            String strAPIrequestUri = createDefaultUrlforRequest() + "/api?";
            int i = 0;
            // Keys are appended unescaped and values are escaped; the counter puts "&" between
            // entries only, e.g. {id, session_id, cmd} gives
            // "id=7&session_id=...&cmd=RequestContactPresence" with no trailing separator, in the
            // dictionary's enumeration order.
            foreach (var curParam in param)
            {
                strAPIrequestUri = strAPIrequestUri + curParam.Key;
                strAPIrequestUri = strAPIrequestUri + "=" + Uri.EscapeDataString(curParam.Value);
                i++;
                if (i != param.Count)
                    strAPIrequestUri = strAPIrequestUri + "&";
            }
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, "Request Uri: " +
                                            (Ext.IsNullOrEmpty(m_strSessionId) ? strAPIrequestUri : strAPIrequestUri.Replace(m_strSessionId, "****")));

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(strAPIrequestUri);
                request.Method = "GET";
                // take care of the the post response in callback method; to avoid locking the current thread as this thread may need to maintain the Web Socket.
                AsyncCallback callBack = new AsyncCallback(postRequestFinished);
                request.BeginGetResponse(callBack, request);

            }
            catch (Exception ex)
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_ERROR, GetType().Name,
                                                       MethodBase.GetCurrentMethod().Name, "Exception in HttpWebRequest post request: " + ex.Message);
            }
        }

        /// <summary>
        /// Completion callback for apiRequest's GET, run on a thread-pool thread. It only ends the
        /// request and closes the response so the connection is released; the body is never read.
        /// HTTP error statuses come out of EndGetResponse as WebException and are only logged.
        /// </summary>
        private void postRequestFinished(IAsyncResult result)
        {
            Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, " Enter");
            try
            {
                // get the original state object and cast it
                if (result != null)
                {
                    HttpWebRequest request =(HttpWebRequest)(result.AsyncState);

                    // get the Response and cast the Response object to the expected HttpWebResponse so we can get each HTTP property                    
                    if (request != null)
                    {
                        Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                            MethodBase.GetCurrentMethod().Name, " Got request object");
                            HttpWebResponse response = (HttpWebResponse)(request.EndGetResponse(result));

                            if (response != null)
                            {
                                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_DEBUG, GetType().Name,
                                                            MethodBase.GetCurrentMethod().Name, " CLosing response object");
                                response.Close();

                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.getLoggerInstance().logMsg(BTBCOLLogLevel.BTBCOL_ERROR, GetType().Name,
                                                       MethodBase.GetCurrentMethod().Name, "Exception in HttpWebRequest callback : " + ex.Message);
            }
        }

        private void requestContactPresence(String contactID)
        {
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("id", contactID);
            apiRequest("RequestContactPresence", curParam);
        }

        /// <summary>
        /// Called once registration is accepted: subscribes to contact, presence, call and settings
        /// events, then asks for the contact list.
        /// </summary>
        public void goOnOnline()
        {
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("events", "ContactChanges,PresenceChanges,Calls,Settings");
            apiRequest("SubscribeEvents", curParam);
            curParam.Clear();

            // Request contacts...
            apiRequest("RequestContacts", curParam);
        }

        /// <summary>
        /// Sends the start command, lets the client's process take the foreground, then asks it to
        /// show its window. Convert.ToInt32 gives 0 for a null process id and throws for text that
        /// is not a number.
        /// </summary>
        private void startCommunication(Dictionary<String, String> param)
        {
            apiRequest("StartCommunication", param);
            AllowSetForegroundWindow(Convert.ToInt32(m_communicatorProcessId));
            // Clearing removes the entries, including session_id and cmd added by the first
            // apiRequest, so the second request carries only its own two arguments.
            param.Clear();             
            apiRequest("ShowClientWindow", param);
        }

        /// <summary>
        /// The "addr" variants pass the address list through unchanged, while the _ID variants
        /// below send it as "id"; each returns without sending anything for null or empty input.
        /// </summary>
        public void commVoIPCall(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;

            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("addr", strContactList);
            curParam.Add("type", "VoIPCall");
            startCommunication(curParam);
        }
        
        public void commVoIPCall_ID(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;

            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("id", strContactList);
            curParam.Add("type", "VoIPCall");
            startCommunication(curParam);
        }
        
        public void commVideoCall(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("addr", strContactList);
            curParam.Add("type", "VideoCall");
            startCommunication(curParam);
        }
        
        public void commVideoCall_ID(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("id", strContactList);
            curParam.Add("type", "VideoCall");
            startCommunication(curParam);
        }

        public void commXsiCall(String strContactList)
        {
           if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("addr", strContactList);
            curParam.Add("type", "XsiCall");
            startCommunication(curParam);
        }
        
        public void commXsiCall_ID(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("id", strContactList);
            curParam.Add("type", "XsiCall");
            startCommunication(curParam);
        }

        public void commIM(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>();
            curParam.Add("addr", strContactList);
            curParam.Add("type", "IM");
            startCommunication(curParam);
        }
        
        public void commIM_ID(String strContactList)
        {
            if (Ext.IsNullOrEmpty(strContactList))
                return;
            Dictionary<String, String> curParam = new Dictionary<String, String>(); 
            curParam.Add("id", strContactList);
            curParam.Add("type", "IM");
            startCommunication(curParam);
        }
    }
}
