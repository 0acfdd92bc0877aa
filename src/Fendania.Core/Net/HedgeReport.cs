/*
 * Describes one request race and flattens it, together with the leg's timing fields, into a single
 * log dictionary.
 */
using System.Net.Http;

namespace Fendania.Core.Net;

/// <summary>Immutable information about one completed/error race.</summary>
public readonly record struct HedgeReport(
    bool Hedged,
    HedgeWinner Winner,
    string RequestId,
    RequestTimings Timings)
{
    public Dictionary<string, object?> ToLogFields()
    {
        var fields = Timings.ToLogFields();
        // The hedge keys are written after the timing fields, so they replace any timing entries
        // with the same names.
        fields["hedged"] = Hedged;
        fields["hedge_winner"] = Winner.ToWireValue();
        return fields;
    }
}

public sealed record HedgedHttpLeg(
    HttpMessageInvoker Invoker,
    Func<RequestTimings> ReadTimings,
    bool DisposeOnFinish);
