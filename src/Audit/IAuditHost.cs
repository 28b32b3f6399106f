/*
 * Declares the calls an audit window makes on its host (run, show an issue with bounds, select
 * ids, close) and three shared enums.
 */
using System.Collections.Generic;
namespace XmlAgrZones.Audit {
public interface IAuditHost {
 void Run(AuditWindow ui);
 void Show(AuditWindow ui,Issue it,double x0,double y0,double x1,double y1,List<long>ids,double[]marker,string ok);
 void SelectIds(AuditWindow ui,List<long>ids);
 void Closed();
}
/// <summary>
/// Values are 0 to 2, so Info &lt; Warn &lt; Error.
/// </summary>
public enum Sev{Info,Warn,Error}
public enum SchemeKind{Other,Spp,Total,Apartments,NonResidential}
public enum PRole { Other,Same,Room,Target,Second,Culprit,Frame,FrameRect,Wall,WallRel }
}
