using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application;

/// <summary>
/// Remembers what notifications have said about each order's payment, one record per order, kept in the
/// plugin store for as long as the store allows.
///
/// <para>The first notification for an order is written as it is. A later one is written only when it
/// supersedes the stored record, with the stored history carried over; a repeat is reported as unchanged.</para>
/// </summary>
internal sealed class NowPaymentsPaymentLedger
{
    // The prefix of every record's store key.
    private const string KeyPrefix = "nowpayments:payment:";

    /// <summary>Splits a record's fields.</summary>
    private const char FieldSeparator = ';';

    /// <summary>The fields of a record: order, payment id, status word, amount, currency, update time,
    /// finished.</summary>
    private const int FieldCount = 7;

    /// <summary>A record without the finished field, still read.</summary>
    private const int LegacyFieldCount = 6;

    /// <summary>The spellings of the finished field.</summary>
    private const string FlagSet = "1";

    /// <summary>
    /// Any seventh field other than FlagSet or FlagClear makes the record unreadable.
    /// </summary>
    private const string FlagClear = "0";

    /// <summary>Round-trip, so the update time reads back as it was written.</summary>
    private const string RoundTripFormat = "O";

    /// <summary>
    /// Writes through the advanced store always use the longest allowed lifetime. The plain store
    /// keeps its own default.
    /// </summary>
    private static readonly TimeSpan Retention = PluginStoreLimits.MaxTimeToLive;

    private readonly IPluginStore _store;

    public NowPaymentsPaymentLedger(IPluginStore store)
    {
        _store = store;
    }

    /// <summary>
    /// An unreadable record is returned as null, the same as a missing one.
    /// </summary>
    public async Task<NowPaymentsPayment?> FindAsync(string orderId, CancellationToken ct)
        => FromStoredText(await _store.GetAsync(KeyPrefix + orderId, ct));

    /// <summary>
    /// Writes a payment unless the order already has one it does not supersede, and says which happened:
    /// written, unchanged, or not kept because the store is full. A new record is claimed atomically when the
    /// store offers that.
    /// </summary>
    public async Task<NowPaymentsRecordOutcome> RecordAsync(NowPaymentsPayment payment, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(payment);

        // One key per order, so a second payment id for the same order competes for the same
        // record.
        var key = KeyPrefix + payment.OrderId;
        var text = ToStoredText(payment);

        try
        {
            // The claim comes first, so the first notification for an order is written without a
            // read.
            if (await TryClaimAsync(key, text, ct))
            {
                return NowPaymentsRecordOutcome.Written;
            }

            var stored = await FindAsync(payment.OrderId, ct);

            if (!payment.Supersedes(stored))
            {
                return NowPaymentsRecordOutcome.Unchanged;
            }

            var written = payment.CarryHistory(stored!);

            // Nothing is written when carrying the history over gives what is already stored.
            if (written == stored)
            {
                return NowPaymentsRecordOutcome.Unchanged;
            }

            await WriteAsync(key, ToStoredText(written), ct);

            return NowPaymentsRecordOutcome.Written;
        }
        catch (PluginStoreQuotaException)
        {
            // A quota failure on the claim or on the overwrite is reported as StoreFull. Other
            // store exceptions propagate.
            return NowPaymentsRecordOutcome.StoreFull;
        }
    }

    /// <summary>
    /// Writes a record only when none is kept for the key, atomically when the store offers that.
    /// </summary>
    private async Task<bool> TryClaimAsync(string key, string text, CancellationToken ct)
    {
        if (_store is IPluginStoreAdvanced advanced)
        {
            return await advanced.SetIfAbsentAsync(key, text, Retention, ct);
        }

        if (await _store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        await _store.SetAsync(key, text, ct);

        return true;
    }

    /// <summary>
    /// Overwrites a kept record, with the retention started again where the store supports it.
    /// </summary>
    private Task WriteAsync(string key, string text, CancellationToken ct)
        => _store is IPluginStoreAdvanced advanced
            ? advanced.SetAsync(key, text, Retention, ct)
            : _store.SetAsync(key, text, ct);

    /// <summary>The payment as held in the store: order, payment id, status word, amount, currency, update time,
    /// finished. An empty field is a missing value.</summary>
    private static string ToStoredText(NowPaymentsPayment payment)
        => string.Join(
            FieldSeparator,
            payment.OrderId,
            payment.PaymentId,
            payment.RawStatus,
            payment.PriceAmount?.ToString(CultureInfo.InvariantCulture),
            payment.PriceCurrency,
            payment.UpdatedAt.ToString(RoundTripFormat, CultureInfo.InvariantCulture),
            payment.WasFinished ? FlagSet : FlagClear);

    /// <summary>Reads a stored record back, or null when it cannot be read.</summary>
    private static NowPaymentsPayment? FromStoredText(string? text)
    {
        var fields = text?.Split(FieldSeparator);

        // Six fields is the form without the finished field. Any other count, or an unknown status
        // word, makes the record unreadable.
        if (fields is null
            || fields.Length is not (LegacyFieldCount or FieldCount)
            || !NowPaymentsPayment.IsStatusWord(fields[2]))
        {
            return null;
        }

        // A six-field record is read as not finished.
        var finished = fields.Length is FieldCount && fields[6] == FlagSet;

        if (fields.Length is FieldCount && !finished && fields[6] != FlagClear)
        {
            return null;
        }

        decimal? amount = null;

        if (fields[3].Length > 0)
        {
            if (!decimal.TryParse(fields[3], NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                return null;
            }

            amount = parsed;
        }

        // A time without an offset is taken as UTC. The round-trip format always writes one.
        if (!DateTimeOffset.TryParse(fields[5], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment))
        {
            return null;
        }

        var currency = fields[4].Length == 0 ? null : fields[4];

        return new NowPaymentsPayment(fields[0], fields[1], fields[2], amount, currency, moment, finished);
    }
}
