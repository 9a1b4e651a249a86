/*
 * Holds one balcony's computed layout: typed readers over its JSON fields, the plan outline,
 * rails, supports, slab levels and parts, and derived area, rail length and support count.
 */
using System.Text.Json.Nodes; using Zensaren.Geometry; using Zensaren.Model;
namespace Zensaren.Architecture.Balconies;
public sealed class BalconyLayout {
 public required string Kind{get;init;} public required JsonObject Fields{get;init;} public double Num(string k)=>Json.Number(Fields[k])??0;
 /// <summary>
 /// A missing or non-string field reads as an empty string, and Bool likewise reads false.
 /// </summary>
 public string Str(string k)=>Fields[k] is JsonValue v&&v.TryGetValue<string>(out string? s)?s:"";
 public bool Bool(string k)=>Fields[k] is JsonValue v&&v.TryGetValue<bool>(out bool b)&&b;
 public List<Vec2> Outline{get;}=new(); public List<string> Roles{get;}=new(); public List<List<Vec2>> Rails{get;}=new();
 public List<Vec2> Posts{get;}=new(); public List<double> Brackets{get;}=new(); public List<Vec2> Hangers{get;}=new(); public double Top{get;set;}
 public bool HasSlab{get;set;}=true; public double SlabTop{get;set;} public double SlabBottomAtBack{get;set;}
 public Func<Vec2,double> Walk{get;set;}=_=>0; public double PostBottom{get;set;} public List<string> Notes{get;}=new(); public double? ExactArea{get;set;}
 public List<(string Name,string Material,string Role,string Placement,Solid Geometry)> Parts{get;}=new();
 /// <summary>
 /// A set ExactArea takes precedence, and the absolute value makes the outline's winding order
 /// irrelevant.
 /// </summary>
 public double Area=>ExactArea??Math.Abs(Polygon2.SignedArea(Outline));
 /// <summary>
 /// Each rail is an open polyline, so points (0,0),(3,0),(3,4) give 3+4=7.
 /// </summary>
 public double RailLength=>Rails.Sum(r=>r.Zip(r.Skip(1),(a,b)=>(b-a).Length).Sum());
 public int SupportCount=>Posts.Count+Brackets.Count+Hangers.Count;
}
