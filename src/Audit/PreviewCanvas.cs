/*
 * Shows a PreviewScene as a pannable, zoomable map, with model millimetres on Y-up axes mapped to
 * screen pixels through a scale and a model centre point (cx, cy). SetScene, FitFocus and FitAll
 * frame either the scene's focus box or its whole extent, and a resize re-applies that framing
 * until a zoom or pan clears autoFit. The mouse wheel, a drag and a double-click drive ZoomBy,
 * PanBy and FitFocus. Each view change redraws and raises ViewChanged. OnRender fills the
 * background, then Draw paints the shapes in model space, followed by the screen-space labels, the
 * point marker, the scale bar and the note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace XmlAgrZones.Audit
{
    /// <summary>Preview surface: a parallel orthographic projection the user can pan and zoom, drawn
    /// with a <see cref="DrawingContext"/>, every item colour-coded, with an honest scale indicator.</summary>
    public class PreviewCanvas : FrameworkElement
    {
        PreviewScene scene = new PreviewScene();
        double scale = 0.05, cx, cy;       // px per mm (model -> screen); model point at the canvas centre
        /// <summary>
        /// autoFit is true until the user zooms or pans; atAll records which box the last fit used,
        /// so a resize re-applies the same one.
        /// </summary>
        bool autoFit = true, atAll;
        /// <summary>
        /// Last mouse position seen during a drag; PanBy receives the difference from it.
        /// </summary>
        Point last;
        bool drag;
        public event Action ViewChanged;
        static readonly Brush Back = Freeze(new SolidColorBrush(Color.FromRgb(20, 15, 8)));
        static readonly Brush LabelBack = Freeze(new SolidColorBrush(Color.FromArgb(200, 20, 15, 8)));
        static readonly Brush Light = Freeze(new SolidColorBrush(Color.FromRgb(239, 226, 204)));
        static readonly Typeface Face = new Typeface("Segoe UI");

        public PreviewCanvas()
        {
            // Clipping keeps zoomed-in geometry from painting outside the element's bounds.
            ClipToBounds = true; Focusable = false; Cursor = Cursors.Hand;
        }

        public PreviewScene Scene { get { return scene; } }

        public double Scale { get { return scale; } }

        public double CenterX { get { return cx; } }

        public double CenterY { get { return cy; } }

        public bool IsAll { get { return atAll; } }

        public void SetScene(PreviewScene s)
        {
            // A null scene is replaced with an empty one, so later code never has to check scene
            // for null.
            scene = s ?? new PreviewScene();
            FitFocus();
        }

        void Fit(double x0, double y0, double x1, double y1)
        {
            double w = ActualWidth, h = ActualHeight;
            // Example: a box spanning 10000 × 5000 mm in an 800 × 600 px canvas gives min(0.08,
            // 0.12) × 0.96 = 0.0768 px per mm. The 0.96 leaves a small margin around the box.
            cx = (x0 + x1) / 2; cy = (y0 + y1) / 2; // exact even before the canvas has size
            // Before layout the size is unusable, so a default scale is set and autoFit stays
            // true; the first real OnRenderSizeChanged then fits again.
            if (w < 8 || h < 8) { autoFit = true; scale = 0.05; return; }
            // Spans are floored at 1 mm, so a point-sized or degenerate box does not divide by
            // zero.
            double spanX = Math.Max(x1 - x0, 1), spanY = Math.Max(y1 - y0, 1);
            // The lower bound keeps the scale positive so later divisions by scale stay finite;
            // the upper one is ZoomBy's 5 px per mm, so a wheel notch never jumps far out.
            scale = Math.Max(1e-5, Math.Min(5.0, Math.Min(w / spanX, h / spanY) * 0.96));
        }

        public void FitFocus()
        {
            atAll = false; autoFit = true;
            // With no focus box, the centre and scale are left as they were and only a redraw
            // happens.
            if (scene.HasFocus) Fit(scene.Fx0, scene.Fy0, scene.Fx1, scene.Fy1);
            Changed();
        }

        public void FitAll()
        {
            atAll = true; autoFit = true;
            if (scene.HasAll) Fit(scene.Ax0, scene.Ay0, scene.Ax1, scene.Ay1);
            else if (scene.HasFocus) Fit(scene.Fx0, scene.Fy0, scene.Fx1, scene.Fy1);
            Changed();
        }

        void Changed()
        {
            InvalidateVisual();
            // The handler is copied to a local first, so an unsubscribe between the check and the
            // call cannot null it.
            var h = ViewChanged;
            if (h != null) h();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // Only a fitted view follows the window size; once the user has zoomed or panned,
            // their view is kept as it is.
            if (autoFit) { if (atAll) FitAll(); else FitFocus(); }
        }

        /// <summary>Zoom about a screen point by <paramref name="factor"/>, keeping that point fixed.</summary>
        public void ZoomBy(double factor, double sx = double.NaN, double sy = double.NaN)
        {
            double w = ActualWidth, h = ActualHeight;
            if (double.IsNaN(sx)) { sx = w / 2; sy = h / 2; }
            // The model point under the cursor is computed first (Y is negated for the Y-up
            // model), and the centre is then solved so that the same point maps to the same pixel
            // at the new scale. Example: w = 800, sx = 600, scale 0.05, cx = 0 gives mx = 4000;
            // with factor 2, cx becomes 4000 − 200 / 0.1 = 2000.
            double mx = (sx - w / 2) / scale + cx, my = -(sy - h / 2) / scale + cy;
            scale = Math.Max(1e-5, Math.Min(5.0, scale * factor));
            cx = mx - (sx - w / 2) / scale; cy = my + (sy - h / 2) / scale;
            autoFit = false; Changed();
        }

        public void PanBy(double dxPx, double dyPx)
        {
            // Dragging right moves the centre left in the model, so the content follows the
            // cursor. Y adds rather than subtracts because the model's Y axis points up.
            cx -= dxPx / scale; cy += dyPx / scale; autoFit = false; Changed();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            var p = e.GetPosition(this);
            // One standard wheel notch (Delta 120) zooms by 1.2, and −120 zooms by 1/1.2.
            // Multi-notch or fine deltas scale by the exponent.
            ZoomBy(Math.Pow(1.2, e.Delta / 120.0), p.X, p.Y);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) { FitFocus(); e.Handled = true; return; }
            // Capturing the mouse keeps move events coming when the cursor leaves the element
            // mid-drag.
            drag = true; last = e.GetPosition(this); CaptureMouse(); e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!drag) return;
            var p = e.GetPosition(this);
            PanBy(p.X - last.X, p.Y - last.Y); last = p;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (drag) { drag = false; ReleaseMouseCapture(); }
        }

        // Capture lost mid-drag (e.g. the window is deactivated) ends the drag too.
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e); drag = false;
        }

        /// <summary>Scale indicator text: "1:N" with a round N, reasonable to the zoom level.</summary>
        public string ScaleText
        {
            get
            {
                // Example: scale 0.05 gives per ≈ 75.6.
                double per = 1.0 / (scale * 0.26458); // mm of model per mm on a nominal sheet
                if (double.IsNaN(per) || double.IsInfinity(per) || per <= 0) return "—";
                // mag keeps two significant digits. Example: per ≈ 3779.5 gives mag = 100 and a
                // result of "1:3800"; per ≈ 75.6 gives mag = 1 and "1:76".
                double mag = Math.Pow(10, Math.Floor(Math.Log10(per)) - 1);
                per = Math.Max(1, Math.Round(per / mag) * mag);
                return "1:" + per.ToString("0", CultureInfo.InvariantCulture);
            }
        }

        static Geometry GeoOf(PItem p)
        {
            // The geometry is built once per item, frozen and cached on the item, so later renders
            // reuse it.
            if (p.Geo != null) return p.Geo;
            // With EvenOdd filling, a ring that lies inside another ring becomes a hole.
            var sg = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = sg.Open())
            {
                if (p.Rings != null)
                    foreach (double[] ring in p.Rings)
                    {
                        // Rings are flat x, y arrays and become closed, filled figures. A trailing
                        // odd value is ignored by the i + 1 bound.
                        c.BeginFigure(new Point(ring[0], ring[1]), true, true);
                        var pts = new List<Point>();
                        for (int i = 2; i + 1 < ring.Length; i += 2) pts.Add(new Point(ring[i], ring[i + 1]));
                        c.PolyLineTo(pts, true, false);
                    }
                if (p.Line != null && p.Line.Length >= 4)
                {
                    // The polyline is an open figure that is not filled, and it needs at least two
                    // points.
                    c.BeginFigure(new Point(p.Line[0], p.Line[1]), false, false);
                    var pts = new List<Point>();
                    for (int i = 2; i + 1 < p.Line.Length; i += 2) pts.Add(new Point(p.Line[i], p.Line[i + 1]));
                    c.PolyLineTo(pts, true, false);
                }
            }
            sg.Freeze();
            p.Geo = sg;
            return sg;
        }

        static Brush Freeze(Brush b) { b.Freeze(); return b; }

        /// <summary>
        /// PixelsPerDip makes the text render sharply at the monitor's DPI.
        /// </summary>
        FormattedText Txt(string s, double size, Brush b)
        {
            return new FormattedText(s, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, Face, size, b,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// box holds the shape's screen centre in X and Y, not its corner. Labels that are always
        /// shown sit inside the top-left of a wide enough box, otherwise just above it. Other
        /// labels are centred. The result is then clamped to stay on the canvas.
        /// </summary>
        void Label(DrawingContext dc, string s, Rect box, bool always, double size, Brush b, double w, double h)
        {
            var ft = Txt(s, size, b);
            // The text is trimmed to one line no wider than the canvas and at most 240 px.
            ft.MaxTextWidth = Math.Max(20, Math.Min(240, w)); ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
            double cx = box.X, cy = box.Y;
            double x, y;
            if (always && box.Width >= ft.Width + 40) { x = cx - box.Width / 2 + 6; y = cy - box.Height / 2 + 5; }
            else if (always) { x = cx - ft.Width / 2; y = cy - box.Height / 2 - ft.Height - 4; }
            else { x = cx - ft.Width / 2; y = cy - ft.Height / 2; }
            x = Math.Max(2, Math.Min(w - ft.Width - 4, x));
            y = Math.Max(2, Math.Min(h - ft.Height - 4, y));
            dc.DrawRectangle(LabelBack, null, new Rect(x - 2, y - 1, ft.Width + 4, ft.Height + 2));
            dc.DrawText(ft, new Point(x, y));
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRectangle(Back, null, new Rect(0, 0, w, h));
            if (w < 8 || h < 8) return;
            // Any exception from drawing is swallowed, leaving only the background and whatever
            // was drawn before it.
            try { Draw(dc, w, h); } catch (Exception) { /* a bad geometry must not kill the window */ }
        }

        void Draw(DrawingContext dc, double w, double h)
        {
            // An empty scene shows a centred message: the scene's Message, or a default prompt
            // when that is empty.
            if (scene.Items.Count == 0 && !scene.HasPoint)
            {
                var msg = Txt(string.IsNullOrEmpty(scene.Message) ? "Выберите замечание в таблице." : scene.Message,
                    13, Light);
                msg.MaxTextWidth = Math.Max(40, w - 40); msg.TextAlignment = TextAlignment.Center;
                dc.DrawText(msg, new Point(20, Math.Max(10, h / 2 - msg.Height / 2)));
                return;
            }
            // The model has Y up; the window has Y down.
            double left = w / 2 - cx * scale, top = h / 2 + cy * scale;
            // This is the screen rectangle converted back to model coordinates, used to skip items
            // whose boxes lie fully outside it.
            double mx0 = (0 - left) / scale, mx1 = (w - left) / scale; // visible model X range
            double my1 = (top - 0) / scale, my0 = (top - h) / scale;
            var labels = new List<KeyValuePair<PItem, Rect>>();
            // This matrix maps a model point (x, y) to (x·scale + left, top − y·scale), the same
            // mapping used later for labels and the marker.
            dc.PushTransform(new MatrixTransform(new Matrix(scale, 0, 0, -scale, left, top)));
            foreach (PItem p in scene.Items)
            {
                // Items without a bounding box are never culled.
                if (p.HasBox && (p.X1 < mx0 || p.X0 > mx1 || p.Y1 < my0 || p.Y0 > my1)) continue; // off-screen
                Color fill, stroke; double sw; bool dash;
                PreviewScene.Style(p.Role, out fill, out stroke, out sw, out dash);
                // Polylines are never filled, even when their style has a fill colour.
                Brush b = fill.A == 0 || p.Line != null ? null : new SolidColorBrush(fill);
                // The width is divided by scale so that, after the transform, strokes stay sw
                // pixels wide at any zoom. The dash lengths are multiples of that width.
                var pen = new Pen(new SolidColorBrush(stroke), sw / scale)
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                if (dash) pen.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
                dc.DrawGeometry(b, pen, GeoOf(p));
                if (p.Rings != null && p.Label.Length > 0 && p.HasBox) // label box: screen centre of the shape and its screen size
                    labels.Add(new KeyValuePair<PItem, Rect>(p,
                        new Rect((p.X0 + p.X1) / 2 * scale + left, (top - (p.Y0 + p.Y1) / 2 * scale), (p.X1 - p.X0) * scale, (p.Y1 - p.Y0) * scale)));
            }
            dc.Pop();
            // Labels and the point marker last, in screen space (constant size).
            int drawn = 0;
            foreach (var kv in labels)
            {
                // Unless a label must always show, it is skipped when the shape is under 44 × 22
                // px on screen. No more than 300 labels are drawn per frame.
                if (!kv.Key.LabelAlways && (kv.Value.Width < 44 || kv.Value.Height < 22)) continue; // too small to carry text
                if (++drawn > 300) break;
                Label(dc, kv.Key.Label, kv.Value, kv.Key.LabelAlways, kv.Key.LabelAlways ? 12 : 10.5, Light, w, h);
            }

            if (scene.HasPoint)
            {
                double px = scene.Px * scale + left, py = top - scene.Py * scale;
                // The ring grows with zoom at 700 model units of radius but never shrinks below 14
                // px. A wide white pen is drawn under the coloured one as a halo.
                double r = Math.Max(14, 700 * scale);
                var col = new SolidColorBrush(PreviewScene.MarkerColor);
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), 6), new Point(px, py), r, r);
                dc.DrawEllipse(null, new Pen(col, 3.5), new Point(px, py), r, r);
                var t = new Pen(col, 2.5);
                // Four short ticks point outward from the ring along the axes, in a band 3 to 11
                // px beyond it.
                foreach (var d in new[] { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) })
                    dc.DrawLine(t, new Point(px + d.X * (r + 3), py + d.Y * (r + 3)), new Point(px + d.X * (r + 11), py + d.Y * (r + 11)));
            }
            // Bottom-left honesty bar: a round metric scale of known length in mm and px.
            double[] nice = { 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000 };
            // The first round length at least 60 px long is picked. Example: at scale 0.05, 1000
            // mm is only 50 px, so 2000 mm (100 px) is used and labelled "2 м". When no entry
            // reaches 60 px, FirstOrDefault returns 0 and the bar is skipped.
            double mmLen = System.Linq.Enumerable.FirstOrDefault(nice, v => v * scale >= 60);
            if (mmLen > 0 && mmLen * scale < w - 30)
            {
                double bx = 14, by = h - 16, len = mmLen * scale;
                var pen = new Pen(Light, 2);
                // The background box allows 44 px beyond the bar's length so that the text has
                // room.
                dc.DrawRectangle(LabelBack, null, new Rect(bx - 6, by - 22, len + 12 + 44, 34));
                dc.DrawLine(pen, new Point(bx, by), new Point(bx + len, by));
                dc.DrawLine(pen, new Point(bx, by - 4), new Point(bx, by + 4));
                dc.DrawLine(pen, new Point(bx + len, by - 4), new Point(bx + len, by + 4));
                string txt = mmLen >= 1000 ? (mmLen / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " м"
                    : mmLen.ToString("0", CultureInfo.InvariantCulture) + " мм";
                var ft = Txt(txt, 11, Light);
                dc.DrawText(ft, new Point(bx, by - 20));
            }
            // Overlay note.
            if (!string.IsNullOrEmpty(scene.Message) && scene.Items.Count > 0)
            {
                // The note appears as a two-line overlay only when items exist. An empty scene
                // already shows Message centred.
                var ft = Txt(scene.Message, 11, Light); ft.MaxTextWidth = Math.Max(40, w - 20); ft.MaxLineCount = 2;
                dc.DrawRectangle(LabelBack, null, new Rect(4, 4, ft.Width + 8, ft.Height + 4));
                dc.DrawText(ft, new Point(8, 6));
            }
        }
    }
}
