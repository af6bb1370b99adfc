/*
 * Immutable record carrying an engine name, version, bundled flag, and the counts and names of its
 * skills, agents and scripts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalteVio.Shared;

public sealed record MinevoSeoCatalogResponse
{
    public string Engine { get; init; } = "Minevo SEO";
    public string Version { get; init; } = "";
    public bool Bundled { get; init; }
    /// <summary>
    /// Counts are set separately from the lists below, and nothing here keeps them equal.
    /// </summary>
    public int SkillCount { get; init; }
    public int AgentCount { get; init; }
    public int ScriptCount { get; init; }
    public List<string> Skills { get; init; } = [];
    public List<string> Agents { get; init; } = [];
    public List<string> Scripts { get; init; } = [];
}
