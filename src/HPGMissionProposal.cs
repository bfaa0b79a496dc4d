/*
 * Carries one mission proposal deserialized from JSON: hpgMissionType and location must be
 * present, the status flags start false, and QueryRange starts at 10.
 */
using System.Text.Json.Serialization;
using FenvaTia.NET.Models.DTO;

namespace FenvaTia.NET
{
    internal class HPGMissionProposal
    {
        public bool Started { get; set; } = false;
        public bool Completed { get; set; } = false;
        public bool Error { get; set; } = false;

        /// <summary>
        /// Has no initializer, so it stays false until set.
        /// </summary>
        public bool Relevant { get; set; }

        [JsonPropertyName("hpgMissionType")]
        public required double[] MissionType {  get; set; }

        [JsonPropertyName("location")]
        public required Location Location { get; set; }

        public double QueryRange { get; set; } = 10;
    }
}
