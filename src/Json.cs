/*
 * Builds one JSON object as text in a single StringBuilder. The private constructor writes the
 * opening brace, and each Add call writes a comma if needed, then the quoted key, a colon and the
 * value. Build writes the closing brace and returns the text. Every Add returns the same instance,
 * so calls chain, and Build belongs after the last Add. Keys are not checked for duplicates.
 */
using System.Globalization;
using System.Text.Json;

namespace DalveRel;

/// <summary>
/// Montagem de JSON sem dependencias e sem reflexao.
/// </summary>
internal sealed class Json
{
    private readonly System.Text.StringBuilder _builder = new();
    /// <summary>
    /// Stays true until the first key is written, so Separator puts a comma before every key except
    /// the first.
    /// </summary>
    private bool _first = true;

    private Json() => _builder.Append('{');

    public static Json Object() => new();

    public Json Add(string key, string? value)
    {
        Separator(key);
        // A null string is written as the bare literal null, not as a quoted string.
        if (value == null)
            _builder.Append("null");
        else
            Escape(value);
        return this;
    }

    public Json Add(string key, bool value)
    {
        Separator(key);
        _builder.Append(value ? "true" : "false");
        return this;
    }

    public Json Add(string key, int value)
    {
        Separator(key);
        _builder.Append(value.ToString(CultureInfo.InvariantCulture));
        return this;
    }

    public Json Add(string key, uint value)
    {
        Separator(key);
        _builder.Append(value.ToString(CultureInfo.InvariantCulture));
        return this;
    }

    public Json Add(string key, double value)
    {
        Separator(key);
        // The format keeps at most three decimals, rounded and without trailing zeros: 1.23456
        // becomes 1.235 and 2.0 becomes 2. InvariantCulture makes the decimal mark a dot.
        _builder.Append(value.ToString("0.###", CultureInfo.InvariantCulture));
        return this;
    }

    public Json AddRaw(string key, string? json)
    {
        Separator(key);
        // The text is appended as given, so the caller must pass valid JSON; null or empty becomes
        // null.
        _builder.Append(string.IsNullOrEmpty(json) ? "null" : json);
        return this;
    }

    public Json AddArray(string key, IEnumerable<string> values)
    {
        Separator(key);
        // An empty sequence produces [].
        _builder.Append('[');
        var first = true;
        foreach (var value in values)
        {
            if (!first)
                _builder.Append(',');
            first = false;
            Escape(value);
        }
        _builder.Append(']');
        return this;
    }

    public Json AddArray(string key, IEnumerable<uint> values)
    {
        Separator(key);
        _builder.Append('[');
        var first = true;
        foreach (var value in values)
        {
            if (!first)
                _builder.Append(',');
            first = false;
            _builder.Append(value.ToString(CultureInfo.InvariantCulture));
        }
        _builder.Append(']');
        return this;
    }

    public string Build() => _builder.Append('}').ToString();

    private void Separator(string key)
    {
        if (!_first)
            _builder.Append(',');
        _first = false;
        Escape(key);
        _builder.Append(':');
    }

    private void Escape(string value)
    {
        _builder.Append('"');
        foreach (var current in value)
        {
            switch (current)
            {
                case '"':
                    _builder.Append("\\\"");
                    break;
                case '\\':
                    _builder.Append("\\\\");
                    break;
                case '\n':
                    _builder.Append("\\n");
                    break;
                case '\r':
                    _builder.Append("\\r");
                    break;
                case '\t':
                    _builder.Append("\\t");
                    break;
                default:
                    if (current < 32 || current > 126)
                        _builder.Append("\\u").Append(((int)current).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        _builder.Append(current);
                    break;
            }
        }
        _builder.Append('"');
    }
}
