/*
 * Checks the boundaries of zones and rooms on collected plans, in millimetres, and returns a flat
 * list of problems. For each plan, the code first turns walls into rings. It then tests every
 * boundary line on its own: length, free ends, running inside a wall and overlapping another line.
 * After that it tests every zone or room: placement, whether its pieces close into loops, sharp
 * angles, and places where parts of a contour come closer than ShortMm. A line problem is copied
 * to every area whose loops use that line, while an area problem goes to that area only. Points
 * are two-element arrays and boxes are four-element arrays (minX, minY, maxX, maxY).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XmlAgrZones;

/// <summary>Пороги проверки границ: мм и градусы (Config.ToSettings).</summary>
public class Settings
{
    /// <summary>
    /// ShortMm drives four checks: short lines and pieces, overhang tails, overlap length, and
    /// narrow places. AngleDeg also sets the reach used when grouping narrow places.
    /// </summary>
    public double ShortMm = 10, GapMm = 50, CloseMm = 50, AngleDeg = 10;
}

/// <summary>Проблема границ: план, зона или помещение (null — линия вне контуров), вид, текст с измеренным
///  значением, место в мм (null — места нет) и элементы модели.</summary>
public class Problem
{
    public PlanIn Plan;
    public AreaIn Area;
    public string Kind = "", Text = "";
    /// <summary>
    /// The measured quantity behind the text: mm for lengths and gaps, degrees for Sharp, 0 for an
    /// unplaced or unenclosed element.
    /// </summary>
    public double Value;
    public double[] Pt;
    public List<long> Ids = new();
}

/// <summary>Проверка границ зон и помещений по собранным планам (мм). Без WPF и Revit.</summary>
public static class ZoneCheck
{
    /// <summary>
    /// Problem kinds; the window shows them verbatim before each problem's text.
    /// </summary>
    public const string Short = "очень короткая линия", ShortSeg = "очень короткий участок",
        Overhang = "выступающая линия", Gap = "недотянутая до стены линия", Open = "контур разомкнут",
        InWall = "линия внутри стены", Overlap = "наложение", Sharp = "острый угол", Touch = "касание",
        Narrow = "узкое место", NotClosed = "контур не сходится", NotPlaced = "не размещено";

    /// <summary>
    /// Two things are joined within J0 plus the tolerances of both curves, mm.
    /// </summary>
    const double J0 = 1.0;

    /// <summary>
    /// A wall ring. All rectangles cut from one wall's axis share its Id. Box allows a quick
    /// rejection before any exact geometry.
    /// </summary>
    sealed class WallG { public long Id; public double Tol; public List<double[]> Ring; public double[] Box; }
    /// <summary>
    /// A closed contour. For each vertex it keeps the id and tolerance of the piece that owns the
    /// edge ending at that vertex. S[k] is the distance along the loop to V[k], and Len is the
    /// perimeter including the closing edge.
    /// </summary>
    sealed class Loop { public List<double[]> V = new(); public List<long> Ids = new(); public List<double> Tols = new(); public double[] S; public double Len; }
    /// <summary>
    /// Close-approach findings merged into one problem. D and Pt hold the smallest distance and its
    /// place; Pts and Edges collect every finding so that later ones can join the cluster.
    /// </summary>
    sealed class Hit { public string Kind, Text; public double D; public double[] Pt; public HashSet<long> Ids = new(); public List<double[]> Pts = new(); public HashSet<(int, int)> Edges = new(); }

    /// <summary>
    /// Formats to at most one decimal with a comma, for example 12.34 gives "12,3".
    /// </summary>
    static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');

    public static List<Problem> Run(List<PlanIn> plans, Settings s)
    {
        var res = new List<Problem>();
        foreach (var plan in plans) Plan(plan, s, res);
        return res;
    }

    static void Plan(PlanIn plan, Settings s, List<Problem> res)
    {
        var walls = Walls(plan);
        // Lines with fewer than two points have no length or direction and are skipped by every
        // line check. boxes and lens are parallel to lines by index.
        var lines = plan.Lines.Where(l => l.Pts.Count >= 2).ToList();
        var boxes = lines.Select(l => Box(l.Pts, 0)).ToList();
        var lens = lines.Select(l => Len(l.Pts)).ToList();
        // A line's problem goes to every zone or room whose contour uses it; a line in no contour
        // goes to the plan's group of boundary lines (Area null).
        var users = new Dictionary<long, List<AreaIn>>();
        foreach (var a in plan.Areas)
            foreach (var loop in a.Loops)
                foreach (var c in loop)
                {
                    if (!users.TryGetValue(c.Id, out var l)) users[c.Id] = l = new List<AreaIn>();
                    // An area that uses one line in several places or loops is listed only once.
                    if (!l.Contains(a)) l.Add(a);
                }
        // Adds one problem per distinct area using any of lineIds, or a single problem with Area
        // null if no area uses them. ids are appended after lineIds, with duplicates removed. A
        // line shared by two adjacent zones therefore appears under both.
        void Line(string kind, string text, double value, double[] pt, long[] lineIds, params long[] ids)
        {
            var areas = lineIds.SelectMany(id => users.TryGetValue(id, out var l) ? l : new List<AreaIn>()).Distinct().ToList();
            if (areas.Count == 0) areas.Add(null);
            foreach (var a in areas)
                res.Add(new Problem { Plan = plan, Area = a, Kind = kind, Text = text, Value = value, Pt = pt, Ids = lineIds.Concat(ids).Distinct().ToList() });
        }

        // Lines already reported as short. The contour check skips ShortSeg for them so that one
        // length is not reported twice.
        var shortIds = new HashSet<long>();
        for (int i = 0; i < lines.Count; i++)
        {
            var L = lines[i];
            if (lens[i] < s.ShortMm)
            {
                shortIds.Add(L.Id);
                Line(Short, "Линия длиной " + F(lens[i]) + " мм — короче " + F(s.ShortMm) + " мм", lens[i], At(L.Pts, lens[i] / 2), new[] { L.Id });
            }
            // Where along the line (mm from its start) it meets other lines and wall faces.
            var pos = new List<double>();
            var metLines = new HashSet<int>();
            var metWalls = new HashSet<WallG>();
            // Length of L before the current segment, so acc + t * sl turns a segment parameter
            // into a distance from the start of L.
            double acc = 0;
            for (int k = 0; k + 1 < L.Pts.Count; k++)
            {
                double[] a = L.Pts[k], b = L.Pts[k + 1];
                double sl = Dist(a, b);
                for (int j = 0; j < lines.Count; j++)
                {
                    // A box test with a 2 mm margin plus both tolerances skips distant lines
                    // cheaply.
                    if (j == i || !Near(boxes[i], boxes[j], 2 + L.Tol + lines[j].Tol)) continue;
                    var O = lines[j]; double jj = J0 + L.Tol + O.Tol;
                    for (int m = 0; m + 1 < O.Pts.Count; m++)
                        if (Cross(a, b, O.Pts[m], O.Pts[m + 1], out double t)) { pos.Add(acc + t * sl); metLines.Add(j); }
                    // Ends of the other line lying within jj of this segment count as meetings
                    // too, which catches T-joints that stop just short of the line.
                    foreach (var e in new[] { O.Pts[0], O.Pts[O.Pts.Count - 1] })
                        if (DistSeg(e, a, b, out _, out double t) <= jj) { pos.Add(acc + t * sl); metLines.Add(j); }
                }
                foreach (var w in walls)
                {
                    // Wall rings get a fixed 1 mm margin in this prefilter, without tolerances.
                    if (!Near(boxes[i], w.Box, 1)) continue;
                    for (int m = 0; m < w.Ring.Count; m++)
                        if (Cross(a, b, w.Ring[m], w.Ring[(m + 1) % w.Ring.Count], out double t)) { pos.Add(acc + t * sl); metWalls.Add(w); }
                }
                acc += sl;
            }
            // An end is joined when it is within the joint tolerance of another line anywhere
            // along that line, or inside or near a wall ring. Only free ends go on to the checks
            // below.
            for (int end = 0; end < 2; end++)
            {
                var E = end == 0 ? L.Pts[0] : L.Pts[L.Pts.Count - 1];
                bool joined = false;
                for (int j = 0; j < lines.Count && !joined; j++)
                    if (j != i && DistPoly(E, lines[j].Pts) <= J0 + L.Tol + lines[j].Tol) { joined = true; metLines.Add(j); }
                foreach (var w in walls)
                    if (!joined && (InRing(E, w.Ring) || DistPoly(E, w.Ring, true) <= J0 + L.Tol + w.Tol)) joined = true;
                if (joined) continue;
                // The end is free: a tail past the nearest meeting, then the nearest line, then the
                // nearest wall face.
                if (pos.Count > 0)
                {
                    // For the start, the tail is the distance to the first meeting; for the end,
                    // it is the length past the last meeting. Example: a 3000 mm line meeting
                    // others at 4 and 2990 mm has tails of 4 and 10 mm, so with ShortMm 10 only
                    // the start is an overhang.
                    double tail = end == 0 ? pos.Min() : lens[i] - pos.Max();
                    if (tail < s.ShortMm)
                    {
                        Line(Overhang, "Конец линии выступает на " + F(tail) + " мм", tail, E, new[] { L.Id });
                        // An overhanging end is reported only as an overhang, not also as a gap.
                        continue;
                    }
                }
                double best = double.MaxValue; CurveIn near = null;
                for (int j = 0; j < lines.Count; j++)
                {
                    // Lines this one already meets are excluded, so a free end reports the nearest
                    // line it misses.
                    if (j == i || metLines.Contains(j)) continue;
                    double d = DistPoly(E, lines[j].Pts);
                    if (d < best) { best = d; near = lines[j]; }
                }
                // A gap to a line takes priority over a gap to a wall. An end farther than CloseMm
                // from every line and GapMm from every wall is not reported.
                if (near != null && best <= s.CloseMm)
                {
                    Line(Open, "Конец линии не доходит до соседней линии " + F(best) + " мм", best, E, new[] { L.Id }, near.Id);
                    continue;
                }
                best = double.MaxValue; WallG wn = null;
                foreach (var w in walls)
                {
                    if (metWalls.Contains(w)) continue;
                    // The ring is treated as closed, so its last-to-first edge counts as a wall
                    // face too.
                    double d = DistPoly(E, w.Ring, true);
                    if (d < best) { best = d; wn = w; }
                }
                if (wn != null && best <= s.GapMm)
                    Line(Gap, "Конец линии не доходит до стены " + F(best) + " мм", best, E, new[] { L.Id }, wn.Id);
            }
            // Inside one wall's thickness, deeper than the joint tolerance, for more than half the length.
            foreach (var g in walls.GroupBy(w => w.Id))
            {
                double inside = 0;
                foreach (var w in g)
                    if (Near(boxes[i], w.Box, 0))
                        for (int k = 0; k + 1 < L.Pts.Count; k++) inside += InsideLen(L.Pts[k], L.Pts[k + 1], w.Ring, J0 + L.Tol + w.Tol);
                if (inside > lens[i] / 2)
                    Line(InWall, "Линия идёт внутри стены на " + F(inside) + " мм из " + F(lens[i]) + " мм", inside, At(L.Pts, lens[i] / 2), new[] { L.Id }, g.Key);
            }
            // Each pair is taken once (j > i), so one overlap gives one problem naming both lines.
            for (int j = i + 1; j < lines.Count; j++)
            {
                var O = lines[j]; double jj = J0 + L.Tol + O.Tol;
                if (!Near(boxes[i], boxes[j], jj)) continue;
                double ov = 0, mx = 0, my = 0;
                for (int k = 0; k + 1 < L.Pts.Count; k++)
                    for (int m = 0; m + 1 < O.Pts.Count; m++)
                    {
                        // Each segment pair adds the length of O's segment that runs alongside L's
                        // segment within jj. The length-weighted midpoints give the centroid used
                        // as the problem's place.
                        double l = Band(L.Pts[k], L.Pts[k + 1], O.Pts[m], O.Pts[m + 1], jj, out double[] mid);
                        if (l > 0) { ov += l; mx += mid[0] * l; my += mid[1] * l; }
                    }
                // A crossing adds only a short piece near the crossing point, so requiring more
                // than ShortMm separates real overlaps from plain crossings.
                if (ov > s.ShortMm)
                    Line(Overlap, "Линии наложены друг на друга на длине " + F(ov) + " мм", ov, new[] { mx / ov, my / ov }, new[] { L.Id, O.Id });
            }
        }

        foreach (var a in plan.Areas)
        {
            // Adds problems for this area only. Ids that are not above zero are dropped.
            void Add(string kind, string text, double value, double[] pt, IEnumerable<long> ids) =>
                res.Add(new Problem { Plan = plan, Area = a, Kind = kind, Text = text, Value = value, Pt = pt, Ids = ids.Where(x => x > 0).Distinct().ToList() });
            // An unplaced element gets this single problem and no geometry checks.
            if (!a.Placed) { Add(NotPlaced, "Элемент не размещён на плане", 0, null, new[] { a.Id }); continue; }
            // Zero area or no loops means the element is not enclosed. The checks still run on
            // whatever loops exist.
            if (a.AreaM2 <= 0 || a.Loops.Count == 0)
                Add(NotClosed, "Не окружено: площадь " + F(a.AreaM2) + " м², контуров " + a.Loops.Count, 0, a.Loc, new[] { a.Id });
            var loops = new List<Loop>();
            foreach (var lp in a.Loops)
            {
                // Points are copied into new lists so that reversing a piece leaves the curve's
                // own point list untouched.
                var pieces = lp.Where(c => c.Pts.Count >= 2).Select(c => (c, p: new List<double[]>(c.Pts))).ToList();
                if (pieces.Count == 0) continue;
                // Pieces are turned to walk one way round, each from where the previous one ended.
                if (pieces.Count > 1)
                {
                    var p0 = pieces[0].p; var p1 = pieces[1].p;
                    // The first piece is reversed when its start, rather than its end, is nearer
                    // the second piece. Its end then leads into the second piece.
                    if (Math.Min(Dist(p0[0], p1[0]), Dist(p0[0], p1[p1.Count - 1])) < Math.Min(Dist(p0[p0.Count - 1], p1[0]), Dist(p0[p0.Count - 1], p1[p1.Count - 1])))
                        p0.Reverse();
                }
                for (int i = 1; i < pieces.Count; i++)
                {
                    var prev = pieces[i - 1].p[pieces[i - 1].p.Count - 1]; var p = pieces[i].p;
                    // Each following piece is reversed when its end, not its start, is nearer the
                    // end of the previous piece.
                    if (Dist(p[p.Count - 1], prev) < Dist(p[0], prev)) p.Reverse();
                }
                var loop = new Loop();
                for (int i = 0; i < pieces.Count; i++)
                {
                    var (c, p) = pieces[i];
                    double l = Len(p);
                    if (l < s.ShortMm && !shortIds.Contains(c.Id))
                        Add(ShortSeg, "Участок контура длиной " + F(l) + " мм — короче " + F(s.ShortMm) + " мм", l, At(p, l / 2), new[] { c.Id });
                    // The next piece wraps round to the first, so the gap between the last and
                    // first pieces is checked too. Example: with tolerances 0.5 and 0.5, a 2.5 mm
                    // gap exceeds 1 + 0.5 + 0.5 = 2 and is reported at its midpoint.
                    var (nc, np) = pieces[(i + 1) % pieces.Count];
                    double gap = Dist(p[p.Count - 1], np[0]);
                    if (gap > J0 + c.Tol + nc.Tol)
                        Add(NotClosed, "Участки контура не смыкаются: разрыв " + F(gap) + " мм", gap,
                            new[] { (p[p.Count - 1][0] + np[0][0]) / 2, (p[p.Count - 1][1] + np[0][1]) / 2 }, new[] { c.Id, nc.Id });
                    foreach (var pt in p)
                        if (loop.V.Count == 0 || Dist(loop.V[loop.V.Count - 1], pt) > 1e-6) { loop.V.Add(pt); loop.Ids.Add(c.Id); loop.Tols.Add(c.Tol); }
                }
                // A last vertex equal to the first is dropped, which leaves the closing edge
                // implicit.
                if (loop.V.Count > 1 && Dist(loop.V[0], loop.V[loop.V.Count - 1]) <= 1e-6) { loop.V.RemoveAt(loop.V.Count - 1); loop.Ids.RemoveAt(loop.Ids.Count - 1); loop.Tols.RemoveAt(loop.Tols.Count - 1); }
                // Fewer than three vertices enclose nothing and get no further checks.
                if (loop.V.Count < 3) continue;
                // Edge k runs from V[k] to V[k+1] and belongs to the piece of its end vertex; the
                // closing edge belongs to the last piece.
                loop.Ids[0] = pieces[pieces.Count - 1].c.Id; loop.Tols[0] = pieces[pieces.Count - 1].c.Tol;
                int n = loop.V.Count;
                loop.S = new double[n];
                // Running distance along the loop; S[0] stays 0.
                for (int k = 1; k < n; k++) loop.S[k] = loop.S[k - 1] + Dist(loop.V[k - 1], loop.V[k]);
                loop.Len = loop.S[n - 1] + Dist(loop.V[n - 1], loop.V[0]);
                loops.Add(loop);
            }
            var sharp = new List<double[]>();
            foreach (var lp in loops)
            {
                int n = lp.V.Count;
                for (int k = 0; k < n; k++)
                {
                    // The previous and next vertices wrap, so every vertex, including the first,
                    // gets an angle.
                    double[] p = lp.V[(k + n - 1) % n], c = lp.V[k], q = lp.V[(k + 1) % n];
                    double ux = p[0] - c[0], uy = p[1] - c[1], vx = q[0] - c[0], vy = q[1] - c[1];
                    // Atan2 of the absolute cross product and the dot product gives the unsigned
                    // angle, 0 to 180°, between the two edges at c. 180° is a straight run and
                    // near 0° is a spike. Example: vectors (1,0) and (1,0.1) give about 5.7°.
                    double deg = Math.Atan2(Math.Abs(ux * vy - uy * vx), ux * vx + uy * vy) * 180 / Math.PI;
                    if (deg < s.AngleDeg)
                    {
                        sharp.Add(c);
                        // Reports the edge ending at c and the edge leaving it.
                        Add(Sharp, "Угол контура " + F(deg) + "° — меньше " + F(s.AngleDeg) + "°", deg, c, new[] { lp.Ids[k], lp.Ids[(k + 1) % n] });
                    }
                }
            }
            // Parts closer than ShortMm: touching within the joint tolerance, else narrow. Parts of
            // one loop are neighbours when the way round between them is within reach of a vertex
            // whose angle is still allowed; the sides of a sharp angle are that angle's problem.
            double reach = Math.Max(s.ShortMm, J0) / Math.Sin(Math.Min(Math.Max(s.AngleDeg, 1e-3), 180) * Math.PI / 360);
            var hits = new List<Hit>();
            for (int ai = 0; ai < loops.Count; ai++)
                for (int bi = ai; bi < loops.Count; bi++)
                {
                    Loop A = loops[ai], B = loops[bi];
                    for (int i = 0; i < A.V.Count; i++)
                    {
                        double[] a0 = A.V[i], a1 = A.V[(i + 1) % A.V.Count];
                        var ba = Box(new List<double[]> { a0, a1 }, s.ShortMm);
                        // Within one loop only later edges are tested. Adjacent edges meet at
                        // their shared vertex with d 0, giving a way round of 0 or Len, so the
                        // reach test drops them.
                        for (int j = ai == bi ? i + 1 : 0; j < B.V.Count; j++)
                        {
                            double[] b0 = B.V[j], b1 = B.V[(j + 1) % B.V.Count];
                            // Edges outside the first edge's box, widened by ShortMm, cannot be
                            // closer than ShortMm.
                            if (Math.Max(b0[0], b1[0]) < ba[0] || Math.Min(b0[0], b1[0]) > ba[2] || Math.Max(b0[1], b1[1]) < ba[1] || Math.Min(b0[1], b1[1]) > ba[3]) continue;
                            double d = SegSeg(a0, a1, b0, b1, out double[] p, out double[] q);
                            if (d >= s.ShortMm) continue;
                            if (ai == bi)
                            {
                                // Distance along the loop between the two nearest points, taken
                                // the shorter way round. Pairs within reach are sides of one
                                // allowed corner and are skipped.
                                double way = Math.Abs(A.S[i] + Dist(a0, p) - (B.S[j] + Dist(b0, q)));
                                if (Math.Min(way, A.Len - way) <= reach) continue;
                            }
                            // Ids and tolerances are read at each edge's end vertex, matching how
                            // edges were assigned to pieces.
                            int ti = (i + 1) % A.V.Count, tj = (j + 1) % B.V.Count;
                            bool touch = d <= J0 + A.Tols[ti] + B.Tols[tj];
                            var pt = new[] { (p[0] + q[0]) / 2, (p[1] + q[1]) / 2 };
                            // Close points near a sharp vertex are left to that vertex's Sharp
                            // problem.
                            if (sharp.Any(v => Dist(v, pt) <= reach)) continue;
                            // One place is one problem: hits join a cluster that is within reach or
                            // runs along the same or the next edge.
                            var h = hits.FirstOrDefault(x => x.Pts.Any(y => Dist(y, pt) <= reach) ||
                                x.Edges.Any(e => (e.Item1 == ai && Math.Abs(e.Item2 - i) <= 1) || (e.Item1 == bi && Math.Abs(e.Item2 - j) <= 1)));
                            if (h == null) hits.Add(h = new Hit { D = double.MaxValue });
                            h.Pts.Add(pt); h.Ids.Add(A.Ids[ti]); h.Ids.Add(B.Ids[tj]); h.Edges.Add((ai, i)); h.Edges.Add((bi, j));
                            // The cluster takes its kind, text and place from its closest pair.
                            if (d < h.D)
                            {
                                h.D = d; h.Pt = pt; h.Kind = touch ? Touch : Narrow;
                                h.Text = touch ? (ai == bi ? "Контур касается сам себя" : "Контур касается другого контура этого элемента") + ", зазор " + F(d) + " мм"
                                    : "Части контура сходятся на " + F(d) + " мм — меньше " + F(s.ShortMm) + " мм";
                            }
                        }
                    }
                }
            foreach (var h in hits) Add(h.Kind, h.Text, h.D, h.Pt, h.Ids);
        }
    }

    /// <summary>Стены плана как кольца: осевая линия с толщиной — прямоугольник на каждый её отрезок,
    ///  контур стены плана помещений — как есть.</summary>
    static List<WallG> Walls(PlanIn plan)
    {
        var res = new List<WallG>();
        foreach (var w in plan.Walls)
            for (int k = 0; k + 1 < w.Pts.Count && w.Width > 0; k++)
            {
                double[] a = w.Pts[k], b = w.Pts[k + 1];
                double l = Dist(a, b);
                if (l < 1e-9) continue;
                // (nx, ny) is the left normal scaled to half the width. Example: the segment from
                // (0,0) to (1000,0) with width 200 gives (0,100) and the rectangle (0,100),
                // (1000,100), (1000,-100), (0,-100).
                double nx = -(b[1] - a[1]) / l * w.Width / 2, ny = (b[0] - a[0]) / l * w.Width / 2;
                var ring = new List<double[]> { new[] { a[0] + nx, a[1] + ny }, new[] { b[0] + nx, b[1] + ny }, new[] { b[0] - nx, b[1] - ny }, new[] { a[0] - nx, a[1] - ny } };
                res.Add(new WallG { Id = w.Id, Tol = w.Tol, Ring = ring, Box = Box(ring, 0) });
            }
        foreach (var w in plan.WallPolys)
            if (w.Pts.Count >= 3) res.Add(new WallG { Id = w.Id, Tol = w.Tol, Ring = w.Pts, Box = Box(w.Pts, 0) });
        return res;
    }

    // —— геометрия, мм ——————————————————————————————————————————————————————
    static double Dist(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));

    static double Len(List<double[]> p) { double s = 0; for (int i = 0; i + 1 < p.Count; i++) s += Dist(p[i], p[i + 1]); return s; }

    /// <summary>Point at a distance along the polyline.</summary>
    static double[] At(List<double[]> p, double along)
    {
        for (int i = 0; i + 1 < p.Count; i++)
        {
            double l = Dist(p[i], p[i + 1]);
            // Subtracts segment lengths until the remaining distance falls within one segment.
            // Zero-length segments are passed over, and a distance past the end returns the last
            // point.
            if (along <= l && l > 0) return new[] { p[i][0] + (p[i + 1][0] - p[i][0]) * along / l, p[i][1] + (p[i + 1][1] - p[i][1]) * along / l };
            along -= l;
        }
        return p[p.Count - 1];
    }

    static double[] Box(List<double[]> p, double m) =>
        new[] { p.Min(x => x[0]) - m, p.Min(x => x[1]) - m, p.Max(x => x[0]) + m, p.Max(x => x[1]) + m };

    /// <summary>
    /// True when the boxes overlap once each is widened by m on every side.
    /// </summary>
    static bool Near(double[] a, double[] b, double m) => a[0] - m <= b[2] && b[0] - m <= a[2] && a[1] - m <= b[3] && b[1] - m <= a[3];

    static double DistSeg(double[] p, double[] a, double[] b, out double[] c, out double t)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
        // Clamping t to 0..1 gives the nearest point on the segment rather than on its line. A
        // degenerate segment uses its start point.
        t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / l2));
        c = new[] { a[0] + t * dx, a[1] + t * dy };
        return Dist(p, c);
    }

    /// <summary>Distance from a point to a polyline, or to a ring when closed.</summary>
    static double DistPoly(double[] p, List<double[]> pts, bool closed = false)
    {
        double best = double.MaxValue;
        // When closed, the last point also joins back to the first.
        for (int i = 0; i + (closed ? 0 : 1) < pts.Count; i++)
            best = Math.Min(best, DistSeg(p, pts[i], pts[(i + 1) % pts.Count], out _, out _));
        return best;
    }

    static bool InRing(double[] p, List<double[]> ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double xi = ring[i][0], yi = ring[i][1], xj = ring[j][0], yj = ring[j][1];
            // Even-odd rule: the flag toggles for each edge crossed by a ray from p towards +x.
            // The straddle test excludes horizontal edges, so yj - yi is never zero there. Points
            // on the boundary may fall on either side.
            if ((yi > p[1]) != (yj > p[1]) && p[0] < (xj - xi) * (p[1] - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>Segments ab and cd cross or touch; t is the place on ab (0..1).</summary>
    static bool Cross(double[] a, double[] b, double[] c, double[] d, out double t)
    {
        t = 0;
        double rx = b[0] - a[0], ry = b[1] - a[1], sx = d[0] - c[0], sy = d[1] - c[1];
        double den = rx * sy - ry * sx;
        // Parallel segments, including overlapping collinear ones, never count as crossing.
        if (Math.Abs(den) < 1e-12) return false;
        double qx = c[0] - a[0], qy = c[1] - a[1];
        t = (qx * sy - qy * sx) / den;
        double u = (qx * ry - qy * rx) / den;
        return t >= 0 && t <= 1 && u >= 0 && u <= 1;
    }

    /// <summary>Shortest distance between two segments, with the nearest points on each.</summary>
    static double SegSeg(double[] a0, double[] a1, double[] b0, double[] b1, out double[] p, out double[] q)
    {
        if (Cross(a0, a1, b0, b1, out double t))
        {
            p = q = new[] { a0[0] + (a1[0] - a0[0]) * t, a0[1] + (a1[1] - a0[1]) * t };
            return 0;
        }
        // When two segments do not cross, their nearest pair always includes an endpoint, so four
        // endpoint-to-segment distances are compared.
        double best = DistSeg(a0, b0, b1, out q, out _); p = a0;
        double d = DistSeg(a1, b0, b1, out double[] h, out _);
        if (d < best) { best = d; p = a1; q = h; }
        d = DistSeg(b0, a0, a1, out h, out _);
        if (d < best) { best = d; p = h; q = b0; }
        d = DistSeg(b1, a0, a1, out h, out _);
        if (d < best) { best = d; p = h; q = b1; }
        return best;
    }

    /// <summary>Length of ab inside the ring deeper than j from its edges.</summary>
    static double InsideLen(double[] a, double[] b, List<double[]> ring, double j)
    {
        // Crossing parameters split ab into pieces that lie wholly inside or wholly outside the
        // ring. Each piece is judged by its midpoint.
        var ts = new List<double> { 0, 1 };
        for (int i = 0; i < ring.Count; i++)
            if (Cross(a, b, ring[i], ring[(i + 1) % ring.Count], out double t)) ts.Add(t);
        ts.Sort();
        double l = Dist(a, b), sum = 0;
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            double tm = (ts[i] + ts[i + 1]) / 2;
            var m = new[] { a[0] + (b[0] - a[0]) * tm, a[1] + (b[1] - a[1]) * tm };
            // Example: with a 200 mm thick wall and j = 2, a midpoint 50 mm from the nearest face
            // counts, while one 1 mm from it does not.
            if (InRing(m, ring) && DistPoly(m, ring, true) > j) sum += (ts[i + 1] - ts[i]) * l;
        }
        return sum;
    }

    /// <summary>Length of segment pq that lies within j of segment ab (across) and alongside it.</summary>
    static double Band(double[] a, double[] b, double[] p, double[] q, double j, out double[] mid)
    {
        mid = null;
        double l = Dist(a, b);
        if (l < 1e-9) return 0;
        double ex = (b[0] - a[0]) / l, ey = (b[1] - a[1]) / l;
        // Local frame of ab: u runs along it from a, and v runs across it, positive to the left.
        double up = (p[0] - a[0]) * ex + (p[1] - a[1]) * ey, vp = -(p[0] - a[0]) * ey + (p[1] - a[1]) * ex;
        double uq = (q[0] - a[0]) * ex + (q[1] - a[1]) * ey, vq = -(q[0] - a[0]) * ey + (q[1] - a[1]) * ex;
        double t0 = 0, t1 = 1;
        // Clip t so that 0 <= u <= l and -j <= v <= j.
        bool Clip(double v0, double dv, double lo, double hi)
        {
            // A coordinate that does not change along pq is either in range for the whole segment
            // or never.
            if (Math.Abs(dv) < 1e-12) return v0 >= lo && v0 <= hi;
            double ta = (lo - v0) / dv, tb = (hi - v0) / dv;
            t0 = Math.Max(t0, Math.Min(ta, tb)); t1 = Math.Min(t1, Math.Max(ta, tb));
            return t0 < t1;
        }
        // u is clipped first and then v, both narrowing the same t0..t1 interval.
        if (!Clip(up, uq - up, 0, l) || !Clip(vp, vq - vp, -j, j)) return 0;
        double tm = (t0 + t1) / 2;
        mid = new[] { p[0] + (q[0] - p[0]) * tm, p[1] + (q[1] - p[1]) * tm };
        // Example: ab from (0,0) to (100,0), pq from (50,1) to (150,1) and j 2. Clipping u limits
        // t to 0..0.5, and v stays in range, so the result is 50 mm with mid at (75,1).
        return (t1 - t0) * Dist(p, q);
    }
}
