/*
 * Erases painted finish zones on an element face, describes the face and zone under a picked
 * point, and lists the finishes that can be applied. EraseZone and PickFace share one path: map
 * the point into the face frame, find the region containing it with RegionAt, then use Owners to
 * find the zone painting that region. ListFinishes gathers surface finish types, room finish sides
 * and library specs. The small scope classes chain together: OffsetScope reads bounds, bounds
 * reads measure, and measure reads the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
namespace Zensaren.Architecture;
public static partial class FinishZones
{sealed partial class Handlers
{internal JsonNode EraseZone(ICommandContext ctx,JsonObject a){
		// all is set only by a JSON boolean true; a string "true" or a missing value falls through
		// to single-region erasing.
		bool all=a["all"] is JsonValue ja&&ja.TryGetValue<bool>(out var v0)&&v0;var(host,f,pt,planar)=Resolve(ctx,a,!all);var hits=OnFace(ctx.Model,host.Id,f.Face.Role);
		// Split elements go too only when "splits" is a JSON boolean true. The query is copied
		// with ToList before any removal.
		if(all)
		{foreach(var z in hits)ctx.Remove(z.Id);if(a["splits"] is JsonValue j&&j.TryGetValue<bool>(out var s)&&s)foreach(var x in ctx.Model.OfClass(SplitClass).Where(x=>x.Str("hostId")==host.Id&&x.Str("face")==f.Face.Role).ToList())ctx.Remove(x.Id);return null;}
		// A negative index means the point lies in no region of the face.
		var rs=Regions(ctx.Model,f,host.Id);var pm=FinishZones.OnFace(f,pt!.Value,planar);var ix=RegionAt(rs,pm);if(ix<0)throw new CommandException("That point is off the face.");
		// An owner with a seed is erased by removing every zone whose seed falls in the same
		// region.
		var own=Owners(rs,hits);var owner=own[ix]??throw new CommandException("Nothing is painted there.");if(Seed(owner)!=null){foreach(var z in hits.Where(z=>Seed(z)is{}p&&RegionAt(rs,p)==ix))ctx.Remove(z.Id);return null;}
		// An owner without a seed is covered by painting a bare zone at the point instead.
		Paint(ctx,host,f,pm,new JsonObject{["bare"]=true},false);return null;}

	/// <summary>
	/// Returns null, not an error, when the id is unknown or the point is missing.
	/// </summary>
	internal JsonNode PickFace(IQueryContext q,JsonObject a){var m=q.Model;var e=m.Get((string)a["id"]??"");if(e==null||Args.TryPoint3(a["point"])is not{}pt)return null;
		// A click on a zone is redirected to its host element, and the zone's own face is used
		// below.
		var onZone=e.Class==Class?e:null;if(onZone!=null){e=m.Get(onZone.Str("hostId")??"");if(e==null)return null;}var faces=Paintable(q.Services,e,m);
		// Face choice: the zone's face; a slab's Top when no normal is given; a wall's "Face."
		// faces when no normal is given; otherwise FaceAt, with 1 as the last argument without a
		// normal and .3 with one.
		var nOpen=Args.TryPoint3(a["normal"],true);var face=onZone!=null?faces.FirstOrDefault(x=>x.Role==onZone.Str("face")):!nOpen.HasValue&&e.Class=="IfcSlab"?faces.FirstOrDefault(x=>x.Role=="Top"):FaceAt(m,e,!nOpen.HasValue&&e.Class=="IfcWall"?faces.Where(x=>x.Role.StartsWith("Face.",StringComparison.Ordinal)).ToList():faces,pt,nOpen,nOpen==null?1:.3);
		// A two-element point array is projected as an in-plane point.
		if(face==null)return null;var frame=FrameOf(m,q.Services,e,face.Role);if(frame==null)return null;var rs=Regions(m,frame,e.Id);var at=OnFace(frame,pt,a["point"] is JsonArray de&&de.Count==2);var i=RegionAt(rs,at);
		var loop=i>=0?rs[i].Loop:frame.Outline;var owner=i>=0?Owners(rs,OnFace(m,e.Id,frame.Face.Role))[i]:null;
		var o=new JsonObject{["role"]=face.Role,["label"]=face.Label,["normal"]=new JsonArray(frame.N.X,frame.N.Y,frame.N.Z),
			["outline"]=new JsonArray(frame.Trace(loop,(owner==null?0:FinishOf(m,owner).Layers.Sum(l=>l.Thickness))+(frame.Arc!=null?.003:0),true).Select(v=>(JsonNode)new JsonArray(v.X,v.Y,v.Z)).ToArray()),
			["face"]=new JsonArray(frame.Trace(frame.Outline,0,true).Select(v=>(JsonNode)new JsonArray(v.X,v.Y,v.Z)).ToArray()),
			["regions"]=rs.Count};
		if(owner!=null){var (k,ls)=FinishOf(m,owner);o["zoneId"]=owner.Id;o["finish"]=k;o["bare"]=owner.Bool("bare");if(owner.Str("finishType")is{}t)o["finishType"]=t;if(owner.Str("part")is{}p)o["part"]=p;
			o["layers"]=new JsonArray(ls.Select(l=>(JsonNode)new JsonObject{["material"]=l.Material,["thickness"]=l.Thickness}).ToArray());}
		return o;}
	internal JsonNode ListFinishes(IQueryContext q,JsonObject a){var m=q.Model;var o=new JsonArray();
		foreach(var e in m.OfClass(TypeClass).OrderBy(t=>t.Name,StringComparer.CurrentCulture))
			if(SurfaceFinishSpec.Read(e.Attrs["spec"])is{}s)o.Add(new JsonObject{["key"]=e.Id,["name"]=e.Name,["kind"]="surface",["typeId"]=e.Id,["use"]=s.Use,
				["layers"]=Layers(s.Layers.Select(l=>(l.Material,l.Thickness)))});
		foreach(var e in m.OfClass("ZensarenRoomFinishType").OrderBy(t=>t.Name,StringComparer.CurrentCulture))
			if(RoomFinishes.SpecOf(m,e) is{} s)
			{var sides=new[]{("walls",s.Walls,"walls"),("floor",((IEnumerable<FinishLayer>?)s.Floor)?.Reverse().ToList(),"floors"),("ceiling",s.Ceiling,"ceilings")};
				foreach(var(name,ls,use)in sides)if(ls is{Count:>0})
					o.Add(new JsonObject{["key"]=e.Id+"|"+name,["name"]=e.Name+" · "+name,["kind"]="room",["typeId"]=e.Id,["part"]=name,["use"]=use,
						["layers"]=Layers(ls.Select(l=>(l.Material,l.Thickness)))});}
		// A library spec appears only when no model type has the same name, ignoring case.
		foreach(var s in SurfaceFinishSpec.Library.Where(s=>!m.OfClass(TypeClass).Any(t=>string.Equals(t.Name,s.Name,StringComparison.OrdinalIgnoreCase))))
			o.Add(new JsonObject{["key"]="library|"+s.Name,["name"]=s.Name,["kind"]="surface",["library"]=true,["use"]=s.Use,
				["layers"]=Layers(s.Layers.Select(l=>(l.Material,l.Thickness)))});
		return o;}
}
sealed class FacePlane
{public string role=null!;public Vec3 o,u,v,n;
	internal bool HasRole(ElementFace f){return f.Role==role;}
	internal Vec2 Project(Vec3 p){var r=p-o;return new(Vec3.Dot(r,u),Vec3.Dot(r,v));}
	internal List<Vec2> ProjectAll(IReadOnlyList<Vec3> h){return h.Select(Project).ToList();}
	/// <summary>
	/// Lifts the 2D point to the origin's Z and tests its distance from the plane within .002.
	/// </summary>
	internal bool OnPlane(Vec2 p){return Math.Abs(Vec3.Dot(new Vec3(p.X,p.Y,o.Z)-o,n))<.002;}
	internal double AlongU(Vec2 p){return Project(new Vec3(p.X,p.Y,o.Z)).X;}}
sealed class ArcProfile
{public List<(double s,double d)> line=null!;public ArcSide? arc;
	/// <summary>
	/// Clamps to the first or last depth outside the stations and interpolates linearly between
	/// them. For example, stations (0,0) and (2,1) give 0.5 at x=1.
	/// </summary>
	internal double DepthAt(double x){
		if(x<=line[0].s)return line[0].d;
		for(int k=0;k+1<line.Count;k++)if(x<=line[k+1].s)return line[k].d+(line[k+1].d-line[k].d)*(x-line[k].s)/Math.Max(line[k+1].s-line[k].s,1e-12);return line[^1].d;}
	/// <summary>
	/// Builds a rectangle from the opening's width, centred on Along and mapped through arc.U,
	/// running from sill to sill plus height.
	/// </summary>
	internal List<Vec2> OpeningOutline(Openings.Placed p){var a=arc!.U(p.Along-p.Width/2);var b=arc.U(p.Along+p.Width/2);
		return new(){new(a,p.Sill),new(b,p.Sill),new(b,p.Sill+p.Height),new(a,p.Sill+p.Height)};}}
sealed class MeasureScope
{public Frame f=null!;public double gross,net;public double[] volumes=null!;public Func<List<Vec2>,Zensaren.Geometry.Solid> sweep=null!;
	internal Zensaren.Geometry.Solid SweepLoop(List<Vec2>l)=>Sweep(f,l,-.5,2);
	internal ZoneMeasure MeasureLayer(SurfaceLayer l,int i)=>new(i,l.Material,l.Thickness,gross,net,volumes[i]);}
sealed class BoundsScope
{public Vec2 lo,hi;public MeasureScope measure=null!;
	/// <summary>
	/// Overlap must exceed Tol on both axes, so a hull that only touches the bounds does not count.
	/// </summary>
	internal bool Overlaps(List<Vec2> h){return h.Max(p=>p.X)>lo.X+Tol&&h.Min(p=>p.X)<hi.X-Tol&&h.Max(p=>p.Y)>lo.Y+Tol&&h.Min(p=>p.Y)<hi.Y-Tol;}}
sealed class OffsetScope
{public double d0,t;public BoundsScope bounds=null!;
	/// <summary>
	/// Depth is d0 plus the frame depth times t. On a mitred end, within Tol of U1 or U0, the point
	/// also slides along U by +d or -d.
	/// </summary>
	internal Vec3 Offset(Vec3 p){var d=d0+bounds.measure.f.Depth(p)*t;var u=bounds.measure.f.Map(p);var shift=bounds.measure.f.MitreHigh&&u.X>bounds.measure.f.U1-Tol?d:bounds.measure.f.MitreLow&&u.X<bounds.measure.f.U0+Tol?-d:0;return bounds.measure.f.At(u with{X=u.X+shift},d);}}}
