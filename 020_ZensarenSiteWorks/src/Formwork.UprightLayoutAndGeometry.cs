/*
 * Builds formwork solids and plan outlines for a host element, either as an upright form against
 * its faces or from beam and slab layouts. For an upright form, each chosen face is split wherever
 * a neighbouring body's footprint starts or ends along it. Stretches covered from in front are
 * dropped, and stretches with a body above them on the other side are capped at that body's
 * bottom. Adjacent stretches of the same role and height merge into pieces, which drive the panel,
 * tie, clamp and brace counts and the panel solids. Geometry picks the branch by the formwork's
 * kind, returns a message-only result when nothing can be formed, and records each layout against
 * its geometry in Built.
 */
using Zensaren.Drawing;using Zensaren.Platform;using Zensaren.Drawing.Views;using Zensaren.Geometry;using Zensaren.Model;using System;using System.Collections.Generic;using System.Linq;using System.Runtime.CompilerServices;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;
namespace Zensaren.SiteWorks;
public static partial class Formwork{
    /// <summary>
    /// Returns null when the host is missing, not of the upright kind, or has no faces; otherwise
    /// returns a layout whose pieces may be empty.
    /// </summary>
    public static UprightLayout? UprightLayoutOf(Entity e,IModelView m,IServices services){
        var host=HostOf(m,e);if(host==null||KindFor(host.Class)!="upright")return null;
        var faces=ElementFaces.Of(services,host,m);if(faces.Count==0)return null;
        var spec=ReadUpright(TypeOf(m,e)?.Attrs["spec"] as JsonObject);
        var chosen=Chosen(host,faces,FacesOf(e),m,services);
        // the elements the form may stand against
        var bodies=Bodies(m,services,host.Id,new[]{"IfcWall","IfcColumn","IfcBeam","IfcFooting","IfcSlab"});
        var pieces=new List<UprightPiece>();var removed=0d;
        foreach(var face in chosen){
            // lo and hi are the plan points of the two lowest outline corners, taken as the face's
            // foot. Positions along the face are fractions from 0 at lo to 1 at hi: with lo=(0,0)
            // and hi=(4,0), 0.25 is (1,0).
            var a=face.Outline.OrderBy(p=>p.Z).Take(2).Select(p=>p.Xy).ToList();var lo=a[0];var hi=a[1];
            double bottom=face.Outline.Min(p=>p.Z),top=face.Outline.Max(p=>p.Z);
            var outward=new Vec2(face.Normal.X,face.Normal.Y).Normalized();
            // sample lines just in front of and just behind the face
            var toward=outward*0.02;
            var away=outward*-0.02;
            // the face is cut wherever a neighbour's footprint begins or ends along it
            var z=new List<double>{0,1};
            var gaps=new List<(double,double)>();
            foreach(var barrier in bodies){
                Polygon2.InsideIntervals(new[]{barrier.Footprint},lo+toward,hi+toward,0,1,gaps);
            }
            foreach(var barrier in bodies)Polygon2.InsideIntervals(new[]{barrier.Footprint},lo+away,hi+away,0,1,gaps);
            foreach(var (b0,b1)in gaps){z.Add(b0);z.Add(b1);}
            // Distinct is exact, so near-equal breakpoints both survive; the resulting slivers are
            // skipped below 1e-6.
            z=z.Distinct().Order().ToList();
            for(int i=0;i+1<z.Count;i++){
                double a0=z[i],a1=z[i+1];if(a1-a0<1e-6)continue;
                // The stretch's midpoint stands for the whole stretch, since no footprint edge
                // falls between breakpoints.
                var q=lo+(hi-lo)*((a0+a1)/2);
                // a body in front reaching down to the face's foot covers this stretch; one
                // behind it that starts higher caps the form's height
                double ceiling=top;bool flat=false;
                foreach(var body in bodies){
                    // Skips bodies that lie wholly at or below the face's bottom or at or above
                    // its top.
                    if(body.Top<=bottom+1e-6||body.Bottom>=top-1e-6)continue;
                    // The 1 cm tolerance lets a body founded at about the face's foot count as
                    // covering it, and one covering body ends the search.
                    if(Polygon2.Contains(body.Footprint,q+toward)&&body.Bottom<=bottom+0.01){flat=true;break;}
                    // The ceiling takes the lowest such bottom. With top=3 and bodies starting at
                    // 2.5 and 2.8, the ceiling is 2.5.
                    if(Polygon2.Contains(body.Footprint,q+away)&&body.Bottom>bottom+0.01){
                        ceiling=Math.Min(ceiling,body.Bottom);
                    }
                }
                if(!flat&&ceiling-bottom>=1e-6){
                    var start=lo+(hi-lo)*a0;var end=lo+(hi-lo)*a1;
                    // a stretch that carries on from the last piece at the same height extends it
                    if(pieces.Count>0&&pieces[^1].Role==face.Role){
                        if((pieces[^1].B-start).Length<1e-6&&Math.Abs(pieces[^1].Z1-ceiling)<1e-6){
                            pieces[^1]=pieces[^1] with{B=end};
                            continue;
                        }
                    }
                    pieces.Add(new(face.Role,start,end,outward,bottom,ceiling));
                }
            }
            // the area the face's holes take out of the form
            foreach(var hole in face.Holes??Array.Empty<IReadOnlyList<Vec3>>()){
                var holeBottom=hole.Min(p=>p.Z);
                var holeTop=hole.Max(p=>p.Z);
                // The hole's height is clipped to the highest piece top of this role, or to the
                // face top when there are no pieces.
                var topped=pieces.Where(p=>p.Role==face.Role).Select(p=>p.Z1).DefaultIfEmpty(top).Max();
                var ring=hole.Select(p=>p.Xy).ToList();
                // The hole's length is the largest plan distance between any two of its points. A
                // hole 1.2 long from z 0.5 to 2.0, capped at 1.8, removes 1.2×1.3=1.56.
                var holeLength=ring.Max(p=>ring.Select(q=>(q-p).Length).Max());
                removed+=holeLength*Math.Max(0,Math.Min(holeTop,topped)-holeBottom);
            }
        }
        // panels, ties, clamps and braces
        int stud=pieces.Sum(p=>LayoutHelpers.Cover(p.Length,spec.PanelWidths).Count*LayoutHelpers.Cover(p.Z1-p.Z0,spec.PanelHeights).Count);
        int ties=0,clamps=0,braces=0;
        if(host.Class=="IfcWall")foreach(var p in pieces.Where(p=>p.Role.EndsWith(".Left",StringComparison.Ordinal))){
            // Only pieces whose role ends in ".Left" get ties, and the -1e-9 keeps exact multiples
            // from rounding up. Length 5 with TieAlong 1.25 gives 4, height 2.7 with TieUp 1 gives
            // 3, so 12 ties.
            ties+=(int)Math.Ceiling(p.Length/spec.TieAlong-1e-9)*(int)Math.Ceiling((p.Z1-p.Z0)/spec.TieUp-1e-9);
            // Roles starting with "Zone[" get no braces; every other piece gets at least one.
            if(!p.Role.StartsWith("Zone[",StringComparison.Ordinal))braces+=Math.Max(1,(int)Math.Ceiling(p.Length/spec.BraceSpacing-1e-9));
        }
        else if(host.Class=="IfcColumn"&&pieces.Count>0){clamps=(int)Math.Ceiling(pieces.Max(p=>p.Z1-p.Z0)/spec.ClampSpacing-1e-9);braces=2;}
        return new UprightLayout(spec,host.Class,pieces,removed,stud,ties,clamps,braces,Array.Empty<string>());
    }
    /// The form, in place: one panel per piece per face, against the host's own faces.
    static ElementGeometry UprightGeometry(UprightLayout l){
        var parts=new Parts();var outline=new List<PlanItem>();
        double t=l.Spec.PanelThickness;
        foreach(var pc in l.Pieces){
            var off=pc.Out*t;
            // The rectangle from A to B is pushed outward by the panel thickness and ordered
            // counter-clockwise for extrusion. It is also drawn as a closed plan outline.
            var corners=Polygon2.EnsureCcw(new[]{pc.A,pc.B,pc.B+off,pc.A+off}).ToArray();
            parts.Add("panels","Panels",Color,Prism.ExtrudeFootprint(corners,pc.Z0,pc.Z1-pc.Z0));
            outline.Add(new("outline",true,corners,0,2));
        }
        return new(parts.Build(),outline,null,l.Problems.Count>0?l.Problems:null);
    }
    public static ElementGeometry Geometry(Entity e,IModelView m,IServices services){
        // Checking the host first means none of the branches below has to deal with a missing
        // host.
        if(HostOf(m,e)==null)return new(Array.Empty<GeometryPart>(),null,null,new[]{"The element this formwork was on is gone."});
        ElementGeometry r;object? built;
        if(KindOf(e)=="upright"){
            var layout=UprightLayoutOf(e,m,services);
            if(layout==null)return new(Array.Empty<GeometryPart>(),null,null,new[]{"The element has no upright faces to form."});
            // Only the upright branch reports empty pieces; beam and slab layouts go on whenever
            // they are non-null.
            if(layout.Pieces.Count==0)return new(Array.Empty<GeometryPart>(),null,null,new[]{"Nothing of the faces chosen is left to form: they stand against other elements."});
            var g=UprightGeometry(layout);built=layout;r=g;
        }else if(KindOf(e)=="beam"){
            var layout=BeamLayoutOf(e,m,services);
            if(layout==null)return new(Array.Empty<GeometryPart>(),null,null,new[]{"The beam has no faces to form."});
            var g=BeamGeometry(layout);built=layout;r=g;
        }else{
            var layout=SlabLayoutOf(e,m,services);
            if(layout==null)return new(Array.Empty<GeometryPart>(),null,null,new[]{"The floor has no soffit to form."});
            var g=SlabGeometry(layout,services);built=layout;r=g;
        }
        // Keyed by the returned geometry; AddOrUpdate replaces any earlier entry for the same key.
        Built.AddOrUpdate(r,built);
        return r;
    }
    static ElementGeometry SlabGeometry(SlabLayout l,IServices services){
        var parts=new Parts();var outline=new List<PlanItem>();
        if(l.FormSoffit){
            // The sheet lies directly under the soffit, and its thickness depends on whether the
            // system is "panels".
            var soffitThick=l.Spec.System=="panels"?l.Spec.PanelThickness:l.Spec.Plywood;
            var region=l.Region.Rings[0];
            // The first ring is the outer boundary and the rest are holes, all lowered to the
            // underside of the sheet.
            var holes=l.Region.Rings.Skip(1).Select(h=>(IReadOnlyList<Vec3>)h.Select(p=>p.At(l.Soffit-soffitThick)).ToList()).ToList();
            var panel=Prism.Extrude(Polygon2.EnsureCcw(region).Select(p=>p.At(l.Soffit-soffitThick)).ToList(),holes,new(0,0,soffitThick),"plywood");
            if(panel!=null){
                Solid fin=panel;
                // Obstacles are cut out only when a boolean service is present; otherwise the
                // uncut sheet is kept. Each cutter reaches 5 cm past both faces so it passes
                // through the sheet.
                if(l.Region.Obstacles.Count>0&&services.Get<ISolidBooleans>() is{} bool3)fin=bool3.Difference(panel,l.Region.Obstacles.Select(o=>Prism.ExtrudeFootprint(o,l.Soffit-soffitThick-0.05,soffitThick+0.1)).OfType<Solid>().ToList(),"plywood");
                parts.Add("plywood",l.Spec.System=="panels"?"Panels":"Plywood",Color,fin);
            }
            outline.Add(new("outline",true,region,0,2));
        }
        foreach(var m in l.Secondary)parts.Add("secondary","Secondary beams",TimberColor,Prism.SweepBox(m.A,m.B,m.Width,m.Height));
        foreach(var m in l.Primary)parts.Add("primary","Primary beams",TimberColor,Prism.SweepBox(m.A,m.B,m.Width,m.Height));
        foreach(var p in l.Props)PropSolid(parts,p);
        foreach(var g in l.Edges){
            var off=g.Out*l.Spec.Plywood;
            // The edge board is one plywood thickness wide and runs from the sheet's underside up
            // to g.Height above the soffit.
            parts.Add("edges","Edge formwork",Color,Prism.ExtrudeFootprint([g.A,g.B,g.B+off,g.A+off],l.Soffit-l.Spec.Plywood,g.Height+l.Spec.Plywood));
            outline.Add(new("outline",false,[g.A+off,g.B+off],0,2));
        }
        return new(parts.Build(),outline,null,l.Problems.Count>0?l.Problems:null);
    }
    /// A prop: a tube three centimetres in radius, on a base plate fifteen square and under a
    /// cap plate twelve square.
    static void PropSolid(Parts parts,Prop p){
        // Props of 1 cm or shorter produce no solids.
        if(p.Length<=0.01)return;
        parts.Add("props","Props",PropColor,Prism.Cylinder(p.At,p.Bottom,0.03,p.Length));
        parts.Add("props","Props",PropColor,Prism.ExtrudeFootprint(SquareFootprint(p.At,0.15),p.Bottom,0.01));
        // The cap plate ends exactly at the prop's top.
        parts.Add("props","Props",PropColor,Prism.ExtrudeFootprint(SquareFootprint(p.At,0.12),p.Top-0.01,0.01));
    }
    /// <summary>
    /// Returns the corners of an axis-aligned square of side size centred on c, in
    /// counter-clockwise order.
    /// </summary>
    static Vec2[] SquareFootprint(Vec2 c,double size)=>[new(c.X-size/2,c.Y-size/2),new(c.X+size/2,c.Y-size/2),new(c.X+size/2,c.Y+size/2),new(c.X-size/2,c.Y+size/2)];
}
