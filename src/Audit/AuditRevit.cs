/*
 * Turns closed boundary loops in millimetre coordinates into region snapshots, and from them
 * answers containment, distance, interior-point and overlap-area queries. AuRegion.Build cleans
 * each loop with AuditGeom, orients it counter-clockwise, sorts the loops by area and gives each a
 * nesting depth. Depth parity then marks a ring as outer or hole, both for even-odd containment
 * and for the signed sums in AuditGeom.IntersectArea. That function splits each ring into
 * ear-clipped triangles and clips every triangle pair. AuditRevitHost wraps each check,
 * navigation, selection and cleanup request in an action posted to an ApiQueue, and each action
 * first checks that the window and document are still usable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace XmlAgrZones.Audit
{
    // ----- Immutable geometry of one boundary loop ----------------------------------------------------
    public sealed class RingGeo
    {
        /// <summary>
        /// Interleaved pairs x0,y0,x1,y1,…; Build reverses any loop with negative area, so every
        /// stored ring runs counter-clockwise.
        /// </summary>
        public double[] Xy;             // 2D coordinates, shoelace-positive
        public double   AreaMm2;       // |signed area| in mm^2
        public int      Depth;         // enclosing-ring count among region siblings → outer(even)/hole(odd)
        /// <summary>
        /// Bounding box filled in Build and used for cheap rejection before exact tests.
        /// </summary>
        public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// Triangulation cache filled on first read of Tris.
        /// </summary>
        int[] _tris;

        /// <summary>
        /// Depth 0 gives +1 (outer), depth 1 gives −1 (hole), and an island inside a hole has depth
        /// 2, giving +1 again.
        /// </summary>
        public int Sign { get { return (Depth % 2 == 0) ? 1 : -1; } }
        public int Count { get { return Xy.Length / 2; } }
        /// <summary>
        /// Computed once and cached, so Xy must not be replaced afterwards. Triangulate relies on
        /// the counter-clockwise order that Build guarantees.
        /// </summary>
        public int[] Tris { get { return _tris ?? (_tris = AuditGeom.Triangulate(Xy)); } }
    }

    // ----- Immutable snapshot of a (possibly multi-loop with holes) boundary set ----------------------
    public sealed class AuRegion
    {
        public readonly List<RingGeo> Rings = new List<RingGeo>();
        /// <summary>
        /// Starts inverted so the first ring sets every bound. An empty region keeps the inverted
        /// box, so Contains and NearBox return false for it.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

        /// <summary>
        /// False when no loop survived cleaning and the 1 mm² area cut.
        /// </summary>
        public bool Valid { get { return Rings.Count > 0; } }
        /// <summary>
        /// Signed sum converted from mm² to m². For example, an outer ring of 1e8 mm² holding one
        /// hole of 2e7 mm² gives (1e8 − 2e7) / 1e6 = 80.
        /// </summary>
        public double AreaM2 { get { double a = 0; foreach (var r in Rings) a += r.Sign * r.AreaMm2; return a / 1e6; } }

        // loops: closed-loop coordinates; any number of loops is accepted
        public static AuRegion Build(IList<Ring> loops)
        {
            var reg = new AuRegion();
            // A null list yields an empty, invalid region rather than an exception.
            if (loops == null) return reg;

            var outs = new List<RingGeo>();
            foreach (var lp in loops)
            {
                if (lp == null || lp.Xy == null) continue;
                var cleaned = AuditGeom.Clean(lp.Xy);
                if (cleaned == null) continue;                // fewer than 3 vertices, drop
                double s = AuditGeom.SignedArea(cleaned);
                // Negative area means clockwise order; reversing makes s positive and gives the
                // counter-clockwise order the triangulator needs.
                if (s < 0) { cleaned = AuditGeom.Reverse(cleaned); s = -s; }
                // Loops smaller than 1 mm² are dropped as slivers.
                if (s < 1.0) continue;                         // mm²
                var r = new RingGeo { Xy = cleaned, AreaMm2 = s };
                r.MinX = double.MaxValue; r.MinY = double.MaxValue; r.MaxX = double.MinValue; r.MaxY = double.MinValue;
                for (int i = 0; i < cleaned.Length; i += 2)
                {
                    if (cleaned[i] < r.MinX) r.MinX = cleaned[i];
                    if (cleaned[i] > r.MaxX) r.MaxX = cleaned[i];
                    if (cleaned[i + 1] < r.MinY) r.MinY = cleaned[i + 1];
                    if (cleaned[i + 1] > r.MaxY) r.MaxY = cleaned[i + 1];
                }
                outs.Add(r);
            }
            // Largest first, so any ring that can contain ring i comes before it, and the depth
            // loop only looks at j < i.
            outs.Sort((p, q) => q.AreaMm2.CompareTo(p.AreaMm2));

            // depth = number of larger rings that contain an interior point of this ring
            for (int i = 0; i < outs.Count; i++)
            {
                // ScanInterior expects a list of rings, so the single ring is wrapped.
                var mr = new List<double[]>(); mr.Add(outs[i].Xy);
                double mx, my;
                int midCount = 0;
                // If no interior point is found, midCount stays 0 and the ring counts as outer.
                if (AuditGeom.ScanInterior(mr, outs[i].MinY, outs[i].MaxY, out mx, out my))
                {
                    for (int j = 0; j < i; j++)
                    {
                        var outer = outs[j];
                        // Bounding-box reject before the exact crossing test.
                        if (mx < outer.MinX || mx > outer.MaxX || my < outer.MinY || my > outer.MaxY) continue;
                        if (AuditGeom.PointInRing(mx, my, outer.Xy)) midCount++;
                    }
                }
                // For example, a hole inside one outer ring gets depth 1, and an island inside
                // that hole gets depth 2.
                outs[i].Depth = midCount;
            }
            // Rings are kept in descending-area order while their boxes are merged into the region
            // box.
            foreach (var r in outs)
            {
                reg.Rings.Add(r);
                if (r.MinX < reg.MinX) reg.MinX = r.MinX;
                if (r.MaxX > reg.MaxX) reg.MaxX = r.MaxX;
                if (r.MinY < reg.MinY) reg.MinY = r.MinY;
                if (r.MaxY > reg.MaxY) reg.MaxY = r.MaxY;
            }
            return reg;
        }

        // Even-odd containment — robust where winding differs around an inner hole.
        public bool Contains(double x, double y)
        {
            if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;
            bool inside = false;
            foreach (var r in Rings)
            {
                if (x < r.MinX || x > r.MaxX || y < r.MinY || y > r.MaxY) continue;
                // Each ring containing the point flips the flag. A point in a hole lies in the
                // outer ring and in the hole, flips twice and ends outside. This does not depend
                // on Depth or ring orientation.
                if (AuditGeom.PointInRing(x, y, r.Xy)) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Nearest point over every edge of every ring, holes included. For an empty region it
        /// returns double.MaxValue and leaves cx, cy at the query point.
        /// </summary>
        public double DistToBoundary(double x, double y, out double cx, out double cy)
        {
            double best = double.MaxValue; cx = x; cy = y;
            foreach (var r in Rings)
            {
                double hx, hy;
                double d = AuditGeom.DistToRing(x, y, r.Xy, out hx, out hy);
                if (d < best) { best = d; cx = hx; cy = hy; }
            }
            return best;
        }

        /// <summary>
        /// Box test with the region box grown by d on every side.
        /// </summary>
        public bool NearBox(double x, double y, double d) { return x >= MinX - d && x <= MaxX + d && y >= MinY - d && y <= MaxY + d; }

        // Point inside the region on its widest scanline; box centre if none is found.
        public void InteriorPoint(out double x, out double y)
        {
            // Hole rings are passed too, so their crossings split the scan spans and the chosen
            // point avoids holes.
            var rings = new List<double[]>();
            foreach (var r in Rings) rings.Add(r.Xy);
            // The fallback box centre is not checked and can lie in a hole or a concave notch.
            if (!AuditGeom.ScanInterior(rings, MinY, MaxY, out x, out y)) { x = (MinX + MaxX) / 2; y = (MinY + MaxY) / 2; }
        }
    }

    // ----- Geometry helpers ---------------------------------------------------------------------------
    public static class AuditGeom
    {
        const double EpsLen = 1e-6;

        /// <summary>
        /// Shoelace formula; it is positive for counter-clockwise order with y up. The square
        /// (0,0),(1,0),(1,1),(0,1) gives +1.
        /// </summary>
        public static double SignedArea(double[] xy)
        {
            int n = xy.Length / 2; double s = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                s += xy[2 * i] * xy[2 * j + 1] - xy[2 * j] * xy[2 * i + 1];
            }
            return s / 2.0;
        }

        /// <summary>
        /// Returns a new array in reverse vertex order, which flips the sign of SignedArea.
        /// </summary>
        public static double[] Reverse(double[] xy)
        {
            int n = xy.Length / 2; var outXy = new double[xy.Length];
            for (int i = 0; i < n; i++) { outXy[2 * i] = xy[2 * (n - 1 - i)]; outXy[2 * i + 1] = xy[2 * (n - 1 - i) + 1]; }
            return outXy;
        }

        // Drop consecutive duplicates, closing vertex and collinear triples; null if < 3 vertices remain.
        public static double[] Clean(double[] xy)
        {
            var pts = new List<double[]>();
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                // NaN vertices are skipped. A trailing odd value is ignored because the loop needs
                // i + 1 < Length.
                if (double.IsNaN(xy[i]) || double.IsNaN(xy[i + 1])) continue;
                if (pts.Count > 0)
                {
                    var p = pts[pts.Count - 1];
                    // Tolerance is 1e-4 in coordinate units, applied per axis.
                    if (Math.Abs(p[0] - xy[i]) < 1e-4 && Math.Abs(p[1] - xy[i + 1]) < 1e-4) continue;
                }
                pts.Add(new double[] { xy[i], xy[i + 1] });
            }
            // Removes trailing copies of the first vertex, so a loop given with an explicit
            // closing point is stored open.
            while (pts.Count > 1 && Math.Abs(pts[0][0] - pts[pts.Count - 1][0]) < 1e-4 && Math.Abs(pts[0][1] - pts[pts.Count - 1][1]) < 1e-4)
                pts.RemoveAt(pts.Count - 1);
            bool changed = true;
            // Passes repeat until nothing is removed, because dropping one vertex can make its
            // neighbours collinear.
            while (changed && pts.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                {
                    var p = pts[(i + pts.Count - 1) % pts.Count]; var c = pts[i]; var n = pts[(i + 1) % pts.Count];
                    double v1x = c[0] - p[0], v1y = c[1] - p[1], v2x = n[0] - c[0], v2y = n[1] - c[1];
                    double crs = v1x * v2y - v1y * v2x;
                    double denom = Math.Sqrt(v1x * v1x + v1y * v1y) * Math.Sqrt(v2x * v2x + v2y * v2y);
                    // Removes vertices next to a near-zero-length edge, and vertices whose turn
                    // sine is at most 1e-9. Since only the cross product is tested, a 180° spike
                    // is also removed. Stepping i back re-tests the vertex that moved into this
                    // slot.
                    if (denom < EpsLen || Math.Abs(crs) <= 1e-9 * denom) { pts.RemoveAt(i); i--; changed = true; }
                }
            }
            if (pts.Count < 3) return null;
            var outXy = new double[pts.Count * 2];
            for (int i = 0; i < pts.Count; i++) { outXy[2 * i] = pts[i][0]; outXy[2 * i + 1] = pts[i][1]; }
            return outXy;
        }

        // Even-odd crossing count.
        public static bool PointInRing(double x, double y, double[] xy)
        {
            // Casts a ray toward +x. The half-open test (yi > y) != (yj > y) counts a vertex lying
            // on the ray only once, and it guarantees yj ≠ yi before the division.
            int n = xy.Length / 2; bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = xy[2 * i], yi = xy[2 * i + 1], xj = xy[2 * j], yj = xy[2 * j + 1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        public static double DistToSeg(double px, double py, double ax, double ay, double bx, double by, out double cx, out double cy)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            // A degenerate segment (squared length under 1e-12) returns endpoint a.
            double t = l2 < 1e-12 ? 0 : ((px - ax) * dx + (py - ay) * dy) / l2;
            // Clamping t to [0,1] makes the nearest point an endpoint when the projection falls
            // outside the segment.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            cx = ax + t * dx; cy = ay + t * dy;
            double ex = px - cx, ey = py - cy; return Math.Sqrt(ex * ex + ey * ey);
        }

        public static double DistToRing(double px, double py, double[] xy, out double cx, out double cy)
        {
            // The modulo includes the closing edge from the last vertex back to the first.
            int n = xy.Length / 2; double best = double.MaxValue; cx = px; cy = py;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double hx, hy;
                double d = DistToSeg(px, py, xy[2 * i], xy[2 * i + 1], xy[2 * j], xy[2 * j + 1], out hx, out hy);
                if (d < best) { best = d; cx = hx; cy = hy; }
            }
            return best;
        }

        public static double Perimeter(double[] xy)
        {
            // Includes the closing edge; the ring is stored open.
            int n = xy.Length / 2; double s = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n; double dx = xy[2 * j] - xy[2 * i], dy = xy[2 * j + 1] - xy[2 * i + 1];
                s += Math.Sqrt(dx * dx + dy * dy);
            }
            return s;
        }

        // Widest interior scanline, tried at several off-centre heights as well.
        public static bool ScanInterior(IList<double[]> rings, double minY, double maxY, out double x, out double y)
        {
            x = 0; y = 0; double best = -1; bool have = false;
            // Heights are fractions of the box height tried in this order, starting at the middle
            // and moving outward.
            double[] frac = { 0.5, 0.37, 0.63, 0.25, 0.75, 0.12, 0.88 };
            double h = maxY - minY;
            var xs = new List<double>();
            foreach (double f in frac)
            {
                // Raises each line by 0.0001 of the height above the exact fraction, so it avoids
                // vertices and horizontal edges lying exactly at that fraction.
                double yy = minY + h * f + h * 0.0001; xs.Clear();
                foreach (var r in rings)
                {
                    int n = r.Length / 2;
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        double yi = r[2 * i + 1], yj = r[2 * j + 1];
                        // Collects the x of every edge crossing from every ring, holes included.
                        if ((yi > yy) != (yj > yy)) xs.Add(r[2 * i] + (yy - yi) * (r[2 * j] - r[2 * i]) / (yj - yi));
                    }
                }
                xs.Sort();
                // Under the even-odd rule, sorted crossings pair up as inside spans [x0,x1],
                // [x2,x3], …; the widest span's midpoint is kept.
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    double span = xs[k + 1] - xs[k];
                    if (span > best) { best = span; x = (xs[k] + xs[k + 1]) / 2; y = yy; have = true; }
                }
                // Stops early only after the middle line, and only if its best span exceeds 20% of
                // the height. With h = 10, a span of 3 stops; a span of 1.5 goes on through all
                // seven heights.
                if (have && best > 0 && f == 0.5 && best > h * 0.2) break;
            }
            // False when no positive span is found, for example when every line misses the rings.
            return have && best > 0;
        }

        // ----- Polygon triangulation -----------------------------------------------------------------------

        public static int[] Triangulate(double[] xy)
        {
            int n = xy.Length / 2;
            var o = new List<int>();
            if (n < 3) return new int[0];

            // ear clipping of a simple CCW polygon → triangle index triples
            var prev = new int[n];
            var next = new int[n];
            for (int i = 0; i < n; i++) { prev[i] = (i + n - 1) % n; next[i] = (i + 1) % n; }
            var reflex = new bool[n];
            // Collinear corners count as reflex, so they are never clipped as ears.
            for (int i = 0; i < n; i++) reflex[i] = Cross3(xy, prev[i], i, next[i]) <= 1e-9;
            int m = n; int idx = 0;
            // Each clip removes one vertex, so at most n − 2 triangles are produced.
            while (m > 3)
            {
                // The guard limits the search to one lap over the m remaining vertices.
                int guard = 0; bool clipped = false; int start = idx;
                while (guard < m)
                {
                    if (!reflex[idx])
                    {
                        int a = prev[idx], c = next[idx];
                        bool inside = true;
                        int v = next[c];
                        // Only reflex vertices outside the candidate triangle are tested; for a
                        // simple polygon, only a reflex vertex can lie inside an ear.
                        while (v != a)
                        {
                            if (reflex[v] && InTri(xy, a, idx, c, v)) { inside = false; break; }
                            v = next[v];
                        }
                        if (inside)
                        {
                            // Triangles are emitted as (prev, ear, next), which keeps the
                            // counter-clockwise order.
                            o.Add(a); o.Add(idx); o.Add(c);
                            next[a] = c; prev[c] = a;
                            // Clipping changes the angle only at the two neighbours, so only their
                            // reflex flags are recomputed.
                            reflex[a] = Cross3(xy, prev[a], a, next[a]) <= 1e-9;
                            reflex[c] = Cross3(xy, prev[c], c, next[c]) <= 1e-9;
                            m--; idx = a; clipped = true; break;
                        }
                    }
                    guard++; idx = next[idx];
                }
                // No ear was found in a full lap, so the start vertex is removed anyway. Its
                // triangle is kept only if it is counter-clockwise, so some area can be lost on
                // degenerate input.
                if (!clipped)
                {   // robustness: force one ear to avoid infinite loop on near-degenerate polygons
                    int a = prev[start], c = next[start];
                    if (Cross3(xy, a, start, c) > 1e-9) { o.Add(a); o.Add(start); o.Add(c); }
                    next[a] = c; prev[c] = a;
                    reflex[a] = Cross3(xy, prev[a], a, next[a]) <= 1e-9;
                    reflex[c] = Cross3(xy, prev[c], c, next[c]) <= 1e-9;
                    m--; idx = a;
                }
            }
            // The last three vertices; they are skipped when collinear or clockwise.
            if (m == 3)
            {
                int a = idx, b = next[idx], c = next[b];
                if (Cross3(xy, a, b, c) > 1e-9) { o.Add(a); o.Add(b); o.Add(c); }
            }
            return o.ToArray();
        }

        /// <summary>
        /// Twice the signed area of triangle a,b,c; positive when c lies left of a→b.
        /// </summary>
        static double Cross3(double[] xy, int a, int b, int c)
        {
            return (xy[2 * b] - xy[2 * a]) * (xy[2 * c + 1] - xy[2 * a + 1]) - (xy[2 * b + 1] - xy[2 * a + 1]) * (xy[2 * c] - xy[2 * a]);
        }

        static bool InTri(double[] xy, int a, int b, int c, int p)
        {
            // A vertex coinciding with a corner does not block the ear, so repeated coordinates
            // (such as a pinch point) do not stall clipping.
            if ((xy[2 * p] == xy[2 * a] && xy[2 * p + 1] == xy[2 * a + 1]) ||
                (xy[2 * p] == xy[2 * b] && xy[2 * p + 1] == xy[2 * b + 1]) ||
                (xy[2 * p] == xy[2 * c] && xy[2 * p + 1] == xy[2 * c + 1])) return false;
            double d1 = Cross3(xy, a, b, p), d2 = Cross3(xy, b, c, p), d3 = Cross3(xy, c, a, p);
            // Inclusive with a small tolerance, so a reflex vertex on an edge of the triangle
            // blocks the ear.
            return d1 >= -1e-9 && d2 >= -1e-9 && d3 >= -1e-9;
        }

        // ----- Area of (A ∩ B) in m², triangle against triangle -------------------------------------------

        const int MaxSubVerts = 7;    // cap on vertices of a clipped polygon

        /// <summary>
        /// Returns the overlap area in m². cx, cy is the centroid of the largest single
        /// outer-by-outer clipped piece, not of the whole overlap, and stays 0,0 when there is
        /// none.
        /// </summary>
        public static double IntersectArea(AuRegion a, AuRegion b, out double cx, out double cy)
        {
            cx = cy = 0;
            if (a == null || b == null || !a.Valid || !b.Valid) return 0;
            // Boxes that only touch count as disjoint and give 0.
            if (a.MaxX <= b.MinX || b.MaxX <= a.MinX || a.MaxY <= b.MinY || b.MaxY <= a.MinY) return 0;
            double signedSum = 0, best = 0;
            foreach (var ra in a.Rings)
            {
                foreach (var rb in b.Rings)
                {
                    if (ra.MaxX <= rb.MinX || rb.MaxX <= ra.MinX || ra.MaxY <= rb.MinY || rb.MaxY <= ra.MinY) continue;
                    // Applies inclusion–exclusion: (Ao − Ah) ∩ (Bo − Bh) = Ao∩Bo − Ao∩Bh − Ah∩Bo +
                    // Ah∩Bh. For example, two equal 1e8 mm² squares, one with a 1e6 mm² hole, give
                    // (1e8 − 1e6) / 1e6 = 99.
                    int sn = ra.Sign * rb.Sign;
                    var ta = ra.Tris; var tb = rb.Tris;
                    for (int i = 0; i < ta.Length; i += 3)
                    {
                        // Bounding box of triangle i, first tested against ring rb's box, then
                        // against each triangle of rb.
                        double minX = Math.Min(ra.Xy[2 * ta[i]], Math.Min(ra.Xy[2 * ta[i + 1]], ra.Xy[2 * ta[i + 2]]));
                        double maxX = Math.Max(ra.Xy[2 * ta[i]], Math.Max(ra.Xy[2 * ta[i + 1]], ra.Xy[2 * ta[i + 2]]));
                        double minY = Math.Min(ra.Xy[2 * ta[i] + 1], Math.Min(ra.Xy[2 * ta[i + 1] + 1], ra.Xy[2 * ta[i + 2] + 1]));
                        double maxY = Math.Max(ra.Xy[2 * ta[i] + 1], Math.Max(ra.Xy[2 * ta[i + 1] + 1], ra.Xy[2 * ta[i + 2] + 1]));
                        if (maxX <= rb.MinX || minX >= rb.MaxX || maxY <= rb.MinY || minY >= rb.MaxY) continue;
                        for (int j = 0; j < tb.Length; j += 3)
                        {
                            double jMinX = Math.Min(rb.Xy[2 * tb[j]], Math.Min(rb.Xy[2 * tb[j + 1]], rb.Xy[2 * tb[j + 2]]));
                            if (Math.Max(rb.Xy[2 * tb[j]], Math.Max(rb.Xy[2 * tb[j + 1]], rb.Xy[2 * tb[j + 2]])) <= minX || jMinX >= maxX) continue;
                            double jMinY = Math.Min(rb.Xy[2 * tb[j] + 1], Math.Min(rb.Xy[2 * tb[j + 1] + 1], rb.Xy[2 * tb[j + 2] + 1]));
                            if (Math.Max(rb.Xy[2 * tb[j] + 1], Math.Max(rb.Xy[2 * tb[j + 1] + 1], rb.Xy[2 * tb[j + 2] + 1])) <= minY || jMinY >= maxY) continue;
                            double tx, ty;
                            double t = TriTri(ra.Xy, ta[i], ta[i + 1], ta[i + 2], rb.Xy, tb[j], tb[j + 1], tb[j + 2], out tx, out ty);
                            if (t <= 0) continue;
                            signedSum += sn * t;
                            // Only outer-by-outer pieces can set the reported centroid.
                            if (ra.Sign > 0 && rb.Sign > 0 && t > best) { best = t; cx = tx; cy = ty; }
                        }
                    }
                }
            }
            // Small negative totals caused by rounding are clamped to 0.
            return Math.Max(0, signedSum) / 1e6;
        }

        // Sutherland–Hodgman: clamp the subject to the clip triangle's interior half-planes, CCW-normalised.
        static double TriTri(double[] A, int a0, int a1, int a2, double[] B, int b0, int b1, int b2, out double cx, out double cy)
        {
            // Clips triangle A by each half-plane of triangle B and returns the area of what
            // remains, with its centroid in cx, cy.
            cx = cy = 0;
            // Buffers hold 8 vertices and m is capped at 7, so writes stay in range. A triangle
            // clipped by three half-planes has at most 6 vertices.
            var cur = new double[16]; var next = new double[16];
            cur[0] = A[2 * a0]; cur[1] = A[2 * a0 + 1]; cur[2] = A[2 * a1]; cur[3] = A[2 * a1 + 1]; cur[4] = A[2 * a2]; cur[5] = A[2 * a2 + 1];
            int ln = 3;
            var bi = new int[] { b0, b1, b2 };
            for (int k = 0; k < 3 && ln > 0; k++)
            {
                double ex = B[2 * bi[k]], ey = B[2 * bi[k] + 1], nx = B[2 * bi[(k + 1) % 3]], ny = B[2 * bi[(k + 1) % 3] + 1];
                double dx = nx - ex, dy = ny - ey;
                int m = 0;
                for (int i = 0; i < ln; i++)
                {
                    int j = (i + 1) % ln;
                    double px = cur[2 * i], py = cur[2 * i + 1], qx = cur[2 * j], qy = cur[2 * j + 1];
                    // A non-negative cross product means the point lies left of the clip edge,
                    // which is inside for a counter-clockwise clip triangle.
                    double dp = dx * (py - ey) - dy * (px - ex), dq = dx * (qy - ey) - dy * (qx - ex);
                    bool pin = dp >= 0, qin = dq >= 0;
                    if (pin && m < MaxSubVerts) { next[2 * m] = px; next[2 * m + 1] = py; m++; }
                    if (pin != qin)
                    {
                        // The signs of dp and dq differ here, so dp − dq is non-zero and s lies in
                        // [0,1].
                        double s = dp / (dp - dq);
                        if (m < MaxSubVerts) { next[2 * m] = px + s * (qx - px); next[2 * m + 1] = py + s * (qy - py); m++; }
                    }
                }
                // Buffers are swapped so that the output of this edge feeds the next one.
                var tmp = cur; cur = next; next = tmp; ln = m;
            }
            if (ln < 3) return 0;
            double sum = 0, sx = 0, sy = 0;
            for (int i = 0; i < ln; i++)
            {
                int j = (i + 1) % ln; double cr = cur[2 * i] * cur[2 * j + 1] - cur[2 * j] * cur[2 * i + 1];
                sum += cr; sx += (cur[2 * i] + cur[2 * j]) * cr; sy += (cur[2 * i + 1] + cur[2 * j + 1]) * cr;
            }
            sum /= 2;
            // Pieces of at most EpsLen mm² are treated as no overlap and leave cx, cy at 0.
            if (sum <= EpsLen) return 0;
            // Standard polygon centroid from the accumulated shoelace terms.
            cx = sx / (6 * sum); cy = sy / (6 * sum);
            return sum;
        }
    }

    // ----- Revit host: all API access happens inside the Revit API context (ApiQueue) -----------------
    public class AuditRevitHost : IAuditHost
    {
        readonly ApiQueue api;
        /// <summary>
        /// Replaced on each Run; Show and SelectIds act on the document the last check used.
        /// </summary>
        Document doc;                       // document the current check ran on

        public AuditRevitHost(ApiQueue q, Document d) { api = q; doc = d; }

        public void Run(AuditWindow ui)
        {
            // The whole check runs inside the posted action, so nothing here touches the model
            // directly.
            api.Post("run", app =>
            {
                try
                {
                    // The window may have closed while the action waited in the queue.
                    if (ui.IsClosed) return;
                    var uidoc = app.ActiveUIDocument;
                    // With no open project, or when a family document is active, the run ends with
                    // a status message and no analysis.
                    if (uidoc == null || uidoc.Document.IsFamilyDocument)
                    {
                        ui.EndRun();
                        ui.Status("Откройте проект Revit и нажмите «Проверить».", -1);
                        return;
                    }
                    doc = uidoc.Document;
                    ui.Status("Сбор данных модели…", 5);
                    ZonesWindow.DoEvents();
                    List<string> notes;
                    // The progress callback throws OperationCanceledException once the window
                    // closes. This aborts Collect, and the exception is caught silently below.
                    var inp = AuditCollect.Collect(doc, ui.Cfg, out notes, (s, p) =>
                    {
                        if (ui.IsClosed) throw new OperationCanceledException();
                        ui.Status(s, p); ZonesWindow.DoEvents();
                    }, uidoc.ActiveView);
                    ui.Analyze(inp, notes);
                }
                catch (OperationCanceledException) { /* closed */ }
                catch (Exception ex) { ui.Fail(ex); }
            });
        }

        public void Show(AuditWindow ui, Issue it, double x0, double y0, double x1, double y1, List<long> ids, double[] marker, string ok)
        {
            // Captured before posting, so a later Run cannot change which document this request
            // checks.
            var d = doc;
            api.Post("nav", app =>
            {
                try
                {
                    if (ui.IsClosed) return;
                    // Navigation goes ahead only if the captured document is still valid and is
                    // the active one.
                    if (d == null || !d.IsValidObject || app.ActiveUIDocument == null || !app.ActiveUIDocument.Document.Equals(d))
                        { ui.Status("Документ закрыт или не активен.", -1); return; }
                    long view; string note;
                    // FindView returns −1 when no suitable view exists; its note is appended to
                    // the success text.
                    view = FindView(app, d, it, out note);
                    string err = ZoneNav.Show(app, d, view, x0, y0, x1, y1, ids, marker, this);
                    // A non-null error from ZoneNav.Show replaces the success text ok.
                    ui.Status(err ?? (ok + (note == null ? "" : " " + note)), -1);
                }
                catch (Exception ex) { ui.Status("Не удалось показать: " + ex.Message, -1); }
            });
        }

        public void SelectIds(AuditWindow ui, List<long> ids)
        {
            var d = doc;
            // Shown right away, before the posted action runs.
            ui.Status("Выделение элементов: " + ids.Count + "…", -1);
            api.Post("sel", app =>
            {
                try
                {
                    if (ui.IsClosed) return;
                    if (d == null || !d.IsValidObject) { ui.Status("Документ закрыт или не активен.", -1); return; }
                    var uidoc = app.ActiveUIDocument;
                    if (uidoc == null || !uidoc.Document.Equals(d))
                        { ui.Status("Документ закрыт или не активен: перейдите в проект «" + d.Title + "» — проверка делалась в нём.", -1); return; }
                    var found = new List<ElementId>();
                    // Ids whose elements no longer exist are dropped; the shortfall is reported in
                    // the status.
                    foreach (long id in ids) { var e = d.GetElement(Rvt.EId(id)); if (e != null) found.Add(Rvt.EId(id)); }
                    uidoc.Selection.SetElementIds(found);
                    ui.Status("Выделено в модели: " + found.Count + (found.Count < ids.Count ? " (остальных элементов уже нет в модели)" : "") + ".", -1);
                }
                catch (Exception ex) { ui.Status("Не удалось выделить: " + ex.Message, -1); }
            });
        }

        public void Closed()
        {
            api.Post("mark", app =>
            {
                // The finally block disposes and clears api.Event even when Marker.Clear throws;
                // exceptions from Dispose are swallowed.
                try { Marker.Clear(app, this); }
                finally { try { api.Event?.Dispose(); } catch (Exception) { } api.Event = null; }
            });
        }

        static long PhaseOf(Element e)
        {
            // Reads the element id in the built-in parameter with that integer value; returns −1
            // when the parameter is absent or any exception occurs.
            try { var p = e.get_Parameter((BuiltInParameter)(-1012113)); return p == null ? -1 : Rvt.Id(p.AsElementId()); }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Picks a view id for an issue. Rooms use ZoneCollect.RoomView. Other issues use the area
        /// scheme (from the element, or by name) with ZoneCollect.AreaView, then fall back to
        /// RoomView with a note. Returns −1 when nothing is found.
        /// </summary>
        static long FindView(UIApplication app, Document doc, Issue it, out string note)
        {
            note = null;
            // The current active view is passed on to the view lookups.
            var keep = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.ActiveView;
            var el = it.ElemId > 0 ? doc.GetElement(Rvt.EId(it.ElemId)) : null;
            // The element's level wins when it is positive; otherwise the issue's LevelId is used.
            long level = el != null && Rvt.Id(el.LevelId) > 0 ? Rvt.Id(el.LevelId) : it.LevelId;
            if (it.IsRoom || el is Room)
            {
                var pl = ZoneCollect.RoomView(doc, el != null ? PhaseOf(el) : -1, level, keep);
                if (pl == null) note = "(нет плана этажа этого уровня)";
                return pl == null ? -1 : Rvt.Id(pl.Id);
            }
            long scheme = -1;
            var area = el as Autodesk.Revit.DB.Area;
            if (area != null && area.AreaScheme != null) scheme = Rvt.Id(area.AreaScheme.Id);
            else if (!string.IsNullOrEmpty(it.Scheme))
            {
                // Looks the scheme up by exact name and takes the first match.
                var s = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().FirstOrDefault(x => x.Name == it.Scheme);
                if (s != null) scheme = Rvt.Id(s.Id);
            }
            var v = scheme > 0 ? ZoneCollect.AreaView(doc, scheme, level, keep) : null;
            if (v != null) return Rvt.Id(v.Id);
            // The fallback passes −1 in place of the element's phase.
            var pl2 = ZoneCollect.RoomView(doc, -1, level, keep);
            if (pl2 != null) { note = "(план зонирования схемы и уровня не найден — открыт план этажа)"; return Rvt.Id(pl2.Id); }
            return -1;
        }
    }
}
