using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QUALARA.Tests
{
    public class ZlhzTests
    {
        [Fact]
        public void SummarySplitsProcessParcelsByVillageLandAndSumsTheChanges()
        {
            TestProject project = new TestProject("zlhz");
            string output = TestProject.Exe(project.Argument(true, true));
            Assert.DoesNotContain("Err", output);
            Assert.True(output.IndexOf("Log:地类图斑数据提取完成") < output.IndexOf("开始执行：增量汇总"));
            Assert.Contains("Msg:正在执行 生成汇总表", output);

            string bgtj = Path.Combine(project.Dir, "BGTJ.sqlite");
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
            Assert.Equal(new object[] { "0301", "203", "0201", 0.5 }, gq.Single(r => (string)r[1] == "203"));
            Assert.Equal(3.0, gq.Sum(r => (double)r[3]), 6);
            List<object[]> change = TestProject.Rows(bgtj, "SELECT BGQDLBM, BGHDLBM, MJ FROM TDLYXZBHPHTJB_TEMP ORDER BY BGQDLBM");
            Assert.Equal(new[] { new object[] { "0101", "0201", 0.5 }, new object[] { "0301", "0201", 1.0 } }, change);
            Assert.Empty(TestProject.Rows(bgtj, "SELECT * FROM HDTDLYXZBHPHTJB_TEMP"));
        }
    }
}
