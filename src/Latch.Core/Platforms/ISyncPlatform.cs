/*
 * Declares what a sync platform exposes, namely whether it manages a path, resolving that path to
 * a remote item identity, and acquiring and releasing that item, plus a router that picks a
 * platform for an owner SID.
 */
namespace Latch.Core.Platforms;

public interface ISyncPlatform
{
    string Id { get; }
    LockModel LockModel { get; }
    bool RequiresUploadConfirmation { get; }

    bool IsManagedPath(string localPath);

    Task<RemoteItemIdentity> ResolveAsync(string localPath, CancellationToken ct);
    Task<RemoteItemIdentity> GetIdentityAsync(RemoteItemIdentity known, CancellationToken ct);

    Task<AcquireResult> AcquireAsync(RemoteItemIdentity item, CancellationToken ct);
    Task ReleaseAsync(RemoteItemIdentity item, ReleaseMode mode, string comment, CancellationToken ct);
}

public interface ISyncPlatformRouter
{
    ISyncPlatform For(string ownerSid);
}
