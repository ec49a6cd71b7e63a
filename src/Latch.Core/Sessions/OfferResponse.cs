/*
 * Lists the possible answers to an offer; Unanswered is listed first, so it is the default value.
 */
namespace Latch.Core.Sessions;

public enum OfferResponse
{
    Unanswered,
    Declined,
    Accepted,
    AcceptedAndRemember
}
