/*
 * Declares the calls a zones window makes on its host: run, show a plan with bounds, close.
 */
using System.Collections.Generic;
namespace XmlAgrZones {
public interface IZonesHost {
 void Run(ZonesWindow ui);
 void Show(ZonesWindow ui,PlanIn plan,double x0,double y0,double x1,double y1,List<long>ids,double[]marker,string ok);
 void Closed();
}
}
