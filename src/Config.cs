/*
 * Holds the user's check thresholds, filters and window layout as public fields with defaults, and
 * reads and writes them to a JSON file under the user's application data folder. Load starts from
 * the defaults and overrides only keys that parse, so a missing, broken or partial file leaves the
 * remaining values at their defaults; every I/O and parse failure is swallowed. Zone-check
 * settings live at the top level of the file and area-audit settings live in an "audit" object.
 * Save and SaveAudit each re-read the file and replace only their own part, so saving one keeps
 * the other. AuditConfig's double fields are copied by reflection in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using XmlAgrZones.Audit;

namespace XmlAgrZones
{
    /// <summary>Сохранение настроек окна: %LocalAppData%\XML-AGR\zones\config.json (параметры проверки, галки, фильтры, размер окна).</summary>
    public class Config
    {
        public double ShortMm = 10;     // выступающая / очень короткая линия, мм
        public double GapMm = 50;       // недотянутая до стены линия, мм
        public double CloseMm = 50;     // «контур разомкнут», мм
        public double AngleDeg = 10;    // угол, градусы
        public bool OnlyBad = true;
        /// <summary>
        /// On load this is clamped to 0..2 and truncated to a whole number.
        /// </summary>
        public int IfcFilter = 0;       // 0..2
        public bool AutoNav = true;     // переход к просмотру при выборе зоны/помещения
        public bool Select = true;      // выделять и приближать к элементам
        public bool Marker = true;      // 3D-метка
        /// <summary>
        /// Null means no saved geometry; only a list of exactly four numbers is loaded.
        /// </summary>
        public double[] Win;            // [пин, пин, W, H]

        /// <summary>Положение панели предпросмотра внизу окна анализа площадей.</summary>
        public bool AuditPrevBottom = false;

        /// <summary>Полный конфиг методики проверки площадей (значения параметров и переключатели пунктов).</summary>
        public AuditConfig AuditCfg = new AuditConfig();
        /// <summary>Типы схем, назначенные вручную: ключ → тип схемы.</summary>
        public Dictionary<string, int> AuditKinds = new Dictionary<string, int>();
        /// <summary>
        /// Stored inside the "audit" object under the keys auto_nav, select and marker, so these
        /// values are separate from the top-level keys with the same names.
        /// </summary>
        public bool AuditAutoNav = true, AuditSelect = true, AuditMarker = true;
        public bool AuditThrOpen = false;
        /// <summary>
        /// On load the preview size is clamped to 260..2000 wide and 160..2000 high.
        /// </summary>
        public bool AuditPrevOn = true; public double AuditPrevW = 460, AuditPrevH = 250;
        public double[] AuditWin;       // [pinX,pinY,w,h] окна диагностики

        /// <summary>Для теста/отладки: позволяет переопределить папку настроек.</summary>
        public static string DirOverride;
        /// <summary>
        /// A non-empty DirOverride wins. Otherwise the local application data folder is used,
        /// falling back to the roaming one if that path comes back empty, and XML-AGR\zones is
        /// appended.
        /// </summary>
        public static string Dir
        {
            get
            {
                if (!string.IsNullOrEmpty(DirOverride)) return DirOverride;
                string b = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(b)) b = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(b, "XML-AGR", "zones");
            }
        }
        public static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

        /// <summary>
        /// Only the four numeric thresholds travel to Settings; the flags, filter and window values
        /// do not.
        /// </summary>
        public Settings ToSettings()
        {
            return new Settings { ShortMm = ShortMm, GapMm = GapMm, CloseMm = CloseMm, AngleDeg = AngleDeg };
        }

        /// <summary>
        /// Returns def when the key is missing, its value is null, or conversion throws. Strings
        /// are parsed with the invariant culture, so "0.5" reads as 0.5 whatever the system locale.
        /// </summary>
        static double D(Dictionary<string, object> d, string k, double def)
        {
            try
            {
                object v; return (d.TryGetValue(k, out v) && v != null) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : def;
            }
            catch (Exception) { return def; }
        }
        /// <summary>
        /// Accepts only a value that is already bool; for example, the string "true" or the number
        /// 1 falls back to def.
        /// </summary>
        static bool B(Dictionary<string, object> d, string k, bool def)
        {
            object v; return (d.TryGetValue(k, out v) && v is bool) ? (bool)v : def;
        }

        public static Config Load()
        {
            var c = new Config();
            try
            {
                if (!File.Exists(FilePath)) return c;
                var d = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
                if (d == null) return c;
                c.ShortMm = D(d, "short_mm", c.ShortMm);
                c.GapMm = D(d, "gap_mm", c.GapMm);
                c.CloseMm = D(d, "close_mm", c.CloseMm);
                c.AngleDeg = D(d, "angle_deg", c.AngleDeg);
                c.OnlyBad = B(d, "only_bad", c.OnlyBad);
                c.AutoNav = B(d, "auto_nav", c.AutoNav);
                c.Select = B(d, "select", c.Select);
                c.Marker = B(d, "marker", c.Marker);
                // Examples: 5 becomes 2, -1 becomes 0, and 1.7 becomes 1 because the int cast
                // truncates.
                c.IfcFilter = (int)Math.Max(0, Math.Min(2, D(d, "ifc_filter", 0)));
                // This inner try means a bad window list only resets Win to null; thresholds
                // already read stay loaded.
                try
                {
                    object w;
                    if (d.TryGetValue("win", out w) && w is List<object>)
                    {
                        var l = (List<object>)w;
                        if (l.Count == 4) c.Win = l.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
                    }
                }
                catch (Exception) { c.Win = null; }
                // Секция «площади» (методика проверки).
                try
                {
                    // The audit section has its own try, so an error there keeps the zone settings
                    // already read.
                    object a;
                    if (d.TryGetValue("audit", out a) && a is Dictionary<string, object>)
                        c.LoadAudit((Dictionary<string, object>)a);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
            return c;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Прочие секции файла (в т.ч. «audit») сохраняются.
                var dict = ReadRaw();
                dict["short_mm"] = ShortMm; dict["gap_mm"] = GapMm;
                dict["close_mm"] = CloseMm; dict["angle_deg"] = AngleDeg;
                dict["only_bad"] = OnlyBad; dict["ifc_filter"] = IfcFilter;
                dict["auto_nav"] = AutoNav; dict["select"] = Select; dict["marker"] = Marker;
                // Sizes are rounded to whole numbers. When Win is null, any "win" already in the
                // file is kept, because dict holds the old contents.
                if (Win != null) dict["win"] = Win.Select(v => (object)Math.Round(v)).ToList();
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(FilePath, Json.Write(dict, true), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>Текущий файл конфигурации как есть (или пустой словарь) — чужие секции не затираем.</summary>
        static Dictionary<string, object> ReadRaw()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    object o = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (o is Dictionary<string, object>) return (Dictionary<string, object>)o;
                }
            }
            catch (Exception) { }
            return new Dictionary<string, object>();
        }

        void LoadAudit(Dictionary<string, object> d)
        {
            // Only public instance double fields whose names appear as keys are set. The current
            // value is the fallback, so an unparsable entry leaves that field unchanged.
            foreach (var f in typeof(AuditConfig).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (f.FieldType == typeof(double) && d.ContainsKey(f.Name))
                    f.SetValue(AuditCfg, D(d, f.Name, (double)f.GetValue(AuditCfg)));
            object o;
            // The list is replaced as a whole, with blank or whitespace-only names dropped.
            if (d.TryGetValue("AreaParamNames", out o) && o is List<object>)
                AuditCfg.AreaParamNames = ((List<object>)o).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (d.TryGetValue("Disabled", out o) && o is List<object>)
                AuditCfg.Disabled = new HashSet<string>(((List<object>)o).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            // Each kind is read as a double and truncated, so 2.9 becomes 2 and a non-numeric
            // value becomes 0.
            if (d.TryGetValue("kinds", out o) && o is Dictionary<string, object>)
                foreach (var k in ((Dictionary<string, object>)o).Keys.ToList())
                    AuditKinds[k] = (int)D((Dictionary<string, object>)o, k, 0);
            AuditAutoNav = B(d, "auto_nav", AuditAutoNav);
            AuditSelect = B(d, "select", AuditSelect);
            AuditMarker = B(d, "marker", AuditMarker);
            AuditThrOpen = B(d, "thr_open", AuditThrOpen);
            AuditPrevOn = B(d, "prev_on", AuditPrevOn);
            AuditPrevBottom = B(d, "prev_bottom", AuditPrevBottom);
            AuditPrevW = Math.Max(260, Math.Min(2000, D(d, "prev_w", AuditPrevW)));
            AuditPrevH = Math.Max(160, Math.Min(2000, D(d, "prev_h", AuditPrevH)));
            // A broken audit window list resets only AuditWin to null.
            try
            {
                if (d.TryGetValue("win", out o) && o is List<object>)
                { var w = (List<object>)o; if (w.Count == 4) AuditWin = w.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray(); }
            }
            catch (Exception) { AuditWin = null; }
        }

        public void SaveAudit()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var a = new Dictionary<string, object>();
                // Only double fields are written by reflection. Apart from the two lists saved
                // below, other AuditConfig fields do not reach the file.
                foreach (var f in typeof(AuditConfig).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (f.FieldType == typeof(double)) a[f.Name] = (double)f.GetValue(AuditCfg);
                a["AreaParamNames"] = AuditCfg.AreaParamNames.Cast<object>().ToList();
                // Sorting gives the same order on every save, whatever the set's internal order.
                a["Disabled"] = AuditCfg.Disabled.OrderBy(x => x).Cast<object>().ToList();
                var kinds = new Dictionary<string, object>();
                foreach (var kv in AuditKinds) kinds[kv.Key] = kv.Value;
                a["kinds"] = kinds;
                a["auto_nav"] = AuditAutoNav; a["select"] = AuditSelect; a["marker"] = AuditMarker;
                a["thr_open"] = AuditThrOpen;
                a["prev_on"] = AuditPrevOn; a["prev_bottom"] = AuditPrevBottom; a["prev_w"] = Math.Round(AuditPrevW); a["prev_h"] = Math.Round(AuditPrevH);
                if (AuditWin != null) a["win"] = AuditWin.Select(v => (object)Math.Round(v)).ToList();
                // The whole "audit" object is replaced, so any key inside it that is not written
                // above is dropped, while top-level keys are kept.
                var dict = ReadRaw();
                dict["audit"] = a;
                File.WriteAllText(FilePath, Json.Write(dict, true), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
