/*
 * Builds feature layers from geodatabase or SQLite sources, and runs a land-change summary in the
 * project's BGTJ.sqlite file. DBLayerSourceHelper keeps one workspace object per database path in
 * DicWsAPI and wraps opened feature classes in new layers. BaseTableHelper.GetTheBaseSumTable
 * reads BGYLB, groups it twice through the rebuilt tables JCTJB_Temp and JCTJB_GQ, and then
 * derives two land-class transfer tables from JCTJB_GQ. Inserts go through InsertSQLiteData, which
 * writes each batch in one transaction on its own connection while the summary's main connection
 * stays open.
 */
using ESRI.ArcGIS.DataManagementTools;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using KGIS.Framework.AE;
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessor;
using KGIS.Framework.AE.Enum;
using Kingo.PluginServiceInterface;
using Kingo.PluginServiceInterface.Model;
using System.IO;
using System.Data.SQLite;
using KGIS.Framework.Utils;
using System.Linq;
using System.Data;
using ESRI.ArcGIS.ConversionTools;
using ESRI.ArcGIS.Geometry;
using KGIS.Framework.DBOperator;

namespace QUALARA
{
    /// <summary>
    /// Holds workspaces and layers as settable properties. The two OpenLayer methods return new
    /// layers but do not store them in these properties; only DicWsAPI is filled here.
    /// </summary>
    public class DBLayerSourceHelper
    {
        // Dictionary<数据库文件路径, KgisWsApi>
        public Dictionary<string, IWorkspaceAPI> DicWsAPI
        { get; set; }

        // 本底工作空间
        public IWorkspaceAPI BgWsAPI
        { get; set; }

        // 专类工作空间
        public IWorkspaceAPI ZlWsAPI
        { get; set; }

        // 年末工作空间
        public IWorkspaceAPI NmWsAPI
        { get; set; }

        // 年末土地图斑图层
        public IFeatureLayer NmTbLayer
        { get; set; }

        // 基础土地图斑图层
        public IFeatureLayer JcTbLayer
        { get; set; }

        // 基础属性图层
        public IFeatureLayer JcPdtLayer
        { get; set; }

        // 更新改编图斑图层（更新数据库）
        public IFeatureLayer GxgcTBLayer
        { get; set; }

        // 更新土地图斑图层（更新数据库）
        public IFeatureLayer GxTbLayer
        { get; set; }

        // 更新属性图层（更新数据库）
        public IFeatureLayer GxPdtLayer
        { get; set; }

        // 变更土地图斑图层（变更库）
        public IFeatureLayer BgTbLayer
        { get; set; }

        // 基础土地村界面
        public IFeatureLayer JcCjdcqLayer
        { get; set; }

        // 基础土地村界线
        public IFeatureLayer JcCjdcqJxLayer
        { get; set; }

        // 更新土地村界面
        public IFeatureLayer GxCjdcqLayer
        { get; set; }

        // 更新土地村界更新层（更新数据库）
        public IFeatureLayer GxgcCjdcqLayer
        { get; set; }

        // 更新土地村界线
        public IFeatureLayer GxCjdcqJxLayer
        { get; set; }

        // 基础地类权属单位界面
        public IFeatureLayer JcXzqLayer
        { get; set; }

        // 基础地类权属单位界线
        public IFeatureLayer JcXzqJxLayer
        { get; set; }

        // 更新地类权属单位界面
        public IFeatureLayer GxXzqLayer
        { get; set; }

        // 更新地类权属单位界面层（更新数据库）
        public IFeatureLayer GxgcXzqLayer
        { get; set; }

        // 更新地类权属单位界线
        public IFeatureLayer GxXzqJxLayer
        { get; set; }

        //基础土地村组层
        public IFeatureLayer JcCzcLayer
        {
            get;
            set;
        }
        public IFeatureLayer GxCzcLayer
        {
            get;
            set;
        }
        public IFeatureLayer GxgcCzcLayer
        {
            get;
            set;
        }
        //基础地块
        public IFeatureLayer JcGddbLayer
        {
            get;
            set;
        }
        //更新地块
        public IFeatureLayer GxGddbLayer
        {
            get;
            set;
        }
        /// <summary>
        /// 从服务图层配置中获取图层
        /// </summary>
        /// <param name="pLayerInfo"></param>
        /// <returns></returns>
        public IFeatureLayer OpenLayer(LayerCfg pLayerInfo)
        {
            // Returns null, rather than throwing, when the config is null, when its path or class
            // name is blank, or when the path does not exist. Callers must check for null.
            if (null == pLayerInfo)
                return null;

            if (string.IsNullOrWhiteSpace(pLayerInfo.FcPath) || string.IsNullOrWhiteSpace(pLayerInfo.FcName))
                return null;

            // Both checks are needed because a .gdb source is a directory, while .mdb and SQLite
            // sources are files.
            if (!File.Exists(pLayerInfo.FcPath) && !Directory.Exists(pLayerInfo.FcPath))
                return null;

            // FullName resolves a relative path against the current directory. So "a.gdb" and its
            // absolute spelling share one cache key, as long as the current directory is the same.
            FileInfo fWs = new FileInfo(pLayerInfo.FcPath);

            WorkspaceTypeEnum fWsType = WorkspaceTypeEnum.FileGDB;

            // The suffix test ignores case, so ".GDB" is a file geodatabase too. Anything not
            // ending in ".gdb" or ".mdb" is opened as SQLite.
            if (fWs.FullName.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
                fWsType = WorkspaceTypeEnum.FileGDB;
            else if (fWs.FullName.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                fWsType = WorkspaceTypeEnum.AccessGdb;
            else
                fWsType = WorkspaceTypeEnum.Sqlite;

            // The cache is created on first use, so a helper built without setting DicWsAPI still
            // works.
            if (null == DicWsAPI)
                DicWsAPI = new Dictionary<string, IWorkspaceAPI>();

            // Only one WorkspaceAPI is built per absolute path, and later calls reuse it. The
            // workspace type is therefore fixed by the first call for that path.
            if (!DicWsAPI.ContainsKey(fWs.FullName))
            {
                IWorkspaceAPI newWsApi = new WorkspaceAPI(fWs.FullName, fWsType);

                DicWsAPI.Add(fWs.FullName, newWsApi);
            }

            IFeatureClassAPI fFcApi = DicWsAPI[fWs.FullName].OpenFeatureClass(pLayerInfo.FcName);

            // The layer is named after the feature class alias, not after FcName.
            return new FeatureLayerClass() { FeatureClass = fFcApi.FeatureClass, Name = fFcApi.FeatureClass.AliasName };
        }

        /// <summary>
        /// 基于现有工作空间API打开图层类
        /// </summary>
        /// <param name="pWsAPI"></param>
        /// <param name="pLayerName"></param>
        /// <returns></returns>
        public IFeatureLayer OpenLayer(IWorkspaceAPI pWsAPI, string pLayerName)
        {
            // Unlike the first overload, this one catches any exception from opening the class. It
            // prints the layer name to the console and returns null.
            try
            {
                if (string.IsNullOrWhiteSpace(pLayerName))
                    return null;

                // A workspace object whose CurrentWorkspace is null counts as not open, and the
                // method returns null.
                if (null != pWsAPI && null != pWsAPI.CurrentWorkspace)
                {
                    IFeatureClassAPI fFcApi = pWsAPI.OpenFeatureClass(pLayerName);

                    return new FeatureLayerClass() { FeatureClass = fFcApi.FeatureClass, Name = fFcApi.FeatureClass.AliasName }; ;
                }

                return null;
            }
            catch (Exception)
            {
                Console.WriteLine(string.Format("Err:{0}图层获取失败", pLayerName));

                return null;
            }
        }
    }

    /// <summary>
    /// 汇总表计算辅助类
    /// </summary>
    public class BaseTableHelper
    {
        /// <summary>
        /// 获取基础管理单元变更统计补充表数据
        /// </summary>
        /// <param name="pParm">插件配置信息</param>
        public static void GetTheBaseSumTable(IDGParameter pParm)
        {
            // Runs the change summary as a fixed sequence: aggregate BGYLB, rebuild JCTJB_Temp,
            // re-aggregate into JCTJB_GQ, then build two transfer tables. Each step reads the
            // table made by the step before it.
            KGIS.Framework.DBOperator.IRDBHelper pDbHelper = null;
            try
            {
                // The database is always BGTJ.sqlite directly under the project directory. It must
                // already hold the BGYLB table.
                string dbpath = pParm.PrjInfo.ProjDir + "\\" + "BGTJ.sqlite";
                pDbHelper = RDBFactory.CreateDbHelper("Data Source=" + dbpath, KGIS.Framework.DBOperator.DatabaseType.SQLite);

                if (null == pDbHelper)
                {
                    Console.WriteLine("增量汇总失败，数据库连接错误！");
                    return;
                }
                // The inner query normalises each row before grouping. Ownership codes '10', '20'
                // and '21' become 国有, and every other value becomes 集体, including null. Location
                // codes are cut to 12 characters, so '123456789012345' becomes '123456789012'. A
                // null after-change BGHMSSM becomes '00' and is trimmed; the before-change BGQMSSM
                // is left as it is. BGMJ is then summed for each distinct combination.
                string sql = "SELECT BGQDLBM, BGQQSXZ,BGQZLDWDM,BGQGDLX,BGQGDPDJB,BGQTBXHDM, BGQZZSXDM,BGQCZCSXM,BGQMSSM, BGHDLBM,BGHQSXZ,BGHZLDWDM,BGHGDLX,BGHGDPDJB,BGHTBXHDM,BGHZZSXDM,BGHCZCSXM,BGHMSSM, XZQTZLX,SUM(BGMJ)BGMJ FROM (SELECT BGQDLBM,case when BGQQSXZ = '10' or BGQQSXZ = '20' or BGQQSXZ = '21' then '国有' ELSE '集体'  end BGQQSXZ,case when BGHQSXZ = '10' or BGHQSXZ = '20' or BGHQSXZ = '21' then '国有' ELSE '集体'  end BGHQSXZ,SUBSTR(BGQZLDWDM, 1, 12) BGQZLDWDM,BGQGDLX,BGQGDPDJB,BGQTBXHDM,BGQZZSXDM, BGQCZCSXM,BGQMSSM,BGHDLBM,SUBSTR(BGHZLDWDM, 1, 12) BGHZLDWDM,BGHGDLX, BGHGDPDJB,BGHTBXHDM, BGHZZSXDM,BGHCZCSXM,TRIM(IFNULL(BGHMSSM, '00') ) BGHMSSM,XZQTZLX,BGMJ FROM BGYLB ) GROUP BY BGQDLBM,BGQQSXZ,BGQZLDWDM,BGQGDLX,BGQGDPDJB,BGQTBXHDM,BGQZZSXDM,BGQCZCSXM, BGQMSSM,BGHDLBM,BGHQSXZ,BGHZLDWDM,BGHGDLX,BGHGDPDJB,BGHTBXHDM,BGHZZSXDM,BGHCZCSXM,BGHMSSM,XZQTZLX";

                System.Data.DataTable dt = pDbHelper.ExecuteDatatable2("BASETABLE", sql, true);

                //删除基础临时表
                string delSql = "DROP TABLE JCTJB_Temp";
                pDbHelper.ExecuteSQL(delSql);

                // Dropping and then recreating the table means each run starts with an empty
                // table. All columns are text except BGMJ.
                string sDBName = "Create TABLE JCTJB_Temp ( BGQZLDWDM text(100),BGQQSXZ text(100),BGQGDLX text(100),BGQGDPDJB text(100),BGQCZCSXM text(100),BGQTBXHDM text(100),BGQZZSXDM text(100),BGQMSSM text(100),BGQDLBM text(100),BGHZLDWDM text(100),BGHQSXZ text(100),BGHGDLX text(100),BGHGDPDJB text(100),BGHCZCSXM text(100),BGHTBXHDM text(100),BGHZZSXDM text(100),BGHMSSM text(100),BGHDLBM text(100),BGMJ double(16,10), XZQTZLX text(100)) ";

                //创建基础临时表
                pDbHelper.ExecuteSQL(sDBName);

                // The keys are the result's column names. The dictionary is reused as a scratch
                // row for every record and again for the second result, whose columns have the
                // same names.
                Dictionary<string, string> dic = new Dictionary<string, string>();

                foreach (DataColumn dc in dt.Columns)
                {
                    dic.Add(dc.ColumnName, "空");
                }

                string sql2 = string.Empty;
                List<string> sqlList = new List<string>();
                sqlList.Clear();
                foreach (DataRow drRec in dt.Rows)
                {
                    // Each value is reset to 空 first, so a value from the previous row is never
                    // carried over. Null, DBNull (its ToString is empty) and whitespace all become
                    // 空.
                    for (int i = 0; i < dic.Count; i++)
                    {
                        KeyValuePair<string, string> dicRecKey = dic.ElementAt(i);
                        dic[dicRecKey.Key] = "空";

                        if (drRec[dicRecKey.Key] == null || string.IsNullOrWhiteSpace(drRec[dicRecKey.Key].ToString()))
                        {
                            continue;
                        }
                        // Doubling single quotes keeps the literal valid. For example, O'B is
                        // written as 'O''B'.
                        dic[dicRecKey.Key] = drRec[dicRecKey.Key].ToString().Replace("'", "''");
                    }

                    // Every value is quoted, BGMJ included. Its declared type double(16,10) gives
                    // the column REAL affinity in SQLite, so numeric text is stored as a number.
                    sql2 = string.Format("INSERT INTO JCTJB_Temp ( BGQZLDWDM , BGQQSXZ , BGQGDLX , BGQGDPDJB , BGQCZCSXM , BGQTBXHDM , BGQZZSXDM , BGQMSSM , BGQDLBM , BGHZLDWDM , BGHQSXZ , BGHGDLX , BGHGDPDJB , BGHCZCSXM , BGHTBXHDM , BGHZZSXDM , BGHMSSM , BGHDLBM , BGMJ,XZQTZLX ) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}' , '{9}', '{10}', '{11}', '{12}', '{13}', '{14}', '{15}', '{16}', '{17}' , '{18}','{19}')",
                        dic["BGQZLDWDM"], dic["BGQQSXZ"], dic["BGQGDLX"], dic["BGQGDPDJB"], dic["BGQCZCSXM"], dic["BGQTBXHDM"], dic["BGQZZSXDM"], dic["BGQMSSM"], dic["BGQDLBM"], dic["BGHZLDWDM"], dic["BGHQSXZ"], dic["BGHGDLX"], dic["BGHGDPDJB"], dic["BGHCZCSXM"], dic["BGHTBXHDM"], dic["BGHZZSXDM"], dic["BGHMSSM"], dic["BGHDLBM"], dic["BGMJ"], dic["XZQTZLX"]);

                    sqlList.Add(sql2);
                }

                // Inserts run on a separate connection in one transaction. If any statement fails,
                // InsertSQLiteData logs and rethrows it, none of the statements are committed, and
                // the summary stops here.
                InsertSQLiteData(dbpath, sqlList);

                //清空sql集合
                sqlList.Clear();

                //汇总数据（基础）
                sql = "SELECT BGQDLBM, BGQQSXZ, BGQZLDWDM, BGQGDLX, BGQGDPDJB, BGQTBXHDM, BGQZZSXDM, BGQCZCSXM, BGQMSSM, BGHDLBM, BGHQSXZ, BGHZLDWDM, BGHGDLX, BGHGDPDJB, BGHTBXHDM, BGHZZSXDM, BGHCZCSXM, BGHMSSM, round(sum(ifnull(BGMJ/10000 + 0.0000001,0)),2) AS BGMJ,XZQTZLX FROM JCTJB_Temp GROUP BY BGQDLBM, BGQQSXZ, BGQZLDWDM, BGQGDLX, BGQGDPDJB, BGQTBXHDM, BGQZZSXDM, BGQCZCSXM, BGQMSSM, BGHDLBM, BGHQSXZ, BGHZLDWDM, BGHGDLX, BGHGDPDJB, BGHTBXHDM, BGHZZSXDM, BGHCZCSXM, BGHMSSM,XZQTZLX";

                //获取基础临时表数据
                dt = pDbHelper.ExecuteDatatable2("BASETABLE", sql, true);

                //删除基础临时表
                delSql = "DROP TABLE JCTJB_GQ";
                // By this point dt holds the second aggregate from JCTJB_Temp. BGMJ is divided by
                // 10000, nudged by 0.0000001 per row and rounded to 2 places. For example, 50
                // gives 0.005, then 0.0050001, which rounds to 0.01 instead of falling below half
                // through binary error. Null, empty and whitespace values were all stored as 空, so
                // this regrouping merges groups that the first query kept apart.
                pDbHelper.ExecuteSQL(delSql);

                // Same columns as JCTJB_Temp, plus an autoincrement ID that numbers the summary
                // rows in insertion order.
                string sDBName2 = "Create TABLE JCTJB_GQ ( ID INTEGER PRIMARY KEY AUTOINCREMENT,BGQZLDWDM text(100),BGQQSXZ text(100),BGQGDLX text(100),BGQGDPDJB text(100),BGQCZCSXM text(100),BGQTBXHDM text(100),BGQZZSXDM text(100),BGQMSSM text(100),BGQDLBM text(100),BGHZLDWDM text(100),BGHQSXZ text(100),BGHGDLX text(100),BGHGDPDJB text(100),BGHCZCSXM text(100),BGHTBXHDM text(100),BGHZZSXDM text(100),BGHMSSM text(100),BGHDLBM text(100),BGMJ double(16,10), XZQTZLX text(100) ) ";

                //创建基础临时表
                pDbHelper.ExecuteSQL(sDBName2);

                List<string> sqlList3 = new List<string>();

                sqlList3.Clear();
                //基础汇总数据持久化
                foreach (DataRow drRec in dt.Rows)
                {
                    // Same reset-and-escape step as the first batch, now applied to the rounded
                    // summary rows.
                    for (int i = 0; i < dic.Count; i++)
                    {
                        KeyValuePair<string, string> dicRecKey = dic.ElementAt(i);
                        dic[dicRecKey.Key] = "空";

                        if (drRec[dicRecKey.Key] == null || string.IsNullOrWhiteSpace(drRec[dicRecKey.Key].ToString()))
                        {
                            continue;
                        }
                        dic[dicRecKey.Key] = drRec[dicRecKey.Key].ToString().Replace("'", "''");
                    }

                    sql2 = string.Format("INSERT INTO JCTJB_GQ ( BGQZLDWDM , BGQQSXZ , BGQGDLX , BGQGDPDJB , BGQCZCSXM , BGQTBXHDM , BGQZZSXDM , BGQMSSM , BGQDLBM , BGHZLDWDM , BGHQSXZ , BGHGDLX , BGHGDPDJB , BGHCZCSXM , BGHTBXHDM , BGHZZSXDM , BGHMSSM , BGHDLBM , BGMJ,XZQTZLX ) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}' , '{9}', '{10}', '{11}', '{12}', '{13}', '{14}', '{15}', '{16}', '{17}' , '{18}','{19}')",
                        dic["BGQZLDWDM"], dic["BGQQSXZ"], dic["BGQGDLX"], dic["BGQGDPDJB"], dic["BGQCZCSXM"], dic["BGQTBXHDM"], dic["BGQZZSXDM"], dic["BGQMSSM"], dic["BGQDLBM"], dic["BGHZLDWDM"], dic["BGHQSXZ"], dic["BGHGDLX"], dic["BGHGDPDJB"], dic["BGHCZCSXM"], dic["BGHTBXHDM"], dic["BGHZZSXDM"], dic["BGHMSSM"], dic["BGHDLBM"], dic["BGMJ"], dic["XZQTZLX"]);

                    sqlList3.Add(sql2);
                }

                // Second transaction. If it fails, JCTJB_Temp is already filled but JCTJB_GQ stays
                // empty.
                InsertSQLiteData(dbpath, sqlList3);

                //清空sql集合
                sqlList3.Clear();

                //创建耕园(园子-柑桔)为非耕园的临时表
                pDbHelper.ExecuteSQL(" DROP TABLE HDTDLYXZBHPHTJB_TEMP ");
                // Sums MJ for each pair of 4-character land-class prefixes that changed, such as
                // '0101…' to '0102…', where both MSSM values are '01'. Rows whose prefixes match
                // are left out. A BGQMSSM stored as 空 never matches '01'.
                pDbHelper.ExecuteSQL(" CREATE TABLE HDTDLYXZBHPHTJB_TEMP as select substr(BGQDLBM,1,4) as BGQDLBM,substr(BGHDLBM,1,4) as BGHDLBM,Sum(BGMJ) as MJ from JCTJB_GQ where substr(BGQDLBM,1,4)<>substr(BGHDLBM,1,4) and BGQMSSM='01' and BGHMSSM='01' group by substr(BGQDLBM,1,4),substr(BGHDLBM,1,4) ");

                //创建非耕园的临时表
                pDbHelper.ExecuteSQL(" DROP TABLE TDLYXZBHPHTJB_TEMP ");
                // Same grouping without the MSSM filter, so it covers every changed prefix pair.
                // MJ here is already in the rounded BGMJ/10000 units.
                pDbHelper.ExecuteSQL(" CREATE TABLE TDLYXZBHPHTJB_TEMP as select substr(BGQDLBM,1,4) as BGQDLBM,substr(BGHDLBM,1,4) as BGHDLBM,Sum(BGMJ) as MJ from JCTJB_GQ where substr(BGQDLBM,1,4)<>substr(BGHDLBM,1,4) group by substr(BGQDLBM,1,4),substr(BGHDLBM,1,4) ");
            }
            catch (Exception ex)
            {
                // Failures go back to the caller. The finally block still runs first and closes
                // the connection.
                throw ex;
            }
            finally
            {
                // The connection is closed on success and on failure, unless it is already closed.
                if (null != pDbHelper && pDbHelper.State != KGIS.Framework.DBOperator.ConnectionState.Closed)
                    pDbHelper.DisConnect();
            }
        }
        /// <summary>
        /// 批量执行插入语句
        /// </summary>
        /// <param name="lstSql"></param>
        /// <param name="rdbHelper"></param>
        public static void ExcuteInsertSqlList(List<string> lstSql, IRDBHelper rdbHelper)
        {
            // Runs each statement on its own with no shared transaction. Statements that succeed
            // stay applied even when later ones fail.
            int iResult = 0;
            try
            {
                foreach (string sSql in lstSql)
                {
                    try
                    {
                        // A failing statement is logged together with its SQL text, and the loop
                        // goes on to the next statement.
                        iResult = rdbHelper.ExecuteNonQueryWithException(sSql, CommandType.Text);
                    }
                    catch (Exception ex)
                    {
                        LogAPI.Debug(ex);
                        LogAPI.Debug("出错语句" + sSql);

                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-statement catch. For example, a null list makes
                // the foreach throw here; the error is logged and not rethrown.
                LogAPI.Debug("批量执行SQL语句时失败，异常原因: " + ex + " ; ");
            }
            finally
            {
            }
        }

        /// <summary>
        /// 插入SQLite数据
        /// </summary>
        /// <param name="dbPath">数据库路径</param>
        /// <param name="sqlList">数据集合</param>
        public static void InsertSQLiteData(string dbPath, List<string> sqlList)
        {
            try
            {
                // Uses a new connection to the same file, independent of any IRDBHelper connection
                // the caller holds open.
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + dbPath))
                {
                    con.Open();

                    // All statements in the list share one transaction, so a batch is written
                    // completely or not at all.
                    using (SQLiteTransaction transaction = con.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(con))
                        {
                            // An empty list runs no commands and simply commits an empty
                            // transaction.
                            for (int k = 0; k < sqlList.Count(); k++)
                            {
                                command.CommandText = sqlList[k];
                                command.ExecuteNonQuery();
                            }
                        }

                        // Commit happens only after every statement has run. An exception before
                        // this point leaves the transaction uncommitted when it is disposed.
                        transaction.Commit();
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                LogAPI.Debug("批量插入SQLite数据(地址:" + dbPath + ") 执行失败,异常原因: " + ex + " ; ");
                // Errors are logged and rethrown, so callers learn that the insert failed.
                throw ex;
            }
        }
    }
}
