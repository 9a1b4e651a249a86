using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Entourage des plans : <em>le petit peuple</em> que l'on pose dans la
/// maquette comme on poserait un figurant.
/// <para>
/// Des <b>habitants</b> : un homme debout, une femme qui marche, un enfant, un
/// passant au téléphone, une voiture ou un SUV. Chacun se compose en parties 3D,
/// porte son symbole de plan et ses silhouettes d'élévation. Un projet peut aussi
/// poser ses propres genres, faits d'une image (<c>addEntourageKind</c>), et
/// <c>addEntourage</c> pose un habitant ou toute une rangée le long d'un trait.
/// </para></summary>
public static partial class Entourage
{
    /// <summary>Classe des <em>habitants</em> — et, dans <c>attrs.kind</c>,
    /// l'un des <see cref="Kind">gabarits</see> (homme, femme, enfant, téléphone,
    /// voiture, SUV) ou la <em>clé d'un genre du projet</em>.</summary>
    public const string Class = "ZensarenEntourage";

    /// <summary>Type d'objet de la pièce ; elle s'exporte en
    /// <c>IfcBuildingElementProxy</c>.</summary>
    public const string ObjectType = "Entourage";

    /// <summary>Classe d'un <em>genre</em> posé : l'image est du <em>projet</em>, la
    /// hauteur, la largeur et le groupe y restent (<c>attrs.image</c>,
    /// <c>attrs.height</c>, <c>attrs.width</c>, <c>attrs.category</c>).</summary>
    public const string KindClass = "ZensarenEntourageKind";

    /// <summary>Hauteur par défaut (<i>un mètre soixante-quinze</i>) d'un
    /// <see cref="PictureKind">genre posé</see>.</summary>
    public const double PictureHeight = 1.75;

    /// <summary>Largeur par défaut d'un genre posé.</summary>
    public const double PictureWidth = 0.7;

    // Teintes fixes : chaussures, vitres, pneus et jantes.
    const string Shoes = "#2a2a2a";
    const string Glass = "#2e3a44";
    const string Tyre = "#1c1c1e";
    const string Rim = "#a9afb5";

    /// <summary>Les gabarits : le premier (l'homme debout) sert aussi pour une clé
    /// inconnue.</summary>
    public static readonly IReadOnlyList<Kind> Kinds =
    [
        new("man", "Man standing", "person", 1.78, 0, 0, "#3e5c7a"),
        new("woman", "Woman walking", "person", 1.66, 0, 0, "#b5483b"),
        new("child", "Child", "person", 1.15, 0, 0, "#e0a93b"),
        new("phone", "Person on the phone", "person", 1.72, 0, 0, "#6b7f5a"),
        new("car", "Car", "car", 1.45, 4.6, 1.8, "#8c96a0"),
        new("suv", "SUV / van", "car", 1.85, 4.9, 1.95, "#5c6e7e")
    ];

    /// <summary>Les groupes d'un genre posé.</summary>
    public static readonly string[] Categories = ["person", "car", "other"];

    static readonly string[] Skins = ["#e0b39a", "#c68e6a", "#8d5b3e", "#f1cdb3"];

    /// <summary>Un gabarit : clé, libellé, groupe, hauteur, longueur et largeur
    /// (voitures), couleur par défaut.</summary>
    public sealed record Kind(string Key, string Label, string Category, double Height,
        double Length, double Width, string Color);

    /// <summary>Un genre du projet, lu dans le modèle.</summary>
    public sealed record PictureKind(string Id, string Label, string ImageId, double Height,
        double Width, string Category);

    /// <summary>Le repère d'un habitant : origine au sol, <em>z</em> du terrain et
    /// orientation du <em>x</em> local.</summary>
    private readonly record struct Frame(Vec2 At, double Z, double Cos, double Sin)
    {
        /// <summary>
        /// Local point to world point: rotates (x, y) by the frame angle, then adds the origin and
        /// ground z. With rotation 90°, local (1, 0) lands one unit along world +y from At.
        /// </summary>
        public Vec3 P(double x, double y, double z)
            => new(At.X + Cos * x - Sin * y, At.Y + Sin * x + Cos * y, Z + z);

        /// <summary>
        /// Rotates a direction only, with no origin or z offset, so extrusion vectors keep their
        /// length whatever the frame position.
        /// </summary>
        public Vec3 D(double x, double y, double z)
            => new(Cos * x - Sin * y, Sin * x + Cos * y, z);

        /// <summary>
        /// Plan version of P: the same rotation and origin, without z, so plan symbols line up with
        /// the 3D parts.
        /// </summary>
        public Vec2 Q(double x, double y)
            => new(At.X + Cos * x - Sin * y, At.Y + Sin * x + Cos * y);
    }

    /// <summary>Le <see cref="Kind">gabarit</see> d'un habitant posé ; une clé
    /// inconnue rend l'homme debout.</summary>
    public static Kind KindOf(Entity e)
        => Kinds.FirstOrDefault(k => k.Key == e.Str("kind")) ?? Kinds[0];

    /// <summary>Le <see cref="Kind">gabarit</see> de <paramref name="key"/>,
    /// s'il en est un.</summary>
    public static Kind? Find(string key)
        => Kinds.FirstOrDefault(k => k.Key == key);

    /// <summary>Le genre d'un habitant <em>posé</em> à partir d'un
    /// <see cref="KindClass">genre du projet</see> ; <c>null</c> pour un gabarit.</summary>
    public static PictureKind? PictureOf(IModelView m, Entity e)
    {
        var key = e.Str("kind");
        // A built-in key takes priority over a model entity whose id matches it. Only a project
        // kind of class KindClass yields a picture; an empty or missing key gives null.
        return key is not null and not "" && Find(key) is null
            && m.Get(key) is { Class: KindClass } k
            ? Picture(k) : null;
    }

    /// <summary>Le <see cref="PictureKind">genre</see> d'un <c>ZensarenEntourageKind</c>
    /// lu dans le modèle : son image, sa hauteur, sa largeur, son groupe.</summary>
    public static PictureKind Picture(Entity k)
        => new(k.Id, k.Name, k.Str("image") ?? "",
            k.NumOrNull("height") is { } h && h >= 0.2 ? h : PictureHeight,
            k.NumOrNull("width") is { } w && w >= 0.1 ? w : PictureWidth,
            k.Str("category") is { } c && Categories.Contains(c) ? c : "person");

    /// <summary>La <see cref="Kind.Height">hauteur</see> d'un habitant : la sienne si elle
    /// est donnée, sinon celle de son gabarit.</summary>
    public static double HeightOf(Entity e)
        => e.NumOrNull("height") is { } h && h > 0.2 ? h : KindOf(e).Height;

    /// <summary>La hauteur d'un habitant, même d'un genre du projet : la sienne, puis
    /// celle du <see cref="PictureKind">genre</see>, puis celle du gabarit.</summary>
    public static double HeightOf(IModelView m, Entity e)
        => e.NumOrNull("height") is { } h && h > 0.2 ? h
            : PictureOf(m, e) is { } p ? p.Height : KindOf(e).Height;

    /// <summary>L'origine monde, le <em>z</em> du terrain et l'orientation du
    /// <em>x</em> local — la même définition pour le 3D, le plan et les silhouettes.</summary>
    static Frame FrameOf(IModelView m, Entity e)
    {
        var at = Args.Point(e.Attrs["at"], "the entourage");
        // The terrain under the point wins. Without a terrain, the storey elevation from Spatial
        // applies. The offset is added after either one.
        var z = Plantings.TerrainFor(m, e)?.ElevationAt(at.X, at.Y)
                ?? Spatial.Elevation(m, e);
        // The stored rotation is in degrees; 90 turns local +x toward world +y.
        var radians = e.Num("rotation", 0) * Math.PI / 180;
        return new(at, z + e.Num("offset", 0), Math.Cos(radians), Math.Sin(radians));
    }

    /// <summary>Un hachage stable : le même habitant a la même teinte de peau à
    /// chaque rendu.</summary>
    static int StableHash(string s)
    {
        // FNV-1a 32-bit, with the standard offset basis and prime. Masking with int.MaxValue keeps
        // the result non-negative, so the modulo over Skins is a valid index.
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)(h & int.MaxValue);
    }

    /// <summary>La géométrie d'un habitant : un gabarit se compose en parties 3D, avec
    /// son symbole de plan et ses silhouettes (<see cref="Entourage2d"/>) ; un
    /// <see cref="PictureKind">genre du projet</see> devient une planche debout.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var f = FrameOf(m, e);
        var picture = PictureOf(m, e);
        // Project kinds skip the template parts entirely and never get a skin tone or a colour
        // attribute.
        if (picture is not null)
            return PictureGeometry(e, m, picture, f);

        var kind = KindOf(e);
        var top = HexColor.Read(e.Attrs["color"], kind.Color, false);

        // Les parties, regroupées par nom : une couleur, des solides.
        var parts = new Dictionary<string, (string Color, List<Solid> Solids)>();
        var plan = new List<PlanItem>();

        // Parts group by name, and the first colour given for a name is kept. A later add under
        // the same name with another colour joins the first colour, which matters for "top" and
        // "bottom". Null solids are dropped, which is why builders may return null.
        void add(string part, string col, Solid? s)
        {
            if (s is null) return;
            if (!parts.TryGetValue(part, out var entry))
                parts[part] = entry = (col, new List<Solid>());
            entry.Solids.Add(s);
        }

        // Ses silhouettes d'élévation, une par mode d'habillage
        // (cf. <see cref="Drawing.Views.Silhouette"/>).
        var silhouettes = new List<Silhouette>();

        // The ground origin for the silhouettes; the silhouette functions receive the facing
        // direction separately.
        var o = new Vec3(f.At.X, f.At.Y, f.Z);

        if (kind.Category == "car")
        {
            // Car both adds solids through add and appends its detailed plan items. The returned
            // shape then drives the remaining plan modes and the silhouettes.
            var shape = Car(f, kind, HeightOf(e), top, add, plan); // appelle `add`
            plan.AddRange(Entourage2d.CarPlan(shape, f.Q));           // symbole 2D
            silhouettes.AddRange(Entourage2d.CarSilhouettes(shape, o, new Vec2(f.Cos, f.Sin)));
        }
        else
        {
            // The skin tone depends only on the entity id, so it stays stable across renders and
            // differs between neighbours.
            Person(f, kind.Key, HeightOf(e), top, Skins[StableHash(e.Id) % Skins.Length],
                add, plan);
            plan.AddRange(Entourage2d.PersonPlan(kind.Key, HeightOf(e), f.Q));
            silhouettes.AddRange(Entourage2d.PersonSilhouettes(kind.Key, HeightOf(e), o));
        }

        // Each part becomes one combined solid, named and tagged by its part key. The placement
        // point is the only snap or grip point.
        return new(parts.Select(p => new GeometryPart(
                p.Key, p.Value.Color, Paths.Combine(p.Value.Solids, "entourage"), null, p.Key)).ToList(),
            plan,
            [f.At], Silhouettes: silhouettes);
    }

    /// <summary>Un genre du projet : une planche debout, de sa largeur et de sa
    /// hauteur, une fine empreinte au sol et son contour en élévation.</summary>
    static ElementGeometry PictureGeometry(Entity e, IModelView m, PictureKind picture,
        Frame f)
    {
        // Uses the model-aware height, so a project kind's own height applies when the instance
        // gives none.
        var h = HeightOf(m, e);

        // The board is centred at h/2, so it stands from the ground up. It is 4 cm thick along
        // local y, which is the facing axis.
        var board = Box(f, 0, 0, h / 2, picture.Width, .04, h);
        var parts = new List<GeometryPart>();
        if (board is not null)
            parts.Add(new("picture", "#c8ccd2", Paths.Combine([board], "entourage"), null, "picture"));

        // Le sol : une petite empreinte en largeur au pied de la planche.
        var half = picture.Width / 2;
        var outline = new[]
        {
            f.Q(-half, -0.02), f.Q(half, -0.02), f.Q(half, 0.02), f.Q(-half, 0.02)
        };

        // The same footprint is drawn in every plan mode, since project kinds have no detailed
        // symbol.
        var plan = new[]
        {
            "outline", "abstract", "detailed"
        }.Select(mode => new PlanItem("symbol", true, outline, 0, 2, null, mode)).ToList();

        // Sa silhouette : la planche debout, de face et de profil
        // (cf. <see cref="Drawing.Views.Silhouette"/>).
        var silhouettes = new[]
        {
            "outline", "abstract"
        }.Select(mode => new Silhouette(
            new(f.At.X, f.At.Y, f.Z),
            [new SilhouetteStroke(Rectangle(half, h), true)],
            [new SilhouetteStroke(Rectangle(.02, h), true)],
            new(f.Cos, f.Sin), mode)).ToList();

        return new(parts, plan, [f.At], Silhouettes: silhouettes);

        static List<Vec2> Rectangle(double hw, double height)
            => [new(-hw, 0), new(hw, 0), new(hw, height), new(-hw, height)];
    }

    /// <summary>Les commandes : <c>addEntourageKind</c> fait un genre du projet d'une
    /// image, <c>addEntourage</c> pose un habitant ou une rangée.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("addEntourageKind", "Entourage kind", (ctx, a) =>
        {
            Entity image;
            var imageId = (string?)a["imageId"];
            if (imageId is not null)
            {
                // An existing id must point at a ZensarenImage; any other class is refused rather
                // than copied.
                image = ctx.Model.Get(imageId) is { Class: "ZensarenImage" } found
                    ? found
                    : throw new CommandException("The picture is not one of the project's images.");
            }
            else if (a["data"] is not null)
            {
                // The declared mime must be allowed and must also match the sniffed bytes, so a
                // mislabelled file is rejected.
                var mime = (string?)a["mime"] ?? "";
                if (!Images.Mimes.Contains(mime))
                    throw new CommandException("A picture is a PNG or a JPEG.");
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String((string?)a["data"] ?? "");
                }
                catch (FormatException)
                {
                    throw new CommandException("The picture's data is not base64.");
                }
                // A payload that is empty or larger than 8 MiB (8 388 608 bytes) is refused after
                // decoding.
                if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024)
                    throw new CommandException("A picture is at most 8 MB.");
                if (Images.Sniff(bytes) != mime)
                    throw new CommandException("The file is not a " + (mime == "image/png" ? "PNG" : "JPEG") + " image.");
                var id = ctx.NewId();
                var pictureName = ((string?)a["name"])?.Trim();
                // The bytes are re-encoded, so the stored data is canonical base64 whatever
                // padding or spacing the input had.
                image = new Entity(id, "ZensarenImage", pictureName is { Length: > 0 } ? pictureName : "Picture",
                    new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(bytes) }, null);
                ctx.Add(image);
            }
            else
                throw new CommandException("An entourage kind needs a picture from the project.");

            var category = (string?)a["category"] ?? "person";
            if (!Categories.Contains(category))
                throw new CommandException("An entourage kind's group is one of " + string.Join(", ", Categories) + ".");
            var name = ((string?)a["name"])?.Trim();
            var label = name is { Length: > 0 } ? name : image.Name;
            var attrs = new JsonObject
            {
                ["image"] = image.Id,
                ["height"] = Json.Number(a["height"]) is { } height && double.IsFinite(height) && height > 0
                    ? Math.Clamp(height, 0.2, 10) : PictureHeight,
                ["width"] = Json.Number(a["width"]) is { } width && double.IsFinite(width) && width > 0
                    ? Math.Clamp(width, 0.1, 10) : PictureWidth,
                ["category"] = category
            };
            // The new image, when there is one, is already added, so the kind's image id resolves
            // within the same command.
            var kind = new Entity(ctx.NewId(), KindClass, label, attrs, null);
            ctx.Add(kind);
            return new JsonObject { ["id"] = kind.Id, ["imageId"] = image.Id };
        });

        r.Command("addEntourage", ObjectType, (ctx, a) =>
        {
            // Without a storeyId, the first storey is used; a project with no storey cannot take
            // entourage.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            var key = (string?)a["kind"] ?? "man";
            var kind = Find(key);
            // A key is tried as a built-in template first, then as a project kind id. Anything
            // else is refused.
            var custom = kind is null && ctx.Model.Get(key) is { Class: KindClass } found ? found : null;
            if (kind is null && custom is null)
                throw new CommandException("An entourage is one of "
                    + string.Join(", ", Kinds.Select(k => k.Key)) + ", or a kind of the project's.");
            var label = kind?.Label ?? custom!.Name;
            var category = kind?.Category ?? Picture(custom!).Category;

            // Un habitant seul, ou une rangée le long du trait, tournée face au trait.
            var spots = new List<(Vec2 At, double Rotation)>();
            // A row needs at least two points. Only the first and last points set the direction
            // and length; middle points are ignored.
            if (a["points"] is JsonArray { Count: >= 2 })
            {
                var points = Args.Points(a);
                var along = points[points.Count - 1] - points[0];
                var length = along.Length;
                if (length < 0.1)
                    throw new CommandException("Draw the row longer.");
                // The default spacing is 2.5 for cars and 1.2 otherwise. A given spacing must be
                // greater than 0.3.
                var spacing = Json.Number(a["spacing"]) is { } s && s > 0.3 ? s
                    : category == "car" ? 2.5 : 1.2;
                // The row direction plus 90°, so each figure's local x runs across the line.
                var angle = Math.Atan2(along.Y, along.X) * 180 / Math.PI + 90;
                // Figures placed are floor(length / spacing) + 1, capped at 200. A 10 m line at
                // 1.2 gives 9 figures; the last one falls short of the end.
                var count = Math.Min(200, (int)Math.Floor(length / spacing) + 1);
                for (var i = 0; i < count; i++)
                    spots.Add((points[0] + along * (i * spacing / length), angle));
            }
            else
                spots.Add((Args.Point(a, "x", "y"), Json.Number(a["rotation"]) ?? 0));

            var ids = new JsonArray();
            // Numbering continues from the existing count for this key, so a second row of men is
            // named after the first.
            var n = ctx.Model.OfClass(Class).Count(x => x.Str("kind") == key);
            foreach (var (at, rotation) in spots)
            {
                var attrs = new JsonObject
                {
                    ["kind"] = key,
                    ["at"] = new JsonArray(at.X, at.Y),
                    ["rotation"] = Math.Round((rotation % 360 + 360) % 360, 3),
                    ["exportAs"] = "IfcBuildingElementProxy",
                    ["objectType"] = ObjectType
                };
                if (Json.Number(a["height"]) is { } height && height > 0.2)
                    attrs["height"] = height;
                if (Json.Number(a["offset"]) is { } offset)
                    attrs["offset"] = offset;
                // Only a seven-character string starting with '#' is stored; the hex digits
                // themselves are not checked here.
                if ((string?)a["color"] is { Length: 7 } color && color[0] == '#')
                    attrs["color"] = color;
                var given = ((string?)a["name"])?.Trim();
                var entity = new Entity(ctx.NewId(), Class,
                    given is { Length: > 0 } ? given : $"{label} {++n}", attrs, "USERDEFINED");
                ctx.Add(entity);
                Spatial.Contain(ctx, storeyId, entity.Id);
                ids.Add((JsonNode)entity.Id);
            }
            // The first id is repeated as "id" so that single placements and rows return the same
            // shape.
            return new JsonObject { ["id"] = (string?)ids[0], ["ids"] = ids };
        });
    }
}
