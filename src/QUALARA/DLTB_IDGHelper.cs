/*
 * Execute turns a baseline layer (JcTbLayer) and a change layer (BgTbLayer) into features for the
 * incremental DLTBGX and DLTBGXGC layers. It copies both layers into a temporary file geodatabase,
 * overlays them with Identity, copies the overlay table into a SQLite file and classifies each
 * piece into a BGXW value with SQL. It then spreads area differences in 0.01 steps so that the
 * pieces of each multi-piece BSM add up to its TBMJ, optionally calibrates rows with XZQTZLX '2'
 * against the project's control totals, and hands out new BSM and TBBH values per change feature.
 * GDPDExcute runs inside ProcessBGTB, before the change layer is copied, and reads the coefficient
 * dictionary that Execute builds from BG_GDLXConfig.xml, so that dictionary has to exist first.
 * State passes through the fields Parm, xDoc, GDEntitys and TempDbPath, and OpenDB must fill the
 * layer fields before anything else runs.
 */
using ESRI.ArcGIS.Carto;
using KGIS.Framework.AE;
using KGIS.Framework.AE.GPHelper;
using KGIS.Framework.Utils.ExtensionMethod;
using QUALARA.Helper;
using Kingo.PluginServiceInterface;
using Kingo.PluginServiceInterface.Model;
using KGIS.Framework.Utils;
using DbOpertor = KGIS.Framework.DBOperator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ESRI.ArcGIS.Geodatabase;
using System.Data;
using LogHelper = KGIS.Framework.Utils;
using ESRI.ArcGIS.Geometry;

namespace QUALARA
{
    public partial class DLTB_IDGHelper : BaseIDG
    {
        //比较时变更图层
        private IFeatureClass BGFeatureClass = null;
        //比较时基础图层
        private IFeatureLayer JCFeatureLayer = null;
        //检查文件信息
        private string TempDbPath = string.Empty;
        /// <summary>
        /// Set by Execute to Temp.sqlite inside the same temporary folder whose TempGDB.gdb path is
        /// held in TempDbPath; the overlay table is copied into this file for the SQL steps.
        /// </summary>
        private string TempSqlitePath = string.Empty;
        //过程表存储空间
        private IWorkspace pOutWork = null;

        //多线程操作面积字典信息
        private Dictionary<int, double> AreaList = new Dictionary<int, double>();
        //年度变更百分比读取的信息表
        private XDocument xDoc;
        //地类变更数据接受实体
        private List<GDEntity> GDEntitys;
        //数据库信息表
        private IDGParameter Parm = null;

        /// <summary>
        /// Hand-off slots between SetKCXS and Save: SetKCXS fills the GDLX/GDPDJB pair to match and
        /// puts the KCDLXS value to write in obj, then calls Save, which reads all three.
        /// </summary>
        private string GDLX = null;
        private string GDPDJB = null;
        private object obj = null;

        /// <summary>
        /// Argument bundle for CalculateArea, which receives it as a plain object. StrLayer is a
        /// layer serialized for GeoDBAPI.DeSerialzedPersist, and BsmList limits which BSM values
        /// get an area computed.
        /// </summary>
        public class CalcAreaParm
        {
            public String StrLayer
            { get; set; }
            public Int32 StartIndex
            { get; set; }
            public List<string> BsmList
            { get; set; }
        }

        /// <summary>
        /// Runs the whole extraction in a fixed order, and each later SQL step assumes the earlier
        /// ones have run. For example, BGXW is filled in precedence order, and each statement
        /// touches only rows that are still NULL. Any exception is logged and printed with an Err:
        /// prefix and is not rethrown. The finally block only releases the two cursors.
        /// </summary>
        public void Execute(IDGParameter parm)
        {
            // Kept in a field because GDPDExcute, GetMaxTBBH, GetNewBSM and Save read Parm instead
            // of taking the parameter.
            Parm = parm;
            // Start time for the elapsed-time log line at the end.
            DateTime dt = DateTime.Now;

            IFeatureLayer jcLayer = null;
            IFeatureLayer bgLayer = null;
            IFeatureLayer tempLayer = null;
            IFeatureLayer tempProcLayer = null;

            IFeature tempFeture = null;
            IFeatureCursor tempFetureCursor = null;
            IFeatureCursor cursor = null;

            IFeatureClassAPI outFcAPI = null;
            GPParamClass gpParm = new GPParamClass();

            try
            {
                // Opens the BG, ZL, NM and baseline workspaces and sets the layer fields that
                // every later step reads.
                OpenDB(parm);

                GDEntitys = new List<GDEntity>();

                // Every Item element must carry the GDLX, GDPDJB, GDPDJBMC and KCDLXS attributes.
                // Attributes(...).Single() throws InvalidOperationException when one is missing,
                // which ends the run in the catch below.
                xDoc = XDocument.Load(parm.PrjInfo.ProjDir + "\\BG_GDLXConfig.xml");

                foreach (XElement element in xDoc.Descendants("Item"))
                {
                    GDEntity model = new GDEntity();
                    model.GDLX = element.Attributes("GDLX").Single().Value;
                    model.GDPDJB = element.Attributes("GDPDJB").Single().Value;
                    model.GDPDJBMC = element.Attributes("GDPDJBMC").Single().Value;
                    decimal kcdlxs;

                    // An empty or non-numeric KCDLXS becomes 0 in the entity, so SetKCXS below
                    // writes "0" back into the file for it.
                    if (decimal.TryParse(element.Attributes("KCDLXS").Single().Value, out kcdlxs))
                        model.KCDLXS = kcdlxs;
                    else
                        model.KCDLXS = 0;
                    GDEntitys.Add(model);
                }

                // Rewrites KCDLXS in the XML with the parsed values, saving the file once per
                // entity. It must follow the loop above because Save searches GDEntitys.
                SetKCXS();

                var dic = new Dictionary<string, decimal>();

                foreach (XElement element in xDoc.Descendants("Item"))
                {
                    string GDLX = element.Attributes("GDLX").Single().Value;
                    string GDPDJB = element.Attributes("GDPDJB").Single().Value;
                    string KCDLXS = element.Attributes("KCDLXS").Single().Value;
                    // Unlike the TryParse above, Convert.ToDecimal throws on a non-numeric KCDLXS;
                    // only an empty string is mapped to 0 here.
                    var XS = Convert.ToDecimal(element.Attributes("KCDLXS").Single().Value == "" ? "0" : element.Attributes("KCDLXS").Single().Value);
                    // The key is GDLX and GDPDJB joined by a hyphen: GDLX TT with GDPDJB 2 gives
                    // TT-2, the same form GDPDExcute builds. Two Items with the same pair make
                    // dic.Add throw ArgumentException.
                    string key = string.Format("{0}-{1}", GDLX, GDPDJB);
                    dic.Add(key, XS);
                }

                // Must be set before ProcessBGTB, because GDPDExcute reads this dictionary through
                // Parm, which is this same object.
                parm.KCXSDic = dic;

                // TempDbPath must be set before ProcessBGTB and GDPDExcute, which write TB_PD,
                // JC_DLTB, DLTBGX and DLTBGXGC into it.
                string sqliteDB = CreateTempDB($"{parm.PrjInfo.ProjDir}\\DLTB");      //创建临时数据库
                TempDbPath = Path.Combine(sqliteDB, "TempGDB.gdb");

                AttributeBatchAssignmentHelper sameHelper = new AttributeBatchAssignmentHelper();
                sameHelper.AttributeBatchAssignment(JcTbLayer, BgTbLayer, parm.PrjInfo.CODE, parm.PrjInfo.ProjDir);

                //增量图斑库处理
                ITable gxTbTable = GxTbLayer.FeatureClass as ITable;
                // Both target layers in the incremental database are emptied up front. GXFcToFc
                // and GXGCFcToFc only insert, so a rerun would otherwise add the same features
                // again.
                gxTbTable.DeleteSearchedRows(null);

                ITable gxgcTbTable = GxgcTBLayer.FeatureClass as ITable;
                gxgcTbTable.DeleteSearchedRows(null);

                string tempdb = sqliteDB + "\\Temp.sqlite";
                TempSqlitePath = tempdb;
                Console.WriteLine("Msg:正在处理变更图斑数据...");

                //更新变更图斑数据
                IFeatureLayer tempBGTB = ProcessBGTB();
                // 测试临时gdb
                IWorkspaceAPI wsTempAPI = new WorkspaceAPI(TempDbPath, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);

                // DLTBGXGC is the Identity output written by ProcessBGTB. Identity names each
                // input's source id FID_ plus the input's name and adds _1 to clashing fields of
                // the second input. That is why the SQL below pairs a field X with X_1 and uses
                // FID_DLTBGX and FID_JC_DLTB.
                IFeatureClassAPI tempBGGCAPI = wsTempAPI.OpenFeatureClass("DLTBGXGC");

                // Wrapped as a layer so it can serve both for the area pass and as the second
                // input of the Update overlay near the end.
                tempLayer = new FeatureLayerClass() { FeatureClass = tempBGGCAPI.FeatureClass };

                #region  将过程数据写入到一个sqlite中
                // Opens the SQLite file as an Esri workspace for TableToTable, while sqlHelper
                // below runs plain SQL against the same file. CreateDBWorkspace returns null if
                // the file does not exist, and TableToTable then returns false without copying.
                pOutWork = CreateDBWorkspace(tempdb);
                DbOpertor.IRDBHelper sqlHelper = DbOpertor.RDBFactory.CreateDbHelper("Data Source=" + tempdb, DbOpertor.DatabaseType.SQLite);
                // Removes an earlier copy before the table is copied again; TableToTable also
                // deletes a table of the same name on its own.
                sqlHelper.ExecuteSQL(" drop table DLTBGXGC ");
                //GDB转SQLite数据库中数据表格
                TableToTable(wsTempAPI.CurrentWorkspace as IFeatureWorkspace, pOutWork, "DLTBGXGC");
                // FID_DLTBGX drives the BGXW grouping and the per-change-feature updates below.
                sqlHelper.ExecuteSQL("CREATE INDEX IDX_FID_DLTBGX ON DLTBGXGC (FID_DLTBGX);");
                // New identifier and parcel number are cleared so that the "BSM_1 is null" tests
                // later only see values set in this run; BZ_1, the change parcel's remark until
                // now, likewise, so it holds only the only-location flag set below.
                sqlHelper.ExecuteSQL("update dltbgxgc set BSM_1= null,TBBH_1=null,BZ_1=null");

                // Blank and whitespace-only text becomes '' and NULL numbers become 0, so the
                // attribute comparisons below treat NULL and blank alike. GDLX and XZQTZLX go the
                // other way, to NULL, so the tests for XZQTZLX is null here and in the final
                // export also catch blank values.
                sqlHelper.ExecuteSQL(@"Update DLTBGXGC set KCDLBM ='' where KCDLBM ISNULL or KCDLBM='  '  or TRIM(KCDLBM)='';
                Update DLTBGXGC set KCXS=0 where KCXS  ISNULL ;
                Update DLTBGXGC set GDLX =Null where GDLX  ISNULL or GDLX='  ' or TRIM(GDLX)='';
                Update DLTBGXGC set GDPDJB ='' where GDPDJB  ISNULL or GDPDJB='  ' or TRIM(GDPDJB)='';
                Update DLTBGXGC set XZDWKD=0 where XZDWKD  ISNULL ;
                Update DLTBGXGC set TBXHDM ='' where TBXHDM  ISNULL or TBXHDM='  ' or TRIM(TBXHDM)='';
                Update DLTBGXGC set TBXHMC ='' where TBXHMC  ISNULL or TBXHMC='  ' or TRIM(TBXHMC)='';
                Update DLTBGXGC set ZZSXDM ='' where ZZSXDM  ISNULL or ZZSXDM='  ' or TRIM(ZZSXDM)='';
                Update DLTBGXGC set ZZSXMC ='' where ZZSXMC  ISNULL or ZZSXMC='  ' or TRIM(ZZSXMC)='';
                Update DLTBGXGC set GDDB =0 where GDDB  ISNULL;
                Update DLTBGXGC set FRDBS ='' where FRDBS  ISNULL or FRDBS='  '  or TRIM(FRDBS)='';
                Update DLTBGXGC set CZCSXM ='' where CZCSXM  ISNULL or CZCSXM='  ' or TRIM(CZCSXM)='';
                Update DLTBGXGC set MSSM ='' where MSSM  ISNULL or MSSM='  ' or TRIM(MSSM)='';
                Update DLTBGXGC set HDMC ='' where HDMC  ISNULL or HDMC='  ' or TRIM(HDMC)='';
                Update DLTBGXGC set XZQTZLX =NULL where XZQTZLX ='' or XZQTZLX=' ' or TRIM(XZQTZLX)='';");

                Console.WriteLine("Msg:正在进行变更行为赋值...");
                // BGXW is set in precedence order, and each later statement touches only rows not
                // yet set. The first '2' goes to every row whose FID_DLTBGX occurs more than once,
                // meaning one DLTBGX feature was cut into several pieces. The value -1, which
                // marks pieces with no DLTBGX feature, is excluded.
                sqlHelper.ExecuteSQL(" UPDATE DLTBGXGC set BGXW='2' where FID_DLTBGX in (select FID_DLTBGX from DLTBGXGC where FID_DLTBGX <> -1  GROUP BY FID_DLTBGX HAVING COUNT(FID_DLTBGX) > 1) ");
                // Rows still unset whose BSM occurs more than once also become '2', because their
                // baseline feature is split. For example, a baseline feature crossed by two change
                // features yields two rows with its BSM, and both become '2'.
                sqlHelper.ExecuteSQL(" UPDATE DLTBGXGC set BGXW='2' where BGXW IS NULL and BSM in (select BSM from DLTBGXGC GROUP BY BSM HAVING COUNT(BSM) > 1 )  ");
                // Remaining rows with XZQTZLX NULL become '0' when every listed attribute equals
                // its _1 counterpart after TRIM, with NULL compared as '' or 0. A piece with
                // XZQTZLX set therefore never becomes '0'.
                sqlHelper.ExecuteSQL(@"update dltbgxgc set bgxw='0' WHERE XZQTZLX is null and OBJECTID in (select objectid from DLTBGXGC WHERE BGXW is null 
                and TRIM(IfNull(ZLDWDM,'')) = TRIM(IfNull(ZLDWDM_1,''))
                and TRIM(IfNull(ZLDWMC,'')) = TRIM(IfNull(ZLDWMC_1,''))
                and TRIM(IfNull(QSDWDM,'')) = TRIM(IfNull(QSDWDM_1,''))
                and TRIM(IfNull(QSDWMC,'')) = TRIM(IfNull(QSDWMC_1,''))
                and TRIM(IfNull(DLBM,'')) = TRIM(IfNull(DLBM_1,''))
                and TRIM(IfNull(DLMC,'')) = TRIM(IfNull(DLMC_1,''))
                and TRIM(IfNull(QSXZ,'')) = TRIM(IfNull(QSXZ_1,''))
                and TRIM(IfNull(KCDLBM,'')) = TRIM(IfNull(KCDLBM_1,''))
                and (IfNull(KCXS,0) = IfNull(KCXS_1,0))
                and TRIM(IfNull(GDLX,'')) = TRIM(IfNull(GDLX_1,''))
                and TRIM(IfNull(GDPDJB,'')) = TRIM(IfNull(GDPDJB_1,''))
                and (IfNull(XZDWKD,0) = IfNull(XZDWKD_1,0))
                and TRIM(IfNull(TBXHDM,'')) = TRIM(IfNull(TBXHDM_1,''))
                and TRIM(IfNull(TBXHMC,'')) = TRIM(IfNull(TBXHMC_1,''))
                and TRIM(IfNull(ZZSXDM,'')) = TRIM(IfNull(ZZSXDM_1,''))
                and TRIM(IfNull(ZZSXMC,'')) = TRIM(IfNull(ZZSXMC_1,''))
                and (IfNull(GDDB,0) = IfNull(GDDB_1,0))
                and TRIM(IfNull(FRDBS,'')) = TRIM(IfNull(FRDBS_1,''))
                and TRIM(IfNull(CZCSXM,'')) = TRIM(IfNull(CZCSXM_1,''))
                and TRIM(IfNull(MSSM,'')) = TRIM(IfNull(MSSM_1,''))
                and TRIM(IfNull(HDMC,'')) = TRIM(IfNull(HDMC_1,''))
				)");
                // What is left is a one-to-one piece that differs in at least one attribute or has
                // XZQTZLX set, so it becomes '1'.
                sqlHelper.ExecuteSQL("update dltbgxgc set bgxw='1' where bgxw is null;");

                // XZQTZLX '3' overrides the earlier value. None of these rows were '0', since '0'
                // required XZQTZLX NULL.
                sqlHelper.ExecuteSQL("update dltbgxgc set bgxw='3' where xzqtzlx = '3';");

                // Unchanged pieces are dropped here, so every later query sees only '1', '2' and
                // '3'.
                sqlHelper.ExecuteSQL("delete from dltbgxgc where bgxw='0';");

                #endregion


                #region  [面积平差]
                Console.WriteLine("Msg:正在进行面积平差...");
                // Baseline BSMs that still occur more than once are the split features whose
                // pieces need area adjustment. TBMJ is a bare column in a GROUP BY, so SQLite
                // takes it from one row of the group, and the pieces are expected to share it.
                DataTable dt1 = sqlHelper.ExecuteDatatable("tab",
                    "select BSM,TBMJ from DLTBGXGC GROUP BY BSM HAVING count(BSM)>1", true
                    );

                List<string> bsmInfo = new List<string>();
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt1.Rows)
                    {
                        string bsm = ExtendMethd.ToTrim(dr["BSM"]);
                        if (!bsmInfo.Contains(bsm))
                            bsmInfo.Add(bsm);
                    }
                }

                // Areas are measured on the geodatabase copy because the SQLite table holds no
                // shapes. areaDic is keyed by the geodatabase OID and read below with the OBJECTID
                // column of the SQLite copy, so the two numberings must match.
                tempFetureCursor = tempLayer.FeatureClass.Search(
                    new QueryFilterClass() { SubFields = "OBJECTID,BSM,TBMJ,SHAPE" }, true);

                int tbmjIndex = tempLayer.FeatureClass.FindField("TBMJ");
                int bsmIndex = tempLayer.FeatureClass.FindField("BSM");
                tempFeture = null;

                Dictionary<int, double> areaDic = new Dictionary<int, double>();
                while ((tempFeture = tempFetureCursor.NextFeature()) != null)
                {
                    string bsm = ExtendMethd.ToTrim(tempFeture.get_Value(bsmIndex));
                    if (!bsmInfo.Contains(bsm))
                        continue;
                    // ShapeCopy is used because the cursor recycles its feature object. The result
                    // is an ellipsoidal area rounded to 2 decimals; a spatial reference that
                    // GetEllipseArea does not recognise yields -1, which is stored as it is.
                    double area = GetEllipseArea(tempFeture.ShapeCopy);
                    areaDic.Add(tempFeture.OID, ExtendMethd.ToDouble(area));
                }

                // All rows are read, so each split BSM can be expanded into its pieces with
                // DataTable.Select.
                DataTable qgdl_data = sqlHelper.ExecuteDatatable("tab",
                    "select OBJECTID,BSM,ZLDWDM_1,TBMJ from DLTBGXGC ", true
                    );

                Dictionary<int, double> adjtList = new Dictionary<int, double>();
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt1.Rows)
                    {
                        // The baseline TBMJ is the control total that the pieces' measured areas
                        // must add up to.
                        double KZMJ = ExtendMethd.ToDouble(dr["TBMJ"]);

                        List<Adjustment> shpList = new List<Adjustment>();
                        DataRow[] drs = qgdl_data.Select(string.Format("BSM ='{0}'", dr["BSM"]));
                        foreach (DataRow dr1 in drs)
                        {
                            Adjustment a = new Adjustment();
                            a.ID = ExtendMethd.ToInt(dr1["OBJECTID"]);
                            // A piece with no measured area keeps whatever bgmj an Adjustment
                            // starts with; AreaAdjustment then spreads the difference over all
                            // pieces.
                            if (areaDic.ContainsKey(a.ID))
                                a.bgmj = areaDic[a.ID];
                            shpList.Add(a);
                        }

                        if (shpList.Count == 0)
                            continue;

                        // AreaAdjustment builds a sorted list of the same Adjustment objects and
                        // changes their bgmj, so the values read back here are the adjusted ones.
                        AreaAdjustment(shpList, KZMJ);
                        foreach (Adjustment a in shpList)
                        {
                            if (!adjtList.ContainsKey(a.ID))
                                adjtList.Add(a.ID, a.bgmj);
                        }
                    }
                }

                //为BSM赋值
                string bsmnew = GetNewBSM(new List<IFeatureClass> { JcTbLayer.FeatureClass });

                // Highest existing TBBH per 12-character ZLDWDM prefix in the baseline layer; the
                // numbering loop below continues each counter from there.
                Dictionary<string, int> xzqMax = new Dictionary<string, int>();
                GetMaxTBBH(JcTbLayer.FeatureClass, ref xzqMax);

                // One transaction around the per-row updates avoids a commit for every statement.
                sqlHelper.BeginTransaction();

                foreach (int objid in adjtList.Keys)
                {
                    sqlHelper.ExecuteSQL(string.Format(
                        "update dltbgxgc set tbbgmj={1} where objectid={0};",
                        objid, adjtList[objid]));
                }
                sqlHelper.Commit();

                #endregion

                #region 面积调整

                //处理变化面积为零的
                DataTable BHMJ_Z = sqlHelper.ExecuteDatatable("tab",
                                        "select OBJECTID,BSM,ZLDWDM_1,TBMJ from DLTBGXGC where (bgxw='2' or bgxw='3') and bsm_1 is null and tbbh_1 is null and tbbgmj is null", true
                                        );
                // '2' and '3' rows that AreaAdjustment did not touch, because their BSM occurs
                // once, take their full TBMJ. BSM_1 and TBBH_1 are still NULL on every row at this
                // point: they were cleared above and are first filled by the next statement.
                sqlHelper.BeginTransaction();
                foreach (DataRow dr in BHMJ_Z.Rows)
                {
                    sqlHelper.ExecuteSQL(string.Format("update dltbgxgc set tbbgmj=TBMJ where objectid={0};", dr["OBJECTID"]));
                }
                sqlHelper.Commit();

                // '1' rows carry over the baseline area, BSM and TBBH unchanged as their new
                // values.
                sqlHelper.ExecuteSQL(string.Format(
                        @"update dltbgxgc set tbbgmj=TBMJ,BSM_1=BSM,TBBH_1=TBBH where BGXW='1'"));
                // For '1' rows the new-feature area equals the piece area. Other rows get
                // shape_area_1 from the per-change-feature sums further down, and some '1' rows
                // are overwritten there as well.
                sqlHelper.ExecuteSQL(string.Format(
                        @"update dltbgxgc set shape_area_1=tbbgmj where BGXW='1'"));
                //调整面积校准

                DataTable pc = sqlHelper.ExecuteDatatable("pc",
                                        "select sum(tbbgmj) from dltbgxgc where xzqtzlx='2'", true);
                // Current total of adjusted area over the XZQTZLX '2' rows; the calibration below
                // runs only when this total is positive.
                double TZQHDLMJ = ExtendMethd.ToDouble(pc.Rows[0][0]);

                // KZMJ holds the project's control areas. agriculArea, which is TZQ_LDMJ minus
                // TZH_LDMJ rounded to 2 decimals, is the total the XZQTZLX '2' rows should reach.
                if (parm.PrjInfo.KZMJ != null && TZQHDLMJ > 0)
                {
                    //待调整数值
                    var agriculArea = ExtendMethd.ToDouble(
                        parm.PrjInfo.KZMJ.TZQ_LDMJ - parm.PrjInfo.KZMJ.TZH_LDMJ, 2);
                    bool IsOk = false;
                    // All four control values at zero is treated as absent control data, and
                    // calibration is skipped.
                    if (parm.PrjInfo.KZMJ.TZQ_LDMJ == 0
                        && parm.PrjInfo.KZMJ.TZH_LDMJ == 0
                        && parm.PrjInfo.KZMJ.TZQ_HDMJ == 0
                        && parm.PrjInfo.KZMJ.TZH_HDMJ == 0)
                    {
                        IsOk = false;
                    }
                    else
                    {
                        IsOk = true;
                    }
                    if (IsOk)
                    {
                        // result is the remaining gap in 2-decimal units. For example, a target of
                        // 800.50 against a current sum of 800.47 gives 0.03 to add.
                        var result = ExtendMethd.ToDouble(agriculArea - TZQHDLMJ, 2);

                        // Each pass moves up to no2 candidate rows by 0.01 toward the target and
                        // shrinks the absolute value of result by 0.01 for each row touched. A gap
                        // of 0.03 with only two candidate rows therefore takes two passes. The
                        // loop also stops when no candidate rows remain.
                        while (result != 0) {
                            // Number of 0.01 steps still needed, used as the LIMIT on how many
                            // rows one pass may touch.
                            int no2 = ExtendMethd.ToInt(Math.Abs(result / 0.01));
                            string query = string.Format(@"select  objectid,tbbgmj,bsm,xzqtzlx,bgxw from dltbgxgc where xzqtzlx = '2' and bgxw = '2' and tbbgmj<>tbmj ORDER by tbbgmj desc LIMIT {0}",
                                no2);
                            // Candidates are '2' rows with XZQTZLX '2' whose area already differs
                            // from TBMJ, largest first.
                            DataTable td = sqlHelper.ExecuteDatatable("temp", query, true);
                            if (td.Rows.Count == 0)
                                break;
                            // Rows of the same BSMs with XZQTZLX '0' or NULL; they absorb the
                            // opposite change so each BSM's total stays equal to its TBMJ.
                            query = string.Format(@"select * from dltbgxgc where (xzqtzlx='0' or xzqtzlx is null) and bsm in (
                                        select bsm from dltbgxgc where xzqtzlx = '2' and bgxw = '2' and tbbgmj<>tbmj ORDER by tbbgmj desc LIMIT {0}
                                        )", no2);
                            DataTable td2 = sqlHelper.ExecuteDatatable("temp2", query, true);
                            // xz2BsmNum counts, per BSM, how many candidate rows were stepped in
                            // this pass. xz0BsmHasBeenProcess lets only one compensating row per
                            // BSM take that whole count.
                            Dictionary<string, int> xz2BsmNum = new Dictionary<string, int>();
                            Dictionary<string, int> xz0BsmHasBeenProcess = new Dictionary<string, int>();
                            #region -------------按比例摊派-----------
                            sqlHelper.BeginTransaction();
                            // The SQL step changes every candidate row, while the loops below
                            // mirror it only for rows present in adjtList, which GXGCFcToFc later
                            // prefers over the table's TBBGMJ.
                            var tpSql = string.Format(@"
update dltbgxgc set tbbgmj=tbbgmj+0.01 where objectid in (select  objectid from dltbgxgc where xzqtzlx = '2' and bgxw = '2' and tbbgmj<>tbmj ORDER by tbbgmj DESC LIMIT {0})", no2);
                            if (result < 0)
                            {
                                tpSql = string.Format(@"
update dltbgxgc set tbbgmj=tbbgmj-0.01 where objectid in (select  objectid from dltbgxgc where xzqtzlx = '2' and bgxw = '2' and tbbgmj<>tbmj ORDER by tbbgmj DESC LIMIT {0})", no2);
                            }    
                            sqlHelper.ExecuteSQL(tpSql);

                            // Mirrors the SQL step in adjtList, rounded to 2 decimals; only rows
                            // in adjtList are counted toward their BSM.
                            for (int i = 0; i < td.Rows.Count; i++)
                            {
                                if (result>0)
                                {
                                    int objid = ExtendMethd.ToInt(td.Rows[i]["OBJECTID"]);
                                    string bsm = ExtendMethd.ToTrim(td.Rows[i]["BSM"]);
                                    string xz = ExtendMethd.ToTrim(td.Rows[i]["XZQTZLX"]);
                                    if (adjtList.ContainsKey(objid))
                                    {
                                        if (xz2BsmNum.ContainsKey(bsm))
                                        {
                                            xz2BsmNum[bsm] = xz2BsmNum[bsm] + 1;
                                        }
                                        else {
                                            xz2BsmNum.Add(bsm, 1);
                                        }
                                        adjtList[objid] = ExtendMethd.ToDouble(adjtList[objid] + 0.01,2);
                                    }
                                }
                                else
                                {
                                    int objid = ExtendMethd.ToInt(td.Rows[i]["OBJECTID"]);
                                    string bsm = ExtendMethd.ToTrim(td.Rows[i]["BSM"]);
                                    string xz = ExtendMethd.ToTrim(td.Rows[i]["XZQTZLX"]);
                                    if (adjtList.ContainsKey(objid))
                                    {
                                        if (xz2BsmNum.ContainsKey(bsm))
                                        {
                                            xz2BsmNum[bsm] = xz2BsmNum[bsm] + 1;
                                        }
                                        else
                                        {
                                            xz2BsmNum.Add(bsm, 1);
                                        }
                                        adjtList[objid] = ExtendMethd.ToDouble(adjtList[objid] - 0.01, 2);
                                    }
                                }
                            }

                            // Compensation: the first row per BSM found in adjtList gets 0.01
                            // times that BSM's count in the opposite direction, both in adjtList
                            // and in the table. For example, two candidate rows of one BSM raised
                            // by 0.01 each lower one of its other rows by 0.02.
                            for (int i = 0; i < td2.Rows.Count; i++)
                            {
                                if (result > 0)
                                {
                                    int objid = ExtendMethd.ToInt(td2.Rows[i]["OBJECTID"]);
                                    string bsm = ExtendMethd.ToTrim(td2.Rows[i]["BSM"]);
                                    string xz = ExtendMethd.ToTrim(td2.Rows[i]["XZQTZLX"]);
                                    if (adjtList.ContainsKey(objid))
                                    {
                                        if (xz0BsmHasBeenProcess.ContainsKey(bsm))
                                        {
                                            continue;
                                        }
                                        xz0BsmHasBeenProcess.Add(bsm, 1);
                                        double multApply = 0.01 * xz2BsmNum[bsm];

                                        adjtList[objid] = ExtendMethd.ToDouble(adjtList[objid] - multApply, 2);

                                        sqlHelper.ExecuteSQL(string.Format(
                                        "update dltbgxgc set tbbgmj=tbbgmj-{0} where objectid={1}", multApply, objid));
                                    }
                                }
                                else
                                {
                                    int objid = ExtendMethd.ToInt(td2.Rows[i]["OBJECTID"]);
                                    string bsm = ExtendMethd.ToTrim(td2.Rows[i]["BSM"]);
                                    string xz = ExtendMethd.ToTrim(td2.Rows[i]["XZQTZLX"]);
                                    if (adjtList.ContainsKey(objid))
                                    {
                                        if (xz0BsmHasBeenProcess.ContainsKey(bsm))
                                        {
                                            continue;
                                        }
                                        xz0BsmHasBeenProcess.Add(bsm, 1);
                                        double multApply = 0.01 * xz2BsmNum[bsm];

                                        adjtList[objid] = ExtendMethd.ToDouble(adjtList[objid] + multApply, 2);

                                        sqlHelper.ExecuteSQL(string.Format(
                                        "update dltbgxgc set tbbgmj=tbbgmj+{0} where objectid={1}", multApply, objid));
                                    }
                                }
                            }

                            // Each pass commits on its own, so the next pass's SELECTs see the new
                            // areas and the new LIMIT order.
                            sqlHelper.Commit();
                            #endregion-------------按比例摊派-----------
                            // Rounded to 2 decimals so that repeated subtraction of 0.01 cannot
                            // leave a tiny nonzero value that keeps the loop running.
                            if (result > 0)
                            {
                                result = Math.Round(result - td.Rows.Count * 0.01,2);
                            }
                            else if(result<0)
                            {
                                result = Math.Round(result + td.Rows.Count * 0.01, 2);
                            }
                        }
                    }
                }
                #endregion

                #region 调整图形数据

                // One row per DLTBGX source feature, with bghtbmj the sum of its pieces' adjusted
                // areas. '1' rows join only when XZQTZLX is '1' or the first 12 characters of
                // ZLDWDM change. SQLite's substr(x,0,13) counts position 0 as before the first
                // character, so it returns exactly 12 characters. BGXW, BSM and XZQTZLX are bare
                // columns taken from one row of each group.
                DataTable sameDT = sqlHelper.ExecuteDatatable("tab", @"select FID_DLTBGX,sum(tbbgmj) bghtbmj,ZLDWDM_1,BGXW,BSM,XZQTZLX from dltbgxgc where bgxw='2' or bgxw='3' or xzqtzlx='1' or (bgxw='1' and substr(ZLDWDM,0,13)<>substr(ZLDWDM_1,0,13)) group by FID_DLTBGX;", true);
                sqlHelper.BeginTransaction();
                foreach (DataRow dr in sameDT.Rows)
                {
                    string xzqMaxC10 = string.Empty;
                    string curBsm = string.Empty;
                    string xzqtzlx=ExtendMethd.ToTrim( dr["XZQTZLX"]);
                    // Groups other than plain '1' rows get a fresh BSM. A '1' group whose XZQTZLX
                    // is not '1' keeps its own BSM and does not advance the counter.
                    if (ExtendMethd.ToTrim(dr["BGXW"]) != "1" || ExtendMethd.ToTrim(dr["XZQTZLX"])=="1")
                    {
                        // bsmnew is a 10-character prefix plus an 8-digit counter, and the counter
                        // is advanced before use. If the baseline's highest counter is 00000123,
                        // GetNewBSM returns one ending in 00000124, and the first group here gets
                        // 00000125.
                        string bsmcur = bsmnew.Substring(0, 10);
                        int bsmCurNum = ExtendMethd.ToInt(bsmnew.Substring(10)) + 1;
                        bsmnew = bsmcur + bsmCurNum.ToString().PadLeft(8, '0');
                    }
                    else
                    {
                        curBsm = ExtendMethd.ToTrim(dr["BSM"]);
                    }

                    // Every group, including those that keep their BSM, takes the next TBBH for
                    // its 12-character ZLDWDM_1 prefix; a prefix not seen in the baseline starts
                    // at 1.
                    string xzq = ExtendMethd.ToTrim(dr["ZLDWDM_1"]);
                    if (xzq.Length > 12) xzq = xzq.Substring(0, 12);
                    if (xzqMax.ContainsKey(xzq))
                    {
                        xzqMax[xzq] = xzqMax[xzq] + 1;
                        xzqMaxC10 = ExtendMethd.ToTrim(xzqMax[xzq]);
                    }
                    else
                    {
                        xzqMax.Add(xzq, 1);
                        xzqMaxC10 = ExtendMethd.ToTrim(xzqMax[xzq]);

                    }

                    // Written to every piece of the group, so all pieces of one DLTBGX feature
                    // share BSM_1, TBBH_1 and the summed area in shape_area_1.
                    sqlHelper.ExecuteSQL(string.Format(
                        "update dltbgxgc set BSM_1='{1}',TBBH_1='{2}',shape_area_1={3} where FID_DLTBGX={0};", dr["FID_DLTBGX"], string.IsNullOrWhiteSpace(curBsm) ? bsmnew : curBsm,
                        xzqMaxC10, dr["BGHTBMJ"]
                        ));
                }
                sqlHelper.Commit();

                // Flags '1' rows in BZ_1 when ZLDWDM, ZLDWMC, QSDWDM or QSDWMC changed and the
                // other listed attributes match. KCXS, XZDWKD and GDDB are compared only by
                // whether each side is zero, so 0.2 against 0.3 still counts as a match. SQLite
                // treats == the same as =.
                sqlHelper.ExecuteSQL(
                    string.Format(@"update DLTBGXGC set BZ_1='1' WHERE BGXW ='1' 
                  and 
                  (
                     TRIM(IfNull(ZLDWDM,'')) != TRIM(IfNull(ZLDWDM_1,''))
                  or TRIM(IfNull(ZLDWMC,'')) != TRIM(IfNull(ZLDWMC_1,''))
                  or TRIM(IfNull(QSDWDM,'')) != TRIM(IfNull(QSDWDM_1,''))
                  or TRIM(IfNull(QSDWMC,'')) != TRIM(IfNull(QSDWMC_1,''))
                  )
                  and TRIM(IfNull(DLBM,'')) = TRIM(IfNull(DLBM_1,''))
                  and TRIM(IfNull(DLMC,'')) = TRIM(IfNull(DLMC_1,''))
                  and TRIM(IfNull(QSXZ,'')) = TRIM(IfNull(QSXZ_1,''))
                  and TRIM(IfNull(KCDLBM,'')) = TRIM(IfNull(KCDLBM_1,''))
                  and ((IfNull(KCXS,0)==0) = (IfNull(KCXS_1,0)=0))
                  and TRIM(IfNull(GDLX,'')) = TRIM(IfNull(GDLX_1,''))
                  and TRIM(IfNull(GDPDJB,'')) = TRIM(IfNull(GDPDJB_1,''))
                  and ((IfNull(XZDWKD,0)==0) = (IfNull(XZDWKD_1,0)=0))
                  and TRIM(IfNull(TBXHDM,'')) = TRIM(IfNull(TBXHDM_1,''))
                  and TRIM(IfNull(TBXHMC,'')) = TRIM(IfNull(TBXHMC_1,''))
                  and TRIM(IfNull(ZZSXDM,'')) = TRIM(IfNull(ZZSXDM_1,''))
                  and TRIM(IfNull(ZZSXMC,'')) = TRIM(IfNull(ZZSXMC_1,''))
                  and ((IfNull(GDDB,0)==0) = (IfNull(GDDB_1,0)=0))
                  and TRIM(IfNull(FRDBS,'')) = TRIM(IfNull(FRDBS_1,''))
                  and TRIM(IfNull(CZCSXM,'')) = TRIM(IfNull(CZCSXM_1,''))"));

                // '1' rows with XZQTZLX '2' or '4' are flagged as well, whatever their attributes.
                sqlHelper.ExecuteSQL(
                    string.Format(@"update DLTBGXGC set BZ_1='1' WHERE BGXW ='1' and (XZQTZLX = '2' or XZQTZLX = '4')")
                    );
                #endregion


                #region 图形数据写入
                Console.WriteLine("Msg:正在写入过程数据...");
                IFeatureLayer outLayer = null;
                // Runs the Update geoprocessing type into BGTBGXGC, with BgTbLayer as the first
                // input and the process pieces as the second. The query below keeps output rows
                // whose FID_DLTBBG and FID_DLTBGXGC are both not -1.
                GPParamClass gpParam = new GPParamClass()
                {
                    FirstFeatureLayer = BgTbLayer,
                    SecondFeatureLayer = tempLayer,
                    OutFeatureClassPath = TempDbPath + "\\BGTBGXGC",
                    IsGetOutPutFeature = true,
                    PreserveAttributes = "ALL",
                    GPType = EnumGPType.Update,
                };

                GPHelper.Instance.ExeGPForProces(gpParam, ref outLayer);

                // Copied into SQLite so the overlap ids can be queried with plain SQL.
                TableToTable(wsTempAPI.CurrentWorkspace as IFeatureWorkspace, pOutWork, "BGTBGXGC");

                //找到需要过滤掉的图形(叠加存在增量但地类图斑变更表未记录为变更图形,其跑到更新过程中)
                DataTable change = sqlHelper.ExecuteDatatable("tab",
                    " select FID_DLTBGXGC from BGTBGXGC where FID_DLTBBG <> -1 and FID_DLTBGXGC<>-1  ", true);

                //地类图斑更新数据表
                DataTable dltbgx = sqlHelper.ExecuteDatatable("tab", @"select FID_DLTBGX,FID_JC_DLTB,BGXW,TBBGMJ,BSM_1,TBBH_1,OBJECTID,TBMJ,bz_1 from DLTBGXGC WHERE BGXW IS NOT NULL ", true);
                // Writes into GxgcTBLayer the process pieces whose OID is listed in change and
                // that have a DLTBGXGC row with BGXW set. TBBGMJ is taken from adjtList, where the
                // calibration loops kept it current.
                GXGCFcToFc(tempLayer.FeatureClass, GxgcTBLayer.FeatureClass, null, false, dltbgx, adjtList, change);

                change.Clear();
                change = null;
                #endregion

                #region 将地类图形数据写入到gdb
                Console.WriteLine("Msg:正在写入更新数据...");
                // DLTBGX in the temporary gdb is the copy of BgTbLayer made by ProcessBGTB, so its
                // OIDs are the FID_DLTBGX values in the SQLite table.
                IFeatureClassAPI gxAPI = wsTempAPI.OpenFeatureClass("DLTBGX");                  //写入数据

                // Rows with XZQTZLX '2' or '4' are left out of the increment layer. shape_area_1
                // is renamed TBMJ because GXFcToFc reads the area under that name and skips
                // features whose value is 0 or less.
                DataTable dtdltbgx = sqlHelper.ExecuteDatatable("tab", "select FID_DLTBGX,shape_area_1 as TBMJ,BSM_1,TBBH_1,BZ_1 from DLTBGXGC WHERE BGXW IS NOT NULL and ((XZQTZLX <> '2' and XZQTZLX<> '4') or XZQTZLX is NULL) ", true);
                //临时gdb中得地类图斑增量图斑写入到地类图斑增量图层中。 
                GXFcToFc(gxAPI.FeatureClass, GxTbLayer.FeatureClass, null, dtdltbgx);
                CreateNMK(parm);

                #endregion


                #region [融合依据]
                // Only for ProjType 城镇村 and 园地 are XMMC, XMBH and DKMC copied from DLTBBG onto the
                // written process features.
                if (Parm != null && Parm.PrjInfo != null && (Parm.PrjInfo.ProjType == EnumProjType.城镇村 ||
                   Parm.PrjInfo.ProjType == EnumProjType.园地
                   ))
                {
                    // An update cursor stores each feature's changes in place. Recycling is on, so
                    // feature objects must not be kept across NextFeature calls.
                    cursor = GxgcTBLayer.FeatureClass.Update(null, true);
                    IFeature feature = null;

                    int XMMC = GxgcTBLayer.FeatureClass.FindField("XMMC");
                    int XMBH = GxgcTBLayer.FeatureClass.FindField("XMBH");
                    int DKMC = GxgcTBLayer.FeatureClass.FindField("DKMC");

                    IFeatureLayer yjLayer = OpenLayer(BgWsAPI, "DLTBBG");
                    int XMMC_1 = yjLayer.FeatureClass.FindField("XMMC");
                    int XMBH_1 = yjLayer.FeatureClass.FindField("XMBH");
                    int DKMC_1 = yjLayer.FeatureClass.FindField("DKMC");

                    while ((feature = cursor.NextFeature()) != null)
                    {
                        // Identify2 returns the DLTBBG features found at this piece's shape. A
                        // single hit is copied directly, while several hits are resolved by
                        // intersection area.
                        List<IFeature> fet = FeatureAPI.Identify2(feature.ShapeCopy, yjLayer);
                        if (fet == null || fet.Count == 0)
                            continue;
                        else if (fet.Count == 1)
                        {
                            if (XMMC != -1 && XMMC_1 != -1)
                                feature.set_Value(XMMC, fet[0].get_Value(XMMC_1));
                            if (XMBH != -1 && XMBH_1 != -1)
                                feature.set_Value(XMBH, fet[0].get_Value(XMBH_1));
                            if (DKMC != -1 && DKMC_1 != -1)
                                feature.set_Value(DKMC, fet[0].get_Value(DKMC_1));
                            feature.Store();
                        }
                        else
                        {
                            // The hit with the largest intersection area wins, and ties keep the
                            // first one found. If every intersection is 0, nothing is written.
                            double maxarea = 0;
                            IFeature intfeature = null;
                            foreach (var f in fet)
                            {
                                double area = FeatureAPI.GetInterArea(f.ShapeCopy, feature.ShapeCopy);
                                if (area > maxarea)
                                {
                                    intfeature = f;
                                    maxarea = area;
                                }
                            }
                            if (intfeature != null)
                            {
                                if (XMMC != -1 && XMMC_1 != -1)
                                    feature.set_Value(XMMC, intfeature.get_Value(XMMC_1));
                                if (XMBH != -1 && XMBH_1 != -1)
                                    feature.set_Value(XMBH, intfeature.get_Value(XMBH_1));
                                if (DKMC != -1 && DKMC_1 != -1)
                                    feature.set_Value(DKMC, intfeature.get_Value(DKMC_1));
                                feature.Store();
                            }
                        }
                    }
                    // Flush pushes the buffered stores before the cursor is released in finally.
                    cursor.Flush();
                }

                #endregion

                Console.WriteLine($"Log:地类图斑数据提取完成。耗时：{GetTime(dt)}");
            }
            catch (Exception ex)
            {
                // Not rethrown: the only trace of a failure is this log entry and the Err: lines
                // on the console.
                LogAPI.Debug(ex);
                Console.WriteLine("Err:地类图斑数据提取失败！" + ex.Message);
                Console.WriteLine("Err:地类图斑数据提取失败！" + ex.StackTrace);
            }
            finally
            {
                // COM cursors are released explicitly to free their resources without waiting for
                // garbage collection.
                if (tempFetureCursor != null && System.Runtime.InteropServices.Marshal.IsComObject(tempFetureCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tempFetureCursor);
                if (cursor != null && System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
            }
        }
        /// <summary>
        /// 扣除系数回写（保留4位小数）到BG_GDLXConfig.xml
        /// </summary>
        private void SetKCXS()
        {
            // Save rewrites the whole XML file on each call, so with n Items the file is saved n
            // times. The final file holds each Item's parsed KCDLXS.
            foreach (GDEntity model in GDEntitys)
            {
                GDLX = model.GDLX;
                GDPDJB = model.GDPDJB;
                obj = model.KCDLXS;
                Save();
            }
        }

        /// <summary>
        /// 变更图斑处理：坡度赋值，基础图斑与变更图斑复制到临时库（JC_DLTB、DLTBGX），识别叠加生成DLTBGXGC
        /// </summary>
        /// <returns>临时库中的DLTBGX图层</returns>
        private IFeatureLayer ProcessBGTB()
        {
            // Slope grades and coefficients are written into BgTbLayer first, so the DLTBGX copy
            // made below already carries GDPDJB, GDLX and KCXS.
            GDPDExcute();

            IFeatureLayer jcLayer = null;
            GPParamClass gpParam = new GPParamClass()
            {
                FirstFeatureLayer = JcTbLayer,
                OutFeatureClassPath = TempDbPath,
                FcName = "JC_DLTB",
                IsGetOutPutFeature = true,
                GPType = EnumGPType.DGPID,
            };
            // Writes JcTbLayer into the temporary gdb as JC_DLTB; that name fixes the FID_JC_DLTB
            // column produced by the Identity below.
            GPHelper.Instance.ExeGPForProces(gpParam, ref jcLayer);

            IFeatureLayer gxLayer = null;
            gpParam = new GPParamClass()
            {
                FirstFeatureLayer = BgTbLayer,
                OutFeatureClassPath = TempDbPath,
                FcName = "DLTBGX",
                IsGetOutPutFeature = true,
                GPType = EnumGPType.DGPID,
            };
            GPHelper.Instance.ExeGPForProces(gpParam, ref gxLayer);

            // 变更行为与图斑变更面积由后续过程赋值
            IFeatureClassAPI gxAPI = new FeatureClassAPI(gxLayer.FeatureClass);
            // Added before the Identity so the overlay output has BGXW and TBBGMJ columns for the
            // SQL steps to fill.
            gxAPI.AddField("BGXW", esriFieldType.esriFieldTypeString, "变更行为");
            gxAPI.AddField("TBBGMJ", esriFieldType.esriFieldTypeDouble, "图斑变更面积");

            IFeatureLayer gxgcLayer = null;
            gpParam = new GPParamClass()
            {
                FirstFeatureLayer = jcLayer,
                SecondFeatureLayer = gxLayer,
                OutFeatureClassPath = TempDbPath + "\\DLTBGXGC",
                IsGetOutPutFeature = true,
                GPType = EnumGPType.Identity,
            };
            // Identity of the baseline copy with the change copy keeps every baseline area and
            // cuts it where change features overlap. Change attributes are carried as _1 fields,
            // and FID_DLTBGX is -1 where no change feature covers a piece.
            GPHelper.Instance.ExeGPForProces(gpParam, ref gxgcLayer);

            return gxLayer;
        }

        /// <summary>
        /// 多线程计算面积
        /// </summary>
        /// <param name="pParm"></param>
        public void CalculateArea(object pParm)
        {
            try
            {
                // Takes an object argument so it can serve as a thread entry point. An argument
                // that is not a CalcAreaParm makes parms null and fails at the next line.
                var parms = pParm as CalcAreaParm;
                var lyr_str = parms.StrLayer;

                var lyr = GeoDBAPI.DeSerialzedPersist(lyr_str) as IFeatureLayer;

                var tempFetureCursor = lyr.FeatureClass.Search(
                    new QueryFilterClass() { SubFields = "OBJECTID,BSM,TBMJ,SHAPE" }, true);

                var tbmjIndex = lyr.FeatureClass.FindField("TBMJ");
                var bsmIndex = lyr.FeatureClass.FindField("BSM");

                IFeature tempFeture;
                while ((tempFeture = tempFetureCursor.NextFeature()) != null)
                {
                    string bsm = ExtendMethd.ToTrim(tempFeture.get_Value(bsmIndex));
                    if (!parms.BsmList.Contains(bsm))
                        continue;
                    var area = GetEllipseArea(tempFeture.ShapeCopy);
                    // AreaList is shared by all threads running this method, so Add is done under
                    // its lock. A duplicate OID throws ArgumentException, which is rethrown to the
                    // thread.
                    lock (AreaList)
                    {
                        AreaList.Add(tempFeture.OID, ExtendMethd.ToDouble(area));
                    }
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// 打开必须图层
        /// </summary>
        /// <param name="parm"></param>
        public void OpenDB(IDGParameter parm)
        {
            try
            {
                if (parm.PrjInfo != null && !string.IsNullOrWhiteSpace(parm.PrjInfo.TempData))
                {
                    var bytes = Convert.FromBase64String(parm.PrjInfo.TempData);

                    var str = Encoding.Default.GetString(bytes);

                }
                // Both paths are opened as file geodatabases.
                string bgdb = parm.PrjInfo.BGDatabase;
                string zldb = parm.PrjInfo.ZLDatabase;
                //变更数据库
                BgWsAPI = new WorkspaceAPI(bgdb, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);
                // A failure here, or for the ZL database, only prints a message and returns,
                // leaving the layers below unopened. A failure of the NM database prints a message
                // and continues.
                if (BgWsAPI.CurrentWorkspace == null)
                {
                    Console.WriteLine("打开变更数据库失败！");
                    return;
                }
                ZlWsAPI = new WorkspaceAPI(zldb, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);
                if (ZlWsAPI.CurrentWorkspace == null)
                {
                    Console.WriteLine("打开增量数据库失败！");
                    return;
                }

                NmWsAPI = new WorkspaceAPI(parm.PrjInfo.NMDatabase, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);
                if (NmWsAPI.CurrentWorkspace == null)
                {
                    Console.WriteLine("打开年末数据库失败！");
                }


                // The baseline DLTB class is required. PDT is optional: a failure to open it
                // leaves the baseline slope layer null, which GDPDExcute checks for.
                IWorkspaceAPI jcWs = new WorkspaceAPI(parm.PrjInfo.JCKPath, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);
                _jcTbLayer = new FeatureLayerClass
                {
                    FeatureClass = jcWs.OpenFeatureClass("DLTB").FeatureClass,
                    Name = "基础地类图斑"
                };

                try
                {
                    _jcPdtLayer = new FeatureLayerClass
                    {
                        FeatureClass = jcWs.OpenFeatureClass("PDT").FeatureClass,
                        Name = "坡度图"
                    };


                }
                catch (Exception)
                {
                    _jcPdtLayer = null;
                }

                if (_jcTbLayer == null)
                {
                    throw new Exception("Err:获取年初地类图斑数据失败！");
                }
                // OpenLayer opens DLTBBG from the BG database, DLTBGX, DLTBGXGC and PDTGX from the
                // ZL database, and DLTB_NMK from the NM database.
                _bgTbLayer = OpenLayer(BgWsAPI, "DLTBBG");
                _gxTbLayer = OpenLayer(ZlWsAPI, "DLTBGX");
                _gxgcTBLayer = OpenLayer(ZlWsAPI, "DLTBGXGC");
                _gxPdtLayer = OpenLayer(ZlWsAPI, "PDTGX");
                _nmTbLayer = OpenLayer(NmWsAPI, "DLTB_NMK");
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// 打开临时.sqlite数据库
        /// </summary>
        /// <param name="pDbPath"></param>
        private IWorkspace CreateDBWorkspace(string pDbPath)
        {
            try
            {
                // A missing file gives null rather than an exception, so callers must check the
                // result.
                if (!File.Exists(pDbPath))
                {
                    Console.WriteLine($"指定的文件路径{pDbPath}不存在！");
                    return null;
                }

                #region Esri WorkspaceFactory

                IWorkspaceFactory pSQLWorkspaceFactory = null;

                // SqlWorkspaceFactory opens the SQLite file as a workspace that TableToTable can
                // write tables into.
                pSQLWorkspaceFactory = new ESRI.ArcGIS.DataSourcesGDB.SqlWorkspaceFactoryClass();
                IWorkspace TempWork = pSQLWorkspaceFactory.OpenFromFile(pDbPath, 0);

                return TempWork;

                #endregion

            }
            catch (Exception ex)
            {
                Console.WriteLine("Log:CreateDBWorkspace错误：" + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// 地类过程图斑数据及检查数据生产
        /// </summary>
        /// <param name="pTempBgTbLayer"></param>
        /// <param name="pTempAttrDBPath"></param>
        /// <returns></returns>
        private IFeatureLayer GenerateTempGXGC(IFeatureLayer pTempBgTbLayer, string pTempAttrDBPath)
        {
            IFeatureLayer tempBGGCLayer = null;
            GPParamClass gpParam = new GPParamClass();
            try
            {
                //生产临时存储图层（地块图层）
                IFeatureLayer outLayer = null;
                gpParam = new GPParamClass();

                // Runs IdentityMultipart of the baseline layer with the given change layer, using
                // a tolerance of -0.001. The output is read back from the temporary gdb as
                // GXGC_Multipart.
                gpParam.FirstFeatureLayer = JcTbLayer;
                gpParam.SecondFeatureLayer = pTempBgTbLayer;
                gpParam.TempGDBPath = TempDbPath ?? "";
                gpParam.Tolerance = "-0.001";
                gpParam.IsGetOutPutFeature = true;
                gpParam.GPType = EnumGPType.IdentityMultipart;

                GPHelper.Instance.ExeGPForProces(gpParam, ref outLayer);

                IWorkspaceAPI tempDbAPI = new WorkspaceAPI(TempDbPath, KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB);
                IFeatureClassAPI tempFcFpAPI = tempDbAPI.OpenFeatureClass("GXGC_Multipart");

                tempBGGCLayer = new FeatureLayerClass()
                {
                    FeatureClass = tempFcFpAPI.FeatureClass,
                    Name = tempFcFpAPI.FeatureClass.AliasName
                };


                return tempBGGCLayer;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log:生成临时更新过程层数据失败：" + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// 计算面积
        /// </summary>
        /// <param name="polygon"></param>
        /// <returns></returns>

        public double GetEllipseArea(IGeometry polygon)
        {
            try
            {
                // The spheroid is chosen by substrings of the upper-cased spatial reference name,
                // checked in this order, and the first match wins.
                string sp = polygon.SpatialReference.Name.ToString().ToUpper();

                KGIS.Framework.AE.GaussCalculate.ICoordinate course =
                    KGIS.Framework.AE.GaussCalculate.CoordinateFactory.CreateCoordinate();


                if (sp.Contains("XIAN_1980") || sp.Contains("XIAN1980"))
                {
                    course = KGIS.Framework.AE.GaussCalculate.CoordinateFactory.CreateCoordinate(KGIS.Framework.AE.GaussCalculate.Spheroid.Xian1980);
                }
                else if (sp.Contains("BEIJING_1954") || sp.Contains("BEIJING1954"))
                {
                    course = KGIS.Framework.AE.GaussCalculate.CoordinateFactory.CreateCoordinate(KGIS.Framework.AE.GaussCalculate.Spheroid.Beijing1954);
                }
                else if (sp.Contains("WGS_1984") || sp.Contains("WGS1984"))
                {
                    course = KGIS.Framework.AE.GaussCalculate.CoordinateFactory.CreateCoordinate(KGIS.Framework.AE.GaussCalculate.Spheroid.WGS1984);
                }
                else if (sp.Contains("CGCS_2000") || sp.Contains("CGCS2000"))
                {
                    course = KGIS.Framework.AE.GaussCalculate.CoordinateFactory.CreateCoordinate(KGIS.Framework.AE.GaussCalculate.Spheroid.CGCS2000);
                }
                else
                {
                    // Returns -1 for an unsupported coordinate system instead of throwing; Execute
                    // and CalculateArea store that value as an area.
                    return -1;
                }

                IGeometry multiPoint = polygon;
                double area = 0.0;
                // Area on the chosen ellipsoid, rounded to 2 decimals with halves rounded away
                // from zero.
                area = Math.Round(course.CalculateTerranArea(multiPoint), 2, MidpointRounding.AwayFromZero);
                return area;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 年度变更坡度赋值
        /// </summary>
        public void GDPDExcute()
        {
            // Assigns GDPDJB, GDLX and KCXS to the BgTbLayer features whose DLBM starts with 01,
            // using the slope grade that covers most of each feature's area. Exceptions are
            // printed as warnings and swallowed, so Execute carries on without slope values.
            IFeatureLayer sourceLayer = null;
            IFeature feature2 = null;
            IFeatureCursor tdlCursor2 = null;
            IWorkspaceFactory workspaceFact = null;
            IWorkspaceName wsName = null;

            IFeatureLayer tempSLayer = null;
            IFeatureClassAPI tempSLayerAPI = null;

            try
            {
                Console.WriteLine("Msg:正在进行耕地坡度级别赋值，请稍后...");

                // The incremental slope layer is preferred.
                sourceLayer = this.GxPdtLayer;

                //查找增量坡度图层要素数量
                if (this.GxPdtLayer == null && this.JcPdtLayer == null)
                {
                    Console.WriteLine("Warning:当前工程不存在坡度图图层！");
                    return;
                }

                // A missing or empty incremental slope layer falls back to the baseline slope layer.
                if (sourceLayer == null || !(sourceLayer.FeatureClass.FeatureCount(null) > 0))
                {
                    sourceLayer = this.JcPdtLayer;
                }
                // Checked again after the fallback, since the baseline slope layer may be empty
                // too.
                if (!(sourceLayer.FeatureClass.FeatureCount(null) > 0))
                {
                    Console.WriteLine("Warning:当前工程中未导入坡度数据！");
                    return;
                }

                // Identity of the change layer with the slope layer into TB_PD cuts each change
                // feature by the slope polygons, and each piece carries the slope layer's PDJB.
                GPParamClass gpParm = new GPParamClass();
                gpParm.FirstFeatureLayer = BgTbLayer;
                gpParm.SecondFeatureLayer = sourceLayer;
                gpParm.OutFeatureClassPath = TempDbPath + "\\TB_PD";
                gpParm.IsGetOutPutFeature = true;
                gpParm.GPType = EnumGPType.Identity;

                GPHelper.Instance.ExeGPForProces(gpParm, ref tempSLayer);

                IFeatureClassAPI outFcAPI = new FeatureClassAPI(tempSLayer.FeatureClass);
                tdlCursor2 = outFcAPI.FeatureClass.Search(null, true);
                feature2 = null;


                //保存耕地最大图斑序号及其坡度值
                Dictionary<int, string> objectIDPD = new Dictionary<int, string>();

                //保存耕地最大图斑序号及其面积
                Dictionary<int, double> objectIDArea = new Dictionary<int, double>();

                //保存耕地图斑最大面积及其对应的耕地图斑序号
                Dictionary<int, List<PDJBModel>> pdjbCollection = new Dictionary<int, List<PDJBModel>>();

                // OLDOBJECTID is read as the OID of the change feature each piece came from.
                // Without it nothing can be matched, so the method returns.
                int oldObjectIDIndex = outFcAPI.FeatureClass.FindField("OLDOBJECTID");
                if (oldObjectIDIndex == -1)
                {
                    return;
                }
                int areaIndex = outFcAPI.FeatureClass.FindField("SHAPE_AREA");
                int pdjbIndex = outFcAPI.FeatureClass.FindField("PDJB");

                // pdjbCollection sums piece area per PDJB for each change feature. For example,
                // pieces of grade 2 with area 30, grade 3 with 20 and grade 2 with 25 give grade
                // 2: 55 and grade 3: 20.
                while ((feature2 = tdlCursor2.NextFeature()) != null)
                {
                    int currentFID = Convert.ToInt32(feature2.get_Value(oldObjectIDIndex).ToTrim());
                    double currentArea = ExtendMethd.ToDouble(feature2.get_Value(areaIndex), 2);
                    string pdjb = feature2.get_Value(pdjbIndex).ToTrim();

                    if (!pdjbCollection.ContainsKey(currentFID))
                    {
                        pdjbCollection.Add(currentFID, new List<PDJBModel>() { new PDJBModel { PDJB = pdjb, MJ = currentArea } });
                    }
                    else
                    {
                        var existPdjbList = pdjbCollection[currentFID];
                        var existPdjbItem = existPdjbList.FirstOrDefault(f => f.PDJB == pdjb);

                        if (existPdjbItem == null)
                        {
                            existPdjbList.Add(new PDJBModel { PDJB = pdjb, MJ = currentArea });
                        }
                        else
                        {
                            existPdjbItem.MJ += currentArea;
                        }
                        pdjbCollection[currentFID] = existPdjbList;
                    }

                    // objectIDArea and objectIDPD keep the single largest piece of each feature
                    // and its grade.
                    if (!objectIDArea.ContainsKey(currentFID))
                    {
                        objectIDArea.Add(currentFID, currentArea);
                        objectIDPD.Add(currentFID, pdjb);
                    }
                    else
                    {
                        if (objectIDArea[currentFID] < currentArea)
                        {
                            objectIDArea[currentFID] = currentArea;
                            objectIDPD[currentFID] = pdjb;
                        }
                    }
                }

                feature2 = null;

                //搜索坡度赋值字段
                ESRI.ArcGIS.Geodatabase.IFeatureClass pDLTBFC = BgTbLayer.FeatureClass;
                ESRI.ArcGIS.Geodatabase.QueryFilterClass queryFilter = new ESRI.ArcGIS.Geodatabase.QueryFilterClass();
                // Only features whose DLBM starts with 01 are updated.
                queryFilter.WhereClause = "DLBM like '01%' ";
                tdlCursor2 = pDLTBFC.Update(queryFilter, false);

                int objectidIndex = BgTbLayer.FeatureClass.FindField("objectid");
                int bsmIndex = BgTbLayer.FeatureClass.FindField("BSM");
                int gdpdjbIndex = BgTbLayer.FeatureClass.FindField("GDPDJB");
                int gdlxIndex = BgTbLayer.FeatureClass.FindField("GDLX");
                int kcxsIndex = BgTbLayer.FeatureClass.FindField("KCXS");
                int dlbmIndex = BgTbLayer.FeatureClass.FindField("DLBM");

                int pdjbIndex2 = sourceLayer.FeatureClass.FindField("PDJB");

                ESRI.ArcGIS.Geodatabase.IFeatureClass pDLTBFC2 = BgTbLayer.FeatureClass;
                ESRI.ArcGIS.Geodatabase.QueryFilterClass queryFilter1 = new ESRI.ArcGIS.Geodatabase.QueryFilterClass();
                queryFilter1.WhereClause = "DLBM like '01%' ";
                // count only feeds the progress message printed every 500 features.
                int count = pDLTBFC2.FeatureCount(queryFilter1);
                int currentIndex = 0;
                while ((feature2 = tdlCursor2.NextFeature()) != null)
                {
                    currentIndex++;
                    if (currentIndex % 500 == 0)
                    {
                        Console.WriteLine($"Msg:正在进行耕地坡度赋值...【{currentIndex}/{count}】");
                    }
                    string pdjb = string.Empty;
                    // Features with no slope pieces keep their current values.
                    if (!pdjbCollection.ContainsKey(feature2.OID))
                        continue;

                    double tbmj = ExtendMethd.ToDouble(feature2.get_Value(feature2.Fields.FindField("SHAPE_AREA")), 0);

                    var area = pdjbCollection[feature2.OID];
                    // The grade with the largest summed area wins. OrderByDescending is stable, so
                    // a tie keeps the grade seen first; in the example above, grade 2 wins.
                    area = area.OrderByDescending(o => o.MJ).ToList();

                    pdjb = area[0].PDJB;

                    feature2.set_Value(gdpdjbIndex, pdjb);
                    string dlbm = (feature2.get_Value(dlbmIndex)).ToString();
                    string bsm = (feature2.get_Value(bsmIndex)).ToString();
                    string gdlx = string.Empty;
                    // kczb starts as the feature's current GDLX.
                    string kczb = ExtendMethd.ToTrim(feature2.get_Value(gdlxIndex));

                    // Grade 1 clears GDLX. For grades in the list 2,3,4,5 with DLBM set and GDLX
                    // blank, GDLX is chosen from the TT-grade and PD-grade coefficients: if only
                    // one of them is nonzero, its prefix is used; otherwise DLBM 0101 gives TT and
                    // 0102 or 0103 gives PD. Any other case keeps the existing GDLX.
                    if (pdjb == "1")
                    {
                        kczb = "";
                    }
                    else if (!string.IsNullOrWhiteSpace(dlbm) && !string.IsNullOrEmpty(pdjb) && "2,3,4,5".Contains(pdjb) && string.IsNullOrWhiteSpace(kczb))
                    {
                        string key2 = string.Format("{0}-{1}", "TT", pdjb);
                        double tturbanvalue = 0;
                        if (Parm.KCXSDic.ContainsKey(key2))
                        {
                            tturbanvalue = ExtendMethd.ToDouble(Parm.KCXSDic[key2]);
                        }

                        string key3 = string.Format("{0}-{1}", "PD", pdjb);
                        double pdurbanvalue = 0;
                        if (Parm.KCXSDic.ContainsKey(key3))
                        {
                            pdurbanvalue = ExtendMethd.ToDouble(Parm.KCXSDic[key3]);
                        }

                        if (tturbanvalue == 0 && pdurbanvalue != 0)
                        {
                            kczb = "PD";
                        }
                        else if (tturbanvalue != 0 && pdurbanvalue == 0)
                        {
                            kczb = "TT";
                        }
                        else
                        {

                            if (dlbm == "0101")
                            {
                                kczb = "TT";
                            }
                            else if ("0102,0103".Contains(dlbm))
                            {
                                kczb = "PD";
                            }

                        }
                    }


                    // KCXS is written only when the GDLX-grade key exists. For example, GDLX PD
                    // with grade 3 looks up PD-3, while grade 1 with GDLX cleared looks up -1. If
                    // the key is absent, the feature keeps its old KCXS.
                    string key = string.Format("{0}-{1}", kczb, pdjb);
                    if (Parm.KCXSDic.ContainsKey(key))
                    {
                        feature2.set_Value(kcxsIndex, ExtendMethd.ToDouble(Parm.KCXSDic[key]));
                    }

                    // GDLX is written even when it is unchanged.
                    feature2.set_Value(gdlxIndex, kczb);

                    // UpdateFeature writes the feature back, and the feature's COM object is
                    // released at once so memory does not grow over large layers.
                    tdlCursor2.UpdateFeature(feature2);
                    if (System.Runtime.InteropServices.Marshal.IsComObject(feature2)) System.Runtime.InteropServices.Marshal.ReleaseComObject(feature2);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Warning:耕地坡度级别赋值异常:" + ex.Message);
                Console.WriteLine("Warning:耕地坡度级别赋值异常:" + ex.ToString());
            }
            finally
            {
                if (feature2 != null && System.Runtime.InteropServices.Marshal.IsComObject(feature2)) System.Runtime.InteropServices.Marshal.ReleaseComObject(feature2);
                if (tdlCursor2 != null && System.Runtime.InteropServices.Marshal.IsComObject(tdlCursor2)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tdlCursor2);
                if (workspaceFact != null && System.Runtime.InteropServices.Marshal.IsComObject(workspaceFact)) System.Runtime.InteropServices.Marshal.ReleaseComObject(workspaceFact);
                if (wsName != null && System.Runtime.InteropServices.Marshal.IsComObject(wsName)) System.Runtime.InteropServices.Marshal.ReleaseComObject(wsName);
                if (tempSLayer != null && System.Runtime.InteropServices.Marshal.IsComObject(tempSLayer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tempSLayer);
               
            }
        }



        /// <summary>
        /// 获取临时库中指定的本年度的宗地代码最大年度变更图斑序号
        /// </summary>
        /// <param name="fc"></param>
        /// <param name="result"></param>
        private void GetMaxTBBH(IFeatureClass fc, ref Dictionary<string, int> result)
        {
            // Reads only ZLDWDM and TBBH; the field indexes are looked up on the first row because
            // the cursor's fields come from the subfield list.
            ICursor cursor = (fc as ITable).Search(new QueryFilterClass() { SubFields = "ZLDWDM,TBBH" }, true);
            IRow table = null;
            int zldwdmIndex = -1;
            int tbbhIndex = -1;

            while ((table = cursor.NextRow()) != null)
            {
                if (zldwdmIndex == -1)
                    zldwdmIndex = table.Fields.FindField("ZLDWDM");
                if (tbbhIndex == -1)
                    tbbhIndex = table.Fields.FindField("TBBH");

                if (zldwdmIndex != -1 && tbbhIndex != -1)
                {
                    string zldwdm = ExtendMethd.ToTrim(table.get_Value(zldwdmIndex));
                    // The key is the first 12 characters of ZLDWDM; String.Replace then swaps
                    // every occurrence of its first 6 characters for Parm.PrjInfo.CODE.
                    if (zldwdm.Length > 12) zldwdm = zldwdm.Substring(0, 12);
                    //解决交接片数据在给分区提供数据时的特殊情况处理
                    zldwdm = zldwdm.Replace(zldwdm.Substring(0, 6), Parm.PrjInfo.CODE);

                    int tbbh = 0;
                    // A TBBH that does not parse as an integer counts as 0.
                    int.TryParse((table.get_Value(tbbhIndex)).ToString(), out tbbh);

                    if (result.ContainsKey(zldwdm))
                    {
                        if (result[zldwdm] < tbbh) result[zldwdm] = tbbh;
                    }
                    else
                    {
                        result.Add(zldwdm, tbbh);
                    }
                }
            }
            if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
        }

        /// <summary>
        /// 获取最大BSM+1
        /// </summary>
        /// <param name="fcList"></param>
        /// <returns></returns>
        public string GetNewBSM(List<IFeatureClass> fcList)
        {
            // Builds the next BSM as a 10-character prefix plus an 8-digit counter, one above the
            // highest counter found over all the classes.
            string resultBSM = string.Empty;
            int maxbsm = 0;
            string prefixBSM = string.Empty;
            foreach (IFeatureClass fc in fcList)
            {
                string bsm = GetMaxBSM(fc);
                // A class with no usable BSM, or whose BSM is not 18 characters long, is skipped.
                if (bsm.Length != 18)
                    continue;
                // The last 8 characters are the counter, parsed as an int.
                int currentBSM = Convert.ToInt32(bsm.Substring(10));
                // The prefix comes from the last class with a usable BSM.
                prefixBSM = bsm.Substring(0, 10);
                if (maxbsm < currentBSM) maxbsm = currentBSM;
            }
            maxbsm++;

            // With no usable BSM anywhere, the prefix is CODE followed by 1210 and the counter
            // starts at 00000001.
            if (string.IsNullOrWhiteSpace(prefixBSM))
                prefixBSM = Parm.PrjInfo.CODE + "1210";
            resultBSM = prefixBSM + maxbsm.ToString().PadLeft(8, '0');

            return resultBSM;
        }

        /// <summary>
        /// 获取BSM编码最大值
        /// </summary>
        /// <param name="fc"></param>
        /// <returns></returns>
        private static string GetMaxBSM(IFeatureClass fc)
        {
            // Returns the greatest BSM in string order. It returns an empty string when the field
            // is missing, the class is empty, the top value is not 18 characters long, or its last
            // 9 characters do not parse as an int.
            string result = string.Empty;
            int bsmIndex = fc.FindField("BSM");
            if (bsmIndex == -1) return result;
            #region
            ITable pTable = (ITable)fc;
            ITableSort pTableSort = new ESRI.ArcGIS.Geodatabase.TableSortClass();
            pTableSort.Table = pTable;
            // When XZQTZLX exists, only rows where it is NULL are considered.
            if (pTable.FindField("XZQTZLX") != -1)
            {
                pTableSort.QueryFilter = new QueryFilterClass
                {
                    WhereClause = "XZQTZLX is NULL"
                };
            }

            pTableSort.Fields = "BSM";
            // Descending string sort. For all-digit values of equal length, string order equals
            // numeric order, so the first row holds the maximum.
            pTableSort.set_Ascending("BSM", false);
            pTableSort.Sort(null);
            ICursor cursor = pTableSort.Rows;

            IRow rows = cursor.NextRow();
            if (rows != null)
            {
                int bsmCurrentMax = 0;
                int bsmCurrent = 0;
                string bsmStr = (rows.get_Value(bsmIndex)).ToString();
                if (bsmStr.Length != 18) return result;
                string currnetINT = bsmStr.Substring(9);
                try
                {
                    bsmCurrent = Convert.ToInt32(currnetINT);
                }
                catch (Exception)
                {
                    return result;
                }

                if (bsmCurrent > bsmCurrentMax) bsmCurrentMax = bsmCurrent;
                if (bsmStr.Length != 18) return result;
                string currntINT = bsmCurrentMax.ToString();
                int a = 9 - currntINT.Length;
                for (int i = 0; i < a; i++)
                {
                    currntINT = 0.ToString() + currntINT;
                }
                // Re-pads the parsed tail to 9 digits and puts the first 9 characters back, so a
                // valid value comes back unchanged.
                result = bsmStr.Substring(0, 9) + currntINT;
            }
            return (result);
            #endregion
        }

        /// <summary>
        /// 面积平差
        /// </summary>
        /// <param name="shpList"></param>
        /// <param name="pKZMJ"></param>
        public void AreaAdjustment(List<Adjustment> shpList, double pKZMJ)
        {
            try
            {
                //防止传输数据为一条数据时，无法获取相关数据         
                if (shpList.Count == 1)
                {
                    // A single piece simply takes the control area.
                    shpList[0].bgmj = pKZMJ;
                    return;
                }
                // Largest pieces first, so they take the larger share of each correction.
                shpList = shpList.OrderByDescending(o => o.bgmj).ToList();

                // subValue is the excess of the pieces' sum over the control area; a positive
                // value means the pieces are too large.
                var subValue = Math.Round(shpList.Sum(s => s.bgmj) - pKZMJ, 2);

                while (Math.Round(subValue, 2) != 0)
                {
                    // The excess in whole cents is split as mod cents per piece, plus one more
                    // cent for the first num pieces. For example, pieces of 50.00, 30.00 and 20.05
                    // against 100.00 give 5 cents: mod 1 and num 2, so the pieces become 49.98,
                    // 29.98 and 20.04.
                    long valueToINt = (int)(Math.Abs(Math.Round(subValue, 2)) / 0.01);
                    int mod = (int)(valueToINt / shpList.Count);
                    int num = (int)(valueToINt % shpList.Count);
                    if (valueToINt < 0)
                    {
                        long dMin = (long)(Math.Abs(Math.Round(subValue, 2)) / 0.01);
                        mod = (int)(dMin / shpList.Count);
                        num = (int)(dMin % shpList.Count);
                    }

                    if (num != 0)
                    {
                        double value = (mod + 1) * 0.01;
                        for (int i = 0; i < num; i++)
                        {
                            if (subValue < 0)
                                shpList[i].bgmj = shpList[i].bgmj + value;               //之前给0.01，现更改为按 面积大小操作，避免负面积
                            else
                                shpList[i].bgmj = shpList[i].bgmj - value;
                        }
                    }
                    if (mod != 0)
                    {
                        double value = mod * 0.01;
                        for (int i = num; i < shpList.Count; i++)
                        {
                            if (subValue < 0)
                                shpList[i].bgmj = shpList[i].bgmj + value;
                            else
                                shpList[i].bgmj = shpList[i].bgmj - value;
                        }
                    }

                    // Recomputed after each pass. Truncation to whole cents can leave one cent
                    // over, which the next pass removes.
                    subValue = Math.Round(shpList.Sum(s => s.bgmj), 2) - pKZMJ;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogAPI.Debug("面积平差错误：" + ex.Message);
                LogHelper.LogAPI.Debug(ex);
                throw ex;
            }

        }

        /// <summary>
        /// 将增量数据图层要素数据更新到增量图层中.
        /// </summary>
        public bool GXFcToFc(
            IFeatureClass FeatureClass, 
            IFeatureClass pFc, 
            IQueryFilter pFilter, 
            DataTable dtDLTBGX)
        {
            IFeatureCursor pFcursor = null;
            IFeatureCursor pInsertCursor = null;
            IFeatureClassLoad pLoad = null;
            try
            {
                // Copies features of the temporary DLTBGX class into pFc, one per source feature
                // listed in dtDLTBGX; returns false if either class is null.
                if (FeatureClass == null || pFc == null) return false;

                Dictionary<int, int> pDicFieldIndex = new Dictionary<int, int>();
                int pPosition = -1;
                // Each target field maps to a source field named BGH plus its name, else BGHTB
                // plus its name, else the same name. Shape, OID and read-only fields are skipped,
                // as is any name containing the shape field name, such as SHAPE_Length. Unmatched
                // fields stay unset.
                for (int i = 0; i < pFc.Fields.FieldCount; i++)
                {
                    IField pField = pFc.Fields.get_Field(i);
                    if (pField.Name == pFc.ShapeFieldName ||
                        pField.Name.Contains(pFc.ShapeFieldName) ||
                        pField.Name == pFc.OIDFieldName ||
                        !pField.Editable)
                    {
                        continue;
                    }
                    else
                    {


                        pPosition = FeatureClass.Fields.FindField("BGH" + pField.Name);

                        if (pPosition == -1)
                        {
                            pPosition = FeatureClass.Fields.FindField("BGHTB" + pField.Name);
                        }
                        if (pPosition == -1)
                        {
                            pPosition = FeatureClass.Fields.FindField(pField.Name);
                        }

                        if (pPosition == -1) continue;
                    }
                    pDicFieldIndex.Add(i, pPosition);
                }

                // Load-only mode speeds up bulk inserts; it is switched off again on success and
                // on failure.
                pLoad = pFc as IFeatureClassLoad;
                if (pLoad != null) pLoad.LoadOnlyMode = true;
                pFcursor = FeatureClass.Search(pFilter, true);
                IFeature pFeature = null;
                pInsertCursor = pFc.Insert(true);


                //地类
                int dlbmIndex = pFc.FindField("BSM");
                int tbbhIndex = pFc.FindField("TBBH");
                int tbmjIndex = pFc.FindField("TBMJ");
                int update_Time = pFc.FindField("GXSJ");
                int update_status = pFc.FindField("ONLYZLBG");

                int fidIndex = FeatureClass.FindField("FID_DLTBGX");
                IFeatureBuffer pFeatureBuffer = pFc.CreateFeatureBuffer();
                while ((pFeature = pFcursor.NextFeature()) != null)
                {

                    int oid = pFeature.OID;
                    // Rows are matched by FID_DLTBGX equal to the source OID. The numbering step
                    // writes the same values to every row of one feature, so the first row is
                    // used.
                    DataRow[] rows = dtDLTBGX.Select(string.Format("FID_DLTBGX={0}", oid));
                    if (rows == null || rows.Length == 0)
                        continue;

                    // Features whose area is 0 or less are not written.
                    if (ExtendMethd.ToDouble(rows[0]["TBMJ"]) <= 0)
                    {
                        continue;
                    }
                    

                    pFeatureBuffer.Shape = pFeature.ShapeCopy;
                    foreach (int sourceFieldIndex in pDicFieldIndex.Keys)
                    {
                        pFeatureBuffer.set_Value(sourceFieldIndex, pFeature.get_Value(pDicFieldIndex[sourceFieldIndex]));
                    }

                    // BSM, TBBH and TBMJ come from the numbering and area results rather than from
                    // the source, and ONLYZLBG takes the BZ_1 flag.
                    pFeatureBuffer.set_Value(dlbmIndex, rows[0]["BSM_1"]);
                    pFeatureBuffer.set_Value(tbbhIndex, rows[0]["TBBH_1"]);
                    pFeatureBuffer.set_Value(tbmjIndex, rows[0]["TBMJ"]);
                    pFeatureBuffer.set_Value(update_status, rows[0]["BZ_1"]);
                    // GXSJ is set to 31 December of the year before the current system year.
                    pFeatureBuffer.set_Value(update_Time, new DateTime(DateTime.Now.Year - 1, 12, 31));

                    pInsertCursor.InsertFeature(pFeatureBuffer);
                }
                pInsertCursor.Flush();
                if (pLoad != null) pLoad.LoadOnlyMode = false;

                return true;
            }
            catch (Exception)
            {
                if (pLoad != null) pLoad.LoadOnlyMode = false;
                throw;
            }
            finally
            {
                if (pFcursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pFcursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pFcursor);
                if (pInsertCursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pInsertCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pInsertCursor);
            }

        }

        /// <summary>
        /// 将更新过程图斑写入到增量库更新过程层中：变更前字段取基础图斑属性，变更后字段取变更图斑属性（_1）.
        /// </summary>
        public bool GXGCFcToFc(
            IFeatureClass FeatureClass,
            IFeatureClass pFc,
            IQueryFilter pFilter,
            bool pIsClear,
            DataTable dtDLTBGX,
            Dictionary<int, double> adjtList,
            DataTable change)
        {
            IFeatureCursor pFcursor = null;
            IFeatureCursor pInsertCursor = null;
            try
            {
                // Copies process pieces from the temporary DLTBGXGC class into pFc, optionally
                // clearing pFc first; returns false if either class is null.
                if (FeatureClass == null || pFc == null) return false;
                if (pIsClear) (pFc as ITable).DeleteSearchedRows(null);

                Dictionary<int, int> pDicFieldIndex = new Dictionary<int, int>();
                int pPosition = -1;
                for (int i = 0; i < pFc.Fields.FieldCount; i++)
                {
                    IField pField = pFc.Fields.get_Field(i);
                    if (pField.Name == pFc.ShapeFieldName ||
                        pField.Name.Contains(pFc.ShapeFieldName) ||
                        pField.Name == pFc.OIDFieldName ||
                        !pField.Editable)
                    {
                        continue;
                    }
                    // BGQTB+name/BGQ+name取name，BGHTB+name/BGH+name取name_1，其余取同名字段
                    string name = pField.Name.ToUpper();
                    string sourceName = pField.Name;
                    // For example, BGQTBDLBM reads DLBM when the source has it, otherwise TBDLBM.
                    // BGHTBDLBM reads DLBM_1, else TBDLBM_1, and BGHDLBM reads DLBM_1.
                    if (name.StartsWith("BGQ") || name.StartsWith("BGH"))
                    {
                        string suffix = name.StartsWith("BGH") ? "_1" : "";
                        sourceName = name.Substring(3) + suffix;
                        if (name.Substring(3).StartsWith("TB") && FeatureClass.Fields.FindField(name.Substring(5) + suffix) != -1)
                            sourceName = name.Substring(5) + suffix;
                    }
                    pPosition = FeatureClass.Fields.FindField(sourceName);
                    if (pPosition == -1) continue;
                    pDicFieldIndex.Add(i, pPosition);
                }

                // 只写入与变更图斑叠加的过程图斑
                HashSet<int> changeOids = new HashSet<int>();
                // Only pieces that appear on both sides of the Update overlay are written; a
                // HashSet gives constant-time lookups.
                foreach (DataRow dr in change.Rows)
                {
                    changeOids.Add(ExtendMethd.ToInt(dr["FID_DLTBGXGC"]));
                }

                int bghtbbsmIndex = pFc.FindField("BGHTBBSM");
                int bghtbbhIndex = pFc.FindField("BGHTBBH");
                int tbbgmjIndex = pFc.FindField("TBBGMJ");
                int bgxwIndex = pFc.FindField("BGXW");

                pFcursor = FeatureClass.Search(pFilter, true);
                IFeature pFeature = null;
                pInsertCursor = pFc.Insert(true);
                IFeatureBuffer pFeatureBuffer = pFc.CreateFeatureBuffer();
                while ((pFeature = pFcursor.NextFeature()) != null)
                {
                    int oid = pFeature.OID;
                    if (!changeOids.Contains(oid))
                        continue;
                    // The source OID must equal the SQLite OBJECTID. Pieces deleted as '0' have no
                    // row there and are skipped.
                    DataRow[] rows = dtDLTBGX.Select(string.Format("OBJECTID={0}", oid));
                    if (rows == null || rows.Length == 0)
                        continue;

                    pFeatureBuffer.Shape = pFeature.ShapeCopy;
                    foreach (int sourceFieldIndex in pDicFieldIndex.Keys)
                    {
                        pFeatureBuffer.set_Value(sourceFieldIndex, pFeature.get_Value(pDicFieldIndex[sourceFieldIndex]));
                    }

                    // 变更后标识码、图斑编号取编号结果，图斑变更面积取平差结果
                    if (bghtbbsmIndex != -1) pFeatureBuffer.set_Value(bghtbbsmIndex, rows[0]["BSM_1"]);
                    if (bghtbbhIndex != -1) pFeatureBuffer.set_Value(bghtbbhIndex, rows[0]["TBBH_1"]);
                    // TBBGMJ prefers adjtList, which holds the adjusted and calibrated values;
                    // other pieces use the table's TBBGMJ.
                    if (tbbgmjIndex != -1) pFeatureBuffer.set_Value(tbbgmjIndex, adjtList.ContainsKey(oid) ? adjtList[oid] : rows[0]["TBBGMJ"]);
                    if (bgxwIndex != -1) pFeatureBuffer.set_Value(bgxwIndex, rows[0]["BGXW"]);

                    pInsertCursor.InsertFeature(pFeatureBuffer);
                }
                pInsertCursor.Flush();
                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (pFcursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pFcursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pFcursor);
                if (pInsertCursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pInsertCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pInsertCursor);
            }
        }

        /// <summary>
        /// 将增量数据图层要素数据更新到增量图层中.
        /// </summary>
        public bool FcToFc(IFeatureClass FeatureClass, IFeatureClass pFc, IQueryFilter pFilter)
        {
            IFeatureCursor pFcursor = null;
            IFeatureCursor pInsertCursor = null;
            IFeatureClassLoad pLoad = null;
            try
            {
                // Generic copy: every editable non-shape field is filled from the source field
                // with the same name.
                if (FeatureClass == null || pFc == null) return false;

                Dictionary<int, int> pDicFieldIndex = new Dictionary<int, int>();
                int pPosition = -1;
                for (int i = 0; i < pFc.Fields.FieldCount; i++)
                {
                    IField pField = pFc.Fields.get_Field(i);
                    if (pField.Name == pFc.ShapeFieldName ||
                        pField.Name.Contains(pFc.ShapeFieldName) ||
                        pField.Name == pFc.OIDFieldName ||
                        !pField.Editable)
                    {
                        continue;
                    }
                  
                    else
                    {
                        pPosition = FeatureClass.Fields.FindField(pField.Name ?? "");

                        if (pPosition == -1) continue;
                    }
                    pDicFieldIndex.Add(i, pPosition);
                }

                pLoad = pFc as IFeatureClassLoad;
                if (pLoad != null) pLoad.LoadOnlyMode = true;
                pFcursor = FeatureClass.Search(pFilter, true);
                IFeature pFeature = null;
               
                IFeatureBuffer pFeatureBuffer = pFc.CreateFeatureBuffer();
                pInsertCursor = pFc.Insert(true);

                while ((pFeature = pFcursor.NextFeature()) != null)
                {
                    pFeatureBuffer.Shape = pFeature.ShapeCopy;
                    foreach (int sourceFieldIndex in pDicFieldIndex.Keys)
                    {
                        pFeatureBuffer.set_Value(sourceFieldIndex, pFeature.get_Value(pDicFieldIndex[sourceFieldIndex]));
                    }

                    pInsertCursor.InsertFeature(pFeatureBuffer);
                }
                pInsertCursor.Flush();
                if (pLoad != null) pLoad.LoadOnlyMode = false;
                return true;
            }
            catch (Exception)
            {
                if (pLoad != null) pLoad.LoadOnlyMode = false;
                throw;
            }
            finally
            {
                if (pFcursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pFcursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pFcursor);
                if (pInsertCursor != null && System.Runtime.InteropServices.Marshal.IsComObject(pInsertCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pInsertCursor);
            }
        }


        /// <summary>
        /// 将要素类的属性表导入到目标工作空间中.
        /// </summary>
        public bool TableToTable(IFeatureWorkspace pInWork, IWorkspace pOutWork, string tableName, IQueryFilter queryFilter = null)
        {
            try
            {
                #region
                // Returns false without throwing for null workspaces or an empty name. It also
                // returns false for a name the input workspace does not hold as a feature class,
                // but that check runs only when the workspace supports IWorkspace2.
                if (pInWork == null || pOutWork == null || string.IsNullOrEmpty(tableName)) return false;
                IWorkspace2 workspace = pInWork as IWorkspace2;

                if (workspace != null)
                {
                    if (!workspace.get_NameExists(esriDatasetType.esriDTFeatureClass, tableName))
                    {
                        return false;
                    }
                }

                ITable pInTable = pInWork.OpenTable(tableName);

                if (pInTable == null) return false;
                IDataset pInDataSet = pInTable as IDataset;
                IDatasetName pInDataSetName = pInDataSet.FullName as IDatasetName;

                // A table whose last dotted name part matches tableName, ignoring case, is deleted
                // first so the conversion can create it anew.
                IEnumDataset pEnumDataSet = pOutWork.get_Datasets(esriDatasetType.esriDTTable);
                pEnumDataSet.Reset();
                IDataset pDataSet = null;
                while ((pDataSet = pEnumDataSet.Next()) != null)
                {
                    string[] strName = pDataSet.Name.Split(new char[] { '.' });
                    if (string.Equals(strName[strName.Length - 1], tableName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        pDataSet.Delete();
                        break;
                    }
                }

                IDataset pWorkDataSet = pOutWork as IDataset;
                IDatasetName pOutDataSetName = new TableNameClass();
                pOutDataSetName.WorkspaceName = (IWorkspaceName)pWorkDataSet.FullName;
                pOutDataSetName.Name = tableName;
                // FieldChecker adjusts the field definitions to what the output workspace accepts,
                // and the validated set is passed to ConvertTable.
                IFieldChecker pFieldChecker = new FieldCheckerClass();
                IFields pInFields = pInTable.Fields;
                IFields pOutFields = pInTable.Fields;
                pFieldChecker.InputWorkspace = pInWork as IWorkspace;
                pFieldChecker.ValidateWorkspace = pOutWork;
                IEnumFieldError pEnumFieldError;
                pFieldChecker.Validate(pOutFields, out pEnumFieldError, out pInFields);
                IFeatureDataConverter pConvert = new FeatureDataConverterClass();
                try
                {
                    // Copies all rows, or those matching queryFilter, into the new table, flushing
                    // every 1000 rows.
                    pConvert.ConvertTable(pInDataSetName, queryFilter, pOutDataSetName, pInFields, "", 1000, 0);

                }
                finally
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(pConvert)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pConvert);
                }

                #endregion
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log:TableToTable处理失败:" + ex.Message);
                Console.WriteLine("Log:TableToTable处理失败:" + ex.StackTrace);
                throw ex;
            }
        }

        private void Save()
        {
            // Finds the XML Item matching the GDLX/GDPDJB pair set by SetKCXS and writes obj into
            // its KCDLXS. Single() throws if the file holds no such Item or more than one.
            List<GDEntity> Models = GDEntitys.ToList();
            foreach (var model1 in Models)
            {
                if (model1.GDLX == GDLX && model1.GDPDJB == GDPDJB)
                {
                    xDoc
                    .Descendants("Item")
                    .Where(
                    p => p.Attribute("GDLX").Value.Equals(model1.GDLX) &&
                    p.Attribute("GDPDJB").Value.Equals(model1.GDPDJB)
                    )
                    .Single()
                    .Attribute("KCDLXS").SetValue(obj.ToString());

                }
            }
            // The whole document is saved on every call.
            xDoc.Save(Parm.PrjInfo.ProjDir + "\\BG_GDLXConfig.xml");
        }
    }
}
