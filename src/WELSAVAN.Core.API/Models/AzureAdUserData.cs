/*
 * Maps a user profile JSON document, with its @odata.context and user fields, onto a typed object
 * and back with Newtonsoft.Json. FromJson and ToJson both go through Converter.Settings, so
 * reading and writing follow the same rules. Fields typed object keep whatever JSON value arrives,
 * null or string, without a fixed shape, and id must parse as a Guid.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WELSAVAN.Core.API.Models
{
    public partial class AzureAdUserData
    {
        [JsonProperty("@odata.context")]
        public Uri OdataContext { get; set; }

        [JsonProperty("businessPhones")]
        public object[] BusinessPhones { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        [JsonProperty("jobTitle")]
        public object JobTitle { get; set; }

        [JsonProperty("mail")]
        public object Mail { get; set; }

        [JsonProperty("mobilePhone")]
        public object MobilePhone { get; set; }

        [JsonProperty("officeLocation")]
        public object OfficeLocation { get; set; }

        [JsonProperty("preferredLanguage")]
        public object PreferredLanguage { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("userPrincipalName")]
        public string UserPrincipalName { get; set; }

        [JsonProperty("id")]
        public Guid Id { get; set; }
    }

    public partial class AzureAdUserData
    {
        public static AzureAdUserData FromJson(string json) => JsonConvert.DeserializeObject<AzureAdUserData>(json, WELSAVAN.Core.API.Models.Converter.Settings);
    }

    public static partial class Serialize
    {
        public static string ToJson(this AzureAdUserData self) => JsonConvert.SerializeObject(self, WELSAVAN.Core.API.Models.Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// DateParseHandling.None keeps date-like strings as strings rather than turning them into
        /// dates, and the IsoDateTimeConverter reads any DateTime member as UTC when the text
        /// carries no offset.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
