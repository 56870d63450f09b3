/*
 * Checks GPHelper three ways. It runs Union and Identity overlays in the test process on two small
 * feature classes and reads the output classes back with SQL. It makes each custom toolbox tool
 * fail and checks the exception text. It starts GPHelper.exe under mono with bad arguments and
 * reads its last printed line.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ESRI.ArcGIS.Carto;
using KGIS.Framework.AE;
using KGIS.Framework.AE.GPHelper;
using Xunit;

namespace QUALARA.Tests
{
    public class GPHelperTests
    {
        /// <summary>
        /// Deletes and rebuilds a.gdb on every call, so each test starts from the same two classes,
        /// A and B. Each has one feature with a NAME value. The union asserts show each feature
        /// covers 10000, half of it shared with the other.
        /// </summary>
        private static string Gdb()
        {
            string gdb = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "projects", "gp", "a.gdb");
            if (Directory.Exists(gdb)) Directory.Delete(gdb, true);
            Directory.CreateDirectory(gdb);
            TestProject.FeatureClass(gdb, "A", "NAME TEXT");
            TestProject.Insert(gdb, "A", 0, 100, "NAME", "a");
            TestProject.FeatureClass(gdb, "B", "NAME TEXT");
            TestProject.Insert(gdb, "B", 50, 150, "NAME", "b");
            return gdb;
        }

        private static IFeatureLayer Layer(string gdb, string name)
        {
            // The layer is opened through WorkspaceAPI as a FileGDB feature class and named after
            // that class.
            return new FeatureLayerClass { FeatureClass = new WorkspaceAPI(gdb, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB).OpenFeatureClass(name).FeatureClass, Name = name };
        }

        private static string RunGPHelper(string argument)
        {
            // Runs GPHelper.exe under mono from the test's base directory with standard output
            // redirected.
            ProcessStartInfo start = new ProcessStartInfo("mono", "GPHelper.exe " + argument) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory };
            using (Process process = Process.Start(start))
            {
                // ReadToEnd runs before WaitForExit so a full output pipe cannot block the child.
                // Trim drops the trailing newline, and only the text after the last '\n' is
                // returned, or the whole text when there is one line.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output.Substring(output.LastIndexOf('\n') + 1);
            }
        }

        [Fact]
        public void OverlayRunsInGPHelperAndTheOutputLayerIsReopened()
        {
            string gdb = Gdb();
            // Relative paths used during the overlay resolve against this directory.
            System.Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            IFeatureLayer union = null;
            // The output path joins the gdb folder and the class name AB with a backslash. The
            // call sets union through the ref argument.
            GPHelper.Instance.ExeGPForProces(new GPParamClass { FirstFeatureLayer = Layer(gdb, "A"), SecondFeatureLayer = Layer(gdb, "B"), OutFeatureClassPath = gdb + "\\AB", GPType = EnumGPType.Union }, ref union);
            Assert.Equal(3, union.FeatureClass.FeatureCount(null));
            List<object[]> pieces = TestProject.Rows(TestProject.GdbFile(gdb), "SELECT FID_A, NAME, FID_B, NAME_1, SHAPE_Area, SHAPE_Area_1 FROM AB ORDER BY FID_A, FID_B");
            // Ordering by FID_A then FID_B puts the B-only piece first, because the missing side's
            // FID is -1. B's NAME appears as NAME_1, and SHAPE_Area_1 carries B's full 10000
            // wherever B is present.
            Assert.Equal(new object[] { -1L, System.DBNull.Value, 1L, "b", 5000.0, 10000.0 }, pieces[0]);
            Assert.Equal(new object[] { 1L, "a", -1L, System.DBNull.Value, 5000.0, System.DBNull.Value }, pieces[1]);
            Assert.Equal(new object[] { 1L, "a", 1L, "b", 5000.0, 10000.0 }, pieces[2]);

            IFeatureLayer identity = null;
            GPHelper.Instance.ExeGPForProces(new GPParamClass { FirstFeatureLayer = Layer(gdb, "A"), SecondFeatureLayer = Layer(gdb, "B"), OutFeatureClassPath = gdb + "\\AI", GPType = EnumGPType.Identity }, ref identity);
            List<object[]> identityPieces = TestProject.Rows(TestProject.GdbFile(gdb), "SELECT FID_A, OLDOBJECTID, FID_B FROM AI ORDER BY FID_B");
            // Identity keeps only A's extent: two pieces, both from A's feature 1, one outside B
            // (FID_B -1) and one inside it.
            Assert.Equal(new[] { new object[] { 1L, 1L, -1L }, new object[] { 1L, 1L, 1L } }, identityPieces);
        }

        [Fact]
        public void FailedToolboxToolThrowsItsMessages()
        {
            // An empty ZLDatabaseTool.tbx is written under Resource in the base directory. The
            // finally block deletes it even when an assertion fails.
            string toolbox = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resource", "ZLDatabaseTool.tbx");
            Directory.CreateDirectory(Path.GetDirectoryName(toolbox));
            File.WriteAllText(toolbox, "");
            try
            {
                // Assert.Throws requires exactly System.Exception, not a subclass, and its message
                // must name the tool that failed.
                Assert.Contains("DLTBBGDissolve", Assert.Throws<System.Exception>(() => global::GPHelper.CustomGPHelper.DLTBBGDissolve_Tool(new ESRI.ArcGIS.esriSystem.VarArrayClass())).Message);
                Assert.Contains("SetGDPDJBTool", Assert.Throws<System.Exception>(() => global::GPHelper.CustomGPHelper.SetGDPDJB_Tool(new ESRI.ArcGIS.esriSystem.VarArrayClass())).Message);
                Assert.Contains("DLTBBGTool", Assert.Throws<System.Exception>(() => global::GPHelper.CustomGPHelper.DLTBBG_Tool(new ESRI.ArcGIS.esriSystem.VarArrayClass())).Message);
                Assert.Contains("DLTBGXGCTool", Assert.Throws<System.Exception>(() => global::GPHelper.CustomGPHelper.DLTBGXGC_Tool(new ESRI.ArcGIS.esriSystem.VarArrayClass())).Message);
            }
            finally
            {
                File.Delete(toolbox);
            }
        }

        [Fact]
        public void WrongArgumentPrintsError()
        {
            string gdb = Gdb();
            // Text that is not base64 must make the last printed line read exactly "error".
            Assert.Equal("error", RunGPHelper("notbase64!"));
            // The same layer string format as StrLayer at 662, naming the class "Missing", which
            // Gdb never creates. It is sent as base64 of the UTF-8 XML.
            string missing = "<GPParamClass><FirstLayer>FeatureLayer|" + gdb + "|Missing|M</FirstLayer><OutFeatureClassPath>" + gdb + "</OutFeatureClassPath><FcName>C</FcName><GPType>DGPID</GPType></GPParamClass>";
            Assert.Equal("error", RunGPHelper(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(missing))));
        }
    }
}
