/*
 * Builds an AuditInput from an open Revit document by reading levels, area schemes, areas (kept as
 * zones), rooms and exterior walls, with feet turned into millimetres and square feet into square
 * metres. Collect drives it all: it first reads levels, which give zones, rooms and walls their
 * level names and elevations. It then picks one phase to filter rooms and walls, and walks zones,
 * rooms and walls in that order while reporting progress from 5 to 90. Parameter access goes
 * through Lookup, and Str, Num and First turn values into text or numbers. Loops and Poly turn
 * boundaries into flat XY rings, MakeWall turns a wall into a mid-thickness axis polyline, and the
 * notes list record skips and assumptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace XmlAgrZones.Audit
{
    /// <summary>
    /// Сбор полного <see cref="AuditInput"/> из открытой модели Revit: уровни, схемы и помещения зон с
    /// контурами и типовыми параметрами, помещения с контурами и площадями квартир/коэффициентом,
    /// наружные стены, стадии. Только чтение модели.
    /// </summary>
    public static class AuditCollect
    {
        /// <summary>
        /// Used for every number-to-text and text-to-number conversion, so the decimal separator is
        /// always a dot whatever the user's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Multiplying an internal length by Ft gives millimetres, and Ft * Ft / 1e6 turns square
        /// feet into square metres; for example 10 ft² × 92903.04 / 1e6 ≈ 0.929 m².
        /// </summary>
        private const double Ft = 304.8;                                      // 1 фут Revit = 304.8 мм

        // —— имена параметров ————————————————————————————————————————————————
        public static readonly string[] CorpusNames = { "АГР_Корпус", "ДГП_Номер объекта (корпуса)" };
        /// <summary>
        /// Section uses the same first-non-blank rule as the corpus names above.
        /// </summary>
        public static readonly string[] SectionNames = { "АГР_Секция", "ДГП_Номер подобъекта (секции)" };
        /// <summary>
        /// The flat number is the first non-blank value among these three names; Collect's S01 note
        /// fires when none of them is found on the sampled rooms.
        /// </summary>
        public static readonly string[] FlatNumNames = { "ДСК1_Номер квартиры", "ADSK_Номер квартиры", "АГР_Номер квартиры" };
        /// <summary>
        /// Room type text is chosen by the same first-non-blank rule.
        /// </summary>
        public static readonly string[] TypeNames = { "ADSK_Тип помещения", "АГР_Категория функциональной зоны" };
        /// <summary>
        /// Every name here that the zone Lookup can resolve is copied as text into AZone.Params,
        /// and the zone's area names from the config are appended after them.
        /// </summary>
        private static readonly string[] ZoneParamNames = new[]
        {
            "АГР_Корпус", "ДГП_Номер объекта (корпуса)", "АГР_Секция", "ДГП_Номер подобъекта (секции)",
            "АГР_Код помещения и зоны МССК", "ДГП_Код помещения и зоны МССК",
            "АГР_Категория функциональной зоны", "ДГП_Категория функциональной зоны",
            "Подземный этаж", "АГР_Подземный этаж"
        };
        /// <summary>
        /// For rooms these flag names are only copied as text into ARoom.Params; nothing in this
        /// class parses them.
        /// </summary>
        public static readonly string[] FlagNames = { "Подземный этаж", "АГР_Подземный этаж" };

        /// <summary>
        /// The primary flat area; the alternative below is read only when this one yields no
        /// number.
        /// </summary>
        public const string FlatAreaName = "ADSK_Площадь квартиры";
        /// <summary>
        /// Read only when FlatAreaName gives no number; Collect adds a note when the rooms use this
        /// name instead of the primary one.
        /// </summary>
        public const string FlatAreaAltName = "ADSK_Площадь квартиры общая";
        /// <summary>
        /// Parsed with Num into ARoom.AreaCoef; when the rooms lack it, Collect adds a note.
        /// </summary>
        public const string CoefName = "ADSK_Коэффициент площади";

        // —— значения параметров ——————————————————————————————————————————————
        private static readonly Regex NumRx = new Regex(@"-?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Returns null only for a null parameter, so callers can tell "no such parameter" apart
        /// from the empty string returned for no storage, no value or any exception. For numeric
        /// storage the display string formatted by Revit comes first; otherwise the raw integer,
        /// the double as "0.###" (2.5 → "2.5") or the element id number is returned.
        /// </summary>
        private static string Str(Parameter p)
        {
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.None: return "";
                    case StorageType.String: return p.AsString() ?? "";
                    default:
                    {
                        if (!p.HasValue) return "";
                        string vs = p.AsValueString();
                        if (vs != null) return vs;
                        if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(Inv);
                        if (p.StorageType == StorageType.Double) return p.AsDouble().ToString("0.###", Inv);
                        return Rvt.Id(p.AsElementId()).ToString(Inv);
                    }
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Параметр со спецификацией «Площадь»: значение хранится в квадратных футах.</summary>
        private static bool IsAreaSpec(Parameter p)
        {
            // Any failure to read the definition or its data type counts as "not an area", so the
            // value is left in internal units.
            try { return p.Definition.GetDataType().Equals(SpecTypeId.Area); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Only area-spec doubles are converted (ft² to m²); other doubles stay in internal units,
        /// for example lengths in feet. Null, missing values, ElementId or None storage, an
        /// unmatched string and any exception all give false with v = 0.
        /// </summary>
        private static bool Num(Parameter p, out double v)
        {
            v = 0;
            if (p == null) return false;
            try
            {
                if (!p.HasValue) return false;
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        v = p.AsDouble();
                        if (IsAreaSpec(p)) v = v * Ft * Ft / 1e6;
                        return true;
                    case StorageType.Integer: v = p.AsInteger(); return true;
                    case StorageType.String:
                        // Only the first number in the text is used: "12,75 m2" matches "12,75",
                        // the comma becomes a dot, and the value parses as 12.75.
                        Match m = NumRx.Match(p.AsString() ?? "");
                        return m.Success && double.TryParse(m.Value.Replace(',', '.'),
                            NumberStyles.Float, Inv, out v);
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// get may return null for an unknown name; Str then gives null, which counts as blank and
        /// moves on to the next name. The text that is found is returned trimmed, and "" means no
        /// name had any text.
        /// </summary>
        private static string First(Func<string, Parameter> get, string[] names)
        {
            foreach (string n in names)
            {
                string s = Str(get(n));
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return "";
        }

        /// <summary>Текущий набор числовых параметров зоны/помещения (площадных ключей/т.п. из конфига).</summary>
        private static void AreaParamsOf(Func<string, Parameter> get, AuditConfig cfg, Dictionary<string, double> dst)
        {
            // Only values that Num can parse are written, and an existing key in dst is
            // overwritten.
            foreach (string n in cfg.AreaParamNames)
                if (Num(get(n), out double v)) dst[n] = v;
        }

        /// <summary>
        /// The ROOM_NAME built-in parameter is read for both areas and rooms; a missing parameter
        /// or an exception gives "".
        /// </summary>
        private static string NameOf(Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ROOM_NAME);
                return p != null ? p.AsString() ?? "" : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// An element counts as skipped only when it belongs to a design option that is not
        /// primary; main-model elements and read failures are kept.
        /// </summary>
        private static bool NonPrimaryOption(Element e)
        {
            try
            {
                DesignOption o = e.DesignOption;
                return o != null && !o.IsPrimary;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// order maps a phase id to its index in doc.Phases and is used only by the creation-phase
        /// fallback below.
        /// </summary>
        private static bool WallAbsent(Wall w, Phase phase, Dictionary<long, int> order)
        {
            try
            {
                ElementOnPhaseStatus status = w.GetPhaseStatus(phase.Id);
                switch (status)
                {
                    case ElementOnPhaseStatus.Demolished:
                    case ElementOnPhaseStatus.Temporary:
                    case ElementOnPhaseStatus.Past:
                    case ElementOnPhaseStatus.Future: return true;
                }
                // Demolished, temporary, past and future walls are absent on the phase; New,
                // Existing and None (no phase) walls stay in.
                return false;
            }
            catch (Exception) { }
            // The creation-phase fallback runs only when GetPhaseStatus throws, and it returns
            // true when the wall was created after the chosen phase (not yet built on it).
            try
            {
                Parameter ph = w.get_Parameter(BuiltInParameter.PHASE_CREATED);
                long wp = ph != null ? Rvt.Id(ph.AsElementId()) : -1;
                // Example: a wall created in the phase at index 3 with the chosen phase at index 1
                // gives 3 > 1, so the wall is absent. A missing or unknown phase id keeps the
                // wall.
                if (wp > 0 && order.TryGetValue(wp, out int o1) && order.TryGetValue(Rvt.Id(phase.Id), out int o2) && o1 > o2)
                    return true;
            }
            catch (Exception) { }
            return false;
        }

        // —— контуры ————————————————————————————————————————————————————————————
        private static List<double[]> Poly(Curve c)
        {
            // A straight line yields its two end points. Any other curve is sampled at n + 1
            // evenly spaced normalized parameters, with n = ceil(length in mm / 50) limited to
            // 4..400; a 1 m arc gives 20 segments and 21 points. Z is dropped and coordinates are
            // in millimetres.
            var pts = new List<double[]>();
            if (c is Line)
            {
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                pts.Add(new[] { p0.X * Ft, p0.Y * Ft });
                pts.Add(new[] { p1.X * Ft, p1.Y * Ft });
                return pts;
            }
            int n = (int)Math.Max(4, Math.Min(400, Math.Ceiling(c.Length * Ft / 50.0)));
            for (int i = 0; i <= n; i++)
            {
                XYZ p = c.Evaluate(i / (double)n, true);
                pts.Add(new[] { p.X * Ft, p.Y * Ft });
            }
            return pts;
        }

        /// <summary>
        /// Squared distance, so the thresholds below are squared millimetres: 1e-6 means 0.001 mm
        /// and 1e-4 means 0.01 mm.
        /// </summary>
        private static double D2(double[] a, double[] b) => (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);

        /// <summary>
        /// Turns each boundary loop into one Ring of interleaved millimetre XY. If
        /// GetBoundarySegments fails, the result is an empty list; a segment whose curve cannot be
        /// read is skipped, and the loop is stitched from the rest.
        /// </summary>
        private static List<Ring> Loops(SpatialElement e, SpatialElementBoundaryOptions opt)
        {
            var res = new List<Ring>();
            IList<IList<BoundarySegment>> segs;
            try { segs = e.GetBoundarySegments(opt); }
            catch (Exception) { return res; }
            if (segs == null) return res;
            foreach (IList<BoundarySegment> loop in segs)
            {
                var polys = new List<List<double[]>>();
                foreach (BoundarySegment s in loop)
                {
                    try
                    {
                        Curve cv = s.GetCurve();
                        if (cv != null) polys.Add(Poly(cv));
                    }
                    catch (Exception) { }
                }
                // A loop whose curves all failed adds no ring.
                if (polys.Count == 0) continue;
                // ориентация первых двух полилиний цикла (конец к началу/концу другой)
                if (polys.Count > 1)
                {
                    // The first polyline has no predecessor to orient it, so it is reversed when
                    // its start lies nearer either end of the second polyline than its end does,
                    // and the chain then runs from its end into the second.
                    var a = polys[0]; var b = polys[1];
                    double d11 = D2(a[a.Count - 1], b[0]);
                    double d12 = D2(a[a.Count - 1], b[b.Count - 1]);
                    if (Math.Min(D2(a[0], b[0]), D2(a[0], b[b.Count - 1])) < Math.Min(d11, d12))
                        a.Reverse();
                }
                var pts = new List<double[]>();
                double[] prev = null;
                for (int i = 0; i < polys.Count; i++)
                {
                    var pl = polys[i];
                    // Each later polyline is flipped when its end lies nearer the previous
                    // polyline's last point than its start does, so points keep a single direction
                    // around the loop.
                    if (prev != null && D2(pl[pl.Count - 1], prev) < D2(pl[0], prev)) pl.Reverse();
                    // Every point but the last one is appended, and a point within 0.001 mm of the
                    // last appended point is dropped as a duplicate.
                    for (int k = 0; k < pl.Count - 1; k++)
                        if (pts.Count == 0 || D2(pts[pts.Count - 1], pl[k]) > 1e-6) pts.Add(pl[k]);
                    // конечная точка не добавляется, если с неё начинается следующая полилиния
                    List<double[]> next = polys[(i + 1) % polys.Count];
                    // For the final polyline, next wraps to polys[0], so the closing point is
                    // normally dropped. Where there is a gap larger than 0.01 mm, both sides of
                    // the gap are kept.
                    double[] last = pl[pl.Count - 1];
                    if (!(D2(last, next[0]) < 1e-4 || D2(last, next[next.Count - 1]) < 1e-4))
                        if (pts.Count == 0 || D2(pts[pts.Count - 1], last) > 1e-6) pts.Add(last);
                    prev = last;
                }
                // Drops a closing point that repeats the first one, so the ring is stored open.
                if (pts.Count > 1 && D2(pts[0], pts[pts.Count - 1]) < 1e-6) pts.RemoveAt(pts.Count - 1);
                // Fewer than three distinct points encloses no area, so the loop is dropped.
                if (pts.Count < 3) continue;
                // Xy holds x0, y0, x1, y1, …; a triangle of three points gives six numbers.
                var ring = new Ring { Xy = new double[pts.Count * 2] };
                for (int i = 0; i < pts.Count; i++) { ring.Xy[2 * i] = pts[i][0]; ring.Xy[2 * i + 1] = pts[i][1]; }
                res.Add(ring);
            }
            return res;
        }

        // —— поиск параметров ————————————————————————————————————————————————————
        /// <summary>Способ чтения каждого параметра (общий — по GUID, встроенный — по BuiltInParameter,
        /// иначе по имени), определённый по образцу элементов.</summary>
        private class Lookup
        {
            /// <summary>
            /// One reader per parameter name, keyed case-insensitively.
            /// </summary>
            private readonly Dictionary<string, Func<Element, Parameter>> getters =
                new Dictionary<string, Func<Element, Parameter>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// For each wanted name, the first sampled element that exposes it decides how it is
            /// read for all elements: shared parameters by GUID, built-in ones by BuiltInParameter,
            /// anything else by LookupParameter on the name. A name absent from every sampled
            /// element gets no reader, so Has is false and Get returns null for all elements.
            /// </summary>
            public Lookup(IEnumerable<Element> sample, IEnumerable<string> names)
            {
                var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                foreach (Element el in sample)
                {
                    foreach (Parameter p in el.Parameters)
                    {
                        string name;
                        try { name = p.Definition != null ? p.Definition.Name : null; }
                        catch (Exception) { continue; }
                        // Repeated definitions with the same name after the first are ignored, so
                        // the first match wins.
                        if (name == null || !wanted.Contains(name) || getters.ContainsKey(name)) continue;
                        try
                        {
                            if (p.IsShared)
                            {
                                Guid g = p.GUID;
                                // g is copied into a local, so each lambda keeps its own
                                // parameter's GUID.
                                getters[name] = x => x.get_Parameter(g);
                            }
                            else if (p.Definition is InternalDefinition idef && idef.BuiltInParameter != BuiltInParameter.INVALID)
                            {
                                BuiltInParameter bip = idef.BuiltInParameter;
                                getters[name] = x => x.get_Parameter(bip);
                            }
                            else
                            {
                                string nm = name;
                                getters[name] = x => x.LookupParameter(nm);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            public bool Has(string name) => getters.ContainsKey(name);

            /// <summary>
            /// Returns null for a name with no reader or when the reader throws.
            /// </summary>
            public Parameter Get(Element e, string name)
            {
                try
                {
                    return getters.TryGetValue(name, out Func<Element, Parameter> f) ? f(e) : null;
                }
                catch (Exception) { return null; }
            }
        }

        // —— оболочка типа стены ————————————————————————————————————————————————
        private class WallShell { public double W; public double Ext; public double Int; public bool Core; }

        /// <summary>
        /// Counters filled by MakeWall: Shifted for axes moved to mid-thickness, NoShift for axes
        /// left as drawn despite a needed shift, NoOrientation for walls whose exterior side
        /// Wall.Orientation could not give, Curved for non-line axes. Collect turns them into
        /// notes.
        /// </summary>
        private class WallStats { public int Shifted; public int NoShift; public int NoOrientation; public int Curved; }

        /// <summary>
        /// Results are cached per wall type id. W is the sum of layer widths, or WallType.Width
        /// when there is no structure or the sum is zero. Ext sums the exterior shell layers from
        /// the start of the list, and Int sums the interior ones from the end. Example: layers of
        /// 20, 200 and 10 mm with one shell layer on each side give Ext 20, Int 10, Core true and W
        /// 230 mm (held in feet).
        /// </summary>
        private static WallShell Shell(WallType wt, Dictionary<long, WallShell> cache)
        {
            long key = Rvt.Id(wt.Id);
            if (cache.TryGetValue(key, out WallShell s)) return s;
            s = new WallShell { W = wt.Width };
            try
            {
                CompoundStructure cs = wt.GetCompoundStructure();
                if (cs != null)
                {
                    IList<CompoundStructureLayer> layers = cs.GetLayers();
                    int n = cs.GetNumberOfShellLayers(ShellLayerType.Exterior);
                    int k = cs.GetNumberOfShellLayers(ShellLayerType.Interior);
                    for (int i = 0; i < n && i < layers.Count; i++) s.Ext += layers[i].Width;
                    for (int i = 0; i < k && i < layers.Count; i++) s.Int += layers[layers.Count - 1 - i].Width;
                    s.Core = n + k < layers.Count;
                    double tw = layers.Sum(l => l.Width);
                    if (tw > 1e-9) s.W = tw;
                }
            }
            catch (Exception) { }
            // On an exception the partly filled shell is still cached, so later walls of that type
            // reuse it.
            cache[key] = s;
            return s;
        }

        /// <summary>
        /// Returns null for walls without a location curve or type, walls whose type function is
        /// not Exterior, stacked walls, zero-length lines and curves with fewer than two usable
        /// samples. Otherwise the axis comes back in millimetres, moved to mid-thickness where that
        /// can be worked out.
        /// </summary>
        private static AWall MakeWall(Wall w, Dictionary<long, ALevel> levels, double zDeltaFt,
            Dictionary<long, WallShell> shells, WallStats st)
        {
            var lc = w.Location as LocationCurve;
            WallType wt = w.WallType;
            if (lc == null || lc.Curve == null || wt == null) return null;
            if (wt.Function != WallFunction.Exterior) return null;
            if (w.IsStackedWall) return null;
            Curve curve = lc.Curve;

            WallShell sh = Shell(wt, shells);
            // The larger of the instance width and the type's layer sum is used as thickness until
            // measured faces replace it.
            double width = Math.Max(w.Width, sh.W);
            bool resolved = true;
            int loc = 0;
            try
            {
                Parameter p = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                if (p != null) loc = p.AsInteger();
            }
            catch (Exception) { }
            double target;                  // расстояние от наружной грани до линии привязки, фут
            switch (loc)
            {
                case 0: target = width / 2.0; break;  // ось стены
                case 1:                               // ось несущего слоя
                    if (sh.Core) target = (sh.Ext + (width - sh.Int)) / 2.0;
                    else { target = width / 2.0; resolved = false; }
                    break;
                case 2: target = 0; break;            // чистовая поверхность: наружная
                case 3: target = width; break;        // чистовая поверхность: внутренняя
                case 4:                               // несущий слой: наружная сторона
                    if (sh.Core) target = sh.Ext;
                    else { target = width / 2.0; resolved = false; }
                    break;
                case 5:                               // несущий слой: внутренняя сторона
                    if (sh.Core) target = width - sh.Int;
                    else { target = width / 2.0; resolved = false; }
                    break;
                default: target = width / 2.0; resolved = false; break;
            }
            // dc is the signed shift from the location line to the centre along the outward
            // normal. Example: width 300 mm with the exterior finish as the line gives target 0
            // and dc = −150 mm, which moves the axis 150 mm inward.
            double dc = target - width / 2.0;

            var cm = new List<double[]>();      // [x, y] футы
            var tn = new List<double[]>();      // единичные касательные
            // A straight wall yields two points sharing one unit tangent, in feet.
            if (curve is Line line)
            {
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                double ddx = b.X - a.X, ddy = b.Y - a.Y, ll = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (ll < 1e-9) return null;
                cm.Add(new[] { a.X, a.Y }); tn.Add(new[] { ddx / ll, ddy / ll });
                cm.Add(new[] { b.X, b.Y }); tn.Add(new[] { ddx / ll, ddy / ll });
            }
            else                                // Arc и любые другие кривые: ломаная с шагом 200 мм
            {
                st.Curved++;
                // n = ceil(length in mm / 200) limited to 2..400, so a 5 m arc gives 25 segments.
                // Samples whose XY derivative is near zero are left out, together with their
                // tangent.
                int n = (int)Math.Max(2, Math.Min(400, Math.Ceiling(curve.Length * Ft / 200.0)));
                for (int i = 0; i <= n; i++)
                {
                    Transform tr = curve.ComputeDerivatives(i / (double)n, true);
                    double dx = tr.BasisX.X, dy = tr.BasisX.Y, dl = Math.Sqrt(dx * dx + dy * dy);
                    if (dl < 1e-12) continue;
                    cm.Add(new[] { tr.Origin.X, tr.Origin.Y });
                    tn.Add(new[] { dx / dl, dy / dl });
                }
                if (cm.Count < 2) return null;
            }

            // наружная сторона: с какой стороны оси лежит наружная грань (Wall.Orientation)
            int sgn = 1;
            bool sgnOk = false;
            try
            {
                // sgn = +1 means the exterior side lies left of the axis direction. Without a
                // usable orientation it stays +1, the left-side default reported in the notes.
                XYZ o = w.Orientation;
                double l2 = Math.Sqrt(o.X * o.X + o.Y * o.Y);
                if (l2 > 1e-9)
                {
                    double side = (o.X * -tn[0][1] + o.Y * tn[0][0]) / l2;      // cos угла к левой нормали
                    if (Math.Abs(side) > 1e-6) { sgn = side > 0 ? 1 : -1; sgnOk = true; }
                }
            }
            catch (Exception) { }
            if (!sgnOk) st.NoOrientation++;

            // пересчёт оси к середине толщины по реальным наружной и внутренней граням стены
            double[] off = null;                           // смещения точек оси, фут
            double offAvg = 0;                             // средняя фактическая толщина, фут
            try
            {
                // Index [0] or the face lookup can throw; the catch then clears off, and the
                // type-based dc shift is used instead.
                Face se = w.GetGeometryObjectFromReference(HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior)[0]) as Face;
                Face si = w.GetGeometryObjectFromReference(HostObjectUtils.GetSideFaces(w, ShellLayerType.Interior)[0]) as Face;
                if (se != null && si != null)
                {
                    double z0 = curve.GetEndPoint(0).Z + 0.5;      // на 0.5 фута выше низа оси
                    double[] buf = new double[cm.Count * 3];       // OffX, OffY, L на каждую точку оси, фут
                    bool[] ok = new bool[cm.Count];
                    int got = 0; double lsum = 0;
                    for (int i = 0; i < cm.Count; i++)
                    {
                        double ax = cm[i][0], ay = cm[i][1];
                        // For a straight wall every sample projects from the line's midpoint, so
                        // both axis points get the same offset.
                        if (curve is Line) { ax = (cm[0][0] + cm[cm.Count - 1][0]) / 2.0; ay = (cm[0][1] + cm[cm.Count - 1][1]) / 2.0; }
                        var p = new XYZ(ax, ay, z0);
                        IntersectionResult iO = se.Project(p), iI = si.Project(p);   // середина трассы:
                        if (iO == null || iI == null) continue;                        // выпуклые участки — нормаль стены
                        XYZ n = se.ComputeNormal(iO.UVPoint);
                        double nl = Math.Sqrt(n.X * n.X + n.Y * n.Y);
                        if (nl < 1e-9) continue;
                        double nx = n.X / nl, ny = n.Y / nl;
                        // lo and li are signed distances from p to the exterior and interior faces
                        // along the exterior face normal. Example: lo = 0.6 ft and li = −0.4 ft
                        // give a thickness la = 1.0 ft and m = 0.1 ft, so the point moves 0.1 ft
                        // outward to the middle.
                        double lo = (iO.XYZPoint.X - p.X) * nx + (iO.XYZPoint.Y - p.Y) * ny;       // со знаком
                        double li = (iI.XYZPoint.X - p.X) * nx + (iI.XYZPoint.Y - p.Y) * ny;
                        double la = lo - li;                                           // > 0, наружу по нормали
                        // Measured thicknesses outside 0.02–3.5 ft (about 6–1067 mm) are treated
                        // as bad projections and skipped.
                        if (la < 0.02 || la > 3.5) continue;
                        double m = (lo + li) / 2.0;                                    // к середине толщины
                        buf[3 * i] = nx * m; buf[3 * i + 1] = ny * m; buf[3 * i + 2] = la;
                        ok[i] = true; got++; lsum += la;
                        if (got == 1)                                                  // знак «наружу»: 2D-нормаль
                        {                                                              // оси — поворот налево
                            double d3 = nx * -tn[i][1] + ny * tn[i][0];                // на этой же точке
                            // The sign from the measured face normal overrides the one taken from
                            // Wall.Orientation.
                            if (Math.Abs(d3) > 1e-6) { sgn = d3 > 0 ? 1 : -1; sgnOk = true; }
                        }
                    }
                    if (got > 0)
                    {
                        // A sample without a measurement copies the XY offset of the nearest
                        // measured sample; on a tie the lower index wins because the comparison is
                        // strict.
                        for (int i = 0; i < cm.Count; i++)
                        {
                            if (ok[i]) continue;
                            int b2 = -1;
                            for (int m = 0; m < cm.Count; m++)
                                if (ok[m] && (b2 < 0 || Math.Abs(m - i) < Math.Abs(b2 - i))) b2 = m;
                            buf[3 * i] = buf[3 * b2]; buf[3 * i + 1] = buf[3 * b2 + 1];
                        }
                        off = buf;
                        // offAvg averages only the samples that were actually measured.
                        offAvg = lsum / got;
                    }
                }
            }
            catch (Exception) { off = null; }

            // Measured face offsets come first. Without them, the type-based dc is applied only
            // when the reference line was resolved and the exterior side is known; otherwise the
            // axis stays as drawn and counts as NoShift. A centred line (dc ≈ 0) counts as
            // neither.
            bool shiftDc = off == null && Math.Abs(dc) > 1e-9;
            if (off != null) { st.Shifted++; width = offAvg; }   // фактическая толщина вместо типовой
            else if (shiftDc)
            {
                if (resolved && sgnOk) st.Shifted++;
                else { st.NoShift++; shiftDc = false; }
            }

            var pol = new double[cm.Count * 2];
            for (int i = 0; i < cm.Count; i++)
            {
                double x = cm[i][0], y = cm[i][1];
                if (off != null) { x += off[3 * i]; y += off[3 * i + 1]; }   // пересчёт по граням
                else if (shiftDc)
                {
                    double nx = -tn[i][1] * sgn, ny = tn[i][0] * sgn;
                    x += nx * dc; y += ny * dc;
                }
                // Offsets are applied in feet, and the result is converted to millimetres only
                // here.
                pol[2 * i] = x * Ft; pol[2 * i + 1] = y * Ft;
            }

            var aw = new AWall
            {
                Id = Rvt.Id(w.Id),
                LevelId = Rvt.Id(w.LevelId),
                Exterior = true,
                ThicknessMm = width * Ft,
                Axis = pol,
                Curtain = wt.Kind == WallKind.Curtain,
                ExtSign = sgn
            };
            // The bounding box Z is shifted by zDeltaFt so heights match the project elevations
            // used for levels. Without a box, the base is the level elevation and the top adds the
            // unconnected height, which stays 0 when unreadable.
            BoundingBoxXYZ bb = w.get_BoundingBox(null);
            if (bb != null)
            {
                aw.BaseElevMm = (bb.Min.Z - zDeltaFt) * Ft;
                aw.TopElevMm = (bb.Max.Z - zDeltaFt) * Ft;
            }
            else if (levels.TryGetValue(aw.LevelId, out ALevel lev))
            {
                double uns = 0;
                try
                {
                    Parameter up = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (up != null) uns = up.AsDouble() * Ft;
                }
                catch (Exception) { }
                aw.BaseElevMm = lev.ElevMm;
                aw.TopElevMm = lev.ElevMm + uns;
            }
            return aw;
        }

        // —— основной сбор ——————————————————————————————————————————————————————
        public static AuditInput Collect(Document doc, AuditConfig cfg, out List<string> notes,
            Action<string, double> progress = null, View activeView = null)
        {
            // notes is assigned before any work so the caller always receives a list. Steps run in
            // a fixed order: levels first, because zones, rooms and walls look up level names and
            // elevations; then phase selection, which filters rooms and walls.
            notes = new List<string>();
            var input = new AuditInput { DocTitle = doc.Title };
            // P quietly ignores progress when no callback is given.
            Action<string, double> P = (s, p) => { if (progress != null) progress(s, p); };

            // уровни
            P("Сбор: уровни…", 5);
            // Levels are sorted by Elevation. zDelta comes from the lowest level as Elevation −
            // ProjectElevation; for example, 10 ft minus 0 gives 10, so a wall box bottom at 10 ft
            // maps to 0 mm. With no levels, zDelta stays 0.
            var levels = new Dictionary<long, ALevel>();
            double zDelta = 0;
            bool zSet = true;
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(x => x.Elevation))
            {
                double proj = lv.ProjectElevation;
                if (zSet) { zDelta = lv.Elevation - proj; zSet = false; }
                var a = new ALevel { Id = Rvt.Id(lv.Id), Name = lv.Name, ElevMm = proj * Ft };
                levels[a.Id] = a;
                input.Levels.Add(a);
            }

            // все схемы (список для S01)
            foreach (AreaScheme s in new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>())
                if (!input.AllSchemeNames.Contains(s.Name)) input.AllSchemeNames.Add(s.Name);

            // стадия
            Phase stage = null;
            // phaseOrder records each phase's position in doc.Phases so WallAbsent can compare
            // creation phases.
            var phaseOrder = new Dictionary<long, int>();
            int nPhases = 0;
            try
            {
                var phs = new List<Phase>();
                foreach (Phase p in doc.Phases) phs.Add(p);
                nPhases = phs.Count;
                for (int i = 0; i < phs.Count; i++) phaseOrder[Rvt.Id(phs[i].Id)] = i;
                long vp = -1;
                if (activeView != null)
                {
                    try
                    {
                        Parameter p = activeView.get_Parameter(BuiltInParameter.VIEW_PHASE);
                        if (p != null) vp = Rvt.Id(p.AsElementId());
                    }
                    catch (Exception) { }
                }
                // The active view's phase is used when it matches a document phase; otherwise the
                // last phase is taken. Any exception leaves stage null, and rooms and walls then
                // go unfiltered.
                if (vp > 0) stage = phs.FirstOrDefault(x => Rvt.Id(x.Id) == vp);
                if (stage == null && phs.Count > 0) stage = phs[phs.Count - 1];
            }
            catch (Exception) { stage = null; }
            if (stage != null && nPhases > 1)
                notes.Add("В проекте стадий: " + nPhases + ". Принята стадия «" + stage.Name +
                    "» (стадия активного вида, иначе последняя): помещения других стадий и стены," +
                    " снесённые или ещё не построенные на ней, не проверялись.");
            else if (stage == null)
                notes.Add("Стадию определить не удалось: помещения и стены собраны без фильтра по стадиям" +
                    " (возможен двойной счёт при нескольких стадиях).");

            // nDesignSkip is shared by zones, rooms and walls; nPhaseSkip counts rooms only and
            // nWallSkip counts walls only.
            int nDesignSkip = 0, nPhaseSkip = 0, nWallSkip = 0;

            // зоны
            P("Сбор: зоны…", 10);
            // Zones use default boundary options, while rooms below use the Finish boundary
            // location.
            var zoneOpt = new SpatialElementBoundaryOptions();
            var zones = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas)
                .WhereElementIsNotElementType().OfType<Area>().ToList();
            // параметры зон и площадные параметры из конфига
            var zoneNames = new List<string>(ZoneParamNames);
            zoneNames.AddRange(cfg.AreaParamNames ?? new List<string>());
            // Parameter readers are chosen from the first eight zones only.
            var zlk = new Lookup(zones.Take(8), zoneNames);
            int zi = 0;
            foreach (Area a in zones)
            {
                // Progress is reported every 500 zones and mapped onto 10–20.
                if (++zi % 500 == 0) P("Сбор: зоны " + zi + " из " + zones.Count + "…", 10 + 10.0 * zi / Math.Max(1, zones.Count));
                // Zones are filtered only by design option, not by phase.
                if (NonPrimaryOption(a)) { nDesignSkip++; continue; }
                var z = new AZone
                {
                    Id = Rvt.Id(a.Id),
                    Number = a.Number ?? "",
                    Name = NameOf(a),
                    SchemeName = a.AreaScheme != null ? a.AreaScheme.Name : "",
                    LevelId = Rvt.Id(a.LevelId),
                    Placed = a.Location != null,
                    AreaM2 = a.Area * Ft * Ft / 1e6,
                    PerimeterMm = a.Perimeter * Ft
                };
                // A zone on a level missing from the map keeps its default level name and
                // elevation.
                if (levels.TryGetValue(z.LevelId, out ALevel lv2)) { z.LevelName = lv2.Name; z.ElevMm = lv2.ElevMm; }
                // Unplaced or zero-area zones get no boundary loops.
                if (z.Placed && z.AreaM2 > 0) z.Loops = Loops(a, zoneOpt);
                foreach (string n in zoneNames)
                    if (zlk.Has(n) && !z.Params.ContainsKey(n)) z.Params[n] = Str(zlk.Get(a, n)) ?? "";
                z.Corpus = First(n => zlk.Get(a, n), CorpusNames);
                z.Section = First(n => zlk.Get(a, n), SectionNames);
                AreaParamsOf(n => zlk.Get(a, n), cfg, z.AreaParams);
                input.Zones.Add(z);
            }

            // помещения
            P("Сбор: помещения…", 20);
            // Rooms in non-primary design options are dropped first. With a known stage, a room
            // whose phase id is positive and differs from the stage is also dropped; rooms without
            // a readable phase stay in.
            var rooms = new List<Room>();
            foreach (Room r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>())
            {
                if (NonPrimaryOption(r)) { nDesignSkip++; continue; }
                if (stage != null)
                {
                    long rp = -1;
                    try
                    {
                        Parameter p = r.get_Parameter(BuiltInParameter.ROOM_PHASE_ID);
                        if (p != null) rp = Rvt.Id(p.AsElementId());
                    }
                    catch (Exception) { }
                    if (rp > 0 && rp != Rvt.Id(stage.Id)) { nPhaseSkip++; continue; }
                }
                rooms.Add(r);
            }
            var roomNames = new List<string>();
            roomNames.AddRange(CorpusNames);
            roomNames.AddRange(SectionNames);
            roomNames.AddRange(FlatNumNames);
            roomNames.AddRange(TypeNames);
            roomNames.AddRange(FlagNames);
            roomNames.Add(FlatAreaName);
            roomNames.Add(FlatAreaAltName);
            roomNames.Add(CoefName);
            roomNames.AddRange(cfg.AreaParamNames);
            // Parameter readers are chosen from the first eight rooms that passed the filters.
            var lk = new Lookup(rooms.Take(8), roomNames);
            var roomOpt = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            int ri = 0;
            foreach (Room r in rooms)
            {
                // Progress is reported every 1000 rooms and mapped onto 20–75.
                if (++ri % 1000 == 0) P("Сбор: помещения " + ri + " из " + rooms.Count + "…", 20 + 55.0 * ri / Math.Max(1, rooms.Count));
                var ar = new ARoom
                {
                    Id = Rvt.Id(r.Id),
                    Number = r.Number ?? "",
                    Name = NameOf(r),
                    LevelId = Rvt.Id(r.LevelId),
                    Placed = r.Location != null,
                    AreaM2 = r.Area * Ft * Ft / 1e6
                };
                if (levels.TryGetValue(ar.LevelId, out ALevel lv)) ar.LevelName = lv.Name;
                // If the unbounded height cannot be read, HeightMm keeps its default.
                try { ar.HeightMm = r.UnboundedHeight * Ft; } catch (Exception) { }
                if (r.Location is LocationPoint lp) { ar.CenterX = lp.Point.X * Ft; ar.CenterY = lp.Point.Y * Ft; }   // точка размещения помещения
                
                if (ar.Placed && ar.AreaM2 > 0) ar.Loops = Loops(r, roomOpt);
                foreach (string n in roomNames)
                    if (lk.Has(n) && !ar.Params.ContainsKey(n)) ar.Params[n] = Str(lk.Get(r, n)) ?? "";
                ar.Corpus = First(n => lk.Get(r, n), CorpusNames);
                ar.Section = First(n => lk.Get(r, n), SectionNames);
                ar.FlatNumber = First(n => lk.Get(r, n), FlatNumNames);
                ar.TypeText = First(n => lk.Get(r, n), TypeNames);
                // The alternative flat area is read only when the primary one is missing or
                // unparseable; area-spec values arrive already in m².
                if (Num(lk.Get(r, FlatAreaName), out double fa)) ar.FlatAreaM2 = fa;
                else if (Num(lk.Get(r, FlatAreaAltName), out double fa2)) ar.FlatAreaM2 = fa2;
                if (Num(lk.Get(r, CoefName), out double co)) ar.AreaCoef = co;
                AreaParamsOf(n => lk.Get(r, n), cfg, ar.AreaParams);
                input.Rooms.Add(ar);
            }
            // These notes rest on Lookup.Has, so they describe what the eight sampled rooms
            // expose.
            if (rooms.Count > 0)
            {
                if ((!lk.Has(FlatAreaName) && !lk.Has(FlatAreaAltName)) || FlatNumNames.All(n => !lk.Has(n)))
                    notes.Add("S01 (площадь квартир): у помещений нет параметра «" + FlatAreaName +
                        "» (запасной — «" + FlatAreaAltName + "») и/или номера квартиры (" +
                        string.Join(", ", FlatNumNames) + ") — проверка не выполняется.");
                else if (!lk.Has(FlatAreaName))
                    notes.Add("S01: параметра «" + FlatAreaName + "» нет, площадь квартиры взята из «" +
                        FlatAreaAltName + "» (включает летние помещения с коэффициентом) — возможны расхождения с суммой помещений.");
                if (!lk.Has(CoefName))
                    notes.Add("Нет параметра «" + CoefName + "»: балконы, лоджии и террасы определяются только по названию помещения.");
            }

            // наружные стены
            P("Сбор: наружные стены…", 78);
            // The wall-type shell cache and the counters are shared by every wall in the loop.
            var shells = new Dictionary<long, WallShell>();
            var wst = new WallStats();
            int nWalls = 0;
            // nWalls counts every wall, including the ones skipped or rejected later, so the note
            // compares all walls with the exterior walls collected.
            foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                ++nWalls;
                if (NonPrimaryOption(w)) { nDesignSkip++; continue; }
                // Phase filtering applies only when a stage was found.
                if (stage != null && WallAbsent(w, stage, phaseOrder)) { nWallSkip++; continue; }
                try
                {
                    // An exception inside MakeWall drops that wall without a note.
                    AWall aw = MakeWall(w, levels, zDelta, shells, wst);
                    if (aw != null) input.Walls.Add(aw);
                }
                catch (Exception) { }
            }
            P("Сбор: готово", 90);
            notes.Add("Стены: из " + nWalls + " в модели собрано наружных (функция типа «Наружная»): " +
                input.Walls.Count + ". Стены присоединённых связей (RevitLinkInstance) не учитываются.");

            if (nDesignSkip > 0) notes.Add("Пропущено элементов из неосновных вариантов конструкции (зоны, помещения, стены): " + nDesignSkip + ".");
            if (nPhaseSkip > 0) notes.Add("Пропущено помещений другой стадии: " + nPhaseSkip + ".");
            if (nWallSkip > 0) notes.Add("Пропущено стен, снесённых или не построенных на принятой стадии: " + nWallSkip + ".");
            if (wst.Shifted > 0) notes.Add("Линия привязки пересчитана к середине толщины у " + wst.Shifted +
                " наружных стен (по реальным наружной и внутренней граням стены).");
            if (wst.NoShift > 0) notes.Add("Не удалось пересчитать линию привязки к середине толщины у " + wst.NoShift +
                " наружных стен (нет слоёв ядра у типа или не определена наружная сторона): ось взята как есть" +
                " — положение контура зон у них может оцениваться неточно.");
            if (wst.NoOrientation > 0) notes.Add("У " + wst.NoOrientation + " наружных стен не определена наружная" +
                " сторона (Wall.Orientation): принята сторона слева от направления оси.");
            if (wst.Curved > 0) notes.Add("Изогнутых наружных стен: " + wst.Curved + " (ось передана ломаной с шагом около 200 мм).");
            // This check runs over the filtered room list and matches the rooms that Loops
            // skipped.
            if (rooms.Count > 0 && rooms.Any(x => x.Location == null || x.Area <= 0))
                notes.Add("Помещения без размещения или с нулевой площадью переданы в проверку без контуров.");
            return input;
        }
    }
}
