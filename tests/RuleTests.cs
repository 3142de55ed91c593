/*
 * Tests the wrapper's rules without any connection, feeding notification JSON straight into
 * onEventReceived and reading back its caches and conversions. The private helpers build that
 * JSON: a ContactProperties event from an id, a capability list and joined property objects, and
 * other events from a name and raw parameter text.
 */
using System;
using TelriRia;
using Xunit;

namespace TelriRia.Tests
{
    public class RuleTests
    {
        private static string contact(string id, string caps, string properties)
        {
            // Here properties must be property objects already joined with commas, because they
            // are placed between the brackets as given.
            return "{\"notification\":{\"Event\":\"ContactProperties\",\"parameters\":{\"id\":\"" + id +
                   "\",\"comms_caps\":\"" + caps + "\",\"properties\":[" + properties + "]}}}";
        }

        private static string property(string key, string value)
        {
            return "{\"property\":{\"key\":\"" + key + "\",\"value\":\"" + value + "\"}}";
        }

        private static string simpleEvent(string name, string parameters)
        {
            return "{\"notification\":{\"Event\":\"" + name + "\",\"parameters\":{" + parameters + "}}}";
        }

        [Fact]
        public void RegistrationJsonNamesTheAddInAndMarksTheGatewayOnly()
        {
            string plain = new TelriRiaWrapper("uuid-1", false, null).getConnectionInfoJsonString();
            // The exact registration text for a plain caller. With the gateway flag, ", Gateway
            // Process" is added to both name and description, and an empty uuid gives an empty
            // string.
            Assert.Equal("{\"uuid\":\"uuid-1\",\"version\":\"1.2\",\"localized_strings\":{\"en\":{\"name\":\"TelriRia Outlook Add-in\"," +
                         "\"description\":\"Outlook Add-in for TelriRia\",\"vendor\":\"TelriRia Developers\"}}}", plain);
            string gateway = new TelriRiaWrapper("uuid-1", true, null).getConnectionInfoJsonString();
            Assert.Contains("\"name\":\"TelriRia Outlook Add-in, Gateway Process\"", gateway);
            Assert.Contains("\"description\":\"Outlook Add-in for TelriRia, Gateway Process\"", gateway);
            Assert.Equal("", new TelriRiaWrapper("", false, null).getConnectionInfoJsonString());
        }

        [Fact]
        public void CapabilityNamesBecomeBitsAndBitsBecomeTags()
        {
            var wrapper = new TelriRiaWrapper("uuid-1", false, null);
            // "Foo" is unknown, and " VoipCall" with a leading space does not match, so only IM,
            // video and XsiCall count: 1 + 8 + 256 = 265.
            wrapper.onEventReceived(contact("5", "IM,VideoCall,Foo, VoipCall,XsiCall", property("Email", "a@example.com")));
            Assert.Equal((int)(eMELMEFENCommunicationType.melmefenTypeIM | eMELMEFENCommunicationType.melmefenTypeVideo |
                               eMELMEFENCommunicationType.melmefenTypeXsiCall), wrapper.getCommunicationCapabilities("a@example.com"));
            // 511 sets all nine bits, and the tags come out in bit order; 0 gives an empty string.
            Assert.Equal("[chat][file_transfer][voip_call][video_call][sms][share][group_chat][cap_contacts][xsi_call]",
                         wrapper.decodeCommunicationCapabilitiesCode(511));
            Assert.Equal("", wrapper.decodeCommunicationCapabilitiesCode(0));
        }

        /// <summary>
        /// Names are matched exactly and with case, so "Online" is not recognised and maps to
        /// Offline.
        /// </summary>
        [Theory]
        [InlineData("online", PresenceState.Online)]
        [InlineData("extaway", PresenceState.ExtendedAway)]
        [InlineData("busyinmeeting", PresenceState.BusyInMeeting)]
        [InlineData("Online", PresenceState.Offline)]
        public void PresenceNamesMapExactly(string name, PresenceState state)
        {
            Assert.Equal(state, TelriRiaWrapper.stringToPresenceState(name));
        }

        [Fact]
        public void ContactEventsFillAndEmptyTheCaches()
        {
            var wrapper = new TelriRiaWrapper("uuid-1", false, null);
            // Email and Jid both lead to contact 1. Contact 3 has only a DisplayName and is not
            // found by it, and an unknown address gives id -1 and capabilities 0.
            wrapper.onEventReceived(contact("1", "IM", property("Email", "a@example.com") + "," + property("Jid", "a@im.example.com")));
            wrapper.onEventReceived(contact("2", "VoipCall", property("Jid", "b@im.example.com")));
            wrapper.onEventReceived(contact("3", "IM", property("DisplayName", "Nobody")));
            Assert.Equal(1, wrapper.getContactId("a@example.com"));
            Assert.Equal(1, wrapper.getContactId("a@im.example.com"));
            Assert.Equal(2, wrapper.getContactId("b@im.example.com"));
            Assert.Equal((int)eMELMEFENCommunicationType.melmefenTypeVoIP, wrapper.getCommunicationCapabilities("b@im.example.com"));
            Assert.Equal(-1, wrapper.getContactId("Nobody"));
            Assert.Equal(0, wrapper.getCommunicationCapabilities("unknown@example.com"));

            // Removing id 1 drops both of its addresses and leaves contact 2.
            wrapper.onEventReceived(simpleEvent("ContactRemoved", "\"id\":\"1\""));
            Assert.Equal(-1, wrapper.getContactId("a@example.com"));
            Assert.Equal(-1, wrapper.getContactId("a@im.example.com"));
            Assert.Equal(2, wrapper.getContactId("b@im.example.com"));

            wrapper.onEventReceived(simpleEvent("SignedOut", ""));
            Assert.Equal(-1, wrapper.getContactId("b@im.example.com"));
        }

        [Fact]
        public void SessionCapabilitiesFallingToZeroEmptyTheCaches()
        {
            var wrapper = new TelriRiaWrapper("uuid-1", false, null);
            // "IM,Contacts" gives 1 + 128 = 129; the later empty list gives 0 and empties the
            // contacts cache.
            wrapper.onEventReceived(simpleEvent("SessionCapabilities", "\"capabilities\":\"IM,Contacts\""));
            Assert.Equal(129, wrapper.sessionCapabilities);
            wrapper.onEventReceived(contact("1", "IM", property("Email", "a@example.com")));
            wrapper.onEventReceived(simpleEvent("SessionCapabilities", "\"capabilities\":\"\""));
            Assert.Equal(0, wrapper.sessionCapabilities);
            Assert.Equal(-1, wrapper.getContactId("a@example.com"));
        }
    }
}
