/*
 * Queries a path's existence, size and last write time; size and time are nullable, so callers
 * must handle a missing value.
 */
namespace Latch.Core.Sessions;

public interface ILocalFileState
{
    long? GetSize(string path);
    DateTimeOffset? GetLastWriteTimeUtc(string path);
    bool Exists(string path);
}
