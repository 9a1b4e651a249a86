using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// The computer-aided-design file — a STEP AP214 stream any CAD system reads. Every countable thing with a body becomes one product with its placement and its surface: the exact faces where an extension gives them, and the facets where none does. The name and the class (as its kind) travel with it, and coloured parts carry their colour.
/// </summary>
public static class StepExport {
    /// <summary>The one schema the writer speaks.</summary>
    public const string Schema = "AUTOMOTIVE_DESIGN { 1 0 10303 214 1 1 1 1 }";

    /// <summary>The chosen elements as a STEP file, and a report on the choice.</summary>
    public static (byte[] Bytes, StepExportResult Result) Bytes(
        Session session, string name, StepExportOptions? options = null)
    {
        var opts = options ?? new StepExportOptions();
        IModelView view = session.Model;
        var p = new Step { Application = session.Product.Name };
        var writer = new ExactWriter(p, false, 1000d);
        var result = new List<string>();
        string applicationContext = p.Add("APPLICATION_CONTEXT", [Step.EscapeString("core data for automotive mechanical design processes")]);
        p.Add("APPLICATION_PROTOCOL_DEFINITION",
            [Step.EscapeString("international standard"), Step.EscapeString("automotive_design"), Step.FormatInt(2000), applicationContext]);
        string productContext = p.Add("PRODUCT_CONTEXT", [Step.EscapeString(""), applicationContext, Step.EscapeString("mechanical")]);
        string definitionContext = p.Add("PRODUCT_DEFINITION_CONTEXT",
            [Step.EscapeString("part definition"), applicationContext, Step.EscapeString("design")]);
        string lengthUnit = p.AddComplex(
            ("LENGTH_UNIT", []),
            ("NAMED_UNIT", ["*"]),
            ("SI_UNIT", [Step.FormatEnum("MILLI"), Step.FormatEnum("METRE")]));
        string angle = p.AddComplex(
            ("NAMED_UNIT", ["*"]),
            ("PLANE_ANGLE_UNIT", []),
            ("SI_UNIT", ["$", Step.FormatEnum("RADIAN")]));
        string sterad = p.AddComplex(
            ("NAMED_UNIT", ["*"]),
            ("SI_UNIT", ["$", Step.FormatEnum("STERADIAN")]),
            ("SOLID_ANGLE_UNIT", []));
        // The tolerance is in the length unit above, so 0.01 means a hundredth of a millimetre.
        string uncertainty = p.Add("UNCERTAINTY_MEASURE_WITH_UNIT",
            [Step.Typed("LENGTH_MEASURE", Step.FormatReal(0.01)), lengthUnit, Step.EscapeString("distance_accuracy_value"), Step.EscapeString("confusion accuracy")]);
        string representationContext = p.AddComplex(
            ("GEOMETRIC_REPRESENTATION_CONTEXT", [Step.FormatInt(3)]),
            ("GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT", [Step.FormatList(new[] { uncertainty })]),
            ("GLOBAL_UNIT_ASSIGNED_CONTEXT", [Step.FormatList(new[] { lengthUnit, angle, sterad })]),
            ("REPRESENTATION_CONTEXT", [Step.EscapeString("3D"), Step.EscapeString("3D")]));

        // One placement at the origin with the world axes, shared by every shape representation as
        // its first item.
        string placement = writer.Placement(new Frame3(Vec3.Zero, Vec3.UnitZ, new Vec3(1d, 0d, 0d)));

        var products = new List<string>();
        var styled = new List<string>();
        var colours = new Dictionary<string, string>();
        // Each distinct colour becomes one set of style entities, and every styled item points at it.
        string Style(string hex)
        {
            // The cache is keyed by the exact hex string, so two spellings of the same colour make
            // two style sets.
            if (colours.TryGetValue(hex, out string? existing)) return existing;
            (double red, double green, double blue) = HexColor.Unit(hex, (0.75, 0.75, 0.75));
            string colour = p.Add("COLOUR_RGB", [Step.EscapeString(""), Step.FormatReal(red), Step.FormatReal(green), Step.FormatReal(blue)]);
            string fill = p.Add("FILL_AREA_STYLE", [Step.EscapeString(""), Step.FormatList(new[] { p.Add("FILL_AREA_STYLE_COLOUR", [Step.EscapeString(""), colour]) })]);
            string side = p.Add("SURFACE_SIDE_STYLE", [Step.EscapeString(""), Step.FormatList(new[] { p.Add("SURFACE_STYLE_FILL_AREA", [fill]) })]);
            return colours[hex] = p.Add("PRESENTATION_STYLE_ASSIGNMENT",
                [Step.FormatList(new[] { p.Add("SURFACE_STYLE_USAGE", [Step.FormatEnum("BOTH"), side]) })]);
        }
        int parts = 0;
        int exact = 0, flat = 0;
        // Extensions may supply the exact solids an element was built from; the first that answers is used.
        var bodies = session.Catalog.All<IIfcExactBodies>();
        // Ids that name nothing in the view, or name something that is not an Entity, drop out
        // silently. Otherwise the elements follow the given order.
        foreach (Entity e in opts.Ids is not null
            ? opts.Ids.Select(view.Get).OfType<Entity>().ToList()
            : view.Entities.ToList())
        {
            // An excluded id is skipped even when it was named in Ids.
            if (opts.Exclude?.Contains(e.Id) == true || !IsElement(session, e)) continue;
            ElementGeometry? shape;
            try { shape = session.Geometry(e.Id); }
            catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException)
            {
                result.Add($"„{e.Name}” was left out: {ex.Message}");
                continue;
            }
            // Pieces with no faces are dropped. An element left with no piece is skipped without
            // any line in the report.
            List<GeometryPart> made = shape?.Parts.Where(piece => piece.Solid.Faces.Length > 0).ToList() ?? [];
            if (made.Count == 0) continue;
            // A body that divides into several pieces writes its pieces in their own names. One piece has no
            // name of its own, so it keeps the element's.
            var representations = new List<string>();
            foreach (GeometryPart part in made)
            {
                // The exact body for the whole element when it has one piece, or for the keyed piece when it
                // has several.
                ExactBody? body = null;
                foreach (IIfcExactBodies provided in bodies)
                {
                    try
                    {
                        // A single piece asks for the exact body of the whole element. With
                        // several pieces, only a keyed piece can be asked for, and an unkeyed
                        // piece gets null and falls back to its facets.
                        body = made.Count == 1
                            ? provided.ExactOf(view, session.Catalog, e, part.Solid)
                            : part.Key is { } key ? provided.ExactOfPart(view, session.Catalog, e, key, part.Solid) : null;
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                    {
                        // A failing extension adds a report line, but the search goes on to the
                        // next extension rather than stopping.
                        result.Add($"„{e.Name}” was written as its facets: {ex.Message}");
                    }
                    if (body is not null) break;
                }
                // No extension gave an exact body, so the piece is rebuilt from its own facets as
                // planar faces and counted as flat. Every piece therefore reaches the writer with
                // a body.
                if (body is not null) exact++; else (body, flat) = (Zensaren.Geometry.ExactBuild.Planar(part.Solid), flat + 1);
                // A piece's body is named after the element alone, or "element piece" when there
                // are several pieces, e.g. "Wall 1 Core".
                string representation = writer.Brep(body!, made.Count == 1 ? e.Name : $"{e.Name} {part.Name}");
                representations.Add(representation);
                parts++;
                // Pieces without a colour get no styled item and carry no colour in the file.
                if (part.Color is { } colour) styled.Add(p.Add("STYLED_ITEM", [Step.EscapeString("color"), Step.FormatList(new[] { Style(colour) }), representation]));
            }
            // The element's id, name and class fill the product's id, name and description.
            string product = p.Add("PRODUCT",
                [Step.EscapeString(e.Id), Step.EscapeString(e.Name), Step.EscapeString(e.Class), Step.FormatList(new[] { productContext })]);
            products.Add(product);
            string formation = p.Add("PRODUCT_DEFINITION_FORMATION", [Step.EscapeString(""), Step.EscapeString(""), product]);
            string definition = p.Add("PRODUCT_DEFINITION",
                [Step.EscapeString("design"), Step.EscapeString(""), formation, definitionContext]);
            string definitionShape = p.Add("PRODUCT_DEFINITION_SHAPE", [Step.EscapeString(""), Step.EscapeString(""), definition]);
            // The shape of the element is its placement followed by the body of each piece.
            string shapeRep = p.Add("ADVANCED_BREP_SHAPE_REPRESENTATION",
                [Step.EscapeString(e.Name), Step.FormatList(representations.Prepend(placement)), representationContext]);
            p.Add("SHAPE_DEFINITION_REPRESENTATION", [definitionShape, shapeRep]);
        }
        // The category is written only when at least one product exists.
        if (products.Count > 0)
            p.Add("PRODUCT_RELATED_PRODUCT_CATEGORY", [Step.EscapeString("part"), "$", Step.FormatList(products)]);
        // All styled items share one presentation, in the same context as the shapes.
        if (styled.Count > 0)
            p.Add("MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION",
                [Step.EscapeString(""), Step.FormatList(styled), representationContext]);
        if (parts == 0) result.Add("Nothing with a body was chosen: the file holds no solid.");
        // The count line appears only when at least one solid was exact, so a run with only facets
        // reports no counts.
        if (exact > 0) result.Add($"{exact} solid(s) on their exact surfaces, {flat} as their facets.");
        return (p.ToArray(name, "Zensaren STEP export", Schema),
            new StepExportResult(name, parts, exact, flat, result));
    }

    /// <summary>Elements are things with a body that are not an opening, a grid, an annotation or a
    /// space, and whose class is of the element kind in the model's class table.</summary>
    static bool IsElement(Session s, Entity e) => (s.Catalog.Geometry(e.Class) is not null || StoredBodies.Has(e))
        && e.Class is not ("IfcOpeningElement" or "IfcGrid" or "IfcAnnotation" or "IfcSpace")
        && (s.Catalog.Class(e.Class)?.Kind ?? "element") == "element";
}
