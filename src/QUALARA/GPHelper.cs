/*
 * Runs geoprocessing in a separate GPHelper.exe process and reads back what that process writes to
 * standard output. The five-string overload passes quoted positional arguments and returns every
 * non-empty output line. The one-string overload sends a UTF-8 payload, Base64-encoded, as its
 * only argument and returns the last line read. The typed overloads serialize their parameters and
 * go through that one-string overload; the GPParamClass overload then opens the output path named
 * in the returned line as a feature class for the caller.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace QUALARA {
    public class GPHelper {
        /// <summary>
        /// Shared instance. The class has no fields, so calls through it keep no state between
        /// them.
        /// </summary>
        public static GPHelper Instance { get; } = new GPHelper();

        /// <summary>
        /// 调用外部GP进程执行工具
        /// </summary>
        /// <returns></returns>
        public string ExeGPForProces(string args1, string args2, string args3, string args4, string args5) {
            // Blank arguments become the literal text null so all five positions stay filled. An
            // empty string would pass QuoteArgument unchanged and vanish between two spaces,
            // shifting every later argument left.
            if (string.IsNullOrWhiteSpace(args1)) args1 = "null";
            if (string.IsNullOrWhiteSpace(args2)) args2 = "null";
            if (string.IsNullOrWhiteSpace(args3)) args3 = "null";
            if (string.IsNullOrWhiteSpace(args4)) args4 = "null";
            if (string.IsNullOrWhiteSpace(args5)) args5 = "null";
            ProcessStartInfo start = new ProcessStartInfo("GPHelper.exe", string.Format("{0} {1} {2} {3} {4}", QuoteArgument(args1), QuoteArgument(args2), QuoteArgument(args3), QuoteArgument(args4), QuoteArgument(args5)));
            start.UseShellExecute = false;//不使用操作系统外壳启动进程
            start.CreateNoWindow = true;
            start.RedirectStandardError = false;//错误输出不重定向，直接写到控制台，免得无人读取时写满管道
            start.RedirectStandardInput = true;//重定向输入流
            start.RedirectStandardOutput = true;//重定向正常输出流，即调用DOS命令行后返回的信息流
            Process process = Process.Start(start);//启动进程
            // Closing stdin at once means the helper meets end of input if it ever reads from it.
            process.StandardInput.Close();//不向助手输入，关闭输入流
            StringBuilder info = new StringBuilder();
            // Only standard output is redirected and drained; standard error goes to the console.
            StreamReader reader = process.StandardOutput;
            // Output is drained before WaitForExit, so a helper that writes a lot cannot block on
            // a full pipe while this side waits. Empty lines are dropped.
            while (!reader.EndOfStream) {
                string line = reader.ReadLine();
                if (string.IsNullOrEmpty(line)) continue;
                info.AppendLine(line);
            }
            //等待进程结束
            process.WaitForExit();
            process.Close();
            // Each kept line ends with a newline in the returned text.
            string backValue = info.ToString();
            info.Clear();
            return backValue;
        }

        /// <summary>
        /// Quotes an argument for the Windows command-line parsing rules. Arguments with no space,
        /// tab or quote pass unchanged. Otherwise the argument is wrapped in quotes, backslashes
        /// before a quote are doubled plus one escaping backslash is added, and trailing
        /// backslashes are doubled before the closing quote. For example, x "y becomes "x \"y", and
        /// a b\ becomes "a b\\".
        /// </summary>
        private static string QuoteArgument(string arg) {
            if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg) {
                if (c == '\\') { backslashes++; continue; }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// 以Base64编码参数调用外部GP进程，返回最后一行输出
        /// </summary>
        /// <param name="arg"></param>
        public string ExeGPForProces(string arg) {
            string backValue = string.Empty;
            // Base64 of the UTF-8 bytes lets XML with spaces, quotes or non-ASCII text travel as
            // one argument that needs no quoting.
            byte[] bytes = Encoding.UTF8.GetBytes(arg);
            string args1 = Convert.ToBase64String(bytes);
            ProcessStartInfo start = new ProcessStartInfo("GPHelper.exe", args1);
            start.UseShellExecute = false;//不使用操作系统外壳启动进程
            start.CreateNoWindow = true;
            start.RedirectStandardError = false;//错误输出不重定向，直接写到控制台，免得无人读取时写满管道
            start.RedirectStandardInput = true;//重定向输入流
            start.RedirectStandardOutput = true;//重定向正常输出流，即调用DOS命令行后返回的信息流

            Process process = Process.Start(start);//启动进程
            process.StandardInput.Close();//不向助手输入，关闭输入流
            StringBuilder info = new StringBuilder();
            StreamReader reader = process.StandardOutput;
            while (!reader.EndOfStream) {
                // Holds every line read, empty ones included, so the value returned is the final
                // output line even when that line is empty.
                backValue = reader.ReadLine();
                if (string.IsNullOrEmpty(backValue)) continue;
                info.AppendLine(backValue);
            }
            //等待进程结束
            process.WaitForExit();
            process.Close();
            // The full output is built, but only the last line is returned.
            string info1 = info.ToString();
            info.Clear();
            return backValue;
        }

        public void ExeGPForProces(KGIS.Framework.AE.GPHelper.GPParamClass gPParam, ref IFeatureLayer result) {
            string backValue = string.Empty;
            try {
                // The XML becomes the Base64 payload, and the helper's last output line is taken
                // as the output path or as "error".
                string xmlParam = KGIS.Framework.Utils.SerializeAPI.SerializeToXML(gPParam);
                backValue = ExeGPForProces(xmlParam);
                lock (this) {
                    // For this GP type the caller's result is left unchanged.
                    if (gPParam.GPType == KGIS.Framework.AE.GPHelper.EnumGPType.创建泰森多边形) return;
                    // "error" in any letter case leaves result unchanged without throwing.
                    if (backValue.ToLower() != "error") {
                        // An empty last line falls back to the output path from the parameters.
                        if (string.IsNullOrWhiteSpace(backValue))
                            backValue = gPParam.OutFeatureClassPath;
                        result = new FeatureLayerClass();
                        // Splits the path into its folder and final name; for example, "…\out.shp"
                        // gives the folder as workspace and "out.shp" as the name.
                        FileInfo fileInfo = new FileInfo(backValue.Replace("\r\n", ""));
                        string workspace = fileInfo.DirectoryName;
                        string path = fileInfo.Name;
                        // For a path ending in .gdb with FcName set, the geodatabase itself
                        // becomes the workspace and FcName the class to open; for example,
                        // "…\r.gdb" with FcName "T" opens T inside r.gdb.
                        if (fileInfo.Name.ToLower().EndsWith(".gdb") && gPParam.FcName != null) {
                            workspace = fileInfo.FullName;
                            path = gPParam.FcName;
                        } else if (path.ToLower().EndsWith(".shp")) {
                            var arkWorkspaceAPI = new KGIS.Framework.AE.WorkspaceAPI(workspace, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.SHP);
                            // The shapefile is opened by its name without the extension.
                            KGIS.Framework.AE.IFeatureClassAPI featureClassAPI = arkWorkspaceAPI.OpenFeatureClass(path.Replace(".shp", ""));
                            result.FeatureClass = featureClassAPI.FeatureClass;
                            return;
                        }
                        // Runs for a file geodatabase or any other path; a shapefile is opened above.
                        var _workspaceAPI = new KGIS.Framework.AE.WorkspaceAPI(workspace, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.SDEGeodatabase, true);
                        KGIS.Framework.AE.IFeatureClassAPI _featureClassAPI = _workspaceAPI.OpenFeatureClass(path);
                        result.FeatureClass = _featureClassAPI.FeatureClass;

                    }
                }
            } catch (Exception ex) {
                // Failures are written to the console and passed on to the caller.
                Console.WriteLine(backValue);
                Console.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Serializes the variant array with SerialzedPersist and runs it through the Base64 helper
        /// process.
        /// </summary>
        public void ExeGp(ESRI.ArcGIS.esriSystem.IVariantArray pParam) {
            string outputMsg = string.Empty;
            try {
                var _param = KGIS.Framework.AE.GeoDBAPI.SerialzedPersist(pParam);
                // The helper's last output line lands here, but nothing reads it, so a reply of
                // "error" does not become an exception in this method.
                outputMsg = ExeGPForProces(_param);
            } catch (Exception ex) {
                Console.WriteLine(outputMsg);
                Console.WriteLine(ex.Message);
                throw;
            }
        }
    }
}
