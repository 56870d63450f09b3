/*
 * Builds the BGYLB table in the project's BGTJ.sqlite from the DLTBGXGC update-process features.
 * Each feature is first split by a union with the CZCDYD layer, and its TBBGMJ is shared out among
 * the pieces. ZLHZ opens the workspaces through OpenDB, runs a DGPID step and a union into a
 * temporary file geodatabase, then handles the OIDs in batches of up to 1000. For each batch,
 * CalculateArea fills the shared AreaList with ellipsoid areas, PressGXGC reads that dictionary to
 * build PCModel pieces, and PressComplate rescales the pieces and writes them to the temporary
 * PCTB table through InsertDB. The PCTB rows then stand in for whole-feature rows in BGYLB, and
 * summary tables are built last; ShapeInfo and AreaHandle form a separate ring-splitting and
 * area-balancing path used by GetFeatures.
 */
using KGIS.Framework.AE;
using KGIS.Framework.AE.Enum;
using KGIS.Framework.AE.GaussCalculate;
using KGIS.Framework.DBOperator;
using KGIS.Framework.Utils.ExtensionMethod;
using Kingo.PluginServiceInterface.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#pragma warning disable
namespace QUALARA
{
    /// <summary>
    /// 业务处理逻辑处理类
    /// </summary>
    public partial class ZLHZHelper : BaseIDG
    {
        /// <summary>
        /// Source shape for GetFeatures, which splits it into rings and uses its Area as the
        /// control total, so it must hold a shape before that call.
        /// </summary>
        private ShapeInfo m_FeatureInfo;

        /// <summary>
        /// Set in ZLHZ from the feature class of the DGPID output layer.
        /// </summary>
        private ESRI.ArcGIS.Geodatabase.IFeatureClass _CZCFc = null;

        /// <summary>
        /// Both temp paths are assigned in ZLHZ before any batch runs. PressComplate locks on
        /// TempDBPath and writes into it, so it must already hold the final path by then.
        /// </summary>
        private string TempGDBPath = string.Empty;
        private string TempDBPath = string.Empty;
        List<string> listSQL = new List<string>();

        /// <summary>
        /// Ellipsoid area of each process feature, keyed by OID. CalculateArea fills it and
        /// PressGXGC reads it as ZGeoMJ. Each OID can be added only once, because Dictionary.Add
        /// throws on a duplicate key.
        /// </summary>
        Dictionary<int, double> AreaList = new Dictionary<int, double>();

        /// <summary>
        /// 执行方法入口
        /// </summary>
        /// <param name="pParm"></param>
        public void Execute(IDGParameter pParm)
        {
            // All the work happens in ZLHZ, which catches its own exceptions, logs them and hands
            // them to the message helper's Throw.
            this.ZLHZ(pParm);
        }

        /// <summary>
        /// 增量汇总：更新过程图斑按城镇村等用地分割并分摊面积，生成变更一览表BGYLB及汇总表
        /// </summary>
        /// <param name="pParm"></param>
        private void ZLHZ(IDGParameter pParm)
        {
            // The helper brackets the run: Start first, a Msg per stage, End on success, and Throw
            // from the catch block.
            IDGForNDBG.MsgHelper msgHelper = new IDGForNDBG.MsgHelper();
            try
            {
                msgHelper.Start("增量汇总");
                // Must run first, since it opens the workspaces and the CZCDYD and DLTBGXGC layers
                // that both GP steps below read.
                OpenDB(pParm);

                msgHelper.Msg("创建临时数据库");
                // All temporary outputs go under ProjDir\ZLHZ. The GDB path receives the GP
                // outputs, and the SQLite file holds PCTB for PressComplate and the read-back
                // below.
                string tempPath = CreateTempDB(pParm.PrjInfo.ProjDir + "\\ZLHZ");
                TempGDBPath = System.IO.Path.Combine(tempPath, "TempGDB.gdb");
                TempDBPath = System.IO.Path.Combine(tempPath, "Temp.sqlite");

                msgHelper.Msg("提取城镇村等用地");
                ESRI.ArcGIS.Carto.IFeatureLayer czcLayer = null;
                KGIS.Framework.AE.GPHelper.GPParamClass gpParam = new KGIS.Framework.AE.GPHelper.GPParamClass()
                {
                    FirstFeatureLayer = JcCzcLayer,
                    OutFeatureClassPath = TempGDBPath,
                    FcName = "DLTBGX201",
                    IsGetOutPutFeature = true,
                    GPType = KGIS.Framework.AE.GPHelper.EnumGPType.DGPID
                };
                // IsGetOutPutFeature makes the output come back through the ref argument, and
                // czcLayer then becomes the second input of the union.
                GPHelper.Instance.ExeGPForProces(gpParam, ref czcLayer);
                _CZCFc = czcLayer.FeatureClass;

                msgHelper.Msg("更新过程图斑与城镇村等用地联合");
                ESRI.ArcGIS.Carto.IFeatureLayer unionLayer = null;
                gpParam = new KGIS.Framework.AE.GPHelper.GPParamClass()
                {
                    FirstFeatureLayer = GxgcTBLayer,
                    SecondFeatureLayer = czcLayer,
                    OutFeatureClassPath = TempGDBPath + "\\GXGC_CZC",
                    IsGetOutPutFeature = true,
                    GPType = KGIS.Framework.AE.GPHelper.EnumGPType.Union
                };
                // The union output carries FID_DLTBGXGC and FID_DLTBGX201 columns, which PressGXGC
                // uses to tell which input each piece came from.
                GPHelper.Instance.ExeGPForProces(gpParam, ref unionLayer);

                // 分割图斑表，由PressComplate按InsertSQL写入
                IRDBHelper tempDbHelper = RDBFactory.CreateDbHelper("Data Source=" + TempDBPath, DatabaseType.SQLite);
                // Dropped and recreated so each run starts from an empty PCTB rather than adding
                // to rows from an earlier run.
                tempDbHelper.ExecuteSQL("DROP TABLE PCTB");
                tempDbHelper.ExecuteNonQueryWithException("CREATE TABLE PCTB (BGHTBBSM TEXT, BGQTBBSM TEXT, BGQCZCSXM TEXT, MJ REAL, IsIntersect TEXT, ZMJ REAL)", CommandType.Text);
                string insertSQL = "INSERT INTO PCTB (BGHTBBSM, BGQTBBSM, BGQCZCSXM, MJ, IsIntersect, ZMJ) VALUES ({0})";

                msgHelper.Msg("计算椭球面积并分摊图斑变更面积");
                // All OIDs are collected before any batch starts, so the batches are simply slices
                // of this list by position.
                List<int> oidList = new List<int>();
                ESRI.ArcGIS.Geodatabase.IFeatureCursor gxgcCursor = GxgcTBLayer.FeatureClass.Search(null, true);
                ESRI.ArcGIS.Geodatabase.IFeature gxgcFeature = null;
                while ((gxgcFeature = gxgcCursor.NextFeature()) != null)
                {
                    oidList.Add(gxgcFeature.OID);
                }
                // The layers are passed as serialized strings, and CalculateArea and PressGXGC
                // each deserialize their own copy.
                string strGxgcLayer = GeoDBAPI.SerialzedPersist(GxgcTBLayer);
                string strUnionLayer = GeoDBAPI.SerialzedPersist(unionLayer);
                // With 2500 features, i takes 0, 1000 and 2000, and the last batch holds 500 OIDs;
                // an empty layer runs no batch at all.
                int batchCount = 1000;
                for (int i = 0; i < oidList.Count; i += batchCount)
                {
                    CalcAreaParm calcParm = new CalcAreaParm()
                    {
                        StrGxgcLayer = strGxgcLayer,
                        StrUnionLayer = strUnionLayer,
                        StartIndex = i,
                        OidList = oidList.Skip(i).Take(batchCount).ToList(),
                        InsertSQL = insertSQL,
                        ListSQL = new List<string>(),
                        PcList = new List<PCModel>()
                    };
                    // Order matters. CalculateArea must record this batch's areas before PressGXGC
                    // reads them as ZGeoMJ, and PressGXGC fills PcList, which PressComplate
                    // consumes and then clears.
                    CalculateArea(calcParm);
                    PressGXGC(calcParm);
                    PressComplate(calcParm);
                }

                msgHelper.Msg("生成变更一览表");
                // Every split row is read back at once, so the temporary database is disconnected
                // straight after.
                DataTable pcTable = tempDbHelper.ExecuteDatatable("PCTB", "SELECT BGQTBBSM, BGHTBBSM, BGQCZCSXM, MJ FROM PCTB", true);
                tempDbHelper.DisConnect();
                Dictionary<string, List<DataRow>> pcDic = new Dictionary<string, List<DataRow>>();
                foreach (DataRow dr in pcTable.Rows)
                {
                    // The key joins the trimmed BGQTBBSM and BGHTBBSM with a bar, e.g. A1|B2. A
                    // pair split into three pieces gets a list of three rows.
                    string key = dr["BGQTBBSM"].ToTrim() + "|" + dr["BGHTBBSM"].ToTrim();
                    if (!pcDic.ContainsKey(key)) pcDic.Add(key, new List<DataRow>());
                    pcDic[key].Add(dr);
                }
                // Columns copied from each process feature into BGYLB. The first two must stay
                // BGQTBBSM and BGHTBBSM, because the lookup key below reads them by position.
                string[] fields = { "BGQTBBSM", "BGHTBBSM", "BGQDLBM", "BGQQSXZ", "BGQZLDWDM", "BGQGDLX", "BGQGDPDJB", "BGQTBXHDM", "BGQZZSXDM", "BGQCZCSXM", "BGQMSSM", "BGHDLBM", "BGHQSXZ", "BGHZLDWDM", "BGHGDLX", "BGHGDPDJB", "BGHTBXHDM", "BGHZZSXDM", "BGHCZCSXM", "BGHMSSM", "XZQTZLX" };
                // A field missing from the layer gets index -1 and is written as NULL.
                int[] fieldIndex = fields.Select(f => GxgcTBLayer.FeatureClass.FindField(f)).ToArray();
                int tbbgmjIndex = GxgcTBLayer.FeatureClass.FindField("TBBGMJ");
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + pParm.PrjInfo.ProjDir + "\\BGTJ.sqlite"))
                {
                    conn.Open();
                    // BGYLB is rebuilt on every run, with every copied column as TEXT and only
                    // BGMJ as REAL.
                    new SQLiteCommand("DROP TABLE IF EXISTS BGYLB", conn).ExecuteNonQuery();
                    new SQLiteCommand("CREATE TABLE BGYLB (" + string.Join(", ", fields.Select(f => f + " TEXT")) + ", BGMJ REAL)", conn).ExecuteNonQuery();
                    using (SQLiteTransaction tran = conn.BeginTransaction())
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO BGYLB (" + string.Join(", ", fields) + ", BGMJ) VALUES (" + string.Join(", ", fields.Select(f => "@" + f)) + ", @BGMJ)", conn, tran))
                    {
                        // A second full pass over the process features, in layer order, with all
                        // inserts in one transaction.
                        gxgcCursor = GxgcTBLayer.FeatureClass.Search(null, true);
                        while ((gxgcFeature = gxgcCursor.NextFeature()) != null)
                        {
                            // Parameters are rebuilt for each feature, so no value from the
                            // previous feature carries over.
                            command.Parameters.Clear();
                            for (int i = 0; i < fields.Length; i++)
                            {
                                command.Parameters.AddWithValue("@" + fields[i], fieldIndex[i] == -1 ? DBNull.Value : gxgcFeature.get_Value(fieldIndex[i]));
                            }
                            command.Parameters.AddWithValue("@BGMJ", gxgcFeature.get_Value(tbbgmjIndex));
                            // 有分割图斑的按分割图斑逐条写入（城镇村属性码、面积取分割图斑），否则整图斑写入
                            string key = gxgcFeature.get_Value(fieldIndex[0]).ToTrim() + "|" + gxgcFeature.get_Value(fieldIndex[1]).ToTrim();
                            // A feature lands here when PressGXGC filtered out all of its pieces
                            // or every piece scaled to zero, since PCTB then holds no row for its
                            // key.
                            if (!pcDic.ContainsKey(key))
                            {
                                command.ExecuteNonQuery();
                                continue;
                            }
                            // Only BGQCZCSXM and BGMJ change from piece to piece. The other
                            // parameters keep the feature's values, so one feature yields as many
                            // rows as it has pieces.
                            foreach (DataRow pc in pcDic[key])
                            {
                                command.Parameters["@BGQCZCSXM"].Value = pc["BGQCZCSXM"];
                                command.Parameters["@BGMJ"].Value = pc["MJ"];
                                command.ExecuteNonQuery();
                            }
                        }
                        // If any insert throws, the transaction is disposed without a commit and
                        // BGYLB stays empty.
                        tran.Commit();
                    }
                }

                msgHelper.Msg("生成汇总表");
                // Summary tables are built only after BGYLB has been fully written.
                BaseTableHelper.GetTheBaseSumTable(pParm);
                msgHelper.End();
            }
            catch (Exception ex)
            {
                // The failure is logged and printed, then passed to msgHelper.Throw; the catch
                // block itself does not rethrow.
                KGIS.Framework.Utils.LogAPI.Debug(ex);
                Console.WriteLine("Err:增量汇总失败！" + ex.Message);
                msgHelper.Throw();
            }
        }

        /// <summary>
        /// 打开数据库操作对象
        /// </summary>
        public void OpenDB(IDGParameter parm)
        {
            try
            {
                string bgDBPath = parm.PrjInfo.BGDatabase;
                string zlDBPath = parm.PrjInfo.ZLDatabase;
                string nmDBPath = parm.PrjInfo.NMDatabase;

                //打开变更数据库
                this.BgWsAPI = new WorkspaceAPI(bgDBPath, WorkspaceTypeEnum.FileGDB);
                // Opening the BG or ZL database can fail. In that case the method only prints a
                // message and returns without an exception, and the CZCDYD and DLTBGXGC layers
                // stay unopened.
                if (this.BgWsAPI.CurrentWorkspace == null)
                {
                    Console.WriteLine("打开变更数据库失败！");
                    return;
                }

                //打开增量数据库
                this.ZlWsAPI = new WorkspaceAPI(zlDBPath, WorkspaceTypeEnum.FileGDB);
                if (this.ZlWsAPI.CurrentWorkspace == null)
                {
                    Console.WriteLine("打开增量数据库失败！");
                    return;
                }

                // CZCDYD is wrapped in a new FeatureLayer object here rather than opened through
                // OpenLayer.
                IWorkspaceAPI jckWsapi = new WorkspaceAPI(parm.PrjInfo.JCKPath, WorkspaceTypeEnum.FileGDB);

                this._jcCzcLayer = new ESRI.ArcGIS.Carto.FeatureLayerClass()
                {
                    FeatureClass = jckWsapi.OpenFeatureClass("CZCDYD").FeatureClass,
                    Name ="城镇村等用地"
                } as ESRI.ArcGIS.Carto.IFeatureLayer;

                // DLTBGXGC from the ZL workspace becomes the process layer that ZLHZ and all the
                // batch steps read.
                this._gxgcTBLayer = this.OpenLayer(this.ZlWsAPI, "DLTBGXGC");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Computes the ellipsoid area of each process feature whose OID is in this batch and
        /// stores it in AreaList. It scans the whole class with a recycling cursor that fetches
        /// only OBJECTID and SHAPE, and skips OIDs outside the batch, so every batch call reads
        /// every feature. The argument is cast from object to CalculateArea's CalcAreaParm.
        /// </summary>
        public void CalculateArea(object pParm)
        {
            try
            {
                CalcAreaParm parm = pParm as CalcAreaParm;
                ESRI.ArcGIS.Carto.IFeatureLayer gxgcLayer = GeoDBAPI.DeSerialzedPersist(parm.StrGxgcLayer) as ESRI.ArcGIS.Carto.IFeatureLayer;
                ESRI.ArcGIS.Geodatabase.IFeatureCursor gxgcList = gxgcLayer.FeatureClass.Search(new ESRI.ArcGIS.Geodatabase.QueryFilterClass { SubFields = "OBJECTID,SHAPE" }, true);
                ESRI.ArcGIS.Geodatabase.IFeature gxgfFeature = null;
                while ((gxgfFeature = gxgcList.NextFeature()) != null)
                {
                    if (!parm.OidList.Contains(gxgfFeature.OID)) continue;
                    // ShapeCopy is used because a recycling cursor reuses one feature object for
                    // every row. A spatial reference outside the four handled ones yields -1,
                    // which is stored as is.
                    double ddd = GetEllipseArea(gxgfFeature.ShapeCopy);
                    lock (AreaList)
                    {
                        AreaList.Add(gxgfFeature.OID, ddd.ToDouble());
                    }
                }
                // The cursor is released explicitly so the COM object does not stay alive until
                // garbage collection.
                if (Marshal.IsComObject(gxgcList)) Marshal.ReleaseComObject(gxgcList);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns one batch's PcList into PCTB inserts. For each process feature, every piece's
        /// geometric area is scaled by TBBGMJ divided by the feature's ellipsoid area. The rounding
        /// remainder then goes to the largest piece, so the written pieces add up to ZMJ. The
        /// inserts go to TempDBPath through InsertDB while holding a lock on TempDBPath, and the
        /// batch's lists are cleared afterwards.
        /// </summary>
        private void PressComplate(object obj)
        {
            lock (TempDBPath)
            {
                CalcAreaParm pParm = obj as CalcAreaParm;

                var pcListGroup = pParm.PcList.GroupBy(x => x.FID_Gxgc).ToList();

                foreach (var items in pcListGroup)
                {
                    var tmpList = items.ToList();
                    foreach (var tmpItem in tmpList)
                    {
                        // Pieces whose area is 0 are neither scaled here nor written below.
                        if (tmpItem.MJ == 0) continue;
                        tmpItem.MJ = (tmpItem.MJ / tmpItem.ZGeoMJ) * tmpItem.ZMJ;
                    }
                    // Sorted largest first so the remainder below lands on the biggest piece.
                    tmpList = tmpList.OrderByDescending(o => o.MJ).ToList();
                    // The remainder is ZMJ minus the scaled sum, rounded to two places. For
                    // example, with ZMJ 100, ZGeoMJ 100 and pieces of 60 and 30, the remainder is
                    // 10, so the 60 piece becomes 70.
                    double isFQ = tmpList[0].ZMJ - tmpList.Sum(x => x.MJ);
                    isFQ = Math.Round(isFQ, 2);
                    if (isFQ != 0)
                    {
                        tmpList[0].MJ = tmpList[0].MJ + isFQ;
                    }
                    foreach (var tmpItem in tmpList)
                    {
                        if (tmpItem.MJ == 0) continue;
                        // Text values are quoted with single quotes doubled. MJ and ZMJ are
                        // formatted into the SQL as text too, and SQLite's type affinity turns
                        // them into REAL in the MJ and ZMJ columns.
                        pParm.ListSQL.Add(string.Format(pParm.InsertSQL, string.Format("'{0}','{1}','{2}','{3}','{4}','{5}'"
                        , tmpItem.BGHTBBSM?.Replace("'", "''")
                        , tmpItem.BGQTBBSM?.Replace("'", "''")
                        , tmpItem.BGQCZCSXM?.Replace("'", "''")
                        , tmpItem.MJ
                        , tmpItem.IsIntersect
                        , tmpItem.ZMJ
                        )));
                    }
                }

                // The whole batch goes through a single worker and transaction, and any exception
                // there propagates out of ZLHZ's batch loop.
                this.InsertDB(pParm.ListSQL, TempDBPath);

                // OidList is emptied as well, so the parameter object cannot be reused for another
                // step of the same batch.
                pParm.PcList.Clear();
                pParm.ListSQL.Clear();
                pParm.OidList.Clear();
                pParm = null;
                Console.WriteLine("...");
            }
        }

        /// <summary>
        /// Builds PCModel pieces for one batch from the union layer. A union row whose FID_DLTBGXGC
        /// is in the batch is kept if its BGQCZCSXM is blank, or if it is 203 or 203A with a
        /// BGQDLBM prefix not in listCgdl. Each kept row gets its own ellipsoid area as MJ, the
        /// feature's TBBGMJ as ZMJ and the feature's AreaList entry as ZGeoMJ. It must follow
        /// CalculateArea for the same batch.
        /// </summary>
        private void PressGXGC(object pObj)
        {
            try
            {
                CalcAreaParm pParm = pObj as CalcAreaParm;

                ESRI.ArcGIS.Carto.IFeatureLayer UnionLayer = GeoDBAPI.DeSerialzedPersist(pParm.StrUnionLayer) as ESRI.ArcGIS.Carto.IFeatureLayer;

                ESRI.ArcGIS.Geodatabase.IFeatureCursor UnionFeatureList = UnionLayer.FeatureClass.Search(null, true);

                int indexGXGC = UnionLayer.FeatureClass.Fields.FindField("FID_DLTBGXGC");

                int indexZLTB = UnionLayer.FeatureClass.Fields.FindField("FID_DLTBGX201");

                int indexTBMJ = UnionLayer.FeatureClass.Fields.FindField("TBBGMJ");

                int indexTBBSM = UnionLayer.FeatureClass.Fields.FindField("BGHTBBSM");

                int indexTBBSM2 = UnionLayer.FeatureClass.Fields.FindField("BGQTBBSM");

                int indexDLBM2 = UnionLayer.FeatureClass.Fields.FindField("BGQDLBM");

                int indexCZCSXM2 = UnionLayer.FeatureClass.Fields.FindField("BGQCZCSXM");


                int indexCZCLX = UnionLayer.FeatureClass.Fields.FindField("CZCLX");

                double tbMJ = 0;

                string strTBBSM1 = string.Empty, strTBBSM2 = string.Empty, strDLBM2 = string.Empty, strCZCSXM2 = string.Empty, strCZCLX = string.Empty;
                List<string> listStrSQL = new List<string>();

                int count = UnionLayer.FeatureClass.FeatureCount(null);
                ESRI.ArcGIS.Geodatabase.IFeature UnionFeature = null;
                // Codes are matched against BGQDLBM cut to four characters. A shorter entry such
                // as 09 therefore only matches a BGQDLBM of exactly 09, not 0901.
                List<string> listCgdl = new List<string> { "05H1", "0508", "0601", "0602", "0603", "0701", "0702", "08H1", "08H2", "0809", "0810", "09", "1001", "1002", "1003", "1004", "1005", "1007", "1008", "1009", "1109", "1201" };
                int ind = 0;
                while ((UnionFeature = UnionFeatureList.NextFeature()) != null)
                {
                    ind++;

                    int gxgcOid = UnionFeature.get_Value(indexGXGC).ToInt();
                    int z201Oid = UnionFeature.get_Value(indexZLTB).ToInt();
                    // Rows of features outside this batch are skipped. So are rows that come only
                    // from the DLTBGX201 side, whose FID_DLTBGXGC is -1.
                    if (!pParm.OidList.Contains(gxgcOid)) continue;
                    // A row counts as overlapping only when both FID columns differ from -1.
                    bool isIntersect = gxgcOid != -1 && z201Oid != -1;

                    strDLBM2 = UnionFeature.get_Value(indexDLBM2).ToString();
                    strCZCSXM2 = UnionFeature.get_Value(indexCZCSXM2).ToString();


                    // Any non-blank code other than exactly 203 or 203A drops the row, so 203 with
                    // a trailing space is dropped, while a blank or all-space code passes.
                    if (strCZCSXM2 != "203" && strCZCSXM2 != "203A" && strCZCSXM2.ToTrim() != "") continue;
                    // For 203 or 203A, a BGQDLBM of 0508A cuts to 0508, which is listed, so the
                    // row is dropped; 0301 is not listed and is kept.
                    if ((strCZCSXM2 == "203" || strCZCSXM2 == "203A") && listCgdl.Contains(strDLBM2.Length > 4 ? strDLBM2.Substring(0, 4) : strDLBM2)) continue;

                    ESRI.ArcGIS.Geometry.IGeometry geoUnionFeature = UnionFeature.ShapeCopy;
                    // Area of this union piece alone; it becomes MJ and is later divided by the
                    // whole feature's area.
                    double ddd = GetEllipseArea(geoUnionFeature);
                    tbMJ = Convert.ToDouble(UnionFeature.get_Value(indexTBMJ));
                    strTBBSM1 = UnionFeature.get_Value(indexTBBSM).ToString();
                    strTBBSM2 = UnionFeature.get_Value(indexTBBSM2).ToString();

                    strCZCLX = UnionFeature.get_Value(indexCZCLX).ToString();

                    // Without an overlap, the piece takes the feature's own BGQCZCSXM instead of
                    // CZCLX.
                    if (!isIntersect) strCZCLX = strCZCSXM2;
                    PCModel pc = new PCModel();
                    pc.FID = UnionFeature.OID;
                    pc.FID_Gxgc = gxgcOid;
                    pc.BGQTBBSM = strTBBSM2;
                    pc.BGHTBBSM = strTBBSM1;
                    pc.BGQCZCSXM = strCZCLX;
                    pc.MJ = ddd;
                    pc.ZMJ = tbMJ;
                    // ZGeoMJ stays 0 when CalculateArea recorded no area for this OID.
                    if (AreaList.ContainsKey(gxgcOid)) pc.ZGeoMJ = AreaList[gxgcOid];
                    pc.IsIntersect = isIntersect ? "1" : "0";
                    pParm.PcList.Add(pc);

                    // ShapeCopy gives a new COM object on every row, so each one is released as
                    // soon as its area is known.
                    if (Marshal.IsComObject(geoUnionFeature)) Marshal.ReleaseComObject(geoUnionFeature);
                }
                if (Marshal.IsComObject(UnionFeatureList)) Marshal.ReleaseComObject(UnionFeatureList);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 计算椭球面积
        /// </summary>
        /// <param name="polygon"></param>
        /// <returns></returns>
        private double GetEllipseArea(ESRI.ArcGIS.Geometry.IGeometry polygon)
        {
            try
            {
                // The spheroid is chosen by a substring search on the upper-cased spatial
                // reference name, accepting each datum name with or without an underscore.
                string name = polygon.SpatialReference.Name.ToString().ToUpper();
                ICoordinate coordinate = CoordinateFactory.CreateCoordinate();
                if (name.Contains("XIAN_1980") || name.Contains("XIAN1980"))
                {
                    coordinate = CoordinateFactory.CreateCoordinate(Spheroid.Xian1980);
                }
                else if (name.Contains("BEIJING_1954") || name.Contains("BEIJING1954"))
                {
                    coordinate = CoordinateFactory.CreateCoordinate(Spheroid.Beijing1954);
                }
                else if (name.Contains("WGS_1984") || name.Contains("WGS1984"))
                {
                    coordinate = CoordinateFactory.CreateCoordinate(Spheroid.WGS1984);
                }
                else if (name.Contains("CGCS_2000") || name.Contains("CGCS2000"))
                {
                    coordinate = CoordinateFactory.CreateCoordinate(Spheroid.CGCS2000);
                }
                else
                {
                    // Any other spatial reference returns -1 instead of an area, and the callers
                    // in this class store that value as is.
                    return -1;
                }
                ESRI.ArcGIS.Geometry.IGeometry geo = polygon;
                double tmpValue = 0;
                // The area is rounded to two places away from zero, so 12.3456 becomes 12.35.
                tmpValue = Math.Round(coordinate.CalculateTerranArea(geo), 2, MidpointRounding.AwayFromZero);
                return tmpValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void InsertDataToMemeoryLayer(ESRI.ArcGIS.Geodatabase.IFeatureClass pSource, ESRI.ArcGIS.Geodatabase.IFeatureClass pTarget, ESRI.ArcGIS.Geodatabase.IQueryFilter pFilter = null)
        {
            try
            {
                // A null source or target returns without copying anything. Errors during the copy
                // are only logged, so the caller never sees an exception.
                if (pSource == null || pTarget == null) return;

                IFeatureClassAPI api = new FeatureClassAPI(pSource) ;
                if (pTarget != null)
                    api.FcToFc(pTarget, pFilter, false);

            }
            catch (Exception ex)
            {
                KGIS.Framework.Utils.LogAPI.Debug("获取城镇村范围数据失败：");
                KGIS.Framework.Utils.LogAPI.Debug(ex);
            }
        }

        /// <summary>
        /// 批量向SQLite中插入数据
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        public void InsertSQLiteData(string dbPath, List<string> sqlList)
        {
            try
            {
                // All statements run in one transaction, so a failure leaves none committed; the
                // error is logged and rethrown.
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    conn.Open();

                    using (SQLiteTransaction tranJZ = conn.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(conn))
                        {
                            // Statements run in list order on one reused command; an empty list
                            // commits an empty transaction.
                            for (int j = 0; j < sqlList.Count(); j++)
                            {
                                command.CommandText = sqlList[j];
                                command.ExecuteNonQuery();
                            }
                            tranJZ.Commit();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                KGIS.Framework.Utils.LogAPI.Debug($"批量插入SQLite数据(地址:{dbPath}) 执行失败,异常原因: {ex} ; ");
                throw ex;
            }
        }

        /// <summary>
        /// Drains the statements with one worker in one transaction on the SQLite file, so a
        /// failure leaves none of them committed.
        /// </summary>
        private void InsertDB(List<string> listSQL, string dbPath)
        {
            try
            {
                // The queue is filled and marked complete before the worker starts, so
                // GetConsumingEnumerable stops once it is drained instead of blocking.
                using (BlockingCollection<string> blockingCollection = new BlockingCollection<string>())
                {
                    listSQL.ForEach(x => blockingCollection.Add(x));
                    blockingCollection.CompleteAdding();

                    //开启线程处数据
                    int poolCount = 1;
                    // With poolCount 1, a single task consumes every statement. Each task calls
                    // ExcuteThead with its own helper and transaction, so more tasks would mean
                    // separate commits.
                    Task[] poolTasks = new Task[poolCount];
                    for (int i = 0; i < poolCount; i++)
                    {
                        // 以异步方式使用线程处理数据
                        poolTasks[i] = Task.Factory.StartNew(() =>
                        {
                            ExcuteThead(blockingCollection, dbPath);
                        });
                    }
                    // WaitAll rethrows a worker failure wrapped in an AggregateException, which
                    // the catch block passes on.
                    Task.WaitAll(poolTasks);

                    //释放池资源
                    for (int i = 0; i < poolCount; i++)
                    {
                        poolTasks[i].Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 线程执行SQL语句
        /// </summary>
        /// <param name="blockingCollection"></param>
        /// <param name="dbPath"></param>
        private void ExcuteThead(BlockingCollection<string> blockingCollection, string dbPath)
        {
            IRDBHelper newDbHelper = null;
            string sql = string.Empty;
            try
            {
                // Each call opens its own helper on the SQLite file at dbPath, and a null helper
                // becomes an exception before any statement runs.
                newDbHelper = RDBFactory.CreateDbHelper($"Data Source={dbPath};Initial Catalog=sqlite;Integrated Security=True;Max Pool Size=10;", DatabaseType.SQLite);
                if (newDbHelper == null)
                {
                    throw new Exception($"执行成果接收时打开数据库连接字符串失败！");
                }
                // The worker commits the statements it took; a failure rolls them back and is
                // rethrown.
                newDbHelper.BeginTransaction();
                foreach (string item in blockingCollection.GetConsumingEnumerable())
                {
                    // The current statement is kept so that the catch block can log the one that
                    // failed.
                    sql = item;
                    newDbHelper.ExecuteNonQueryWithException(item, CommandType.Text);
                }
                newDbHelper.Commit();
            }
            catch (Exception ex)
            {
                if (newDbHelper != null)
                {
                    newDbHelper.Rollback();
                }
                KGIS.Framework.Utils.LogAPI.Debug(sql);
                KGIS.Framework.Utils.LogAPI.Debug(ex);
                throw ex;
            }
            finally
            {
                if (newDbHelper != null)
                {
                    // The connection is closed whether the work committed or was rolled back.
                    newDbHelper.DisConnect();
                }
            }
        }

        /// <summary>
        /// 图层至表
        /// </summary>
        /// <param name="pInWork">输入工作空间</param>
        /// <param name="pOutWork">输出工作空间</param>
        /// <param name="tableName">表名</param>
        /// <param name="queryFilter">过滤条件（支持字段映射值）</param>
        /// <returns></returns>
        public bool TableToTable(ESRI.ArcGIS.Geodatabase.IFeatureWorkspace pInWork, ESRI.ArcGIS.Geodatabase.IWorkspace pOutWork, string tableName, ESRI.ArcGIS.Geodatabase.IQueryFilter queryFilter = null)
        {
            try
            {
                // Null workspaces, an empty name, or a table missing from the input return false
                // rather than throwing.
                if (!(pInWork != null && pOutWork != null) || string.IsNullOrEmpty(tableName)) return false;

                //根据表名获取表
                ESRI.ArcGIS.Geodatabase.IWorkspace2 w = pInWork as ESRI.ArcGIS.Geodatabase.IWorkspace2;
                if (w != null)
                {
                    if (!w.get_NameExists(ESRI.ArcGIS.Geodatabase.esriDatasetType.esriDTTable, tableName))
                    {
                        return false;
                    }
                }

                var table = pInWork.OpenTable(tableName);
                if (table == null) return false;

                ESRI.ArcGIS.Geodatabase.IDataset d = (ESRI.ArcGIS.Geodatabase.IDataset)table;
                ESRI.ArcGIS.Geodatabase.IDatasetName inDSName = (ESRI.ArcGIS.Geodatabase.IDatasetName)d.FullName;

                ESRI.ArcGIS.Geodatabase.IEnumDataset eds = pOutWork.get_Datasets(ESRI.ArcGIS.Geodatabase.esriDatasetType.esriDTTable);
                eds.Reset();
                ESRI.ArcGIS.Geodatabase.IDataset dset;
                while ((dset = eds.Next()) != null)
                {
                    // Output table names are compared by their last dot-separated part, ignoring
                    // case, so an owner-qualified a.b.TABLE matches TABLE. Only the first match is
                    // deleted before the copy.
                    string[] arr = dset.Name.Split(new char[] { '.' });

                    if (string.Equals(arr[arr.Length - 1], tableName, System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        dset.Delete();
                        break;
                    }
                }

                //根据一个已有的工作空间、类名和字段集创建表  
                ESRI.ArcGIS.Geodatabase.IDataset dst = (ESRI.ArcGIS.Geodatabase.IDataset)pOutWork;
                ESRI.ArcGIS.Geodatabase.ITableName tableNameObj = new ESRI.ArcGIS.Geodatabase.TableNameClass();
                tableNameObj.WorkspaceName = (ESRI.ArcGIS.Geodatabase.IWorkspaceName)dst.FullName;
                tableNameObj.Name = tableName;

                ESRI.ArcGIS.Geodatabase.IFieldChecker fieldChecker = new ESRI.ArcGIS.Geodatabase.FieldCheckerClass();
                ESRI.ArcGIS.Geodatabase.IFields outFileds = table.Fields;
                ESRI.ArcGIS.Geodatabase.IFields newOutFields; //convert after field list

                fieldChecker.InputWorkspace = pInWork as ESRI.ArcGIS.Geodatabase.IWorkspace;
                fieldChecker.ValidateWorkspace = pOutWork;
                // The field checker adapts the input fields to the output workspace's naming
                // rules, and the adapted set defines the new table.
                fieldChecker.Validate(outFileds, out ESRI.ArcGIS.Geodatabase.IEnumFieldError enumFieldError, out newOutFields);

                ESRI.ArcGIS.Geodatabase.IFeatureDataConverter fdConverter = new ESRI.ArcGIS.Geodatabase.FeatureDataConverterClass();
                try
                {
                    // Rows matching queryFilter, or all rows when it is null, are converted and
                    // flushed every 1000 rows.
                    fdConverter.ConvertTable(inDSName, queryFilter, tableNameObj, newOutFields, "", 1000, 0);
                }
                finally
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(fdConverter)) System.Runtime.InteropServices.Marshal.ReleaseComObject(fdConverter);
                }
                // True only after the conversion has finished; every exception is logged and
                // rethrown.
                return true;
            }
            catch (Exception ex)
            {
                KGIS.Framework.Utils.LogAPI.Debug(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Holds one ring of a shape with attributes that are set through Set methods and read
        /// through getter-only properties. GetFeatures and AreaAdjustment read and change its Area.
        /// </summary>
        public class ShapeInfo
        {
            private string m_BGXW;

            private string m_BGQCZCSXM;

            private string m_ISInterSect;

            private string m_TBBSM;

            private string m_TBBH;

            private string m_ZLDWDM;

            private double m_Area;

            private ESRI.ArcGIS.Geometry.IGeometry m_Shape;

            private ESRI.ArcGIS.Geodatabase.IFeature m_AttrSourceFeature;

            public int ID { get; set; }

            public ESRI.ArcGIS.Geodatabase.IFeature AttrSourceFeature
            {
                get
                {
                    return m_AttrSourceFeature;
                }
            }

            public string BGXW
            {
                get
                {
                    return m_BGXW;
                }
            }

            public string BGQCZCSXM
            {
                get
                {
                    return m_BGQCZCSXM;
                }
            }

            public string ISInterSect
            {
                get
                {
                    return m_ISInterSect;
                }
            }

            public string TBBSM
            {
                get
                {
                    return m_TBBSM;
                }
            }

            public string TBBH
            {
                get
                {
                    return m_TBBH;
                }
            }

            public string ZLDWDM
            {
                get
                {
                    return m_ZLDWDM;
                }
            }

            public double Area
            {
                get
                {
                    // Rounding happens on every read, so a stored 3.14159 reads as 3.14, and
                    // AreaAdjustment always works on these rounded reads.
                    return Math.Round(m_Area, 2);
                }
            }

            public ESRI.ArcGIS.Geometry.IGeometry Shape
            {
                get
                {
                    return m_Shape;
                }
            }

            public ShapeInfo() { }

            public ShapeInfo(ESRI.ArcGIS.Geometry.IGeometry pGeo)
            {
                m_Shape = pGeo;
            }

            public void SetAttrSourceFeature(ESRI.ArcGIS.Geodatabase.IFeature pFeature)
            {
                m_AttrSourceFeature = pFeature;
            }

            public void SetShape(ESRI.ArcGIS.Geometry.IGeometry pGeo)
            {
                m_Shape = pGeo;
            }

            public void CalculationArea()
            {
                // Uses the nested class's own spheroid lookup, so a shape in an unhandled spatial
                // reference stores -1.
                m_Area = GetEllipseArea(m_Shape as ESRI.ArcGIS.Geometry.IPolygon);
            }

            public void SetArea(double pArea)
            {
                m_Area = pArea;
            }


            public void SetBGXW(string pBGXW)
            {
                m_BGXW = pBGXW;
            }

            public void SetBGQCZCSXM(string pBGQCZCSXM)
            {
                m_BGQCZCSXM = pBGQCZCSXM;
            }

            public void SetISInterSect(string isInterSect)
            {
                m_ISInterSect = isInterSect;
            }

            public void SetTBBSM(string pTBBSM)
            {
                m_TBBSM = pTBBSM;
            }

            public void SetTBBH(string pTBBH)
            {
                m_TBBH = pTBBH;
            }

            public void SetZLDWDM(string pZLDWDM)
            {
                m_ZLDWDM = pZLDWDM;
            }

            /// <summary>
            /// The outer GetEllipseArea is an instance method of ZLHZHelper that this class has no
            /// instance to call, so the same four-spheroid lookup is repeated here, -1 result
            /// included.
            /// </summary>
            private double GetEllipseArea(ESRI.ArcGIS.Geometry.IGeometry polygon)
            {
                try
                {
                    string name = polygon.SpatialReference.Name.ToString().ToUpper();
                    ICoordinate coordinate = CoordinateFactory.CreateCoordinate();
                    if (name.Contains("XIAN_1980") || name.Contains("XIAN1980"))
                    {
                        coordinate = CoordinateFactory.CreateCoordinate(Spheroid.Xian1980);
                    }
                    else if (name.Contains("BEIJING_1954") || name.Contains("BEIJING1954"))
                    {
                        coordinate = CoordinateFactory.CreateCoordinate(Spheroid.Beijing1954);
                    }
                    else if (name.Contains("WGS_1984") || name.Contains("WGS1984"))
                    {
                        coordinate = CoordinateFactory.CreateCoordinate(Spheroid.WGS1984);
                    }
                    else if (name.Contains("CGCS_2000") || name.Contains("CGCS2000"))
                    {
                        coordinate = CoordinateFactory.CreateCoordinate(Spheroid.CGCS2000);
                    }
                    else
                    {
                        return -1;
                    }
                    ESRI.ArcGIS.Geometry.IGeometry geo = polygon;
                    double tmpValue = 0;
                    tmpValue = Math.Round(coordinate.CalculateTerranArea(geo), 2, MidpointRounding.AwayFromZero);
                    return tmpValue;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

        }

        /// <summary>
        /// 打散图形
        /// </summary>
        /// <returns></returns>
        public List<ShapeInfo> GetFeatures(bool IsAdjustment = true)
        {
            // One ShapeInfo per ring of m_FeatureInfo's shape, each starting with Area 0.
            List<ShapeInfo> info = new List<ShapeInfo>();
            List<ESRI.ArcGIS.Geometry.IGeometry> listGeo = FeatureAPI.DissolveGeometryByRing(m_FeatureInfo.Shape);

            foreach (ESRI.ArcGIS.Geometry.IGeometry geo in listGeo)
            {
                info.Add(new ShapeInfo(geo));
            }

            // The whole shape's area is computed once if unset and then serves as the control
            // total for the rings.
            if (m_FeatureInfo.Area == 0)
            {
                m_FeatureInfo.CalculationArea();
            }
            // A single ring takes the whole area. Several rings are balanced only when
            // IsAdjustment is true; otherwise they keep Area 0.
            if (info.Count == 1)
            {
                info[0].SetArea(m_FeatureInfo.Area);
            }
            else if (info.Count > 1 & IsAdjustment)
            {
                AreaHandle.AreaAdjustment(info, m_FeatureInfo.Area);
            }
            return info;
        }

        /// <summary>
        /// 图形处理类（面积平差、调整）
        /// </summary>
        public class AreaHandle
        {

            /// <summary>
            /// 对Shape列表进行面积平差
            /// </summary>
            ///  <param name="pKZMJ"></param>
            ///  <param name="shpList"></param>
            public static void AreaAdjustment(List<ShapeInfo> shpList, double pKZMJ)
            {
                // Rings that have no area yet get their ellipsoid area first.
                shpList.ForEach(f =>
                {
                    if (f.Area == 0)
                        f.CalculationArea();
                });

                // The sorted copy holds the same ShapeInfo objects, so SetArea changes the
                // caller's items; the order only decides which pieces take the extra cent.
                shpList = shpList.OrderByDescending(o => o.Area).ToList();
                // The difference is the sum minus the control area, so a positive value shrinks
                // the pieces and a negative one enlarges them.
                double diffValue = Math.Round(shpList.Sum(s => s.Area) - pKZMJ, 2);
                while (Math.Round(diffValue, 2) != 0)
                {
                    // n counts cents of difference, m is the even share per piece and k is how
                    // many pieces take one cent more. For example, with 3 pieces 0.05 above the
                    // control, n is 5, m is 1 and k is 2, so the two largest lose 0.02 and the
                    // third loses 0.01.
                    int n = (int)(Math.Abs(Math.Round(diffValue, 2)) / 0.01);
                    int m = n / shpList.Count;
                    int k = n % shpList.Count; //除不开的余数
                    if (k != 0)
                    {
                        double temp = (m + 1) * 0.01;
                        for (int i = 0; i < k; i++)
                        {
                            if (diffValue < 0)
                                shpList[i].SetArea(shpList[i].Area + temp);
                            else
                                shpList[i].SetArea(shpList[i].Area - temp);
                        }
                    }
                    if (m != 0)
                    {
                        double temp = m * 0.01;
                        for (int i = k; i < shpList.Count; i++)
                        {
                            if (diffValue < 0)
                                shpList[i].SetArea(shpList[i].Area + temp);
                            else
                                shpList[i].SetArea(shpList[i].Area - temp);
                        }
                    }
                    // The sum is rounded before subtracting, and the loop repeats until the
                    // rounded difference is zero. That also covers a cent lost when the cent count
                    // is truncated to an int.
                    diffValue = Math.Round(shpList.Sum(s => s.Area), 2) - pKZMJ;
                }
            }
        }


        /// <summary>
        /// Per-batch state passed as object to CalculateArea, PressGXGC and PressComplate. It holds
        /// the serialized layers, the batch OIDs, the INSERT template, and lists that PressComplate
        /// fills and then clears.
        /// </summary>
        public class CalcAreaParm
        {
            public string StrGxgcLayer { get; set; }

            public string StrUnionLayer { get; set; }

            public int StartIndex { get; set; }

            public List<int> OidList { get; set; }

            public string InsertSQL { get; set; }

            public List<string> ListSQL { get; set; }

            public List<PCModel> PcList { get; set; }
        }


        /// <summary>
        /// One union piece of a process feature. MJ starts as the piece's ellipsoid area and is
        /// rescaled by PressComplate. ZMJ holds the feature's TBBGMJ and ZGeoMJ its ellipsoid area.
        /// FID is the union row's OID, and FID_Gxgc groups pieces by feature.
        /// </summary>
        public class PCModel
        {
            public int FID { get; set; }

            public int FID_Gxgc { get; set; }

            public string BGQTBBSM { get; set; }

            public string BGHTBBSM { get; set; }

            public string BGQCZCSXM { get; set; }

            public double MJ { get; set; }

            public double ZMJ { get; set; }

            public double ZGeoMJ { get; set; }

            public string IsIntersect { get; set; }
        }

    }
}
