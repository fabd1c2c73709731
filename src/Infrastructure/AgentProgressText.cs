using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Redaction and normalisation of text that is about to leave the process as agent progress
/// (progress channel, server log).
///
/// The AI agent receives source code, scripts and user environment data as tool
/// arguments. That data must not be exposed verbatim, so text is redacted here.
///
/// Sensitive markers are matched as substrings of the name, not as whole words:
/// a real project names its variables "credentialkey", "lakey", "accessAppKey" – a whole-word
/// match lets them through.
/// </summary>
internal static class AgentProgressText
{
    /// <summary>Appended when text was cut to fit a length budget; also used as the elision mark.</summary>
    internal const string TruncationMarker = "…";

    /// <summary>Value substituted for anything that looks like a credential.</summary>
    internal const string RedactedValue = "***REDACTED***";

    /// <summary>Value substituted for an argument whose value is not printable at all (code, nested DSL).</summary>
    internal const string ElidedValue = "…";

    /// <summary>Hard cap for model text kept in the progress channel.</summary>
    internal const int MaxModelTextPreview = 300;

    /// <summary>Hard cap for a tool result kept in the progress channel.</summary>
    internal const int MaxToolResultPreview = 200;

    /// <summary>Hard cap for the argument summary kept in the progress channel.</summary>
    internal const int MaxArgumentsPreview = 300;

    /// <summary>Values longer than this are cut.</summary>
    private const int MaxSingleArgumentValue = 120;

    /// <summary>
    /// Argument names written as <c>name=value, name=value</c>, values redacted/cut.
    /// </summary>
    internal static string DescribeArguments(KernelArguments arguments)
    {
        // Null or empty arguments give an empty summary, never null.
        if (arguments == null || arguments.Count == 0)
            return string.Empty;

        var parts = new List<string>(arguments.Count);
        foreach (var argument in arguments)
            parts.Add(argument.Key + "=" + DescribeArgumentValue(argument.Key, argument.Value));

        // The cap applies to the joined string, so a long list is cut mid-pair with the trailing
        // marker.
        return Preview(string.Join(", ", parts), MaxArgumentsPreview);
    }

    private static string DescribeArgumentValue(string name, object? value)
    {
        // The name check runs before the null check, so a sensitive parameter is masked even when
        // it has no value.
        if (IsSensitiveName(name))
            return RedactedValue;

        if (value == null)
            return string.Empty;

        // Underscores are stripped before the lookup, so "instance_id" and "instanceId" both match
        // "instanceid".
        if (!PrintableArgumentNames.Contains(Canonicalize(name)))
            return ElidedValue;

        var text = value.ToString() ?? string.Empty;
        if (text.Length == 0)
            return string.Empty;

        // A page URL may legally embed a session identifier in its query string; for tool
        // sequences the path is what matters.
        if (string.Equals(Canonicalize(name), "url", StringComparison.OrdinalIgnoreCase))
            return Preview(DescribeUrl(text), MaxSingleArgumentValue);

        return Preview(text, MaxSingleArgumentValue);
    }

    private static string DescribeUrl(string url)
    {
        // Relative or malformed input falls back to cutting at the first '?' or '#'; "/a?b=1"
        // becomes "/a?…".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absolute))
        {
            var cut = url.IndexOfAny(new[] { '?', '#' });
            return cut < 0 ? url : url.Substring(0, cut) + "?…";
        }

        var pathOnly = absolute.GetLeftPart(UriPartial.Path);
        return string.IsNullOrEmpty(absolute.Query) && string.IsNullOrEmpty(absolute.Fragment)
            ? pathOnly
            : pathOnly + "?…";
    }

    /// <summary>
    /// Masks assignments/pairs that look credential-like. Three shapes cover what reaches the
    /// channel: JSON <c>"token": "..."</c>, URL/form <c>sid=...</c>, <c>Authorization: Bearer ...</c>.
    ///
    /// <para>Only the value is masked: the name that identified the credential is useful
    /// diagnostics and carries no data.</para>
    /// </summary>
    internal static string RedactSecrets(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        try
        {
            // Order matters: JSON members first, so PairPattern does not see quoted values already
            // replaced with the redaction mark as new pairs to mask.
            var redacted = JsonMemberPattern.Replace(text, RedactJsonMember);
            redacted = PairPattern.Replace(redacted, RedactPair);
            return BearerPattern.Replace(redacted, "Bearer " + RedactedValue);
        }
        catch (RegexMatchTimeoutException)
        {
            // A pathological input must not take the progress channel down.
            return ElidedValue;
        }
    }

    /// <summary>
    /// The name group already ends with the opening quote of the value, so only the closing quote
    /// is re-added.
    /// </summary>
    private static string RedactJsonMember(Match match) =>
        match.Groups["name"].Value + RedactedValue + "\"";

    private static string RedactPair(Match match) => match.Groups["name"].Value + "=" + RedactedValue;

    internal static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        // Plain substring match, so broad entries such as "key" and "pass" also mask names like
        // "monkey" or "passenger".
        return SensitiveNamePatterns.Any(pattern =>
            name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Cuts to <paramref name="maxLength"/> and collapses whitespace. Never throws: progress text
    /// is derived from arbitrary tool results and must not be able to fail a request.
    /// </summary>
    internal static string Preview(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // A zero or negative budget yields empty text rather than a lone marker.
        if (maxLength <= 0)
            return string.Empty;

        var collapsed = CollapseWhitespace(text!);
        // The marker is appended beyond the budget: a 300 cap can return 301 characters.
        return collapsed.Length <= maxLength ? collapsed : collapsed.Substring(0, maxLength) + TruncationMarker;
    }

    private static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        bool lastWasSpace = false;

        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace is dropped because nothing has been appended yet.
                if (!lastWasSpace && builder.Length > 0)
                    builder.Append(' ');
                lastWasSpace = true;
                continue;
            }

            builder.Append(ch);
            lastWasSpace = false;
        }

        // A trailing space was only reserved above as a separator before another token.
        if (builder.Length > 0 && builder[builder.Length - 1] == ' ')
            builder.Length--;

        return builder.ToString();
    }

    /// <summary>Collapses the assistant's two spellings of a parameter (<c>instance_id</c> / <c>instanceId</c>).</summary>
    private static string Canonicalize(string name) => name.Replace("_", string.Empty);

    /// <summary>
    /// Substrings, not whole words: &quot;password&quot;, &quot;secret&quot;, &quot;token&quot;, &quot;apikey&quot; catch &quot;BankPassword&quot;, &quot;WebhookSecret&quot;, &quot;sessionToken&quot;, &quot;accessApiKey&quot;.
    /// Cyrillic and transliterated forms are included as well.
    /// </summary>
    private static readonly string[] SensitiveNamePatterns =
    {
        "password", "pwd", "pass", "secret", "token", "apikey", "api_key", "key", "credential", "auth",
        "парол", "ключ", "секрет", "токен", "авториз", "аутентифик",
        "parol", "klyuch", "kluch"
    };

    /// <summary>
    /// Escaped so entries are matched literally inside the three redaction regexes.
    /// </summary>
    private static readonly string SensitiveNameAlternation =
        string.Join("|", SensitiveNamePatterns.Select(Regex.Escape));

    /// <summary>
    /// Arguments whose value is printable and worth seeing even though the name is generic.
    /// Everything else is <see cref="ElidedValue"/>: the leak risk is the value, not the name,
    /// and a whitelist of shapes fails safe when the model names something unexpectedly.
    /// </summary>
    private static readonly HashSet<string> PrintableArgumentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "instanceid", "tabid", "taskid", "url", "tagfilter", "attributename",
        "eventname", "browsertype", "timeout", "index", "count", "isolated", "sessionid"
    };

    /// <summary>
    /// Bounds regex evaluation against pathological inputs, per
    /// .NET guidance for regexes applied to untrusted or uncontrolled text.
    /// </summary>
    private static readonly TimeSpan RedactionTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Matches "...name...": "value" with escaped quotes allowed inside the value; a non-string
    /// JSON value is left as is.
    /// </summary>
    private static readonly Regex JsonMemberPattern = new(
        "(?<name>\"[^\"]*(?:" + SensitiveNameAlternation + ")[^\"]*\"\\s*:\\s*\")(?:[^\"\\\\]|\\\\.)*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RedactionTimeout);

    /// <summary>
    /// The value stops at '&amp;', ';', whitespace or a quote, so one query parameter is masked
    /// without eating its neighbours.
    /// </summary>
    private static readonly Regex PairPattern = new(
        "(?<name>[A-Za-z0-9_.\\-]*(?:" + SensitiveNameAlternation + ")[A-Za-z0-9_.\\-]*)=[^&;\\s\"]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RedactionTimeout);

    private static readonly Regex BearerPattern = new(
        "Bearer\\s+[A-Za-z0-9._\\-~+/=]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RedactionTimeout);
}
