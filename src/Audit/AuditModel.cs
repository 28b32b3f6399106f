/*
 * Converts between parsed JSON trees and the audit's plain data classes, and defines those
 * classes. FromObj walks a root dictionary of string keys to object values and turns the Levels,
 * Zones, Rooms and Walls lists into typed objects. It uses small tolerant converters that fall
 * back to defaults instead of failing on missing or malformed scalars. WriteInput does the reverse
 * for the input with rounded coordinates, and WriteResult flattens an AuditResult for output.
 * ApplyConfig fills an AuditConfig by matching JSON keys to its public field names through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace XmlAgrZones.Audit
{
    public static class AuditJson
    {
        /// <summary>
        /// Looks up the key exactly first, then falls back to a linear case-insensitive scan, so
        /// "elevmm" still finds "ElevMm". If several keys differ only by case, the first in
        /// enumeration order wins. Returns null when nothing matches, which every converter below
        /// treats as missing.
        /// </summary>
        private static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            if (d.TryGetValue(key, out value))
                return value;
            foreach (KeyValuePair<string, object> kv in d)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// Turns a JSON scalar into a double: doubles and bools directly (true is 1), anything else
        /// through its invariant string form and a Float parse. That parse accepts "1.5" and "1e3"
        /// but not "1,5", so such text falls back to def, as null does.
        /// </summary>
        private static double ToNum(object o, double def = 0d)
        {
            if (o == null)
                return def;
            if (o is double)
                return (double)o;
            if (o is bool)
                return (bool)o ? 1 : 0;
            double value;
            if (!double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return def;
            return value;
        }

        /// <summary>
        /// Rounds half to even before the cast, so 2.5 becomes 2 and 3.5 becomes 4; a missing or
        /// unparsable id becomes 0.
        /// </summary>
        private static long ToLong(object o)
        {
            return (long)Math.Round(ToNum(o));
        }

        /// <summary>
        /// Null becomes an empty string, matching the empty-string defaults of the model classes.
        /// </summary>
        private static string ToStr(object o)
        {
            return o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Only a missing value yields def; a present value that is neither a bool nor a nonzero
        /// number, such as "abc" or "0", yields false.
        /// </summary>
        private static bool ToBool(object o, bool def)
        {
            if (o == null)
                return def;
            if (o is bool)
                return (bool)o;
            return ToNum(o) != 0d;
        }

        /// <summary>
        /// Non-list input yields an empty array rather than null, so callers can read Length
        /// without a null check; list items that are not numbers become 0.
        /// </summary>
        private static double[] Arr(object o)
        {
            var list = o as List<object>;
            if (list == null)
                return new double[0];
            return list.Select(x => ToNum(x)).ToArray();
        }

        /// <summary>
        /// Each inner list is one flat coordinate list in x, y order; see Ring.Xy.
        /// </summary>
        private static List<Ring> Rings(object o)
        {
            var rings = new List<Ring>();
            var list = o as List<object>;
            if (list == null)
                return rings;
            foreach (object item in list)
                rings.Add(new Ring { Xy = Arr(item) });
            return rings;
        }

        /// <summary>
        /// Null values are kept as empty strings, unlike NumMap below, which drops them.
        /// </summary>
        private static Dictionary<string, string> StrMap(object o)
        {
            var map = new Dictionary<string, string>();
            var src = o as Dictionary<string, object>;
            if (src != null)
            {
                foreach (KeyValuePair<string, object> kv in src)
                    map[kv.Key] = ToStr(kv.Value);
            }
            return map;
        }

        /// <summary>
        /// Null entries are skipped, so the absence of a key, not 0, marks a missing area;
        /// non-numeric text still becomes 0.
        /// </summary>
        private static Dictionary<string, double> NumMap(object o)
        {
            var map = new Dictionary<string, double>();
            var src = o as Dictionary<string, object>;
            if (src != null)
            {
                foreach (KeyValuePair<string, object> kv in src)
                {
                    if (kv.Value != null)
                        map[kv.Key] = ToNum(kv.Value);
                }
            }
            return map;
        }

        /// <summary>
        /// Config in the JSON is applied only when cfgToFill is given; otherwise it is ignored.
        /// </summary>
        public static AuditInput ParseInput(string json, AuditConfig cfgToFill = null)
        {
            return FromObj(Json.Parse(json), cfgToFill);
        }

        public static AuditInput FromObj(object root, AuditConfig cfgToFill = null)
        {
            // The root must be a JSON object; a list or scalar fails with FormatException.
            var obj = root as Dictionary<string, object>;
            if (obj == null)
                throw new FormatException("AuditInput: ожидался JSON-объект");

            var inp = new AuditInput { DocTitle = ToStr(Get(obj, "DocTitle")) };

            // A missing or non-list Levels yields no levels. Each element must be an object,
            // because the foreach cast throws on anything else; the same holds for zones, rooms
            // and walls.
            foreach (Dictionary<string, object> lv in Get(obj, "Levels") as List<object> ?? new List<object>())
            {
                inp.Levels.Add(new ALevel
                {
                    Id = ToLong(Get(lv, "Id")),
                    Name = ToStr(Get(lv, "Name")),
                    ElevMm = ToNum(Get(lv, "ElevMm"))
                });
            }

            // Placed defaults to true when absent, so only an explicit false or 0 marks a zone
            // unplaced; rooms follow the same rule.
            foreach (Dictionary<string, object> z in Get(obj, "Zones") as List<object> ?? new List<object>())
            {
                inp.Zones.Add(new AZone
                {
                    Id = ToLong(Get(z, "Id")),
                    Name = ToStr(Get(z, "Name")),
                    Number = ToStr(Get(z, "Number")),
                    SchemeName = ToStr(Get(z, "SchemeName")),
                    LevelId = ToLong(Get(z, "LevelId")),
                    LevelName = ToStr(Get(z, "LevelName")),
                    ElevMm = ToNum(Get(z, "ElevMm")),
                    Placed = ToBool(Get(z, "Placed"), true),
                    AreaM2 = ToNum(Get(z, "AreaM2")),
                    PerimeterMm = ToNum(Get(z, "PerimeterMm")),
                    Loops = Rings(Get(z, "Loops")),
                    Params = StrMap(Get(z, "Params")),
                    AreaParams = NumMap(Get(z, "AreaParams")),
                    Corpus = ToStr(Get(z, "Corpus")),
                    Section = ToStr(Get(z, "Section"))
                });
            }

            // FlatAreaM2 and AreaCoef default to NaN instead of 0, so a missing value can be told
            // apart from a real zero; FlatNumber and TypeText fall back to empty strings.
            foreach (Dictionary<string, object> r in Get(obj, "Rooms") as List<object> ?? new List<object>())
            {
                inp.Rooms.Add(new ARoom
                {
                    Id = ToLong(Get(r, "Id")),
                    Name = ToStr(Get(r, "Name")),
                    Number = ToStr(Get(r, "Number")),
                    LevelId = ToLong(Get(r, "LevelId")),
                    LevelName = ToStr(Get(r, "LevelName")),
                    Placed = ToBool(Get(r, "Placed"), true),
                    AreaM2 = ToNum(Get(r, "AreaM2")),
                    HeightMm = ToNum(Get(r, "HeightMm")),
                    Loops = Rings(Get(r, "Loops")),
                    CenterX = ToNum(Get(r, "CenterX")),
                    CenterY = ToNum(Get(r, "CenterY")),
                    Params = StrMap(Get(r, "Params")),
                    AreaParams = NumMap(Get(r, "AreaParams")),
                    Corpus = ToStr(Get(r, "Corpus")),
                    Section = ToStr(Get(r, "Section")),
                    FlatNumber = ToStr(Get(r, "FlatNumber")),
                    FlatAreaM2 = ToNum(Get(r, "FlatAreaM2"), double.NaN),
                    AreaCoef = ToNum(Get(r, "AreaCoef"), double.NaN),
                    TypeText = ToStr(Get(r, "TypeText"))
                });
            }

            // ExtSign is 1 when the key is absent and is otherwise truncated toward zero, so -1
            // stays -1 while 0.9 and unparsable text both become 0. Exterior and Curtain default
            // to false.
            foreach (Dictionary<string, object> w in Get(obj, "Walls") as List<object> ?? new List<object>())
            {
                inp.Walls.Add(new AWall
                {
                    Id = ToLong(Get(w, "Id")),
                    LevelId = ToLong(Get(w, "LevelId")),
                    Exterior = ToBool(Get(w, "Exterior"), false),
                    ThicknessMm = ToNum(Get(w, "ThicknessMm")),
                    Axis = Arr(Get(w, "Axis")),
                    BaseElevMm = ToNum(Get(w, "BaseElevMm")),
                    TopElevMm = ToNum(Get(w, "TopElevMm")),
                    Curtain = ToBool(Get(w, "Curtain"), false),
                    ExtSign = Get(w, "ExtSign") == null ? 1 : (int)ToNum(Get(w, "ExtSign"))
                });
            }

            // Each name is stringified, so numbers in the list become their invariant text.
            foreach (object name in Get(obj, "AllSchemeNames") as List<object> ?? new List<object>())
                inp.AllSchemeNames.Add(ToStr(name));

            // Each value must name a SchemeKind member in any letter case; an unknown name makes
            // Enum.Parse throw and aborts the whole parse.
            var kinds = Get(obj, "KindOverride") as Dictionary<string, object>;
            if (kinds != null)
            {
                foreach (KeyValuePair<string, object> kv in kinds)
                    inp.KindOverride[kv.Key] = (SchemeKind)Enum.Parse(typeof(SchemeKind), ToStr(kv.Value), true);
            }

            var config = Get(obj, "Config") as Dictionary<string, object>;
            if (config != null && cfgToFill != null)
                ApplyConfig(cfgToFill, config);

            return inp;
        }

        /// <summary>
        /// Walks every public instance field of AuditConfig and overwrites it when the dictionary
        /// holds a non-null value under that field name in any case, so renaming a field changes
        /// the JSON key it accepts. Double fields go through ToNum, so bad text silently sets 0.
        /// Disabled and AreaParamNames are replaced wholesale, not merged, and must be JSON lists
        /// or the cast throws. Absent keys keep the current value.
        /// </summary>
        public static void ApplyConfig(AuditConfig cfg, Dictionary<string, object> d)
        {
            foreach (FieldInfo field in typeof(AuditConfig).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object value = Get(d, field.Name);
                if (value == null)
                    continue;
                if (field.FieldType == typeof(double))
                    field.SetValue(cfg, ToNum(value));
                else if (field.Name == "Disabled")
                    cfg.Disabled = new HashSet<string>(((List<object>)value).Select(ToStr));
                else if (field.Name == "AreaParamNames")
                    cfg.AreaParamNames = ((List<object>)value).Select(ToStr).ToList();
            }
        }

        /// <summary>
        /// Keeps NaN as is and rounds everything else to three decimals, e.g. 12.34567 becomes
        /// 12.346.
        /// </summary>
        private static double R3(double v)
        {
            return double.IsNaN(v) ? v : Math.Round(v, 3);
        }

        /// <summary>
        /// Each ring is written as one flat rounded list, the same shape Rings reads back.
        /// </summary>
        private static List<object> RingsObj(List<Ring> rings)
        {
            return rings.Select(ring => (object)ring.Xy.Select(R3).ToList()).ToList();
        }

        /// <summary>
        /// Writes the same keys FromObj reads, so the output can be parsed back with ParseInput,
        /// with lengths and coordinates rounded to three decimals and areas to four. Config is not
        /// written. ALevel.IsUnderground, ALevel.IsFirstAboveGround and AZone.Kind are neither
        /// written nor read, so after such a round trip they keep their defaults.
        /// </summary>
        public static string WriteInput(AuditInput inp)
        {
            var levels = inp.Levels.Select(l => (object)new Dictionary<string, object>
            {
                { "Id", l.Id },
                { "Name", l.Name },
                { "ElevMm", R3(l.ElevMm) }
            }).ToList();

            var zones = inp.Zones.Select(z => (object)new Dictionary<string, object>
            {
                { "Id", z.Id },
                { "Name", z.Name },
                { "Number", z.Number },
                { "SchemeName", z.SchemeName },
                { "LevelId", z.LevelId },
                { "LevelName", z.LevelName },
                { "ElevMm", R3(z.ElevMm) },
                { "Placed", z.Placed },
                { "AreaM2", Math.Round(z.AreaM2, 4) },
                { "PerimeterMm", R3(z.PerimeterMm) },
                { "Loops", RingsObj(z.Loops) },
                { "Params", z.Params },
                { "AreaParams", z.AreaParams },
                { "Corpus", z.Corpus },
                { "Section", z.Section }
            }).ToList();

            var rooms = inp.Rooms.Select(r => (object)new Dictionary<string, object>
            {
                { "Id", r.Id },
                { "Name", r.Name },
                { "Number", r.Number },
                { "LevelId", r.LevelId },
                { "LevelName", r.LevelName },
                { "Placed", r.Placed },
                { "AreaM2", Math.Round(r.AreaM2, 4) },
                { "HeightMm", R3(r.HeightMm) },
                { "Loops", RingsObj(r.Loops) },
                { "CenterX", R3(r.CenterX) },
                { "CenterY", R3(r.CenterY) },
                { "Params", r.Params },
                { "AreaParams", r.AreaParams },
                { "Corpus", r.Corpus },
                { "Section", r.Section },
                { "FlatNumber", r.FlatNumber },
                { "FlatAreaM2", r.FlatAreaM2 },
                { "AreaCoef", r.AreaCoef },
                { "TypeText", r.TypeText }
            }).ToList();

            var walls = inp.Walls.Select(w => (object)new Dictionary<string, object>
            {
                { "Id", w.Id },
                { "LevelId", w.LevelId },
                { "Exterior", w.Exterior },
                { "ThicknessMm", R3(w.ThicknessMm) },
                { "Axis", w.Axis.Select(R3).ToList() },
                { "BaseElevMm", R3(w.BaseElevMm) },
                { "TopElevMm", R3(w.TopElevMm) },
                { "Curtain", w.Curtain },
                { "ExtSign", w.ExtSign }
            }).ToList();

            // KindOverride values are written as enum names, which the case-insensitive Enum.Parse
            // in FromObj accepts again.
            var root = new Dictionary<string, object>
            {
                { "DocTitle", inp.DocTitle },
                { "Levels", levels },
                { "Zones", zones },
                { "Rooms", rooms },
                { "Walls", walls },
                { "AllSchemeNames", inp.AllSchemeNames },
                { "KindOverride", inp.KindOverride.ToDictionary(kv => kv.Key, kv => (object)kv.Value.ToString()) }
            };
            return Json.Write(root, false);
        }

        /// <summary>
        /// Enums become their names, and Share comes from SummaryRow's computed property, so it may
        /// be NaN. Issue coordinates are rounded to three decimals whether or not HasPoint is set.
        /// </summary>
        public static string WriteResult(AuditResult r)
        {
            var summary = r.Summary.Select(s => (object)new Dictionary<string, object>
            {
                { "LevelName", s.LevelName },
                { "Scheme", s.Scheme },
                { "Corpus", s.Corpus },
                { "Kind", s.Kind.ToString() },
                { "Zones", s.Zones },
                { "ZoneArea", Math.Round(s.ZoneArea, 3) },
                { "RoomsArea", Math.Round(s.RoomsArea, 3) },
                { "Rooms", s.Rooms },
                { "Share", s.Share }
            }).ToList();

            var issues = r.Issues.Select(i => (object)new Dictionary<string, object>
            {
                { "Code", i.Code },
                { "Severity", i.Severity.ToString() },
                { "Title", i.Title },
                { "Text", i.Text },
                { "ElemId", i.ElemId },
                { "IsRoom", i.IsRoom },
                { "LevelId", i.LevelId },
                { "LevelName", i.LevelName },
                { "Scheme", i.Scheme },
                { "Corpus", i.Corpus },
                { "ElemName", i.ElemName },
                { "HasPoint", i.HasPoint },
                { "X", R3(i.X) },
                { "Y", R3(i.Y) },
                { "Value", i.Value },
                { "Limit", i.Limit },
                { "Related", i.Related }
            }).ToList();

            var root = new Dictionary<string, object>
            {
                { "ZonesTotal", r.ZonesTotal },
                { "ZonesBad", r.ZonesBad },
                { "RoomsTotal", r.RoomsTotal },
                { "RoomsBad", r.RoomsBad },
                { "Errors", r.Errors },
                { "Warnings", r.Warnings },
                { "Infos", r.Infos },
                { "Notes", r.Notes },
                { "Summary", summary },
                { "Issues", issues }
            };
            return Json.Write(root, false);
        }
    }

    // === JSON-СХЕМА ВВОДА аудита ===
    public class Ring
    {
        /// <summary>
        /// Flat pairs x0, y0, x1, y1 and so on; Count uses integer division, so five values give
        /// two points and the trailing value is ignored.
        /// </summary>
        public double[] Xy = new double[0];

        public int Count
        {
            get { return Xy.Length / 2; }
        }
    }

    public class ALevel
    {
        public long Id;
        public double ElevMm;
        public bool IsUnderground;
        public bool IsFirstAboveGround;
        public string Name = "";
    }

    public class AZone
    {
        public long Id;
        public SchemeKind Kind;
        public long LevelId;
        public double ElevMm;
        public double AreaM2;
        public double PerimeterMm;
        public string Name = "";
        public string Number = "";
        public string SchemeName = "";
        public string LevelName = "";
        public bool Placed = true;
        public List<Ring> Loops = new List<Ring>();
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public Dictionary<string, double> AreaParams = new Dictionary<string, double>();
        public string Corpus = "";
        public string Section = "";
    }

    public class ARoom
    {
        public long Id;
        public long LevelId;
        public double AreaM2;
        public double HeightMm;
        public double CenterX;
        public double CenterY;
        public string Name = "";
        public string Number = "";
        public string LevelName = "";
        public bool Placed = true;
        public List<Ring> Loops = new List<Ring>();
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public Dictionary<string, double> AreaParams = new Dictionary<string, double>();
        public string Corpus = "";
        public string Section = "";
        public string FlatNumber = "";
        public double FlatAreaM2 = double.NaN;
        public double AreaCoef = double.NaN;
        public string TypeText = "";
    }

    public class AWall
    {
        public long Id;
        public long LevelId;
        public bool Exterior;
        public double ThicknessMm;
        public double BaseElevMm;
        public double TopElevMm;
        public bool Curtain;
        public double[] Axis = new double[0];
        public int ExtSign = 1;
    }

    public class AuditInput
    {
        public string DocTitle = "";
        public List<ALevel> Levels = new List<ALevel>();
        public List<AZone> Zones = new List<AZone>();
        public List<ARoom> Rooms = new List<ARoom>();
        public List<AWall> Walls = new List<AWall>();
        public List<string> AllSchemeNames = new List<string>();
        public Dictionary<string, SchemeKind> KindOverride = new Dictionary<string, SchemeKind>();
    }

    /// <summary>
    /// Holds defaults that ApplyConfig can override field by field. Every public field is either a
    /// double or one of the two collections ApplyConfig handles by name, so a field added with any
    /// other type would be skipped silently.
    /// </summary>
    public class AuditConfig
    {
        public double AreaTolPct = 0.5;
        public double AreaTolAbs = 0.05;
        public double ParamTolAbs = 0.02;
        public double MinZoneArea = 1d;
        public double MaxZoneArea = 20000d;
        public double MinCompact = 0.02;
        public double SmallHole = 2d;
        public double BigHole = 36d;
        public double OverlapAbs = 0.1;
        public double FaceSearchMin = 300d;
        public double FaceSearchK = 1.5;
        public double FaceTolMin = 30d;
        public double FaceTolK = 0.15;
        public double WallBadErrPct = 25d;
        public double WallBadWarnPct = 5d;
        public double UndergroundElevMm = -1000d;
        public double PackGapMm = 30d;
        public double ExtraTol = 0.02;
        public List<string> AreaParamNames = new List<string> { "ДГП_Площадь", "АГР_Площадь" };
        public double OutTol = 50d;
        public double MinRoomHeight = 1800d;
        public double MinRoomArea = 0.5;
        public double MaxRoomArea = 5000d;
        public double OutlierPct = 40d;
        public double SppTotalMin = 1d;
        public double SppTotalMax = 1.3;
        public double RoomsShareMin = 0.5;
        public double RoomsShareMax = 1d;
        public double FlatTol = 0.05;
        /// <summary>
        /// Built with the default string comparer, so entries are matched case-sensitively.
        /// </summary>
        public HashSet<string> Disabled = new HashSet<string>();
    }

    // === ВЫХОД ===
    public class Issue
    {
        public Sev Severity;
        public long ElemId;
        public bool IsRoom;
        public long LevelId;
        public bool HasPoint;
        public double X;
        public double Y;
        public string Code = "";
        public string Title = "";
        public string Text = "";
        public string LevelName = "";
        public string Scheme = "";
        public string Corpus = "";
        public string ElemName = "";
        /// <summary>
        /// Value and Limit default to NaN rather than 0, so an unset value stays distinguishable;
        /// WriteResult writes them unrounded.
        /// </summary>
        public double Value = double.NaN;
        public double Limit = double.NaN;
        public List<long> Related = new List<long>();
    }

    public class SummaryRow
    {
        public SchemeKind Kind;
        public int Zones;
        public double ZoneArea;
        public double RoomsArea;
        public int Rooms;
        public string LevelName = "";
        public string Scheme = "";
        public string Corpus = "";

        /// <summary>
        /// Ratio of room area to zone area, e.g. 80 over 100 gives 0.8; NaN when ZoneArea is zero
        /// or negative, so no division by zero reaches the output.
        /// </summary>
        public double Share
        {
            get { return ZoneArea > 0d ? RoomsArea / ZoneArea : double.NaN; }
        }
    }

    public class AuditResult
    {
        public int ZonesTotal;
        public int ZonesBad;
        public int RoomsTotal;
        public int RoomsBad;
        public int Errors;
        public int Warnings;
        public int Infos;
        public List<Issue> Issues = new List<Issue>();
        public List<SummaryRow> Summary = new List<SummaryRow>();
        public List<string> Notes = new List<string>();
    }
}
