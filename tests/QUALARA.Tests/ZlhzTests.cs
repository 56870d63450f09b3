/*
 * Tests QUALARA's summary step and the all-or-nothing storage of batched inserts. The summary
 * tests first extract parcels into the fixture project, then read BGTJ.sqlite to check how process
 * parcels are split by village land and summed in hectares. The storage tests call the private
 * InsertDB methods and BaseTableHelper.InsertSQLiteData directly on a scratch SQLite file, where a
 * NOT NULL column makes one statement fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace QUALARA.Tests
{
    public class ZlhzTests
    {
        [Fact]
        public void SummarySplitsProcessParcelsByVillageLandAndSumsTheChanges()
        {
            TestProject project = new TestProject("zlhz");
            // Both flags are set, so extraction runs first and the summary reads the process
            // parcels it just wrote.
            string output = TestProject.Exe(project.Argument(true, true));
            Assert.DoesNotContain("Err", output);
            Assert.True(output.IndexOf("Log:地类图斑数据提取完成") < output.IndexOf("开始执行：增量汇总"));
            Assert.Contains("Msg:正在执行 生成汇总表", output);

            string bgtj = Path.Combine(project.Dir, "BGTJ.sqlite");
            // Ordered so that, within each BGQTBBSM, the empty CZCSXM comes before '203'.
            List<object[]> bgylb = TestProject.Rows(bgtj, "SELECT BGQTBBSM, BGQCZCSXM, BGMJ FROM BGYLB ORDER BY BGQTBBSM, BGQCZCSXM");
            // B crosses the 203 village land: two pieces closing on its TBBGMJ, the inside one with 203
            List<object[]> b = bgylb.Where(r => (string)r[0] == TestProject.Bsm(2)).ToList();
            Assert.Equal(new object[] { "", "203" }, b.Select(r => r[1]));
            Assert.Equal(10000.0, b.Sum(r => (double)r[2]), 2);
            // C's own 202 keeps it whole, though 202 land lies over it
            Assert.Equal(new[] { new object[] { TestProject.Bsm(3), "202", 10000.0 } }, bgylb.Where(r => (string)r[0] == TestProject.Bsm(3)));
            Assert.Equal(5, bgylb.Count);

            // summed per group in hectares
            List<object[]> gq = TestProject.Rows(bgtj, "SELECT BGQDLBM, BGQCZCSXM, BGHDLBM, BGMJ FROM JCTJB_GQ ORDER BY BGQDLBM, BGQCZCSXM, BGHDLBM");
            // B's inside piece is 50 m by 100 m, so 5000 m², or 0.5 ha, going from 0301 to 0201.
            Assert.Equal(new object[] { "0301", "203", "0201", 0.5 }, gq.Single(r => (string)r[1] == "203"));
            // Areas are stored in hectares, so every 10000 m² counts as 1.0. The groups together
            // hold 3.0 ha.
            Assert.Equal(3.0, gq.Sum(r => (double)r[3]), 6);
            List<object[]> change = TestProject.Rows(bgtj, "SELECT BGQDLBM, BGHDLBM, MJ FROM TDLYXZBHPHTJB_TEMP ORDER BY BGQDLBM");
            // Only land-class changes appear: A's east half, 0.5 ha from 0101 to 0201, and all of
            // B, 1.0 ha from 0301 to 0201. C changes only its unit, so it has no row here.
            Assert.Equal(new[] { new object[] { "0101", "0201", 0.5 }, new object[] { "0301", "0201", 1.0 } }, change);
            Assert.Empty(TestProject.Rows(bgtj, "SELECT * FROM HDTDLYXZBHPHTJB_TEMP"));
        }

        [Fact]
        public void SummaryFailsWhenAProcessParcelsAreaCannotBeComputed()
        {
            TestProject project = new TestProject("zlhz-noshape");
            // This extraction-only run fills DLTBGXGC, which the summary run below reads.
            Assert.DoesNotContain("Err", TestProject.Exe(project.Argument(true, false)));
            // the first process parcel has lost its shape: the parcels after it would get no area
            TestProject.Sql(TestProject.GdbFile(project.Zl), "UPDATE DLTBGXGC SET SHAPE = NULL WHERE OBJECTID = (SELECT MIN(OBJECTID) FROM DLTBGXGC)");
            // A summary-only run, so the failure comes from the nulled shape, and the change list
            // step must not start.
            string output = TestProject.Exe(project.Argument(false, true));
            Assert.Contains("Err:增量汇总失败！", output);
            Assert.DoesNotContain("Msg:正在执行 生成变更一览表", output);
        }

        [Fact]
        public void PiecesOfABatchAreStoredAllOrNone()
        {
            string file = Path.Combine(Path.GetTempPath(), "qualara-pieces.sqlite");
            File.Delete(file);
            TestProject.Sql(file, "CREATE TABLE PCTB (BGHTBBSM TEXT NOT NULL, MJ REAL)");
            // Ten inserts, with the fifth breaking NOT NULL. Four succeed before it, so a final
            // count of 0 shows the whole batch was rolled back.
            List<string> sql = Enumerable.Range(1, 10).Select(i => "INSERT INTO PCTB VALUES (" + (i == 5 ? "NULL" : "'" + i + "'") + ", 100)").ToList();
            // InsertDB is private and is reached by reflection. Invoke wraps its failure, hence
            // ThrowsAny.
            MethodInfo insertDB = typeof(ZLHZHelper).GetMethod("InsertDB", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.ThrowsAny<Exception>(() => insertDB.Invoke(new ZLHZHelper(), new object[] { sql, file }));
            Assert.Equal(0L, TestProject.Scalar(file, "SELECT COUNT(*) FROM PCTB"));
            // the attribute maintenance's batches go in the same way
            MethodInfo attributeInsertDB = typeof(Helper.AttributeBatchAssignmentHelper).GetMethod("InsertDB", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.ThrowsAny<Exception>(() => attributeInsertDB.Invoke(new Helper.AttributeBatchAssignmentHelper(), new object[] { sql, file }));
            Assert.Equal(0L, TestProject.Scalar(file, "SELECT COUNT(*) FROM PCTB"));

            // A valid batch of 1000 rows must be stored in full.
            sql = Enumerable.Range(1, 1000).Select(i => "INSERT INTO PCTB VALUES ('" + i + "', 100)").ToList();
            insertDB.Invoke(new ZLHZHelper(), new object[] { sql, file });
            Assert.Equal(1000L, TestProject.Scalar(file, "SELECT COUNT(*) FROM PCTB"));
        }

        [Fact]
        public void SummaryTableInsertFailureReachesTheCaller()
        {
            string file = Path.Combine(Path.GetTempPath(), "qualara-summary.sqlite");
            File.Delete(file);
            TestProject.Sql(file, "CREATE TABLE JCTJB_Temp (BGQDLBM TEXT NOT NULL, BGMJ REAL)");
            // The second statement breaks NOT NULL. The zero count below shows the first row was
            // not kept either.
            List<string> sql = new List<string> { "INSERT INTO JCTJB_Temp VALUES ('0101', 100)", "INSERT INTO JCTJB_Temp VALUES (NULL, 100)" };
            // The failure must propagate out of InsertSQLiteData to the caller.
            Assert.ThrowsAny<Exception>(() => BaseTableHelper.InsertSQLiteData(file, sql));
            Assert.Equal(0L, TestProject.Scalar(file, "SELECT COUNT(*) FROM JCTJB_Temp"));
        }
    }
}
