/*
 * Immutable snapshot of a macOS file's times, owner ids, permission bits, link target and extended
 * attributes, compared by value to tell whether two snapshots match. Equality checks fields in the
 * same order as the Linux type but has no flags field. Access time and extended attributes are
 * kept without being compared or hashed.
 */
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

internal class MacFilesystemAttributes(
    DateTimeOffset accessTime,
    DateTimeOffset modifyTime,
    DateTimeOffset statusChangeTime,
    DateTimeOffset? birthTime,
    int accessPermission,
    int userId,
    int groupId,
    bool isLink,
    string? symlink,
    bool isSupported,
    Dictionary<string, string> extendedAttributes)
    : FilesystemAttributes
{
    public override FilesystemAttributeType Type { get; } = FilesystemAttributeType.Mac;
    public override bool IsLink { get; } = isLink;
    public override bool IsSupported { get; } = isSupported;
    public DateTimeOffset AccessTime { get; } = accessTime;
    public DateTimeOffset ModifyTime { get; } = modifyTime;
    public DateTimeOffset StatusChangeTime { get; } = statusChangeTime;
    /// <summary>
    /// A birth time equal to DateTimeOffset.UnixEpoch becomes null, so it counts as absent and
    /// Equals skips it.
    /// </summary>
    public DateTimeOffset? BirthTime { get; } = birthTime is not null && birthTime != DateTimeOffset.UnixEpoch ? birthTime : null;
    public int AccessPermission { get; } = accessPermission;
    public int UserId { get; } = userId;
    public int GroupId { get; } = groupId;
    public string? Symlink { get; } = symlink;
    public Dictionary<string, string> ExtendedAttributes { get; } = extendedAttributes;

    /// <summary>
    /// There is no separate null check here. Null fails the type pattern and throws
    /// InvalidCastException with an empty type in the message, as does any other attribute type.
    /// </summary>
    protected override bool Equals(FilesystemAttributes? other)
    {
        if (other is not MacFilesystemAttributes otherAttributes)
        {
            throw new InvalidCastException($"Object '{other?.Type}' is not '{typeof(MacFilesystemAttributes)}'");
        }

        return Equals(otherAttributes);
    }

    public override int GetHashCode()
    {
        // Times compare with a tolerance and a missing birth time is ignored, so only the fields
        // that Equals compares exactly are hashed.
        return HashCode.Combine(AccessPermission, UserId, GroupId, IsLink, Symlink);
    }

    private bool Equals(MacFilesystemAttributes other)
    {
        if (!DateTimeExtensions.EqualsMillisecondsOrSecondsPrecision(ModifyTime, other.ModifyTime))
        {
            return false;
        }

        if (!DateTimeExtensions.EqualsMillisecondsOrSecondsPrecision(StatusChangeTime, other.StatusChangeTime))
        {
            return false;
        }

        // When either birth time is null the check is skipped, so only two present birth times can
        // make the snapshots differ.
        if (BirthTime.HasValue)
        {
            if (other.BirthTime.HasValue)
            {
                if (!DateTimeExtensions.EqualsMillisecondsOrSecondsPrecision(BirthTime.Value, other.BirthTime.Value))
                {
                    return false;
                }
            }
        }

        if (AccessPermission != other.AccessPermission)
        {
            return false;
        }

        if (UserId != other.UserId)
        {
            return false;
        }

        if (GroupId != other.GroupId)
        {
            return false;
        }

        if (IsLink != other.IsLink)
        {
            return false;
        }

        // Null targets on both sides compare equal; otherwise an ordinal string comparison
        // decides.
        if (Symlink != other.Symlink)
        {
            return false;
        }

        return true;
    }
}
