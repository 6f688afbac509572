/*
 * Abstract base for per-platform attribute sets stored as object metadata. Each subclass reports
 * its type, whether it describes a link and whether it is supported, and supplies its own typed
 * comparison and hash. Both operators and Equals(object) route into that typed Equals only when
 * the two objects have the same runtime type. GetMetadata serialises the set through JsonHelper.
 */
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes
{
    public abstract class FilesystemAttributes
    {
        public abstract FilesystemAttributeType Type { get; }

        public abstract bool IsLink { get; }

        public abstract bool IsSupported { get; }

        public static bool operator ==(FilesystemAttributes? a, FilesystemAttributes? b)
        {
            // A null left operand equals only a null right one; every other case is left to the
            // instance Equals.
            if (a is null)
            {
                if (b is null)
                {
                    return true;
                }

                return false;
            }

            // Through Equals(object), which returns false for a null or another platform's set.
            return a.Equals((object?)b);
        }

        public static bool operator !=(FilesystemAttributes? a, FilesystemAttributes? b)
        {
            return !(a == b);
        }

        protected abstract bool Equals(FilesystemAttributes other);

        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact runtime type must match, so a subclass instance never equals an instance
            // of a sibling or derived type even if their fields agree.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((FilesystemAttributes)obj);
        }

        public abstract override int GetHashCode();

        public virtual string GetMetadata()
        {
            return JsonHelper.FromFilesystemAttributes(this);
        }
    }
}
