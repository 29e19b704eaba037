/*
 * Data contracts for the player's JSON. Each property carries the player's own field name, so
 * Newtonsoft.Json maps it without attributes. Most types are plain property bags, and a few add a
 * check (IsValid, Contain) or a conversion (GetDateTime). JsonAppModeSettingConverter loads the
 * whole object and inspects its "extras" token before choosing which of the two app-mode shapes to
 * bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZennoLix.Adapi20.Console
{
    // The JSON the player reads and writes, with its own field names.

    public class JsonAuth
    {
        public string access_token { get; set; }
        public string error { get; set; }
        /// <summary>
        /// The value is an int, so a reply that omits retry_timeout leaves it at 0.
        /// </summary>
        public int retry_timeout { get; set; }
    }

    public class JsonFileResource
    {
        public string id { get; set; }
        public string downloadPath { get; set; }
        public string modifiedDate { get; set; }
        public long fileSize { get; set; }
        public long transferredSize { get; set; }
        public bool completed { get; set; }

        public bool IsValid()
        {
            // Only id and downloadPath are checked. The sizes, the date and completed may hold
            // anything, including their defaults.
            return !String.IsNullOrEmpty(id) && !String.IsNullOrEmpty(downloadPath);
        }
    }

    public class JsonFileFind
    {
        /// <summary>
        /// Starting with an empty list means a reply that omits "items" yields no items rather than
        /// null. An explicit "items": null in the JSON still sets null.
        /// </summary>
        public List<JsonFileResource> items { get; set; } = new List<JsonFileResource>();
    }

    public class JsonAppModeExtraSetting
    {
        public string name { get; set; }
        /// <summary>
        /// Typed as object, so it keeps whatever JSON type the player sent: integers come back as
        /// long, fractions as double, and nested values as JToken.
        /// </summary>
        public object value { get; set; }
    }

    /// <summary>
    /// The app the player starts, with its extras as a list of name, value pairs.
    /// </summary>
    public class JsonAppModeSetting
    {
        public string packageName { get; set; }
        public string className { get; set; }
        public string action { get; set; }
        public string uri { get; set; }
        public string type { get; set; }
        public string data { get; set; }
        public List<JsonAppModeExtraSetting> extras { get; set; }
        public string error { get; set; }

        public bool IsValid()
        {
            // Valid only when the player reported no error and named a package. A null or empty
            // error counts as no error.
            return String.IsNullOrEmpty(error) && !String.IsNullOrEmpty(packageName);
        }
    }

    /// <summary>
    /// The same setting where the player gives its extras as one JSON object.
    /// </summary>
    public class JsonAppModeSettingWithDictExtras : JsonAppModeSetting
    {
        /// <summary>
        /// The new modifier hides the base list-typed extras. Code must hold the object as this
        /// type to reach the dictionary; through a JsonAppModeSetting reference it sees the base
        /// property.
        /// </summary>
        public new Dictionary<string, object> extras { get; set; }
    }

    /// <summary>
    /// Reads the dictionary-extras form when "extras" is a JSON object, the list form otherwise.
    /// </summary>
    public class JsonAppModeSettingConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Newtonsoft writes these objects with its default serialization and
        /// does not call WriteJson.
        /// </summary>
        public override bool CanWrite { get { return false; } }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact base type is matched, so a request for the derived type is bound by
            // default rules.
            return objectType == typeof(JsonAppModeSetting);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null setting rather than an empty one.
            if (reader.TokenType == JsonToken.Null) { return null; }
            JObject setting = JObject.Load(reader);
            // For example, "extras": {"k": 1} selects the dictionary form. "extras": [{"name":
            // "k", "value": 1}], an absent extras or a null extras all give the list form.
            if (setting["extras"] is JObject)
            {
                return setting.ToObject<JsonAppModeSettingWithDictExtras>();
            }
            return setting.ToObject<JsonAppModeSetting>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Not reached through Newtonsoft while CanWrite is false.
            throw new NotSupportedException();
        }
    }

    public class JsonTimeZone
    {
        public string ID { get; set; }
    }

    public class JsonHardwareDisplay
    {
        public string id { get; set; }
        public string format { get; set; }
        public string rotation { get; set; }
    }

    public class JsonHardwareAudio
    {
        public string id { get; set; }
        public string masterSoundLevel { get; set; }
    }

    public class EthernetDevInfo
    {
        public string connectMode { get; set; }
        public string ipAddress { get; set; }
        public string netMask { get; set; }
        public string routeAddr { get; set; }
        public string dnsAddr { get; set; }
    }

    public class JsonWifiInfo
    {
        public string SSID { get; set; }
        /// <summary>
        /// Here the address is a number, not dotted text as in EthernetDevInfo.
        /// </summary>
        public long ipAddress { get; set; }
    }

    public class WifiConfiguration
    {
        public string SSID { get; set; }
        public int allowedKeyManagement { get; set; }
        public string[] wepKeys { get; set; }
    }

    public class JsonScheduleReboot
    {
        public string[] days { get; set; }
        public string time { get; set; }
    }

    public class JsonSettingPair
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// User preferences: a staged change answers with its commitId, a read with the pairs.
    /// </summary>
    public class JsonConfigurtion
    {
        public string commitId { get; set; }
        public List<JsonSettingPair> userPref { get; set; }
    }

    public class JsonSettings
    {
        public List<JsonSettingPair> settings { get; set; }

        public bool Contain(string name)
        {
            // A null list gives false. Names are compared exactly and case-sensitively.
            return settings != null && settings.Any(s => s.name == name);
        }
    }

    public class JsonCalendar
    {
        public JsonCalendarFields fields { get; set; }
        public JsonTimeZone timeZone { get; set; }
    }

    public class JsonCalendarFields
    {
        public int year { get; set; }
        public int month { get; set; }
        public int day { get; set; }
        public int hour { get; set; }
        public int minute { get; set; }
        public int second { get; set; }

        public DateTime GetDateTime()
        {
            // Throws ArgumentOutOfRangeException when a field is out of range, such as month 0
            // when the reply left the fields at their defaults. The result has
            // DateTimeKind.Unspecified, and the calendar's timeZone is not applied.
            return new DateTime(year, month, day, hour, minute, second);
        }
    }

    public class JsonZennoLixCareVirtualID
    {
        public string value { get; set; }
    }
}
