using System.Diagnostics.CodeAnalysis;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal sealed record NowPaymentsPayment(
    string OrderId,
    string PaymentId,
    string RawStatus,
    decimal? PriceAmount,
    string? PriceCurrency,
    DateTimeOffset UpdatedAt,
    bool WasFinished = false)
{
    private const int MaxStatusWordLength = 32;

    /// <summary>
    /// Derived from RawStatus on each read, so an unrecognised word yields Unknown, not an error.
    /// </summary>
    public NowPaymentsPaymentStatus Status =>
        NowPaymentsStatusWords.ParseStatus(RawStatus);

    /// <summary>
    /// Unknown and in-progress statuses, partially_paid included, are not final.
    /// </summary>
    public bool IsFinal => Status
        is NowPaymentsPaymentStatus.Finished
        or NowPaymentsPaymentStatus.Failed
        or NowPaymentsPaymentStatus.Refunded
        or NowPaymentsPaymentStatus.Expired;

    // The API's status domain is open: every value outside of FINAL and the
    // known non-terminal set must classify (Unknown) and keep surfacing rather
    // than fail deserialization or be listed as success, so the word itself is
    // validated, never an enum. A bare lowercase word, nothing else.
    public static bool IsStatusWord([NotNullWhen(true)] string? word)
    {
        return word is { Length: > 0 and <= MaxStatusWordLength } &&
               word.All(c => c is >= 'a' and <= 'z' or '_');
    }

    /// <summary>
    /// A refund counts as a reversal only if the payment had finished before.
    /// </summary>
    public bool IsReversal =>
        Status == NowPaymentsPaymentStatus.Refunded && WasFinished;

    /// <summary>
    /// A refunded update inherits the finished flag from the kept record. Any other update is
    /// returned unchanged, so its own WasFinished stands.
    /// </summary>
    public NowPaymentsPayment CarryHistory(NowPaymentsPayment? kept)
    {
        var finishedSeen = kept is not null &&
                           (kept.Status == NowPaymentsPaymentStatus.Finished || kept.WasFinished);
        return Status == NowPaymentsPaymentStatus.Refunded && finishedSeen
            ? this with { WasFinished = true }
            : this;
    }

    /// <summary>
    /// On equal timestamps the incoming update wins. Older ones never replace the kept record. Once
    /// finished, only a refund replaces it, so a late "confirming" cannot undo payment.
    /// </summary>
    public bool Supersedes(NowPaymentsPayment? kept) =>
        kept is null ||
        (UpdatedAt >= kept.UpdatedAt &&
         (kept.Status != NowPaymentsPaymentStatus.Finished ||
          Status == NowPaymentsPaymentStatus.Refunded));
}
