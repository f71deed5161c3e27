using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Serilog.Events;
using Serilog.Parsing;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Turns a Serilog event into a report in two steps: Begin takes the repeat key cheaply, and
/// Complete does the expensive rendering.
/// </summary>
internal static class EventConverter
{
    /// <summary>
    /// The frames per exception in the repeat key, and the inner
    /// exceptions kept from the end of the chain.
    /// </summary>
    private const int RepeatKeyFrames = 5;

    /// <summary>
    /// The inner exceptions examined at most; past that the chain is
    /// treated as going round.
    /// </summary>
    private const int MostExceptionsWalked = 1_000_000;

    /// <summary>
    /// The stack frames examined at most; past that the frames taken are
    /// written as text together with the count.
    /// </summary>
    private const int MostFramesExamined = 1_000;

    /// <summary>
    /// The start of a line of the stack as the platform writes it.
    /// </summary>
    private const string FrameLinePrefix = "   at ";

    /// <summary>
    /// The text of the stack examined at most.
    /// </summary>
    private const int MostTextExamined = 1_000_000;

    /// <summary>
    /// The start of a line of the stack.
    /// </summary>
    private const string FramePrefix = "at ";

    /// <summary>
    /// The lines the runtime itself writes between the method of an
    /// invocation and the call, which are not the application's methods.
    /// </summary>
    private const string InvokeStubPrefix = "InvokeStub_";

    /// <summary>
    /// "DynamicClass.CallSite.Target", the caller a dynamic call is
    /// written under instead of its own method.
    /// </summary>
    private const string CallSiteTarget = "CallSite.Target";

    /// <summary>
    /// The longest chain written with the exception's own ToString; past
    /// that the chain is built here.
    /// </summary>
    private const int LongestChainForToString = 100;

    /// <summary>
    /// The arrow the chain is written with, as between the exceptions.
    /// </summary>
    private const string Arrow = " ---> ";

    /// <summary>
    /// The chain at most this many characters when the original ToString
    /// is used; longer and the text is built from the pieces.
    /// </summary>
    private const long MostCharactersForToString = 128_000;

    /// <summary>
    /// What is taken from the event right away: the exception chain, the
    /// source context, the fingerprint and the key repeats are counted by.
    /// </summary>
    public static Draft Begin(LogEvent logEvent)
    {
        // The level and the template identify what arrived, the firsts of
        // the chain what went wrong; all three together are one issue.
        var chain = BuildChain(logEvent.Exception, out var length, out var isARing);
        // Both are held to 200 characters before they enter the key, so the key and the fixed
        // fields carry the same value.
        var sourceContext = ContractLimits.TruncateOrNull(ScalarText(logEvent, SourceContextProperty), 200);
        var fingerprint = ContractLimits.TruncateOrNull(ScalarText(logEvent, FingerprintProperty), 200);
        var template = logEvent.MessageTemplate.Text;

        var key = new StringBuilder(256);
        // The level is written as its number. Every part ends with a newline and every exception
        // with '\x1', so the frames of one exception cannot run into the type of the next and
        // collide with a different key.
        key.Append((int)logEvent.Level).Append('\n')
            .Append(template, 0, Math.Min(template.Length, 1012)).Append('\n') // The template has no fixed limit; the key gets a bounded piece.
            .Append(sourceContext).Append('\n')
            .Append(fingerprint).Append('\n');

        foreach (var node in chain)
        {
            key.Append(node.Type).Append('\n');
            // At most the first five frames per exception. An exception with 12 frames adds 5
            // lines, and one with 2 frames adds 2.
            var count = Math.Min(node.Frames.Count, RepeatKeyFrames);
            for (var i = 0; i < count; i++) key.Append(node.Frames[i]).Append('\n');
            key.Append('\x1');
        }

        // The chain is kept so that Complete reads the messages and stacks without walking it
        // again.
        return new Draft(key.ToString(), chain, sourceContext, fingerprint, length, isARing);
    }

    /// <summary>
    /// Completes what <see cref="Begin"/> has taken with the message, the
    /// exception and this event's properties.
    /// </summary>
    /// <param name="scrubMargin">
    /// The prefix and the ellipsis the redaction costs: a scrubberless
    /// original may grow by it, so that the redacted result does not lose
    /// its tail to the ingestion limits.
    /// </param>
    public static AlteNorEvent Complete(
        Draft draft, LogEvent logEvent, bool includeProperties, int scrubMargin = 0, EventScrubber? scrubber = null)
    {
        // The properties rendered for the template, so that one expensive
        // rendering serves both.
        Dictionary<string, string>? rendered = null;
        var message = RenderMessage(logEvent, 2000 + scrubMargin,
                                    500 + scrubMargin, ref rendered);

        return new AlteNorEvent
        {
            Id = Guid.NewGuid(),
            TimestampUtc = ContractLimits.NormalizeTimestamp(logEvent.Timestamp.UtcDateTime),
            Level = logEvent.Level.ToString(),
            Message = ContractLimits.Truncate(message, 2000 + scrubMargin),
            MessageTemplate = ContractLimits.Truncate(logEvent.MessageTemplate.Text,
                500 + scrubMargin),
            SourceContext = draft.SourceContext,
            Exception = BuildException(draft, logEvent.Exception, scrubMargin, scrubber),
            Properties = includeProperties ? BuildProperties(logEvent, scrubMargin, rendered) : null,
            Fingerprint = draft.Fingerprint,
            Count = 1
        };
    }

    /// <summary>
    /// The properties the sink reads for the fixed fields of the event.
    /// </summary>
    public const string FingerprintProperty = "AlteNorFingerprint";
    public const string SourceContextProperty = "SourceContext";

    /// <summary>
    /// The exception and the last of its inner exceptions, aggregates
    /// unwrapped to their first member, with the length of the chain and
    /// whether it goes round.
    /// </summary>
    private static List<ExceptionNode> BuildChain(Exception? exception, out int length, out bool isARing)
    {
        // With no exception the chain is empty and the length 0; BuildException then returns null.
        length = 0;
        isARing = false;

        var result = new List<ExceptionNode>();
        if (exception is null) return result;

        var walked = 0;
        // walked also counts the aggregate layers unwrapped, so deeply nested aggregates count
        // toward MostExceptionsWalked.
        var root = Unwrap(exception, ref walked);

        // The last inner exceptions, kept in a ring.
        var tail = new Exception?[RepeatKeyFrames];
        var tailFilled = 0;

        // Brent's cycle detection: the tortoise moves to the current node
        // after a doubling number of steps.
        var tortoise = root;
        var goal = 1;
        var pace = 0;

        for (var inner = root.InnerException; inner is not null; inner = inner.InnerException)
        {
            // Each inner exception is unwrapped before it is compared or kept, so aggregates never
            // appear in the chain as nodes.
            inner = Unwrap(inner, ref walked);

            // Meeting the tortoise means the chain goes round; it is
            // followed until the ring is filled.
            if (ReferenceEquals(inner, tortoise)) isARing = true;
            // After a ring is found, the walk goes on until the tail is full, so a short ring
            // still yields a full tail for the key.
            if (isARing && tailFilled >= RepeatKeyFrames) break;

            // Past the bound the chain is treated as going round.
            if (walked >= MostExceptionsWalked)
            {
                isARing = true;
                break;
            }

            walked++;
            // tailFilled counts every inner exception, and the modulo wraps the ring. With 7 inner
            // exceptions they go to slots 0..4, then the 6th to 0 and the 7th to 1.
            tail[tailFilled++ % RepeatKeyFrames] = inner;

            // Brent's step: with goal 1, 2, 4, … the tortoise jumps ahead, so a ring of any length
            // is met within about twice its length.
            if (!isARing && ++pace == goal)
            {
                tortoise = inner;
                goal *= 2;
                pace = 0;
            }
        }

        // The root plus every inner exception visited. In a ring, repeated visits count too, so
        // the length is as far as it was walked.
        length = tailFilled + 1;

        result.Add(Node(root));

        // The root, then the last inner exceptions in order.
        var takenOver = Math.Min(tailFilled, RepeatKeyFrames);
        // With tailFilled 7, i runs from 2 to 6, reading slots 2, 3, 4, 0, 1: the 3rd to the 7th
        // inner exception in order.
        for (var i = tailFilled - takenOver; i < tailFilled; i++) result.Add(Node(tail[i % RepeatKeyFrames]!));

        return result;
    }

    private static ExceptionNode Node(Exception exception)
    {
        var frames = Frames(exception, out var stackTrace, out var hasDeepStack);
        return new ExceptionNode(exception, TypeName(exception), frames, stackTrace, hasDeepStack);
    }

    private static Exception Unwrap(Exception exception, ref int walked)
    {
        // At most 16 nested aggregates are unwrapped per step; a deeper one is kept as it stands.
        for (var level = 0; level < 16; level++)
        {
            if (exception is not AggregateException aggregate) break;
            var inner = aggregate.InnerException;
            if (inner is null)
            {
                try
                {
                    // Reached only when InnerException is null; reading the members is guarded so
                    // a failing collection just stops the unwrapping.
                    var inners = aggregate.InnerExceptions;
                    inner = inners.Count > 0 ? inners[0] : null;
                }
                catch (Exception)
                {
                    inner = null;
                }
            }
            if (inner is null) break;
            exception = inner;
            walked++;
        }

        return exception;
    }

    /// <summary>
    /// The full name of the exception's type, or its name when it has
    /// none.
    /// </summary>
    private static string TypeName(Exception exception)
    {
        var type = exception.GetType();
        // FullName is null for some generic parameters and similar types, so the name is the
        // fallback. Both are held to 300 characters.
        return ContractLimits.Truncate(type.FullName ?? type.Name, 300);
    }

    /// <summary>
    /// The stack frames of an exception, bounded.
    /// </summary>
    /// <param name="stackTrace">
    /// The frames taken as text when the stack is too deep to examine; the
    /// exception's own stack text when it has no frames. Otherwise null.
    /// </param>
    private static List<string> Frames(Exception exception, out string? stackTrace, out bool hasDeepStack)
    {
        var result = new List<string>();
        var frameCount = 0;
        stackTrace = null;
        hasDeepStack = false;

        try
        {
            // The frames recorded when the exception was thrown.
            var trace = new StackTrace(exception, false);

            // Read before the frames so the depth check below holds even when reading a frame
            // throws.
            frameCount = trace.FrameCount;

            var length = Math.Min(frameCount, MostFramesExamined);

            for (var i = 0; i < length; i++)
            {
                // At most 50 frames are kept; hidden frames are skipped and do not count toward
                // them.
                if (result.Count >= 50) break;

                var method = trace.GetFrame(i)?.GetMethod();
                if (method is null) continue;

                var type = method.DeclaringType;

                if (type is null || IsHiddenFromStackTraces(method, type)) continue;

                // A closed generic type is reduced to its definition, so the same method under
                // other type arguments gives the same frame and the same repeat key.
                if (type.IsGenericType && !type.IsGenericTypeDefinition) type = type.GetGenericTypeDefinition();

                var declaringType = type.FullName ?? type.Name;

                // Nested types are written with '.' instead of '+', as in the platform's stack
                // text.
                result.Add(ContractLimits.Truncate(declaringType.Replace('+', '.') + "." + method.Name,
                                                   300));
            }
        }
        catch (Exception)
        {
        }

        // A failure part-way keeps the frames read so far.
        if (frameCount > MostFramesExamined)
        {
            // Too deep to examine: the frames taken are written as text,
            // with the count.
            hasDeepStack = true;
            stackTrace = TextOfFrames(result, frameCount);
        }
        else if (frameCount == 0 && result.Count == 0)
        {
            stackTrace = SafeStackTrace(exception);

            try
            {
                // No frames of its own: the method names are taken from
                // the text of its stack.
                FramesFromText(stackTrace, result);
            }
            catch (Exception)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// The text of a stack examined as frames: the lines the platform
    /// would have written for them, kept in full, with the count.
    /// </summary>
    private static string TextOfFrames(List<string> frames, int runtimeFrames)
    {
        var text = new StringBuilder();
        foreach (var frame in frames) text.Append(FrameLinePrefix).Append(frame).AppendLine();
        // The count is the runtime's, not the frames kept. For example, 4000 frames give at most
        // 50 lines and "4000 frames in all".
        return text.Append("   --- ").Append(runtimeFrames)
            .Append(" frames in all; the text of the stack is not asked for ---").ToString();
    }

    /// <summary>
    /// A method that is aggressively inlined, or marked hidden from stack
    /// traces itself or by its type.
    /// </summary>
    private static bool IsHiddenFromStackTraces(MethodBase method, Type type)
    {
        try
        {
            // Read on its own so that a failure here still lets the attribute check run.
            if ((method.GetMethodImplementationFlags() & MethodImplAttributes.AggressiveInlining) != 0) return true;
        }
        catch (Exception)
        {
        }

        try
        {
            return method.IsDefined(typeof(StackTraceHiddenAttribute), false) ||
                   type.IsDefined(typeof(StackTraceHiddenAttribute), false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The method names of a stack as text, for an exception that has a
    /// stack and no frames.
    /// </summary>
    /// <remarks>
    /// Only indented lines of the form "at Name(parameters)" are taken,
    /// and of them only the method names, never the file names or the
    /// line numbers; the runtime's call-site and invoke-stub lines are
    /// skipped.
    /// </remarks>
    internal static void FramesFromText(string? stackTrace, List<string> result)
    {
        if (string.IsNullOrEmpty(stackTrace)) return;

        var examined = 0;

        // Only the first MostTextExamined characters are split into lines, so a huge stack text
        // costs bounded work.
        foreach (var line in stackTrace.AsSpan(0, Math.Min(stackTrace.Length, MostTextExamined)).EnumerateLines())
        {
            if (result.Count >= 50) break;
            // Every line counts, frames or not, so text without frames still stops after
            // MostFramesExamined lines.
            if (++examined > MostFramesExamined) break;

            var text = line.TrimStart();

            // Equal lengths mean the line was not indented; such lines are not frames.
            if (text.Length == line.Length || !text.StartsWith(FramePrefix, StringComparison.Ordinal)) continue;
            text = text[FramePrefix.Length..];

            var open = text.IndexOf('(');
            // No '(' or nothing before it: not a method call.
            if (open <= 0) continue;

            var method = text[..open];

            var generic = method.IndexOf('[');
            // Generic arguments written as "[T]" are dropped, so the name matches across
            // instantiations.
            if (generic >= 0) method = method[..generic];
            method = method.Trim();

            var dot = method.LastIndexOf('.');
            // A type and a method are both required: the dot may be neither first nor last.
            if (dot <= 0 || dot == method.Length - 1) continue;

            // The runtime's own lines are skipped.
            if (method.SequenceEqual(CallSiteTarget.AsSpan())) continue;
            if (method.StartsWith(InvokeStubPrefix, StringComparison.Ordinal)) continue;

            // Only the method name is kept; file names and line numbers after "(" never reach the
            // result.
            result.Add(ContractLimits.Truncate(method.ToString(), 300));
        }
    }

    /// <summary>
    /// The chain as text within a limit: per exception its type, message
    /// and stack, each piece cut to an equal share.
    /// </summary>
    /// <remarks>
    /// The scrubber, when enabled, is applied to every piece, which is
    /// then held to the same share.
    /// </remarks>
    private static string ChainText(Draft draft, int most, EventScrubber? scrubber)
    {
        var chain = draft.Chain;

        // A note on the exceptions left out between the root and the rest.
        var gap = chain.Count < 2
            ? null
            : draft.ChainIsARing
                ? "(the chain of inner exceptions runs in a circle)"
                : draft.ChainLength > chain.Count
                    ? $"({draft.ChainLength - chain.Count} exceptions in between are not shown)"
                    : null;

        var messages = new string[chain.Count];
        var stacks = new string[chain.Count];
        // NewLine is "\n" or "\r\n" depending on the platform, so the fixed length is counted with
        // its actual length.
        var separator = Environment.NewLine.Length;

        // The note costs its text, a line break and one more arrow.
        var fixedLength = gap is null ? 0 : gap.Length + separator + Arrow.Length;

        for (var i = 0; i < chain.Count; i++)
        {
            messages[i] = chain[i].Message;
            stacks[i] = chain[i].StackTrace;

            // Per exception: the arrow before it except for the root, the type, ": " and the line
            // break after the message.
            fixedLength += (i > 0 ? Arrow.Length : 0) + chain[i].Type.Length + 2 + separator;
            if (stacks[i].Length > 0) fixedLength += separator;
        }

        // Two pieces per exception share what is left after the fixed text and a "***" for each.
        // For example, 32000 with 3 exceptions and 300 fixed gives (32000 − 300 − 18) / 6 = 5280.
        // The floor of 64 can let a long chain exceed the limit; BuildException cuts the result.
        var share = Math.Max(64,
                             (most - fixedLength - chain.Count * 2 * "***".Length) / (chain.Count * 2));

        // The capacity is capped so a large limit does not allocate up front.
        var text = new StringBuilder(Math.Min(most, 4096));

        for (var i = 0; i < chain.Count; i++)
        {
            if (i > 0) text.Append(Arrow);

            // The note goes right after the root.
            if (i == 1 && gap is not null) text.Append(gap).AppendLine().Append(Arrow);

            // The type is never cut here; it was already held to 300.
            text.Append(chain[i].Type).Append(": ").Append(Piece(messages[i], share, scrubber)).AppendLine();

            if (stacks[i].Length > 0) text.Append(Piece(stacks[i], share, scrubber)).AppendLine();
        }

        return text.ToString();
    }

    /// <summary>
    /// One piece of the chain as it is written into it: with the
    /// redaction first, then cut to what it may continue with.
    /// </summary>
    private static string Piece(string text, int share, EventScrubber? scrubber)
    {
        // Without an enabled scrubber the piece is cut to its share and nothing more.
        if (scrubber is null || !scrubber.Enabled) return ContractLimits.Truncate(text, share);

        // A little more text is scrubbed than kept, so that a secret
        // across the cut is still found.
        return scrubber.Scrub(ContractLimits.Truncate(text, share + 512), share);
    }

    /// <summary>
    /// The original ToString is used only when the chain is small enough:
    /// at most one aggregate with at most one member, no exception seen
    /// twice, no stack too deep to examine and a bounded amount of text.
    /// </summary>
    private static bool ToStringIsSafe(Exception exception, List<ExceptionNode> chain)
    {
        try
        {
            // The walk gives up past the limit rather than following the
            // exceptions forever.
            var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            // Depth weights the text, because ToString writes inner exceptions inside their
            // outers.
            var waiting = new Stack<(Exception Exception, int Depth)>();

            bool Wait(Exception next, int depth)
            {
                // Counts the waiting entries as well as the seen ones, so a wide aggregate is
                // refused before it is pushed.
                if (seen.Count + waiting.Count >= LongestChainForToString) return false;
                waiting.Push((next, depth));
                return true;
            }

            var aggregates = 0;
            long characters = 0;

            waiting.Push((exception, 0));

            while (waiting.TryPop(out var step))
            {
                var (current, depth) = step;

                if (!seen.Add(current)) return false; // Seen twice: a shared or circular inner exception.

                var tail = current.InnerException;

                IList<Exception?>? members = null;
                if (current is AggregateException aggregate)
                {
                    // A second aggregate anywhere in the walk refuses ToString.
                    if (++aggregates > 1) return false;
                    members = aggregate.InnerExceptions;

                    // More than one member is not checked.
                    if (members.Count > 1) return false;
                }

                // Nodes already built are reused, so their message and stack are read only once.
                var node = NodeOf(chain, current);

                // A stack too deep to examine is not written as it is.
                if (node?.HasDeepStack ?? HasDeepStack(current)) return false;

                // The message and the stack of each exception, counted at
                // every level of the nesting; too much and the walk gives
                // up.
                characters += (depth + 1L) * ((node?.Message ?? SafeMessage(current)).Length +
                                              (node?.StackTrace ?? SafeStackTrace(current)).Length);

                if (characters > MostCharactersForToString) return false;

                // A chain longer than LongestChainForToString fails here rather than being walked
                // to its end.
                if (tail is not null && !Wait(tail, depth + 1)) return false;

                // Members other than the inner exception are walked too,
                // one level deeper.
                for (var m = 0; members is not null && m < members.Count; m++)
                {
                    var member = members[m];
                    if (member is null) continue;
                    if (m == 0 && ReferenceEquals(member, tail)) continue; // Already waiting as the inner exception.

                    if (!Wait(member, depth + 1)) return false;
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Any exception thrown by an exception's own members while walking refuses ToString.
            return false;
        }
    }

    private static ExceptionNode? NodeOf(List<ExceptionNode> chain, Exception exception)
    {
        foreach (var node in chain) if (ReferenceEquals(node.Exception, exception)) return node;
        return null;
    }

    /// <summary>
    /// Whether the stack has more frames than are examined.
    /// </summary>
    private static bool HasDeepStack(Exception exception)
    {
        try
        {
            // Only the count is read; no frame is resolved.
            return new StackTrace(exception, false).FrameCount > MostFramesExamined;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string SafeStackTrace(Exception exception)
    {
        try
        {
            // null until the platform has recorded a stack of its own.
            return exception.StackTrace ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static AlteNorException? BuildException(Draft draft, Exception? original, int scrubMargin, EventScrubber? scrubber)
    {
        var chain = draft.Chain;
        if (chain.Count == 0 || original is null) return null;

        // The limit for the stored text includes the margin, while ChainText builds to 32000, so
        // the redacted text still fits.
        var most = 32000 + scrubMargin;

        // The chain as built here when it goes round, is long or its
        // ToString is not safe; otherwise the exception's own ToString.
        var stackTrace = draft.ChainIsARing || draft.ChainLength > LongestChainForToString || !ToStringIsSafe(original, chain)
            ? ChainText(draft, 32000, scrubber)
            : SafeToString(original, NodeOf(chain, original));

        // From the bottom up, so that every node's child is already built
        // when the node itself is.
        AlteNorException? built = null;

        // Built from the last node back, so each node's inner node exists when the node is
        // created.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var node = chain[i];

            built = new AlteNorException
            {
                Type = node.Type,
                Message = ContractLimits.Truncate(node.Message, 2000 + scrubMargin),
                Frames = node.Frames,
                StackTrace = i == 0 ? ContractLimits.TruncateOrNull(stackTrace, most) : null,
                Inner = built
            };
        }

        // The root, with the rest nested under Inner.
        return built;
    }

    private static string SafeMessage(Exception exception)
    {
        // An aggregate's message repeats those of its members; the count
        // says enough.
        if (exception is AggregateException aggregate)
            return "One or more errors occurred (" + InnerCount(aggregate) + " inner exceptions).";

        try
        {
            return exception.Message ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static int InnerCount(AggregateException aggregate)
    {
        try
        {
            return aggregate.InnerExceptions.Count;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static string SafeToString(Exception exception, ExceptionNode? node)
    {
        try
        {
            // An exception type may override ToString and throw, so there are two fallbacks below.
            return exception.ToString();
        }
        catch (Exception)
        {
            try
            {
                // The type, message and stack, in the platform's layout; an empty string when even
                // that fails.
                return exception.GetType().FullName + ": " + (node?.Message ?? SafeMessage(exception)) +
                       Environment.NewLine + (node?.StackTrace ?? SafeStackTrace(exception));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// The template's properties first, then the others by name, up to
    /// the limit.
    /// </summary>
    private static Dictionary<string, string>? BuildProperties(LogEvent logEvent, int scrubMargin, Dictionary<string, string>? rendered = null)
    {
        // An event without properties gets null, not an empty dictionary.
        if (logEvent.Properties.Count == 0) return null;

        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        // From the template: the values the developer named.
        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            // At most 25 properties. Template properties come first, so they are never crowded out
            // by pipeline properties.
            if (result.Count >= 25) break;
            if (token is not PropertyToken property) continue;
            if (!logEvent.Properties.TryGetValue(property.PropertyName, out var value)) continue;
            Add(result, property.PropertyName, value, scrubMargin, rendered);
        }

        // In the remaining space: the other pipeline properties such as
        // machine name, ordered by name so that the bodies stay equal.
        if (result.Count < 25 && logEvent.Properties.Count > result.Count)
        {
            // Ordinal order by name, so the same properties always give the same selection and
            // order.
            foreach (var property in logEvent.Properties.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (result.Count >= 25) break;
                Add(result, property.Key, property.Value, scrubMargin, rendered);
            }
        }

        // Null when every property was skipped, as with only SourceContext and the fingerprint.
        return result.Count == 0 ? null : result;
    }

    private static void Add(
        Dictionary<string, string> result, string name, LogEventPropertyValue value, int scrubMargin, Dictionary<string, string>? rendered)
    {
        // Carried in the fixed fields of the event.
        if (name == SourceContextProperty || name == FingerprintProperty) return;

        // Names are held to 100 characters. Two names that agree on the first 100 keep only the
        // first, which is checked on the next line.
        var key = ContractLimits.Truncate(name, 100);
        if (result.ContainsKey(key)) return;

        // A value the message already rendered is reused.
        string? text;

        // The rendered text is looked up by the full name, as RenderMessage stored it.
        if (rendered is not null && rendered.TryGetValue(name, out var known))
            text = known;
        else
            text = RenderValue(value, 500 + scrubMargin);

        // A value that could not be rendered is left out rather than stored as empty.
        if (text is not null) result[key] = ContractLimits.Truncate(text,
            500 + scrubMargin);
    }

    /// <summary>
    /// A scalar as text; any other value rendered up to the limit.
    /// </summary>
    private static string? RenderValue(LogEventPropertyValue value, int most)
    {
        try
        {
            if (value is ScalarValue scalar)
            {
                // Invariant culture and the round-trip format for dates, so the same value gives
                // the same text on every machine.
                return scalar.Value switch
                {
                    null => "null",
                    string s => s,
                    DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
                    DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    var o => o.ToString() ?? ""
                };
            }

            var writer = new BoundedWriter(most);
            // A structured value stops rendering at the limit; the text kept so far is returned.
            try { value.Render(writer, null, CultureInfo.InvariantCulture); }
            catch (BoundedWriter.Full) { }
            return writer.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ScalarText(LogEvent logEvent, string propertyName)
    {
        if (!logEvent.Properties.TryGetValue(propertyName, out var value)) return null;
        // A missing or null value leaves the field null rather than the text "null".
        if (value is not ScalarValue scalar || scalar.Value is null) return null;

        return RenderValue(value, 200);
    }

    /// <summary>
    /// Renders the event's message template into at most
    /// <paramref name="most"/> characters.
    /// </summary>
    /// <remarks>
    /// Stops as soon as the limit is reached, so that the discarded rest
    /// is never built, and does not throw on error: the template is of
    /// more use than an empty message.
    /// </remarks>
    private static string RenderMessage(
        LogEvent logEvent, int most, int propertyMost, ref Dictionary<string, string>? rendered)
    {
        var writer = new BoundedWriter(most);

        try
        {
            foreach (var token in logEvent.MessageTemplate.Tokens)
            {
                // A plain string property is written as its raw text, without the quotes the
                // token's own rendering adds.
                if (token is PropertyToken { Format: null, Alignment: null } named &&
                    logEvent.Properties.TryGetValue(named.PropertyName, out var raw) &&
                    raw is ScalarValue { Value: string literal })
                {
                    writer.Write(literal);
                    continue;
                }

                if (token is PropertyToken property && property.Format is null && property.Alignment is null &&
                    logEvent.Properties.TryGetValue(property.PropertyName, out var value) &&
                    value is not ScalarValue)
                {
                    // A structured value is rendered once and kept under
                    // its name, so that every occurrence and the
                    // properties reuse its text.
                    rendered ??= new Dictionary<string, string>(StringComparer.Ordinal);
                    if (!rendered.TryGetValue(property.PropertyName, out var text))
                    {
                        // Up to what is left of the message, but at least
                        // to a property's own limit.
                        text = RenderValue(value, Math.Max(most - writer.Length, propertyMost))
                            ?? throw new FormatException("A property could not be rendered.");
                        rendered[property.PropertyName] = text;
                    }

                    writer.Write(text);
                    continue;
                }

                // Text tokens and formatted or aligned properties are rendered by Serilog itself,
                // through the bounded writer.
                token.Render(logEvent.Properties, writer, CultureInfo.InvariantCulture);
            }
        }
        catch (BoundedWriter.Full)
        {
        }
        catch (Exception)
        {
            // Any other rendering failure yields the raw template rather than a partial message.
            return logEvent.MessageTemplate.Text;
        }

        return writer.ToString();
    }

    /// <summary>
    /// A TextWriter that holds at most a given number of characters; once
    /// its buffer is full, Write throws to abort the render.
    /// </summary>
    private sealed class BoundedWriter : TextWriter
    {
        public sealed class Full : Exception
        {
        }

        private readonly StringBuilder _text;
        private int _remaining;

        public BoundedWriter(int max)
        {
            _remaining = max;
            _text = new StringBuilder(Math.Min(max, 256));
        }

        public override Encoding Encoding => Encoding.Unicode;

        public int Length => _text.Length;

        public override void Write(char value)
        {
            // The single-character write has no surrogate check; it stops only when the limit is
            // full.
            if (_text.Length >= _remaining) throw new Full();
            _text.Append(value);
        }

        /// <summary>
        /// A null string becomes an empty span and writes nothing.
        /// </summary>
        public override void Write(string? value) => Write(value.AsSpan());

        public override void Write(char[] buffer, int index, int count) => Write(buffer.AsSpan(index, count));

        /// <summary>
        /// A write past the limit keeps what still fits and then throws,
        /// so that the rest is never built.
        /// </summary>
        public override void Write(ReadOnlySpan<char> buffer)
        {
            var room = _remaining - _text.Length;

            if (buffer.Length <= room)
            {
                _text.Append(buffer);
                return;
            }

            // The half of a character pair that no longer fits is cut off
            // with the write rather than dividing what is kept.
            if (room > 0 && char.IsHighSurrogate(buffer[room - 1])) room--;
            if (room > 0) _text.Append(buffer[..room]);

            throw new Full();
        }

        public override string ToString() => _text.ToString();
    }

    /// <summary>
    /// One exception of the chain, with its type, its frames and, read
    /// once, its message and stack.
    /// </summary>
    internal sealed class ExceptionNode
    {
        private string? _message;
        private string? _stackTrace;

        public ExceptionNode(
            Exception exception, string type, List<string> frames, string? stackTrace = null, bool hasDeepStack = false)
        {
            // Set only for deep or frame-less stacks; otherwise it is read lazily from the
            // exception.
            _stackTrace = stackTrace;
            Exception = exception;
            Type = type;
            Frames = frames;
            HasDeepStack = hasDeepStack;
        }

        /// <summary>
        /// The captured exception itself, until the draft is completed.
        /// </summary>
        public Exception Exception { get; }

        public string Type { get; }

        public List<string> Frames { get; }

        public bool HasDeepStack { get; }

        /// <summary>
        /// The message and the stack of the exception, read once and kept.
        /// </summary>
        public string Message => _message ??= EventConverter.SafeMessage(Exception);

        public string StackTrace => _stackTrace ??= EventConverter.SafeStackTrace(Exception);
    }

    /// <summary>
    /// What is taken from an event before it is completed.
    /// </summary>
    internal sealed class Draft
    {
        public Draft(string repeatKey, List<ExceptionNode> chain, string? sourceContext, string? fingerprint,
                     int chainLength = 0, bool chainIsARing = false)
        {
            ChainLength = chainLength;
            ChainIsARing = chainIsARing;
            RepeatKey = repeatKey;
            Chain = chain;
            SourceContext = sourceContext;
            Fingerprint = fingerprint;
        }

        /// <summary>
        /// How many exceptions the chain has, as far as it was walked.
        /// </summary>
        public int ChainLength { get; }

        /// <summary>
        /// The chain goes round, or was too long to walk to its end.
        /// </summary>
        public bool ChainIsARing { get; }

        /// <summary>
        /// The level, the template, the source context, the fingerprint and
        /// the first frames of the exceptions; events with the same key
        /// are counted as repeats.
        /// </summary>
        public string RepeatKey { get; }

        /// <summary>
        /// The root and the last inner exceptions.
        /// </summary>
        public List<ExceptionNode> Chain { get; }

        public string? SourceContext { get; }

        public string? Fingerprint { get; }
    }
}
