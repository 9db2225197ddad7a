/*
 * Holds a width and height that are read from and written as invariant-culture "WxH" text. Parse
 * returns null instead of throwing when the text is not exactly two unsigned integers around one
 * 'x'. CompareTo orders sizes by area, then by width, and Equals, the operators and GetHashCode
 * all go by width and height.
 */
using System;
using System.Globalization;

namespace Renvetec.Framework
{
    /// <summary>
    /// A stream's resolution, written "1920x1080". Sizes order by pixel count, then width.
    /// </summary>
    public class StreamSize : IComparable
    {
        public StreamSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Reads "WxH"; null when the text is no size.
        /// </summary>
        public static StreamSize Parse(string text)
        {
            // Null text becomes empty, and "" splits into one part, so it returns null.
            // NumberStyles.None refuses signs, an uppercase 'X' leaves one part, and an
            // overflowing number fails TryParse.
            var parts = (text ?? string.Empty).Split('x');
            int width, height;
            if (parts.Length != 2
                || !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out width)
                || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out height))
                return null;
            return new StreamSize(width, height);
        }

        public int CompareTo(object obj)
        {
            var other = obj as StreamSize;
            // Null or a non-StreamSize sorts before this one.
            if (other == null) return 1;
            // Long products avoid int overflow. 1280x720 and 1024x900 both cover 921600 pixels, so
            // width decides and 1280x720 sorts after.
            var byArea = ((long)Width * Height).CompareTo((long)other.Width * other.Height);
            return byArea != 0 ? byArea : Width.CompareTo(other.Width);
        }

        public override bool Equals(object obj)
        {
            var other = obj as StreamSize;
            return other != null && other.Width == Width && other.Height == Height;
        }

        public override int GetHashCode()
        {
            return Width * 397 ^ Height;
        }

        public static bool operator ==(StreamSize a, StreamSize b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(StreamSize a, StreamSize b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Width.ToString(CultureInfo.InvariantCulture) + "x" + Height.ToString(CultureInfo.InvariantCulture);
        }
    }
}
