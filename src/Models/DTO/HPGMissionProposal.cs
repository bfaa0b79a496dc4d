/*
 * Holds a proposed mission's type and position, built from scenario data, with four settable
 * status flags.
 */
using static FenvaTia.NET.Models.DTO.DispatchApi.Mission.Partial;

namespace FenvaTia.NET.Models.DTO;

internal record HPGMissionProposal
{
    public bool Started { get; set; }
    public bool Completed { get; set; }
    public bool Error { get; set; }
    public bool Relevant { get; set; }

    public double[] MissionType { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    public HPGMissionProposal(HPGScenarioData scenarioData, double missionLat = 0, double missionLng = 0)
    {
        MissionType = scenarioData.MissionType;
        // A scenario coordinate of exactly 0 counts as unset and falls back to the given value,
        // e.g. Latitude 0 with missionLat 48.1 gives 48.1; if both are 0 it stays 0.
        Latitude = scenarioData.Latitude == 0 ? missionLat : scenarioData.Latitude;
        Longitude = scenarioData.Longitude == 0 ? missionLng : scenarioData.Longitude;
    }
}
