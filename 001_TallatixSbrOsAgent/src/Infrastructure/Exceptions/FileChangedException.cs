/*
 * Signals that a file changed while it was being read, and exposes the file's name.
 */
using System;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;

class FileChangedException : Exception
{
    public string Filename { get; }

    public FileChangedException(string filename) : base($"File '{filename}' was changed during read")
    {
        Filename = filename;
    }
}
