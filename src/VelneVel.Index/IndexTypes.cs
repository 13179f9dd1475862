/*
 * Exposes four item changes on an ItemIndex, each forwarded unchanged to its matching Locked
 * method and answered with a V3MutationEffect, and declares a lookup that turns a path into a key.
 */
using VelneVel.Protocol.V3;

namespace VelneVel.Index;

public sealed class IndexMutation
{
    private readonly ItemIndex _index;
    /// <summary>
    /// Internal, so only this assembly can create one.
    /// </summary>
    internal IndexMutation(ItemIndex index) { _index = index; }
    public V3MutationEffect Created(string parentID, string name, V3ItemKind kind, string fullPath) => _index.CreatedLocked(parentID, name, kind, fullPath);
    public V3MutationEffect ReplacedContent(string itemID, string fullPath) => _index.ReplacedContentLocked(itemID, fullPath);
    public V3MutationEffect Moved(string itemID, string parentID, string name) => _index.MovedLocked(itemID, parentID, name);
    public V3MutationEffect Deleted(string itemID) => _index.DeletedLocked(itemID);
}
public interface IFileIdentity { string FileKey(string path); }
