using System.Collections.Generic;

namespace XmlAgrZones;

/// <summary>Пара «схема × уровень»: Kind "areas" — SchemeId схемы зонирования, "rooms" — SchemeId фазы помещений.</summary>
public class SchemeLevel
{
    public string Kind = "", Scheme = "", Level = "";
    public long SchemeId, LevelId;
    public double Elevation;        // отметка уровня, футы
}

/// <summary>Кривая как полилиния в мм; Tol — насколько полилиния может отходить от настоящей кривой.</summary>
public class CurveIn
{
    public long Id;
    public string Kind = "", Name = "";
    public List<double[]> Pts = new();
    public double Tol;
    public double Width;            // толщина стены, мм (осевые линии стен планов зонирования)
}

/// <summary>Зона или помещение: контуры — петли кривых границы с Id граничного элемента.</summary>
public class AreaIn
{
    public long Id;
    public string Number = "", Name = "";
    public double AreaM2;
    public double[] Loc;            // точка размещения, мм
    public bool Placed = true;
    public List<List<CurveIn>> Loops = new();
}

/// <summary>План одной пары «схема × уровень»: линии границ, стены, зоны или помещения.</summary>
public class PlanIn
{
    public string Kind = "", Scheme = "", Level = "";
    public long SchemeId, LevelId, ViewId;
    public List<CurveIn> Lines = new();
    public List<CurveIn> Walls = new();         // планы зонирования: осевые линии стен с Width
    public List<CurveIn> WallPolys = new();     // планы помещений: замкнутые контуры стен
    public List<AreaIn> Areas = new();
}
