/*
 * Lists thirteen session states; Observed is listed first, so it is the enum's default zero value.
 */
namespace Latch.Core.Sessions;

public enum SessionState
{
    Observed,
    OfferPending,
    Acquiring,
    Held,
    HeldDirty,
    AwaitingUpload,
    AwaitingUploadStalled,
    Releasing,
    Completed,
    Failed,
    IdentityLost,
    AgentLost,
    Declined
}
