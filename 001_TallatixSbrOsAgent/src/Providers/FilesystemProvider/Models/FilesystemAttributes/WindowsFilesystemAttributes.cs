/*
 * Immutable snapshot of a Windows file's attribute flags, its creation, write and access times,
 * and an optional owner, group and rule record. Equals requires the other side to be
 * WindowsFilesystemAttributes and compares flags, creation time, last-write time and the
 * access-control record; LastAccessTime is stored but ignored. The nested AccessControlObject
 * compares by value through its == operator. Both rule types are records, so they have value
 * equality and rule lists can be compared element by element.
 */
using System.Security.AccessControl;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

// https://stackoverflow.com/questions/7266649/using-the-filesystemaccessrule-class-to-output-the-access-list-for-a-file
// https://stackoverflow.com/questions/29803786/retrieve-advanced-ntfs-file-system-properties-using-c-sharp/35973821#35973821
internal class WindowsFilesystemAttributes(FileAttributes attributes, DateTimeOffset creationTime, DateTimeOffset lastWriteTime, DateTimeOffset lastAccessTime, WindowsFilesystemAttributes.AccessControlObject? accessControl)
    : FilesystemAttributes
{
    public override FilesystemAttributeType Type { get; } = FilesystemAttributeType.Windows;
    /// <summary>
    /// Links are never reported for this type, and it always counts as supported.
    /// </summary>
    public override bool IsLink { get; } = false;
    public override bool IsSupported { get; } = true;
    public FileAttributes Attributes { get; } = attributes;
    public DateTimeOffset CreationTime { get; } = creationTime;
    public DateTimeOffset LastWriteTime { get; } = lastWriteTime;
    public DateTimeOffset LastAccessTime { get; } = lastAccessTime;
    public AccessControlObject? AccessControl { get; } = accessControl;

    /// <summary>
    /// Any other attribute type, including null, throws InvalidCastException instead of comparing
    /// unequal.
    /// </summary>
    protected override bool Equals(FilesystemAttributes? other)
    {
        if (other is not WindowsFilesystemAttributes otherAttributes)
        {
            throw new InvalidCastException($"Object '{other?.Type}' is not '{typeof(WindowsFilesystemAttributes)}'");
        }

        return Equals(otherAttributes);
    }

    public override int GetHashCode()
    {
        // Hashes only fields that Equals compares exactly, so equal snapshots hash alike; the
        // access-control record is left out.
        return HashCode.Combine((int)Attributes, CreationTime, LastWriteTime);
    }

    private bool Equals(WindowsFilesystemAttributes other)
    {
        if (Attributes != other.Attributes)
        {
            return false;
        }

        // DateTimeOffset equality compares the UTC instant, so the same moment stored with
        // different offsets counts as equal.
        if (CreationTime != other.CreationTime)
        {
            return false;
        }

        if (LastWriteTime != other.LastWriteTime)
        {
            return false;
        }

        // Uses AccessControlObject's overloaded operator: both null is equal, one null is unequal,
        // otherwise a value comparison.
        if (AccessControl != other.AccessControl)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A file's owner, its group and its ordered access and audit rule lists, compared by value.
    /// </summary>
    public class AccessControlObject(string user, string group, List<AccessRuleRecord> accessRules, List<AuditRuleRecord> auditRules)
    {
        public string User { get; } = user;
        public string Group { get; } = group;
        public List<AccessRuleRecord> AccessRules { get; } = accessRules;
        public List<AuditRuleRecord> AuditRules { get; } = auditRules;

        public static bool operator ==(AccessControlObject? a, AccessControlObject? b) => a is null ? b is null : a.Equals((object?)b);
        public static bool operator !=(AccessControlObject? a, AccessControlObject? b) => !(a == b);

        public override int GetHashCode()
        {
            return HashCode.Combine(User, Group, AccessRules.GetHashCode(), AuditRules.GetHashCode());
        }

        /// <summary>
        /// Null returns false and the same reference returns true; the exact runtime type must
        /// match, so a derived instance never equals a base one.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((AccessControlObject)obj);
        }

        private bool Equals(AccessControlObject other)
        {
            if (User != other.User)
            {
                return false;
            }

            if (Group != other.Group)
            {
                return false;
            }

            // SequenceEqual is order-sensitive and uses the records' value equality, so the same
            // rules listed in another order make the objects unequal.
            if (!AccessRules.SequenceEqual(other.AccessRules))
            {
                return false;
            }

            if (!AuditRules.SequenceEqual(other.AuditRules))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Each rule stores its identity as a string, and record equality compares all six members.
    /// </summary>
    public record AccessRuleRecord(FileSystemRights FileSystemRights, AccessControlType AccessControlType, string IdentityReference, bool IsInherited, InheritanceFlags InheritanceFlags, PropagationFlags PropagationFlags);
    public record AuditRuleRecord(FileSystemRights FileSystemRights, AuditFlags AuditFlags, string IdentityReference, bool IsInherited, InheritanceFlags InheritanceFlags, PropagationFlags PropagationFlags);
}
