/*
 * Collects Revit rooms and areas for each scheme-and-level pair and turns their boundaries,
 * dividing lines and walls into millimetre polylines for exchange. Scopes builds the list of
 * pairs. Area pairs come from placed areas and from area scheme lines, and room pairs are keyed by
 * phase id. Collect walks those pairs and loads walls, rooms, areas, separation lines and the
 * phase order only on first need, then reuses them for later pairs. Every curve goes through Tess,
 * which samples it into XY points with a chord-deviation tolerance; WallFootprint and AddSpatial
 * build on it, and AreaView and RoomView pick a plan view per pair, preferring the active one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R = Autodesk.Revit.DB;

namespace XmlAgrZones
{
    /// <summary>Сбор помещений и зон для обмена.
    /// Координаты в модели в ФУТАХ; здесь всё переводится в МИЛЛИМЕТРЫ.</summary>
    public static class ZoneCollect
    {
        /// <summary>
        /// Feet-to-millimetre factor: coordinates are multiplied by it once, and areas in square
        /// feet by Ft*Ft/1e6 to get square metres.
        /// </summary>
        public const double Ft = 304.8;

        /// <summary>
        /// Type label used when the caller passes no kind; any curve type not tested here is
        /// labelled "curve".
        /// </summary>
        static string Kind(R.Curve c)
        {
            if (c is R.Line) return "line";
            if (c is R.Arc) return "arc";
            if (c is R.Ellipse) return "ellipse";
            if (c is R.NurbSpline || c is R.HermiteSpline) return "spline";
            return "curve";
        }

        /// <summary>Крупная сетка полилинии (мм) + допуск — максимальное отклонение середины хорды от кривой.
        /// Строка <paramref name="kind"/> (line|arc|ellipse|spline|curve) может переопределяться вызывающим кодом.</summary>
        public static CurveIn Tess(R.Curve c, long id, string kind = null)
        {
            // A caller-supplied kind wins over detection; wall centrelines in Collect pass "wall".
            var ci = new CurveIn { Id = id, Kind = kind ?? Kind(c) };
            // A line is exact with its two end points, so no sampling is done and Tol is not
            // assigned here.
            if (c is R.Line)
            {
                var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
                ci.Pts.Add(new[] { p0.X * Ft, p0.Y * Ft });
                ci.Pts.Add(new[] { p1.X * Ft, p1.Y * Ft });
                return ci;
            }
            double lenMm = c.Length * Ft;
            // One segment per 10 mm of length, clamped to 16..4000. Example: a 500 mm arc gives 50
            // segments, a 50 mm arc 16, a 100 m curve 4000. The result has segs+1 points, and Z is
            // dropped from every point.
            int segs = (int)Math.Max(16, Math.Min(4000, Math.Ceiling(lenMm / 10.0)));
            double t0, t1;
            // Unbound curves have no end parameters; a cyclic one is sampled over its full period,
            // any other over 0..1.
            if (c.IsBound) { t0 = c.GetEndParameter(0); t1 = c.GetEndParameter(1); }
            else { t0 = 0; t1 = c.IsCyclic ? c.Period : 1.0; }   // замкнутая кривая без границ (круг/эллипс)
            R.XYZ prev = null; double maxDevMm = 0;
            for (int i = 0; i <= segs; i++)
            {
                // Non-normalized evaluation, so the parameter is interpolated linearly in the
                // curve's own parameter units; i = segs lands exactly on t1.
                var p = c.Evaluate(t0 + (t1 - t0) * i / segs, false);
                ci.Pts.Add(new[] { p.X * Ft, p.Y * Ft });
                if (prev != null)
                {
                    // The curve point at the parameter midpoint of the segment is compared with
                    // the chord midpoint in XY only. The largest distance, in mm, becomes Tol.
                    // Example: a circle of radius 1000 mm has length 6283 mm, so 629 segments of
                    // about 0.00999 rad each, and a deviation of about 1000·(1−cos 0.005) ≈ 0.0125
                    // mm.
                    var mid = c.Evaluate(t0 + (t1 - t0) * (i - 0.5) / segs, false);
                    var lerp = (prev + p) / 2.0;
                    double d = Math.Sqrt((mid.X - lerp.X) * (mid.X - lerp.X)
                                       + (mid.Y - lerp.Y) * (mid.Y - lerp.Y)) * Ft;
                    if (d > maxDevMm) maxDevMm = d;
                }
                prev = p;
            }
            ci.Tol = maxDevMm;
            return ci;
        }

        /// <summary>
        /// Returns the text value, else the formatted value string, else ""; a missing parameter or
        /// any exception also yields "".
        /// </summary>
        static string P(R.Element e, R.BuiltInParameter b)
        {
            try { var p = e.get_Parameter(b); return p != null ? (p.AsString() ?? p.AsValueString() ?? "") : ""; }
            catch (Exception) { return ""; }
        }

        // Параметр «Фаза» помещения.
        static R.ElementId RoomPhase(R.Element r)
        {
            // A missing parameter or any exception yields InvalidElementId, which then becomes its
            // own phase key in Scopes and Collect.
            try { var p = r.get_Parameter(R.BuiltInParameter.ROOM_PHASE); return p != null ? p.AsElementId() : R.ElementId.InvalidElementId; }
            catch (Exception) { return R.ElementId.InvalidElementId; }
        }

        // Все помещения модели (одинаковые в разных фазах — отдельные записи).
        static List<R.SpatialElement> AllRooms(R.Document doc)
        {
            // Unplaced rooms are included too; AddSpatial marks them with Placed = false.
            return new R.FilteredElementCollector(doc).OfCategory(R.BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<R.SpatialElement>().ToList();
        }

        /// <summary>Пары «схема × уровень»: зоны и помещения + линии схем зонирования.
        /// SchemeId: areas — Id схемы зонирования, rooms — Id фазы помещения.</summary>
        public static List<SchemeLevel> Scopes(R.Document doc)
        {
            // Keys are "a{scheme}:{level}" for areas and "r{phase}:{level}" for rooms, so the two
            // kinds never collide and the first entry for a key is kept.
            var res = new Dictionary<string, SchemeLevel>();
            // Levels are indexed by the long form of their id, which is the same form used for
            // every LevelId comparison below.
            var levels = new R.FilteredElementCollector(doc).OfClass(typeof(R.Level)).Cast<R.Level>().ToDictionary(l => Rvt.Id(l.Id));
            Action<R.AreaScheme, long> add = (s, lv) =>
            {
                R.Level l;
                // Pairs whose scheme is null or whose level id is not a known Level are skipped
                // silently.
                if (s == null || !levels.TryGetValue(lv, out l)) return;
                string key = "a" + Rvt.Id(s.Id) + ":" + lv;
                if (!res.ContainsKey(key))
                    res[key] = new SchemeLevel { Kind = "areas", SchemeId = Rvt.Id(s.Id), LevelId = lv,
                        Scheme = s.Name, Level = l.Name, Elevation = l.Elevation };
            };
            foreach (var a in new R.FilteredElementCollector(doc).OfCategory(R.BuiltInCategory.OST_Areas)
                .WhereElementIsNotElementType().OfType<R.Area>())
                add(a.AreaScheme, Rvt.Id(a.LevelId));
            // Second pass: a scheme level that has boundary lines but no areas yet still gets a
            // pair.
            foreach (var s in new R.FilteredElementCollector(doc).OfClass(typeof(R.AreaScheme)).Cast<R.AreaScheme>())
                foreach (var lid in LineIds(s))
                {
                    var li = doc.GetElement(lid) as R.CurveElement;
                    if (li != null) add(s, Rvt.Id(li.LevelId));
                }
            // Помещения: группа по фазе.
            var allRooms = AllRooms(doc);
            // Distinct phase ids across all rooms; this decides below whether the room scheme name
            // needs the phase name.
            var usedPhases = allRooms.Select(r => Rvt.Id(RoomPhase(r))).Distinct().ToList();
            foreach (var r in allRooms)
            {
                long lv = Rvt.Id(r.LevelId);
                long ph = Rvt.Id(RoomPhase(r));
                R.Level l;
                if (!levels.TryGetValue(lv, out l)) continue;
                string key = "r" + ph + ":" + lv;
                if (res.ContainsKey(key)) continue;
                string name = "Помещения";
                // With a single phase the name stays plain; with two or more, " · " and the phase
                // name are appended, provided the id resolves to a Phase.
                if (usedPhases.Count > 1)
                {
                    var ph2 = doc.GetElement(Rvt.EId(ph)) as R.Phase;
                    if (ph2 != null) name += " · " + ph2.Name;
                }
                res[key] = new SchemeLevel { Kind = "rooms", SchemeId = ph, LevelId = lv,
                    Scheme = name, Level = l.Name, Elevation = l.Elevation };
            }
            // Area pairs come first, then rooms; within each kind the sort is by scheme name, then
            // elevation, then level name.
            return res.Values.OrderBy(x => x.Kind == "rooms" ? 1 : 0).ThenBy(x => x.Scheme)
                .ThenBy(x => x.Elevation).ThenBy(x => x.Level).ToList();
        }

        static IList<R.ElementId> LineIds(R.AreaScheme s)
        {
            // Any exception gives an empty list, so that scheme contributes no lines.
            try { return s.GetDependentElements(new R.ElementCategoryFilter(R.BuiltInCategory.OST_AreaSchemeLines)); }
            catch (Exception) { return new List<R.ElementId>(); }
        }

        /// <summary>План зонирования нужной схемы и уровня.</summary>
        public static R.ViewPlan AreaView(R.Document doc, long schemeId, long levelId, R.View active)
        {
            // A usable area plan is a non-template AreaPlan whose scheme and generating level both
            // match the requested ids.
            bool Ok(R.ViewPlan v) =>
                v != null && !v.IsTemplate && v.ViewType == R.ViewType.AreaPlan
                && v.AreaScheme != null && Rvt.Id(v.AreaScheme.Id) == schemeId
                && v.GenLevel != null && Rvt.Id(v.GenLevel.Id) == levelId;
            // The active view is returned as is when it qualifies, before any search.
            if (Ok(active as R.ViewPlan)) return (R.ViewPlan)active;
            // Otherwise, independent views sort before dependent ones, then by name; the result is
            // null when nothing qualifies.
            return new R.FilteredElementCollector(doc).OfClass(typeof(R.ViewPlan)).Cast<R.ViewPlan>()
                .Where(Ok)
                .OrderBy(v => v.GetPrimaryViewId() == R.ElementId.InvalidElementId ? 0 : 1) // самостоятельная — раньше зависимой
                .ThenBy(v => v.Name).FirstOrDefault();
        }

        /// <summary>
        /// -1 when the view has no phase parameter or reading it throws.
        /// </summary>
        static long ViewPhase(R.View v)
        {
            try { var p = v.get_Parameter(R.BuiltInParameter.VIEW_PHASE); return p != null ? Rvt.Id(p.AsElementId()) : -1; }
            catch (Exception) { return -1; }
        }

        /// <summary>План этажа нужного уровня; раньше — с фазой схемы.</summary>
        public static R.ViewPlan RoomView(R.Document doc, long phaseId, long levelId, R.View active)
        {
            // Phase is not part of this check, so the search below can still return a floor plan
            // of another phase when none matches.
            bool Ok(R.ViewPlan v) =>
                v != null && !v.IsTemplate && v.ViewType == R.ViewType.FloorPlan
                && v.GenLevel != null && Rvt.Id(v.GenLevel.Id) == levelId;
            // The active view is taken directly only if its phase also matches the requested one.
            if (Ok(active as R.ViewPlan) && ViewPhase(active) == phaseId) return (R.ViewPlan)active;
            // Ranking: matching phase first, then the active view itself, then independent views,
            // then name. Example: if only two plans on the level have another phase, the active
            // one among them is chosen.
            return new R.FilteredElementCollector(doc).OfClass(typeof(R.ViewPlan)).Cast<R.ViewPlan>()
                .Where(Ok)
                .OrderBy(v => ViewPhase(v) == phaseId ? 0 : 1)
                .ThenBy(v => v.Id.Equals(active?.Id) ? 0 : 1)
                .ThenBy(v => v.GetPrimaryViewId() == R.ElementId.InvalidElementId ? 0 : 1) // самостоятельная — раньше зависимой
                .ThenBy(v => v.Name).FirstOrDefault();
        }

        // Элемент существует в фазе phaseIdx: создан не позже неё и не снесён к ней.
        static bool InPhase(R.Element e, int phaseIdx, Dictionary<long, int> order)
        {
            // A negative index means the phase is not in the document's phase list, so no
            // filtering is done.
            if (phaseIdx < 0) return true;
            try
            {
                long cr = Rvt.Id(e.CreatedPhaseId), dm = Rvt.Id(e.DemolishedPhaseId);
                int c, d;
                // An element created in a later phase, or demolished in this phase or an earlier
                // one, is out. Example with phases 0, 1 and 2: an element created in 1 and
                // demolished in 2 exists only in phase 1. Non-positive ids skip their check.
                if (cr > 0 && order.TryGetValue(cr, out c) && c > phaseIdx) return false;
                if (dm > 0 && order.TryGetValue(dm, out d) && d <= phaseIdx) return false;
            }
            catch (Exception) { /* параметры фаз есть не у всех — оставляем элемент */ }
            return true;
        }

        // Стена относится к уровню по LevelId,
        // иначе по вертикальному габариту (низ не выше уровня, верх не ниже уровня + 1 фут).
        static bool OnLevel(R.Element w, long levelId, double elevation)
        {
            // Bounding box and Level.Elevation are both in feet. Example: for a level at 10 ft, a
            // wall spanning 9..20 ft passes, and one starting at 10.5 ft fails.
            if (Rvt.Id(w.LevelId) == levelId) return true;
            var bb = w.get_BoundingBox(null);
            return bb != null && bb.Min.Z <= elevation + 0.01 && bb.Max.Z >= elevation + 1.0;
        }

        /// <summary>Плановый контур стены по фактической геометрии: нижние горизонтальные
        /// грани солидов, мм, по замкнутому кольцу на каждую петлю рёбер. Если контура нет —
        /// прямоугольник по прямой осевой линии и толщине стены.</summary>
        public static List<CurveIn> WallFootprint(R.Wall w, long id, string name)
        {
            var loops = new List<CurveIn>();
            try
            {
                // Fine detail; references are not needed for reading coordinates only.
                var opt = new R.Options { ComputeReferences = false, DetailLevel = R.ViewDetailLevel.Fine };
                var ge = w.get_Geometry(opt);
                if (ge != null) foreach (var go in ge)
                {
                    var solid = go as R.Solid;
                    // Only real solids with faces and positive volume are used, and other geometry
                    // objects are skipped.
                    if (solid == null || solid.Faces.Size == 0 || solid.Volume <= 1e-9) continue;
                    foreach (R.Face f in solid.Faces)
                    {
                        var pf = f as R.PlanarFace;
                        // Only planar faces whose normal points almost straight down (Z ≤ −0.99)
                        // are used, so side and top faces are ignored. Each edge loop of such a
                        // face, holes included, becomes a separate ring.
                        if (pf == null || pf.FaceNormal.Z > -0.99) continue;           // нижние горизонтальные грани
                        foreach (R.EdgeArray loop in f.EdgeLoops)
                        {
                            var ci = new CurveIn { Id = id, Kind = "wall", Name = name };
                            foreach (R.Edge ed in loop)
                            {
                                // Edges are taken oriented along the face loop, so consecutive
                                // edge polylines join end to start.
                                var t = Tess(ed.AsCurveFollowingFace(f), id);
                                foreach (var pt in t.Pts)
                                {
                                    // Skips a point equal to the previous one within 1e-6 mm,
                                    // which drops the shared vertex where two edges meet.
                                    var last = ci.Pts.Count > 0 ? ci.Pts[ci.Pts.Count - 1] : null;
                                    if (last == null || Math.Abs(last[0] - pt[0]) > 1e-6 || Math.Abs(last[1] - pt[1]) > 1e-6)
                                        ci.Pts.Add(pt);
                                }
                                ci.Tol = Math.Max(ci.Tol, t.Tol);
                            }
                            // Rings with fewer than three points are dropped; kept rings are
                            // closed by repeating the first point when it differs from the last.
                            if (ci.Pts.Count >= 3)
                            {
                                var f0 = ci.Pts[0]; var f1 = ci.Pts[ci.Pts.Count - 1];
                                if (Math.Abs(f0[0] - f1[0]) > 1e-6 || Math.Abs(f0[1] - f1[1]) > 1e-6)
                                    ci.Pts.Add(new[] { f0[0], f0[1] });
                                loops.Add(ci);
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* фолбэк ниже */ }
            // The fallback needs a straight location line; curved or missing locations leave the
            // list empty.
            if (loops.Count == 0)            // фолбэк: толщина × длина локации
            {
                var lc = w.Location as R.LocationCurve;
                var ln = lc != null ? lc.Curve as R.Line : null;
                if (ln != null)
                {
                    var p0 = ln.GetEndPoint(0); var p1 = ln.GetEndPoint(1);
                    var d = p1 - p0; d = new R.XYZ(d.X, d.Y, 0);
                    if (d.GetLength() > 1e-9)
                    {
                        d = d.Normalize();
                        // Normal in XY scaled to half the width. Example: a wall along +X with a
                        // width of 0.5 ft gets corners 76.2 mm on each side of its axis, as a
                        // closed 5-point rectangle.
                        var n = new R.XYZ(-d.Y, d.X, 0) * (w.Width / 2.0);
                        var ci = new CurveIn { Id = id, Kind = "wall", Name = name };
                        foreach (var p in new[] { p0 + n, p1 + n, p1 - n, p0 - n, p0 + n })
                            ci.Pts.Add(new[] { p.X * Ft, p.Y * Ft });
                        loops.Add(ci);
                    }
                }
            }
            return loops;
        }

        static void AddSpatial(PlanIn plan, R.SpatialElement a, R.SpatialElementBoundaryOptions opt)
        {
            var ai = new AreaIn
            {
                Id = Rvt.Id(a.Id),
                Number = a.Number ?? "",
                Name = P(a, R.BuiltInParameter.ROOM_NAME),
                AreaM2 = a.Area * Ft * Ft / 1e6
            };
            var lp = a.Location as R.LocationPoint;
            if (lp != null) ai.Loc = new[] { lp.Point.X * Ft, lp.Point.Y * Ft };
            else ai.Placed = false; // не размещено — только граница
            try
            {
                // Each boundary loop becomes a list of tessellated segments, each tagged with the
                // id of the element that forms that edge.
                var segs = a.GetBoundarySegments(opt);
                if (segs != null) foreach (var loop in segs)
                {
                    var ring = new List<CurveIn>();
                    foreach (var bs in loop)
                    {
                        var cv = bs.GetCurve();
                        if (cv != null) ring.Add(Tess(cv, Rvt.Id(bs.ElementId)));
                    }
                    if (ring.Count > 0) ai.Loops.Add(ring);
                }
            }
            catch (Exception) { /* элемент без корректного контура — пропускаем контур */ }
            plan.Areas.Add(ai);
        }

        /// <summary>Сбор помещений и зон по выбранным парам «схема × уровень».
        /// Координаты — мм; полилинии — крупная сетка + допуск.</summary>
        public static List<PlanIn> Collect(R.Document doc, IEnumerable<SchemeLevel> scopes, R.View active)
        {
            var res = new List<PlanIn>();
            var opt = new R.SpatialElementBoundaryOptions();
            List<R.Area> allAreas = null;
            List<R.SpatialElement> allRooms = null;
            List<R.Wall> walls = null;
            List<R.CurveElement> allLines = null;   // линии разделения помещений
            Dictionary<long, int> phaseOrder = null;
            var schemeLines = new Dictionary<long, List<R.CurveElement>>();
            foreach (var sc in scopes)
            {
                // All walls are loaded once, on the first scope, and shared by room and area
                // plans.
                if (walls == null) walls = new R.FilteredElementCollector(doc).OfClass(typeof(R.Wall)).Cast<R.Wall>().ToList();
                var plan = new PlanIn
                {
                    Kind = sc.Kind, Scheme = sc.Scheme, Level = sc.Level,
                    SchemeId = sc.SchemeId, LevelId = sc.LevelId
                };
                if (sc.Kind == "rooms")
                {
                    // Rooms, separation lines with geometry, and the phase order are loaded once
                    // on the first room scope; the order is the index in doc.Phases.
                    if (allRooms == null)
                    {
                        allRooms = AllRooms(doc);
                        allLines = new R.FilteredElementCollector(doc).OfCategory(R.BuiltInCategory.OST_RoomSeparationLines)
                            .WhereElementIsNotElementType().OfType<R.CurveElement>()
                            .Where(c => c.GeometryCurve != null).ToList();
                        phaseOrder = new Dictionary<long, int>(); int oi = 0;
                        foreach (R.Phase ph in doc.Phases) phaseOrder[Rvt.Id(ph.Id)] = oi++;
                    }
                    // For room scopes SchemeId holds the phase id; an id not found among the
                    // phases gives -1, which turns off phase filtering in InPhase.
                    int pi; int pidx = phaseOrder.TryGetValue(sc.SchemeId, out pi) ? pi : -1;   // фаза схемы
                    var rview = RoomView(doc, sc.SchemeId, sc.LevelId, active);
                    // -1 when no suitable view exists.
                    plan.ViewId = rview != null ? Rvt.Id(rview.Id) : -1;
                    // Lines on this level that exist in the phase, ordered by id so the output
                    // order is stable.
                    foreach (var lc in allLines.Where(c => Rvt.Id(c.LevelId) == sc.LevelId && InPhase(c, pidx, phaseOrder))
                                              .OrderBy(c => Rvt.Id(c.Id)))
                    {
                        try { plan.Lines.Add(Tess(lc.GeometryCurve, Rvt.Id(lc.Id))); }
                        catch (Exception) { /* вырожденная линия — пропускаем */ }
                    }
                    foreach (var w in walls)
                    {
                        try
                        {
                            var prm = w.get_Parameter(R.BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                            // A value of 0 means the wall does not bound rooms; a wall without
                            // this parameter is kept.
                            if (prm != null && prm.AsInteger() == 0) continue;   // стена не ограничивает помещения
                            if (!OnLevel(w, sc.LevelId, sc.Elevation)) continue;
                            if (!InPhase(w, pidx, phaseOrder)) continue;
                            plan.WallPolys.AddRange(WallFootprint(w, Rvt.Id(w.Id),
                                w.WallType != null ? w.WallType.Name : w.Name));
                        }
                        catch (Exception) { }
                    }
                    foreach (var a in allRooms)
                        if (Rvt.Id(a.LevelId) == sc.LevelId && Rvt.Id(RoomPhase(a)) == sc.SchemeId)
                            AddSpatial(plan, a, opt);
                    res.Add(plan);
                }
                else
                {
                    if (allAreas == null)
                        allAreas = new R.FilteredElementCollector(doc).OfCategory(R.BuiltInCategory.OST_Areas)
                            .WhereElementIsNotElementType().OfType<R.Area>().ToList();
                    List<R.CurveElement> lines;
                    // Boundary lines are fetched once per scheme and reused for each of its
                    // levels.
                    if (!schemeLines.TryGetValue(sc.SchemeId, out lines))
                    {
                        lines = new List<R.CurveElement>();
                        var s = doc.GetElement(Rvt.EId(sc.SchemeId)) as R.AreaScheme;
                        if (s != null) foreach (var lid in LineIds(s))
                        {
                            var li = doc.GetElement(lid) as R.CurveElement;
                            if (li != null && li.GeometryCurve != null) lines.Add(li);
                        }
                        schemeLines[sc.SchemeId] = lines;
                    }
                    var av = AreaView(doc, sc.SchemeId, sc.LevelId, active);
                    plan.ViewId = av != null ? Rvt.Id(av.Id) : -1;
                    // Only lines whose level matches the scope, ordered by id.
                    foreach (var lc in lines.Where(c => Rvt.Id(c.LevelId) == sc.LevelId).OrderBy(c => Rvt.Id(c.Id)))
                    {
                        try { plan.Lines.Add(Tess(lc.GeometryCurve, Rvt.Id(lc.Id))); }
                        catch (Exception) { /* вырожденная линия — пропускаем */ }
                    }
                    // Area plans get wall centrelines with Width in mm rather than footprints;
                    // here no room-bounding or phase filter is applied.
                    foreach (var w in walls)
                    {
                        var lc = w.Location as R.LocationCurve;
                        if (lc == null || lc.Curve == null) continue;
                        try
                        {
                            if (!OnLevel(w, sc.LevelId, sc.Elevation)) continue;
                            var wci = Tess(lc.Curve, Rvt.Id(w.Id), "wall");
                            wci.Width = w.Width * Ft;
                            wci.Name = w.WallType != null ? w.WallType.Name : w.Name;
                            plan.Walls.Add(wci);
                        }
                        catch (Exception) { /* вырожденная осевая линия стены */ }
                    }
                    // Areas are matched on both scheme and level; areas without a scheme are
                    // skipped.
                    foreach (var a in allAreas)
                        if (a.AreaScheme != null && Rvt.Id(a.AreaScheme.Id) == sc.SchemeId
                            && Rvt.Id(a.LevelId) == sc.LevelId)
                            AddSpatial(plan, a, opt);
                    res.Add(plan);
                }
            }
            return res;
        }
    }
}
