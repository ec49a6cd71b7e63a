/*
 * Lists the two modes a caller passes to a platform's ReleaseAsync along with a comment.
 */
namespace Latch.Core.Platforms;

public enum ReleaseMode
{
    CheckIn,
    Discard,
}
