using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO
{
    
    /// <summary>
    /// Data received from the server holding information on where the emergency has
    /// occurred, if any.
    /// </summary>
    public struct MissionLocation
    {
        /// <summary>
        /// The properties are get-only, so whether System.Text.Json fills them depends on its
        /// handling of read-only properties on a struct.
        /// </summary>
        [JsonPropertyName("locationType")]
        public string LocationType { get; }
        [JsonPropertyName("objectType")]
        public string ObjectType { get; }
        [JsonPropertyName("objectDescription")]
        public string ObjectDescription { get; }
        [JsonPropertyName("crossroad")]
        public string Crossroad { get; }
        /// <summary>
        /// Nullable, so a missing or null radius stays distinct from a radius of zero.
        /// </summary>
        [JsonPropertyName("radius")]
        public double? SearchRadius { get; }
    }

    /// <summary>
    /// Information relating to the type of medical condition, if any,
    /// the patient of this emergency has.
    /// </summary>
    public struct MedicalInformation
    {
        /// <summary>
        /// Same get-only pattern as MissionLocation, so deserialization depends on the same rule.
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; }
        [JsonPropertyName("abbreviation")]
        public string Abbreviation { get; }
        [JsonPropertyName("name")]
        public string Name { get; }
        [JsonPropertyName("injurySummary")]
        public string InjurySummary { get; }
        [JsonPropertyName("patientName")]
        public string PatientName { get; }
        [JsonPropertyName("moreInfo")]
        public string AdditionalInformation { get; }
    }
}
