/*
 * Runs QUALARA end to end and checks what it prints. The first test starts it as a separate mono
 * process with no argument. The second runs it in-process through TestProject.Exe on a project
 * that succeeds. The third also uses TestProject.Exe, feeding it an argument that is not Base64, a
 * missing project file and a file that is not a project.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QUALARA.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartWithoutArgumentPrintsAdminLineAndLicenceRefusal()
        {
            // Output is redirected so it can be read in full, and stdin is redirected too, so the
            // child gets a pipe rather than the runner's console. The relative name QUALARA.exe
            // resolves against the test output folder.
            ProcessStartInfo start = new ProcessStartInfo("mono", "QUALARA.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory };
            using (Process process = Process.Start(start))
            {
                // ReadToEnd blocks until the child closes its output, so WaitForExit mainly guards
                // against a hang. Trim drops the trailing newline, so the split yields exactly the
                // printed lines.
                string[] lines = process.StandardOutput.ReadToEnd().Trim().Split('\n');
                Assert.True(process.WaitForExit(60000));
                // The first line is a printed boolean, so either value passes.
                Assert.Contains(lines[0].Trim(), new[] { "True", "False" });
                Assert.Contains("许可", lines[1]);
                Assert.Equal(2, lines.Length);
            }
        }

        [Fact]
        public void ExeWithProjectAndNoStepPrintsElapsedTime()
        {
            TestProject project = new TestProject("nostep");
            string output = TestProject.Exe(project.Argument(false, false));
            Assert.Contains("执行完成，耗时：", output);
        }

        [Fact]
        public void ExeErrorPathsPrintTheMessageAndEnd()
        {
            // The expected text is the runtime's own FormatException message for this input, so
            // the check does not depend on the message's wording or language.
            string formatError = Assert.Throws<System.FormatException>(() => System.Convert.FromBase64String("not base64!")).Message;
            Assert.Equal(formatError, TestProject.Exe("not base64!").Trim());

            // A project path that does not exist must end the run with one error line and no
            // progress or completion lines.
            string noProject = TestProject.Exe(TestProject.Base64(new Kingo.PluginServiceInterface.Model.IDGParameter { StrProjInfo = Path.Combine(Path.GetTempPath(), "missing.xml"), ExeDLTB = true }));
            Assert.DoesNotContain("执行完成", noProject);
            Assert.DoesNotContain("Msg:", noProject);
            Assert.Single(noProject.Trim().Split('\n'));
            Assert.Equal("Err:获取工程信息失败！", noProject.Trim());

            string notAProject = Path.Combine(Path.GetTempPath(), "notaproject.xml");
            // A file that exists but holds no serialized project fails with the same single error
            // line.
            File.WriteAllText(notAProject, "<Other />");
            Assert.Equal("Err:获取工程信息失败！", TestProject.Exe(TestProject.Base64(new Kingo.PluginServiceInterface.Model.IDGParameter { StrProjInfo = notAProject, ExeZLHZ = true })).Trim());
        }
    }
}
