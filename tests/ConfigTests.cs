/*
 * Stores settings for the zone tools and the audit in one file under a per-test temporary
 * directory by setting Config.DirOverride. The first test checks that Save and SaveAudit each keep
 * the other's keys, and that some values are rounded or clamped on load. The second test checks
 * that a truncated file, or values of the wrong type or shape, leave the defaults in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XmlAgrZones;
using XmlAgrZones.Audit;
using Xunit;

public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "xmlagr-" + Guid.NewGuid().ToString("N"));

    public ConfigTests() { Config.DirOverride = dir; }
    /// <summary>
    /// Resets the override so later code uses the normal location, and ignores deletion errors, for
    /// example when a test never created the directory.
    /// </summary>
    public void Dispose() { Config.DirOverride = null; try { Directory.Delete(dir, true); } catch (Exception) { } }

    [Fact]
    public void ZonesKeysAndAuditSectionSurviveEachOthersSave()
    {
        // The first value of Win, 10.4, comes back as 10.
        var c = new Config { ShortMm = 12.5, GapMm = 40, OnlyBad = false, IfcFilter = 2, Win = new[] { 10.4, 20, 900, 640 } };
        c.Save();
        c.AuditCfg.MaxZoneArea = 1234.5;
        c.AuditCfg.Disabled = new HashSet<string> { "Z07", "R04" };
        c.AuditCfg.AreaParamNames = new List<string> { "АГР_Площадь" };
        c.AuditKinds["СПП в ГНС"] = 1;
        c.AuditPrevW = 100;
        // The calls go Save, then SaveAudit, then Load and Save again; the audit section has to
        // survive the second Save, and the zone keys have to survive SaveAudit.
        c.SaveAudit();
        var d = Config.Load();
        d.CloseMm = 33;
        d.Save();

        var e = Config.Load();
        Assert.Equal(12.5, e.ShortMm);
        Assert.Equal(40, e.GapMm);
        Assert.Equal(33, e.CloseMm);
        Assert.False(e.OnlyBad);
        Assert.Equal(2, e.IfcFilter);
        Assert.Equal(new double[] { 10, 20, 900, 640 }, e.Win);
        Assert.Equal(1234.5, e.AuditCfg.MaxZoneArea);
        Assert.Equal(new[] { "R04", "Z07" }, e.AuditCfg.Disabled.OrderBy(x => x));
        Assert.Equal(new[] { "АГР_Площадь" }, e.AuditCfg.AreaParamNames);
        Assert.Equal(1, e.AuditKinds["СПП в ГНС"]);
        // An AuditPrevW of 100 loads as 260.
        Assert.Equal(260, e.AuditPrevW);     // clamped on load
    }

    [Fact]
    public void CorruptFileLeavesDefaults()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Config.FilePath, "{ \"short_mm\": ");
        Assert.Equal(10, Config.Load().ShortMm);
        // Each wrong value falls back on its own: "x" keeps ShortMm at 10, ifc_filter 7 reads as
        // 2, the string "false" leaves OnlyBad true, and a two-number win gives null.
        File.WriteAllText(Config.FilePath, "{ \"short_mm\": \"x\", \"ifc_filter\": 7, \"only_bad\": \"false\", \"win\": [1, 2] }");
        var c = Config.Load();
        Assert.Equal(10, c.ShortMm);
        Assert.Equal(2, c.IfcFilter);
        Assert.True(c.OnlyBad);
        Assert.Null(c.Win);
    }
}
