using System.Text.RegularExpressions;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The scrubbers every sink starts with: e-mail addresses, payment card numbers and the values of
/// secrets, each replaced by <see cref="Marker"/>.
/// </summary>
internal static class AlteNorScrubbers
{
    public const string Marker = "[redacted]";

    // Non-backtracking, so that a long run of text that almost matches costs linear time on the
    // caller's thread. Building them is the one-off cost StartWarmUp moves off that thread.
    private const RegexOptions Options =
        RegexOptions.NonBacktracking | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Lazy<Regex> Email = new(() => new Regex(
        @"[a-z0-9._%+-]+@[a-z0-9-]+(\.[a-z0-9-]+)*\.[a-z]{2,}", Options));

    // 13 to 19 digits, optionally grouped by single spaces or dashes; the Luhn check decides.
    private static readonly Lazy<Regex> CardNumber = new(() => new Regex(
        @"\b\d([ -]?\d){12,18}\b", Options));

    // name=value, name: value and JSON "name":"value"; a quoted value is replaced inside its quotes,
    // and the scheme "Bearer" or "Basic" in front of a value is taken with it.
    private static readonly Lazy<Regex> Secret = new(() => new Regex(
        @"(?<name>(password|pwd|secret|token|api[ _-]?key|authorization|bearer)\b""?\s*[:=]\s*)" +
        @"(?<value>""([^""\\]|\\.)*""|'[^']*'|((bearer|basic)\s+)?[^\s""',;&]+)", Options));

    private static int s_warmUpStarted;

    public static List<IAlteNorScrubber> CreateDefaults() =>
    [
        new RegexScrubber(Email, _ => Marker),
        new RegexScrubber(CardNumber, match => PassesLuhn(match.Value) ? Marker : match.Value),
        new RegexScrubber(Secret, match =>
        {
            var value = match.Groups["value"].Value;
            var quote = value[0] is '"' or '\'' ? value[..1] : "";
            return match.Groups["name"].Value + quote + Marker + quote;
        }),
    ];

    /// <summary>Builds the expressions on the thread pool, once per process.</summary>
    public static void StartWarmUp()
    {
        if (Interlocked.Exchange(ref s_warmUpStarted, 1) != 0) return;
        foreach (var regex in new[] { Email, CardNumber, Secret })
        {
            ThreadPool.QueueUserWorkItem(static lazy => _ = lazy.Value, regex, preferLocal: false);
        }
    }

    private static bool PassesLuhn(string text)
    {
        var sum = 0;
        var doubled = false;
        for (var i = text.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiDigit(text[i])) continue;
            var digit = text[i] - '0';
            if (doubled && (digit *= 2) > 9) digit -= 9;
            sum += digit;
            doubled = !doubled;
        }
        return sum % 10 == 0;
    }

    private sealed class RegexScrubber(Lazy<Regex> pattern, MatchEvaluator replace) : IAlteNorScrubber
    {
        public string Scrub(string text) => pattern.Value.Replace(text, replace);
    }
}
