using System;
using System.Collections.Generic;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>The seam between the disk buffer and the sending loop.</summary>
internal interface IEventBuffer : IDisposable
{
    void Append(BufferedEvent item, DateTimeOffset now);
    /// <summary>
    /// Fixes which events the current pass will lease; later appends wait for the next pass.
    /// </summary>
    void Seal();
    /// <summary>
    /// Null means nothing can be leased now; keys the buffer had to pass over go into skip.
    /// </summary>
    IBufferLease? TryLease(DateTimeOffset now, ISet<string> skip);
    void Maintain(DateTimeOffset now);
    void Abandon();
}

internal interface IBufferLease : IDisposable
{
    /// <summary>The service context the batch was recorded under.</summary>
    BatchContext? Context { get; }
    IReadOnlyList<BufferedEvent> Events { get; }
    /// <summary>
    /// Only the listed events are removed; the rest of the lease stays for a later pass.
    /// </summary>
    void MarkDone(IReadOnlyList<BufferedEvent> events);
}

/// <summary>
/// How a try went, as far as the backlog is concerned.
/// </summary>
/// <remarks>
/// <see cref="Accepted"/>, <see cref="BadRequest"/> and <see cref="TooLarge"/> (one event) remove their batch.
/// <see cref="RateLimited"/>, <see cref="Unauthorized"/>, <see cref="Failed"/> and the cancelled try leave
/// the batch in place for the next time.
/// </remarks>
internal enum AnswerKind
{
    /// <summary>2xx: the service took the batch, possibly refusing part of it (plan, quota, duplicate, pause, rule).</summary>
    Accepted,

    /// <summary>400: our bytes came out wrong, resending them changes nothing.</summary>
    BadRequest,

    /// <summary>401: the key is wrong or revoked.</summary>
    Unauthorized,

    /// <summary>413: the body was larger than the service would take.</summary>
    TooLarge,

    /// <summary>429: the account asked us to slow down.</summary>
    RateLimited,

    /// <summary>The service was not reached, or a refusal the sink cannot act on.</summary>
    Failed,

    /// <summary>Shutdown in the middle of a try: nothing is counted.</summary>
    Cancelled,
}

/// <summary>
/// One event as the buffer holds it: <see cref="Json"/> is the event line exactly as it is sent.
/// </summary>
internal sealed record BufferedEvent(Guid Id, DateTime TimestampUtc, byte[] Json);
