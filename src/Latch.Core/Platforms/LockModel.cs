/*
 * Names the two lock models a platform can report through its LockModel property.
 */
namespace Latch.Core.Platforms;

public enum LockModel
{
    VersionedCheckout,
    OwnerLock,
}
