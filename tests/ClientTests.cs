using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TelriRia;
using Xunit;

namespace TelriRia.Tests
{
    /// <summary>
    /// The client stand-in (stubs/Communicator) run as a process with its sample data; its output
    /// lines are kept for the tests to read.
    /// </summary>
    public class ClientProcess
    {
        private readonly List<string> m_lines = new List<string>();
        private Process m_process;

        public void start()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The working directory is the test output folder, so the relative data file name
            // resolves there. Standard input is redirected for send and standard output for
            // collecting lines.
            var info = new ProcessStartInfo(Path.Combine(folder, "Communicator"), "Communicator.exe sample.json")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            m_process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine starts reading, so no line is
            // lost. A null Data marks the end of the stream and is skipped.
            m_process.OutputDataReceived += (sender, e) => { lock (m_lines) if (e.Data != null) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            // Expecting exactly one listening line works after a restart only because stop has
            // cleared the lines.
            Assert.True(ClientTests.waitUntil(() => count("listening on port 5505") == 1));
        }

        public void stop()
        {
            // Waiting for the exit makes sure the old process is gone before start launches a new
            // one on the same port.
            m_process.Kill();
            m_process.WaitForExit();
            lock (m_lines) m_lines.Clear();
        }

        public void send(string line)
        {
            m_process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Counts lines that contain the text, not the number of times it occurs.
        /// </summary>
        public int count(string text)
        {
            lock (m_lines) return m_lines.Count(l => l.Contains(text));
        }
    }

    public class RecordingObserver : MELMEFENApiObserverWrapper
    {
        /// <summary>
        /// Every access locks the list, because the test thread reads it while the wrapper may
        /// still be adding calls.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        private void record(string call) { lock (Calls) Calls.Add(call); }
        public bool has(string call) { lock (Calls) return Calls.Contains(call); }

        public void signedOut() { record("signedOut"); }
        public void contactProperties(int id, Dictionary<String, String> properties, int capabilities)
        {
            // Every contact that reaches this observer must have an Email property, or the indexer
            // throws.
            record("contactProperties " + id + " " + capabilities + " " + properties["Email"]);
        }
        public void applicationSettings(Dictionary<String, String> settings)
        {
            // Keys are sorted so the record does not depend on dictionary order, for example
            // "applicationSettings CallForwarding,Language".
            record("applicationSettings " + string.Join(",", settings.Keys.OrderBy(k => k)));
        }
        public void sessionCapabilities(int capabilities) { record("sessionCapabilities " + capabilities); }
        public void contactPresence(int id, int presence) { record("contactPresence " + id + " " + presence); }
        public void contactRemoved(int id) { record("contactRemoved " + id); }
    }

    /// <summary>
    /// Each test runs the real wrapper against the client stand-in on port 5505;
    /// the tests of this class run one after another.
    /// </summary>
    public class ClientTests : IDisposable
    {
        private readonly ClientProcess m_client = new ClientProcess();
        /// <summary>
        /// Lists every wrapper a test creates, including ones built without connect, so Dispose can
        /// stop all of them.
        /// </summary>
        private readonly List<TelriRiaWrapper> m_wrappers = new List<TelriRiaWrapper>();

        public ClientTests()
        {
            m_client.start();
        }

        public void Dispose()
        {
            foreach (TelriRiaWrapper wrapper in m_wrappers)
                stop(wrapper);
            m_client.stop();
        }

        /// <summary>
        /// The caches are written on the websocket thread without a lock, so a read that meets a
        /// write in progress counts as not yet.
        /// </summary>
        public static bool waitUntil(Func<bool> condition)
        {
            // Tries up to 150 times, 100 ms apart, which is about 15 seconds. The final call is
            // outside holds, so its result, or its exception, is what the caller sees.
            for (int i = 0; i < 150 && !holds(condition); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static bool holds(Func<bool> condition)
        {
            try { return condition(); }
            catch (Exception) { return false; }
        }

        private TelriRiaWrapper connect(string uuid, bool gateway = false, object observer = null)
        {
            // The observer is typed object so tests can pass null when they have no observer.
            var wrapper = new TelriRiaWrapper(uuid, gateway, observer);
            m_wrappers.Add(wrapper);
            wrapper.initwebsocket();
            Assert.True(waitUntil(() => wrapper.isWebSocketConnected()));
            return wrapper;
        }

        /// <summary>
        /// The library's polling thread runs until its reset event is set, which only the host can do.
        /// </summary>
        private static void stop(TelriRiaWrapper wrapper)
        {
            // Reads the wrapper's private field by its name, so this has to change if that field
            // is renamed.
            var stopEvent = typeof(TelriRiaWrapper).GetField("mResetEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            ((ManualResetEvent)stopEvent.GetValue(wrapper)).Set();
            wrapper.cleanUpConnection();
        }

        private static string contactRemoved(string id)
        {
            return "{\"notification\":{\"Event\":\"ContactRemoved\",\"parameters\":{\"id\":\"" + id + "\"}}}";
        }

        [Fact]
        public void RegistersAndOpensTheChannel()
        {
            TelriRiaWrapper wrapper = connect("uuid-1");
            // The polling thread must not keep the host process alive.
            var thread = typeof(TelriRiaWrapper).GetField("m_communicatorThread", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(((Thread)thread.GetValue(wrapper)).IsBackground);
            Assert.Equal(1, m_client.count("\"uuid\":\"uuid-1\",\"version\":\"1.2\",\"localized_strings\":{\"en\":{\"name\":\"TelriRia Outlook Add-in\""));
            Assert.True(waitUntil(() => m_client.count("registration accepted: true") == 1));
        }

        [Fact]
        public void AcceptedRegistrationSubscribesAndDeclinedRegistersAgain()
        {
            // The first wrapper holds the channel, so the second one, having the same name and
            // description, is declined.
            TelriRiaWrapper first = connect("uuid-1");
            Assert.True(waitUntil(() => m_client.count("subscribed to ContactChanges,PresenceChanges,Calls,Settings") == 1));
            var second = new TelriRiaWrapper("uuid-2", false, null);
            m_wrappers.Add(second);
            second.initwebsocket();
            // At least two declines show that a declined wrapper keeps registering again.
            Assert.True(waitUntil(() => m_client.count("registration accepted: false") >= 2));
            stop(first);
            // Once the first wrapper is stopped, the second one is accepted and subscribes, so
            // each accepted wrapper has subscribed once.
            Assert.True(waitUntil(() => second.isWebSocketConnected() && m_client.count("subscribed to") == 2));
            Assert.Equal(2, m_client.count("registration accepted: true"));
        }

        [Fact]
        public void ContactsFillTheCachesUntilRemovedOrSignedOut()
        {
            TelriRiaWrapper wrapper = connect("uuid-1");
            // Waits until bob (id 2) is cached; alice (id 1) is then checked without a wait.
            Assert.True(waitUntil(() => wrapper.getContactId("bob@im.example.com") == 2));
            Assert.Equal(1, wrapper.getContactId("alice@example.com"));
            // The contact found by alice's Jid has capabilities 13 = 1 + 4 + 8, that is IM, VoIP
            // and video.
            Assert.Equal(13, wrapper.getCommunicationCapabilities("alice@im.example.com"));
            // Removing id 1 takes alice out of the cache and leaves bob (id 2) in it; SignedOut
            // then empties the rest.
            m_client.send(contactRemoved("1"));
            Assert.True(waitUntil(() => wrapper.getContactId("alice@example.com") == -1));
            Assert.Equal(2, wrapper.getContactId("bob@im.example.com"));
            m_client.send("{\"notification\":{\"Event\":\"SignedOut\"}}");
            Assert.True(waitUntil(() => wrapper.getContactId("bob@im.example.com") == -1));
        }

        [Fact]
        public void SessionCapabilitiesDropEmptiesAndRiseRequestsAgain()
        {
            TelriRiaWrapper wrapper = connect("uuid-1");
            // 397 = 256 + 128 + 8 + 4 + 1, the XsiCall, Contacts, video, VoIP and IM bits.
            Assert.True(waitUntil(() => wrapper.getContactId("alice@example.com") == 1 && wrapper.sessionCapabilities == 397));
            Assert.Equal(1, m_client.count("api RequestSettings"));
            // An empty capability list drops the value to 0, and the contacts cache is emptied
            // with it.
            m_client.send("{\"notification\":{\"Event\":\"SessionCapabilities\",\"parameters\":{\"capabilities\":\"\"}}}");
            Assert.True(waitUntil(() => wrapper.sessionCapabilities == 0));
            Assert.Equal(-1, wrapper.getContactId("alice@example.com"));
            // "IM,Contacts" gives 1 + 128 = 129. The rise from 0 brings the contacts back and
            // requests the settings a second time.
            m_client.send("{\"notification\":{\"Event\":\"SessionCapabilities\",\"parameters\":{\"capabilities\":\"IM,Contacts\"}}}");
            Assert.True(waitUntil(() => wrapper.getContactId("alice@example.com") == 1));
            Assert.Equal(129, wrapper.sessionCapabilities);
            Assert.Equal(2, m_client.count("api RequestSettings"));
        }

        [Fact]
        public void GatewayObserverReceivesTheClientEvents()
        {
            var observer = new RecordingObserver();
            connect("uuid-g", true, observer);
            // In gateway mode the registered name ends with ", Gateway Process".
            Assert.Equal(1, m_client.count("\"name\":\"TelriRia Outlook Add-in, Gateway Process\""));
            // Presence 6 is BusyInCall and presence 0 is Online, by their positions in
            // PresenceState. Contact 2's capabilities are 257 = 256 + 1, that is XsiCall and IM.
            Assert.True(waitUntil(() => observer.has("contactPresence 2 6") && observer.has("applicationSettings CallForwarding,Language")));
            Assert.True(observer.has("sessionCapabilities 397"));
            Assert.True(observer.has("contactProperties 1 13 alice@example.com"));
            Assert.True(observer.has("contactProperties 2 257 bob@im.example.com"));
            Assert.True(observer.has("contactPresence 1 0"));
            m_client.send("{\"notification\":{\"Event\":\"ApplicationSettings\",\"parameters\":{\"settings\":[{\"setting\":{\"key\":\"Theme\",\"value\":\"dark\"}}]}}}");
            m_client.send(contactRemoved("2"));
            m_client.send("{\"notification\":{\"Event\":\"SignedOut\"}}");
            // SignedOut is sent last, and the test relies on events being handled in order, so the
            // two earlier events have been handled by the time it is recorded.
            Assert.True(waitUntil(() => observer.has("signedOut")));
            // The event carried only Theme, but the observer gets all three keys, so the new
            // setting is added to the ones already held.
            Assert.True(observer.has("applicationSettings CallForwarding,Language,Theme"));
            Assert.True(observer.has("contactRemoved 2"));
        }

        [Fact]
        public void StartCommunicationReachesTheClient()
        {
            // With no websocket yet, a command sends nothing and does not throw.
            new TelriRiaWrapper("uuid-1", false, null).commIM("alice@example.com");
            TelriRiaWrapper wrapper = connect("uuid-1");
            // ApplicationData, which gives the client's process id, comes before the contacts.
            Assert.True(waitUntil(() => wrapper.getContactId("bob@im.example.com") == 2));
            wrapper.commIM("");
            wrapper.commIM("alice@example.com");
            wrapper.commIM_ID("1");
            wrapper.commVoIPCall("alice@example.com");
            wrapper.commVoIPCall_ID("1");
            wrapper.commVideoCall("alice@example.com");
            wrapper.commVideoCall_ID("1");
            wrapper.commXsiCall("bob@im.example.com");
            wrapper.commXsiCall_ID("2");
            Assert.True(waitUntil(() => m_client.count("api ShowClientWindow") == 8 && m_client.count("api StartCommunication") == 8));
            foreach (string started in new[] { "IM addr=alice@example.com", "IM id=1", "VoIPCall addr=alice@example.com", "VoIPCall id=1",
                                               "VideoCall addr=alice@example.com", "VideoCall id=1", "XsiCall addr=bob@im.example.com", "XsiCall id=2" })
                Assert.Equal(1, m_client.count("StartCommunication type=" + started));
        }

        [Fact]
        public void ReconnectsAfterTheChannelCloses()
        {
            TelriRiaWrapper wrapper = connect("uuid-1");
            Assert.True(waitUntil(() => wrapper.getContactId("alice@example.com") == 1));
            m_client.stop();
            Assert.True(waitUntil(() => !wrapper.isWebSocketConnected() && wrapper.getContactId("alice@example.com") == -1));
            // No call is made on the wrapper here; its own polling brings the connection back and
            // refills the contacts.
            m_client.start();
            Assert.True(waitUntil(() => wrapper.getContactId("alice@example.com") == 1));
            // The output lines were cleared at the restart, so a count of two is one acceptance
            // from reconnecting after the restart and one from reconnecting after
            // cleanUpConnection.
            wrapper.cleanUpConnection();
            Assert.True(waitUntil(() => m_client.count("registration accepted: true") == 2 && wrapper.isWebSocketConnected()));
        }
    }
}
