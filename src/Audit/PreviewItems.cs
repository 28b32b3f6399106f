/*
 * Holds what one map item needs for drawing: its role, rings or a line, a label, a WPF geometry
 * and a bounding box grown point by point, plus PLegend for one legend entry's color and stroke
 * style.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XmlAgrZones.Audit
{
    // === ОТРИСОВКА КАРТЫ (WPF Geometry) ===
    public class PItem
    {
        /// <summary>
        /// Drawing role: what the item is to the issue, one of PRole in IAuditHost.cs.
        /// </summary>
        public PRole Role;
        public List<double[]> Rings;
        public double[] Line;
        public bool LabelAlways;
        internal System.Windows.Media.Geometry Geo;
        public string Label = "";
        /// <summary>
        /// Bounds start inverted, so HasBox is false until Add runs; Add(1, 2) then Add(3, -1)
        /// gives X0 1, X1 3, Y0 -1, Y1 2.
        /// </summary>
        public double X0 = double.MaxValue;
        public double Y0 = double.MaxValue;
        public double X1 = -double.MaxValue;
        public double Y1 = -double.MaxValue;

        public bool HasBox
        {
            get { return X0 <= X1 && Y0 <= Y1; }
        }

        public void Add(double x, double y)
        {
            X0 = Math.Min(X0, x);
            X1 = Math.Max(X1, x);
            Y0 = Math.Min(Y0, y);
            Y1 = Math.Max(Y1, y);
        }
    }

    public class PLegend
    {
        public System.Windows.Media.Color C;
        public bool IsLine, IsRing;
        public bool Dashed;
        public string Text = "";
    }
}
