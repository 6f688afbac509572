using System;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;

class ObjectRemovedException : Exception
{
    public string Path { get; }

    public ObjectRemovedException(string path) : base($"Object '{path}' was removed")
    {
        Path = path;
    }
}
