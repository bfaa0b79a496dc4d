/*
 * Immutable record read from JSON with System.Text.Json, mapping the service's property names onto
 * .NET property names.
 */
using System;
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

internal record ApiConfig
{
    [JsonPropertyName("id")]
    public int ID { get; init; }

    [JsonPropertyName("maintenanceEnabled")]
    public bool MaintenanceMode { get; init; }

    [JsonPropertyName("disableHPG")]
    public bool InhibitHPG { get; init; }

    /// <summary>
    /// Keeps the local time of construction when the JSON has no createdAt field.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; init; } = DateTime.Now;
}
