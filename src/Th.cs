/*
 * Holds shared visual resources for a WPF setup UI: fonts, frozen brushes and gradients, a
 * letter-spacing helper, a TextBlock factory and an eased animation helper. The first Load call
 * extracts every embedded resource whose name starts with "font." into one temp folder. Later
 * calls, made while the FontFamily fields initialise, reuse that folder. Brushes and gradients are
 * frozen, so they can be shared freely.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanberex
{
    static class Th
    {
        // Шрифты встраиваются в exe, а не лежат рядом — ставить можно ОДНИМ файлом
        static string fontDir;
        /// <summary>
        /// Builds a family from the folder URI plus "./#Name, fallback", so WPF uses the fallback
        /// for missing glyphs. It returns the plain fallback when the .ttf is absent or any step
        /// throws.
        /// </summary>
        static FontFamily Load(string name, string fallback)
        {
            try
            {
                if (fontDir == null)
                {
                    // The folder name is fixed, and existing files are not overwritten. Extraction
                    // therefore happens once per temp folder, and later runs reuse the files.
                    fontDir = Path.Combine(Path.GetTempPath(), "lanberex-setup-fonts-0.8.3");
                    Directory.CreateDirectory(fontDir);
                    var asm = Assembly.GetExecutingAssembly();
                    foreach (var r in asm.GetManifestResourceNames())
                        if (r.StartsWith("font."))
                        {
                            // The five-character "font." prefix is stripped, so the rest of the
                            // resource name becomes the file name.
                            var dest = Path.Combine(fontDir, r.Substring(5));
                            if (!File.Exists(dest))
                                using (var src = asm.GetManifestResourceStream(r))
                                using (var dst = File.Create(dest))
                                    src.CopyTo(dst);
                        }
                }
                if (!File.Exists(Path.Combine(fontDir, name + ".ttf"))) return new FontFamily(fallback);
                // The base URI needs a trailing backslash so that "./" resolves inside the font
                // folder, not in its parent.
                return new FontFamily(new Uri(fontDir.TrimEnd('\\') + "\\"), "./#" + name + ", " + fallback);
            }
            catch { return new FontFamily(fallback); }
        }

        public static FontFamily Display = Load("LanberexUnb800", "Segoe UI");
        public static FontFamily Display7 = Load("LanberexUnb700", "Segoe UI");
        public static FontFamily Body5 = Load("LanberexMont500", "Segoe UI");
        public static FontFamily Body6 = Load("LanberexMont600", "Segoe UI");
        public static FontFamily Body7 = Load("LanberexMont700", "Segoe UI");

        /// <summary>
        /// Frozen brushes are immutable and can be shared across threads and elements.
        /// </summary>
        public static readonly Brush Bg = B("#07070A");
        public static readonly Brush Text = B("#F1F2F6");
        public static readonly Brush Muted = B("#8F93A1");
        public static readonly Brush Faint = B("#5B5F6C");
        public static readonly Brush Glass = B("#9E121218");
        public static readonly Brush GlassHi = B("#B81C1C24");
        public static readonly Brush Stroke = B("#12FFFFFF");
        public static readonly Brush StrokeHi = B("#24FFFFFF");
        public static readonly Brush Bad = B("#FF4D6A");

        // Два основных цвета градиента кнопок
        public static readonly Color A1 = C("#FCDD08");
        public static readonly Color A2 = C("#FF9F1C");
        // Подпись на кнопках
        public static Brush OnAccent = B("#111111");

        public static Color C(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        public static SolidColorBrush B(string hex)
        {
            var b = new SolidColorBrush(C(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Returns a new frozen two-stop gradient on each call, with the angle in degrees and 45 as
        /// the default.
        /// </summary>
        public static Brush Accent(double angle = 45)
        {
            var b = new LinearGradientBrush(A1, A2, angle);
            b.Freeze();
            return b;
        }

        public static Brush Danger()
        {
            var b = new LinearGradientBrush(C("#FF5A76"), C("#E0304F"), 45);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Puts n hair spaces (U+200A) between characters and none at the ends. For example,
        /// Spaced("ABC", 1) gives A, a hair space, B, a hair space, C.
        /// </summary>
        public static string Spaced(string s, int n)
        {
            var pad = new string('\u200A', n);
            return string.Join(pad, Array.ConvertAll(s.ToCharArray(), c => c.ToString()));
        }

        public static TextBlock T(string s, double size, Brush br, FontFamily f)
        {
            // Text wraps by default, and Ideal formatting mode is set on each block.
            var t = new TextBlock { Text = s, FontSize = size, Foreground = br, FontFamily = f, TextWrapping = TextWrapping.Wrap };
            TextOptions.SetTextFormattingMode(t, TextFormattingMode.Ideal);
            return t;
        }

        public static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// Casts to IAnimatable and throws if o is not one. With no From value, the animation
        /// starts from the property's current value, so interrupting it is smooth.
        /// </summary>
        public static void Anim(DependencyObject o, DependencyProperty p, double to, int ms)
        {
            ((IAnimatable)o).BeginAnimation(p, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease });
        }
    }
}
