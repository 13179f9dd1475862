using System.Text;

namespace VelneVel.Protocol.V3;

/// <summary>
/// The index's ordering key: one kind byte (0 for folders and packages, 1 for files, so folders list
/// first) followed by the UTF-8 bytes of the folded name.
/// </summary>
public static class V3SortKey
{
    /// <summary>
    /// Bytewise, 0 precedes 1, so folders and packages sort before files. Ties fall to the folded
    /// name bytes.
    /// </summary>
    public static byte[] Make(string name, V3ItemKind kind) =>
        [kind == V3ItemKind.File ? (byte)1 : (byte)0, .. Enc.Utf8Bytes(FoldedName(name))];

    /// <summary>The name in NFC, case-folded invariantly.</summary>
    public static string FoldedName(string name) => name.Normalize(NormalizationForm.FormC).ToLowerInvariant();
}
