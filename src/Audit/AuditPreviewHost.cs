using System.Collections.Generic;
using System.Globalization;

namespace XmlAgrZones.Audit
{
    // An IAuditHost for the design screenshots and the mock UI: logs what it is asked to do instead of moving a
    // Revit view. Run() presents Result if one is set, otherwise analyzes Input.
    public class AuditPreviewHost : IAuditHost
    {
        public AuditInput Input = new AuditInput();
        public AuditResult Result;
        public List<string> Notes = new List<string>();
        public List<string> Log = new List<string>();

        public void Run(AuditWindow ui)
        {
            // When Result is set it is shown as is and Input is not analyzed again; otherwise
            // Input is analyzed and Notes collected.
            if (Result != null) ui.Present(Input, Result, Notes);
            else ui.Analyze(Input, Notes);
            Log.Add("run");
        }
        /// <summary>
        /// Coordinates are only logged, rounded to whole units; marker appears in the log as "+" or
        /// "-" depending on whether it was given.
        /// </summary>
        public void Show(AuditWindow ui, Issue it, double x0, double y0, double x1, double y1, List<long> ids, double[] marker, string ok)
        {
            Log.Add(string.Format(CultureInfo.InvariantCulture, "show {0} {1:F0} {2:F0} {3:F0} {4:F0} ids={5} marker={6}",
                it.Code, x0, y0, x1, y1, string.Join(",", ids), marker == null ? "-" : "+"));
            ui.Status(ok, -1);
        }
        public void SelectIds(AuditWindow ui, List<long> ids)
        {
            Log.Add("select ids=" + string.Join(",", ids));
            // Reports the requested id count, since nothing is checked against a model here.
            ui.Status("Выделено элементов: " + ids.Count, -1);
        }
        public void Closed() { Log.Add("closed"); }
    }
}
