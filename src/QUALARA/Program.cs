/*
 * Checks whether the process runs as administrator, initializes the AE license, and with exactly
 * one argument decodes that argument into an IDGParameter and runs the requested processing steps.
 * The argument is Base64 of UTF-8 text, which SerializeAPI turns into the parameter object. The
 * object supplies the project (opened from a file path when one exists) and two flags that choose
 * DLTB extraction, incremental summary, or both. Progress is written to the console with "Msg:"
 * and "Err:" prefixes, and the elapsed time is printed at the end.
 */
using Kingo.PluginServiceInterface;
using Kingo.PluginServiceInterface.Model;
using KGIS.Framework.AE;
using KGIS.Framework.Utils;
using System;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace QUALARA
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                if (IsAdministrator())
                {
                    Console.WriteLine("True");
                }
                else
                {
                    Console.WriteLine("False");
                }

                //AE许可初始化
                if (!AELicense.AoInit(true)) return;
                // With zero or more than one argument, nothing runs after license initialization.
                if (args.Length == 1)
                {
                    //参数解释
                    Exe(args[0]);
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Blocks until a key press, so the error message stays visible.
                Console.ReadKey();
            }
        }
 
        /// <summary>
        /// 当前用户是管理员
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(current);
            //WindowsBuiltInRole可以枚举出很多权限，例如系统用户、画图板用户、管理员等等  
            return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// 地块信息提取工具
        /// </summary>
        /// <param name="pParm"></param>
        static void Exe(string pParm)
        {
            try
            {
                var startTime = DateTime.Now;
                // An invalid Base64 string throws FormatException, which the catch below prints.
                byte[] bytes = Convert.FromBase64String(pParm);
                string pstr = System.Text.Encoding.UTF8.GetString(bytes);
                IDGParameter pDGParamet = SerializeAPI.DeserializeToObject<IDGParameter>(pstr);
                // A null deserialization result ends the run without any message.
                if (pDGParamet == null) { return; }
                // A project file is opened only when the path is non-blank and the file exists;
                // otherwise any PrjInfo already carried by the parameter is kept.
                if (!string.IsNullOrWhiteSpace(pDGParamet.StrProjInfo) && File.Exists(pDGParamet.StrProjInfo))
                {
                    pDGParamet.PrjInfo = ProjectInfo.OpenProject(pDGParamet.StrProjInfo);
                }
                if (pDGParamet.PrjInfo == null)
                {
                    Console.WriteLine(string.Format("Err:获取工程信息失败！"));
                    return;
                }
                // This guarantees ListZLXXInfo is non-null before either helper runs.
                if (pDGParamet.PrjInfo.ListZLXXInfo == null) pDGParamet.PrjInfo.ListZLXXInfo = new System.Collections.ObjectModel.ObservableCollection<ZLXXInfo>();
                if (pDGParamet.ExeDLTB)
                {
                    DLTB_IDGHelper idgHelper = new DLTB_IDGHelper();
                    Console.WriteLine(string.Format("Msg:正在执行地类图斑数据提取"));
                    idgHelper.Execute(pDGParamet);
                }
                // Both flags may be set; extraction then runs before the summary.
                if (pDGParamet.ExeZLHZ)
                {
                    Console.WriteLine(string.Format("Msg:正在进行增量汇总"));
                    ZLHZHelper zLHZHelper = new ZLHZHelper();
                    zLHZHelper.Execute(pDGParamet);
                }
                // Clears the progress messages so only the timing line remains.
                Console.Clear();
                Console.WriteLine(string.Format("执行完成，耗时：{0}秒", GetTime(startTime)));
                Console.ReadKey();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 根据开始时间的时间获取总的的时间
        /// </summary>
        /// <param name="timeA"></param>
        /// <returns></returns>
        public static string GetTime(DateTime timeA)
        {
            DateTime timeB = DateTime.Now;
            // The seconds are converted with the current culture; for example, 2.5 seconds prints
            // as "2.5".
            string time = (timeB - timeA).TotalSeconds.ToString();
            return time;
        }
    }
}
