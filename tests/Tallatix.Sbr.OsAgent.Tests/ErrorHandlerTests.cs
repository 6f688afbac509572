using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The code a failed object reports in the task state. On Linux an IOException's HResult is the
/// errno, so the Windows error numbers must not be read from it.
/// </summary>
public class ErrorHandlerTests
{
    [Fact]
    public void IoError_OnLinux_MapsByErrno_NotByWindowsNumbers()
    {
        var handler = new ErrorHandler();

        Assert.Equal(ErrorCode.SystemNoSpace, handler.SetError("enospc", new IOException("No space left on device", 28)));
        Assert.Equal(ErrorCode.OtherError, handler.SetError("epipe", new IOException("Broken pipe", 32)));
        Assert.Equal(ErrorCode.OtherError, handler.SetError("ehostdown", new IOException("Host is down", 112)));
    }
}
