/*
 * Immutable data records compared by value, used for destinations, account status and routing
 * results.
 */
namespace QalDesktop.App;

internal sealed record DestinationOption(string Id, string Label)
{
    /// <summary>
    /// List controls without a template display ToString, so they show Label instead of Id.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed record QalAccountStatus(bool Access, string Plan, string Status, bool TrialUsed, DateTimeOffset? TrialEndsAt, string Role);

internal sealed record QalRouteResult(string Provider, bool Ok, string Message, string Url);
