// Stand-in for the maker's Meridium utility library (not available here): only the members that
// ProcessMap calls, written from their callers.
using System;
using System.Drawing;

namespace Meridium
{
    public static class BaseException
    {
        /// <summary>Type, message and stack of the exception and of every inner exception.</summary>
        public static string ExceptionToString(Exception exception)
        {
            return exception == null ? string.Empty : exception.ToString();
        }
    }

    /// <summary>
    /// An ambient value for the current thread: it is current from its creation until it is
    /// disposed, when the one before it is current again.
    /// </summary>
    public sealed class Context<T> : IDisposable
    {
        [ThreadStatic]
        private static Context<T> _current;

        private readonly Context<T> _previous;

        public Context(T value)
        {
            Value = value;
            _previous = _current;
            _current = this;
        }

        public static Context<T> CurrentContext
        {
            get { return _current; }
        }

        public T Value { get; private set; }

        public void Dispose()
        {
            if (_current == this) _current = _previous;
        }
    }
}

namespace Meridium.Drawing
{
    public static class ImageUtil
    {
        /// <summary>Parses "#RRGGBB", "#AARRGGBB", "R,G,B" or a colour name.</summary>
        public static Color ParseColor(string color)
        {
            color = (color ?? string.Empty).Trim();
            if (color.StartsWith("#") && color.Length == 9)
                return Color.FromArgb(Convert.ToInt32(color.Substring(1), 16));
            string[] parts = color.Split(',');
            if (parts.Length == 3)
                return Color.FromArgb(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
            return ColorTranslator.FromHtml(color);
        }
    }
}
