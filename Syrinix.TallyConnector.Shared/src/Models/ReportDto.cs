/*
 * Holds a generated report as an immutable record. Columns holds the column names, and each entry
 * in Rows is a string-keyed map of string values. The JSON shape is fixed by the JsonPropertyName
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record ReportDto
{
    [JsonPropertyName("reportName")]
    public required string ReportName { get; init; }

    [JsonPropertyName("company")]
    public string Company { get; init; }

    [JsonPropertyName("fromDate")]
    public string FromDate { get; init; }

    [JsonPropertyName("toDate")]
    public string ToDate { get; init; }

    [JsonPropertyName("generatedAt")]
    public required DateTime GeneratedAt { get; init; }

    [JsonPropertyName("columns")]
    public required IReadOnlyList<string> Columns { get; init; }

    [JsonPropertyName("rows")]
    public required IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; }

    /// <summary>
    /// The default! initializer only silences the nullable warning, so Metadata stays null unless
    /// an initializer or the JSON sets it.
    /// </summary>
    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = default!;
}
