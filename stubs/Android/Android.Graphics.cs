// Stand-in for Android.Graphics: colours, typefaces, and bitmaps that keep an image's bytes.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) { this.argb = argb; }

        public static Color Black => new Color(unchecked((int)0xFF000000));

        /// <summary>#RRGGBB or #AARRGGBB, as Android parses them.</summary>
        public static Color ParseColor(string colorString)
        {
            if (colorString != null && colorString.StartsWith("#"))
            {
                var hex = colorString.Substring(1);
                if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                    return new Color(unchecked((int)(hex.Length == 6 ? v | 0xFF000000 : v)));
            }
            throw new ArgumentException("Unknown color");
        }

        public static implicit operator int(Color c) => c.argb;
    }

    public enum TypefaceStyle
    {
        Normal = 0, Bold = 1, Italic = 2
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface() { }

        public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface();
    }

    /// <summary>An image, kept as the bytes it was decoded from.</summary>
    public class Bitmap : Java.Lang.Object
    {
        internal readonly byte[] Data;

        internal Bitmap(byte[] data) { Data = data; }

        /// <summary>
        /// The original bytes are written whatever the format and quality, unlike Android, which
        /// re-encodes the image.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            stream.Write(Data, 0, Data.Length);
            return true;
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            CompressFormat() { }
            public static CompressFormat Png { get; } = new CompressFormat();
        }
    }

    public static class BitmapFactory
    {
        static readonly byte[][] Signatures =
        {
            new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new byte[] { 0xFF, 0xD8, 0xFF }, new byte[] { 0x47, 0x49, 0x46, 0x38 }
        };

        /// <summary>The image, or null when the bytes are not a PNG, JPEG or GIF image.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var bytes = data.Skip(offset).Take(length).ToArray();
            // Only the leading signature bytes are checked; Android decodes the whole image and
            // reads more formats.
            return Signatures.Any(s => bytes.Length > s.Length && bytes.Take(s.Length).SequenceEqual(s)) ? new Bitmap(bytes) : null;
        }

        public static Bitmap DecodeFile(string pathName)
        {
            if (!File.Exists(pathName)) return null;
            var b = File.ReadAllBytes(pathName);
            return DecodeByteArray(b, 0, b.Length);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }
}
