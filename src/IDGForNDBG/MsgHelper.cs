using System;
using System.Collections.Generic;

namespace IDGForNDBG {
    /// <summary>
    /// 执行过程消息输出及耗时记录
    /// </summary>
    public class MsgHelper {
        /// <summary>
        /// Nesting depth; each Start raises it and each End lowers it, and it sets the indent width
        /// and the number printed on every line.
        /// </summary>
        private int MsgNum { get; set; }
        public DateTime InitTime { get; set; }
        public DateTime ItemStartTime { get; set; }
        /// <summary>
        /// Start time of each open step, innermost on top, so End reports its own step's total.
        /// </summary>
        private Stack<DateTime> StartTimes { get; } = new Stack<DateTime>();

        /// <summary>
        /// 开始一个执行过程
        /// </summary>
        /// <param name="pMsg"></param>
        public void Start(string pMsg) {
            // Start must be paired with End, otherwise every later line stays indented one level
            // deeper.
            MsgNum++;
            InitTime = DateTime.Now;
            ItemStartTime = InitTime;
            StartTimes.Push(InitTime);
            string text = GetIndent() + MsgNum.ToString() + "：↓↓↓↓↓↓开始执行：" + pMsg + " - " + InitTime.ToString() + " ↓↓↓↓↓↓ ";
            Console.WriteLine(text);
            Msg(pMsg, true);
        }

        public void Msg(string pMsg, bool pIsLog = true) {
            Console.WriteLine("Msg:正在执行 " + pMsg);
            if (pIsLog)
                Log(pMsg);
        }

        public void Log(string pMsg) {
            string text = GetIndent() + MsgNum.ToString() + "正在执行：" + pMsg;
            string time = GetTime(ItemStartTime);
            KGIS.Framework.Utils.LogAPI.Debug(text + " - 耗时：" + time);
        }

        public void Err(string pMsg) {
            string text = GetIndent() + MsgNum.ToString() + "Err：" + pMsg;
            string time = GetTime(ItemStartTime);
            KGIS.Framework.Utils.LogAPI.Debug(text + " - 耗时：" + time);
        }

        /// <summary>
        /// Resets depth to 1 and keeps only the outermost start time before End, so after an
        /// exception the depth returns to 0 however many Starts were left open.
        /// </summary>
        public void Throw() {
            GetTime(InitTime);
            string text = GetIndent() + MsgNum.ToString() + "：------- 程序异常 ------";
            Console.WriteLine(text);
            Err(text);
            MsgNum = 1;
            while (StartTimes.Count > 1) StartTimes.Pop();
            End();
        }

        /// <summary>
        /// 结束当前执行过程
        /// </summary>
        public void End() {
            string time = GetTime(StartTimes.Count > 0 ? StartTimes.Pop() : InitTime);
            string text = GetIndent() + MsgNum.ToString() + "：↑↑↑↑↑↑执行完成，总耗时：" + time + "↑↑↑↑↑↑";
            Console.WriteLine(text);
            MsgNum--;
        }

        private string GetIndent() {
            string indent = string.Empty;
            for (int i = 0; i < MsgNum; i++) {
                indent += "  ";
            }
            return indent;
        }

        /// <summary>
        /// Every call restarts the per-step clock, so a Log or Err reports seconds since the
        /// previous timed call, not since Start.
        /// </summary>
        private string GetTime(DateTime timeA) {
            DateTime now = DateTime.Now;
            // Raw TotalSeconds text, e.g. a 1.5 s step prints "1.5".
            string seconds = (now - timeA).TotalSeconds.ToString();
            ItemStartTime = now;
            return seconds;
        }
    }
}
