/*
 * The small types the wrapper uses: its states and flags, the observer that a gateway caller
 * hands in, the library's version and names, and the websocket with the IsConnected it reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelriRia
{
    public enum connectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// One bit each, in the order decodeCommunicationCapabilitiesCode reads them.
    /// </summary>
    [Flags]
    public enum eMELMEFENCommunicationType
    {
        melmefenTypeIM = 1,
        melmefenTypeFileTransfer = 2,
        melmefenTypeVoIP = 4,
        melmefenTypeVideo = 8,
        melmefenTypeSMS = 16,
        melmefenTypeWebCollab = 32,
        melmefenTypeGroupChat = 64,
        melmefenTypeContacts = 128,
        melmefenTypeXsiCall = 256
    }

    public enum PresenceState
    {
        Online,
        Chatty,
        Away,
        ExtendedAway,
        Busy,
        Offline,
        BusyInCall,
        BusyInMeeting
    }

    /// <summary>
    /// Implemented by the gateway process that creates the wrapper; it receives the client's events.
    /// </summary>
    public interface MELMEFENApiObserverWrapper
    {
        void signedOut();
        void contactProperties(int id, Dictionary<String, String> properties, int capabilities);
        void applicationSettings(Dictionary<String, String> settings);
        void sessionCapabilities(int capabilities);
        void contactPresence(int id, int presence);
        void contactRemoved(int id);
    }

    public class WebSocket : WebSocketSharp.WebSocket
    {
        public WebSocket(string url) : base(url)
        {
        }

        public bool IsConnected { get { return ReadyState == WebSocketSharp.WebSocketState.Open; } }
    }
}

namespace Globals
{
    /// <summary>
    /// Reads the version, product and company set on this library's assembly.
    /// </summary>
    public static class ApplicationGlobals
    {
        private static readonly Assembly m_assembly = typeof(ApplicationGlobals).Assembly;

        public static int getVersionMajor()
        {
            return m_assembly.GetName().Version.Major;
        }

        public static int getVersionMinor()
        {
            return m_assembly.GetName().Version.Minor;
        }

        public static string getProductName()
        {
            return m_assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
        }

        public static string getCompanyName()
        {
            return m_assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
        }
    }
}
