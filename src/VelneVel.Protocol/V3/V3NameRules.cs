/*
 * Holds a root's naming rules, converts them to and from JSON, and decides name equality by
 * reducing both names to a key. The key is normalized per Normalization, then lower-cased
 * invariantly unless CaseSensitive is set.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

/// <summary>The naming rules of a root: normalization, case sensitivity, name length and forbidden characters.</summary>
public sealed record V3NameRules
{
    public V3Normalization Normalization { get; init; } = V3Normalization.Nfc;
    public bool CaseSensitive { get; init; }
    public int MaxNameLength { get; init; } = 255;
    public string ForbiddenCharacters { get; init; } = "<>:\"/\\|?*";

    public JObject ToJson() => new JObject()
        .Add("normalization", V3Enums.Raw(Normalization)).Add("caseSensitive", CaseSensitive)
        .Add("maxNameLength", MaxNameLength).Add("forbiddenCharacters", ForbiddenCharacters);

    public static V3NameRules FromJson(JsonElement o) => new()
    {
        Normalization = V3Protocol.EnumValue(JsonRead.Str(o, "normalization"), V3Enums.Normalizations),
        CaseSensitive = JsonRead.Bool(o, "caseSensitive"),
        MaxNameLength = (int)JsonRead.Int(o, "maxNameLength"),
        ForbiddenCharacters = JsonRead.Str(o, "forbiddenCharacters"),
    };

    /// <summary>Whether two names denote the same entry under these rules.</summary>
    public bool SameName(string a, string b) => string.Equals(Key(a), Key(b), StringComparison.Ordinal);

    /// <summary>
    /// Example: under Nfc with case-insensitive rules, "Café" with a precomposed é and "cafe"
    /// followed by a combining accent both become "café" and compare equal; under None they differ.
    /// </summary>
    private string Key(string name)
    {
        string n = Normalization switch
        {
            V3Normalization.Nfc => name.Normalize(NormalizationForm.FormC),
            V3Normalization.Nfd => name.Normalize(NormalizationForm.FormD),
            _ => name,
        };
        // Invariant lower-casing makes the comparison independent of the current culture.
        return CaseSensitive ? n : n.ToLowerInvariant();
    }
}
