/*
 * Parses short text commands that change Celeste session values and applies them to a Session.
 * Counters take "=", "+=" or "-=" with an integer; sliders also take "*=" and "/=" with a float;
 * flags take an optional "!" or "~" prefix. Each Apply method looks up the parsed form in a static
 * cache keyed by the exact text, parses only on a miss, then runs the operations in written order.
 * Parsing splits on commas and passes each segment to a Try method, which silently drops any
 * segment that doesn't match its grammar, so one bad entry never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Celeste.Mod.elrevik.Helpers;

internal static class SessionValuesParser
{
    /// <summary>
    /// Empties all three caches for every caller, so the next Apply of any text parses it again.
    /// </summary>
    internal static void ClearCache()
    {
        CounterCache.Clear();
        SliderCache.Clear();
        FlagCache.Clear();
    }

    /// <summary>
    /// Null or blank text, or a null session, does nothing. Operations run in order against live
    /// values, so "a=1,a+=2" leaves a at 3.
    /// </summary>
    internal static void ApplyCounterOperations(string operations, Session session)
    {
        if (string.IsNullOrWhiteSpace(operations) || session == null)
            return;

        if (!CounterCache.TryGetValue(operations, out var parsedOperations))
        {
            parsedOperations = ParseCounterOperations(operations);
            CounterCache[operations] = parsedOperations;
        }

        foreach (var operation in parsedOperations)
        {
            switch (operation.Type)
            {
                case CounterOperationType.Set:
                    session.SetCounter(operation.Counter, operation.Value);
                    break;
                case CounterOperationType.Add:
                    session.SetCounter(operation.Counter, session.GetCounter(operation.Counter) + operation.Value);
                    break;
                case CounterOperationType.Subtract:
                    session.SetCounter(operation.Counter, session.GetCounter(operation.Counter) - operation.Value);
                    break;
            }
        }
    }

    /// <summary>
    /// Each comma-delimited range [start, end) goes to TryParseCounterOperation. A trailing comma
    /// just ends the loop, and empty ranges such as in "a,,b" are dropped by the parser.
    /// </summary>
    private static ParsedCounterOperation[] ParseCounterOperations(string operations)
    {
        var result = new List<ParsedCounterOperation>();
        int start = 0;

        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);
            if (end < 0)
                end = operations.Length;

            TryParseCounterOperation(operations, start, end, result);
            start = end + 1;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Accepts identifier, optional spaces, operator, optional spaces, optional minus, digits and
    /// optional spaces, with nothing else before end. For example " coins += 5 " gives Add coins 5
    /// and "coins=-3" gives Set -3. Any mismatch returns without adding anything.
    /// </summary>
    private static void TryParseCounterOperation(string text, int start, int end, List<ParsedCounterOperation> result)
    {
        TrimWhitespace(text, ref start, ref end);
        if (start == end || !IsIdentifierStart(text[start]))
            return;

        // Identifiers are ASCII letters, digits and underscores that start with a letter or
        // underscore; the first character has already passed that check.
        int counterEnd = start + 1;
        while (counterEnd < end && IsIdentifierPart(text[counterEnd]))
            counterEnd++;

        int pos = counterEnd;
        SkipWhitespace(text, ref pos, end);
        if (pos >= end)
            return;

        CounterOperationType type;
        switch (text[pos++])
        {
            case '=':
                type = CounterOperationType.Set;
                break;
            case '+':
                // The '=' must follow the sign directly, so "+ =" is rejected.
                if (pos >= end || text[pos++] != '=')
                    return;
                type = CounterOperationType.Add;
                break;
            case '-':
                if (pos >= end || text[pos++] != '=')
                    return;
                type = CounterOperationType.Subtract;
                break;
            default:
                return;
        }

        SkipWhitespace(text, ref pos, end);
        int numberStart = pos;
        // One leading minus is allowed on the value, so "a -= -2" subtracts minus two.
        if (pos < end && text[pos] == '-')
            pos++;

        int digitsStart = pos;
        while (pos < end && IsDigit(text[pos]))
            pos++;

        if (pos == digitsStart)
            return;

        int numberEnd = pos;
        SkipWhitespace(text, ref pos, end);
        // Trailing text such as "5x" or "5 6" leaves pos short of end, and the segment is dropped.
        if (pos != end)
            return;

        // Digits that overflow an int, such as 99999999999, fail here and the segment is dropped.
        if (!int.TryParse(text.Substring(numberStart, numberEnd - numberStart), out int value))
            return;

        string counter = text.Substring(start, counterEnd - start);
        result.Add(new ParsedCounterOperation(counter, type, value));
    }

    /// <summary>
    /// Same flow as counters but on float sliders. Multiply and Divide use the current slider
    /// value, so "s=4,s/=2" leaves 2.
    /// </summary>
    internal static void ApplySliderOperations(string operations, Session session)
    {
        if (string.IsNullOrWhiteSpace(operations) || session == null)
            return;

        if (!SliderCache.TryGetValue(operations, out var parsedOperations))
        {
            parsedOperations = ParseSliderOperations(operations);
            SliderCache[operations] = parsedOperations;
        }

        foreach (var operation in parsedOperations)
        {
            switch (operation.Type)
            {
                case SliderOperationType.Set:
                    session.SetSlider(operation.Slider, operation.Value);
                    break;
                case SliderOperationType.Add:
                    session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) + operation.Value);
                    break;
                case SliderOperationType.Subtract:
                    session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) - operation.Value);
                    break;
                case SliderOperationType.Multiply:
                    session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) * operation.Value);
                    break;
                case SliderOperationType.Divide:
                    session.SetSlider(operation.Slider, session.GetSlider(operation.Slider) / operation.Value);
                    break;
            }
        }
    }

    private static ParsedSliderOperation[] ParseSliderOperations(string operations)
    {
        var result = new List<ParsedSliderOperation>();
        int start = 0;

        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);
            if (end < 0)
                end = operations.Length;

            TryParseSliderOperation(operations, start, end, result);
            start = end + 1;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Same grammar as counters up to the operator, which may also be "*=" or "/=". The value is
    /// any run of non-whitespace, parsed as a float.
    /// </summary>
    private static void TryParseSliderOperation(string text, int start, int end, List<ParsedSliderOperation> result)
    {
        TrimWhitespace(text, ref start, ref end);
        if (start == end || !IsIdentifierStart(text[start]))
            return;

        int sliderEnd = start + 1;
        while (sliderEnd < end && IsIdentifierPart(text[sliderEnd]))
            sliderEnd++;

        int pos = sliderEnd;
        SkipWhitespace(text, ref pos, end);
        if (pos >= end)
            return;

        SliderOperationType type;
        switch (text[pos++])
        {
            case '=':
                type = SliderOperationType.Set;
                break;
            case '+':
                if (pos >= end || text[pos++] != '=')
                    return;
                type = SliderOperationType.Add;
                break;
            case '-':
                if (pos >= end || text[pos++] != '=')
                    return;
                type = SliderOperationType.Subtract;
                break;
            case '*':
                if (pos >= end || text[pos++] != '=')
                    return;
                type = SliderOperationType.Multiply;
                break;
            case '/':
                if (pos >= end || text[pos++] != '=')
                    return;
                type = SliderOperationType.Divide;
                break;
            default:
                return;
        }

        SkipWhitespace(text, ref pos, end);
        int numberStart = pos;
        // The value stops at the first whitespace, so in "s = 1 5" the "5" is left over and the
        // segment is dropped.
        while (pos < end && !char.IsWhiteSpace(text[pos]))
            pos++;

        int numberEnd = pos;
        SkipWhitespace(text, ref pos, end);
        if (numberStart == numberEnd || pos != end)
            return;

        // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point and an
        // exponent, so "1.5e2" gives 150. A ',' can never reach this point because commas split
        // segments.
        if (!float.TryParse(text.Substring(numberStart, numberEnd - numberStart), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            return;

        string slider = text.Substring(start, sliderEnd - start);
        result.Add(new ParsedSliderOperation(slider, type, value));
    }

    /// <summary>
    /// Flags are set in order. "~door" reads the current value and stores its negation, so
    /// "~door,~door" leaves door as it was.
    /// </summary>
    internal static void ApplyFlagOperations(string operations, Session session)
    {
        if (string.IsNullOrWhiteSpace(operations) || session == null)
            return;

        if (!FlagCache.TryGetValue(operations, out var parsedOperations))
        {
            parsedOperations = ParseFlagOperations(operations);
            FlagCache[operations] = parsedOperations;
        }

        foreach (var operation in parsedOperations)
        {
            switch (operation.Type)
            {
                case FlagOperationType.SetTrue:
                    session.SetFlag(operation.Flag, true);
                    break;
                case FlagOperationType.SetFalse:
                    session.SetFlag(operation.Flag, false);
                    break;
                case FlagOperationType.Toggle:
                    session.SetFlag(operation.Flag, !session.GetFlag(operation.Flag));
                    break;
            }
        }
    }

    private static ParsedFlagOperation[] ParseFlagOperations(string operations)
    {
        var result = new List<ParsedFlagOperation>();
        int start = 0;

        while (start < operations.Length)
        {
            int end = operations.IndexOf(',', start);
            if (end < 0)
                end = operations.Length;

            TryParseFlagOperation(operations, start, end, result);
            start = end + 1;
        }

        return result.ToArray();
    }

    /// <summary>
    /// A bare name sets the flag true, "!" sets it false and "~" toggles it. The prefix must touch
    /// the name: "! door" fails the identifier check and is dropped, as is any name followed by
    /// anything but whitespace.
    /// </summary>
    private static void TryParseFlagOperation(string text, int start, int end, List<ParsedFlagOperation> result)
    {
        TrimWhitespace(text, ref start, ref end);
        if (start == end)
            return;

        FlagOperationType type = FlagOperationType.SetTrue;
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
            return;

        int flagEnd = start + 1;
        while (flagEnd < end && IsIdentifierPart(text[flagEnd]))
            flagEnd++;

        int pos = flagEnd;
        SkipWhitespace(text, ref pos, end);
        if (pos != end)
            return;

        string flag = text.Substring(start, flagEnd - start);
        result.Add(new ParsedFlagOperation(flag, type));
    }

    private static bool IsIdentifierStart(char c)
    {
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

    /// <summary>
    /// Moves pos over whitespace but never past end, so callers index text[pos] only after checking
    /// pos &lt; end.
    /// </summary>
    private static void SkipWhitespace(string text, ref int pos, int end)
    {
        while (pos < end && char.IsWhiteSpace(text[pos]))
            pos++;
    }

    /// <summary>
    /// Narrows [start, end) to drop whitespace on both sides; a range that is all whitespace ends
    /// with start == end.
    /// </summary>
    private static void TrimWhitespace(string text, ref int start, ref int end)
    {
        SkipWhitespace(text, ref start, end);

        while (end > start && char.IsWhiteSpace(text[end - 1]))
            end--;
    }

    /// <summary>
    /// The parsed forms stored in the caches; their fields are readonly, so a cached entry can't be
    /// altered after parsing.
    /// </summary>
    private readonly struct ParsedCounterOperation
    {
        public readonly string Counter;
        public readonly CounterOperationType Type;
        public readonly int Value;

        public ParsedCounterOperation(string counter, CounterOperationType type, int value)
        {
            Counter = counter;
            Type = type;
            Value = value;
        }
    }

    private readonly struct ParsedSliderOperation
    {
        public readonly string Slider;
        public readonly SliderOperationType Type;
        public readonly float Value;

        public ParsedSliderOperation(string slider, SliderOperationType type, float value)
        {
            Slider = slider;
            Type = type;
            Value = value;
        }
    }

    private readonly struct ParsedFlagOperation
    {
        public readonly string Flag;
        public readonly FlagOperationType Type;

        public ParsedFlagOperation(string flag, FlagOperationType type)
        {
            Flag = flag;
            Type = type;
        }
    }

    private enum CounterOperationType : byte
    {
        Set,
        Add,
        Subtract
    }

    private enum FlagOperationType : byte
    {
        SetTrue,
        SetFalse,
        Toggle
    }

    private enum SliderOperationType : byte
    {
        Set,
        Add,
        Subtract,
        Multiply,
        Divide
    }

    /// <summary>
    /// Ordinal comparison keys on the exact characters, so "a=1" and "A=1" are cached separately.
    /// </summary>
    private static readonly Dictionary<string, ParsedCounterOperation[]> CounterCache =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, ParsedSliderOperation[]> SliderCache =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, ParsedFlagOperation[]> FlagCache =
        new(StringComparer.Ordinal);

}
