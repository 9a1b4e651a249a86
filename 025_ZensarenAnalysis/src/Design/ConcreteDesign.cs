/*
 * Sizes reinforced-concrete members. ConcreteValues turns characteristic strengths in Pa and
 * partial factors into design strengths in kPa, stress-block factors and the limit K'.
 * ConcreteDesign uses them for bending steel, minimum steel, shear and links, span-depth limits,
 * column moment capacity under axial load, and Wood–Armer slab moments. With forces in kN and
 * lengths in m, steel areas come out in m².
 */
using System;
using Zensaren.Geometry;
using static System.Math;

namespace Zensaren.Analysis.Design;

public sealed record ConcreteValues(
  double Fck, double Fyk = 500e6, double Cover = 0.030, double Bar = 0.016,
  double Stirrup = 0.008, double GammaC = 1.5, double GammaS = 1.15, double AlphaCc = 1.0)
{
  public const double Es = 200e9;
  public const double XuMax = 0.45;
  public double Fcd => AlphaCc * Fck / GammaC / 1000;
  public double Fyd => Fyk / GammaS / 1000;
  public double FckMpa => Fck / 1e6;
  public double FykMpa => Fyk / 1e6;

  public double Fctm => FckMpa <= 50 ? 0.3 * Pow(FckMpa, 2.0 / 3.0) : 2.12 * Log(1 + (FckMpa + 8) / 10);
  public double Edge => Cover + Stirrup + Bar / 2;
  public double EpsYd => Fyd * 1000 / Es;
  public double Lambda => FckMpa <= 50 ? 0.8 : 0.8 - (FckMpa - 50) / 400;
  public double Eta => FckMpa <= 50 ? 1.0 : 1.0 - (FckMpa - 50) / 200;
  public double BlockRatio => Eta * AlphaCc / GammaC;
  /// <summary>
  /// This is the limit on K at the neutral-axis ratio XuMax. For Fck = 30e6 it is 0.667 × 0.36 ×
  /// 0.82 ≈ 0.197.
  /// </summary>
  public double KPrime => BlockRatio * Lambda * XuMax * (1 - Lambda * XuMax / 2);

  /// <summary>
  /// Solves stress-block equilibrium for z, capped at 0.95d. For k = 0.1 and Fck = 30e6 it gives
  /// about 0.918d, and the inner Max keeps the root real.
  /// </summary>
  public double LeverArm(double k, double d) =>
    Min(0.95 * d, d * (0.5 + Sqrt(Max(0.0, 0.25 - k / (2.0 * BlockRatio)))));
}

public static class ConcreteDesign
{
  public const string Norm = "SR EN 1992-1-1";

  public static (double AsTotal, double AsCompression, double K, double Z) Bending(
    double m, double b, double d, double d2, ConcreteValues c)
  {
    if(m <= 0) return (0, 0, 0, 0.95 * d);
    double fckKpa = c.Fck / 1000;
    double k = m / (b * d * d * fckKpa);
    double fyd = c.Fyd;
    if(k <= c.KPrime)
    {
      double z = c.LeverArm(k, d);
      return (m / (fyd * z), 0, k, z);
    }
    double zLim = c.LeverArm(c.KPrime, d);
    // Moment above the K' level is carried by a couple between steel at depth d2 and tension
    // steel, so asc is also added to AsTotal.
    double asc = (k - c.KPrime) * fckKpa * b * d * d / (fyd * (d - d2));
    return (c.KPrime * fckKpa * b * d * d / (fyd * zLim) + asc, asc, k, zLim);
  }

  public static double MinAs(double b, double d, ConcreteValues c) =>
    Max(0.26 * c.Fctm / c.FykMpa, 0.0013) * b * d;

  public static (double VRdc, double K, double VMin) VRdc(double bw, double d, double asl, ConcreteValues c)
  {
    // The size factor takes d in metres and is capped at 2, and rho1 is capped at 0.02.
    // Multiplying MPa by m² and 1000 yields kN.
    double k = Min(2.0, 1 + Sqrt(0.200 / d));
    double rho1 = Min(0.02, asl / (bw * d));
    double fck = c.FckMpa;
    double cRd = 0.18 / c.GammaC;
    double vMin = 0.035 * Pow(k, 1.5) * Sqrt(fck);
    double v = cRd * k * Pow(100 * rho1 * fck, 1.0 / 3.0);
    return (Max(v, vMin) * bw * d * 1000, k, vMin);
  }

  public static (double AswS, double Cot, double VRdMax, double MinimumAswS)? Stirrups(
    double vEd, double bw, double d, ConcreteValues c)
  {
    double z = 0.9 * d;
    double swMax = 0.08 * Sqrt(c.FckMpa) / c.FykMpa * bw;
    double VMax(double cot) => VRdMax(bw, d, cot, c);
    if(vEd > VMax(1.0)) return null;
    double cot;
    if(vEd <= VMax(2.5)) cot = 2.5;
    else
    {
      // VRdMax(cot) = 2·VRdMax(1)/(cot + 1/cot), so q is the needed cot + 1/cot, and the larger
      // root of cot² − q·cot + 1 = 0 is the flattest strut whose capacity equals vEd.
      double q = VRdMax(bw, d, 1.0, c) * 2 / vEd;
      cot = (q + Sqrt(Max(0, q * q - 4))) / 2;
      cot = Math.Clamp(cot, 1.0, 2.5);
    }
    double fywd = c.Fyd;
    return (Max(swMax, vEd / (z * fywd * cot)), cot, VMax(cot), swMax);
  }

  public static double Nu1(ConcreteValues c) => 0.6 * (1 - c.FckMpa / 250);

  public static double VRdMax(double bw, double d, double cotTheta, ConcreteValues c) =>
    bw * 0.9 * d * Nu1(c) * c.Fcd / (cotTheta + 1 / cotTheta);

  public static double SpanDepth(double rho, double rho2, double fckMpa, double k)
  {
    double rho0 = Sqrt(fckMpa) * 1e-3;
    rho = Max(rho, 1e-6);
    double s = Sqrt(fckMpa);
    return rho <= rho0
      ? k * (11 + 1.5 * s * rho0 / rho + 3.2 * s * Pow(rho0 / rho - 1, 1.5))
      : k * (11 + 1.5 * s * rho0 / Max(1e-9, rho - rho2) + s / 12 * Sqrt(rho2 / rho0));
  }

  public static double? MomentResistance(double n, double b, double h, double d2, double asTotal, ConcreteValues c)
  {
    double fcd = c.Fcd, fyd = c.Fyd, es = ConcreteValues.Es / 1000, half = asTotal / 2.0;
    // Compression is positive, and an n beyond the squash or full-tension force returns null.
    double top0 = b * h * fcd + asTotal * Min(fyd, 0.002 * es);
    double bot0 = -asTotal * fyd;
    if(n >= top0 || n <= bot0) return null;
    (double N, double M) Mn(double x)
    {
      double xEff = Min(c.Lambda * x, h);
      double cc = xEff * b * c.Eta * fcd;
      // The top-fibre strain is 0.0035 while x ≤ h. Beyond that the profile pivots on 0.002 at
      // 3h/7 from the top.
      double Strain(double y) => x <= h ? 0.0035 * (x - y) / x : (0.0020 * (x - y)) / (x - 3.0 * h / 7.0);
      double Cone(double e) => fyd > es * Abs(e) ? Sign(e) * es * Abs(e) : Sign(e) * fyd;
      double e2 = Strain(d2), e1 = Strain(h - d2);
      double s1 = Cone(e2), s2 = Cone(e1);
      double nRd = cc + half * s1 + half * s2;
      double mRd = cc * (h / 2 - xEff / 2) + half * s1 * (h / 2 - d2) - half * s2 * (h / 2 - d2);
      return (nRd, mRd);
    }

    // A geometric bisection on x raises lo while the section force is below n. It stops after 200
    // steps or when hi/lo is within 1e-12 of one.
    double lo = 1e-6, hi = 1000;
    if(Mn(lo).N > n) return Max(0, Mn(lo).M);
    for(int i = 0; i < 200; i++)
    {
      double mid = Sqrt(lo * hi);
      if(Mn(mid).N < n) lo = mid; else hi = mid;
      if(hi / lo < 1 + 1e-12) break;
    }
    return Max(0, Mn(Sqrt(lo * hi)).M);
  }

  public static double BiaxialA(double ratio) => Checks.Interp(new[]{(0.1,1.0),(0.7,1.5),(1.0,2.0)}, ratio);

  public static (double Top, double Bottom, double RightNeg, double LeftNeg) WoodArmer(double mx, double my, double mxy)
  {
    double t = Abs(mxy);
    double mxTop = mx + t, myTop = my + t;
    // Top moments add |mxy|. If one turns negative it becomes zero and the other adds mxy²/|m|
    // instead, so mx = 10, my = −20, mxy = 5 gives 11.25 and 0. The bottom face mirrors this.
    if(mxTop < 0) { mxTop = 0; myTop = Abs(mx) > 1e-12 ? my + Abs(mxy * mxy / mx) : my + t; }
    else if(myTop < 0) { myTop = 0; mxTop = Abs(my) > 1e-12 ? mx + Abs(mxy * mxy / my) : mx + t; }
    double mxBot = mx - t, myBot = my - t;
    if(mxBot > 0) { mxBot = 0; myBot = Abs(mx) > 1e-12 ? my - Abs(mxy * mxy / mx) : my - t; }
    else if(myBot > 0) { myBot = 0; mxBot = Abs(my) > 1e-12 ? mx - Abs(mxy * mxy / my) : mx - t; }
    return (Max(0, mxTop), Max(0, myTop), Max(0, -mxBot), Max(0, -myBot));
  }
}
