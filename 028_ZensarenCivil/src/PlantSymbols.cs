namespace Zensaren.Civil;

using Zensaren.Geometry;

/// <summary>
/// Schematic top-down glyphs for plants, as symbol strokes. Each FAMILY has its own look: a lobed crown
/// for the round species, a point with ray strokes for the conifers, a plain body for a hedge. Deterministic
/// for a (family, seed): the seed is the plant's own name, so every one keeps its outline between runs,
/// turned about its trunk by an angle drawn from that seed.
/// </summary>
public static class PlantSymbols
{
    /// <summary>
    /// The families a plant symbol can have: `ground` draws nothing, the rest are drawn by their own glyph.
    /// </summary>
    public static readonly IReadOnlyList<string> Families =
        ["fruit", "broadleaf", "fir", "pine", "shrub", "hedge", "ground"];

    /// <summary>
    /// The symbol FAMILY for a plant type.
    /// </summary>
    public static string DefaultFamily( string type ) => type switch
    {
        "bush" => "shrub",
        "grass" => "ground",
        _ => "broadleaf",
    };

    /// <summary>
    /// The seed multiplied by the golden-ratio constant, then folded with FAMILY's characters the FNV-1a
    /// way. Overflow wraps; a zero result becomes 1.
    /// </summary>
    static int Mix( int seed, string family )
    {
        // Multiplying by the golden-ratio constant spreads nearby seeds apart before the family's
        // characters are folded in. The same seed therefore gives unrelated streams for different
        // families.
        var h = unchecked( (uint)seed * 0x9E3779B1u );
        foreach( var x in family ) { h = ( h ^ x ) * 0x01000193u; }
        // A zero hash is replaced with 1, so the generator is never seeded with zero.
        return h == 0 ? 1 : unchecked( (int)h );
    }

    static Vec2 Polar( double r, double a ) => new Vec2( r * Math.Cos( a ), r * Math.Sin( a ) );


    /// <summary>
    /// A plant's glyph for FAMILY at RADIUS, drawn from SEED and turned about its origin by an angle
    /// drawn from the same seed.
    /// </summary>
    public static List<SymbolStroke> Symbol( string family, double radius, int seed )
    {
        // Every glyph comes from one stream in a fixed order. Adding, removing or reordering any
        // rng.Next() call changes the outline of every existing plant.
        var rng = new SiteGeometry.Random( Mix( seed, family ) );
        // The turn angle is the first draw, before any glyph draws, so it stays the same for a
        // seed whatever the family's glyph consumes.
        var a = rng.Next() * 2.0 * Math.PI;
        var glyph = family switch
        {
            "fruit" => Fruit( radius, rng ),
            "broadleaf" => Broadleaf( radius, rng ),
            "fir" => Fir( radius, rng ),
            "pine" => Pine( radius, rng ),
            "shrub" => Shrub( radius, rng ),
            "hedge" => Hedge( radius, rng ),
            _ => new List<SymbolStroke>(),
        };
        // The glyph is turned counter-clockwise by a about its origin, the trunk. Each stroke
        // keeps its other fields.
        var c = Math.Cos( a );
        var s = Math.Sin( a );
        return glyph.Select( st => st with
        {
            Points = st.Points.Select( p => new Vec2( p.X * c - p.Y * s, p.X * s + p.Y * c ) ).ToList()
        } ).ToList();
    }

    /// <summary>
    /// A lobed closed curve: LOBES lobes of PER points each, notched by NOTCH between them, each lobe's
    /// radius and angular share jittered.
    /// </summary>
    static List<Vec2> Lobed( double r, int lobes, double notch, int per, SiteGeometry.Random rng )
    {
        // Each lobe gets its own radius factor and angular weight.
        var rr = Enumerable.Range( 0, lobes ).Select( _ => 0.93 + rng.Next() * 0.07 ).ToArray();
        var span = Enumerable.Range( 0, lobes ).Select( _ => 0.75 + rng.Next() * 0.5 ).ToArray();
        var arcs = span.Sum();
        var pts = new List<Vec2>();
        var a = 0.0;
        for( var k = 0; k < lobes; k++ )
        {
            // The weights are normalised so the lobes fill exactly one full turn. For example,
            // spans 0.8, 1.2 and 1.0 sum to 3.0, so the first lobe covers 0.8/3 of 2π.
            var step = 2.0 * Math.PI * span[ k ] / arcs;
            for( var i = 0; i < per; i++ )
            {
                // t runs from 0 up to (per-1)/per and never reaches 1, so a lobe's end point is
                // the next lobe's start point and is not added twice.
                var t = (double)i / per;
                // w is 0 at a lobe's ends and 1 at its middle. With notch 0.12 and rr 1, the
                // radius dips to 0.88r between lobes and reaches r at each lobe's crest.
                var w = Math.Pow( Math.Sin( Math.PI * t ), 0.6 );
                pts.Add( Polar( r * rr[ k ] * ( 1 - notch + notch * w ), a + step * t ) );
            }
            a += step;
        }
        return pts;
    }

    /// <summary>An apple or a pear: a rounded lobed crown and its forked branches.</summary>
    static List<SymbolStroke> Fruit( double r, SiteGeometry.Random rng )
    {
        var s = new List<SymbolStroke> { new SymbolStroke( Lobed( r, 8 + (int)( rng.Next() * 4 ), 0.12, 7, rng ), true, false, false ) };
        var buds = 5 + (int)( rng.Next() * 3 );
        for( var k = 0; k < buds; k++ )
        {
            // The buds are evenly spaced around the crown, each shifted by at most ±0.15 of its
            // slot. This keeps them in order around the circle.
            var a = 2.0 * Math.PI * ( k + 0.3 * ( rng.Next() - 0.5 ) ) / buds;
            var tip = Polar( r * ( 0.38 + 0.12 * rng.Next() ), a );
            // Each bud is one stroke from near the trunk to the tip, then two strokes forking out
            // from that tip at ±spread.
            s.Add( new SymbolStroke( new[] { Polar( r * 0.06, a ), tip }, false, false, true ) );
            var spread = 0.2 + 0.12 * rng.Next();
            s.Add( new SymbolStroke( new[] { tip, Polar( r * ( 0.68 + 0.12 * rng.Next() ), a - spread ) }, false, false, true ) );
            s.Add( new SymbolStroke( new[] { tip, Polar( r * ( 0.68 + 0.12 * rng.Next() ), a + spread ) }, false, false, true ) );
        }
        return s;
    }

    /// <summary>An oak: a large rounded crown, a star-shaped eye, and branching strokes.</summary>
    static List<SymbolStroke> Broadleaf( double r, SiteGeometry.Random rng )
    {
        var s = new List<SymbolStroke> { new SymbolStroke( Lobed( r, 14 + (int)( rng.Next() * 4 ), 0.1, 5, rng ), true, false, false ) };
        var d = 5 + (int)( rng.Next() * 2 );
        var eye = new List<Vec2>();
        var als = new List<double>();
        for( var k = 0; k < d; k++ )
        {
            var al = 2.0 * Math.PI * ( k + 0.25 * ( rng.Next() - 0.5 ) ) / d;
            als.Add( al );
            eye.Add( Polar( r * ( 0.22 + 0.06 * rng.Next() ), al ) );
            // Outer points alternate with inner points at half a slot's angle, so the closed eye
            // outline forms a star with d points.
            eye.Add( Polar( r * 0.05, al + Math.PI / d ) );
        }
        s.Add( new SymbolStroke( eye, true, true, true ) );
        foreach( var al in als )
        {
            // The branches start at 0.24r, just outside the eye's inner points, which lie at
            // 0.05r.
            var tip = Polar( r * 0.24, al );
            var own = Polar( r * 0.48, al + 0.12 * ( rng.Next() - 0.5 ) );
            s.Add( new SymbolStroke( new[] { tip, own }, false, false, true ) );
            foreach( var sgn in new[] { -1.0, 1.0 } )
            {
                var a2 = al + sgn * ( 0.12 + 0.12 * rng.Next() );
                var p2 = Polar( r * ( 0.6 + 0.12 * rng.Next() ), a2 );
                s.Add( new SymbolStroke( new[] { own, p2 }, false, false, true ) );
                s.Add( new SymbolStroke( new[] { p2, Polar( r * ( 0.76 + 0.1 * rng.Next() ), a2 + sgn * ( 0.04 + 0.1 * rng.Next() ) ) }, false, false, true ) );
            }
        }
        return s;
    }

    /// <summary>A fir: a pointed outline over radiating fronds.</summary>
    static List<SymbolStroke> Fir( double r, SiteGeometry.Random rng )
    {
        var n = 12 + (int)( rng.Next() * 3 );
        var s = new List<SymbolStroke>();
        var bulge = new List<Vec2>();
        for( var k = 0; k < n; k++ )
        {
            var a = 2.0 * Math.PI * ( k + 0.15 * ( rng.Next() - 0.5 ) ) / n;
            var ext = r * ( 0.9 + 0.1 * rng.Next() );
            var rad = new Vec2( Math.Cos( a ), Math.Sin( a ) );
            var perp = rad.Perp;
            s.Add( new SymbolStroke( new[] { Polar( r * 0.04, a ), rad * ext }, false, false, true ) );
            for( var t = 1; t <= 3; t++ )
            {
                // The three chevrons sit at 0.5, 0.7 and 0.9 of the frond's length. Their width w
                // shrinks from 0.13r to 0.09r to 0.05r towards the tip.
                var tt = 0.3 + 0.2 * t;
                var b = rad * ( ext * tt );
                var w = 0.2 * r * ( 1.15 - tt );
                s.Add( new SymbolStroke( new[] { b - rad * ( w * 0.75 ) + perp * ( w * 0.65 ), b, b - rad * ( w * 0.75 ) - perp * ( w * 0.65 ) }, false, false, true ) );
            }
            // The outline alternates frond tips with points pulled in halfway between fronds,
            // which gives it the pointed star shape.
            bulge.Add( rad * ext );
            bulge.Add( Polar( r * ( 0.62 + 0.08 * rng.Next() ), a + Math.PI / n ) );
        }
        // The outline is built alongside the fronds but is put first, the same place the other
        // glyphs put their body.
        s.Insert( 0, new SymbolStroke( bulge, true, false, false ) );
        return s;
    }

    /// <summary>A pine: a scalloped silhouette with whorls of needle strokes and a small filled eye in the middle.</summary>
    static List<SymbolStroke> Pine( double r, SiteGeometry.Random rng )
    {
        var bumps = 28;
        var s = new List<SymbolStroke>();
        var outline = new List<Vec2>();
        // Even points sit further out than odd points, so the 28 points form a scalloped outline
        // with 14 peaks.
        for( var k = 0; k < bumps; k++ ) { outline.Add( Polar( r * ( k % 2 == 0 ? 0.97 + 0.03 * rng.Next() : 0.86 + 0.05 * rng.Next() ), 2.0 * Math.PI * k / bumps ) ); }
        s.Add( new SymbolStroke( outline, true, false, false ) );
        var whorls = 20 + (int)( rng.Next() * 5 );
        for( var k = 0; k < whorls; k++ )
        {
            // Every third whorl sits closer to the trunk and has shorter needles.
            var inner = k % 3 == 0;
            var a = 2.0 * Math.PI * ( k + 0.4 * ( rng.Next() - 0.5 ) ) / whorls;
            var o = Polar( r * ( inner ? 0.3 : 0.56 ) + r * 0.05 * rng.Next(), a );
            var len = r * ( inner ? 0.18 : 0.26 );
            foreach( var d in new[] { -0.5, -0.17, 0.17, 0.5 } )
            {
                // Needles further from the whorl's axis are shorter: at d = ±0.5 they are 0.85 of
                // len.
                s.Add( new SymbolStroke( new[] { o, o + Polar( len * ( 1 - 0.3 * Math.Abs( d ) ), a + d ) }, false, false, true ) );
            }
        }
        s.Add( new SymbolStroke( Enumerable.Range( 0, 8 ).Select( k => Polar( r * 0.06, 2.0 * Math.PI * k / 8 ) ).ToList(), true, true, false ) );
        return s;
    }

    /// <summary>A broadleaved bush: a lobed body scribbled with small curled strokes.</summary>
    static List<SymbolStroke> Shrub( double r, SiteGeometry.Random rng )
    {
        var s = new List<SymbolStroke> { new SymbolStroke( Lobed( r, 8 + (int)( rng.Next() * 3 ), 0.2, 6, rng ), true, false, false ) };
        var scribbles = 3 + (int)( rng.Next() * 2 );
        for( var k = 0; k < scribbles; k++ )
        {
            var c = Polar( r * ( 0.25 + 0.2 * rng.Next() ), 2.0 * Math.PI * ( k + rng.Next() * 0.5 ) / scribbles );
            var start = rng.Next() * 2.0 * Math.PI;
            var cr = r * 0.16;
            // Six points 0.6 rad apart make a 3 rad arc, a little less than a half circle, around
            // c.
            s.Add( new SymbolStroke( Enumerable.Range( 0, 6 ).Select( j => c + Polar( cr, start + j * 0.6 ) ).ToList(), false, false, true ) );
        }
        return s;
    }

    /// <summary>A hedge glyph: just the lobed body and a small filled eye in the middle.</summary>
    static List<SymbolStroke> Hedge( double r, SiteGeometry.Random rng ) =>
    [
        new SymbolStroke( Lobed( r, 12, 0.12, 3, rng ), true, false, false ),
        new SymbolStroke( Enumerable.Range( 0, 6 ).Select( k => Polar( r * 0.05, 2.0 * Math.PI * k / 6 ) ).ToList(), true, true, true ),
    ];
}
