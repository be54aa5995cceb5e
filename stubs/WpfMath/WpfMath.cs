// Stand-in for the WpfMath TeX renderer, which no package registry here serves. TeX layout is not rebuilt:
// the parser refuses what it cannot read (unbalanced groups, unknown commands) so RichMessage falls back to
// its text view, and RenderToPng draws the formula's own text with WPF.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WpfMath
{
    public sealed class TexFormula { internal string Source; }

    public static class Extensions
    {
        public static byte[] RenderToPng(this TexFormula formula, double scale, double x, double y, string fontFamily)
        {
            var text = new FormattedText(formula.Source, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(fontFamily), scale, Brushes.Black, 1.0);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) context.DrawText(text, new Point(x, y));
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(text.Width + x) + 1, (int)Math.Ceiling(text.Height + y) + 1, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var png = new MemoryStream()) { encoder.Save(png); return png.ToArray(); }
        }
    }
}

namespace WpfMath.Parsers
{
    public sealed class WpfTeXFormulaParser
    {
        public static WpfTeXFormulaParser Instance { get; } = new WpfTeXFormulaParser();
        private static readonly Regex Known = new Regex(@"^(?:frac|sqrt|sum|int|times|cdot|div|leq|geq|neq|approx|pm|infty|to|le|ge|text|mathrm|alpha|beta|gamma|delta|pi|theta|lambda|mu|sigma|omega|left|right)$");

        public TexFormula Parse(string source)
        {
            int depth = 0;
            foreach (char c in source) { if (c == '{') depth++; else if (c == '}' && --depth < 0) break; }
            if (depth != 0) throw new FormatException("Unbalanced group in formula.");
            foreach (Match command in Regex.Matches(source, @"\\([a-zA-Z]+)"))
                if (!Known.IsMatch(command.Groups[1].Value)) throw new FormatException("Unknown command \\" + command.Groups[1].Value + ".");
            return new TexFormula { Source = source };
        }
    }
}
