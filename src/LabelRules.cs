/*
 * Validates label text and returns it trimmed and in Unicode form C, allowing only colour markup
 * around at most 32 visible text elements. A first pass rejects invisible or structural
 * characters. A second pass checks each tag against the colour patterns and collects the visible
 * text for the length test.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ClanholdDecor;

/// <summary>Conservative label validation. Unexpected markup is rejected.</summary>
public static class LabelRules
{
    public const int MaxCharacters = 32;
    public const int MaxTransportLength = 256;

    public static bool TryNormalize(string input, out string value)
    {
        value = "";
        // The 256 limit applies to the raw input, including markup and surrounding whitespace.
        if (input == null || input.Length > MaxTransportLength)
        {
            return false;
        }
        // Invalid code points such as lone surrogates make Normalize throw, which counts as a
        // rejection.
        try { input = input.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return false; }
        for (int i = 0; i < input.Length; i++)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(input, i);
            if (category == UnicodeCategory.Control || category == UnicodeCategory.Format || category == UnicodeCategory.LineSeparator
                || category == UnicodeCategory.ParagraphSeparator || category == UnicodeCategory.Surrogate)
            {
                return false;
            }
            // The category at i already covered the whole surrogate pair, so the low half is
            // skipped.
            if (char.IsHighSurrogate(input[i]))
            {
                i++;
            }
        }

        input = input.Trim();
        var text = new StringBuilder();
        int depth = 0;
        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == '>')
            {
                return false;
            }
            if (input[i] != '<')
            {
                text.Append(input[i]);
                continue;
            }

            int end = input.IndexOf('>', i + 1);
            if (end < 0)
            {
                return false;
            }
            string tag = input.Substring(i, end - i + 1);
            if (string.Equals(tag, "</color>", StringComparison.OrdinalIgnoreCase))
            {
                // A closing tag needs an open colour tag; opening tags need no closer, but nesting
                // stops at 8.
                if (depth == 0)
                {
                    return false;
                }
                depth--;
            }
            else
            {
                var match = ColorTag.Match(tag);
                if (!match.Success || ++depth > 8)
                {
                    return false;
                }
                // <color=red>, <color="#FF0000"> and <#FF0000> all reach this check; the value
                // must be a listed name or 6 or 8 hex digits.
                string color = match.Groups["hex"].Success ? match.Groups["hex"].Value : match.Groups["color"].Value;
                if (!ColorValue.IsMatch(color))
                {
                    return false;
                }
            }
            i = end;
        }
        // Only text outside tags counts, by text element, so "<color=red>Ore</color>" counts 3.
        if (new StringInfo(text.ToString()).LengthInTextElements > MaxCharacters)
        {
            return false;
        }
        // The returned text keeps its markup.
        value = input;
        return true;
    }

    private static readonly Regex ColorTag = new Regex("^<(?:color=(?:\"(?<color>[^\"]+)\"|(?<color>[^<>\"]+))|(?<hex>#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?))>$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex ColorValue = new Regex("^(?:black|blue|green|orange|purple|red|white|yellow|#[0-9a-f]{6}(?:[0-9a-f]{2})?)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
