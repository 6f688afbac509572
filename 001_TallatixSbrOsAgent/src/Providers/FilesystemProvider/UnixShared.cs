using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider
{
    internal class UnixShared
    {
        /// <summary>
        /// The mode is written in octal, padded to six digits, and the first two digits are read as
        /// a decimal number, so 33188 (octal 100644) gives file type 10.
        /// </summary>
        internal static UnixFileType GetFileType(ushort mode)
        {
            // 2 digits - for instance: 10
            string modeValue = Convert.ToString(mode, 8).PadLeft(6, '0').Substring(0, 2);

            int modeValueAsInt;
            if (!Int32.TryParse(modeValue, out modeValueAsInt))
            {
                throw new InvalidCastException($"Can't convert file type '{modeValue}' to int");
            }

            return (UnixFileType)modeValueAsInt;
        }

        /// <summary>
        /// Keeps the last four octal digits read as a decimal number: 33188 (octal 100644) gives
        /// 644, and 41453 (octal 120755) gives 755.
        /// </summary>
        internal static int AccessPermissionFromModeFlag(ushort mode)
        {
            // 4 last digits - for instance: 1234
            string modeString = Convert.ToString(mode, 8).PadLeft(4, '0');
            int index = modeString.Length;
            int length = index - 4;

            return Convert.ToInt32(modeString.Substring(length, index - length)); //parse last 4 digits and return them as int
        }

        /// <summary>
        /// Reverses AccessPermissionFromModeFlag by treating each decimal digit as one octal digit,
        /// so 644 gives 420 and 1755 gives 1005. The file type is not put back.
        /// </summary>
        internal static ushort ToModeFlags(int value)
        {
            // 2 digits (file type) - for instance: 12
            int firstDigit = value / 1000;

            // 3 digit (user) - for instance: 3
            int secondDigit = (value % 1000) / 100;

            // 4 digit (group) - for instance: 4
            int thirdDigit = (value % 1000) % 100 / 10;

            // 5 digit (others) - for instance: 5
            int fourthDigit = (value % 1000) % 100 % 10;

            // it's in octal format, so need pow with 8

            return (ushort)(firstDigit * (Math.Pow(8, 3))
                + secondDigit * (Math.Pow(8, 2))
                + thirdDigit * (Math.Pow(8, 1))
                + fourthDigit * (Math.Pow(8, 0)));
        }

        /// <summary>
        /// Only directories, regular files and symbolic links are supported.
        /// </summary>
        internal static bool IsSupportedFileType(UnixFileType type)
        {
            return type switch
            {
                UnixFileType.S_IFDIR => true,
                UnixFileType.S_IFREG => true,
                UnixFileType.S_IFLNK => true,
                _ => false
            };
        }
    }
}
