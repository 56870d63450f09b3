/*
 * Builds a throwaway project on disk for QUALARA. Each .gdb folder holds a gdb.sqlite whose
 * GDB_META table registers feature classes kept as plain SQLite tables with WKT shapes. The
 * project also gets a GDLX config XML, a BGTJ.sqlite dictionary and a serialized ProjectInfo. The
 * constructor deletes and rebuilds the named directory, so every test gets a fresh copy, and the
 * assembly attribute turns off parallel tests. Argument and Exe then drive QUALARA's Program.Exe
 * by reflection with the console captured, while Sql, Scalar and Rows let tests seed or read the
 * databases.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KGIS.Framework.Utils;
using Kingo.PluginServiceInterface;
using Kingo.PluginServiceInterface.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUALARA.Tests
{
    /// <summary>
    /// A small county project written with plain SQL (CGCS2000 Gauss-Krueger, 100 m parcels in a row from
    /// x 500000): baseline A B C D, change parcels A1 A2 (A split), B' (land class), C' (other ZLDWDM),
    /// D' (drawn unchanged), slope grade 2 everywhere, village land 203 over B's west half, 202 over C's east half.
    /// </summary>
    internal class TestProject
    {
        internal const string Code = "420100";
        internal const string Unit1 = "4201001010010000000";
        internal const string Unit2 = "4201001010020000000";
        /// <summary>
        /// Columns shared by the baseline, change and result parcel tables. Each table appends its
        /// own extra columns to this list.
        /// </summary>
        private const string DltbFields = "BSM TEXT, TBBH TEXT, ZLDWDM TEXT, ZLDWMC TEXT, QSDWDM TEXT, QSDWMC TEXT, DLBM TEXT, DLMC TEXT, QSXZ TEXT, KCDLBM TEXT, KCXS REAL, GDLX TEXT, GDPDJB TEXT, XZDWKD REAL, TBXHDM TEXT, TBXHMC TEXT, ZZSXDM TEXT, ZZSXMC TEXT, GDDB INTEGER, FRDBS TEXT, CZCSXM TEXT, MSSM TEXT, HDMC TEXT, BZ TEXT";
        /// <summary>
        /// Columns of the process table DLTBGXGC, pairing BGQ-prefixed and BGH-prefixed copies of
        /// the same attributes, with TBBGMJ holding a piece's area.
        /// </summary>
        private const string GxgcFields = "BGQTBBSM TEXT, BGQTBBH TEXT, BGQDLBM TEXT, BGQQSXZ TEXT, BGQZLDWDM TEXT, BGQGDLX TEXT, BGQGDPDJB TEXT, BGQTBXHDM TEXT, BGQZZSXDM TEXT, BGQCZCSXM TEXT, BGQMSSM TEXT, BGHTBBSM TEXT, BGHTBBH TEXT, BGHDLBM TEXT, BGHDLMC TEXT, BGHQSXZ TEXT, BGHZLDWDM TEXT, BGHGDLX TEXT, BGHGDPDJB TEXT, BGHTBXHDM TEXT, BGHZZSXDM TEXT, BGHCZCSXM TEXT, BGHMSSM TEXT, XZQTZLX TEXT, BGXW TEXT, TBBGMJ REAL, XMMC TEXT, XMBH TEXT, DKMC TEXT";
        /// <summary>
        /// Paths to the four .gdb folders and the project file. All of them are set once, in the
        /// constructor.
        /// </summary>
        internal readonly string Dir, Jck, Bg, Zl, Nm, ProjectFile;

        internal TestProject(string name)
        {
            Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects", name);
            // Without this delete, a second run would fail in FeatureClass: CREATE TABLE hits an
            // existing table, and GDB_META rejects a duplicate primary key.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Jck = Gdb("JCK");
            Bg = Gdb("BG");
            Zl = Gdb("ZL");
            Nm = Gdb("NM");

            // Column order for the baseline inserts below. Each Insert passes its values in this
            // order, after the shape.
            const string cols = "BSM, TBBH, ZLDWDM, ZLDWMC, QSDWDM, QSDWMC, DLBM, DLMC, QSXZ, CZCSXM, TBMJ";
            FeatureClass(Jck, "DLTB", DltbFields + ", TBMJ REAL");
            // Each parcel is 100 m by 100 m, so its TBMJ is 10000 m². Only parcel 3 has CZCSXM
            // set, to 202.
            Insert(Jck, "DLTB", 0, 100, cols, Bsm(1), "1", Unit1, "一村", Unit1, "一村", "0101", "水田", "30", "", 10000.0);
            Insert(Jck, "DLTB", 100, 200, cols, Bsm(2), "2", Unit1, "一村", Unit1, "一村", "0301", "乔木林地", "30", "", 10000.0);
            Insert(Jck, "DLTB", 200, 300, cols, Bsm(3), "3", Unit1, "一村", Unit1, "一村", "0301", "乔木林地", "30", "202", 10000.0);
            Insert(Jck, "DLTB", 300, 400, cols, Bsm(4), "4", Unit1, "一村", Unit1, "一村", "0301", "乔木林地", "30", "", 10000.0);
            FeatureClass(Jck, "PDT", "PDJB TEXT");
            // A single slope polygon covers x 0..400, that is, all four parcels.
            Insert(Jck, "PDT", 0, 400, "PDJB", "2");
            FeatureClass(Jck, "CZCDYD", "CZCLX TEXT");
            // The 203 piece spans x 100..150, the west half of parcel 2, and the 202 piece spans x
            // 250..300, the east half of parcel 3.
            Insert(Jck, "CZCDYD", 100, 150, "CZCLX", "203");
            Insert(Jck, "CZCDYD", 250, 300, "CZCLX", "202");

            FeatureClass(Bg, "DLTBBG", DltbFields + ", XZQTZLX TEXT, XMMC TEXT, XMBH TEXT, DKMC TEXT");
            // Parcel 1 is split at x 50. Only the east half, 5000 m² or 0.5 ha, changes from 0101
            // to 0201.
            Insert(Bg, "DLTBBG", 0, 50, "DLBM, XMMC", "0101", "项目甲");
            Insert(Bg, "DLTBBG", 50, 100, "DLBM, XMMC", "0201", "项目甲");
            Insert(Bg, "DLTBBG", 100, 200, "DLBM, XMMC", "0201", "项目乙");
            // Keeps parcel 3's 0301 and 202 but moves it to Unit2 and 二村.
            Insert(Bg, "DLTBBG", 200, 300, "DLBM, CZCSXM, ZLDWDM, ZLDWMC", "0301", "202", Unit2, "二村");
            Insert(Bg, "DLTBBG", 300, 400, "DLBM, DLMC", "0301", "乔木林地");

            // The output tables are created empty here, with the columns QUALARA writes.
            FeatureClass(Zl, "DLTBGX", DltbFields + ", TBMJ REAL, GXSJ DATE, ONLYZLBG TEXT");
            FeatureClass(Zl, "DLTBGXGC", GxgcFields);
            FeatureClass(Zl, "PDTGX", "PDJB TEXT");
            FeatureClass(Nm, "DLTB_NMK", DltbFields + ", TBMJ REAL, XZQDM TEXT");

            // Lookup rows keyed by GDLX and GDPDJB, each carrying a KCDLXS value.
            File.WriteAllText(Path.Combine(Dir, "BG_GDLXConfig.xml"), "<GDLXConfig><Item GDLX=\"TT\" GDPDJB=\"2\" GDPDJBMC=\"2级\" KCDLXS=\"0.05\" /><Item GDLX=\"PD\" GDPDJB=\"2\" GDPDJBMC=\"2级\" KCDLXS=\"0.08\" /><Item GDLX=\"TT\" GDPDJB=\"3\" GDPDJBMC=\"3级\" KCDLXS=\"0.123456\" /></GDLXConfig>");
            // Dictionary rows grouped by OWNERDIC: land class codes with their names under '2',
            // and one row each under '31' and '32'.
            Sql(Path.Combine(Dir, "BGTJ.sqlite"), "CREATE TABLE Sys_DicDetail (OWNERDIC TEXT, CODE TEXT, NAME TEXT)",
                "INSERT INTO Sys_DicDetail VALUES ('2','0101','水田'),('2','0201','果园'),('2','0301','乔木林地'),('31','HDGD','河道耕地'),('32','LS','粮食作物')");

            // Written last, once every database it points to exists.
            ProjectFile = Path.Combine(Dir, "project.xml");
            File.WriteAllText(ProjectFile, SerializeAPI.SerializeToXML(new ProjectInfo
            {
                ProjDir = Dir, CODE = Code, JCKPath = Jck, BGDatabase = Bg, ZLDatabase = Zl, NMDatabase = Nm, ProjType = EnumProjType.城镇村
            }));
        }

        internal static string Bsm(int serial)
        {
            // Code, then a fixed segment, then the serial padded to 8 digits. For example, Bsm(2)
            // gives "420100" + "2110" + "00000002".
            return Code + "2110" + serial.ToString().PadLeft(8, '0');
        }

        private string Gdb(string name)
        {
            // Only the folder is created here. The first Sql call on gdb.sqlite creates the
            // database file inside it.
            string path = Path.Combine(Dir, name + ".gdb");
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void Sql(string dbFile, params string[] statements)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                // Each statement runs on its own with no transaction, so a statement that fails
                // leaves the earlier ones applied.
                foreach (string sql in statements) new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }

        internal static object Scalar(string dbFile, string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                // Returns the first column of the first row. COUNT(*) comes back as a long, which
                // is why tests compare it with 0L or 1000L.
                return new SQLiteCommand(sql, connection).ExecuteScalar();
            }
        }

        internal static List<object[]> Rows(string dbFile, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                using (SQLiteDataReader reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // GetValues fills the array with raw values, so TEXT comes back as string
                        // and REAL as double, matching the casts in the tests.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        internal static string GdbFile(string gdb)
        {
            return Path.Combine(gdb, "gdb.sqlite");
        }

        internal static void FeatureClass(string gdb, string name, string fields)
        {
            // GDB_META is created on first use. Each call registers the class under a fixed
            // spatial reference name and then creates its table with OBJECTID, a text SHAPE, the
            // length and area columns and the given fields.
            Sql(GdbFile(gdb), "CREATE TABLE IF NOT EXISTS GDB_META (NAME TEXT PRIMARY KEY COLLATE NOCASE, SRNAME TEXT, ALIAS TEXT)",
                "INSERT INTO GDB_META VALUES ('" + name + "', 'CGCS2000_3_Degree_GK_CM_114E', '" + name + "')",
                "CREATE TABLE " + name + " (OBJECTID INTEGER PRIMARY KEY, SHAPE TEXT, SHAPE_Length REAL, SHAPE_Area REAL, " + fields + ")");
        }

        /// <summary>Inserts a 100 m high rectangle from x 500000 + x0 to 500000 + x1 (northing 3000000 to 3000100).</summary>
        internal static void Insert(string gdb, string name, double x0, double x1, string columns, params object[] values)
        {
            double a = 500000 + x0, b = 500000 + x1;
            // Example: x0 100 and x1 200 give POLYGON ((500100 3000000, 500200 3000000, 500200
            // 3000100, 500100 3000100, 500100 3000000)), a 10000 m² square.
            string wkt = string.Format("POLYGON (({0} 3000000, {1} 3000000, {1} 3000100, {0} 3000100, {0} 3000000))", a, b);
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + GdbFile(gdb)))
            {
                connection.Open();
                // Builds one ? for the shape plus one per value. The columns string and the values
                // must match in count and order.
                SQLiteCommand command = new SQLiteCommand("INSERT INTO " + name + " (SHAPE, " + columns + ") VALUES (?" + string.Concat(values.Select(v => ", ?")) + ")", connection);
                // The WKT is bound first because SHAPE comes first in the column list.
                foreach (object value in new object[] { wkt }.Concat(values)) command.Parameters.Add(new SQLiteParameter { Value = value });
                command.ExecuteNonQuery();
            }
        }

        /// <summary>QUALARA's argument for this project: Base64 of the UTF-8 XML of an IDGParameter.</summary>
        internal string Argument(bool exeDLTB, bool exeZLHZ)
        {
            // Only the project path and the two flags are set; every other IDGParameter member
            // keeps its default.
            return Base64(new IDGParameter { StrProjInfo = ProjectFile, ExeDLTB = exeDLTB, ExeZLHZ = exeZLHZ });
        }

        internal static string Base64(object parameter)
        {
            // Takes any object, so tests can also encode parameters that point at a missing file
            // or at a file that is not a project.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(SerializeAPI.SerializeToXML(parameter)));
        }

        /// <summary>Runs QUALARA's Exe (behind the licence check) in this process; returns what it printed.</summary>
        internal static string Exe(string argument)
        {
            // Any relative path the run uses then resolves against the test output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The current writer is kept and restored in finally, so the runner's console comes
            // back even if Exe throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Program and its static Exe are not public, so they are found through GPHelper's
                // assembly. An exception thrown inside Exe reaches the caller wrapped in
                // TargetInvocationException.
                typeof(QUALARA.GPHelper).Assembly.GetType("QUALARA.Program").GetMethod("Exe", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { argument });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
