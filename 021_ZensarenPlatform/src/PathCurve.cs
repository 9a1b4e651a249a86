using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// One piece of a path: a chord between its ends or, given a rise, a circular arc between them.
/// </summary>
public readonly record struct PathCurve( Vec2 Start, Vec2 End, double Rise )
{
    /// <summary>The entity key the curve--and nothing but the curve--is read from.</summary>
    public const string Key = "arc";

    /// <summary>The piece an entity makes of its path.</summary>
    public static PathCurve Of( Entity e ) => new(Start: Joins.Start( e ), End: Joins.End( e ), Rise: e.NumOrNull( Key ) ?? 0);

    /// <summary>The distance between its ends (a circular arc's, not its length).</summary>
    public double Chord => (End - Start).Length;

    /// <summary>Whether it is a circular arc and no chord: its rise and its chord both longer than numeric noise.</summary>
    public bool IsArc => Math.Abs( Rise ) > 1e-6 && Chord > 1e-9;

    private Vec2 ChordDir => (End - Start).Normalized();

    private Vec2 Middle => (Start + End) * 0.5;

    /// <summary>The radius (infinite for a chord).</summary>
    public double Radius
        => !IsArc
            ? double.PositiveInfinity
            : (Chord * Chord / 4 + Rise * Rise) / (2 * Math.Abs( Rise ));

    /// <summary>Its centre.</summary>
    public Vec2 Centre => Middle + ChordDir.Perp * (Rise - Math.Sign( Rise ) * Radius);

    /// <summary>
    /// The angle the arc turns through (<c>4·atan[2h/c]</c>), positive whichever way it bows.
    /// </summary>
    public double Sweep
        => !IsArc ? 0 : 4 * Math.Atan( 2 * Math.Abs( Rise ) / Chord );

    /// <summary>The length along itself (<c>r·sweep</c>).</summary>
    public double Length => IsArc ? Radius * Sweep : Chord;

    private int Sense => Rise > 0 ? -1 : 1;

    private double StartAngle
    {
        get
        {
            var d = Start - Centre;
            return Math.Atan2( d.Y, d.X );
        }
    }

    /// <summary>The point at a length along it.</summary>
    public Vec2 PointAt( double s )
    {
        if( !IsArc ) return Start + ChordDir * s;
        // Before the start the point runs straight back along the start tangent, so a band can
        // reach past the arc's ends.
        if( s < 0 ) return Start + TangentAt( 0 ) * s;
        var len = Length;
        if( s > len ) return End + TangentAt( len ) * (s - len);
        // Arc length turns into angle at s/Radius radians, clockwise for a positive rise (Sense
        // −1) and anticlockwise for a negative one.
        var a = StartAngle + Sense * s / Radius;
        return Centre + new Vec2( Math.Cos( a ), Math.Sin( a ) ) * Radius;
    }

    public Vec2 TangentAt( double s )
    {
        if( !IsArc ) return ChordDir;
        // The clamp keeps the end tangents fixed beyond the ends, matching the straight runs in
        // PointAt.
        var a = StartAngle + Sense * Math.Clamp( s, 0, Length ) / Radius;
        return new Vec2( -Math.Sin( a ), Math.Cos( a ) ) * Sense;
    }

    /// <summary>The point at a length along it and a distance from its centre line (left of travel).</summary>
    public Vec2 At( double s, double y ) => PointAt( s ) + TangentAt( s ).Perp * y;

    /// <summary>Where the point's nearest lies along it: its foot along a chord, its length round the centre of an arc.</summary>
    public double Project( Vec2 p )
    {
        if( !IsArc ) return Vec2.Dot( p - Start, ChordDir );
        var len = Length;
        var r0  = TangentAt( 0 );
        var eo  = Vec2.Dot( p - Start, r0 );
        var r1 = TangentAt( len );
        var ed = Vec2.Dot( p - End, r1 );
        var c   = p - Centre;
        var a   = Sense * (Math.Atan2( c.Y, c.X ) - StartAngle);
        // Wraps the angle into [0, 2π) so it is measured from the start in the arc's own sense.
        a -= 2 * Math.PI * Math.Floor( a / (2 * Math.PI) );
        if( a <= Sweep ) return a * Radius;
        //  … or past an end's tangent (a point the way of whichever end it is nearer to)
        if( a > Sweep + (2 * Math.PI - Sweep) / 2 ) return Math.Min( eo, 0 );
        return len + Math.Max( ed, 0 );
    }

    /// <summary>
    /// The clamp measures to the piece itself, never to its straight extensions.
    /// </summary>
    public double Distance( Vec2 p ) => (PointAt( Math.Clamp( Project( p ), 0, Length ) ) - p).Length;

    /// <summary>The stations between two lengths along it: its ends, and on an arc enough between them to draw it by chords.</summary>
    public List<double> Stations( double s0, double s1 )
    {
        if( !IsArc || s1 - s0 < 1e-12 ) return [ s0, s1 ];
        var res = new List<double> { s0 };
        // Only the part within [0, Length] curves, so only that part is divided; outside it,
        // straight runs need no stations between.
        var lo  = Math.Max( s0, 0.0 );
        var hi  = Math.Min( s1, Length );
        if( hi > lo )
        {
            var n = Chords.Count( Radius, (hi - lo) / Radius );
            for( var i = 0; i <= n; i++ )
            {
                var run = lo + (hi - lo) * i / n;
                // Skips a station that repeats the last one, such as lo when it equals s0.
                if( run - res[ ^1 ] > 1e-9 ) res.Add( run );
            }
        }

        if( s1 - res[ ^1 ] > 1e-9 ) res.Add( s1 );
        return res;
    }

    /// <summary>The axis a band lies along, as the drawing takes one.</summary>
    public Zensaren.Drawing.Hatch.BandAxis BandAxis()
    {
        // Lambdas and local functions in a struct cannot capture this, so a copy is captured
        // instead.
        var c = this;
        if( !IsArc ) return Zensaren.Drawing.Hatch.BandAxis.Straight( Start, End - Start );
        return new Zensaren.Drawing.Hatch.BandAxis( To, c.At );

        (double, double) To( Vec2 p )
        {
            var run = c.Project( p );
            // The inverse of At, giving the length along and the signed offset to the left.
            return (run, Vec2.Dot( p - c.PointAt( run ), c.TangentAt( run ).Perp ));
        }
    }

    /// <summary>One of this curve's lines across a portion of it: a cut or a band's edge.</summary>
    public List<Vec2> Line( double s0, double s1, double y )
    {
        var c = this;
        return Stations( s0, s1 ).Select( s => c.At( s, y ) ).ToList();
    }

    /// <summary>The outline a band stretches along this curve and no further than their ends' lines make.</summary>
    public List<Vec2> Band( Func<double, double> from, Func<double, double> to, double y0, double y1 )
    {
        var res = Line( from( y0 ), to( y0 ), y0 );

        var other = Line( from( y1 ), to( y1 ), y1 );
        // The far edge runs backwards so the two edges join into one closed ring.
        other.Reverse();
        res.AddRange( other );
        // Makes the ring's signed area positive whichever way the arc bows.
        if( Polygon2.SignedArea( res ) < 0 ) res.Reverse();
        return res;
    }

    /// <summary>Each end's limit along it as a function of the distance from its centre line.</summary>
    public (Func<double, double>, Func<double, double>) Ends(
        (Vec2 At, EndCut Cut)? start,
        (Vec2 At, EndCut Cut)? end,
        double yMin,
        double yMax )
    {
        var c   = this;
        var len = Length;
        // A start cut reaches backwards (sign −1) and an end cut forwards (+1).
        return (MakeEdge( start, 0, -1 ), MakeEdge( end, len, 1 ));

        //  how far a cut lies from its joint at a distance: its right value at the bottom, its left at the top
        double CutAt( EndCut cut, double y )
            => yMax - yMin < 1e-12 ? cut.Right : cut.Right + (cut.Left - cut.Right) * (y - yMin) / (yMax - yMin);

        //  the limit of an end's plane
        Func<double, double> MakeEdge( (Vec2 At, EndCut Cut)? joint, double s, int sign )
        {
            if( joint is null ) return _ => s;
            var j     = joint.Value;
            var t     = c.TangentAt( s );
            // The joint's place along the curve, measured along the end tangent.
            var along = s + Vec2.Dot( j.At - c.PointAt( s ), t );
            var p1    = j.At + t * (sign * CutAt( j.Cut, yMin )) + t.Perp * yMin;
            var p2    = j.At + t * (sign * CutAt( j.Cut, yMax )) + t.Perp * yMax;
            var n     = (p2 - p1).Normalized().Perp;
            // The straight estimate is only a first guess; Meet refines it where the curve bends.
            return y => c.Meet( along + sign * CutAt( j.Cut, y ), y, p1, n );
        }
    }

    /// <summary>Where along it, starting from a guess, the line at a distance from its centre line crosses a plane (Newton's steps).</summary>
    private double Meet( double guess, double y, Vec2 p, Vec2 normal )
    {
        //  the step the slope is taken over
        const double Step = 1e-6;
        var          a    = guess;
        for( var i = 0; i < 30; i++ )
        {
            var f = Vec2.Dot( At( a, y ) - p, normal );
            if( Math.Abs( f ) < 1e-12 ) break;
            var g = (Vec2.Dot( At( a + Step, y ) - p, normal ) - f) / Step;
            // A flat slope would divide by zero, so the search stops.
            if( Math.Abs( g ) < 1e-12 ) break;
            a -= f / g;
        }

        // If the steps diverge, the guess is kept.
        return double.IsFinite( a ) ? a : guess;
    }

    /// <summary>The rise of the circular arc through two points that passes the third (the signed sagitta).</summary>
    public static double RiseThrough( Vec2 a, Vec2 b, Vec2 p )
    {
        var  d   = b - a;
        var  len = d.Length;
        if( len < 1e-9 ) return 0;
        var u   = d.Normalized().Perp;
        var mid = (a + b) * 0.5;
        var y   = Vec2.Dot( p - mid, u );
        // A third point in line with the ends gives no arc.
        if( Math.Abs( Vec2.Cross( d, p - a ) ) < 1e-9 * len * Math.Max( 1, (p - a).Length ) ) return 0;
        var x = Vec2.Dot( p - mid, d.Normalized() );
        // k puts the centre at mid + k·u, equally far from a, b and p. With a chord of 4 and p 2
        // off its middle, k = 0, r = 2, and the rise is 2 in size: a half circle.
        var k = (x * x + y * y - len * len / 4) / (2 * y);
        var r = Math.Sqrt( len * len / 4 + k * k );
        return k + Math.Sign( y ) * r;
    }

    /// <summary>A rise checked against its chord: a number, not too far for its ends, and none at all if it is numeric noise.</summary>
    public static double CheckRise( double rise, double chord )
    {
        if( !double.IsFinite( rise ) ) throw new CommandException( "The arc's rise must be a number." );
        // The chord is floored at 1e-3, so even coincident ends allow a small rise.
        if( Math.Abs( rise ) > 10 * Math.Max( chord, 1e-3 ) ) throw new CommandException( "The arc rises too far for its ends." );
        // The 1e-6 threshold matches IsArc, so a rise kept here always makes an arc.
        return Math.Abs( rise ) < 1e-6 ? 0 : rise;
    }
}
