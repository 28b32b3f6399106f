/*
 * Runs one audit pass over the levels, zones, rooms and walls in an AuditInput and collects
 * issues, notes, counts and a summary table into one AuditResult. Execute sets the order of work.
 * Prepare wraps each non-null zone and room in a ZI or RI record, assigns scheme kinds and indexes
 * the valid records by level. ComputeLevels then marks underground and first above-ground levels,
 * after which the zone, room, link, flat and summary checks run, each gated by its code through
 * On. The checks share lazily filled caches (zones by level and kind, home-zone candidates,
 * per-level wall samples, each room's home zone), so later checks reuse earlier work. Finish adds
 * the Z07 notes, tallies severities and sorts the issues; nothing is reset, so an instance serves
 * a single Execute call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XmlAgrZones.Audit
{
    /// <summary>
    /// Один прогон аудита: кэш геометрии, проверки (Z01-Z11, R01-R06, X01-X04, S01),
    /// сбор результата. Чистая логика — без Revit API.
    /// </summary>
    internal sealed class AuditRun
    {
        /// <summary>
        /// Slack added to tolerance comparisons, so a difference lying exactly on a limit is not
        /// reported as exceeding it because of floating-point noise.
        /// </summary>
        private const double Eps = 1e-9;
        /// <summary>
        /// Cap on probe points per wall in WallsOfLevel. Once a wall is longer than 4000 × 250 mm =
        /// 1000 m, the probe step grows to len / 4000 instead of 250 mm.
        /// </summary>
        private const int MaxProbesPerWall = 4000;
        /// <summary>
        /// Walls whose summed axis length exceeds 1e7 mm (10 km) are skipped entirely when
        /// sampling.
        /// </summary>
        private const double MaxWallLenMm = 1e7;

        /// <summary>
        /// Input data. Only read here, except that Prepare writes each zone's Kind back into the
        /// AZone objects.
        /// </summary>
        private readonly AuditInput inp;
        private readonly AuditConfig cfg;
        /// <summary>
        /// The single result object filled by the checks and returned by Execute.
        /// </summary>
        private readonly AuditResult res = new AuditResult();

        /// <summary>
        /// One ZI per non-null input zone, valid or not, in input order. Checks that need geometry
        /// skip the entries whose Valid flag is false.
        /// </summary>
        private readonly List<ZI> zs = new List<ZI>();
        /// <summary>
        /// One RI per non-null input room, in input order; validity means placed with positive
        /// area.
        /// </summary>
        private readonly List<RI> rs = new List<RI>();
        /// <summary>
        /// Level id to ALevel. Filled from inp.Levels first, then extended with levels built from
        /// zone or room data whose ids are missing there.
        /// </summary>
        private readonly Dictionary<long, ALevel> lv = new Dictionary<long, ALevel>();
        /// <summary>
        /// Holds valid zones only, so every entry has a built region (Reg) that callers may use
        /// without null checks.
        /// </summary>
        private readonly Dictionary<long, List<ZI>> zByLevel = new Dictionary<long, List<ZI>>();
        /// <summary>
        /// Valid rooms by level; used by X03 and BuildSummary.
        /// </summary>
        private readonly Dictionary<long, List<RI>> rByLevel = new Dictionary<long, List<RI>>();
        /// <summary>
        /// Per-level cache for HomeCandidates: Total zones, or Spp zones when a level has none.
        /// </summary>
        private readonly Dictionary<long, List<ZI>> homeCand = new Dictionary<long, List<ZI>>();
        /// <summary>
        /// Per-level cache of sampled exterior-wall info for Z07. The entry is stored before it is
        /// filled.
        /// </summary>
        private readonly Dictionary<long, Dictionary<long, WInfo>> levelWalls =
            new Dictionary<long, Dictionary<long, WInfo>>();
        /// <summary>
        /// Cache for ZonesOf, keyed "levelId|kind as int". The cached lists are shared between
        /// callers.
        /// </summary>
        private readonly Dictionary<string, List<ZI>> zKindCache = new Dictionary<string, List<ZI>>();
        /// <summary>
        /// Set in Prepare when at least one valid room exists; LinkChecks skips X02/X03 without it.
        /// </summary>
        private bool anyRooms;
        /// <summary>
        /// Counters filled by Z07 and reported as notes in Finish: zones skipped for a mismatched
        /// outline, and zones with no nearby exterior walls.
        /// </summary>
        private int badOutlineZones, noWallZones;

        public AuditRun(AuditInput i, AuditConfig c) { inp = i; cfg = c; }

        /// <summary>
        /// A check runs unless its code is in cfg.Disabled. A null Disabled set enables every
        /// check.
        /// </summary>
        private bool On(string code)
        {
            return cfg.Disabled == null || !cfg.Disabled.Contains(code);
        }

        // ------------------------------------------------------------- утилиты
        private static string F(double v, int d = 2)
        {
            // Fixed-point text with d decimals and a comma separator, e.g. F(3.14159) gives "3,14"
            // and F(2.5, 1) gives "2,5".
            return v.ToString("F" + d.ToString(), CultureInfo.InvariantCulture).Replace('.', ',');
        }

        private static string Prm(Dictionary<string, string> d, string name)
        {
            // Returns null for a null dictionary or a missing name. An exact key match is tried
            // first, then a case-insensitive linear scan that returns the first hit.
            if (d == null) return null;
            string v;
            if (d.TryGetValue(name, out v)) return v;
            foreach (KeyValuePair<string, string> kv in d)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        private static double PrmD(Dictionary<string, double> d, string name)
        {
            // Same lookup as Prm, but for numeric parameters. NaN is the "missing" sentinel, and
            // callers test it with double.IsNaN.
            if (d == null) return double.NaN;
            double v;
            if (d.TryGetValue(name, out v)) return v;
            foreach (KeyValuePair<string, double> kv in d)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return double.NaN;
        }

        private static bool IsYes(string s)
        {
            // Trims and lowercases before matching. Any other text, including an empty string, is
            // neither yes nor no.
            if (s == null) return false;
            s = s.Trim().ToLowerInvariant();
            return s == "да" || s == "yes" || s == "true" || s == "1" || s == "y";
        }

        private static bool IsNo(string s)
        {
            // Counterpart of IsYes. A value matching neither is treated as "not set" by Flag.
            if (s == null) return false;
            s = s.Trim().ToLowerInvariant();
            return s == "нет" || s == "no" || s == "false" || s == "0" || s == "n";
        }

        /// <summary>Флаг «подземный этаж»: 1 = да, 0 = нет, -1 = не задан.</summary>
        private static int Flag(Dictionary<string, string> p)
        {
            // Checks every name in FlagNames. A yes on any of them returns 1 at once, a no only
            // records 0, so a later yes still wins. For example "нет" under the first name and
            // "да" under the second gives 1.
            if (p == null) return -1;
            int res = -1;
            foreach (string nm in FlagNames)
            {
                string v = Prm(p, nm);
                if (IsYes(v)) return 1;
                if (IsNo(v)) res = 0;
            }
            return res;
        }

        /// <summary>
        /// Lowercase word stems matched as substrings. Any room whose type or name contains one
        /// counts as a summer room.
        /// </summary>
        private static readonly string[] SummerWords =
            { "балкон", "лодж", "террас", "веранд", "кровл" };

        private static bool IsSummerRoom(ARoom r)
        {
            // A known area coefficient below 1 marks the room as summer. A NaN coefficient skips
            // this test and falls through to the word match.
            if (!double.IsNaN(r.AreaCoef) && r.AreaCoef < 1.0) return true;
            // Null TypeText or Name concatenate as empty strings, so the lowercase call never sees
            // null.
            string t = (r.TypeText + " " + r.Name).ToLowerInvariant();
            foreach (string w in SummerWords)
                if (t.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Parameter names read by Flag, in order, for the underground-floor flag on zones and
        /// rooms.
        /// </summary>
        private static readonly string[] FlagNames = { "Подземный этаж", "АГР_Подземный этаж" };
        /// <summary>
        /// Each row lists alternative parameter names for one required value. Z08 compares the
        /// names within a row, and the row index matches ReqTitles.
        /// </summary>
        private static readonly string[][] ReqGroups =
        {
            new string[] { "АГР_Корпус", "ДГП_Номер объекта (корпуса)" },
            new string[] { "АГР_Секция", "ДГП_Номер подобъекта (секции)" },
            new string[] { "АГР_Код помещения и зоны МССК", "ДГП_Код помещения и зоны МССК" },
            new string[] { "АГР_Категория функциональной зоны", "ДГП_Категория функциональной зоны" }
        };
        /// <summary>
        /// Human-readable titles for the ReqGroups rows, index for index; the two arrays must stay
        /// the same length.
        /// </summary>
        private static readonly string[] ReqTitles = { "корпус", "секция", "код МССК", "категория функциональной зоны" };

        private static string KindTitle(SchemeKind k)
        {
            // Russian label of a scheme kind for messages. Every kind not listed falls to the
            // generic label.
            switch (k)
            {
                case SchemeKind.Spp: return "СПП в ГНС";
                case SchemeKind.Total: return "общая площадь";
                case SchemeKind.Apartments: return "площадь квартир";
                case SchemeKind.NonResidential: return "нежилая площадь";
                default: return "прочая схема";
            }
        }

        // --------------------------------------------------- сборка замечаний
        private void Push(Issue i) { res.Issues.Add(i); }

        private Issue NewZ(ZI z, string code, Sev sev, string title, string text)
        {
            // Builds a zone issue carrying the zone's id, level, scheme, corpus and label. The
            // level name comes from the zone, or from lv when the zone has none.
            Issue i = new Issue();
            i.Code = code; i.Severity = sev; i.Title = title; i.Text = text;
            i.ElemId = z.Z.Id; i.IsRoom = false;
            i.LevelId = z.Z.LevelId; i.LevelName = LevelName(z.Z.LevelId, z.Z.LevelName);
            i.Scheme = z.Z.SchemeName ?? "";
            i.Corpus = z.Z.Corpus ?? "";
            i.ElemName = ElemLabel(z.Z.Name, z.Z.Number);
            // Only valid zones get a location: an interior point of their region, computed once by
            // PointOf and reused for later issues on the same zone.
            if (z.Valid)
            {
                PointOf(z);
                i.HasPoint = true; i.X = z.Px; i.Y = z.Py;
            }
            return i;
        }

        private Issue NewR(RI r, string code, Sev sev, string title, string text)
        {
            // Room issues are located at the room's own center, and HasPoint follows whether the
            // room is placed.
            Issue i = new Issue();
            i.Code = code; i.Severity = sev; i.Title = title; i.Text = text;
            i.ElemId = r.R.Id; i.IsRoom = true;
            i.LevelId = r.R.LevelId; i.LevelName = LevelName(r.R.LevelId, r.R.LevelName);
            i.Corpus = r.R.Corpus ?? "";
            i.ElemName = ElemLabel(r.R.Name, r.R.Number);
            i.HasPoint = r.R.Placed; i.X = r.R.CenterX; i.Y = r.R.CenterY;
            return i;
        }

        private static string ElemLabel(string name, string number)
        {
            // Joins number and name as "number name", e.g. ("Кухня", "101") gives "101 Кухня". If
            // either is empty it returns the other, and it returns "" when both are empty.
            string nm = name ?? "", nb = number ?? "";
            if (nm.Length > 0 && nb.Length > 0) return nb + " " + nm;
            return nm.Length > 0 ? nm : nb;
        }

        private string LevelName(long id, string fallback)
        {
            // The element's own level name wins. lv is used only when that is null or empty, and
            // an unknown id gives "".
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            ALevel a;
            return lv.TryGetValue(id, out a) ? a.Name : "";
        }

        private void PointOf(ZI z)
        {
            // Memoized: HasP is set before the computation, so Px/Py are computed at most once and
            // stay untouched when the region is missing or invalid.
            if (z.HasP) return;
            z.HasP = true;
            if (z.Reg != null && z.Reg.Valid) z.Reg.InteriorPoint(out z.Px, out z.Py);
        }

        // -------------------------------------------------------------- прогон
        public AuditResult Execute()
        {
            // Prepare must run first, because every later step reads zs, rs, lv and the per-level
            // indexes it fills.
            Prepare();
            // Level flags must be known before the zone checks, since Z05 reads
            // IsFirstAboveGround.
            ComputeLevels();

            ZoneChecks();
            // RoomChecks assigns each room's home zone and RoomsIn counts, which X03 in LinkChecks
            // depends on.
            RoomChecks();
            LinkChecks();
            // S01 and X04 are gated here, whereas the other groups gate each check inside their
            // group method.
            if (On("S01")) FlatCheck();
            if (On("X04")) BuildSummary();

            // Runs last because it counts and sorts every issue pushed by the checks above.
            Finish();
            return res;
        }

        // ----------------------------------------------------------- подготовка
        private void Prepare()
        {
            foreach (ALevel l in inp.Levels)
            {
                // Null levels are skipped. For duplicate ids the first ALevel wins.
                if (l != null && !lv.ContainsKey(l.Id)) lv[l.Id] = l;
            }
            foreach (AZone z in inp.Zones)
            {
                if (z == null) continue;
                SchemeKind k;
                // An explicit override keyed by scheme name (null read as "") takes precedence
                // over automatic classification by name.
                if (inp.KindOverride != null && inp.KindOverride.TryGetValue(z.SchemeName ?? "", out k))
                    z.Kind = k;
                else
                    z.Kind = AuditCore.Classify(z.SchemeName);

                // A level not present in inp.Levels is built from the zone's own level name and
                // elevation.
                if (!lv.ContainsKey(z.LevelId))
                    lv[z.LevelId] = new ALevel
                    {
                        Id = z.LevelId, Name = z.LevelName ?? "", ElevMm = z.ElevMm,
                    };
                ZI zi = new ZI();
                zi.Z = z;
                zi.Lv = lv[z.LevelId];
                // A region is built only for placed zones with positive area and at least one
                // loop. Otherwise Reg stays null and Valid false, and most geometric checks skip
                // the zone.
                if (z.Placed && z.AreaM2 > 0 && z.Loops != null && z.Loops.Count > 0)
                {
                    zi.Reg = AuRegion.Build(z.Loops);
                    zi.Valid = zi.Reg.Valid;
                    // Gauss is the region's own computed area. Z02 and Z07 compare it with the
                    // stored AreaM2.
                    if (zi.Valid) zi.Gauss = zi.Reg.AreaM2;
                }
                // Every zone goes into zs so that Z01, Z08, Z09 and Z11 still see invalid ones.
                // Only valid zones are indexed by level.
                zs.Add(zi);
                if (zi.Valid)
                {
                    List<ZI> l;
                    if (!zByLevel.TryGetValue(z.LevelId, out l))
                        zByLevel[z.LevelId] = l = new List<ZI>();
                    l.Add(zi);
                }
            }
            foreach (ARoom r in inp.Rooms)
            {
                if (r == null) continue;
                // Levels first seen through a room get a name only; their elevation is left unset.
                if (!lv.ContainsKey(r.LevelId))
                    lv[r.LevelId] = new ALevel { Id = r.LevelId, Name = r.LevelName ?? "" };
                RI ri = new RI();
                ri.R = r;
                // Room validity does not require loops, unlike zones. R02 checks Loops separately
                // before using room geometry.
                ri.Valid = r.Placed && r.AreaM2 > 0;
                // The summer flag is fixed once here; R02, X02, S01 and the summary all exclude
                // summer rooms.
                ri.Summer = IsSummerRoom(r);
                rs.Add(ri);
                if (ri.Valid)
                {
                    anyRooms = true;
                    List<RI> l;
                    if (!rByLevel.TryGetValue(r.LevelId, out l))
                        rByLevel[r.LevelId] = l = new List<RI>();
                    l.Add(ri);
                }
            }
        }

        private void ComputeLevels()
        {
            // Per-level votes from every zone and room, valid or not. A level appears in flagYes
            // if any element on it says yes.
            HashSet<long> flagYes = new HashSet<long>();
            HashSet<long> flagNo = new HashSet<long>();
            // Levels that carry at least one zone or room. Only these can become the first
            // above-ground level.
            HashSet<long> used = new HashSet<long>();
            foreach (ZI z in zs)
            {
                used.Add(z.Z.LevelId);
                int f = Flag(z.Z.Params);
                if (f == 1) flagYes.Add(z.Z.LevelId); else if (f == 0) flagNo.Add(z.Z.LevelId);
            }
            foreach (RI r in rs)
            {
                used.Add(r.R.LevelId);
                int f = Flag(r.R.Params);
                if (f == 1) flagYes.Add(r.R.LevelId); else if (f == 0) flagNo.Add(r.R.LevelId);
            }
            foreach (ALevel l in lv.Values)
            {
                // Yes outranks no when elements on the same level disagree. Without any flag,
                // elevation below cfg.UndergroundElevMm decides.
                if (flagYes.Contains(l.Id)) l.IsUnderground = true;
                else if (flagNo.Contains(l.Id)) l.IsUnderground = false;
                else l.IsUnderground = l.ElevMm < cfg.UndergroundElevMm;
                l.IsFirstAboveGround = false;
            }
            // первый надземный этаж: самый низкий надземный уровень с помещениями (или зонами)
            double best = double.MaxValue;
            foreach (ALevel l in lv.Values)
            {
                // Finds the lowest elevation among used, non-underground levels.
                if (used.Contains(l.Id) && !l.IsUnderground && l.ElevMm < best) best = l.ElevMm;
            }
            if (best != double.MaxValue)
            {
                foreach (ALevel l in lv.Values)
                {
                    // Every used above-ground level within 1 mm of that lowest elevation is marked
                    // first. For example, levels at 0 and 0.5 mm are both marked, and one at 3000
                    // mm is not.
                    if (used.Contains(l.Id) && !l.IsUnderground && l.ElevMm <= best + 1.0)
                        l.IsFirstAboveGround = true;
                }
            }
        }

        // ================================= группа «Зоны» =========================
        private void ZoneChecks()
        {
            // Zone checks are independent of one another, except that Z07 also feeds the counters
            // reported by Finish.
            if (On("Z01")) Z01();
            if (On("Z02")) Z02();
            if (On("Z03")) Z03();
            if (On("Z04")) Z04();
            if (On("Z05")) Z05();
            if (On("Z06")) Z06();
            if (On("Z07")) Z07();
            if (On("Z08")) Z08();
            if (On("Z09")) Z09();
            if (On("Z10")) Z10();
            if (On("Z11")) Z11();
        }

        private void Z01()
        {
            // At most one Z01 issue per zone. The first matching reason is used: not placed, then
            // non-positive area, then missing or invalid outline.
            foreach (ZI z in zs)
            {
                string why = null;
                if (!z.Z.Placed) why = "Зона не размещена на плане (нет Location): в расчёт площадей не попадает.";
                else if (z.Z.AreaM2 <= 0) why = "Площадь зоны равна нулю: зона не окружена замкнутыми границами зон.";
                else if (z.Z.Loops == null || z.Z.Loops.Count == 0 || (z.Reg != null && !z.Reg.Valid) || z.Reg == null)
                    why = "У зоны нет контуров (площадь " + F(z.Z.AreaM2) + " м²): не окружена замкнутыми границами.";
                if (why != null)
                    Push(NewZ(z, "Z01", Sev.Error, "Зона не размещена или не окружена", why));
            }
        }

        private void Z02()
        {
            foreach (ZI z in zs)
            {
                // Both areas must exist, so only zones with a built region are compared.
                if (!z.Valid) continue;
                double d = Math.Abs(z.Z.AreaM2 - z.Gauss);
                // A zone passes when the difference is within the absolute tolerance or the
                // percentage one. For example, area 100 and contour 100.3 with tolerances 0.1 m²
                // and 0.5 % give d = 0.3, which exceeds 0.1 but not 0.5, so there is no issue.
                if (d <= cfg.AreaTolAbs + Eps || d <= z.Z.AreaM2 * cfg.AreaTolPct / 100.0 + Eps) continue;
                Issue i = NewZ(z, "Z02", Sev.Error, "Площадь не совпадает с контуром",
                    "Площадь Revit " + F(z.Z.AreaM2) + " м² отличается от площади контура (внешний контур минус отверстия) " +
                    F(z.Gauss) + " м² на " + F(d) + " м² (" + F(d / z.Z.AreaM2 * 100.0) + " %, допуск " +
                    F(cfg.AreaTolPct, 1) + " % и " + F(cfg.AreaTolAbs) + " м²).");
                // Value holds the stored area and Limit the contour area, for display next to the
                // message.
                i.Value = z.Z.AreaM2; i.Limit = z.Gauss;
                Push(i);
            }
        }

        // копии площади из списка (Z03/R03)
        private List<KeyValuePair<string, double>> ParamCopies(Dictionary<string, double> ap)
        {
            // Returns (name, value) pairs for each configured area-copy parameter found on the
            // element, in config order. A null config list or a null dictionary gives an empty
            // list.
            List<KeyValuePair<string, double>> res = new List<KeyValuePair<string, double>>();
            if (cfg.AreaParamNames == null || ap == null) return res;
            foreach (string n in cfg.AreaParamNames)
            {
                double d = PrmD(ap, n);
                if (!double.IsNaN(d)) res.Add(new KeyValuePair<string, double>(n, d));
            }
            return res;
        }

        private void Z03()
        {
            // any is set only when a valid zone carries at least one copy parameter. If none does,
            // a note says the check was not performed instead of silently passing.
            bool any = false;
            foreach (ZI z in zs)
            {
                List<KeyValuePair<string, double>> vals = ParamCopies(z.Z.AreaParams);
                if (vals.Count == 0 || !z.Valid) continue;
                any = true;
                // Each copy is compared with the stored Revit area, not with the contour area, and
                // all copies outside ParamTolAbs go into one issue.
                List<KeyValuePair<string, double>> bad = vals.Where(p =>
                    Math.Abs(p.Value - z.Z.AreaM2) > cfg.ParamTolAbs + Eps).ToList();
                if (bad.Count == 0) continue;
                Issue i = NewZ(z, "Z03", Sev.Error, "Параметр площади устарел",
                    "Параметр-копия площади не совпадает с фактической площадью " + F(z.Z.AreaM2) + " м²: " +
                    string.Join("; ", bad.Select(p => "«" + p.Key + "» = " + F(p.Value) + " м² (разница " +
                        F(Math.Abs(p.Value - z.Z.AreaM2)) + " м²)")) + ". Допуск " + F(cfg.ParamTolAbs) +
                    " м². Параметр «устарел» — обновите значение.");
                // Value reports the first mismatching copy. Limit is the actual area it should
                // equal.
                i.Value = bad[0].Value; i.Limit = z.Z.AreaM2;
                Push(i);
            }
            // The note is written only when zones exist, so an empty project produces no Z03 note.
            if (!any && zs.Count > 0)
                res.Notes.Add("Z03: у зон нет параметров из списка копий площади (" +
                    string.Join(", ", cfg.AreaParamNames ?? new List<string>()) + ") — не проверено.");
        }

        private void Z04()
        {
            foreach (ZI z in zs)
            {
                // Size and shape reasons are collected into one warning per zone instead of one
                // issue each.
                if (!z.Valid) continue;
                double A = z.Z.AreaM2;
                List<string> why = new List<string>();
                if (A < cfg.MinZoneArea)
                    why.Add("площадь " + F(A) + " м² меньше " + F(cfg.MinZoneArea, 1) + " м²");
                if (A > cfg.MaxZoneArea)
                    why.Add("площадь " + F(A, 0) + " м² больше " + F(cfg.MaxZoneArea, 0) + " м²");
                double P = z.Z.PerimeterMm;
                // When no perimeter is supplied, it is summed over every ring of the region in mm;
                // Reg is non-null here because the zone is valid.
                if (P <= 0) { P = 0; foreach (RingGeo r in z.Reg.Rings) P += AuditGeom.Perimeter(r.Xy); }
                double Pm = P / 1000.0;
                if (Pm > 0)
                {
                    // Compactness is 1 for a circle and falls for elongated shapes. A 10×10 m
                    // square gives 4π·100/40² ≈ 0,785, while a 1×100 m strip gives 4π·100/202² ≈
                    // 0,031.
                    double c = 4 * Math.PI * A / (Pm * Pm);
                    if (c < cfg.MinCompact)
                        why.Add("зона-«щель»: компактность 4πA/P² = " + F(c, 4) + " (порог " +
                            F(cfg.MinCompact, 3) + "), периметр " + F(Pm, 1) + " м");
                }
                if (why.Count == 0) continue;
                Push(NewZ(z, "Z04", Sev.Warn, "Подозрительная площадь или форма зоны",
                    "Зона: " + string.Join("; ", why) + ". Проверьте, не случайно ли построен контур."));
            }
        }

        private void Z05()
        {
            foreach (ZI z in zs)
            {
                if (!z.Valid) continue;
                SchemeKind k = z.Z.Kind;
                // Only the Spp, Total and NonResidential kinds are inspected. Holes in every other
                // kind are never reported.
                if (k != SchemeKind.Spp && k != SchemeKind.Total && k != SchemeKind.NonResidential)
                    continue; // в схемах помещений отверстия — штатно
                // Rings with an odd Depth are the holes. Their AreaMm2 is in mm², hence the
                // divisions by 1e6 below.
                List<RingGeo> holes = z.Reg.Rings.Where(r => (r.Depth & 1) == 1).ToList();
                if (holes.Count == 0) continue;
                // On the first above-ground level an Spp zone gets a single summary issue for all
                // its holes, and the size buckets below are skipped.
                if (k == SchemeKind.Spp && z.Lv.IsFirstAboveGround)
                {
                    double sum = holes.Sum(h => h.AreaMm2) / 1e6;
                    RingGeo largest = holes.OrderByDescending(h => h.AreaMm2).First();
                    Issue i = NewZ(z, "Z05", Sev.Info, "Отверстия в СПП 1-го надземного этажа",
                        "Отверстий: " + holes.Count + ", суммарно " + F(sum) + " м². Проёмы в перекрытии на " +
                        "1-м надземном этаже в СПП не вычитаются (методика ГлавАПУ) — убедитесь, что это не " +
                        "проёмы, которые нужно включить в контур.");
                    i.Value = sum; SetHolePoint(i, largest);
                    Push(i);
                    continue;
                }
                // Holes fall into three buckets in m²: below SmallHole, from SmallHole up to
                // BigHole, and BigHole and above. With 1 and 10, holes of 0.5, 4 and 10 m² land in
                // each bucket in turn, and each non-empty bucket gives its own Info issue.
                List<RingGeo> small = holes.Where(h => h.AreaMm2 / 1e6 < cfg.SmallHole).ToList();
                List<RingGeo> mid = holes.Where(h => h.AreaMm2 / 1e6 >= cfg.SmallHole &&
                    h.AreaMm2 / 1e6 < cfg.BigHole).ToList();
                List<RingGeo> big = holes.Where(h => h.AreaMm2 / 1e6 >= cfg.BigHole).ToList();
                if (small.Count > 0)
                {
                    double sum = small.Sum(h => h.AreaMm2) / 1e6;
                    Issue i = NewZ(z, "Z05", Sev.Info, "Малые отверстия в контуре зоны",
                        "Малых отверстий (< " + F(cfg.SmallHole, 1) + " м²): " + small.Count + ", суммарно " +
                        F(sum) + " м². Шахта, колонна или проём? Убедитесь, что они вычтены осознанно: " +
                        "методика требует включать стены, перегородки и колонны внутри контура; шахты и " +
                        "проёмы в перекрытии вычитаются.");
                    i.Value = sum;
                    SetHolePoint(i, small.OrderByDescending(h => h.AreaMm2).First());
                    Push(i);
                }
                if (mid.Count > 0)
                {
                    double sum = mid.Sum(h => h.AreaMm2) / 1e6;
                    Issue i = NewZ(z, "Z05", Sev.Info, "Отверстия в контуре зоны",
                        "Отверстий " + F(cfg.SmallHole, 1) + "–" + F(cfg.BigHole, 0) + " м²: " + mid.Count +
                        ", суммарно " + F(sum) + " м². Проверьте, что это проёмы в перекрытии (вторые света, " +
                        "шахты), которые по 1299-ПП вычитаются.");
                    i.Value = sum;
                    SetHolePoint(i, mid.OrderByDescending(h => h.AreaMm2).First());
                    Push(i);
                }
                if (big.Count > 0)
                {
                    double sum = big.Sum(h => h.AreaMm2) / 1e6;
                    Issue i = NewZ(z, "Z05", Sev.Info, "Крупные отверстия в контуре зоны (≥ " + F(cfg.BigHole, 0) + " м²)",
                        "Отверстий ≥ " + F(cfg.BigHole, 0) + " м²: " + big.Count + ", суммарно " + F(sum) + " м². " +
                        "Для решений ГЗК до 04.06.2025 вычитались только такие проёмы; по 1299-ПП вычитаются все.");
                    i.Value = sum;
                    SetHolePoint(i, big.OrderByDescending(h => h.AreaMm2).First());
                    Push(i);
                }
            }
        }

        private static void SetHolePoint(Issue i, RingGeo h)
        {
            double x, y;
            // Looks for an interior point of the hole ring alone. If the scan fails, the issue
            // keeps the zone's interior point set by NewZ.
            if (AuditGeom.ScanInterior(new List<double[]> { h.Xy }, h.MinY, h.MaxY, out x, out y))
            { i.HasPoint = true; i.X = x; i.Y = y; }
        }

        private void Z06()
        {
            // Valid zones are grouped by level id and scheme name. Only zones in the same group
            // can be reported as overlapping.
            Dictionary<string, List<ZI>> bySchemeLevel = new Dictionary<string, List<ZI>>();
            foreach (ZI z in zs)
            {
                if (!z.Valid) continue;
                string key = z.Z.LevelId + "|" + z.Z.SchemeName;
                List<ZI> l;
                if (!bySchemeLevel.TryGetValue(key, out l))
                    bySchemeLevel[key] = l = new List<ZI>();
                l.Add(z);
            }
            foreach (List<ZI> l in bySchemeLevel.Values)
            {
                if (l.Count < 2) continue;
                // Sorting by MinX allows a sweep: each zone is compared only with the zones whose
                // boxes start before its own box ends on X.
                l.Sort((a, b) => a.Reg.MinX.CompareTo(b.Reg.MinX));
                for (int a = 0; a < l.Count; a++)
                    for (int b = a + 1; b < l.Count; b++)
                    {
                        ZI za = l[a], zb = l[b];
                        // Later zones in the list start even further right, so once one starts at
                        // or beyond za.MaxX no later one can overlap za.
                        if (zb.Reg.MinX >= za.Reg.MaxX) break;
                        // Boxes that are disjoint on Y are skipped before the exact polygon
                        // intersection is computed.
                        if (zb.Reg.MinY >= za.Reg.MaxY || za.Reg.MinY >= zb.Reg.MaxY) continue;
                        double cx, cy;
                        double inter = AuditGeom.IntersectArea(za.Reg, zb.Reg, out cx, out cy);
                        // Overlaps of OverlapAbs m² or less are ignored, so boundaries that merely
                        // touch or share edges are not reported.
                        if (inter <= cfg.OverlapAbs + Eps) continue;
                        // единственный владелец — зона с меньшим id; вторая ссылается на первую
                        ZI host = za.Z.Id <= zb.Z.Id ? za : zb;
                        // Each overlapping pair yields exactly one issue; the partner's id goes
                        // into Related.
                        ZI other = host == za ? zb : za;
                        Issue i = NewZ(host, "Z06", Sev.Error, "Зоны одной схемы перекрываются",
                            "Зона «" + ElemLabel(host.Z.Name, host.Z.Number) + "» пересекается с зоной «" +
                            ElemLabel(other.Z.Name, other.Z.Number) + "» (id " + other.Z.Id + ") в той же схеме на " +
                            "этом уровне: площадь пересечения " + F(inter) + " м² (порог " + F(cfg.OverlapAbs) +
                            " м²) — двойной счёт площади.");
                        i.Value = inter; i.Limit = cfg.OverlapAbs;
                        i.Related.Add(other.Z.Id);
                        // The issue is located at the point returned by IntersectArea, not at the
                        // host zone's interior point.
                        i.HasPoint = true; i.X = cx; i.Y = cy;
                        Push(i);
                    }
            }
        }

        // ---- Z07: граничная выборка стен уровня -------------------------------
        private Dictionary<long, WInfo> WallsOfLevel(ALevel L)
        {
            // Builds, per level, a map from exterior wall id to sampled face positions, and caches
            // it for every later zone on that level. Walls are split into axis segments with a
            // unit direction and an exterior normal. Each wall is then probed along its length,
            // and at every probe the parallel walls stacked against it form one band whose
            // outermost and innermost faces are recorded.
            Dictionary<long, WInfo> cached;
            if (levelWalls.TryGetValue(L.Id, out cached)) return cached;
            Dictionary<long, WInfo> res = new Dictionary<long, WInfo>();
            levelWalls[L.Id] = res;

            List<WSeg> segs = new List<WSeg>();
            List<AWall> used = new List<AWall>();
            foreach (AWall w in inp.Walls)
            {
                // Only exterior, non-curtain walls with positive thickness and at least one axis
                // segment (four coordinates) are considered.
                if (w == null || !w.Exterior || w.Curtain) continue;
                if (w.ThicknessMm <= 0 || w.Axis == null || w.Axis.Length < 4) continue;
                if (!WallFinite(w)) continue; // NaN/Inf/абсурдные значения — защита от зависания
                // A wall with a height span belongs to the level when its top is above the level
                // elevation and its base below 1000 mm above it. Walls without a span fall back to
                // their LevelId.
                bool onLevel = w.TopElevMm > w.BaseElevMm
                    ? (w.TopElevMm > L.ElevMm && w.BaseElevMm < L.ElevMm + 1000)
                    : w.LevelId == L.Id;
                // Spanning walls that end within 1000 mm above the level are dropped. For a level
                // at 3000 mm, a wall from 0 to 3500 mm is dropped, while one from 0 to 6000 mm is
                // kept.
                if (onLevel && w.TopElevMm > w.BaseElevMm && w.TopElevMm <= L.ElevMm + 1000.0)
                    onLevel = false; // стена целиком под этим уровнем
                if (!onLevel) continue;
                used.Add(w);
                // Axis is a flat x,y list, so the pairs (p, p+1) and (p+2, p+3) are consecutive
                // polyline vertices. Segments shorter than 1 mm are ignored.
                for (int p = 0; p + 3 < w.Axis.Length; p += 2)
                {
                    double dx = w.Axis[p + 2] - w.Axis[p], dy = w.Axis[p + 3] - w.Axis[p + 1];
                    double L2 = Math.Sqrt(dx * dx + dy * dy);
                    if (L2 < 1.0) continue;
                    double ux = dx / L2, uy = dy / L2;
                    // The normal is the left perpendicular (-uy, ux) when ExtSign ≥ 0, and the
                    // right one otherwise. An axis along +X with sign 1 gets the normal (0, 1).
                    int sgn = w.ExtSign >= 0 ? 1 : -1;
                    segs.Add(new WSeg
                    {
                        W = w, X0 = w.Axis[p], Y0 = w.Axis[p + 1], X1 = w.Axis[p + 2], Y1 = w.Axis[p + 3],
                        Len = L2, Ux = ux, Uy = uy, Nx = -uy * sgn, Ny = ux * sgn
                    });
                }
            }

            foreach (AWall w in used)
            {
                // The wall's own segments in axis order, which PointAt walks by cumulative length.
                List<WSeg> mine = segs.Where(s => s.W == w).ToList();
                if (mine.Count == 0) continue;
                double len = mine.Sum(s => s.Len);
                if (double.IsNaN(len) || double.IsInfinity(len) || len > MaxWallLenMm) continue; // абсурдные координаты
                double t = w.ThicknessMm;
                // выборка без концов (отступ 2t), не чаще чем каждые 250 мм (не более MaxProbesPerWall точек)
                double margin = 2 * t, step = Math.Max(250.0, len / MaxProbesPerWall);
                List<double> probes = new List<double>();
                // Example: t = 300 mm and len = 10000 mm give margin 600 and step 250, so probes
                // run at 600, 850, …, 9350 mm, 36 in all.
                for (double d = margin; d <= len - margin + 1e-6; d += step) probes.Add(d);
                // A wall shorter than about 4t gets a single probe at its middle, weighted by the
                // full length.
                if (probes.Count == 0) { probes.Add(len / 2.0); step = len; }
                WInfo info = new WInfo { Id = w.Id, Len = len, MinX = double.MaxValue, MinY = double.MaxValue,
                    MaxX = double.MinValue, MaxY = double.MinValue };
                double pmx, pmy;
                // The wall's midpoint by length is where Z07 places an issue that names this wall
                // as the worst.
                PointAt(mine, len / 2.0, out pmx, out pmy);
                info.MidX = pmx; info.MidY = pmy;
                double tSum = 0;
                foreach (double s0 in probes)
                {
                    double x, y;
                    WSeg seg = PointAt(mine, s0, out x, out y);
                    // соседние сегменты: сонаправленные (n·n' ≥ 0.985), другая стена, рядом по нормали
                    List<KeyValuePair<WSeg, double>> near = new List<KeyValuePair<WSeg, double>>();
                    // A neighbour counts when it faces the same way (normals within about 10°),
                    // the probe projects inside its length, and its normal offset d stays within
                    // both half thicknesses plus PackGapMm plus 1 m. d is signed along this wall's
                    // exterior normal.
                    foreach (WSeg o in segs)
                    {
                        if (o.W == w) continue;
                        double cos = o.Nx * seg.Nx + o.Ny * seg.Ny;
                        if (cos < 0.985) continue;
                        double tt = (x - o.X0) * o.Ux + (y - o.Y0) * o.Uy;
                        if (tt < 0 || tt > o.Len) continue;
                        double ox = o.X0 + o.Ux * tt, oy = o.Y0 + o.Uy * tt;
                        double d = (ox - x) * seg.Nx + (oy - y) * seg.Ny;
                        if (Math.Abs(d) > t / 2.0 + o.W.ThicknessMm / 2.0 + cfg.PackGapMm + 1000.0) continue;
                        near.Add(new KeyValuePair<WSeg, double>(o, d));
                    }
                    List<KeyValuePair<WSeg, double>> band = new List<KeyValuePair<WSeg, double>>();
                    band.Add(new KeyValuePair<WSeg, double>(seg, 0));
                    bool grow = true;
                    // The band grows transitively. A neighbour joins when its offset lies within
                    // touching distance (two half thicknesses plus PackGapMm) of any current
                    // member, and the loop repeats until nothing joins, so layered walls chained
                    // through each other form one package.
                    while (grow)
                    {
                        grow = false;
                        // Walking backwards lets RemoveAt drop joined entries without skipping the
                        // next one.
                        for (int k = near.Count - 1; k >= 0; k--)
                        {
                            KeyValuePair<WSeg, double> z = near[k];
                            foreach (KeyValuePair<WSeg, double> m in band)
                            {
                                if (Math.Abs(z.Value - m.Value) <= m.Key.W.ThicknessMm / 2.0 +
                                    z.Key.W.ThicknessMm / 2.0 + cfg.PackGapMm)
                                {
                                    band.Add(z); near.RemoveAt(k); grow = true; break;
                                }
                            }
                        }
                    }
                    double outer = double.MinValue, inner = double.MaxValue;
                    bool lower = false;
                    foreach (KeyValuePair<WSeg, double> m in band)
                    {
                        if (m.Key.W.Id < w.Id) lower = true; // выборка по меньшему Id
                        // outer and inner are the outermost and innermost faces of the whole band,
                        // measured along the probed wall's exterior normal from its axis.
                        if (m.Value + m.Key.W.ThicknessMm / 2.0 > outer) outer = m.Value + m.Key.W.ThicknessMm / 2.0;
                        if (m.Value - m.Key.W.ThicknessMm / 2.0 < inner) inner = m.Value - m.Key.W.ThicknessMm / 2.0;
                    }
                    // The probe is dropped when any band member has a smaller id, so each stacked
                    // package is recorded only once, under its lowest-id wall.
                    if (lower) continue;
                    // Out and In are signed offsets along the normal from the probe's axis point,
                    // and Weight is the length of wall this probe stands for.
                    info.S.Add(new WSamp { WallId = w.Id, X = x, Y = y, Nx = seg.Nx, Ny = seg.Ny,
                        Out = outer, In = inner, Weight = step });
                    // tSum adds the full package thickness, so T becomes the mean package
                    // thickness over the kept probes rather than the wall's own thickness.
                    tSum += outer - inner;
                    if (x < info.MinX) info.MinX = x;
                    if (x > info.MaxX) info.MaxX = x;
                    if (y < info.MinY) info.MinY = y;
                    if (y > info.MaxY) info.MaxY = y;
                }
                // A wall whose probes were all ceded to lower-id walls gets no entry.
                if (info.S.Count == 0) continue;
                info.T = tSum / info.S.Count;
                res[w.Id] = info;
            }
            return res;
        }

        private static bool WallFinite(AWall w)
        {
            // Rejects a thickness that is NaN, infinite or above 100000 mm, and any axis
            // coordinate that is non-finite or beyond 1e9 in magnitude.
            if (double.IsNaN(w.ThicknessMm) || double.IsInfinity(w.ThicknessMm) || w.ThicknessMm > 100000) return false;
            foreach (double v in w.Axis)
                if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 1e9) return false;
            return true;
        }

        /// <summary>Точка на полилинии по длине s (мм).</summary>
        private static WSeg PointAt(List<WSeg> ws, double s, out double x, out double y)
        {
            // Walks the cumulative segment lengths to the one containing s and clamps the offset
            // within it; the last segment absorbs any overshoot. For segments of 3000 and 2000 mm,
            // s = 4000 lands 1000 mm into the second, and s = 6000 gives its end point. Callers
            // pass a non-empty list.
            double acc = 0;
            foreach (WSeg w in ws)
            {
                if (s <= acc + w.Len || w == ws[ws.Count - 1])
                {
                    double d = Math.Max(0, Math.Min(w.Len, s - acc));
                    x = w.X0 + w.Ux * d; y = w.Y0 + w.Uy * d;
                    return w;
                }
                acc += w.Len;
            }
            x = ws[0].X0; y = ws[0].Y0;
            return ws[0];
        }

        private static double Median(List<double> v)
        {
            // Sorts the list in place, so callers pass a copy when the order matters. [4, 1, 3, 2]
            // sorts to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2,5; an empty list gives NaN.
            if (v.Count == 0) return double.NaN;
            v.Sort();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        private void Z07()
        {
            foreach (ZI z in zs)
            {
                // For each valid Spp, Total or NonResidential zone, the contour is compared with
                // the exterior wall packages of its level. Per wall it determines whether the
                // contour follows the outer face, the axis, the inner face or none of them, and
                // weights each result by the sampled wall length near the contour.
                if (!z.Valid) continue;
                SchemeKind k = z.Z.Kind;
                if (k != SchemeKind.Spp && k != SchemeKind.Total && k != SchemeKind.NonResidential) continue;
                // A zone whose region area differs from its stored area by more than max(0.1 m²,
                // 0.2 %) is skipped and counted. With 200 m² the allowance is 0.4 m²; with 20 m²
                // it is 0.1 m².
                if (Math.Abs(z.Z.AreaM2 - z.Gauss) > Math.Max(0.1, z.Z.AreaM2 * 0.002))
                { badOutlineZones++; continue; } // контур прочитан неполно — положение не определить
                Dictionary<long, WInfo> ws = WallsOfLevel(z.Lv);
                double[] cnt = new double[4];
                double biasSum = 0, biasW = 0;
                List<KeyValuePair<WInfo, double>> wrongPerWall = new List<KeyValuePair<WInfo, double>>();
                double[] wrongByFace = new double[4]; // внешняя грань, ось, внутренняя грань, вне граней
                string[] faceName = { "внешней грани", "оси", "внутренней грани", "вне граней" };
                foreach (WInfo wi in ws.Values)
                {
                    double T = wi.T;
                    // Both the search radius and the face tolerance scale with the package
                    // thickness T, with configured minimums for thin walls.
                    double search = Math.Max(cfg.FaceSearchMin, cfg.FaceSearchK * T);
                    double tol = Math.Max(cfg.FaceTolMin, cfg.FaceTolK * T);
                    // дешёвый фильтр: боксы стены и контура рядом
                    if (!(z.Reg.NearBox(wi.MinX, wi.MinY, search + T) ||
                        z.Reg.NearBox(wi.MaxX, wi.MaxY, search + T) ||
                        z.Reg.NearBox((wi.MinX + wi.MaxX) / 2, (wi.MinY + wi.MaxY) / 2, search + T)))
                        continue;
                    List<double>[] faceD = new List<double>[3];
                    List<double>[] faceD2 = new List<double>[3];
                    for (int fi = 0; fi < 3; fi++) { faceD[fi] = new List<double>(); faceD2[fi] = new List<double>(); }
                    double sumL = 0, nearL = 0;
                    foreach (WSamp sm in wi.S)
                    {
                        sumL += sm.Weight;
                        double mid = (sm.Out + sm.In) / 2.0;
                        // середина стены далеко от контура — выборка не учитывается
                        double qx, qy;
                        // A probe counts only when its package midline lies within the search
                        // distance of the zone boundary. nearL collects the length of such probes.
                        if (z.Reg.DistToBoundary(sm.X + sm.Nx * mid, sm.Y + sm.Ny * mid, out qx, out qy) > search)
                            continue;
                        nearL += sm.Weight;
                        double[] cs = { sm.Out, mid, sm.In };
                        for (int fi = 0; fi < 3; fi++)
                        {
                            double px = sm.X + sm.Nx * cs[fi], py = sm.Y + sm.Ny * cs[fi];
                            double dd = z.Reg.DistToBoundary(px, py, out qx, out qy);
                            faceD[fi].Add(dd);
                            // faceD2 holds the signed offset from the face to the nearest boundary
                            // point along the exterior normal. A positive value means the contour
                            // runs outward of that face.
                            faceD2[fi].Add((qx - px) * sm.Nx + (qy - py) * sm.Ny);
                        }
                    }
                    // Walls with less than 40 % of their sampled length near the contour are
                    // ignored for this zone.
                    if (sumL <= 0 || nearL / sumL < 0.4) continue; // контур идёт не по этой стене
                    double[] med = new double[3];
                    for (int fi = 0; fi < 3; fi++) med[fi] = Median(new List<double>(faceD[fi]));
                    int best = 0;
                    // The face with the smallest median distance wins, and ties go to the earlier
                    // index (outer face, then axis).
                    for (int fi = 1; fi < 3; fi++) if (med[fi] < med[best]) best = fi;
                    int wrong;
                    if (med[best] <= tol) wrong = best; // контур идёт по одной из граней стены
                    else
                    {
                        // When no face is within tolerance, the length counts as "between faces",
                        // and the signed median offset of the closest face feeds the average
                        // outward or inward bias.
                        wrong = 3;
                        double dd = Median(new List<double>(faceD2[best]));
                        biasSum += dd * nearL; biasW += nearL;
                    }
                    cnt[wrong] += nearL;
                    // Spp contours must follow the outer face, so axis or inner is wrong; other
                    // kinds must follow the inner face, so outer or axis is wrong. The "between
                    // faces" class is reported separately, never as wrong.
                    bool isWrongPos = k == SchemeKind.Spp ? (wrong == 1 || wrong == 2) : (wrong == 0 || wrong == 1);
                    if (isWrongPos)
                    {
                        wrongPerWall.Add(new KeyValuePair<WInfo, double>(wi, nearL));
                        wrongByFace[wrong] += nearL;
                    }
                }
                double total = cnt[0] + cnt[1] + cnt[2] + cnt[3];
                // No qualifying wall length near the contour means no verdict; the zone is counted
                // for a note in Finish.
                if (total <= 0) { noWallZones++; continue; }
                double wrongL = wrongPerWall.Sum(w => w.Value), pctWrong = wrongL / total * 100.0, pctBetween = cnt[3] / total * 100.0;
                Sev sev;
                // Error when the wrong share reaches WallBadErrPct. Warning when it reaches
                // WallBadWarnPct, or when the between-faces share alone reaches WallBadErrPct.
                // With 50 and 20, a 30 % wrong share warns, and so does 10 % wrong with 60 %
                // between.
                if (pctWrong >= cfg.WallBadErrPct) sev = Sev.Error;
                else if (pctWrong >= cfg.WallBadWarnPct || pctBetween >= cfg.WallBadErrPct) sev = Sev.Warn;
                else continue;
                string faceRule = k == SchemeKind.Spp ? "внешним поверхностям наружных стен (СПП в ГНС)"
                    : "внутренним поверхностям наружных стен (с отделкой)";
                List<string> parts = new List<string>();
                for (int fi = 0; fi < 4; fi++)
                    if (wrongByFace[fi] > 0 && fi < 3)
                        parts.Add(F(wrongByFace[fi] / total * 100, 0) + " % по " + faceName[fi]);
                string detail = "Методика: контур должен идти по " + faceRule + ". ";
                if (pctWrong >= cfg.WallBadWarnPct)
                    detail += "Из " + F(total / 1000.0, 1) + " м длины наружных стен вдоль контура " +
                        F(pctWrong, 0) + " % приходится на неверную позицию (" + string.Join(", ", parts) + ").";
                // The between-faces sentence is added when that share is large, or when the
                // warning came from it alone because the wrong share stayed below WallBadWarnPct.
                if (pctBetween >= cfg.WallBadErrPct || pctWrong < cfg.WallBadWarnPct)
                    detail += (pctWrong >= cfg.WallBadWarnPct ? " " : "") + "Контур не совпадает ни с одной гранью " +
                        "стены на " + F(pctBetween, 0) + " % длины" +
                        (biasW > 0 ? " (среднее смещение " + F(Math.Abs(biasSum / biasW), 0) + " мм " +
                        (biasSum >= 0 ? "наружу" : "внутрь") + ")." : ".");
                Issue i = NewZ(z, "Z07", sev, k == SchemeKind.Spp
                    ? "Контур СПП идёт не по внешней грани стен" : "Контур зоны идёт не по внутренней грани стен",
                    detail.Trim());
                i.Value = pctWrong; i.Limit = sev == Sev.Error ? cfg.WallBadErrPct : cfg.WallBadWarnPct;
                // The issue is placed at the midpoint of the wall with the most wrongly placed
                // length, and up to 10 walls go into Related, longest first.
                if (wrongPerWall.Count > 0)
                {
                    List<KeyValuePair<WInfo, double>> sorted = wrongPerWall.OrderByDescending(w => w.Value).ToList();
                    i.HasPoint = true; i.X = sorted[0].Key.MidX; i.Y = sorted[0].Key.MidY;
                    foreach (KeyValuePair<WInfo, double> s in sorted.Take(10)) i.Related.Add(s.Key.Id);
                }
                Push(i);
            }
        }

        // ---- Z08: обязательные параметры ---------------------------------------
        private void Z08()
        {
            // For each required group, only parameters present on the zone are compared; a group
            // with none present is not reported. All present values blank gives an error entry,
            // and values that differ ignoring case give a warning entry; "" against "1" counts as
            // differing. Each zone gets at most two issues.
            foreach (ZI z in zs)
            {
                List<string> empties = new List<string>();
                List<string> differ = new List<string>();
                for (int g = 0; g < ReqGroups.Length; g++)
                {
                    List<KeyValuePair<string, string>> vals = new List<KeyValuePair<string, string>>();
                    foreach (string n in ReqGroups[g])
                    {
                        string v = Prm(z.Z.Params, n);
                        if (v != null) vals.Add(new KeyValuePair<string, string>(n, (v ?? "").Trim()));
                    }
                    if (vals.Count == 0) continue;
                    if (vals.All(p => p.Value.Length == 0))
                        empties.Add(ReqTitles[g] + " (" + string.Join(", ", vals.Select(p => "«" + p.Key + "»")) + ")");
                    else if (vals.Count > 1 && vals.Select(p => p.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                        differ.Add(ReqTitles[g] + ": " + string.Join(" ≠ ",
                            vals.Select(p => "«" + p.Key + "» = «" + p.Value + "»")));
                }
                if (empties.Count > 0)
                    Push(NewZ(z, "Z08", Sev.Error, "Не заполнены обязательные параметры зоны",
                        "Пустые параметры: " + string.Join("; ", empties) + "."));
                if (differ.Count > 0)
                    Push(NewZ(z, "Z08", Sev.Warn, "Наборы параметров АГР_/ДГП_ расходятся",
                        "Значения не совпадают: " + string.Join("; ", differ) + "."));
            }
        }

        // ---- Z09: подземные этажи не входят в СПП ------------------------------
        private void Z09()
        {
            foreach (ZI z in zs)
            {
                // Uses the zone's own flag and its level elevation, not the IsUnderground value
                // from ComputeLevels.
                if (z.Z.Kind != SchemeKind.Spp) continue;
                int f = Flag(z.Z.Params);
                bool flag = f == 1;
                bool byElev = z.Lv.ElevMm < cfg.UndergroundElevMm;
                // A flag of yes, or an unset flag with an elevation below the limit, makes the
                // zone underground. An explicit no always overrides elevation.
                bool under = flag || (f != 0 && byElev);
                // A conflict needs an explicit flag that disagrees with elevation. f = 0 below the
                // limit gives a conflict only, f = 1 above it gives both, and f = -1 below gives
                // underground only.
                bool conflict = f != -1 && flag != byElev;
                if (!under && !conflict) continue;
                string why = "";
                if (under)
                    why = "Зона схемы СПП лежит на подземном уровне («" + LevelName(z.Z.LevelId, z.Z.LevelName) +
                        "», отметка " + F(z.Lv.ElevMm, 0) + " мм" + (flag ? ", флаг «Подземный этаж» = Да" : "") +
                        "): по методике подземные этажи в СПП не входят.";
                if (conflict)
                    why += (why.Length > 0 ? " " : "") + "Флаг «Подземный этаж» = " + (flag ? "Да" : "Нет") +
                        " не совпадает с отметкой уровня " + F(z.Lv.ElevMm, 0) + " мм (граница подземного " +
                        F(cfg.UndergroundElevMm, 0) + " мм).";
                Issue i = NewZ(z, "Z09", Sev.Warn, under ? "СПП на подземном уровне" : "Флаг подземного этажа не совпадает с отметкой",
                    why);
                i.Value = z.Lv.ElevMm; i.Limit = cfg.UndergroundElevMm;
                Push(i);
            }
        }

        // ---- Z10: аномальная площадь уровня по схеме ---------------------------
        private void Z10()
        {
            // схема + корпус, по уровням
            Dictionary<string, Dictionary<long, List<ZI>>> byScheme =
                new Dictionary<string, Dictionary<long, List<ZI>>>();
            // Valid zones are grouped by scheme name and corpus, then by level, so each level's
            // area is compared only with the same scheme and corpus on other levels.
            foreach (ZI z in zs)
            {
                if (!z.Valid) continue;
                string key = z.Z.SchemeName + "|" + z.Z.Corpus;
                Dictionary<long, List<ZI>> lv2;
                if (!byScheme.TryGetValue(key, out lv2)) byScheme[key] = lv2 = new Dictionary<long, List<ZI>>();
                List<ZI> l;
                if (!lv2.TryGetValue(z.Z.LevelId, out l)) lv2[z.Z.LevelId] = l = new List<ZI>();
                l.Add(z);
            }
            foreach (Dictionary<long, List<ZI>> byLevel in byScheme.Values)
            {
                // At least three levels are needed for the median to mean anything.
                if (byLevel.Count < 3) continue;
                Dictionary<long, double> area = byLevel.ToDictionary(kv => kv.Key,
                    kv => kv.Value.Sum(z => z.Z.AreaM2));
                double med = Median(area.Values.ToList());
                if (med <= 0) continue;
                foreach (KeyValuePair<long, List<ZI>> p in byLevel)
                {
                    double a = area[p.Key];
                    double pct = (a - med) / med * 100.0;
                    // Levels deviating from the median by more than OutlierPct are reported. Sums
                    // of 500, 520 and 1500 m² give a median of 520, and 1500 deviates by about 188
                    // %.
                    if (Math.Abs(pct) <= cfg.OutlierPct) continue;
                    // The issue is attached to the largest zone on the outlying level.
                    ZI z = p.Value.OrderByDescending(x => x.Z.AreaM2).First();
                    Issue i = NewZ(z, "Z10", Sev.Info, "Площадь резко отличается от других уровней",
                        "Сумма площадей зон схемы «" + z.Z.SchemeName + "» (корпус «" + z.Z.Corpus + "») на уровне — " +
                        F(a) + " м², медиана по " + byLevel.Count + " уровням — " + F(med) + " м² (отклонение " +
                        F(pct, 0) + " %, порог " + F(cfg.OutlierPct, 0) + " %). Выброс может быть как реальным, " +
                        "так и ошибкой контура.");
                    i.Value = a; i.Limit = med;
                    Push(i);
                }
            }
        }

        // ---- Z11: дубли зон по имени -------------------------------------------
        private void Z11()
        {
            Dictionary<string, List<ZI>> byName = new Dictionary<string, List<ZI>>();
            // Placed zones with a non-empty name count, valid or not. The key is scheme, level,
            // corpus, section and exact name.
            foreach (ZI z in zs)
            {
                if (!z.Z.Placed || string.IsNullOrEmpty(z.Z.Name)) continue;
                string key = z.Z.SchemeName + "|" + z.Z.LevelId + "|" + z.Z.Corpus + "|" + z.Z.Section + "|" + z.Z.Name;
                List<ZI> l;
                if (!byName.TryGetValue(key, out l)) byName[key] = l = new List<ZI>();
                l.Add(z);
            }
            foreach (List<ZI> l in byName.Values)
            {
                if (l.Count < 2) continue;
                // One warning per duplicate group, attached to the first zone in input order; the
                // others go into Related.
                Issue i = NewZ(l[0], "Z11", Sev.Warn, "Дубль зоны",
                    "Зон с одинаковыми схемой, уровнем, корпусом, секцией и именем «" + l[0].Z.Name + "»: " +
                    l.Count + ". Возможен двойной счёт или забытый дубликат.");
                foreach (ZI z in l.Skip(1)) i.Related.Add(z.Z.Id);
                Push(i);
            }
        }

        // ===================== схемные выделения ZonesOf/HomeOf ==================
        private List<ZI> ZonesOf(long levelId, SchemeKind kind)
        {
            // Valid zones of one kind on a level, cached. The returned list is shared by every
            // caller and must not be modified.
            string key = levelId + "|" + (int)kind;
            List<ZI> l;
            if (zKindCache.TryGetValue(key, out l)) return l;
            l = zByLevel.TryGetValue(levelId, out l) ? l.Where(z => z.Z.Kind == kind).ToList() : new List<ZI>();
            zKindCache[key] = l;
            return l;
        }

        private List<ZI> HomeCandidates(long levelId)
        {
            List<ZI> l;
            // A level's home candidates are its Total zones. When it has none, its Spp zones are
            // used.
            if (homeCand.TryGetValue(levelId, out l)) return l;
            l = ZonesOf(levelId, SchemeKind.Total);
            if (l.Count == 0) l = ZonesOf(levelId, SchemeKind.Spp);
            homeCand[levelId] = l;
            return l;
        }

        private ZI HomeOf(RI r)
        {
            // Memoized per room, and a null result is cached too.
            if (r.HomeDone) return r.Home;
            r.HomeDone = true;
            ZI best = null;
            foreach (ZI z in HomeCandidates(r.R.LevelId))
            {
                // The first candidate containing the room center is kept. A containing zone with
                // the same corpus (null read as "") replaces it and ends the search.
                if (!z.Reg.Contains(r.R.CenterX, r.R.CenterY)) continue;
                if (best == null) best = z;
                if ((r.R.Corpus ?? "") == (z.Z.Corpus ?? "")) { best = z; break; }
            }
            r.Home = best;
            return r.Home;
        }

        private AuRegion RoomRegion(RI r)
        {
            // Built on first request from the room's loops and kept on the RI for reuse.
            if (r.Reg == null) r.Reg = AuRegion.Build(r.R.Loops);
            return r.Reg;
        }

        // ================================= группа «Помещения» ====================
        private void RoomChecks()
        {
            // распределение помещений по зонам — базовое для R01/X02/X03
            foreach (RI r in rs)
            {
                // Every valid room is assigned its home here, before any R check and whatever is
                // disabled. X03 later reads RoomsIn to find empty Total zones.
                if (!r.Valid) continue;
                ZI h = HomeOf(r);
                if (h != null) h.RoomsIn++;
            }
            if (On("R01")) R01();
            if (On("R02")) R02();
            if (On("R03")) R03();
            if (On("R04")) R04();
            if (On("R05")) R05();
            if (On("R06")) R06();
        }

        private void R01()
        {
            // Only unplaced rooms and rooms with non-positive area are reported; rooms without
            // loops are not.
            foreach (RI r in rs)
            {
                string why = null;
                if (!r.R.Placed) why = "Помещение не размещено (нет Location): в расчёт не попадает.";
                else if (r.R.AreaM2 <= 0) why = "Площадь помещения равна нулю: оно не окружено границами или избыточно (Redundant).";
                if (why != null) Push(NewR(r, "R01", Sev.Error, "Помещение не размещено или не окружено", why));
            }
        }

        private void R02()
        {
            foreach (RI r in rs)
            {
                // Checks valid, non-summer rooms with loops on levels that have Total zones. When
                // any zone shares the room's corpus, only those zones are used.
                if (!r.Valid || r.Summer) continue;
                if (r.R.Loops == null || r.R.Loops.Count == 0) continue;
                List<ZI> all = ZonesOf(r.R.LevelId, SchemeKind.Total);
                if (all.Count == 0) continue;
                List<ZI> zones = all;
                if (!string.IsNullOrEmpty(r.R.Corpus))
                {
                    List<ZI> f = zones.Where(z => (z.Z.Corpus ?? "") == r.R.Corpus).ToList();
                    if (f.Count > 0) zones = f; // приоритет — зоны своего корпуса
                }
                int cnt = 0;
                double worst = 0, wx = 0, wy = 0;
                foreach (Ring ring in r.R.Loops)
                {
                    if (ring == null || ring.Xy == null) continue;
                    for (int p = 0; p + 1 < ring.Xy.Length; p += 2)
                    {
                        double x = ring.Xy[p], y = ring.Xy[p + 1];
                        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) continue;
                        bool inside = false;
                        double outPt = double.MaxValue;
                        foreach (ZI z in zones)
                        {
                            // A vertex inside any candidate zone is fine.
                            if (z.Reg.Contains(x, y)) { inside = true; break; }
                        }
                        if (inside) continue;
                        foreach (ZI z in zones)
                        {
                            // Only zones whose box lies within OutTol of the vertex are measured,
                            // and a vertex within OutTol of a boundary is tolerated.
                            if (!z.Reg.NearBox(x, y, cfg.OutTol)) continue;
                            double cx, cy;
                            double d = z.Reg.DistToBoundary(x, y, out cx, out cy);
                            if (d < outPt) outPt = d;
                        }
                        if (outPt <= cfg.OutTol + Eps) continue;
                        // When no zone box was near, the distance to every zone is measured, so
                        // the reported worst offset stays meaningful.
                        if (outPt == double.MaxValue)
                            foreach (ZI z in zones)
                            {
                                double cx, cy;
                                double d = z.Reg.DistToBoundary(x, y, out cx, out cy);
                                if (d < outPt) outPt = d;
                            }
                        cnt++;
                        // The farthest vertex outside becomes the issue location and the reported
                        // maximum offset.
                        if (outPt > worst) { worst = outPt; wx = x; wy = y; }
                    }
                }
                if (cnt == 0) continue;
                // доля помещения вне зоны — по пересечению полигонов (не пиксельная оценка)
                AuRegion rr = RoomRegion(r);
                double overlap = 0;
                foreach (ZI z in zones)
                {
                    double dx0, dy0;
                    overlap += AuditGeom.IntersectArea(rr, z.Reg, out dx0, out dy0);
                }
                // The area outside is the room area minus its intersections with the candidate
                // zones, clamped at zero; the region's area is preferred over the stored one. A 20
                // m² room overlapping 19.95 m² leaves 0.05 m², which is a warning; 1.5 m² outside
                // is an error.
                double outArea = Math.Max(0, (rr.Valid ? rr.AreaM2 : r.R.AreaM2) - overlap);
                // Only chooses the wording: whether the room center lies in a home zone.
                bool hasZone = HomeOf(r) != null;
                Sev sev = outArea < 0.1 ? Sev.Warn : Sev.Error;
                Issue i = NewR(r, "R02", sev,
                    hasZone ? "Помещение частично вне зоны" : "Помещение вне зоны",
                    "Контур помещения выходит за контур зоны «общая площадь»: вершин вне зоны " + cnt +
                    ", максимальный вынос " + F(worst, 0) + " мм (допуск " + F(cfg.OutTol, 0) +
                    " мм), площадь вне зоны " + F(outArea) + " м². " +
                    (hasZone ? "Центр помещения в зоне." : "Центр помещения вне зон уровня."));
                i.Value = outArea; i.Limit = cfg.OutTol;
                // The scheme shown is the first candidate zone's.
                i.Scheme = zones[0].Z.SchemeName ?? "";
                i.HasPoint = true; i.X = wx; i.Y = wy;
                Push(i);
            }
        }

        private void R03()
        {
            bool any = false;
            foreach (RI r in rs)
            {
                // Same comparison as Z03, on room copy parameters against the stored room area.
                List<KeyValuePair<string, double>> vals = ParamCopies(r.R.AreaParams);
                if (vals.Count == 0 || !r.Valid) continue;
                any = true;
                List<KeyValuePair<string, double>> bad = vals.Where(p =>
                    Math.Abs(p.Value - r.R.AreaM2) > cfg.ParamTolAbs + Eps).ToList();
                if (bad.Count == 0) continue;
                Issue i = NewR(r, "R03", Sev.Error, "Параметр площади помещения устарел",
                    "Параметр-копия площади не совпадает с фактической площадью " + F(r.R.AreaM2) + " м²: " +
                    string.Join("; ", bad.Select(p => "«" + p.Key + "» = " + F(p.Value) + " м² (разница " +
                        F(Math.Abs(p.Value - r.R.AreaM2)) + " м²)")) + ". Допуск " + F(cfg.ParamTolAbs) + " м².");
                i.Value = bad[0].Value; i.Limit = r.R.AreaM2;
                Push(i);
            }
            if (!any && rs.Count > 0)
                res.Notes.Add("R03: у помещений нет параметров из списка копий площади — не проверено.");
        }

        private void R04()
        {
            // The note is added whenever rooms exist, independent of whether any room is flagged.
            if (rs.Count > 0)
                res.Notes.Add("R04: используется неограниченная высота помещения (ROOM_HEIGHT); " +
                    "высота в свету (под балками, ступенями, скатами) не определяется.");
            foreach (RI r in rs)
            {
                // Zero or negative height counts as unknown and is skipped. Only heights strictly
                // below MinRoomHeight are reported.
                if (!r.Valid || r.R.HeightMm <= 0 || r.R.HeightMm >= cfg.MinRoomHeight) continue;
                ZI h = HomeOf(r);
                // Rooms with no home zone are not reported, since their area falls in no counted
                // scheme.
                if (h == null) continue;
                Issue i = NewR(r, "R04", Sev.Warn, "Малая высота помещения",
                    "Высота помещения " + F(r.R.HeightMm, 0) + " мм меньше " + F(cfg.MinRoomHeight, 0) + " мм, " +
                    "а оно лежит в зоне схемы «" + h.Z.SchemeName + "»: по методике пространство высотой в свету " +
                    "менее 1,8 м в подсчёт не входит.");
                i.Value = r.R.HeightMm; i.Limit = cfg.MinRoomHeight; i.Scheme = h.Z.SchemeName ?? "";
                Push(i);
            }
        }

        private void R05()
        {
            Dictionary<string, List<RI>> byNum = new Dictionary<string, List<RI>>();
            foreach (RI r in rs)
            {
                // Placed rooms with a non-blank number are grouped by corpus, section, level and
                // trimmed number, so "101" and " 101" collide.
                if (!r.R.Placed || string.IsNullOrWhiteSpace(r.R.Number)) continue;
                string key = r.R.Corpus + "|" + r.R.Section + "|" + r.R.LevelId + "|" + r.R.Number.Trim();
                List<RI> l;
                if (!byNum.TryGetValue(key, out l)) byNum[key] = l = new List<RI>();
                l.Add(r);
            }
            foreach (List<RI> l in byNum.Values)
            {
                if (l.Count < 2) continue;
                Issue i = NewR(l[0], "R05", Sev.Warn, "Дубль номера помещения",
                    "Номер «" + l[0].R.Number + "» повторяется " + l.Count + " раз на этом уровне (корпус «" +
                    l[0].R.Corpus + "», секция «" + l[0].R.Section + "»).");
                foreach (RI r in l.Skip(1)) i.Related.Add(r.R.Id);
                Push(i);
            }
        }

        private void R06()
        {
            foreach (RI r in rs)
            {
                if (!r.Valid) continue;
                double a = r.R.AreaM2;
                // The bounds are inclusive, so an area exactly at MinRoomArea or MaxRoomArea
                // passes.
                if (a >= cfg.MinRoomArea && a <= cfg.MaxRoomArea) continue;
                Issue i = NewR(r, "R06", Sev.Warn, "Подозрительная площадь помещения",
                    a < cfg.MinRoomArea
                        ? "Площадь помещения " + F(a) + " м² меньше " + F(cfg.MinRoomArea, 1) + " м²."
                        : "Площадь помещения " + F(a, 0) + " м² больше " + F(cfg.MaxRoomArea, 0) + " м².");
                i.Value = a; i.Limit = a < cfg.MinRoomArea ? cfg.MinRoomArea : cfg.MaxRoomArea;
                Push(i);
            }
        }

        // ======================== группа «Сверка зоны↔помещения» ==================
        private void LinkChecks()
        {
            // X01 (суммы схем по уровню) помещений не требует.
            if (On("X01")) X01();
            // anyRooms was set in Prepare, and X01 above has already run regardless of it.
            if (!anyRooms)
            {
                if (inp.Zones.Count > 0 && (On("X02") || On("X03")))
                    res.Notes.Add("X02/X03: в проекте нет размещённых помещений — проверки соотношения помещений и зон не выполнялись.");
                return; // X02/X03 без помещений не имеют смысла
            }
            if (On("X02")) X02();
            if (On("X03")) X03();
        }

        private static ZI Largest(IEnumerable<ZI> l)
        {
            // Returns null for an empty sequence.
            return l.OrderByDescending(z => z.Z.AreaM2).FirstOrDefault();
        }

        private Dictionary<string, double> SumsByCorpus(long levelId, SchemeKind k)
        {
            // Sums the areas of valid zones of one kind on a level per corpus, with a null corpus
            // read as "".
            Dictionary<string, double> d = new Dictionary<string, double>();
            foreach (ZI z in ZonesOf(levelId, k))
            {
                string c = z.Z.Corpus ?? "";
                double v;
                d.TryGetValue(c, out v);
                d[c] = v + z.Z.AreaM2;
            }
            return d;
        }

        private void X01()
        {
            // Each level with at least one valid zone is checked for three pairs: Spp,
            // NonResidential and Apartments, each against Total.
            foreach (long id in zByLevel.Keys.ToList())
            {
                Dictionary<string, double> spp = SumsByCorpus(id, SchemeKind.Spp);
                Dictionary<string, double> tot = SumsByCorpus(id, SchemeKind.Total);
                Dictionary<string, double> ap = SumsByCorpus(id, SchemeKind.Apartments);
                Dictionary<string, double> nr = SumsByCorpus(id, SchemeKind.NonResidential);
                // СПП ⊇ общая (тот же корпус и та же схема); нежилая/квартиры ⊆ общая.
                X01Pair(id, SchemeKind.Spp, spp, tot);
                X01Pair(id, SchemeKind.NonResidential, nr, tot);
                X01Pair(id, SchemeKind.Apartments, ap, tot);
            }
        }

        private void X01Pair(long levelId, SchemeKind ka, Dictionary<string, double> a, Dictionary<string, double> t)
        {
            // Skips the pair when either side has no zones on the level.
            if (a.Count == 0 || t.Count == 0) return;
            // Compares corpus by corpus only when both sides have exactly the same corpus keys;
            // otherwise one null key compares level totals. Corpora {A, B} against {A} therefore
            // fall back to totals.
            List<string> corpora = a.Count == t.Count && a.Keys.All(k => t.ContainsKey(k))
                ? a.Keys.ToList() : new List<string> { null }; // null — суммы по уровню
            foreach (string key in corpora)
            {
                double sa = key == null ? a.Values.Sum() : a[key];
                double st = key == null ? t.Values.Sum() : t[key];
                if (sa <= 0 || st <= 0) continue;
                ZI wa = Largest(ZonesOf(levelId, ka).Where(z => key == null || (z.Z.Corpus ?? "") == key));
                ZI wt = Largest(ZonesOf(levelId, SchemeKind.Total).Where(z => key == null || (z.Z.Corpus ?? "") == key));
                if (wa == null || wt == null) continue;
                string scope = key == null ? "по уровню" : "по уровню и корпусу «" + key + "»";
                Issue iss = null;
                if (ka == SchemeKind.Spp)
                {
                    // СПП ⊇ общая: СПП включает внешние стены целиком
                    double ratio = sa / st;
                    // Error when the Spp sum falls below st × SppTotalMin × (1 − ExtraTol). With
                    // st = 1000, a minimum of 1.0 and ExtraTol 0.02, sums below 980 fail. A ratio
                    // above SppTotalMax gives a warning instead.
                    if (sa < st * cfg.SppTotalMin * (1.0 - cfg.ExtraTol))
                        iss = NewZ(wa, "X01", Sev.Error, "СПП меньше общей площади",
                            "Сумма СПП " + F(sa) + " м² меньше суммы общей площади " + F(st) + " м² (" + scope +
                            "; отношение " + F(ratio, 3) + ", допуск " + F(cfg.ExtraTol * 100, 0) +
                            " %). СПП включает внешние стены, балконы и т. д., поэтому не может быть меньше общей: " +
                            "вероятно, контуры схем перепутаны.");
                    else if (ratio > cfg.SppTotalMax)
                        iss = NewZ(wa, "X01", Sev.Warn, "СПП намного больше общей площади",
                            "Сумма СПП " + F(sa) + " м² превышает общую площадь " + F(st) + " м² в " + F(ratio, 2) +
                            " раза (" + scope + "; порог " + F(cfg.SppTotalMax, 2) +
                            "). Проверьте контур СПП — нет ли лишних площадей.");
                    if (iss != null)
                    {
                        iss.Value = ratio;
                        // The limit shows the bound whose branch raised the issue: the minimum for
                        // the error, the maximum for the warning.
                        iss.Limit = iss.Severity == Sev.Error ? cfg.SppTotalMin : cfg.SppTotalMax;
                    }
                }
                else
                {
                    // нежилая/квартиры ⊆ общая: здесь > общей — ошибка
                    if (sa > st * (1.0 + cfg.ExtraTol))
                    {
                        iss = NewZ(wa, "X01", Sev.Error,
                            ka == SchemeKind.Apartments ? "Площадь квартир больше общей"
                                                        : "Нежилая площадь больше общей",
                            "Сумма по схеме «" + wa.Z.SchemeName + "» (" + KindTitle(ka) + ") " + F(sa) +
                            " м² превышает общую площадь " + F(st) + " м² (" + scope + "; допуск " +
                            F(cfg.ExtraTol * 100, 0) + " %).");
                        iss.Value = sa / st; iss.Limit = 1.0 + cfg.ExtraTol;
                    }
                }
                if (iss == null) continue;
                // The issue sits on the largest zone of the checked kind, and the largest Total
                // zone of the same scope goes into Related.
                iss.Related.Add(wt.Z.Id);
                Push(iss);
            }
        }

        private void X02()
        {
            // Key is "level|corpus", using each home-candidate zone's corpus.
            Dictionary<string, double> zoneSum = new Dictionary<string, double>();
            Dictionary<string, double> roomSum = new Dictionary<string, double>();
            Dictionary<string, int> roomCnt = new Dictionary<string, int>();
            Dictionary<string, ZI> wzone = new Dictionary<string, ZI>();
            // Zone areas are summed over home candidates (Total, or Spp on levels without Total),
            // and the largest zone per key carries the issue.
            foreach (KeyValuePair<long, List<ZI>> p in zByLevel)
                foreach (ZI z in HomeCandidates(p.Key))
                {
                    string key = z.Z.LevelId + "|" + z.Z.Corpus;
                    double a;
                    zoneSum.TryGetValue(key, out a);
                    zoneSum[key] = a + z.Z.AreaM2;
                    ZI wz;
                    if (!wzone.TryGetValue(key, out wz) || z.Z.AreaM2 > wz.Z.AreaM2) wzone[key] = z;
                }
            foreach (RI r in rs)
            {
                if (!r.Valid || r.Summer) continue;
                ZI h = HomeOf(r);
                if (h == null) continue;
                // A room is added under its home zone's corpus, not its own, so both sums share
                // the same keys.
                string key = h.Z.LevelId + "|" + h.Z.Corpus;
                double a;
                roomSum.TryGetValue(key, out a);
                roomSum[key] = a + r.R.AreaM2;
                int c;
                roomCnt.TryGetValue(key, out c);
                roomCnt[key] = c + 1;
            }
            foreach (KeyValuePair<string, double> kv in zoneSum)
            {
                // Keys whose zones hold no counted room get no X02 issue.
                if (!roomCnt.ContainsKey(kv.Key) || kv.Value <= 0) continue;
                double sumRooms = roomSum[kv.Key];
                // Share of zone area taken by rooms: 85 m² of rooms in 100 m² of zones gives 0.85.
                double share = sumRooms / kv.Value;
                ZI wz = wzone[kv.Key];
                Issue i;
                // Error above RoomsShareMax + ExtraTol, warning below RoomsShareMin. Every other
                // key still gets an Info issue stating its share.
                if (share > cfg.RoomsShareMax + cfg.ExtraTol)
                {
                    i = NewZ(wz, "X02", Sev.Error, "Зона меньше суммы помещений",
                        "Сумма помещений в зонах «" + wz.Z.SchemeName + "» (корпус «" + wz.Z.Corpus + "») " + F(sumRooms) +
                        " м² больше площади зон " + F(kv.Value) + " м² (отношение " + F(share, 3) +
                        "): контур зоны не охватывает все помещения.");
                    i.Limit = cfg.RoomsShareMax;
                }
                else if (share < cfg.RoomsShareMin)
                {
                    i = NewZ(wz, "X02", Sev.Warn, "Помещения занимают малую часть зоны",
                        "Помещения занимают лишь " + F(share * 100, 0) + " % площади зон «" + wz.Z.SchemeName +
                        "» (" + F(sumRooms) + " из " + F(kv.Value) + " м², порог " + F(cfg.RoomsShareMin * 100, 0) +
                        " %): часть помещений не создана или зона слишком велика.");
                    i.Limit = cfg.RoomsShareMin;
                }
                else
                    i = NewZ(wz, "X02", Sev.Info, "Доля помещений в зоне",
                        "Помещения занимают " + F(share * 100, 1) + " % площади зон «" + wz.Z.SchemeName + "» (" +
                        F(sumRooms) + " из " + F(kv.Value) + " м²); доля стен и неучтённого — " +
                        F((1 - share) * 100, 1) + " %.");
                i.Value = share;
                Push(i);
            }
        }

        private void X03()
        {
            // A Total scheme counts as present when any zone is classified Total, valid or not, or
            // when any known scheme name classifies as Total.
            bool totalExists = zs.Any(z => z.Z.Kind == SchemeKind.Total) ||
                (inp.AllSchemeNames != null && inp.AllSchemeNames.Any(n => AuditCore.Classify(n) == SchemeKind.Total));
            if (!totalExists)
            {
                res.Notes.Add("X03: в проекте нет схемы «общая площадь» — проверка не выполнялась.");
                return;
            }
            // The scheme name shown on level-wide issues is the first Total zone's, or else the
            // first Total name among the known schemes.
            string scheme = zs.Where(z => z.Z.Kind == SchemeKind.Total).Select(z => z.Z.SchemeName).FirstOrDefault()
                ?? (inp.AllSchemeNames ?? new List<string>()).FirstOrDefault(n => AuditCore.Classify(n) == SchemeKind.Total) ?? "";
            foreach (KeyValuePair<long, List<RI>> p in rByLevel)
            {
                // Levels holding valid rooms but no valid Total zone get one warning each.
                if (ZonesOf(p.Key, SchemeKind.Total).Count > 0) continue;
                RI any = p.Value[0];
                Issue i = NewR(any, "X03", Sev.Warn, "На уровне с помещениями нет зон «общая площадь»",
                    "На уровне «" + LevelName(p.Key, any.R.LevelName) + "» есть размещённые помещения (" +
                    p.Value.Count + "), но нет ни одной зоны схемы «общая площадь».");
                // The issue is attached to the level, not the room. ElemId 0 keeps it out of the
                // bad-element counts in Finish.
                i.ElemId = 0; i.IsRoom = false; i.ElemName = ""; i.Scheme = scheme; i.Value = p.Value.Count;
                Push(i);
            }
            foreach (ZI z in zs)
            {
                // A valid Total zone with no room center assigned to it is reported as empty.
                if (!z.Valid || z.Z.Kind != SchemeKind.Total || z.RoomsIn > 0) continue;
                Push(NewZ(z, "X03", Sev.Warn, "Пустая зона «общая площадь»",
                    "В зоне нет ни одного помещения (центр помещения не попадает в контур): помещения не созданы, " +
                    "смещены или зона построена впустую."));
            }
        }

        // ================================= группа «Квартиры» (S01) ================
        private void FlatCheck()
        {
            Dictionary<string, List<RI>> flats = new Dictionary<string, List<RI>>();
            foreach (RI r in rs)
            {
                // Valid non-summer rooms with a flat number and a known flat area are grouped by
                // corpus, section and trimmed flat number.
                if (!r.Valid || r.Summer) continue;
                if (string.IsNullOrWhiteSpace(r.R.FlatNumber) || double.IsNaN(r.R.FlatAreaM2)) continue;
                string key = r.R.Corpus + "|" + r.R.Section + "|" + r.R.FlatNumber.Trim();
                List<RI> l;
                if (!flats.TryGetValue(key, out l)) flats[key] = l = new List<RI>();
                l.Add(r);
            }
            // With no qualifying rooms, a note is added when rooms exist at all, and the check
            // stops.
            if (flats.Count == 0) { if (rs.Count > 0) res.Notes.Add("S01: у помещений нет номера квартиры и площади квартиры — проверка квартир не выполнялась."); return; }
            foreach (List<RI> l in flats.Values)
            {
                double sum = l.Sum(r => r.R.AreaM2);
                double fa = l[0].R.FlatAreaM2;
                // The summed room areas are compared with the first room's flat-area value. Rooms
                // of 20.5, 14.3 and 8.2 m² sum to 43.0 and pass against 43.05 with a tolerance of
                // 0.1.
                if (Math.Abs(sum - fa) <= cfg.FlatTol + Eps) continue;
                Issue i = NewR(l[0], "S01", Sev.Info, "Площадь квартиры не равна сумме помещений",
                    "Квартира " + l[0].R.FlatNumber.Trim() + " (корпус «" + l[0].R.Corpus + "», секция «" + l[0].R.Section +
                    "»): сумма помещений " + F(sum) + " м², параметр «площадь квартиры» " + F(fa) +
                    " м², разница " + F(Math.Abs(sum - fa)) + " м² (допуск " + F(cfg.FlatTol) +
                    " м²). Сравнивается с «ADSK_Площадь квартиры» (без летних помещений); «…общая» берётся, " +
                    "только если основного параметра нет. Проверьте состав помещений: балконы, лоджии, террасы в основную площадь не входят.");
                i.Value = sum; i.Limit = fa;
                // Up to 20 other rooms of the flat are listed in Related.
                foreach (RI r in l.Skip(1).Take(20)) i.Related.Add(r.R.Id);
                Push(i);
            }
        }

        // ======================== группа «Сводка» (X04) ===========================
        private void BuildSummary()
        {
            // One row per level, scheme and corpus of valid zones. order remembers the level
            // elevation used for sorting.
            Dictionary<string, SummaryRow> rows = new Dictionary<string, SummaryRow>();
            Dictionary<string, double> order = new Dictionary<string, double>();
            Dictionary<string, List<ZI>> byLevelScheme = new Dictionary<string, List<ZI>>();
            foreach (ZI z in zs)
            {
                if (!z.Valid) continue;
                string ls = z.Z.LevelId + "|" + z.Z.SchemeName;
                List<ZI> lz;
                if (!byLevelScheme.TryGetValue(ls, out lz)) byLevelScheme[ls] = lz = new List<ZI>();
                lz.Add(z);
                string key = ls + "|" + z.Z.Corpus;
                SummaryRow row;
                if (!rows.TryGetValue(key, out row))
                {
                    row = new SummaryRow { LevelName = LevelName(z.Z.LevelId, z.Z.LevelName),
                        Scheme = z.Z.SchemeName ?? "", Corpus = z.Z.Corpus ?? "", Kind = z.Z.Kind };
                    rows[key] = row;
                    // The row's sort elevation comes from the first zone that created it.
                    order[key] = z.Lv.ElevMm;
                }
                row.Zones++;
                row.ZoneArea += z.Z.AreaM2;
            }
            // помещения — по своей схеме на своём уровне, корпус зоны-хозяина
            foreach (KeyValuePair<string, List<ZI>> kv in byLevelScheme)
            {
                // Rooms are matched separately for every scheme on their level, so one room can be
                // counted in rows of several schemes.
                if (kv.Value.Count == 0) continue;
                long lvl = kv.Value[0].Z.LevelId;
                List<RI> rr;
                if (!rByLevel.TryGetValue(lvl, out rr)) continue;
                foreach (RI r in rr)
                {
                    // Summer rooms are left out. rByLevel already holds valid rooms only.
                    if (r.Summer) continue;
                    ZI best = null;
                    foreach (ZI z in kv.Value)
                    {
                        if (!z.Reg.Contains(r.R.CenterX, r.R.CenterY)) continue;
                        best = z; // предпочтение — зона своего корпуса
                        if ((z.Z.Corpus ?? "") == (r.R.Corpus ?? "")) break;
                    }
                    if (best == null) continue;
                    // Rooms go to the row of the zone that contains their center, keyed by that
                    // zone's corpus.
                    SummaryRow row = rows[kv.Key + "|" + best.Z.Corpus];
                    row.Rooms++; row.RoomsArea += r.R.AreaM2;
                }
            }
            // Rows are sorted by level elevation, then by scheme and corpus using ordinal
            // comparison.
            res.Summary = rows.OrderBy(kv => order[kv.Key]).ThenBy(kv => kv.Value.Scheme, StringComparer.Ordinal)
                .ThenBy(kv => kv.Value.Corpus, StringComparer.Ordinal).Select(kv => kv.Value).ToList();
        }

        // ========================================================== итоги/уборка
        private void Finish()
        {
            // The Z07 notes are written only when Z07 is enabled. The counters are filled only
            // while it runs.
            if (badOutlineZones > 0 && On("Z07"))
                res.Notes.Add("Z07: у " + badOutlineZones + " зон площадь по контуру не совпадает с площадью Revit " +
                    "(контур прочитан неполно или нарушен) — положение контура относительно стен не проверено.");
            if (noWallZones > 0 && On("Z07"))
                res.Notes.Add("Z07: у " + noWallZones + " зон схем СПП/общая/нежилая нет наружных стен у контура " +
                    "(или стены не переданы) — положение контура относительно стен не проверено.");
            // A separate note for input with no exterior wall at all.
            if (On("Z07")) { if (!inp.Walls.Any(w => w != null && w.Exterior))
                res.Notes.Add("Z07: в данных нет наружных стен — проверка не выполнялась."); }

            res.ZonesTotal = zs.Count;
            res.RoomsTotal = rs.Count;
            // Elements are counted as bad only through Warn or higher issues, by Sev's numeric
            // order, and issues without an element (ElemId 0) are excluded. Each element is
            // counted once however many issues it has.
            HashSet<long> badZ = new HashSet<long>(), badR = new HashSet<long>();
            foreach (Issue i in res.Issues)
            {
                if (i.Severity == Sev.Error) res.Errors++;
                else if (i.Severity == Sev.Warn) res.Warnings++;
                else res.Infos++;
                if (i.Severity >= Sev.Warn && i.ElemId != 0)
                {
                    if (i.IsRoom) badR.Add(i.ElemId); else badZ.Add(i.ElemId);
                }
            }
            res.ZonesBad = badZ.Count;
            res.RoomsBad = badR.Count;
            // стабильный порядок: критичность, код, уровень, id
            Dictionary<long, double> lvElev = lv.ToDictionary(kv => kv.Key, kv => kv.Value.ElevMm);
            // Severity sorts highest first, then code by ordinal. The level key is elevation, with
            // 0 for unknown levels, and original insertion order breaks the remaining ties, so
            // equal inputs always give the same order.
            res.Issues = res.Issues.Select((x, idx) => new { x, idx })
                .OrderByDescending(p => (int)p.x.Severity).ThenBy(p => p.x.Code, StringComparer.Ordinal)
                .ThenBy(p => { double e; return lvElev.TryGetValue(p.x.LevelId, out e) ? e : 0; })
                .ThenBy(p => p.idx).Select(p => p.x).ToList();
        }
    }
}
