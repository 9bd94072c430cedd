/*
 * Checks and normalizes answers to agent form fields according to each field's declared Type.
 * ValidateField returns an error message or null, and ConvertValue turns a raw answer (string,
 * int, long, double, bool or string sequence) into a typed value. Both dispatch on the same Type
 * strings, and unknown types pass through untouched. The converters report no errors and fall back
 * to false, 0 or 0.0, so answers should be validated before they are converted.
 */
using System.Globalization;

namespace VoiceInput.Core.Agent;

/// <summary>
/// Validates user responses against a declared <see cref="AgentFormField"/>. Returns a human-readable
/// error message, or null when the value is acceptable.
/// </summary>
public static class FormValidator
{
    public static string? ValidateField(AgentFormField field, object? value)
    {
        if (value is null)
        {
            // A missing answer is an error only when Required is exactly true, so a null Required
            // counts as optional. Messages use Title, or Key when Title is null.
            return field.Required == true ? $"{field.Title ?? field.Key} is required." : null;
        }

        // A null or unrecognized Type matches no case, so such a field accepts any non-null value.
        return field.Type switch
        {
            "string" => ValidateString(field, value),
            "number" => ValidateNumber(field, value, mustBeInteger: false),
            "integer" => ValidateNumber(field, value, mustBeInteger: true),
            "boolean" => ValidateBoolean(field, value),
            "multiselect" => ValidateMultiselect(field, value),
            _ => null
        };
    }

    private static string? ValidateString(AgentFormField field, object value)
    {
        if (value is not string text)
        {
            return $"{field.Title ?? field.Key} must be a string.";
        }

        // Blank text is treated as no answer and skips the option check below.
        if (string.IsNullOrWhiteSpace(text))
        {
            return field.Required == true ? $"{field.Title ?? field.Key} is required." : null;
        }

        if (field.Options is { Count: > 0 })
        {
            // Matching is ordinal, so "Yes" is rejected when the only option is "yes".
            var valid = new HashSet<string>(field.Options.Select(o => o.Value), StringComparer.Ordinal);
            if (!valid.Contains(text))
            {
                return $"{field.Title ?? field.Key} must be one of the allowed options.";
            }
        }

        return null;
    }

    private static string? ValidateNumber(AgentFormField field, object value, bool mustBeInteger)
    {
        double parsed;
        switch (value)
        {
            case string str:
                // With invariant culture and Float style, "3.5" parses but "3,5" and "1,000" fail,
                // whatever the user's locale.
                if (!double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    return $"{field.Title ?? field.Key} must be a valid number.";
                }
                break;
            case int i:
                parsed = i;
                break;
            case long l:
                parsed = l;
                break;
            case double d:
                parsed = d;
                break;
            // Other numeric types, such as float or decimal, are rejected here.
            default:
                return $"{field.Title ?? field.Key} must be a number.";
        }

        // The tolerance is 0.0001. For example, 3.00005 differs from 3 by 0.00005 and passes,
        // while 3.001 fails.
        if (mustBeInteger && Math.Abs(parsed - Math.Round(parsed)) > 0.0001)
        {
            return $"{field.Title ?? field.Key} must be an integer.";
        }

        return null;
    }

    private static string? ValidateBoolean(AgentFormField field, object value)
    {
        if (value is bool)
        {
            return null;
        }

        if (value is string str)
        {
            // Case is ignored but whitespace is not trimmed, so " true" is rejected.
            var normalized = str.ToLowerInvariant();
            if (normalized is "true" or "false" or "yes" or "no" or "1" or "0")
            {
                return null;
            }
        }

        return $"{field.Title ?? field.Key} must be true or false.";
    }

    private static string? ValidateMultiselect(AgentFormField field, object value)
    {
        // A plain string is not an IEnumerable<string>, so a single string is rejected, while
        // arrays and lists of strings pass.
        if (value is not IEnumerable<string> selections)
        {
            return $"{field.Title ?? field.Key} must be a list of values.";
        }

        // Duplicate selections are not rejected.
        var items = selections.ToList();
        if (items.Count == 0)
        {
            return field.Required == true
                ? $"{field.Title ?? field.Key} requires at least one selection."
                : null;
        }

        if (field.Options is { Count: > 0 })
        {
            var valid = new HashSet<string>(field.Options.Select(o => o.Value), StringComparer.Ordinal);
            foreach (var selection in items)
            {
                if (!valid.Contains(selection))
                {
                    return $"{field.Title ?? field.Key} contains an invalid option: {selection}";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Converts a raw answer into the canonical CLR type declared by the field. Returns the value
    /// untouched when no conversion is needed.
    /// </summary>
    public static object? ConvertValue(AgentFormField field, object? value)
    {
        if (value is null)
        {
            return null;
        }

        return field.Type switch
        {
            "boolean" => ConvertBoolean(value),
            "integer" => ConvertInteger(value),
            "number" => ConvertNumber(value),
            "multiselect" => value is IEnumerable<string> selections ? selections.ToArray() : new[] { value.ToString() ?? "" },
            _ => value
        };
    }

    private static object ConvertBoolean(object value)
    {
        if (value is bool b)
        {
            return b;
        }

        if (value is string str)
        {
            var normalized = str.ToLowerInvariant();
            // Every other string, including "no" and "0", becomes false.
            return normalized is "true" or "yes" or "1";
        }

        return false;
    }

    private static object ConvertInteger(object value)
    {
        if (value is int or long)
        {
            // An int keeps its type, so integer results may be boxed as either int or long.
            return value;
        }
        // Integer style rejects "3.0", which then reaches the double parse below.
        if (value is string str && long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }
        // A whole-valued double or a string such as "3.0" passed validation and keeps its value.
        if (value is double d) return (long)Math.Round(d);
        if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var whole))
        {
            // "3.00005" parses as 3.00005 and rounds to 3L.
            return (long)Math.Round(whole);
        }
        // Unconvertible input yields 0.
        return 0;
    }

    private static object ConvertNumber(object value)
    {
        switch (value)
        {
            case int i: return i;
            case long l: return l;
            case double d: return d;
            case string str when double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                return parsed;
            default:
                // The fallback is a boxed double, so a number field always converts to int, long
                // or double.
                return (double)0;
        }
    }
}
