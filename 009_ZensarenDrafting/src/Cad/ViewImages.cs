// A view image is a raster the designer traces a view over: a `ZensarenViewImage` in a view,
// positioned at a corner, sized, turned and dimmed. The picture's bytes are an element of their own,
// which the trace points at.
//
// A PDF page is imported as its strokes, as line elements on a layer, and its pictures, as images;
// either can be left out.
using Zensaren.Platform.Cde.PdfRemarks;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Linq;
using System.Text.Json.Nodes;
namespace Zensaren.Drafting.Cad;

public static class ViewImages
{
    public const string Class = "ZensarenViewImage";

    public static IEnumerable<Entity> On(IModelView m,string viewId)=>m.OfClass(Class).Where(e=>e.Str("viewId")==viewId);

    static Vec2 P(JsonNode n)=>Args.PointOf(n);

    /// <summary>the four corners, model metres: origin, +x edge, opposite, +y edge — what the trace places</summary>
    public static Vec2[] Corners(Entity e)
    {
        Vec2 o=new(e.Num("x"),e.Num("y"));double a=e.Num("rotation")*Math.PI/180;
        Vec2 ux=new(Math.Cos(a),Math.Sin(a)),uy=new(-Math.Sin(a),Math.Cos(a));
        double w=e.Num("width"),h=e.Num("height");
        return[o,o+ux*w,o+ux*w+uy*h,o+uy*h];
    }

    /// <summary>the pixel size straight from the bytes — the header of a PNG or a JPEG, no decoder;
    /// null when neither is recognised.</summary>
    public static (int Wpx, int Hpx)? PixelSize(byte[] b)
    {
        // A PNG header keeps width then height as big-endian 32-bit values at bytes 16–23, inside
        // the IHDR chunk that always comes first; the first two signature bytes are the only check
        // made.
        if(b.Length>24&&b[0]==137&&b[1]==80)return((int)b[16]<<24|(int)b[17]<<16|(int)b[18]<<8|b[19],(int)b[20]<<24|(int)b[21]<<16|(int)b[22]<<8|b[23]);
        if(b.Length>4&&b[0]==0xFF&&b[1]==0xD8)//a JPEG: the first start-of-frame segment holds height, then width
        {
            int i=2;
            // The nine bytes of lookahead keep every read of the frame header inside the array, so
            // a truncated file falls out of the loop and yields null.
            while(i+9<b.Length)
            {
                if(b[i]!=0xFF){i++;continue;}//not at a marker: skip a byte
                byte m=b[i+1];int len=b[i+2]<<8|b[i+3];
                // Start-of-frame markers run C0–CF, but C4, C8 and CC in that range are other
                // segments; the frame keeps the height at i+5 and the width at i+7, each
                // big-endian.
                if(m is >=0xC0 and <=0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return(b[i+7]<<8|b[i+8],b[i+5]<<8|b[i+6]);
                i+=2+len;//the length counts itself but not the marker
            }
        }
        return null;
    }

    /// <summary>Place one picture — its bytes as an element, the trace beside it; `rotation` in degrees.</summary>
    public static Entity Place(ICommandContext ctx,string viewId,byte[] bytes,string mime,string name,Vec2 at,double width,double? height,double rotation,double opacity)
    {
        Entity img=new(ctx.NewId(),"ZensarenImage",name,new JsonObject{["mime"]=mime,["data"]=Convert.ToBase64String(bytes)});
        ctx.Add(img);//the picture's bytes, an element of their own
        // With no readable header the picture is taken as square, so the height equals the width.
        var size=PixelSize(bytes)??(1,1);//the guard is for a header that could not be read
        // Height follows the pixel aspect: a 2000×1000 picture given 10 m of width gets 5 m of
        // height; Math.Max keeps a zero pixel width from dividing by zero.
        double h=height??width*size.Item2/Math.Max(1,size.Item1);//true proportions, when no height is given
        // Opacity is held between 0.05 and 1, so a trace never turns fully invisible.
        Entity trace=new(ctx.NewId(),Class,name,new JsonObject{["viewId"]=viewId,["image"]=img.Id,["x"]=at.X,["y"]=at.Y,["width"]=width,["height"]=h,["rotation"]=rotation,["opacity"]=Math.Clamp(opacity,0.05,1)});
        ctx.Add(trace);return trace;
    }

    /// <summary>the bytes a command reads: inline as base64 (named by "name", or "file"), or from a
    /// path on this host (named by the file's name)</summary>
    static byte[] Bytes(JsonObject a,out string name)
    {
        string? data=(string?)a["data"];
        if(!string.IsNullOrEmpty(data))
        {
            name=(string?)a["name"]??"file";
            try{return Convert.FromBase64String(data);}catch(FormatException){throw new CommandException("The file's data is not base64.");}
        }
        string p=HostFiles.Check((string?)a["path"]??throw new CommandException("Which file?"));
        if(!File.Exists(p))throw new CommandException($"There is no file at {p}.");
        name=Path.GetFileName(p);return File.ReadAllBytes(p);
    }

    /// <summary>a trace scaled by `k` about the point `p`: its corner moved, its size multiplied</summary>
    public static Entity Scaled(Entity e,Vec2 p,double k)
    {
        // The corner moves away from p by k along the line through p, so a point lying on p stays
        // where it is.
        var a=e.CloneAttrs();Vec2 o=p+(new Vec2(e.Num("x"),e.Num("y"))-p)*k;
        a["x"]=o.X;a["y"]=o.Y;a["width"]=e.Num("width")*k;a["height"]=e.Num("height")*k;
        return e.With(null,a);//the rotation and the opacity untouched
    }

    /// <summary>the images and the drawn lines of a group — anything else in it is refused</summary>
    static (List<Entity> Trace,List<string> Lines) Members(IModelView m,Entity group)
    {
        var traces=new List<Entity>();var lines=new List<string>();
        foreach(string id in Groups.MembersOf(m,group.Id))
        {
            Entity? e=m.Get(id);
            // Images are kept as entities to scale here; lines are kept only by id, for the shared
            // transform.
            if(e is not null&&e.Class==Class)traces.Add(e);
            else if(e is not null&&e.Class=="IfcAnnotation"&&e.Str("viewId") is {Length:>0})//a line drawn in a view
            { lines.Add(id); continue; }
            else throw new CommandException($"„{(group.Name)}” holds more than drawing and images: only an image or an imported PDF's group scales true.");
        }
        // An empty group is refused here rather than reporting a factor that changed nothing.
        if(traces.Count==0&&lines.Count==0)throw new CommandException($"„{(group.Name)}” has nothing to scale.");
        return(traces,lines);
    }

    public static void Register(IModuleRegistry r)
    {
        // the placement's own fields
        r.Class(new("ZensarenViewImage","Image to trace",[new("width","Width","length",0.01),new("height","Height","length",0.01),new("rotation","Rotation","angle"),new("opacity","Opacity","number",0.05,1)],"#888888","annotation"));
        r.Service<IElementPlacement>(new ImagePlacement());//a move carries the trace along
        // placeImage {viewId, data:base64|path, name?, at?:[x,y], width, rotation?, opacity?} → {id}
        r.Command("placeImage","Import image",(ctx,a)=>
        {
            Entity view=Views.Find(ctx.Model,(string?)a["viewId"]??"")??throw new CommandException("An image goes into a view.");
            byte[] bytes=Bytes(a,out string fname);string mime=Images.Sniff(bytes)??throw new CommandException("An image to trace is a PNG or a JPEG (a PDF is imported as a PDF).");
            // The size limit is checked only after the whole file has been read and its type
            // recognised.
            if(bytes.Length>40*1024*1024)throw new CommandException("An image is at most 40 MB.");
            // With no "at" the picture sits at the origin; with no width it is 10 m wide.
            Vec2 at=a["at"] is JsonArray?P(a["at"]!):default;double w=Json.Number(a["width"])??10;if(w<=0)throw new CommandException("An image needs a width.");
            return new JsonObject{["id"]=Place(ctx,view.Id,bytes,mime,Path.GetFileNameWithoutExtension(fname),at,w,null,Json.Number(a["rotation"])??0,Json.Number(a["opacity"])??0.5).Id};
        });
        // calibrateImage {id:picture|imported PDF's group, a:[x,y], b:[x,y], length(m)} → {factor}
        // two points and the true distance between them scale the image, or the group's images and
        // lines, about the first point
        r.Command("calibrateImage","Scale image",(ctx,a)=>
        {
            var (traces,lines)=ctx.Model.Get((string?)a["id"]??"") switch
            {
                Entity e when e.Class==Class=>([e],new List<string>()),
                Entity e when e.Class=="IfcGroup"=>Members(ctx.Model,e),
                _=>throw new CommandException("Pick an image, or an imported PDF's group, to scale.")
            };
            Vec2 a0=P(a["a"]!),b=P(a["b"]!);double L=Json.Number(a["length"])??0;
            double dist=(b-a0).Length;if(dist<1e-6||L<=0)throw new CommandException("Two different points and the distance between them, please.");
            // The factor maps the measured distance onto the true one: points 4 m apart meant to
            // be 2 m give k = 0.5.
            double k=L/dist;
            // Pinned images make the whole command fail before anything is replaced.
            Pins.Refuse(traces);
            foreach(Entity t in traces)ctx.Replace(Scaled(t,a0,k));
            // The drawn lines are scaled by the same factor about the same first point, so they
            // stay lined up with the images.
            if(lines.Count>0)DraftCommands.Transform(ctx,new JsonObject{["op"]="scale",["center"]=new JsonArray(a0.X,a0.Y),["factor"]=k,["ids"]=new JsonArray(lines.Select(x=>(JsonNode)x).ToArray())});
            return new JsonObject{["factor"]=k};
        });
        // pdfInfo {data:base64|path} → {name, pages:[width mm, height mm]}
        r.Query("pdfInfo",(_,a)=>
        {
            var pages=PdfImport.Pages(Bytes(a,out string n));
            // Page sizes arrive in points and go out in millimetres to one decimal: 595.3 points
            // is 210.0 mm.
            return new JsonObject{["name"]=n,["pages"]=new JsonArray(pages.Select(p=>(JsonNode)new JsonArray(Math.Round(p.Item1*25.4/72,1),Math.Round(p.Item2*25.4/72,1))).ToArray())};
        });
        // importPdf {viewId, data:base64|path, page:1, scale:1:N, at:[x,y], pictures:bool, lines:bool, layer?, opacity?} → {groupId, lines, pictures, warnings}
        r.Command("importPdf","Import PDF",(ctx,a)=>
        {
            Entity view=Views.Find(ctx.Model,(string?)a["viewId"]??"")??throw new CommandException("A PDF is imported into a view.");
            // The page is asked for 1-based and read 0-based.
            byte[] bytes=Bytes(a,out string fname);int page=(int)(Json.Number(a["page"])??1)-1;
            PdfImport.Page p=PdfImport.Read(bytes,page,400000);
            double N=Json.Number(a["scale"])??100;if(N<=0)throw new CommandException("The PDF's scale is 1:N, N above 0.");
            // A PDF point is 1/72 inch, 0.0254/72 m; at 1:100 one point becomes about 0.0353 m in
            // the drawing.
            double mm=0.0254/72*N;//page point → drawing metre
            Vec2 at=a["at"] is JsonArray?P(a["at"]!):default;
            // Only an explicit false leaves the pictures out; a missing or non-boolean value
            // imports them.
            var f=!(a["pictures"] is JsonValue fp&&fp.TryGetValue(out bool fv))||fv;//a missing flag imports them
            var tr=!(a["lines"] is JsonValue tp&&tp.TryGetValue(out bool tv))||tv;//a missing flag imports them
            string layer=(string?)a["layer"] is {Length:>0} ln&&Drafts.Layers(ctx.Model).Any(x=>x.Name==ln)?ln:"0";//layer 0 when none, or an unknown one, is named
            var made=new List<string>();string nm=Path.GetFileNameWithoutExtension(fname);
            if(f)foreach(var pic in p.Pictures)
            {
                Vec2[] c=pic.Corners.Select(v=>at+v*mm).ToArray();//origin, +u edge, opposite, +v edge → trace corners
                Vec2 u=c[1]-c[0],vv=c[3]-c[0];
                if(u.Length<1e-6||vv.Length<1e-6)continue;//a zero-size picture is skipped
                Entity trace=Place(ctx,view.Id,pic.Bytes,pic.Mime,$"{nm}, p. {page+1}",c[0],u.Length,vv.Length,Math.Atan2(u.Y,u.X)*180/Math.PI,Json.Number(a["opacity"])??0.6);
                made.Add(trace.Id);
            }
            int strokes=0;
            if(tr)foreach(var path in p.Paths)
            {
                var pts=path.Points.Select(v=>at+v*mm).ToList();
                var kept=new List<Vec2>{pts[0]};
                // Points closer than 0.28 mm on the paper, at the chosen scale, to the last kept
                // point are dropped; the first point is always kept.
                foreach(Vec2 v in pts.Skip(1))if((v-kept[^1]).Length>mm*0.28)kept.Add(v);
                if(kept.Count<2)continue;
                // A closed path needs at least three kept points; with two it is drawn as a plain
                // line.
                bool closed=path.Closed&&kept.Count>2;
                Shape shape=kept.Count==2&&!closed?new Line(kept[0],kept[1]):new Polyline(kept,closed);
                made.Add(Drafts.Add(ctx,view.Id,layer,shape).Id);strokes++;
            }
            // Nothing made means nothing to group; the page's first warning, when there is one,
            // says why better than the general message.
            if(made.Count==0)throw new CommandException(p.Warnings.Count>0?p.Warnings[0]:"The page has no lines or pictures to import (only text, perhaps).");
            // all of it as one group; the page's warnings come back with it
            Entity grp=Groups.Make(ctx,nm,made);
            // Pictures are counted as everything made that was not a stroke.
            return new JsonObject{["groupId"]=grp?.Id,["lines"]=strokes,["pictures"]=made.Count-strokes,["warnings"]=new JsonArray(p.Warnings.Select(w=>(JsonNode)w).ToArray())};
        });
    }

    /// <summary>the overlay marks: each image of the view with its outline, its corners as snaps</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach(Entity t in On(c.Model,c.View.Id))
        {
            string? image=t.Str("image");
            if(image is null)continue;//a trace without a picture draws nothing
            Vec2[] corners=Corners(t);//origin, +x edge, opposite, +y edge
            var m=new ViewMark(t.Id);
            // The corners are passed in reverse, +y edge first, the order the image mark expects
            // them.
            m.Images.Add(new(image,new[]{corners[3],corners[2],corners[1],corners[0]},Math.Clamp(t.NumOrNull("opacity")??0.5,0.05,1)));
            // The outline is closed and drawn on the construction layer, so the picture's edge
            // stays visible and its corners can be snapped to.
            m.Polyline(corners,true,"CONSTRUCTION",0.13,"#9a9a9a");
            m.Snaps.AddRange(corners);
            yield return m;
        }
    }
}

/// <summary>A moved picture follows the move: its origin corner and its +x edge are mapped through it,
/// and the rotation is read from them; under a mirroring the two ends of that edge trade places.</summary>
sealed class ImagePlacement:IElementPlacement
{
    public bool Handles(Entity e)=>e.Class=="ZensarenViewImage";
    /// <summary>the corner and the rotation of the picture, after the move</summary>
    public void Transform(ICommandContext ctx,Entity e,Placement2D t,IReadOnlySet<string> moving)
    {
        var a=e.CloneAttrs();Vec2[] c=ViewImages.Corners(e).Select(t.Point).ToArray();
        // A mirror reverses the +x edge; taking its far end as the corner keeps the edge's
        // direction, and with it the rotation, consistent with the mirrored picture.
        var (o,ux)=t.Mirrored?( c[1],c[0]-c[1])//mirrored: the edge's far end becomes the corner
            :(c[0],c[1]-c[0]);
        a["x"]=o.X;a["y"]=o.Y;a["rotation"]=Math.Atan2(ux.Y,ux.X)*180/Math.PI;
        ctx.Replace(e.With(null,a));
    }
}
