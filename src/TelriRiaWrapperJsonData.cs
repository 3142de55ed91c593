/*
 * Plain property classes for JSON via JavaScriptSerializer: a notification envelope with an event
 * name and parameters, key/value pairs for contact properties and settings, and the registration
 * body the wrapper serializes.
 */
using System;

namespace TelriRia
{
    /// <summary>
    /// Every websocket message is deserialized into this type; fields missing from the JSON stay
    /// null.
    /// </summary>
    public class notificationReceivedParams
    {
        public ReceivedParams notification { get; set; }
    }

    public class ReceivedParams
    {
        public String Event { get; set; }
        public Parameters parameters { get; set; }
    }

    /// <summary>
    /// One shape serves all events, so only the fields relevant to a given event are filled.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// Comma-separated capability names, parsed into a bitmask by the wrapper.
        /// </summary>
        public string comms_caps { get; set; }
        public string id {get; set;}
        /// <summary>
        /// Kept as text; the wrapper converts it with Convert.ToBoolean.
        /// </summary>
        public string accepted { get; set; }
        public string process_id { get; set; }
        public string version { get; set; }
        public string events { get; set; }
        public string Location { get; set; }
        public string PresenceStatus { get; set; }
        public string StatusText { get; set; }
        public string capabilities { get; set; }
        public ContactProperties[] properties { get; set; }
        public ApplicationSettings[] settings { get; set; }
    }

    public class ContactProperties
    {
        public cProperty property { get; set; }
    }

    public class ApplicationSettings
    {
        public cProperty setting { get; set; }
    }

    public class cProperty
    {
        public string key { get; set; }
        public string value { get; set; }
    }
        
    /// <summary>
    /// Serialized as the registration body; the localized_strings.en nesting comes directly from
    /// these property names.
    /// </summary>
    public class connecionInfo
    {
        public string uuid { get; set; }
        public string version { get; set; }
        public localizationString localized_strings { get; set; }
    }

    public class localizationString
    {
        public localizationStringEn en { get; set; }
    }

    public class localizationStringEn
    {
        public string name { get; set; }
        public string description { get; set; }
        public string vendor { get; set; }
    }
}
