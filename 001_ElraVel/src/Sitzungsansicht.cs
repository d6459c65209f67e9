/*
 * Builds two small WPF controls in code. StatusPunkt is a rounded pill with a glowing coloured
 * dot, a bold name and a small subtext; its Setzen recolours the dot and glow and replaces the
 * subtext. Zahlfeld is a − / text box / + row. Typed values reach the callback only after a 400 ms
 * pause, clamped to the range, while button clicks step, clamp, display and report at once. Its
 * public Setzen writes the box without starting that delay.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ElraVel {
    // Ein leuchtender Statuspunkt mit Namen und Untertext.
    public class StatusPunkt {

        /// <summary>
        /// The outer Border that callers put into a layout; the other fields are kept only so
        /// Setzen can change them later.
        /// </summary>
        public readonly Border Element;
        private readonly Ellipse punkt;
        /// <summary>
        /// The glow effect is kept separately so Setzen can give it the same colour as the dot
        /// fill.
        /// </summary>
        private readonly DropShadowEffect schein;
        private readonly TextBlock unter;

        public StatusPunkt(string name) {
            schein = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 };
            punkt = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center, Effect = schein };
            unter = new TextBlock { FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0xa0, 0xbd)) };
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = name, FontSize = 12,
                FontWeight = FontWeights.SemiBold });
            text.Children.Add(unter);
            StackPanel z = new StackPanel { Orientation = Orientation.Horizontal };
            z.Children.Add(punkt);
            z.Children.Add(text);
            Element = new Border { Child = z, Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(11, 5, 13, 6),
                CornerRadius = new CornerRadius(12), MinWidth = 104,
                Background = Widgets.Glas.Weiss(14),
                BorderBrush = Widgets.Glas.Weiss(28), BorderThickness = new Thickness(1) };
        }

        /// <summary>
        /// Each call assigns a new brush to the dot but recolours the existing glow effect in
        /// place.
        /// </summary>
        public void Setzen(Color c, string text) {
            punkt.Fill = new SolidColorBrush(c);
            schein.Color = c;
            unter.Text = text;
        }
    }

    // Ein Zahleneingabefeld: − Wert +, der Wert auch getippt.
    public class Zahlfeld : DockPanel {

        private readonly TextBox feld;
        private readonly int min, max;
        /// <summary>
        /// True only while Setzen writes the text, so the TextChanged handler does not restart the
        /// typing delay for a value set in code.
        /// </summary>
        private bool intern;

        public Zahlfeld(int wert, int min, int max, int schritt, Action<int> setzen,
                FrameworkElement stilQuelle) {
            this.min = min;
            this.max = max;
            Button weg = new Button { Content = "−", Width = 34, Padding = new Thickness(0, 6, 0, 6) };
            Button hin = new Button { Content = "+", Width = 34, Padding = new Thickness(0, 6, 0, 6) };
            // MaxLength 5 allows inputs such as "-9999" or "12345".
            feld = new TextBox { Text = wert.ToString(CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
                MaxLength = 5 };
            DockPanel.SetDock(weg, Dock.Left);
            DockPanel.SetDock(hin, Dock.Right);
            Children.Add(weg);
            Children.Add(hin);
            Children.Add(feld);

            // Each keystroke restarts this timer, so the callback runs once, 400 ms after the last
            // change; text that does not parse, such as "" or "-", is ignored.
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            t.Tick += (_, __) => {
                t.Stop();
                int z;
                // The clamped value goes only to the callback and the box keeps what was typed:
                // with max 200, typing 250 reports 200 but still shows 250.
                if (int.TryParse(feld.Text.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out z))
                    setzen(Math.Max(min, Math.Min(max, z)));
            };
            feld.TextChanged += (_, __) => { if (!intern) { t.Stop(); t.Start(); } };

            // Unparseable text counts as min. With min 0, step 5 and an empty box, + gives 5 and −
            // stays at 0.
            Action<int> schritt2 = d => {
                int z;
                if (!int.TryParse(feld.Text.Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out z)) z = min;
                z = Math.Max(min, Math.Min(max, z + d));
                // Setzen runs first with intern set, so the text it writes does not arm the delay
                // timer, then the callback gets the same value.
                Setzen(z);
                setzen(z);
            };
            weg.Click += (_, __) => schritt2(-schritt);
            hin.Click += (_, __) => schritt2(schritt);
        }

        /// <summary>
        /// v is clamped here too, so Setzen(999) with max 100 shows 100.
        /// </summary>
        public void Setzen(int v) {
            intern = true;
            feld.Text = Math.Max(min, Math.Min(max, v)).ToString(CultureInfo.InvariantCulture);
            intern = false;
        }
    }
}
