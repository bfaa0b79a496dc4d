/*
 * Models a dispatch mission for JSON, along with string-valued enumerations for its type, its
 * state, and its HPG vehicle and validation states. The HPG fields are flat keys on the mission
 * object. Private properties with the same JSON names forward each key into the grouped
 * HPGScenarioData or HPGVehicleData object, so callers work with the groups. Those private
 * properties only take part because SERIALIZER applies UsePrivateProps and the class carries
 * JsonIncludePrivateProps. UseStringEnums reads and writes the enumerations by their defined
 * strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using StrEnum;
using StrEnum.System.Text.Json;
using System.Text.Json.Serialization;
using FenvaTia.NET.Extensions;
using FenvaTia.NET.Utils;

namespace FenvaTia.NET.Models.DTO.DispatchApi;
#nullable disable
/// <summary>
/// Without this marker, UsePrivateProps skips the class and the flat hpg keys are neither read nor
/// written.
/// </summary>
[JsonIncludePrivateProps]
public class Mission
{
    /// <summary>
    /// These classes use the same JsonPropertyName values as the flat mission keys, so a group maps
    /// to the same JSON names.
    /// </summary>
    public class Partial
    {
        public class HPGScenarioData
        {
            /// <summary>
            /// Splits the selected string on underscores, so "1_2.5" gives [1, 2.5] in any culture;
            /// null gives an empty array, and a part that is not a number throws FormatException.
            /// </summary>
            [JsonIgnore]
            public double[] MissionType
                => (SelectedMission?.Split('_').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray()) ?? [];

            [JsonPropertyName("hpgMissionString")]
            public string MissionString { get; set; }

            [JsonPropertyName("hpgSelectedMissionString")]
            public string SelectedMission { get; set; }

            [JsonPropertyName("hpgLocationLat")]
            public double Latitude { get; set; }

            [JsonPropertyName("hpgLocationLng")]
            public double Longitude { get; set; }

            [JsonPropertyName("hpgValidationState")]
            public HPGValidationState Validation { get; set; }
        }

        public class HPGVehicleData
        {
            [JsonPropertyName("hpgAmbulanceState")]
            public HPGVehicleState AmbulanceState { get; set; }

            [JsonPropertyName("hpgFireEngineState")]
            public HPGVehicleState FireEngineState { get; set; }

            [JsonPropertyName("hpgPoliceState")]
            public HPGVehicleState PoliceState { get; set; }
        }
    }

    /// <summary>
    /// With required and init, object initializers must set Id and PublicId, and System.Text.Json
    /// throws when either key is missing from the JSON.
    /// </summary>
    [JsonPropertyName("id")]
    public required uint Id { get; init; }

    [JsonPropertyName("publicId")]
    public required string PublicId { get; init; }

    /// <summary>
    /// Matched by its defined string, so JSON "primär" becomes MissionType.PRIMARY; an unset Type
    /// is null and is omitted when writing.
    /// </summary>
    [JsonPropertyName("type")]
    public MissionType Type { get; init; }

    [JsonPropertyName("state")]
    public MissionState State { get; init; }

    [JsonPropertyName("addressLat")]
    public double Latitude { get; init; }

    [JsonPropertyName("addressLng")]
    public double Longitude { get; init; }

    [JsonPropertyName("addressStreet")]
    public string Street { get; init; }

    [JsonPropertyName("addressCity")]
    public string City { get; init; }

    [JsonPropertyName("addressZip")]
    public string ZipCode { get; init; }

    /// <summary>
    /// Nullable, so a missing timestamp stays null and is left out when writing.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; init; }

    [JsonPropertyName("createdUserId")]
    public string CreatorId { get; init; }

    /// <summary>
    /// Each private HPG_ property forwards to a group object that is created with the Mission, so
    /// deserialization never writes into a null target.
    /// </summary>
    [JsonPropertyName("hpgMissionString")]
    private string HPG_MissionString
    {
        get => HPGScenarioData.MissionString;
        set => HPGScenarioData.MissionString = value;
    }

    [JsonPropertyName("hpgSelectedMissionString")]
    private string HPG_SelectedMission
    {
        get => HPGScenarioData.SelectedMission;
        set => HPGScenarioData.SelectedMission = value;
    }

    [JsonPropertyName("hpgValidationState")]
    private HPGValidationState HPG_Validation
    {
        get => HPGScenarioData.Validation;
        set => HPGScenarioData.Validation = value;
    }

    [JsonPropertyName("hpgLocationLat")]
    private double HPG_Latitude
    {
        // The coordinates are non-nullable doubles, so they are always written, as 0 when never
        // set, because WhenWritingNull skips only nulls.
        get => HPGScenarioData.Latitude;
        set => HPGScenarioData.Latitude = value;
    }

    [JsonPropertyName("hpgLocationLng")]
    private double HPG_Longitude
    {
        get => HPGScenarioData.Longitude;
        set => HPGScenarioData.Longitude = value;
    }

    /// <summary>
    /// A vehicle state that was never set is null and is therefore omitted when writing.
    /// </summary>
    [JsonPropertyName("hpgAmbulanceState")]
    private HPGVehicleState HPG_AmbulanceState
    {
        get => HPGVehicleData.AmbulanceState;
        set => HPGVehicleData.AmbulanceState = value;
    }

    [JsonPropertyName("hpgFireEngineState")]
    private HPGVehicleState HPG_FireEngineState
    {
        get => HPGVehicleData.FireEngineState;
        set => HPGVehicleData.FireEngineState = value;
    }

    [JsonPropertyName("hpgPoliceState")]
    private HPGVehicleState HPG_PoliceState
    {
        get => HPGVehicleData.PoliceState;
        set => HPGVehicleData.PoliceState = value;
    }

    /// <summary>
    /// JsonIgnore stops the groups from also being written as nested objects, so their data goes
    /// out only through the flat private properties; get-only, so the instances are never replaced.
    /// </summary>
    [JsonIgnore]
    public Partial.HPGScenarioData HPGScenarioData { get; } = new Partial.HPGScenarioData();

    [JsonIgnore]
    public Partial.HPGVehicleData HPGVehicleData { get; } = new Partial.HPGVehicleData();

    /// <summary>
    /// UsePrivateProps runs on the options returned by UseStringEnums, before the options are first
    /// used, which that method requires.
    /// </summary>
    public static readonly JsonSerializerOptions SERIALIZER
        = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }
            .UseStringEnums()
            .UsePrivateProps();
}

/// <summary>
/// JSON values must equal these strings exactly, including the umlauts.
/// </summary>
public sealed class MissionType : StringEnum<MissionType>, IStringEnum
{
    public static readonly MissionType PRIMARY = Define("primär");
    public static readonly MissionType SECONDARY = Define("sekundär");
}

public sealed class MissionState : StringEnum<MissionState>, IStringEnum
{
    public static readonly MissionState DRAFT = Define("draft");
    public static readonly MissionState ACTIVE = Define("running");
    public static readonly MissionState COMPLETE = Define("finished");
}

public sealed class HPGVehicleState : StringEnum<HPGVehicleState>, IStringEnum
{
    public static readonly HPGVehicleState NOT_REQUESTED = Define("NOT_REQUESTED");
    public static readonly HPGVehicleState DISPATCHED = Define("DISPATCHED");
    public static readonly HPGVehicleState ON_SCENE = Define("ON_SCENE");

    /// <summary>
    /// The order is not declaration order: ON_SCENE gives 1 and DISPATCHED gives 2; any other
    /// instance gives 0, like NOT_REQUESTED, and DISPATCHED.ToLvar() gives 2.
    /// </summary>
    public int ToLvar()
    {
        if (this == NOT_REQUESTED) return 0;
        if (this == ON_SCENE) return 1;
        if (this == DISPATCHED) return 2;

        return 0;
    }

    /// <summary>
    /// Inverse of ToLvar for 0 to 2, so FromLvar(2) gives DISPATCHED; any other number, such as -1
    /// or 3, falls back to NOT_REQUESTED instead of throwing.
    /// </summary>
    public static HPGVehicleState FromLvar(int lvar)
    {
        return lvar switch
        {
            0 => NOT_REQUESTED,
            1 => ON_SCENE,
            2 => DISPATCHED,
            _ => NOT_REQUESTED
        };
    }
}

/// <summary>
/// Constant names differ from their wire strings, for example POSITION_VALID is written as "VALID"
/// and POSITION_AMENDED as "POSITION_AMANDED", so compare by constant, not by name.
/// </summary>
public sealed class HPGValidationState : StringEnum<HPGValidationState>, IStringEnum
{
    public static readonly HPGValidationState NOT_VALIDATED = Define("NOT_VALIDATED");
    public static readonly HPGValidationState PENDING = Define("PENDING");
    public static readonly HPGValidationState POSITION_VALID = Define("VALID");
    public static readonly HPGValidationState POSITION_AMENDED = Define("POSITION_AMANDED");
    public static readonly HPGValidationState POSITION_INVALID = Define("INVALID");
    public static readonly HPGValidationState TYPE_INVALID = Define("HPG_INVALID_MISSION");
    public static readonly HPGValidationState HPG_DISCONNECTED = Define("HPG_DISCONNECT");
    public static readonly HPGValidationState HPG_BUSY = Define("HPG_BUSY");
}
