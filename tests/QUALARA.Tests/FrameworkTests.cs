/*
 * Tests the framework classes directly, without running QUALARA. The first case checks
 * CalculateTerranArea against a closed-form scale factor for squares off and on the central
 * meridian. The second checks which ExecuteSQL-family calls swallow SQL errors and which throw,
 * plus rollback and disconnect.
 */
using System;
using System.Data;
using System.IO;
using ESRI.ArcGIS.Geometry;
using KGIS.Framework.AE.GaussCalculate;
using KGIS.Framework.DBOperator;
using NetTopologySuite.Geometries;
using Xunit;

namespace QUALARA.Tests
{
    public class FrameworkTests
    {
        /// <summary>
        /// Builds a closed five-point ring for a 100 m square centred on (x, y), so its plane area
        /// is 10000. The spatial reference is given only by its name.
        /// </summary>
        private static PolygonClass Square(double x, double y, string spatialReference)
        {
            Polygon square = new GeometryFactory().CreatePolygon(new[] { new Coordinate(x - 50, y - 50), new Coordinate(x + 50, y - 50), new Coordinate(x + 50, y + 50), new Coordinate(x - 50, y + 50), new Coordinate(x - 50, y - 50) });
            return new PolygonClass(square, new SpatialReference(spatialReference));
        }

        [Fact]
        public void EllipsoidalAreaMatchesTheProjectionsScaleFactor()
        {
            // a 100 m square 50 km east of the central meridian at 27.1116 N (northing 3000050):
            // the plane area is k^2 times the ellipsoidal one, k = 1 + y^2/2R^2 + y^4/24R^4, R^2 = MN
            double a = 6378137, e2 = 0.0066943800229, b = 27.1116 * Math.PI / 180, w = Math.Sqrt(1 - e2 * Math.Sin(b) * Math.Sin(b));
            // r2 is the product of the meridian radius M and the prime vertical radius N at
            // latitude b. For these values k² is about 1.0000617, so the expected area is about
            // 9999.38.
            double r2 = a * (1 - e2) / (w * w * w) * a / w, y = 50000;
            double k = 1 + y * y / (2 * r2) + Math.Pow(y, 4) / (24 * r2 * r2);
            ICoordinate coordinate = CoordinateFactory.CreateCoordinate(Spheroid.CGCS2000);
            Assert.Equal(10000 / (k * k), coordinate.CalculateTerranArea(Square(550000, 3000050, "CGCS2000_3_Degree_GK_CM_114E")), 2);
            // The easting carries the zone prefix 38, and the reference name gives a zone number,
            // not a CM_ value. The expected area is the same as in the previous assert.
            Assert.Equal(10000 / (k * k), coordinate.CalculateTerranArea(Square(38550000, 3000050, "CGCS2000_3_Degree_GK_Zone_38")), 2);
            // At an easting of 500000 the square sits on the central meridian, so no scale applies
            // and the area must be 10000 to two places.
            Assert.Equal(10000, CoordinateFactory.CreateCoordinate().CalculateTerranArea(Square(500000, 3000050, "CGCS2000_3_Degree_GK_CM_114E")), 2);
        }

        [Fact]
        public void SQLiteHelperSwallowsOrThrowsAsItsCallersRelyOn()
        {
            string file = Path.Combine(Path.GetTempPath(), "qualara-helper.sqlite");
            // The file is deleted first so each run starts with no tables. SQLite creates the
            // missing file when the connection opens.
            File.Delete(file);
            IRDBHelper helper = RDBFactory.CreateDbHelper("Data Source=" + file, DatabaseType.SQLite);
            // The same failing statement gives -1 through ExecuteSQL but an exception through
            // ExecuteNonQueryWithException.
            Assert.Equal(-1, helper.ExecuteSQL("DROP TABLE Missing"));
            Assert.ThrowsAny<Exception>(() => helper.ExecuteNonQueryWithException("DROP TABLE Missing", CommandType.Text));
            helper.ExecuteSQL("CREATE TABLE T (A INTEGER)");
            helper.BeginTransaction();
            helper.ExecuteNonQueryWithException("INSERT INTO T VALUES (1)", CommandType.Text);
            // The insert ran inside the transaction, so after Rollback the table must read back
            // empty.
            helper.Rollback();
            Assert.Empty(helper.ExecuteDatatable("T", "SELECT * FROM T", true).Rows);
            // With pIsThrow set, the SQLiteException itself must reach the caller; without it the
            // next call gives null.
            Assert.Throws<System.Data.SQLite.SQLiteException>(() => helper.ExecuteDatatable("T", "SELECT * FROM Missing", true));
            Assert.Null(helper.ExecuteDatatable("T", "SELECT * FROM Missing"));
            helper.DisConnect();
            Assert.Equal(KGIS.Framework.DBOperator.ConnectionState.Closed, helper.State);
        }
    }
}
