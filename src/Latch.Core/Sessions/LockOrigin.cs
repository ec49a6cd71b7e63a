/*
 * Records where a lock came from; None is listed first, so it is the enum's default value.
 */
namespace Latch.Core.Sessions;

public enum LockOrigin
{
    None,
    Sidecar,
    AllowlistedEditor,
    UserGranted
}
