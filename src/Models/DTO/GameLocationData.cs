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
        /// The properties are init-only, so System.Text.Json fills them and nothing changes them
        /// later.
        /// </summary>
        [JsonPropertyName("locationType")]
        public string LocationType { get; init; }
        [JsonPropertyName("objectType")]
        public string ObjectType { get; init; }
        [JsonPropertyName("objectDescription")]
        public string ObjectDescription { get; init; }
        [JsonPropertyName("crossroad")]
        public string Crossroad { get; init; }
        /// <summary>
        /// Nullable, so a missing or null radius stays distinct from a radius of zero.
        /// </summary>
        [JsonPropertyName("radius")]
        public double? SearchRadius { get; init; }
    }

    /// <summary>
    /// Information relating to the type of medical condition, if any,
    /// the patient of this emergency has.
    /// </summary>
    public struct MedicalInformation
    {
        /// <summary>
        /// Same init-only pattern as MissionLocation.
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; init; }
        [JsonPropertyName("abbreviation")]
        public string Abbreviation { get; init; }
        [JsonPropertyName("name")]
        public string Name { get; init; }
        [JsonPropertyName("injurySummary")]
        public string InjurySummary { get; init; }
        [JsonPropertyName("patientName")]
        public string PatientName { get; init; }
        [JsonPropertyName("moreInfo")]
        public string AdditionalInformation { get; init; }
    }
}
