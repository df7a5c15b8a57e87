/*
 * Draws the configurator's wiring and switch-setting pictures entirely from Avalonia shapes and
 * text placed at fixed coordinates on a Canvas, which an enclosing Viewbox scales as one unit.
 * Diagram builds the computer–adapter–device wiring picture once and keeps the few elements that
 * change later, so SetConnected and SetModel only retint or relabel them. The static helpers
 * Place, Rect, Segment, Text and Dot are shared by all three pictures. Each helper adds its
 * element to the canvas at once, so later calls paint over earlier ones.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace MbgwConfigurator
{
    // Виджеты и помощники для диаграмм подключения. Они построены только из фигур и
    // текста Avalonia, поэтому не требуют файлов изображений и сохраняют ясные рамки.
    internal sealed class Diagram : Viewbox
    {
        /// <summary>
        /// Kept so the status lamp, its caption and the two device labels can be changed after
        /// construction without rebuilding the canvas.
        /// </summary>
        private readonly Ellipse lamp;
        private readonly TextBlock caption;
        private readonly TextBlock productLabel;
        private readonly TextBlock portLabel;

        internal Diagram()
        {
            Stretch = Stretch.Uniform;
            // All coordinates below are in this 510 by 286 space, and Stretch.Uniform scales it to
            // the available area without distorting proportions.
            var c = new Canvas { Width = 510, Height = 286 };
            Child = c;
            // Компьютер своей рамкой отделён от адаптера.
            Rect(c, 10, 99, 104, 73, "#F7F9F8", "#E2E7E6");
            Rect(c, 18, 107, 88, 53, "#F7F9F8", "#525252");
            Text(c, "ПК", 25, 118, 74, 30, 20, true);
            Segment(c, 62, 172, 62, 183, "#525252");
            Segment(c, 39, 183, 85, 183, "#525252");
            Segment(c, 114, 146, 158, 146, "#E2E7E6");
            Rect(c, 158, 109, 105, 78, "#F5F7F6", "#E2E7E6");
            Text(c, "USB", 162, 115, 97, 29, 17, true);
            Text(c, "RS-485", 162, 145, 97, 29, 17, true);
            // Три сигнальные линии разнесены по самостоятельным коридорам, поэтому
            // они не пересекаются на пути от адаптера к устройству.
            foreach (var route in new[] { (133.0, 297.0, 103.0, "#FF801A"),
                (150.0, 308.0, 127.0, "#4EC3B1"), (167.0, 319.0, 151.0, "#7B8588") })
            {
                // Each tuple is (adapter-side y, x of the vertical jog, device-side y, colour).
                // For the first tuple the wire runs from x 263 to 297 at y 133, rises to y 103 and
                // continues to x 359, the edge of the device outline. The distinct jog x values
                // 297, 308 and 319 keep the three vertical pieces apart.
                Segment(c, 263, route.Item1, route.Item2, route.Item1, route.Item4);
                Segment(c, route.Item2, route.Item1, route.Item2, route.Item3, route.Item4);
                Segment(c, route.Item2, route.Item3, 359, route.Item3, route.Item4);
            }
            // Устройство рисуется единым приборным контуром со столбцом клемм A, B и GND.
            Rect(c, 360, 18, 132, 246, "#F5F5F5", "#E2E7E6");
            Rect(c, 360, 18, 132, 43, "#525252", "#525252");
            productLabel = Text(c, "MBGW15", 365, 22, 122, 34, 23, true, Brushes.White);
            portLabel = Text(c, "COM1", 365, 65, 122, 28, 20, true);
            // Rows start at y 95, 119 and 143. The terminal dot of row i sits at y 101 + 24i with
            // diameter 7, so its centre (104.5, 128.5 or 152.5) lines up with the wire ends at
            // 103, 127 and 151.
            for (int i = 0; i < 3; i++) {
                Rect(c, 367, 95 + i * 24, 116, 20, i == 0 ? "#FFEFE2" : "#FFFFFF", "#E2E7E6");
                Text(c, new[] { "A", "B", "GND" }[i], 389, 94 + i * 24, 72, 22, 18, true);
                Dot(c, 373, 101 + i * 24, 7, null, "#525252");
            }
            // The initial grey lamp and "Нет связи" caption match what SetConnected(false) sets,
            // so the picture starts in the disconnected state.
            lamp = Dot(c, 376, 178, 6, "#BEC9C2");
            caption = Text(c, "Нет связи", 368, 169, 120, 37, 15, true, LinuxWindow.Muted);
            Segment(c, 373, 214, 479, 214, "#E2E7E6");
            Text(c, "24 В", 370, 223, 112, 30, 19);
        }

        /// <summary>
        /// Only colours and text of the kept elements change, so this can be called repeatedly in
        /// any order.
        /// </summary>
        internal void SetConnected(bool connected)
        {
            lamp.Fill = connected ? LinuxWindow.Teal : LinuxWindow.Brush("#BEC9C2");
            caption.Text = connected ? "Связь\nустановлена" : "Нет связи";
            caption.Foreground = connected ? LinuxWindow.Brush("#218A77") : LinuxWindow.Muted;
        }

        /// <summary>
        /// The font size is reapplied so the port label stays at size 20 whichever text it shows.
        /// </summary>
        internal void SetModel(bool bcmbus)
        {
            productLabel.Text = bcmbus ? "BCMBUS" : "MBGW15";
            portLabel.Text = bcmbus ? "RS-485" : "COM1";
            portLabel.FontSize = 20;
        }

        /// <summary>
        /// Left and Top are set before the control is added; without them Canvas would place the
        /// control at its origin.
        /// </summary>
        internal static void Place(Canvas canvas, Control control, double x, double y)
        {
            Canvas.SetLeft(control, x);
            Canvas.SetTop(control, y);
            canvas.Children.Add(control);
        }
        internal static void Rect(Canvas canvas, double x, double y,
            double w, double h, string fill, string stroke = "#E2E7E6")
        {
            var rectangle = new Rectangle { Width = w, Height = h, Fill = LinuxWindow.Brush(fill),
                Stroke = LinuxWindow.Brush(stroke), StrokeThickness = 1 };
            Place(canvas, rectangle, x, y);
        }

        /// <summary>
        /// A Line carries its own absolute start and end points, so unlike Rect and Text it is
        /// added without Place.
        /// </summary>
        internal static void Segment(Canvas canvas, double x1, double y1,
            double x2, double y2, string stroke)
        {
            canvas.Children.Add(new Line { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2),
                Stroke = LinuxWindow.Brush(stroke), StrokeThickness = 1.5 });
        }

        /// <summary>
        /// Centres the text in a fixed w by h box. LineHeight of size + 1 lets a two-line caption
        /// at size 15 take 32 units, which fits the 37-unit box of the connection caption. The
        /// block is returned so callers can keep it and change it later.
        /// </summary>
        internal static TextBlock Text(Canvas canvas, string text, double x, double y,
            double w, double h, double size, bool bold = false, IBrush color = null)
        {
            var label = LinuxWindow.Label(text, size, bold, color);
            label.Width = w; label.Height = h;
            label.TextAlignment = TextAlignment.Center; label.LineHeight = size + 1;
            Place(canvas, label, x, y);
            return label;
        }

        /// <summary>
        /// A null fill gives a transparent, hollow ring, and a null stroke gives no outline. x and
        /// y are the top-left corner of the bounding square, not its centre.
        /// </summary>
        internal static Ellipse Dot(Canvas canvas, double x, double y,
            double size, string fill, string stroke = null)
        {
            Ellipse dot = new Ellipse { Width = size, Height = size,
                Fill = fill == null ? Brushes.Transparent : LinuxWindow.Brush(fill),
                Stroke = stroke == null ? null : LinuxWindow.Brush(stroke), StrokeThickness = 1.5 };
            Place(canvas, dot, x, y);
            return dot;
        }
    }

    // Два поворотных переключателя BCMBUS, оба показаны в положении 0.
    internal static class BcmbusSwitchDiagram
    {
        /// <summary>
        /// Two dials share centre x 145 and sit at y 88 and 260. Each of the 16 labels lies on a
        /// radius of 60 at angle π + p·π/8, so p = 0 falls left of centre (x 145 − 60 − 10 = 75 for
        /// the 20-wide box). Because y grows downward, p = 4 lands at the top, which gives
        /// clockwise order. Label 0 is teal, and the arrow runs from cx + 12 to a head at cx − 20,
        /// pointing left at it.
        /// </summary>
        internal static Viewbox Create()
        {
            var c = new Canvas { Width = 250, Height = 390 };
            for (int i = 0; i < 2; i++) {
                double y = 88 + i * 172, cx = 145;
                Diagram.Rect(c, cx - 78, y - 78, 156, 156, "#292D2B", "#525252");
                Diagram.Text(c, i == 0 ? "X16" : "X1", 0, y - 15, 60, 30, 20, true);
                for (int p = 0; p < 16; p++) {
                    double a = Math.PI + p * Math.PI / 8;
                    Diagram.Text(c, "0123456789ABCDEF"[p].ToString(), cx + 60 * Math.Cos(a) - 10,
                        y + 60 * Math.Sin(a) - 12, 20, 24, 16, false, p == 0 ? LinuxWindow.Teal : Brushes.LightGray);
                }
                Diagram.Dot(c, cx - 27, y - 27, 54, "#969B98");
                Diagram.Segment(c, cx + 12, y, cx - 20, y, "#4EC3B1");
                Diagram.Segment(c, cx - 20, y, cx - 10, y - 10, "#4EC3B1");
                Diagram.Segment(c, cx - 20, y, cx - 10, y + 10, "#4EC3B1");
            }
            Diagram.Text(c, "Оба переключателя\nв положении 0", 60, 344, 170, 44, 16);
            // MaxHeight keeps the 390-unit-tall canvas at no more than 340 on screen.
            return new Viewbox { Child = c, Stretch = Stretch.Uniform, MaxHeight = 340 };
        }
    }

    // Плата с переключателем SW2 и положения его ползунка для настройки и работы.
    internal static class SwitchDiagram
    {
        /// <summary>
        /// The left half shows the board with SW2 in the service position inside an orange frame.
        /// An arrow from the "Ползунок" label ends at (190, 186) inside that frame. The right half
        /// repeats the switch for both modes, each with a caption. DownOnly lets the 680 by 300
        /// picture shrink to fit but never enlarges it.
        /// </summary>
        internal static Viewbox Create()
        {
            var c = new Canvas { Width = 680, Height = 300 };
            Diagram.Rect(c, 10, 30, 282, 226, "#3F6330", "#3F6330");
            foreach (int x in new[] { 24, 262 }) {
                Diagram.Rect(c, x, 48, 22, 167, "#1E211D", "#1E211D");
                for (int i = 0; i < 6; i++) Diagram.Rect(c, x + 7, 57 + i * 27, 8, 10, "#E0DFD0", "#E0DFD0");
            }
            Diagram.Rect(c, 103, 220, 141, 24, "#1E211D", "#1E211D");
            for (int i = 0; i < 4; i++) Diagram.Rect(c, 115 + i * 33, 227, 11, 10, "#E0DFD0", "#E0DFD0");
            Diagram.Rect(c, 70, 45, 168, 100, "#006CBF", "#006CBF");
            Diagram.Text(c, "SW1", 74, 46, 160, 25, 20, true, Brushes.White);
            for (int i = 0; i < 5; i++) Diagram.Rect(c, 80 + i * 31, 74, 19, 42, "#EDEFF0", "#EDEFF0");
            Switch(c, 91, 165, true);
            Diagram.Text(c, "SW2", 48, 175, 36, 24, 18, true, Brushes.White);
            Diagram.Text(c, "SWD", 47, 219, 52, 24, 16, true, Brushes.White);
            var frame = new Rectangle { Width = 156, Height = 54,
                Stroke = LinuxWindow.Brush("#FF801A"), StrokeThickness = 3 };
            Diagram.Place(c, frame, 86, 160);
            Diagram.Text(c, "Ползунок", 168, 0, 150, 28, 19, true);
            Diagram.Segment(c, 275, 28, 310, 28, "#FF801A");
            Diagram.Segment(c, 310, 28, 310, 186, "#FF801A");
            Diagram.Segment(c, 310, 186, 190, 186, "#FF801A");
            Diagram.Segment(c, 190, 186, 198, 181, "#FF801A");
            Diagram.Segment(c, 190, 186, 198, 191, "#FF801A");
            Diagram.Text(c, "Рядом с разъёмом SWD", 0, 264, 310, 30, 20, true);
            Diagram.Text(c, "Настройка (Service)", 352, 7, 324, 32, 23, true);
            Switch(c, 442, 51, true);
            Diagram.Text(c, "От надписи ON", 352, 99, 324, 32, 20, true);
            Diagram.Text(c, "Работа (Run)", 352, 157, 324, 32, 23, true);
            Switch(c, 442, 201, false);
            Diagram.Text(c, "К надписи ON", 352, 249, 324, 32, 20, true);
            return new Viewbox { Child = c, Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, MaxHeight = 300 };
        }

        /// <summary>
        /// The knob sits at x + 77, toward the "1" mark, for service and at x + 41, next to "ON",
        /// for run. This matches the captions "От надписи ON" and "К надписи ON".
        /// </summary>
        private static void Switch(Canvas canvas, double x, double y, bool service)
        {
            Diagram.Rect(canvas, x, y, 146, 44, "#006CBF", "#006CBF");
            Diagram.Text(canvas, "ON", x + 3, y + 7, 32, 30, 19, true, Brushes.White);
            Diagram.Text(canvas, "1", x + 115, y + 7, 25, 30, 19, true, Brushes.White);
            Diagram.Rect(canvas, x + 39, y + 11, 68, 24, "#1A405E", "#1A405E");
            Diagram.Rect(canvas, x + (service ? 77 : 41), y + 13, 28, 20, "#EDEFF0", "#EDEFF0");
        }
    }
}
