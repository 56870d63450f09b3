/*
 * Each case starts from a TestProject made under its own name, runs the QUALARA executable with
 * project.Argument(true, false) and checks the printed text and the rows written to the project's
 * databases. Most cases first change a single input, such as an edited attribute, a dropped layer,
 * or a deleted configuration or database file. The main case then runs the same argument again on
 * the same project and expects the row counts of the first run, so a rerun replaces earlier rows
 * instead of adding to them. The last two cases call DLTB_IDGHelper directly in the test process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QUALARA.Tests
{
    public class DltbTests
    {
        [Fact]
        public void ExtractionWritesProcessNewAndYearEndParcelsAndRewritesThemOnRerun()
        {
            TestProject project = new TestProject("dltb");
            // The returned text is checked only by substring: any "Err" fails the case, and a
            // successful extraction must print the completion "Log:" line.
            string output = TestProject.Exe(project.Argument(true, false));
            Assert.DoesNotContain("Err", output);
            Assert.Contains("Log:地类图斑数据提取完成", output);

            // change parcels: names and ownership from the baseline and dictionary, BSM, slope grade and coefficient
            List<object[]> bg = TestProject.Rows(TestProject.GdbFile(project.Bg), "SELECT BSM, DLMC, QSDWDM, GDPDJB, GDLX, KCXS FROM DLTBBG ORDER BY OBJECTID");
            // TestProject.Bsm turns a number into a BSM, so the five change parcels must get BSM 1
            // to 5 in OBJECTID order.
            Assert.Equal(Enumerable.Range(1, 5).Select(TestProject.Bsm), bg.Select(r => r[0]));
            // The whole row is compared as an object array, so the value types matter too: GDPDJB
            // must come back as the text "2" and KCXS as the double 0.05.
            Assert.Equal(new object[] { TestProject.Bsm(1), "水田", TestProject.Unit1, "2", "TT", 0.05 }, bg[0]);
            Assert.Equal("果园", bg[1][1]);

            // process pieces: A split (2) closing on its TBMJ, B and C attribute changes (1); D and unchanged D' absent
            string zl = TestProject.GdbFile(project.Zl);
            List<object[]> gxgc = TestProject.Rows(zl, "SELECT BGQTBBSM, BGHTBBSM, BGHTBBH, BGQDLBM, BGHDLBM, BGHZLDWDM, BGXW, TBBGMJ, XMMC FROM DLTBGXGC ORDER BY BGHTBBSM");
            // Ordered by BGHTBBSM, the four process rows lead to Bsm(2), Bsm(3), Bsm(6) and
            // Bsm(7).
            Assert.Equal(new object[] { TestProject.Bsm(2), TestProject.Bsm(3), TestProject.Bsm(6), TestProject.Bsm(7) }, gxgc.Select(r => r[1]));
            Assert.Equal(new object[] { "1", "1", "2", "2" }, gxgc.Select(r => r[6]));
            // The row for Bsm(2) records a change from 0301 to 0201 in Unit1, with 项目乙 as XMMC.
            Assert.Equal(new object[] { "0301", "0201", TestProject.Unit1, "项目乙" }, new[] { gxgc[0][3], gxgc[0][4], gxgc[0][5], gxgc[0][8] });
            Assert.Equal(TestProject.Unit2, gxgc[1][5]);
            // Only the pieces whose BGQTBBSM is Bsm(1) are summed, so they must add up to 10000 to
            // six places.
            Assert.Equal(10000.0, gxgc.Where(r => (string)r[0] == TestProject.Bsm(1)).Sum(r => (double)r[7]), 6);

            // new parcels: new BSMs after the baseline's highest, TBBH continuing per location unit
            List<object[]> gx = TestProject.Rows(zl, "SELECT BSM, TBBH, TBMJ, ONLYZLBG FROM DLTBGX ORDER BY BSM");
            // ONLYZLBG stays DBNull for Bsm(2) but is "1" for Bsm(3). Both rows keep a TBMJ of
            // 10000.
            Assert.Equal(new object[] { TestProject.Bsm(2), "2", 10000.0, System.DBNull.Value }, gx[0]);
            Assert.Equal(new object[] { TestProject.Bsm(3), "1", 10000.0, "1" }, gx[1]);
            // The two remaining DLTBGX rows, in BSM order, must get TBBH "5" and "6".
            Assert.Equal(new object[] { "5", "6" }, gx.Skip(2).Select(r => r[1]));

            // year end: baseline less the replaced parcels plus DLTBGX, XZQDM from ZLDWDM
            string nm = TestProject.GdbFile(project.Nm);
            List<object[]> nmk = TestProject.Rows(nm, "SELECT BSM, XZQDM FROM DLTB_NMK ORDER BY BSM");
            // Five rows are expected; Bsm(1) and Bsm(5) must be absent and Bsm(4) kept.
            Assert.Equal(new object[] { TestProject.Bsm(2), TestProject.Bsm(3), TestProject.Bsm(4), TestProject.Bsm(6), TestProject.Bsm(7) }, nmk.Select(r => r[0]));
            Assert.All(nmk, r => Assert.Equal("420100101", r[1]));

            // the coefficients as read, four places, back in the configuration
            Assert.Contains("KCDLXS=\"0.1235\"", File.ReadAllText(Path.Combine(project.Dir, "BG_GDLXConfig.xml")));

            // The rerun uses the same project. The counts below equal the first run's: 4 process
            // rows, 4 new parcels (582 to 584) and 5 year-end rows (589).
            Assert.DoesNotContain("Err", TestProject.Exe(project.Argument(true, false)));
            Assert.Equal(4L, TestProject.Scalar(zl, "SELECT COUNT(*) FROM DLTBGXGC"));
            Assert.Equal(4L, TestProject.Scalar(zl, "SELECT COUNT(*) FROM DLTBGX"));
            Assert.Equal(5L, TestProject.Scalar(nm, "SELECT COUNT(*) FROM DLTB_NMK"));
        }

        [Fact]
        public void ExtractionWithoutConfigurationPrintsErrAndWritesNothing()
        {
            TestProject project = new TestProject("noconfig");
            // With the configuration file gone, the run must print the failure line. It must also
            // never print the message that change parcels are being processed, so the failure
            // comes before that stage.
            File.Delete(Path.Combine(project.Dir, "BG_GDLXConfig.xml"));
            string output = TestProject.Exe(project.Argument(true, false));
            Assert.Contains("Err:地类图斑数据提取失败", output);
            Assert.DoesNotContain("Msg:正在处理变更图斑数据", output);
        }

        [Fact]
        public void ChangeParcelWithoutOrWithGFLandClassTakesItFromTheBaseline()
        {
            TestProject project = new TestProject("dlbm");
            string bg = TestProject.GdbFile(project.Bg);
            // Parcel 1 loses its DLBM and gets TBXHDM 'HDGD', while parcels 2 and 5 get 'GF'.
            TestProject.Sql(bg, "UPDATE DLTBBG SET DLBM = NULL, TBXHDM = 'HDGD' WHERE OBJECTID = 1", "UPDATE DLTBBG SET DLBM = 'GF' WHERE OBJECTID IN (2, 5)");
            // The baseline row with OBJECTID 4 gets an empty DLBM. The run must still print no
            // Err.
            TestProject.Sql(TestProject.GdbFile(project.Jck), "UPDATE DLTB SET DLBM = '' WHERE OBJECTID = 4");
            Assert.DoesNotContain("Err", TestProject.Exe(project.Argument(true, false)));

            // empty: the baseline 0101 and its farmland location code kept; GF: 0102 over farmland, else 0404
            List<object[]> rows = TestProject.Rows(bg, "SELECT DLBM, TBXHDM, TBXHMC FROM DLTBBG ORDER BY OBJECTID");
            // TBXHMC must be filled to match the kept HDGD code.
            Assert.Equal(new object[] { "0101", "HDGD", "河道耕地" }, rows[0]);
            // Parcels 2 and 5 must resolve to different codes, 0102 and 0404.
            Assert.Equal(new object[] { "0102", "0404" }, new[] { rows[1][0], rows[4][0] });
        }

        [Fact]
        public void ChangeParcelRemarkDoesNotReachTheOnlyLocationFlag()
        {
            TestProject project = new TestProject("remark");
            TestProject.Sql(TestProject.GdbFile(project.Bg), "UPDATE DLTBBG SET BZ = '新栽果园' WHERE OBJECTID = 3");
            Assert.DoesNotContain("Err", TestProject.Exe(project.Argument(true, false)));
            // The result matches the unedited run at 582, where the same row also has DBNull.
            Assert.Equal(System.DBNull.Value, TestProject.Scalar(TestProject.GdbFile(project.Zl), "SELECT ONLYZLBG FROM DLTBGX WHERE BSM = '" + TestProject.Bsm(2) + "'"));
        }

        [Fact]
        public void SlopeGradesFallBackToTheBaselineSlopeLayerWithoutAnIncrementalOne()
        {
            TestProject project = new TestProject("nopdtgx");
            // The PDTGX table and its GDB_META entry are removed together.
            TestProject.Sql(TestProject.GdbFile(project.Zl), "DROP TABLE PDTGX", "DELETE FROM GDB_META WHERE NAME = 'PDTGX'");
            Assert.Contains("Log:地类图斑数据提取完成", TestProject.Exe(project.Argument(true, false)));
            // The grade matches the "2" the main case expects for the same parcel at 568.
            Assert.Equal("2", TestProject.Scalar(TestProject.GdbFile(project.Bg), "SELECT GDPDJB FROM DLTBBG WHERE OBJECTID = 1"));
        }

        [Fact]
        public void AttributeMaintenanceFailurePrintsErrAndStopsTheExtraction()
        {
            TestProject project = new TestProject("nobgtj");
            // Only BGTJ.sqlite is deleted from the project folder. The run must report failure and
            // never print the completion line.
            File.Delete(Path.Combine(project.Dir, "BGTJ.sqlite"));
            string output = TestProject.Exe(project.Argument(true, false));
            Assert.Contains("Err:地类图斑数据提取失败", output);
            Assert.DoesNotContain("Log:地类图斑数据提取完成", output);
        }

        [Fact]
        public void HelperFailuresReachTheCaller()
        {
            TestProject project = new TestProject("helpers");
            // Null arguments and a path that does not exist must raise an exception to the caller,
            // not be swallowed.
            Assert.ThrowsAny<System.Exception>(() => new QUALARA.Helper.AttributeBatchAssignmentHelper().SetBGHTBBSM(null, null, Path.Combine(project.Dir, "missing")));

            // a worker meeting an OID already in the shared area list
            DLTB_IDGHelper helper = new DLTB_IDGHelper();
            DLTB_IDGHelper.CalcAreaParm parm = new DLTB_IDGHelper.CalcAreaParm { StrLayer = "FeatureLayer|" + project.Jck + "|DLTB|DLTB", BsmList = new List<string> { TestProject.Bsm(1) } };
            // The first call must not throw; its result is not checked. The same helper and parm
            // are reused on the next line.
            helper.CalculateArea(parm);
            Assert.ThrowsAny<System.Exception>(() => helper.CalculateArea(parm));
        }

        [Fact]
        public void AreaAdjustmentClosesOnTheControlArea()
        {
            DLTB_IDGHelper helper = new DLTB_IDGHelper();
            List<Adjustment> deficit = new List<Adjustment> { new Adjustment { ID = 1, bgmj = 3333.33 }, new Adjustment { ID = 2, bgmj = 3333.33 }, new Adjustment { ID = 3, bgmj = 3333.32 } };
            // The input sums to 9999.98, 0.02 short. The expected result adds 0.01 to each of the
            // first two and leaves the third as it was.
            helper.AreaAdjustment(deficit, 10000);
            Assert.Equal(10000, System.Math.Round(deficit.Sum(a => a.bgmj), 2));
            Assert.Equal(new[] { 3333.34, 3333.34, 3333.32 }, deficit.Select(a => System.Math.Round(a.bgmj, 2)));

            List<Adjustment> surplus = new List<Adjustment> { new Adjustment { ID = 1, bgmj = 5000 }, new Adjustment { ID = 2, bgmj = 3000 }, new Adjustment { ID = 3, bgmj = 2000.05 } };
            // The input sums to 10000.05, 0.05 over. The expected result takes 0.02, 0.02 and 0.01
            // from the three.
            helper.AreaAdjustment(surplus, 10000);
            Assert.Equal(new[] { 4999.98, 2999.98, 2000.04 }, surplus.Select(a => System.Math.Round(a.bgmj, 2)));

            List<Adjustment> single = new List<Adjustment> { new Adjustment { ID = 1, bgmj = 12.3 } };
            // With one entry, the whole difference of 2.3 goes to it. The assert compares the
            // double 10 exactly, with no rounding.
            helper.AreaAdjustment(single, 10);
            Assert.Equal(10, single[0].bgmj);
        }
    }
}
