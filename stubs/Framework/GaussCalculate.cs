// Working replacement of the outside framework's KGIS.Framework.AE.GaussCalculate (ellipsoidal area of
// Gauss-Krueger polygons), written from its callers.
namespace KGIS.Framework.AE.GaussCalculate
{
    using System;
    using System.Text.RegularExpressions;
    using NetTopologySuite.Geometries;

    public enum Spheroid
    {
        CGCS2000,
        WGS1984,
        Xian1980,
        Beijing1954
    }

    public interface ICoordinate
    {
        double CalculateTerranArea(ESRI.ArcGIS.Geometry.IGeometry geometry);
    }

    public static class CoordinateFactory
    {
        public static ICoordinate CreateCoordinate(Spheroid spheroid = Spheroid.CGCS2000)
        {
            switch (spheroid)
            {
                case Spheroid.WGS1984:
                    return new GaussCoordinate(6378137.0, 1.0 / 298.257223563);
                case Spheroid.Xian1980:
                    return new GaussCoordinate(6378140.0, 1.0 / 298.257);
                case Spheroid.Beijing1954:
                    return new GaussCoordinate(6378245.0, 1.0 / 298.3);
                default:
                    return new GaussCoordinate(6378137.0, 1.0 / 298.257222101);
            }
        }
    }

    /// <summary>
    /// Inverse Gauss-Krueger projection of every vertex to geodetic B, L, then the area of each ring on the
    /// ellipsoid from the exact zone area F(B) between the equator and latitude B per radian of longitude.
    /// </summary>
    internal class GaussCoordinate : ICoordinate
    {
        private readonly double a, e2, e, ep2, b, n;

        public GaussCoordinate(double semiMajor, double flattening)
        {
            a = semiMajor;
            e2 = flattening * (2 - flattening);
            e = Math.Sqrt(e2);
            ep2 = e2 / (1 - e2);
            b = a * (1 - flattening);
            n = flattening / (2 - flattening);
        }

        public double CalculateTerranArea(ESRI.ArcGIS.Geometry.IGeometry geometry)
        {
            ESRI.ArcGIS.Geometry.PolygonClass polygon = geometry as ESRI.ArcGIS.Geometry.PolygonClass;
            Geometry geo = polygon == null ? null : polygon.Geometry;
            if (geo == null || geo.IsEmpty)
            {
                return 0;
            }
            string name = geometry.SpatialReference == null ? null : geometry.SpatialReference.Name;
            name = (name ?? string.Empty).ToUpperInvariant();
            bool threeDegree = name.Contains("3_DEGREE");
            double cm = double.NaN;
            Match m = Regex.Match(name, @"CM_(\d+(?:\.\d+)?)E");
            if (m.Success)
            {
                cm = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if ((m = Regex.Match(name, @"ZONE_(\d+)")).Success)
            {
                cm = ZoneMeridian(int.Parse(m.Groups[1].Value), threeDegree);
            }
            return GeometryArea(geo, cm, threeDegree);
        }

        private double GeometryArea(Geometry geo, double cm, bool threeDegree)
        {
            Polygon polygon = geo as Polygon;
            if (polygon == null)
            {
                double sum = 0;
                if (geo is GeometryCollection)
                {
                    for (int i = 0; i < geo.NumGeometries; i++)
                    {
                        sum += GeometryArea(geo.GetGeometryN(i), cm, threeDegree);
                    }
                }
                return sum;
            }
            if (polygon.IsEmpty)
            {
                return 0;
            }
            double area = Math.Abs(RingArea(polygon.ExteriorRing.Coordinates, cm, threeDegree));
            for (int i = 0; i < polygon.NumInteriorRings; i++)
            {
                area -= Math.Abs(RingArea(polygon.GetInteriorRingN(i).Coordinates, cm, threeDegree));
            }
            return area;
        }

        private static double ZoneMeridian(int zone, bool threeDegree)
        {
            return threeDegree ? 3.0 * zone : 6.0 * zone - 3.0;
        }

        // Signed area of one ring: sum over edges of (L2 - L1) * (F(Bm) - F(Bref)).
        private double RingArea(Coordinate[] coords, double cm, bool threeDegree)
        {
            int count = coords.Length;
            if (count < 3)
            {
                return 0;
            }
            double[] lat = new double[count];
            double[] lon = new double[count];
            for (int i = 0; i < count; i++)
            {
                double easting = coords[i].X;
                double meridian = cm;
                if (easting >= 1000000.0)
                {
                    double zone = Math.Floor(easting / 1000000.0);
                    easting -= zone * 1000000.0;
                    if (double.IsNaN(meridian))
                    {
                        meridian = ZoneMeridian((int)zone, threeDegree);
                    }
                }
                InverseGauss(coords[i].Y, easting - 500000.0, out lat[i], out lon[i]);
                lon[i] += (double.IsNaN(meridian) ? 0.0 : meridian) * Math.PI / 180.0;
            }
            double fRef = ZoneArea(lat[0]);
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                sum += (lon[j] - lon[i]) * (ZoneArea((lat[i] + lat[j]) / 2.0) - fRef);
            }
            return sum;
        }

        // F(B) = b^2/2 * ( sinB/(1 - e^2 sin^2 B) + 1/(2e) * ln((1 + e sinB)/(1 - e sinB)) ).
        private double ZoneArea(double lat)
        {
            double s = Math.Sin(lat);
            return b * b / 2.0 * (s / (1 - e2 * s * s) + Math.Log((1 + e * s) / (1 - e * s)) / (2 * e));
        }

        // Meridian arc length from the equator (Helmert's series in the third flattening n).
        private double MeridianArc(double lat)
        {
            double n2 = n * n, n3 = n2 * n, n4 = n3 * n;
            return a / (1 + n) * ((1 + n2 / 4 + n4 / 64) * lat
                - 1.5 * (n - n3 / 8) * Math.Sin(2 * lat)
                + 15.0 / 16.0 * (n2 - n4 / 4) * Math.Sin(4 * lat)
                - 35.0 / 48.0 * n3 * Math.Sin(6 * lat)
                + 315.0 / 512.0 * n4 * Math.Sin(8 * lat));
        }

        // Inverse Gauss-Krueger: x = northing, y = easting minus false easting; lon relative to the meridian.
        private void InverseGauss(double x, double y, out double lat, out double lon)
        {
            double bf = x / a;
            for (int k = 0; k < 50; k++)
            {
                double sb = Math.Sin(bf);
                double w = 1 - e2 * sb * sb;
                double step = (x - MeridianArc(bf)) / (a * (1 - e2) / (w * Math.Sqrt(w)));
                bf += step;
                if (Math.Abs(step) < 1e-12)
                {
                    break;
                }
            }
            double sf = Math.Sin(bf), cf = Math.Cos(bf);
            double wf = 1 - e2 * sf * sf;
            double nf = a / Math.Sqrt(wf);
            double mf = a * (1 - e2) / (wf * Math.Sqrt(wf));
            double t = Math.Tan(bf), t2 = t * t, t4 = t2 * t2;
            double eta2 = ep2 * cf * cf;
            double y2 = y * y;
            lat = bf - t * y2 / (2 * mf * nf)
                + t * y2 * y2 / (24 * mf * Math.Pow(nf, 3)) * (5 + 3 * t2 + eta2 - 9 * eta2 * t2)
                - t * y2 * y2 * y2 / (720 * mf * Math.Pow(nf, 5)) * (61 + 90 * t2 + 45 * t4);
            lon = y / (nf * cf)
                - y * y2 / (6 * Math.Pow(nf, 3) * cf) * (1 + 2 * t2 + eta2)
                + y * y2 * y2 / (120 * Math.Pow(nf, 5) * cf) * (5 + 28 * t2 + 24 * t4 + 6 * eta2 + 8 * eta2 * t2);
        }
    }
}
