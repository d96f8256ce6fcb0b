// Stand-in for the game: Brutal.Localization's strings and Core's span builder.
using System.Globalization;

namespace Brutal.Localization
{
    /// <summary>A localizable string: its key and its text.</summary>
    public readonly record struct LString(string Key, string Text);

    public static class LStrings
    {
        public static LString Create(string key, string text) => new(key, text);
    }
}

namespace Core
{
    /// <summary>Writes text into a caller's buffer without allocating.</summary>
    public ref struct SpanBuilder(Span<char> buffer)
    {
        private readonly Span<char> _buffer = buffer;
        private int _length;

        public readonly ReadOnlySpan<char> Written => _buffer[.._length];

        public void Append(ReadOnlySpan<char> text)
        {
            text.CopyTo(_buffer[_length..]);
            _length += text.Length;
        }

        public void Append(double value, ReadOnlySpan<char> format)
        {
            value.TryFormat(_buffer[_length..], out int written, format, CultureInfo.InvariantCulture);
            _length += written;
        }

        public void Append(uint value)
        {
            value.TryFormat(_buffer[_length..], out int written, default, CultureInfo.InvariantCulture);
            _length += written;
        }

        public override readonly string ToString() => Written.ToString();
    }
}
