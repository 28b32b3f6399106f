using Autodesk.Revit.DB;

namespace XmlAgrZones;

/// <summary>Идентификаторы элементов Revit как числа: в окна и проверки уходят long, в API — ElementId.</summary>
public static class Rvt
{
    public static long Id(ElementId id) => id == null ? -1 : id.Value;
    public static ElementId EId(long id) => new ElementId(id);
}
