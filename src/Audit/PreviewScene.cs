/*
 * Turns one audit issue into a drawable plan scene. BuildCore resolves the issue to a culprit zone
 * or room and picks its level and scheme. It gives every zone and room on that level, and each
 * qualifying wall, a role, and stores each as a PItem whose bounds grow two accumulators: hot and
 * all. Those accumulators then become the padded focus and overall rectangles. The legend is built
 * last from the roles present in Items, using the same Style table. Build wraps BuildCore and, on
 * any exception, returns a scene holding only a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace XmlAgrZones.Audit
{
    /// <summary>Сцена превью по конкретному замечанию:
    /// what — контур(ы) виновника (главное)
    /// why — его схема и соседи той же схемы его уровня
    /// where — остальные зоны и помещения этого уровня
    /// target — схема, куда должно входить (где возможно)
    /// frame — рамка, если контуров нет
    /// focus — цель кадра, all — охват всех отрисованных контуров.</summary>
    public class PreviewScene
    {
        /// <summary>
        /// HasFocus marks Fx0..Fy1 as valid, HasAll marks Ax0..Ay1, and HasPoint marks Px/Py.
        /// FrameOnly is set only when the padded frame rectangle was added.
        /// </summary>
        public bool HasFocus, HasAll, HasPoint, FrameOnly;
        public List<PItem> Items = new List<PItem>();
        public double Fx0, Fy0, Fx1, Fy1;   // фокус
        public double Ax0, Ay0, Ax1, Ay1;   // все
        public double Px, Py;               // точка
        /// <summary>
        /// Used only for the legend entry of the issue point.
        /// </summary>
        public readonly static Color MarkerColor = Rgb("#ff4d3a");

        // Легенда строится по фактически отрисованным слоям, а не по роли.
        public List<PLegend> Legend = new List<PLegend>();
        public string Message = "";

        /// <summary>
        /// Parses the hex string with the WPF ColorConverter and then replaces the alpha. For
        /// example, Rgb("#8fb8e8", 26) gives a nearly transparent fill, and the default a = 255 is
        /// opaque.
        /// </summary>
        public static Color Rgb(string hex, byte a = 255)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            c.A = a; return c;
        }

        /// <summary>Один источник цветов сцены — и для канваса, и для легенды.</summary>
        public static void Style(PRole r, out Color fill, out Color stroke, out double px, out bool dash)
        {
            // These defaults apply unless a case overrides them: transparent fill, solid line, 1
            // px. Roles without a case, such as WallRel, fall to the default branch and get a 5 px
            // yellow stroke.
            fill = Colors.Transparent; dash = false; px = 1;
            switch (r)
            {
                case PRole.Other: stroke = Rgb("#8a7c66", 210); px = 1; break;
                case PRole.Same: fill = Rgb("#8fb8e8", 26); stroke = Rgb("#8fb8e8", 170); px = 1.2; break;
                case PRole.Room: fill = Rgb("#a89a82", 34); stroke = Rgb("#c2b08f", 190); px = 1; break;
                case PRole.Target: fill = Rgb("#6fcf7f", 36); stroke = Rgb("#6fcf7f", 255); px = 2; dash = true; break;
                case PRole.Second: fill = Rgb("#3ec9d6", 80); stroke = Rgb("#3ec9d6", 255); px = 2.5; break;
                case PRole.Culprit: fill = Rgb("#FC5C02", 90); stroke = Rgb("#ff7a2e", 255); px = 2.5; break;
                case PRole.Frame: fill = Rgb("#f3c553", 46); stroke = Rgb("#f3c553", 255); px = 2; break;
                case PRole.FrameRect: stroke = Rgb("#f3c553", 255); px = 1.5; dash = true; break;
                case PRole.Wall: stroke = Rgb("#e1d9c8", 255); px = 3; break;
                default: stroke = Rgb("#ffe14a", 255); px = 5; break;
            }
        }

        /// <summary>
        /// Rejects NaN, infinities and magnitudes of 1e9 or more, so one bad coordinate cannot
        /// stretch a bounding box.
        /// </summary>
        static bool Fin(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e9; }

        /// <summary>
        /// Rings are flat x,y arrays and need at least 6 numbers, which is three points. An odd
        /// trailing value is dropped: a length of 7 gives n = 6 and a 6-element copy. Otherwise the
        /// same array is returned. One non-finite value rejects the whole ring.
        /// </summary>
        static double[] ValidRing(Ring r)
        {
            if (r == null || r.Xy == null || r.Xy.Length < 6) return null;
            int n = r.Xy.Length / 2 * 2;
            for (int i = 0; i < n; i++) if (!Fin(r.Xy[i])) return null;
            return n == r.Xy.Length ? r.Xy : r.Xy.Take(n).ToArray();
        }

        /// <summary>
        /// Keeps only valid rings and extends the item's bounds with every vertex. It returns null
        /// when no ring survives, and Add then skips the item. A null label becomes "".
        /// </summary>
        static PItem RingsItem(PRole role, IEnumerable<Ring> loops, string label = "", bool always = false)
        {
            var p = new PItem { Role = role, Label = label ?? "", LabelAlways = always, Rings = new List<double[]>() };
            if (loops != null) foreach (var g in loops)
                {
                    var v = ValidRing(g);
                    if (v != null) { p.Rings.Add(v); for (int i = 0; i + 1 < v.Length; i += 2) p.Add(v[i], v[i + 1]); }
                }
            return p.Rings.Count > 0 ? p : null;
        }

        /// <summary>
        /// A null Number or Name concatenates as empty, and Trim removes the leftover space.
        /// </summary>
        static string ZName(AZone z) { return (z.Number + " " + z.Name).Trim(); }
        static string RName(ARoom r) { return (r.Number + " " + r.Name).Trim(); }

        /// <summary>
        /// An entry in KindOverride keyed by the scheme name wins over AuditCore.Classify. A null
        /// name is looked up and classified as "".
        /// </summary>
        static SchemeKind KindOf(AuditInput inp, string name)
        {
            if (inp.KindOverride != null)
            {
                SchemeKind k;
                if (inp.KindOverride.TryGetValue(name ?? "", out k)) return k;
            }
            return AuditCore.Classify(name ?? "");
        }

        /// <summary>
        /// Matches by level id when that id is nonzero. Otherwise the wall needs positive height
        /// and must overlap the band from the level elevation up to 1000 above it. For example,
        /// with a level at 3000, a wall from 3500 to 6500 passes (3500 ≤ 4000 and 6500 ≥ 3000).
        /// </summary>
        static bool SceneWallOnLevel(AWall w, long levelId, ALevel lvl)
        {
            if (w.LevelId == levelId && levelId != 0) return true;
            if (lvl == null || w.TopElevMm <= w.BaseElevMm) return false;
            return w.BaseElevMm <= lvl.ElevMm + 1000 && w.TopElevMm >= lvl.ElevMm;
        }

        // контуры НАСТОЯЩИЕ: внешний и подвычтенные
        static bool Inside(AZone z, double x, double y)
        {
            // Even-odd count over all loops: a point inside the outer loop and one hole gives 2
            // hits, so it counts as outside.
            int inside = 0;
            if (z.Loops == null) return false;
            foreach (var L in z.Loops)
            {
                var r = ValidRing(L);
                if (r != null && AuditGeom.PointInRing(x, y, r)) inside++;
            }
            return (inside & 1) == 1;
        }

        /// <summary>
        /// Null input gives only a message. On an exception, Items, Legend and the three Has flags
        /// are cleared, so callers see an empty scene with the error text.
        /// </summary>
        public static PreviewScene Build(AuditInput inp, Issue it)
        {
            var sc = new PreviewScene();
            if (inp == null || it == null) { sc.Message = "Нет данных для превью."; return sc; }
            try { BuildCore(sc, inp, it); }
            catch (Exception ex) { sc.Items.Clear(); sc.Legend.Clear(); sc.HasFocus = sc.HasAll = sc.HasPoint = false; sc.Message = "Превью этого замечания недоступно: " + ex.Message; }
            return sc;
        }

        static void BuildCore(PreviewScene sc, AuditInput inp, Issue it)
        {
            var zones = inp.Zones ?? new List<AZone>();
            var rooms = inp.Rooms ?? new List<ARoom>();
            var walls = inp.Walls ?? new List<AWall>();
            // A zone is looked up only for non-room issues. The room is looked up by the same id
            // either way.
            AZone culprit = (it.ElemId > 0 && !it.IsRoom) ? zones.FirstOrDefault(z => z.Id == it.ElemId) : null;
            ARoom room = it.ElemId > 0 ? rooms.FirstOrDefault(r => r.Id == it.ElemId) : null;
            // If the id matches both a zone and a room and the issue is not about a room, the zone
            // wins.
            if (room != null && culprit != null && !it.IsRoom) room = null;     // колизия Id зона↔помещение
            if (it.IsRoom && room == null && it.ElemId > 0) culprit = null;
            // The level comes from the issue, else from the culprit zone, else from the room, else
            // it is 0.
            long levelId = it.LevelId > 0 ? it.LevelId : culprit != null ? culprit.LevelId : (room != null ? room.LevelId : 0);
            var lvl = (inp.Levels ?? new List<ALevel>()).FirstOrDefault(l => l.Id == levelId);
            string scheme = !string.IsNullOrEmpty(it.Scheme) ? it.Scheme : (culprit != null ? culprit.SchemeName : "");
            var rel = new HashSet<long>(it.Related ?? new List<long>());
            bool roomIssue = (room != null || (it.IsRoom && culprit == null));
            // With level 0, only the culprit zone or room itself is drawn, rather than a whole
            // level.
            var lvlZones = levelId > 0 ? zones.Where(z => z.LevelId == levelId).ToList()
                : (culprit != null ? new List<AZone> { culprit } : new List<AZone>());
            var lvlRooms = levelId > 0 ? rooms.Where(r => r.LevelId == levelId).ToList()
                : (room != null ? new List<ARoom> { room } : new List<ARoom>());

            var targetIds = new HashSet<long>();
            // Target candidates narrow in order: zones of the scheme, else Total-kind zones, else
            // Spp-kind zones, else all level zones. Zones containing the room centre become
            // targets. If none contain it, every candidate does.
            if (roomIssue && room != null)
            {
                var cand = new List<AZone>();
                if (!string.IsNullOrEmpty(scheme)) cand = lvlZones.Where(z => z.SchemeName == scheme).ToList();
                if (cand.Count == 0) cand = lvlZones.Where(z => KindOf(inp, z.SchemeName) == SchemeKind.Total).ToList();
                if (cand.Count == 0) cand = lvlZones.Where(z => KindOf(inp, z.SchemeName) == SchemeKind.Spp).ToList();
                if (cand.Count == 0) cand = lvlZones;
                var holders = cand.Where(z => Inside(z, room.CenterX, room.CenterY)).ToList();
                foreach (var z in (holders.Count > 0 ? holders : cand)) targetIds.Add(z.Id);
                scheme = string.IsNullOrEmpty(it.Scheme) ? "" : it.Scheme;
            }
            // hot collects the bounds the view should centre on. all collects everything drawn
            // plus the point.
            var hot = new PItem(); // горячая зона для центрирования кадра
            var all = new PItem();
            var items = new List<PItem>();
            // Frame mode applies when neither a culprit zone nor a room was found.
            bool frame = culprit == null && room == null;
            var frameZones = new List<AZone>();
            if (frame)
            {
                // Frame zones are the scheme's zones on the level, falling back to all level zones
                // when none match.
                frameZones = !string.IsNullOrEmpty(scheme) ? lvlZones.Where(z => z.SchemeName == scheme).ToList() : new List<AZone>();
                if (frameZones.Count == 0) frameZones = lvlZones;
            }
            Action<PItem> AddHot = p => { if (p != null && p.HasBox) { hot.Add(p.X0, p.Y0); hot.Add(p.X1, p.Y1); } };
            // Null items, such as those from RingsItem with no valid ring, are skipped entirely.
            Action<PItem, bool> Add = (p, isHot) =>
            {
                if (p == null) return;
                items.Add(p);
                if (p.HasBox) { all.Add(p.X0, p.Y0); all.Add(p.X1, p.Y1); }
                if (isHot) AddHot(p);
            };

            foreach (var z in lvlZones)
            {
                // Roles are assigned by priority: culprit, related, target, frame, same scheme,
                // other. Only the first three get a label and force it to show.
                PRole role; string label = ""; bool isHot = false; bool alwaysLabel = false;
                if (culprit != null && z.Id == culprit.Id) { role = PRole.Culprit; label = ZName(z); isHot = true; alwaysLabel = true; }
                else if (rel.Contains(z.Id)) { role = PRole.Second; label = ZName(z); isHot = true; alwaysLabel = true; }
                else if (targetIds.Contains(z.Id)) { role = PRole.Target; label = ZName(z); alwaysLabel = true; }
                else if (frame && frameZones.Contains(z)) { role = PRole.Frame; isHot = true; }
                else if (!string.IsNullOrEmpty(scheme) && z.SchemeName == scheme) role = PRole.Same;
                else role = PRole.Other;
                Add(RingsItem(role, z.Loops, label, alwaysLabel), isHot);
            }
            // A culprit on a different level from the chosen one is still drawn and still hot.
            if (culprit != null && !lvlZones.Contains(culprit))
                Add(RingsItem(PRole.Culprit, culprit.Loops, ZName(culprit), true), true);

            // In frame mode with no zones at all, the level's rooms become hot so the focus lands
            // on them.
            bool tiny = frame && frameZones.Count == 0;
            foreach (var r in lvlRooms)
            {
                PRole role = PRole.Room; bool isHot = false, alwaysLabel = false;
                // Ordinary rooms are labelled with their number only.
                string label = r.Number ?? "";
                if (room != null && r.Id == room.Id) { role = PRole.Culprit; isHot = true; alwaysLabel = true; label = RName(r); }
                else if (rel.Contains(r.Id)) { role = PRole.Second; isHot = true; alwaysLabel = true; label = RName(r); }
                else if (tiny) isHot = true;
                Add(RingsItem(role, r.Loops, label, alwaysLabel), isHot);
            }
            if (room != null && !lvlRooms.Contains(room))
                Add(RingsItem(PRole.Culprit, room.Loops, RName(room), true), true);

            // Стены: стены замечания (по Id) и наружные стены уровня (ось).
            foreach (var w in walls)
            {
                // Related walls are always shown. Exterior walls are shown only when on the level.
                // A wall needs at least two axis points, loses any odd trailing value, and is
                // skipped if any coordinate is non-finite.
                bool isHot = rel.Contains(w.Id);
                bool shown = isHot || (w.Exterior && SceneWallOnLevel(w, levelId, lvl));
                if (!shown || w.Axis == null || w.Axis.Length < 4) continue;
                var ax = w.Axis.Take(w.Axis.Length / 2 * 2).ToArray();
                if (ax.Any(v => !Fin(v))) continue;
                var p = new PItem { Role = isHot ? PRole.WallRel : PRole.Wall, Line = ax };
                for (int i = 0; i + 1 < ax.Length; i += 2) p.Add(ax[i], ax[i + 1]);
                Add(p, isHot);
            }

            // The frame rectangle is built only when the issue has no point. It is the box of the
            // frame zones, or of the level rooms when there are none.
            if (frame && !it.HasPoint)
            {
                var envs = frameZones.Count > 0 ? frameZones.SelectMany(z => z.Loops ?? new List<Ring>()) : lvlRooms.SelectMany(r => r.Loops ?? new List<Ring>());
                var box = new PItem();
                foreach (var L in envs)
                {
                    var r = ValidRing(L);
                    if (r != null) for (int i = 0; i + 1 < r.Length; i += 2) box.Add(r[i], r[i + 1]);
                }
                if (box.HasBox)
                {
                    // Padding is 3% of the larger side, at least 300. A 20000 by 8000 box gets
                    // 600, while a 5000 box gets 150, raised to 300.
                    double keep = Math.Max(Math.Max(box.X1 - box.X0, box.Y1 - box.Y0) * 0.03, 300);
                    var fr = new PItem
                    {
                        Role = PRole.FrameRect,
                        Rings = new List<double[]> { new[] { box.X0 - keep, box.Y0 - keep, box.X1 + keep, box.Y0 - keep, box.X1 + keep, box.Y1 + keep, box.X0 - keep, box.Y1 + keep } }
                    };
                    fr.Add(box.X0 - keep, box.Y0 - keep); fr.Add(box.X1 + keep, box.Y1 + keep);
                    // Set only when a box exists, so the frame message appears only alongside a
                    // drawn rectangle.
                    sc.FrameOnly = true;
                    Add(fr, true);
                }
            }
            // Items are ordered by the numeric value of their role. OrderBy is stable, so items of
            // the same role keep insertion order.
            sc.Items = items.OrderBy(p => (int)p.Role).ToList();

            // фокус и все
            if (it.HasPoint && Fin(it.X) && Fin(it.Y))
            {
                // The point is added to all so the overall view always includes it.
                sc.HasPoint = true; sc.Px = it.X; sc.Py = it.Y;
                all.Add(it.X, it.Y);
            }
            var focus = new PItem();
            if (sc.HasPoint)
            {
                // Around a point, focus starts as an 8000-wide square. It widens to the hot box
                // only if that box's larger side is at most 40000, so a spread-out set of hot
                // items does not zoom the view out.
                focus.Add(it.X - 4000, it.Y - 4000); focus.Add(it.X + 4000, it.Y + 4000);
                if (hot.HasBox && Math.Max(hot.X1 - hot.X0, hot.Y1 - hot.Y0) <= 40000) { focus.Add(hot.X0, hot.Y0); focus.Add(hot.X1, hot.Y1); }
            }
            else if (hot.HasBox) { focus.Add(hot.X0, hot.Y0); focus.Add(hot.X1, hot.Y1); }
            else if (all.HasBox) { focus.Add(all.X0, all.Y0); focus.Add(all.X1, all.Y1); }
            if (focus.HasBox)
            {
                // Margin is 12%, at least 500. A 10000-wide focus gets 1200, and a 2000-wide one
                // gets 240, raised to 500.
                double m = Math.Max(Math.Max(focus.X1 - focus.X0, focus.Y1 - focus.Y0) * 0.12, 500);
                sc.Fx0 = focus.X0 - m; sc.Fy0 = focus.Y0 - m; sc.Fx1 = focus.X1 + m; sc.Fy1 = focus.Y1 + m;
                sc.HasFocus = true;
            }
            if (all.HasBox)
            {
                // The overall view uses a smaller 5% margin, still at least 500.
                double m = Math.Max(Math.Max(all.X1 - all.X0, all.Y1 - all.Y0) * 0.05, 500);
                sc.Ax0 = all.X0 - m; sc.Ay0 = all.Y0 - m; sc.Ax1 = all.X1 + m; sc.Ay1 = all.Y1 + m;
                sc.HasAll = true;
            }
            if (!sc.HasFocus && sc.HasAll) { sc.Fx0 = sc.Ax0; sc.Fy0 = sc.Ay0; sc.Fx1 = sc.Ax1; sc.Fy1 = sc.Ay1; sc.HasFocus = true; }
            // With no focus, nothing can be shown. The frame message is used only when a frame
            // rectangle was drawn.
            if (!sc.HasFocus) sc.Message = "Для этого замечания нет контуров и точки — показать на плане нечего.";
            else if (sc.FrameOnly) sc.Message = "Место не задано: рамка по зонам схемы и уровня.";

            // легенда — только то, что фактически отрисовано. Подпись culprit для помещения — «Помещение замечания»
            string cLabel = roomIssue ? "Помещение замечания" : "Зона замечания";
            // An entry is skipped unless some item has that role. The ring flag bypasses the
            // check. When the fill is visible, the swatch uses the opaque stroke colour; otherwise
            // it uses the stroke with its own alpha.
            void AddLegend(PRole r, string text, bool line, bool ring)
            {
                if (!ring && !sc.Items.Any(p => p.Role == r)) return;
                Color f, s; bool d; Style(r, out f, out s, out _, out d);
                sc.Legend.Add(new PLegend { C = f.A > 0 ? Color.FromRgb(s.R, s.G, s.B) : s, Text = text, IsLine = line, IsRing = ring, Dashed = d });
            }
            AddLegend(PRole.Culprit, cLabel, false, false);
            // Labelled as a second zone when any related id is a zone; otherwise as related
            // elements.
            AddLegend(PRole.Second, rel.Count > 0 && rel.Any(id => zones.Any(z => z.Id == id)) ? "Вторая зона" : "Связанные элементы", false, false);
            AddLegend(PRole.Target, "Зона, куда должно входить", false, false);
            AddLegend(PRole.Frame, "Зоны схемы и уровня", false, false);
            AddLegend(PRole.Same, "Соседние зоны схемы", false, false);
            AddLegend(PRole.Other, "Зоны других схем", false, false);
            AddLegend(PRole.Room, "Помещения уровня", false, false);
            AddLegend(PRole.Wall, "Наружные стены (ось)", true, false);
            AddLegend(PRole.WallRel, "Стены замечания", true, false);
            AddLegend(PRole.FrameRect, "Рамка места", false, false);
            // The point marker is appended last, outside the role check, because it is not a
            // PItem.
            if (sc.HasPoint) sc.Legend.Add(new PLegend { C = MarkerColor, Text = "Место замечания", IsRing = true });
        }
    }
}
