using System;
using System.Collections.Generic;
using System.Text;

namespace BeltaRen;

/// <summary>Minimal URL form-encoding helpers.</summary>
public static class QueryString
{
    /// <summary>Builds an <c>application/x-www-form-urlencoded</c> string from the supplied parameters (does not include the leading '?').</summary>
    public static string Build(IEnumerable<KeyValuePair<string, string>> parameters)
    {
        // Build never emits '+' for a space (EscapeDataString gives %20), so its output parses
        // back unchanged through Parse.
        StringBuilder builder = new();
        foreach ((string Key, string Value) in parameters)
        {
            if (builder.Length > 0)
            {
                builder.Append('&');
            }

            builder.Append(Uri.EscapeDataString(Key)).Append('=').Append(Uri.EscapeDataString(Value));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Parses a query (or form-encoded) string into a dictionary of name→value. Accepts an optional leading '?'. Repeated
    /// keys keep the first occurrence.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string? query)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query))
        {
            return result;
        }

        if (query[0] == '?')
        {
            query = query.Substring(1);
        }

        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            // A pair without '=' becomes a key with an empty value: "a&b=1" gives {a: "", b: "1"}.
            string key = Decode(equals < 0 ? pair : pair.Substring(0, equals));
            string value = equals < 0 ? "" : Decode(pair.Substring(equals + 1));
            // TryAdd ignores later duplicates, so "x=1&x=2" yields x = "1".
            result.TryAdd(key, value);
        }

        return result;
    }

    /// <summary>
    /// '+' becomes a space before unescaping, so only a literal plus sent as %2B survives as '+'.
    /// </summary>
    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
}
