/*
 * Fills in and tidies the attributes of change polygons in place, using the base polygons they
 * overlap. Both public routines follow the same path. They copy a template file geodatabase into a
 * temp folder and run a union of the two layers into it. SetFeatureEllipsoidArea then copies the
 * union's attribute table into a fresh SQLite copy of a template database, in batches through
 * InsertDB and ExcuteThead. Finally each feature is walked with an update cursor and takes its
 * values from the union piece of largest SHAPE_Area. AttributeBatchAssignment fills blank fields,
 * clears fields that do not fit the land code, looks up names in dictionary tables and numbers
 * BSM. SetBGHTBBSM only copies tbbsm into bghtbbsm.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using KGIS.Framework.AE;
using KGIS.Framework.DBOperator;
using KGIS.Framework.Utils;
using KGIS.Framework.Utils.ExtensionMethod;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace QUALARA.Helper
{
    public class AttributeBatchAssignmentHelper
    {
        /// <summary>
        /// 属性批量维护
        /// </summary>
        /// <param name="jldltbFeatureLayer">基于标准地类图斑</param>
        /// <param name="bgtbFeatureLayer">变更图斑</param>
        /// <param name="xzqdm">行政区代码</param>
        public void AttributeBatchAssignment(IFeatureLayer jldltbFeatureLayer, IFeatureLayer bgtbFeatureLayer, string xzqdm, string temppath)
        {
            IFeatureCursor featureCursor = null;
            IFeature feature = null;
            List<string> strlist = null;
            IRDBHelper dbhelper = null;
            try
            {

                // BGTJ.sqlite in the temp folder supplies only the dictionary tables read next.
                // Its connection is closed once the template result database has been copied, and
                // dbhelper is then reused for that new database.
                string bgtbdb = temppath + "\\" + "BGTJ.sqlite";
                dbhelper = dbhelper = KGIS.Framework.DBOperator.RDBFactory.CreateDbHelper("Data Source=" + bgtbdb, DatabaseType.SQLite);
                if (dbhelper == null)
                {
                    throw new Exception("数据库连接打开失败：" + bgtbdb);
                }
                // CODE to NAME pairs of dictionary 2. They fill DLMC by exact match on the
                // feature's DLBM further down.
                DataTable dtDLType = dbhelper.ExecuteDatatable("Sys_DicType", "SELECT CODE,NAME FROM Sys_DicDetail WHERE OWNERDIC='2' ");

                // Dictionary 32 supplies ZZSXMC names and dictionary 31 (listGFGD) supplies TBXHMC
                // names, matched on the trimmed code.
                DataTable dtPAM = dbhelper.ExecuteDatatable("Dic", string.Format("SELECT * from Sys_Dicdetail where OWNERDIC=32"));
                List<DataDicTionary> listPAM = dtPAM.ToList<DataDicTionary>();
                DataTable dtGFGD = dbhelper.ExecuteDatatable("Dic", string.Format("SELECT * from Sys_Dicdetail where OWNERDIC=31"));
                List<DataDicTionary> listGFGD = dtGFGD.ToList<DataDicTionary>();
                // resultName is used both as the union feature class name inside the temp
                // geodatabase and as the SQLite table name. For example, 14:05:09 gives
                // "result140509".
                string resultName = "result" + DateTime.Now.ToString("HHmmss");

                string result = "result" + DateTime.Now.ToString("HHmmss");
                //创建临时gdb
                string solutionPath = Path.Combine(SysAppPath.GetCurrentAppPath(), @"Template", "TempGDB.gdb");
                // Work files go in their own subfolder of temppath. It is created on first use.
                string tempTargetPath = Path.Combine(temppath, "Union_DLTBBG_DLTB");
                if (!Directory.Exists(tempTargetPath))
                {
                    Directory.CreateDirectory(tempTargetPath);
                }
                // The template geodatabase is copied first, so the union has an existing workspace
                // to write its output into.
                string tempGDB = Path.Combine(tempTargetPath, (result + ".gdb"));
                //拷贝模板数据库
                CopyDirectory(solutionPath, tempGDB, true);

                string unionOut = Path.Combine(tempGDB, resultName);
                // The change layer is the first union input and the base layer the second. The
                // query below relies on the output carrying FID_DLTBBG and base attributes
                // suffixed "_1" (QSDWDM_1, DLBM_1 and so on).
                KGIS.Framework.AE.GPHelper.GPParamClass param = new KGIS.Framework.AE.GPHelper.GPParamClass()
                {
                    FirstFeatureLayer = bgtbFeatureLayer,
                    SecondFeatureLayer = jldltbFeatureLayer,
                    OutFeatureClassPath = unionOut,
                    GPType = KGIS.Framework.AE.GPHelper.EnumGPType.Union
                };
                GPHelper gPHelper = new GPHelper();
                IFeatureLayer unionOutFeatureLayer = null;
                // The output layer comes back through the ref argument. Everything after this line
                // reads its FeatureClass, so the union must have produced it.
                gPHelper.ExeGPForProces(param, ref unionOutFeatureLayer);

                string templateSQLitedb = Path.Combine(SysAppPath.GetCurrentAppPath(), @"Template", "result.db");
                string tardbpath = Path.Combine(tempTargetPath, (result + ".db"));
                // The template result.db is copied with overwrite on. The table named resultName
                // is created inside this copy and must not already exist there, because CREATE
                // TABLE is issued without a guard.
                File.Copy(templateSQLitedb, tardbpath, true);
                dbhelper.DisConnect();
                //创建SQLite库
                dbhelper = KGIS.Framework.DBOperator.RDBFactory.CreateDbHelper(string.Format("Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Max Pool Size=10;", tardbpath), DatabaseType.SQLite);
                // Mirrors the union attribute table into the SQLite table resultName, so that it
                // can be queried with SQL.
                SetFeatureEllipsoidArea(unionOutFeatureLayer.FeatureClass, dbhelper, tardbpath, resultName);

                int count = 0;
                // A recycling update cursor reuses one feature object for every row, so each
                // feature's edits are stored before the cursor advances.
                featureCursor = bgtbFeatureLayer.FeatureClass.Update(null, true);
                // Every index below is -1 when the change layer lacks that field, and any
                // get_Value or set_Value through it then fails. The layer must therefore carry all
                // of them.
                int QSDWDM = bgtbFeatureLayer.FeatureClass.Fields.FindField("QSDWDM");
                int QSDWMC = bgtbFeatureLayer.FeatureClass.Fields.FindField("QSDWMC");
                int ZLDWDM = bgtbFeatureLayer.FeatureClass.Fields.FindField("ZLDWDM");
                int ZLDWMC = bgtbFeatureLayer.FeatureClass.Fields.FindField("ZLDWMC");

                int MSSM = bgtbFeatureLayer.FeatureClass.Fields.FindField("MSSM");
                int DLBM = bgtbFeatureLayer.FeatureClass.Fields.FindField("DLBM");
                int DLMC = bgtbFeatureLayer.FeatureClass.Fields.FindField("DLMC");
                int QSXZ = bgtbFeatureLayer.FeatureClass.Fields.FindField("QSXZ");
                int GDPDJB = bgtbFeatureLayer.FeatureClass.Fields.FindField("GDPDJB");
                int KCXS = bgtbFeatureLayer.FeatureClass.Fields.FindField("KCXS");
                int KCDLBM = bgtbFeatureLayer.FeatureClass.Fields.FindField("KCDLBM");
                int GDLX = bgtbFeatureLayer.FeatureClass.Fields.FindField("GDLX");
                int GDDB = bgtbFeatureLayer.FeatureClass.Fields.FindField("GDDB");
                int TBXHDM = bgtbFeatureLayer.FeatureClass.Fields.FindField("TBXHDM");
                int TBXHMC = bgtbFeatureLayer.FeatureClass.Fields.FindField("TBXHMC");
                int ZZSXDM = bgtbFeatureLayer.FeatureClass.Fields.FindField("ZZSXDM");
                int ZZSXMC = bgtbFeatureLayer.FeatureClass.Fields.FindField("ZZSXMC");
                int CZCSXM = bgtbFeatureLayer.FeatureClass.Fields.FindField("CZCSXM");
                int XZDWKD = bgtbFeatureLayer.FeatureClass.Fields.FindField("XZDWKD");
                int BZ = bgtbFeatureLayer.FeatureClass.Fields.FindField("BZ");
                int FRDBS = bgtbFeatureLayer.FeatureClass.Fields.FindField("FRDBS");
                int BSM = bgtbFeatureLayer.FeatureClass.Fields.FindField("BSM");

                // The whole union table is loaded into memory once. Each feature then filters it
                // with DataTable.Select instead of querying SQLite.
                DataTable dataTable = dbhelper.ExecuteDatatable("table",
                    "select FID_DLTBBG,SHAPE_Area,QSDWDM_1,QSDWMC_1,ZLDWDM_1,ZLDWMC_1,MSSM_1,QSXZ_1,FRDBS_1,DLBM_1 from  " + resultName + " ");

                // The sequence for BSM starts at 1 and advances only for features that reach
                // Store. A feature skipped for lack of a match takes no number.
                int index = 1;
                // If the union table is empty, the loop ends at once and no feature is edited.
                while ((feature = featureCursor.NextFeature()) != null && dataTable.Rows.Count > 0)
                {
                    count++;
                    // Selects every union piece that came from this change feature, largest first.
                    // With pieces of 120.5 and 30.2, drs[0] is the 120.5 piece, so its base
                    // attributes are the ones used.
                    DataRow[] drs = dataTable.Select($"FID_DLTBBG={feature.OID} ", "SHAPE_Area desc");
                    DataRow dr = null;
                    // A feature with no union piece is logged and left unchanged. It is not stored
                    // and gets no BSM.
                    if (drs.Length == 0)
                    {
                        Console.WriteLine($"Warning:属性批量维护失败：未查找到{feature.OID}对应的基础地类图斑数据！");
                        continue;
                    }
                    else
                    {
                        dr = drs[0];
                    }

                    string dltb = feature.get_Value(DLBM).ToTrim();
                    // Only the two-character prefix of DLBM is kept in dltb, and the class checks
                    // below use it. A code of two characters or fewer, including an empty one,
                    // instead has DLBM replaced (GF by 0102 on baseline farmland, else 0404; any
                    // other by the baseline DLBM_1), and dltb takes the new code's prefix.
                    if (!string.IsNullOrEmpty(dltb) && dltb.Length > 2)
                    {
                        dltb = dltb.Substring(0, 2);
                    }
                    else
                    {
                        if (dltb == "GF")
                        {
                            //根据地类图斑里的地类赋值
                            if (dr["DLBM_1"].ToTrim().StartsWith("01"))
                            {
                                feature.set_Value(DLBM, "0102");
                            }
                            else
                            {
                                feature.set_Value(DLBM, "0404");
                            }
                        }
                        else if (dr != null) feature.set_Value(DLBM, dr["DLBM_1"].ToTrim());
                        // dltb is re-read after the replacement, so the class checks below see the
                        // new code's prefix. For example, "GF" over base "0103" becomes "0102" and
                        // dltb becomes "01".
                        dltb = feature.get_Value(DLBM).ToTrim();
                        if (dltb.Length > 2) dltb = dltb.Substring(0, 2);
                    }
                    //属权单位代码
                    if (string.IsNullOrEmpty(feature.get_Value(QSDWDM).ToTrim())) feature.set_Value(QSDWDM, dr["QSDWDM_1"]);
                    //属权单位名称
                    if (string.IsNullOrEmpty(feature.get_Value(QSDWMC).ToTrim())) feature.set_Value(QSDWMC, dr["QSDWMC_1"]);
                    //坐落单位代码
                    if (string.IsNullOrEmpty(feature.get_Value(ZLDWDM).ToTrim())) feature.set_Value(ZLDWDM, dr["ZLDWDM_1"]);
                    //坐落单位名称
                    if (string.IsNullOrEmpty(feature.get_Value(ZLDWMC).ToTrim())) feature.set_Value(ZLDWMC, dr["ZLDWMC_1"]);
                    //地类名称
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        // When no dictionary row has this exact CODE, DLMC is left as it was.
                        DataRow[] dataRow = dtDLType.Select($"CODE = '{feature.get_Value(DLBM)}'");
                        if (dataRow.Length > 0) feature.set_Value(DLMC, dataRow[0]["NAME"].ToString());
                    }
                    //面积属性类型
                    //设置 面积属性类型 是01图斑 QSXZ为21 的地块]
                    if (feature.get_Value(QSXZ).ToString() == "21" || feature.get_Value(QSXZ).ToString() == "41")
                    {
                        feature.set_Value(MSSM, "01");
                    }
                    else if (string.IsNullOrEmpty(feature.get_Value(QSXZ).ToTrim()))
                    {
                        //权属性质
                        feature.set_Value(QSXZ, dr["QSXZ_1"]);
                    }
                    //如果有地类编码，
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        //按ZB确认，当地类编码非“01”一级采集时，不处理
                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(GDDB).ToTrim()))
                        {
                            feature.set_Value(GDDB, null);
                        }
                        //选择KCXS.抽查系数 is null or 不等于 0
                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(KCXS).ToTrim()))
                        {
                            feature.set_Value(KCXS, 0);

                        }
                        //选择KCDLBM.抽查地类编码 is null or 不等于 ’’
                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(KCDLBM).ToTrim()))
                        {
                            feature.set_Value(KCDLBM, null);

                        }

                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(GDPDJB).ToTrim()))
                        {
                            feature.set_Value(GDPDJB, null);

                        }
                    }


                    //如果有地类编码
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        //GDLX 改变耕地类型赋‘’；GDDB  改变灌溉保证率赋null
                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(GDLX).ToTrim()) && string.IsNullOrWhiteSpace(feature.get_Value(GDLX).ToTrim()) == false)
                        {
                            feature.set_Value(GDLX, "");

                        }

                        //GDDB  改变灌溉保证率赋null
                        if (dltb != "01" && !string.IsNullOrEmpty(feature.get_Value(GDDB).ToTrim()) && string.IsNullOrWhiteSpace(feature.get_Value(GDDB).ToTrim()) == false)
                        {
                            feature.set_Value(GDDB, null);

                        }
                    }


                    //如果有地类编码
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        //所处位置赋’’ 改变所处位置，带出所处位置名称，否则赋空
                        strlist = new List<string>() { "HDGD", "HQGD", "LQGD", "MQGD", "SHGD", "SMGD", "YJGD" };
                        if (dltb != "01" && strlist.Contains(feature.get_Value(TBXHDM).ToString()) == true)
                        {
                            feature.set_Value(TBXHDM, "");
                            feature.set_Value(TBXHMC, "");
                        }

                        //所处位置赋’’
                        strlist = new List<string>() { "HDGY", "GTGY", "MTGY", "SNGY", "BLGY", "DLGY", };
                        if (dltb != "06" && strlist.Contains(feature.get_Value(TBXHDM).ToString()) == true)
                        {
                            feature.set_Value(TBXHDM, "");
                            feature.set_Value(TBXHMC, "");
                        }

                        //非坑塘水面 时，不处理
                        if (dltb != "04" && feature.get_Value(TBXHDM).ToString() == "GCCD")
                        {
                            feature.set_Value(TBXHDM, "");
                            feature.set_Value(TBXHMC, "");
                        }
                        //从林地开始han不是林地时所处位置置空：0501,0503,0502,0504,0505,0509,0201,0202,0203,0204
                        if (dltb != "03" && feature.get_Value(DLBM).ToString() != "0404" && feature.get_Value(TBXHDM).ToString() == "LJTM")
                        {
                            feature.set_Value(TBXHDM, "");
                            feature.set_Value(TBXHMC, "");
                        }
                        //地类 0101 0102 0103 0104 0601 0602 1001 1003 0303 0304 0306 0402 0603 1105 1106不涉及时，程序自动将所处位置代码，赋空
                        strlist = new List<string>() { "01", "02", "03", "04", "0601", "0602", "1001", "1003", "0303", "0304", "0306", "0402", "0603", "1105", "1106", "1108" };
                        if (!strlist.Contains(dltb) && strlist.Contains(feature.get_Value(DLBM).ToString()) == false && strlist.Contains(feature.get_Value(DLBM).ToString()) == false)
                        {
                            feature.set_Value(TBXHDM, "");
                            feature.set_Value(TBXHMC, "");
                        }
                    }

                    // TBXHMC is rebuilt from dictionary 31 for whatever code remains. An unknown
                    // code keeps its existing name, and a cleared code keeps the empty name set
                    // above.
                    if (!string.IsNullOrWhiteSpace(feature.get_Value(TBXHDM).ToTrim()))
                    {
                        DataDicTionary item = listGFGD.FirstOrDefault(x => x.CODE == feature.get_Value(TBXHDM).ToTrim());
                        if (item != null)
                            feature.set_Value(TBXHMC, item.NAME);
                    }
                    // These ZZSXDM codes are cleared, together with ZZSXMC, for any prefix other
                    // than "01".
                    strlist = new List<string>() { "LS", "FLS", "LYFL", "XG", "LLJZ", "WG" };
                    // 0201,0202,0203,0204,0201K,0202K,0203K,0204K,0301K,0302K,0307K,0403K不涉及时，程序自动将地表稀疏灌丛类型代码，赋空
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        if (dltb != "01" && !dltb.StartsWith("01") && strlist.Contains(feature.get_Value(ZZSXDM).ToTrim()))
                        {
                            feature.set_Value(ZZSXDM, "");
                            feature.set_Value(ZZSXMC, "");
                        }

                        // JKHF and GCHF survive only on the exact DLBM codes listed here.
                        strlist = new List<string> { "0301", "0302", "0305", "0307", "0404", "1104", "1104A", "0201", "0202", "0203", "0204", "0201K", "0202K", "0203K", "0204K", "0301K", "0302K", "0307K", "0403K", "1104K" };
                        if (!strlist.Contains(feature.get_Value(DLBM).ToTrim()) && (feature.get_Value(ZZSXDM).ToTrim() == "JKHF" || feature.get_Value(ZZSXDM).ToTrim() == "GCHF"))
                        {
                            feature.set_Value(ZZSXDM, "");
                            feature.set_Value(ZZSXMC, "");
                        }

                        // Any ZZSXDM is cleared when the prefix or the full code is in strlist,
                        // unless the full code is in strlist1. For example, "0501" is cleared.
                        // "1104A" has prefix "11", which is in strlist, but is kept because it is
                        // listed in strlist1.
                        strlist = new List<string> { "04", "05", "06", "07", "08", "09", "10", "11", "12", "0303", "0304", "0306", "0402", "0603", "1105", "1106", "1108" };
                        List<string> strlist1 = new List<string> { "0404", "0403K", "1104", "1104A", "1104K" };
                        //地类编码为strlist,且不存在于strlist1中，则自动赋值为空
                        if ((strlist.Contains(dltb) || strlist.Contains(feature.get_Value(DLBM).ToTrim()))
                            && !strlist1.Contains(feature.get_Value(DLBM).ToTrim()))
                        {
                            feature.set_Value(ZZSXDM, "");
                            feature.set_Value(ZZSXMC, "");
                        }
                    }

                    // ZZSXMC is refreshed from dictionary 32 when the remaining code is found
                    // there. Otherwise it is left as it is.
                    if (!string.IsNullOrWhiteSpace(feature.get_Value(ZZSXDM).ToTrim()))
                    {
                        DataDicTionary item = listPAM.FirstOrDefault(x => x.CODE == feature.get_Value(ZZSXDM).ToTrim());
                        if (item != null)
                            feature.set_Value(ZZSXMC, item.NAME);
                    }

                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        // CZCSXM is emptied only for these exact DLBM codes. Every other code
                        // keeps its value.
                        strlist = new List<string> { "1001", "1002", "1003", "1007", "1008", "1009", "1109" };
                        if (strlist.Contains(feature.get_Value(DLBM).ToString()))
                        {
                            feature.set_Value(CZCSXM, "");
                        }
                    }
                    if (!string.IsNullOrEmpty(feature.get_Value(DLBM).ToTrim()))
                    {
                        // XZDWKD is forced to 0 for every DLBM outside this list. The write is
                        // skipped when the value already reads "0".
                        strlist = new List<string> { "1001", "1002", "1003", "1004", "1006", "1009", "1101", "1107", "1107A", "1203" };
                        if (strlist.Contains(feature.get_Value(DLBM).ToString()) == false)
                        {
                            if (feature.get_Value(XZDWKD).ToString() != "0")
                                feature.set_Value(XZDWKD, 0);
                        }
                    }

                    // BSM is xzqdm, then the fixed "2110", then the sequence padded to eight
                    // digits. The third stored feature gets xzqdm + "2110" + "00000003". Past
                    // 99999999 the number simply grows longer.
                    feature.set_Value(BSM, xzqdm + "2110" + (index++).ToString().PadLeft(8, '0'));

                    // Store on a feature from an update cursor writes through that cursor. Flush
                    // after the loop pushes any buffered writes.
                    feature.Store();
                }
                featureCursor.Flush();
            }
            catch (Exception e)
            {
                // The error is logged and rethrown with "throw;", which keeps the original stack
                // trace for the caller.
                Console.WriteLine("Err:属性批量维护失败" + e.Message + e.StackTrace);
                throw;
            }
            finally
            {
                // The COM cursor and last feature are released, and the current SQLite connection
                // is closed, whether the run succeeded or not.
                if (featureCursor != null && Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);
                if (feature != null && Marshal.IsComObject(feature)) Marshal.ReleaseComObject(feature);
                if (dbhelper != null)
                {
                    dbhelper.DisConnect();
                    dbhelper = null;
                }
            }
        }
        /// <summary>
        /// Recursively copies every file and subfolder of SourcePath into DestinationPath, creating
        /// the destination when missing. A missing source copies nothing and raises no error. Both
        /// paths get a trailing backslash, so plain concatenation builds child paths. For example,
        /// TempGDB.gdb\a.gdbtable goes to &lt;dest&gt;\a.gdbtable.
        /// </summary>
        public static void CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
        {
            try
            {
                SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
                DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

                if (Directory.Exists(SourcePath))
                {
                    if (Directory.Exists(DestinationPath) == false)
                        Directory.CreateDirectory(DestinationPath);
                    foreach (string fls in Directory.GetFiles(SourcePath))
                    {
                        FileInfo flinfo = new FileInfo(fls);
                        flinfo.CopyTo(DestinationPath + flinfo.Name, overwriteexisting);
                    }
                    // Each subfolder is copied by a recursive call into the destination folder of
                    // the same name.
                    foreach (string drs in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo drinfo = new DirectoryInfo(drs);
                        CopyDirectory(drs, DestinationPath + drinfo.Name, overwriteexisting);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Creates a SQLite table named tableName with one column per attribute of featureClass,
        /// then inserts one row per record. The insert statements are handed to InsertDB in
        /// batches. A null featureClass returns at once, without creating the table.
        /// </summary>
        private void SetFeatureEllipsoidArea(IFeatureClass featureClass, IRDBHelper rdbHelper, string dbPath, string tableName)
        {
            ICursor cur = null;
            IRow m_pRow = null;
            try
            {
                if (featureClass == null)
                {
                    return;
                }
                IFeatureClassAPI featureClassAPI = new FeatureClassAPI(featureClass);

                // A SHAPE field is required, although it is skipped when the columns are built.
                int shapeindex = featureClass.Fields.FindField("SHAPE");
                if (shapeindex < 0)
                {
                    throw new Exception("未找到SHAPE字段");
                }

                List<string> listsql = new List<string>();

                string fields = string.Empty;
                string FieldsName = string.Empty;
                // dicindex maps each copied field's index to whether its value is written quoted
                // (true) or as a bare number (false).
                Dictionary<int, bool> dicindex = new Dictionary<int, bool>();
                for (int i = 0; i < featureClassAPI.FeatureClass.Fields.FieldCount; i++)
                {
                    IField pfield = featureClassAPI.FeatureClass.Fields.get_Field(i);
                    if (pfield.Name.ToUpper() == "SHAPE")
                    {
                        continue;
                    }
                    // OID and integer fields become INTEGER, single and double fields NUMERIC, and
                    // string and date fields TEXT. Fields of any other type are left out of the
                    // table and the inserts.
                    switch (pfield.Type)
                    {
                        case esriFieldType.esriFieldTypeOID:
                        case esriFieldType.esriFieldTypeSmallInteger:
                        case esriFieldType.esriFieldTypeInteger:
                            fields = fields + pfield.Name + " INTEGER,";
                            FieldsName = FieldsName + pfield.Name + ",";
                            dicindex.Add(i, false);
                            break;
                        case esriFieldType.esriFieldTypeSingle:
                        case esriFieldType.esriFieldTypeDouble:
                            fields = fields + pfield.Name + " NUMERIC,";
                            FieldsName = FieldsName + pfield.Name + ",";
                            dicindex.Add(i, false);
                            break;
                        case esriFieldType.esriFieldTypeString:
                        case esriFieldType.esriFieldTypeDate:
                            fields = fields + pfield.Name + " TEXT,";
                            FieldsName = FieldsName + pfield.Name + ",";
                            dicindex.Add(i, true);
                            break;
                    }
                }

                // The trailing comma is trimmed from the column list. For example, "OBJECTID
                // INTEGER,QSDWDM TEXT," becomes CREATE TABLE result140509 (OBJECTID INTEGER,QSDWDM
                // TEXT).
                string sql = string.Format("CREATE TABLE {1} ({0})", fields.TrimEnd(new char[] { ',' }), tableName);
                rdbHelper.ExecuteNonQueryWithException(sql, CommandType.Text);

                string insetsql = "insert into " + tableName + "(" + FieldsName.TrimEnd(new char[] { ',' }) + ")" + "values({0});";

                // The record count lets the loop recognise the last row, so the final partial
                // batch gets written.
                int count = featureClassAPI.FeatureClass.FeatureCount(null);
                int index = 0;
                cur = (featureClass as ITable).Search(null, true);
                while ((m_pRow = cur.NextRow()) != null)
                {
                    string valuestr = string.Empty;

                    foreach (var item in dicindex)
                    {
                        var value = m_pRow.get_Value(item.Key);
                        if (item.Value == true)
                        {
                            // A null or blank text value becomes ''. Otherwise single quotes are
                            // stripped and the value is wrapped in quotes, so "a'b" is written as
                            // 'ab'. Dates are written through ToString.
                            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                            {
                                valuestr = valuestr + "'',";
                            }
                            else
                            {
                                valuestr = valuestr + "'" + value.ToString().Replace("'", "") + "',";
                            }
                        }
                        else
                        {
                            // A null or blank numeric value is written as 0.
                            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                            {
                                value = 0;
                            }
                            valuestr = valuestr + value + ",";
                        }
                    }

                    listsql.Add(string.Format(insetsql, valuestr.TrimEnd(new char[] { ',' })));
                    index++;

                    // The list is flushed once it exceeds 6000 statements, and again when the last
                    // row is reached. For 10000 rows, that is 6001 statements and then the
                    // remaining 3999.
                    if (listsql.Count > 6000)
                    {
                        InsertDB(listsql, dbPath);
                        listsql.Clear();
                    }
                    else if (index == count)
                    {
                        InsertDB(listsql, dbPath);
                        listsql.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {

                // The recycled row and the cursor are COM objects and are released explicitly.
                if (cur != null)
                {
                    if (Marshal.IsComObject(cur)) Marshal.ReleaseComObject(cur);
                }
                if (m_pRow != null)
                {
                    if (Marshal.IsComObject(m_pRow)) Marshal.ReleaseComObject(m_pRow);
                }
            }
        }
        /// <summary>
        /// Runs one batch of insert statements through one worker in one transaction, so a
        /// failure leaves none of the batch committed. It returns only after the worker finishes.
        /// </summary>
        private void InsertDB(List<string> listSQL, string dbPath)
        {
            try
            {
                using (BlockingCollection<string> blockingCollection = new BlockingCollection<string>())
                {

                    // All statements are queued, then the collection is marked complete. The
                    // worker's consuming loop therefore ends once the queue is empty, instead of
                    // waiting for more.
                    listSQL.ForEach(x => blockingCollection.Add(x));
                    blockingCollection.CompleteAdding();
                    int taskCount = 1;
                    Task[] tasks = new Task[taskCount];
                    for (int i = 0; i < taskCount; i++)
                    {
                        tasks[i] = Task.Factory.StartNew(new Action(() =>
                        {
                            ExcuteThead(blockingCollection, dbPath);
                        }));
                    }
                    // A worker failure surfaces here as an AggregateException; its batch is rolled
                    // back.
                    Task.WaitAll(tasks);
                    for (int i = 0; i < taskCount; i++)
                    {
                        // The tasks have finished by this point, so they can be disposed.
                        tasks[i].Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// The worker opens its own connection and wraps the statements it takes in one
        /// transaction. On failure it rolls them back, then logs the failing statement.
        /// </summary>
        private void ExcuteThead(BlockingCollection<string> blockingCollection, string dbPath)
        {
            IRDBHelper dbHelper = null;
            // Holds the statement in progress, so the log can show which insert failed.
            string currentSQL = string.Empty;
            try
            {
                dbHelper = KGIS.Framework.DBOperator.RDBFactory.CreateDbHelper(
                  string.Format("Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Max Pool Size=10;", dbPath),
                  DatabaseType.SQLite);
                if (dbHelper == null)
                {
                    throw new Exception("执行成果接收时打开数据库连接字符串失败！");
                }
                dbHelper.BeginTransaction();
                // The consuming enumeration removes each statement as it runs it. Because adding
                // was completed before the worker started, it drains the queue and stops.
                foreach (string sql in blockingCollection.GetConsumingEnumerable())
                {
                    currentSQL = sql;
                    dbHelper.ExecuteNonQueryWithException(sql, CommandType.Text);
                }
                // The commit comes only after every statement in the batch has run.
                dbHelper.Commit();
            }
            catch (Exception ex)
            {
                if (dbHelper != null)
                {
                    dbHelper.Rollback();
                }
                Console.WriteLine("Msg:ExcuteThead异常：" + currentSQL);
                Console.WriteLine("Msg:ExcuteThead异常：" + ex.Message);
                Console.WriteLine("Msg:ExcuteThead异常：" + ex.StackTrace);
                // The exception is rethrown after logging, so it reaches InsertDB through the
                // task.
                throw ex;
            }
            finally
            {
                if (dbHelper != null)
                {
                    // The worker's own connection is closed whether it committed or rolled back.
                    dbHelper.DisConnect();
                }
            }
        }
        /// <summary>
        /// Unions the layer to update (first input) with bgfeatureLayer, using the Union_FindID
        /// kind, in a work folder separate from the other routine. Each updated feature then takes
        /// tbbsm from its largest piece into bghtbbsm. The template geodatabase and result.db must
        /// be copied, and the table exported, before the cursor loop runs.
        /// </summary>
        public void SetBGHTBBSM(IFeatureLayer bgfeatureLayer, IFeatureLayer gxgcfeaturelayer, string temppath)

        {
            IFeatureCursor featureCursor = null;
            IFeature feature = null;
            IFeatureLayer outFeatureLayer = null;
            IRDBHelper dbhelper = null;
            try
            {
                string bgtbdb = temppath + "\\" + "BGTJ.sqlite";
                dbhelper = dbhelper = KGIS.Framework.DBOperator.RDBFactory.CreateDbHelper("Data Source=" + bgtbdb, DatabaseType.SQLite);
                if (dbhelper == null)
                {
                    throw new Exception("数据库连接打开失败：" + bgtbdb);
                }
                string resultName = "result" + DateTime.Now.ToString("HHmmss");

                string result = "result" + DateTime.Now.ToString("HHmmss");
                //创建临时gdb
                string solutionPath = Path.Combine(SysAppPath.GetCurrentAppPath(), @"Template", "TempGDB.gdb");
                string tempTargetPath = Path.Combine(temppath, "Union_DLTBBG_GXGC");
                if (!Directory.Exists(tempTargetPath))
                {
                    Directory.CreateDirectory(tempTargetPath);
                }
                string tempGDB = Path.Combine(tempTargetPath, (result + ".gdb"));
                //拷贝模板数据库
                CopyDirectory(solutionPath, tempGDB, true);

                string unionOut = Path.Combine(tempGDB, resultName);
                KGIS.Framework.AE.GPHelper.GPParamClass param = new KGIS.Framework.AE.GPHelper.GPParamClass()
                {
                    FirstFeatureLayer = gxgcfeaturelayer,
                    SecondFeatureLayer = bgfeatureLayer,
                    OutFeatureClassPath = unionOut,
                    GPType = KGIS.Framework.AE.GPHelper.EnumGPType.Union_FindID
                };
                GPHelper gPHelper = new GPHelper();
                
                // outFeatureLayer is filled through the ref argument. It is read immediately
                // afterwards for the SQLite export.
                gPHelper.ExeGPForProces(param, ref outFeatureLayer);

                string templateSQLitedb = Path.Combine(SysAppPath.GetCurrentAppPath(), @"Template", "result.db");
                string tardbpath = Path.Combine(tempTargetPath, (result + ".db"));
                File.Copy(templateSQLitedb, tardbpath, true);
                dbhelper.DisConnect();
                //创建SQLite库
                dbhelper = KGIS.Framework.DBOperator.RDBFactory.CreateDbHelper(string.Format("Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Max Pool Size=10;", tardbpath), DatabaseType.SQLite);
                SetFeatureEllipsoidArea(outFeatureLayer.FeatureClass, dbhelper, tardbpath, resultName);
                featureCursor = gxgcfeaturelayer.FeatureClass.Update(null, true);
                // This index is -1 when the layer has no bghtbbsm field, and the write below then
                // fails.
                int bghtbbsm = gxgcfeaturelayer.FeatureClass.Fields.FindField("bghtbbsm");
                DataTable dataTable = dbhelper.ExecuteDatatable("table",
                    "select FID_DLTBGXGC,SHAPE_Area,tbbsm from  " + resultName + " ");
                // As in the other routine, an empty union table stops the loop before any feature
                // is edited.
                while ((feature = featureCursor.NextFeature()) != null && dataTable.Rows.Count > 0)
                {
                    // The match uses FID_DLTBGXGC, and the piece with the largest SHAPE_Area
                    // supplies the value.
                    DataRow[] drs = dataTable.Select($"FID_DLTBGXGC={feature.OID} ", "SHAPE_Area desc");
                    DataRow dr = null;
                    if (drs.Length == 0)
                    {
                        continue;
                    }
                    else
                    {
                        dr = drs[0];
                    }
                    // A blank tbbsm leaves bghtbbsm unchanged and skips Store for that feature.
                    if (string.IsNullOrEmpty(dr["tbbsm"].ToTrim())) continue;
                    feature.set_Value(bghtbbsm, dr["tbbsm"]);
                    feature.Store();
                }
                // Pushes the stored edits through the update cursor before the COM objects are
                // released in finally.
                featureCursor.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("Err:属性批量维护失败" + e.Message + e.StackTrace);
                throw;
            }
            finally
            {
                if (featureCursor != null && Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);
                if (feature != null && Marshal.IsComObject(feature)) Marshal.ReleaseComObject(feature);
                if (dbhelper != null)
                {
                    dbhelper.DisConnect();
                    dbhelper = null;
                }
            }
        }
    }
}
