/*
 * Parses and applies the small rule languages for counters, sliders and flags. Each rule list is
 * comma-separated. A counter rule is an ASCII name with =, += or -= and an integer; a slider rule
 * also allows *= and /= with a float. A flag rule is a name with an optional ! (set false) or ~
 * (toggle) prefix. The Apply methods parse a list the first time they see its exact text, cache
 * the parsed array for that kind, and then apply the rules in order to the session. Rules that do
 * not fit the grammar are skipped without any report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Celeste.Mod.elrevik.Helpers;

internal static class SessionValuesParser
{
    private enum CounterOperationType : byte
    {
        Set,
        Add,
        Subtract
    }

    private enum SliderOperationType : byte
    {
        Set,
        Add,
        Subtract,
        Multiply,
        Divide
    }

    private enum FlagOperationType : byte
    {
        SetTrue,
        SetFalse,
        Toggle
    }

    /// <summary>
    /// Parsed form of one counter rule. Value keeps its own sign, so "a -= -2" stores Subtract with
    /// -2.
    /// </summary>
    private readonly struct ParsedCounterOperation(string counter, CounterOperationType type, int value)
    {
        public readonly string Counter = counter;
        public readonly CounterOperationType Type = type;
        public readonly int Value = value;
    }

    private readonly struct ParsedSliderOperation(string slider, SliderOperationType type, float value)
    {
        public readonly string Slider = slider;
        public readonly SliderOperationType Type = type;
        public readonly float Value = value;
    }

    private readonly struct ParsedFlagOperation(string flag, FlagOperationType type)
    {
        public readonly string Flag = flag;
        public readonly FlagOperationType Type = type;
    }

    /// <summary>
    /// Each cache maps the full rule text, compared ordinally, to its parsed rules; " a=1" and
    /// "a=1" are separate entries.
    /// </summary>
    private static readonly Dictionary<string, ParsedCounterOperation[]> CounterCache =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, ParsedSliderOperation[]> SliderCache =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, ParsedFlagOperation[]> FlagCache =
        new(StringComparer.Ordinal);

    internal static void ClearCache()
    {
        CounterCache.Clear();
        SliderCache.Clear();
        FlagCache.Clear();
    }

    internal static void ApplyCounterOperations(string operations, Session session)
    {
        // Empty rules or a missing session leave the session untouched and cache nothing.
        if (string.IsNullOrWhiteSpace(operations) || session == null)
        {
            return;
        }

        if (!CounterCache.TryGetValue(operations, out var parsed))
        {
            parsed = ParseCounterOperations(operations);
            // Text with no valid rule is cached too, as an empty array, so it is not parsed again.
            CounterCache[operations] = parsed;
        }

        // Rules apply in written order, so "a = 1, a += 2" leaves a at 3.
        foreach (ParsedCounterOperation operation in parsed)
        {
            switch (operation.Type)
            {
                case CounterOperationType.Set:
                    session.SetCounter(operation.Counter, operation.Value);
                    break;

                // Add reads the current value first, so "coins += 5" on a counter at 3 stores 8.
                case CounterOperationType.Add:
                    session.SetCounter(
                        operation.Counter,
                        session.GetCounter(operation.Counter) + operation.Value);
                    break;

                case CounterOperationType.Subtract:
                    session.SetCounter(
                        operation.Counter,
                        session.GetCounter(operation.Counter) - operation.Value);
                    break;
            }
        }
    }

    private static ParsedCounterOperation[] ParseCounterOperations(string operations)
    {
        List<ParsedCounterOperation> result = [];

        int start = 0;

        // Every comma splits. Empty pieces from ",," or a trailing comma reach the rule parser and
        // are ignored there.
        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);

            if (end < 0)
            {
                end = operations.Length;
            }

            TryParseCounterOperation(operations, start, end, result);

            // Moves past the comma; after the last piece, end is Length and the loop stops.
            start = end + 1;
        }

        return [.. result];
    }

    private static void TryParseCounterOperation(
        string text,
        int start,
        int end,
        List<ParsedCounterOperation> result)
    {
        // Works on the start..end slice of the whole text rather than a substring for each piece.
        TrimWhitespace(text, ref start, ref end);

        // Names must begin with an ASCII letter or underscore, so "2a=1" is dropped.
        if (start == end || !IsIdentifierStart(text[start]))
        {
            return;
        }

        int counterStart = start++;

        while (start < end && IsIdentifierPart(text[start]))
        {
            start++;
        }

        int counterEnd = start;

        SkipWhitespace(text, ref start, end);

        // A bare name with no operator is dropped.
        if (start >= end)
        {
            return;
        }

        CounterOperationType type;

        switch (text[start++])
        {
            case '=':
                type = CounterOperationType.Set;
                break;

            case '+':
                // The '=' must follow the sign directly, so "a + = 1" is dropped.
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = CounterOperationType.Add;
                break;

            case '-':
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = CounterOperationType.Subtract;
                break;

            default:
                return;
        }

        SkipWhitespace(text, ref start, end);

        int valueStart = start;

        // One optional minus sign is allowed directly before the digits: "a = -3" parses, "a = -
        // 3" does not.
        if (start < end && text[start] == '-')
        {
            start++;
        }

        int digitsStart = start;

        while (start < end && IsDigit(text[start]))
        {
            start++;
        }

        if (start == digitsStart)
        {
            return;
        }

        int valueEnd = start;

        SkipWhitespace(text, ref start, end);

        // Anything after the number, as in "a = 3x" or "a = 3 4", drops the rule.
        if (start != end)
        {
            return;
        }

        // Parsing fails for values outside the int range, such as 3000000000, and the rule is
        // dropped.
        if (!int.TryParse(
            text.Substring(valueStart, valueEnd - valueStart),
            out int value))
        {
            return;
        }

        string counter = text.Substring(counterStart, counterEnd - counterStart);

        result.Add(new ParsedCounterOperation(counter, type, value));
    }

    internal static void ApplySliderOperations(string operations, Session session)
    {
        if (string.IsNullOrWhiteSpace(operations) || session == null)
        {
            return;
        }

        if (!SliderCache.TryGetValue(operations, out var parsed))
        {
            parsed = ParseSliderOperations(operations);
            SliderCache[operations] = parsed;
        }

        foreach (ParsedSliderOperation operation in parsed)
        {
            switch (operation.Type)
            {
                case SliderOperationType.Set:
                    session.SetSlider(operation.Slider, operation.Value);
                    break;

                case SliderOperationType.Add:
                    session.SetSlider(
                        operation.Slider,
                        session.GetSlider(operation.Slider) + operation.Value);
                    break;

                case SliderOperationType.Subtract:
                    session.SetSlider(
                        operation.Slider,
                        session.GetSlider(operation.Slider) - operation.Value);
                    break;

                case SliderOperationType.Multiply:
                    session.SetSlider(
                        operation.Slider,
                        session.GetSlider(operation.Slider) * operation.Value);
                    break;

                // Dividing by 0 follows float rules and stores infinity, or NaN when the slider is
                // also 0.
                case SliderOperationType.Divide:
                    session.SetSlider(
                        operation.Slider,
                        session.GetSlider(operation.Slider) / operation.Value);
                    break;
            }
        }
    }

    private static ParsedSliderOperation[] ParseSliderOperations(string operations)
    {
        List<ParsedSliderOperation> result = [];

        int start = 0;

        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);

            if (end < 0)
            {
                end = operations.Length;
            }

            TryParseSliderOperation(operations, start, end, result);

            start = end + 1;
        }

        return [.. result];
    }

    private static void TryParseSliderOperation(
        string text,
        int start,
        int end,
        List<ParsedSliderOperation> result)
    {
        TrimWhitespace(text, ref start, ref end);

        if (start == end || !IsIdentifierStart(text[start]))
        {
            return;
        }

        int sliderStart = start++;

        while (start < end && IsIdentifierPart(text[start]))
        {
            start++;
        }

        int sliderEnd = start;

        SkipWhitespace(text, ref start, end);

        if (start >= end)
        {
            return;
        }

        SliderOperationType type;

        // Slider rules accept the counter operators plus *= and /=.
        switch (text[start++])
        {
            case '=':
                type = SliderOperationType.Set;
                break;

            case '+':
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = SliderOperationType.Add;
                break;

            case '-':
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = SliderOperationType.Subtract;
                break;

            case '*':
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = SliderOperationType.Multiply;
                break;

            case '/':
                if (start >= end || text[start++] != '=')
                {
                    return;
                }

                type = SliderOperationType.Divide;
                break;

            default:
                return;
        }

        SkipWhitespace(text, ref start, end);

        int valueStart = start;

        // The value is the next run of non-whitespace characters; only the float parse below
        // checks it.
        while (start < end && !char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        int valueEnd = start;

        SkipWhitespace(text, ref start, end);

        if (valueStart == valueEnd || start != end)
        {
            return;
        }

        // Invariant culture makes '.' the decimal mark whatever the system language.
        // NumberStyles.Float also accepts signs and exponents, such as "1.5e2".
        if (!float.TryParse(
            text.Substring(valueStart, valueEnd - valueStart),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out float value))
        {
            return;
        }

        string slider = text.Substring(sliderStart, sliderEnd - sliderStart);

        result.Add(new ParsedSliderOperation(slider, type, value));
    }

    internal static void ApplyFlagOperations(string operations, Session session)
    {
        if (string.IsNullOrWhiteSpace(operations) || session == null)
        {
            return;
        }

        if (!FlagCache.TryGetValue(operations, out var parsed))
        {
            parsed = ParseFlagOperations(operations);
            FlagCache[operations] = parsed;
        }

        foreach (ParsedFlagOperation operation in parsed)
        {
            switch (operation.Type)
            {
                case FlagOperationType.SetTrue:
                    session.SetFlag(operation.Flag, true);
                    break;

                case FlagOperationType.SetFalse:
                    session.SetFlag(operation.Flag, false);
                    break;

                // Toggle reads the current state, so running "~door" twice brings the flag back to
                // where it started.
                case FlagOperationType.Toggle:
                    session.SetFlag(operation.Flag, !session.GetFlag(operation.Flag));
                    break;
            }
        }
    }

    private static ParsedFlagOperation[] ParseFlagOperations(
        string operations)
    {
        List<ParsedFlagOperation> result = [];

        int start = 0;

        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);

            if (end < 0)
            {
                end = operations.Length;
            }

            TryParseFlagOperation(
                operations,
                start,
                end,
                result);

            start = end + 1;
        }

        return [.. result];
    }

    private static void TryParseFlagOperation(
        string text,
        int start,
        int end,
        List<ParsedFlagOperation> result)
    {
        TrimWhitespace(text, ref start, ref end);

        if (start == end)
        {
            return;
        }

        // A name with no prefix sets the flag true, so "a, !b, ~c" sets a, clears b and flips c.
        FlagOperationType type = FlagOperationType.SetTrue;

        // Only one prefix is read; "!!a" and "! a" both fail the name check below and are dropped.
        if (text[start] == '!')
        {
            type = FlagOperationType.SetFalse;
            start++;
        }
        else if (text[start] == '~')
        {
            type = FlagOperationType.Toggle;
            start++;
        }

        if (start == end || !IsIdentifierStart(text[start]))
        {
            return;
        }

        int flagStart = start++;

        while (start < end && IsIdentifierPart(text[start]))
        {
            start++;
        }

        int flagEnd = start;

        SkipWhitespace(text, ref start, end);

        // Text after the name, as in "a b", drops the rule.
        if (start != end)
        {
            return;
        }

        string flag = text.Substring(flagStart, flagEnd - flagStart);

        result.Add(new ParsedFlagOperation(flag, type));
    }

    private static bool IsIdentifierStart(char c)
    {
        // ASCII only, so a name containing an accented letter stops there and the rule is dropped.
        return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_';
    }

    private static bool IsIdentifierPart(char c)
    {
        return IsIdentifierStart(c) || IsDigit(c);
    }

    private static bool IsDigit(char c)
    {
        return c >= '0' && c <= '9';
    }

    private static void SkipWhitespace(string text, ref int pos, int end)
    {
        // char.IsWhiteSpace also covers tabs and newlines, so rule text may span several lines.
        while (pos < end && char.IsWhiteSpace(text[pos]))
        {
            pos++;
        }
    }

    private static void TrimWhitespace(string text, ref int start, ref int end)
    {
        SkipWhitespace(text, ref start, end);

        // Trims from the right but never past start, so an all-blank piece ends with start equal
        // to end.
        while (end > start && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }
    }
}
