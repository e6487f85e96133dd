using System;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;

/// <summary>
/// A NOWPayments call that failed. The message names the call, the kind of failure, the HTTP status and the
/// error code, never the API key.
/// </summary>
public sealed class NowPaymentsApiException : Exception
{
    public NowPaymentsApiException(
        NowPaymentsOperation operation,
        NowPaymentsFailureKind kind,
        int statusCode,
        string? errorCode,
        Exception? innerException = null)
        : base(
            $"NOWPayments {operation} failed: {kind}"
            + (statusCode == 0 ? string.Empty : $", HTTP {statusCode}")
            + (errorCode is null ? string.Empty : $", code {errorCode}")
            + ".",
            innerException)
    {
        Kind = kind;
    }

    public NowPaymentsFailureKind Kind { get; }
}
