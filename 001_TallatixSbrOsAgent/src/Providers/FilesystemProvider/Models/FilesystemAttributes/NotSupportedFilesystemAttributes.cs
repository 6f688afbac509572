/*
 * Placeholder attributes for a platform whose details are not read: it never reports a link or
 * support, and two instances are equal exactly when their Type matches.
 */
namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

internal class NotSupportedFilesystemAttributes(FilesystemAttributeType type) : FilesystemAttributes
{
    public override FilesystemAttributeType Type { get; } = type;
    public override bool IsLink => false;
    public override bool IsSupported => false;

    protected override bool Equals(FilesystemAttributes? other)
    {
        // Any other attribute subclass, or null, throws InvalidCastException rather than returning
        // false.
        if (other is not NotSupportedFilesystemAttributes)
        {
            throw new InvalidCastException($"Object '{other?.Type}' is not '{typeof(NotSupportedFilesystemAttributes)}'");
        }

        return other.Type == Type;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Type);
    }
}
