namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Kind of a protected object. File and Directory are aliases of FILE and DIRECTORY, so either
    /// spelling compares equal and is written as FILE or DIRECTORY.
    /// </summary>
    public enum ObjectType
    {
        [EnumMember(Value = "FILE")]
        FILE,
        [EnumMember(Value = "DIRECTORY")]
        DIRECTORY,
        [EnumMember(Value = "FILE")]
        File = FILE,
        [EnumMember(Value = "DIRECTORY")]
        Directory = DIRECTORY,
    }
}
