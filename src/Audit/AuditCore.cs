/*
 * Sorts scheme names into kinds with ordered substring tests, and prepares audit input before
 * passing it with a configuration to an AuditRun, whose Execute gives the result. The input handed
 * on has no null lists. The internal classes are plain field holders with no behavior of their
 * own.
 */
using System;
using System.Collections.Generic;

namespace XmlAgrZones.Audit
{
    public static class AuditCore
    {
        public static SchemeKind Classify(string schemeName)
        {
            // A null name becomes empty, and lowercasing means "S1" also matches "s1". The tests
            // run in order and the first hit wins, so a name holding both "s1" and "s2" is
            // Apartments.
            string s = (schemeName ?? "").ToLowerInvariant();
            if (Has(s, "спп") || Has(s, "гнс")) return SchemeKind.Spp;
            if (Has(s, "квартир") || Has(s, "s1")) return SchemeKind.Apartments;
            if (Has(s, "нежил") || Has(s, "s2") || Has(s, "s3")) return SchemeKind.NonResidential;
            if (Has(s, "общая площадь") || Has(s, "общ. площ") || Has(s, " сп)") || Has(s, "(сп)") || Has(s, "всего по зданию"))
                return SchemeKind.Total;
            return SchemeKind.Other;
        }

        private static bool Has(string s, string sub) { return s.IndexOf(sub, StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// The caller's input object is changed in place: its null lists are replaced, and a null
        /// config becomes a default AuditConfig.
        /// </summary>
        public static AuditResult Run(AuditInput inp, AuditConfig cfg)
        {
            if (inp == null) inp = new AuditInput();
            if (inp.Levels == null) inp.Levels = new List<ALevel>();
            if (inp.Zones == null) inp.Zones = new List<AZone>();
            if (inp.Rooms == null) inp.Rooms = new List<ARoom>();
            if (inp.Walls == null) inp.Walls = new List<AWall>();
            if (inp.AllSchemeNames == null) inp.AllSchemeNames = new List<string>();
            return new AuditRun(inp, cfg ?? new AuditConfig()).Execute();
        }
    }

    internal sealed class ZI
    {
        public AZone Z;
        public AuRegion Reg;
        public bool Valid;
        public ALevel Lv;
        public double Gauss;
        public bool HasP;
        public double Px, Py;
        public int RoomsIn;
    }

    internal sealed class RI
    {
        public ARoom R;
        public bool Valid;
        public bool Summer;
        public AuRegion Reg;
        public ZI Home;
        public bool HomeDone;
    }

    internal sealed class WSeg
    {
        public AWall W;
        public double X0, Y0, X1, Y1, Len, Ux, Uy, Nx, Ny;
    }
    internal sealed class WSamp { public long WallId; public double X, Y, Nx, Ny, Out, In, Weight; }
    internal sealed class WInfo
    {
        public long Id; public double T, Len, MidX, MidY; public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// Starts as an empty list rather than null, so samples can be added straight away.
        /// </summary>
        public List<WSamp> S = new List<WSamp>();
    }
}
