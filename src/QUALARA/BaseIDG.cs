/*
 * Builds a DLTB_NMK parcel feature class from a shared set of feature layers, and supplies helpers
 * for opening layers, making temporary geodatabases, clearing and copying folders, and formatting
 * elapsed time. Every CreateNMK variant follows the same path. It takes the JcTbLayer parcels, or
 * in CreateNMK2 a GP overlay of them with GxTbLayer. It drops the parcels named in GxgcTBLayer's
 * BGQTBBSM, appends the GxTbLayer features, then sets XZQDM from ZLDWDM and rewrites HDMC. The
 * layer fields are read without null checks, so they must be assigned before any CreateNMK call.
 * OpenLayer keeps opened workspaces in DicWsAPI, keyed by full path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using KGIS.Framework.AE;
using KGIS.Framework.Utils;
using KGIS.Framework.Utils.ExtensionMethod;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.DataManagementTools;
using Kingo.PluginServiceInterface;
using Kingo.PluginServiceInterface.Model;


namespace QUALARA
{
    /// <summary>
    /// Holds the layers as internal fields so that code in the same assembly can assign them, while
    /// most public properties only read them.
    /// </summary>
    public class BaseIDG
    {
        public IWorkspaceAPI BgWsAPI { get; set; }
        /// <summary>
        /// Workspace cache filled lazily by OpenLayer(LayerCfg), keyed by FileInfo.FullName, so
        /// each database path is opened once and reused for every feature class in it.
        /// </summary>
        public Dictionary<string, IWorkspaceAPI> DicWsAPI { get; set; }

        public IWorkspaceAPI ZlWsAPI { get; set; }

        public IWorkspaceAPI NmWsAPI { get; set; }

        /// <summary>
        /// Layer fields start as null and are only read by the properties below; the CreateNMK
        /// methods dereference several of them directly.
        /// </summary>
        internal IFeatureLayer _jcTbLayer = null;
        internal IFeatureLayer _gxgcTBLayer = null;
        internal IFeatureLayer _gxTbLayer = null;
        internal IFeatureLayer _bgTbLayer = null;
        internal IFeatureLayer _jcCjdcqLayer = null;
        internal IFeatureLayer _jcCjdcqJxLayer = null;
        internal IFeatureLayer _gxCjdcqLayer = null;
        internal IFeatureLayer _gxgcCjdcqLayer = null;
        internal IFeatureLayer _gxCjdcqJxLayer = null;
        internal IFeatureLayer _jcXzqLayer = null;
        internal IFeatureLayer _jcXzqJxLayer = null;
        internal IFeatureLayer _gxXzqLayer = null;
        internal IFeatureLayer _gxgcXzqLayer = null;
        internal IFeatureLayer _gxXzqJxLayer = null;
        internal IFeatureLayer _jcCzcLayer = null;
        internal IFeatureLayer _gxCzcLayer = null;
        internal IFeatureLayer _gxgcCzcLayer = null;
        internal IFeatureLayer _jcGddbLayer = null;
        internal IFeatureLayer _gxGddbLayer = null;
        internal IFeatureLayer _jcPdtLayer = null;
        internal IFeatureLayer _gxPdtLayer = null;
        /// <summary>
        /// Target of the CreateNMK methods: CreateNMK2, CreateNMK3 and the DBLayerSourceHelper
        /// overload replace it with their output layer, while CreateNMK(IDGParameter) refills the
        /// layer already stored here.
        /// </summary>
        internal IFeatureLayer _nmTbLayer = null;
        /// <summary>
        /// One of the few layers with a public setter, so callers can hand in an existing DLTB_NMK
        /// layer for CreateNMK(IDGParameter) to refill.
        /// </summary>
        public IFeatureLayer NmTbLayer
        {
            get { return _nmTbLayer; }
            set { _nmTbLayer = value; }
        }
        public IFeatureLayer JcTbLayer
        {
            get
            {
                return _jcTbLayer;
            }
        }
        public IFeatureLayer JcPdtLayer
        {
            get
            {
                return _jcPdtLayer;
            }
        }
        public IFeatureLayer GxgcTBLayer
        {
            get
            {
                return _gxgcTBLayer;
            }
        }
        public IFeatureLayer GxTbLayer
        {
            get
            {
                return _gxTbLayer;
            }
        }
        public IFeatureLayer GxPdtLayer
        {
            get
            {
                return _gxPdtLayer;
            }
        }
        public IFeatureLayer BgTbLayer
        {
            get
            {
                return _bgTbLayer;
            }
        }
        public IFeatureLayer JcCjdcqLayer
        {
            get
            {
                return _jcCjdcqLayer;
            }
            set { _jcCjdcqLayer = value; }
        }
        public IFeatureLayer JcCjdcqJxLayer
        {
            get
            {
                return _jcCjdcqJxLayer;
            }
        }
        public IFeatureLayer GxCjdcqLayer
        {
            get
            {
                return _gxCjdcqLayer;
            }
        }
        public IFeatureLayer GxgcCjdcqLayer
        {
            get
            {
                return _gxgcCjdcqLayer;
            }
        }
        public IFeatureLayer GxCjdcqJxLayer
        {
            get
            {
                return _gxCjdcqJxLayer;
            }
        }
        public IFeatureLayer JcXzqLayer
        {
            get
            {
                return _jcXzqLayer;
            }
            set { _jcXzqLayer = value; }
        }
        public IFeatureLayer JcXzqJxLayer
        {
            get
            {
                return _jcXzqJxLayer;
            }
        }
        public IFeatureLayer GxXzqLayer
        {
            get
            {
                return _gxXzqLayer;
            }
        }
        public IFeatureLayer GxgcXzqLayer
        {
            get
            {
                return _gxgcXzqLayer;
            }
        }
        public IFeatureLayer GxXzqJxLayer
        {
            get
            {
                return _gxXzqJxLayer;
            }
        }
        public IFeatureLayer JcCzcLayer
        {
            get
            {
                return _jcCzcLayer;
            }
        }
        public IFeatureLayer GxCzcLayer
        {
            get
            {
                return _gxCzcLayer;
            }
        }
        public IFeatureLayer GxgcCzcLayer
        {
            get
            {
                return _gxgcCzcLayer;
            }
        }
        public IFeatureLayer JcGddbLayer
        {
            get
            {
                return _jcGddbLayer;
            }
        }
        public IFeatureLayer GxGddbLayer
        {
            get
            {
                return _gxGddbLayer;
            }
        }
        /// <summary>
        /// Runs a GPID geoprocessing step on JcTbLayer and GxTbLayer into NMDatabase\DLTB_NMK and
        /// appends GxTbLayer to the result. It then fills XZQDM and HDMC and finally deletes the
        /// rows whose XZQTZLX is 2 or 4.
        /// </summary>
        public virtual void CreateNMK2(IDGParameter parm)
        {
            try
            {
                IFeatureLayer outLayer = null;

                KGIS.Framework.AE.GPHelper.GPParamClass pPara = new KGIS.Framework.AE.GPHelper.GPParamClass();
                pPara.FirstFeatureLayer = JcTbLayer;
                pPara.SecondFeatureLayer = GxTbLayer;
                // The output is written as a feature class named DLTB_NMK directly under the
                // NMDatabase path, so that path must point to a workspace that can hold it.
                pPara.OutFeatureClassPath = parm.PrjInfo.NMDatabase + "\\DLTB_NMK";
                pPara.IsGetOutPutFeature = true;
                pPara.GPType = KGIS.Framework.AE.GPHelper.EnumGPType.GPID;
                // outLayer is filled by reference with the GP output because IsGetOutPutFeature is
                // true; every later step works on it.
                GPHelper.Instance.ExeGPForProces(pPara, ref outLayer);

                IFeatureClassAPI pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(outLayer.FeatureClass);
                // The two fields are added before the append below, so the appended GxTbLayer rows
                // also pass through the XZQDM loop.
                pFCAPI.AddField("XZQDM", esriFieldType.esriFieldTypeString, "行政区代码");
                pFCAPI.AddField("XZQTZLX", esriFieldType.esriFieldTypeInteger, "行政区调整类型");

                //部分字段相交会出现一级图斑被分成两级图斑，因此要把数据从二级库追加到成果库
                pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(GxTbLayer.FeatureClass);
                // Appends into the same class the update cursor then walks, so appended features
                // get XZQDM and HDMC set as well.
                pFCAPI.FcToFc(outLayer.FeatureClass, null, false);

                ITable pDLTB = outLayer.FeatureClass as ITable;
                // A recycling update cursor reuses one row object, so each row must be written
                // with UpdateRow before NextRow is called again.
                ICursor pCursor = pDLTB.Update(null, true);

                IRow pRow = null;

                int index = pDLTB.FindField("BSM");
                int ZLDWDM_index = pDLTB.FindField("ZLDWDM");
                int XZQDM_index = pDLTB.FindField("XZQDM");
                int XZQTZLX_index = pDLTB.FindField("XZQTZLX");
                int HDMC_index = pDLTB.FindField("HDMC");
                while ((pRow = pCursor.NextRow()) != null)
                {
                    // Both fields must exist; if either is missing, XZQDM is left as it was for
                    // every row.
                    if (ZLDWDM_index != -1 && XZQDM_index != -1)
                    {
                        string zldwdm = pRow.get_Value(ZLDWDM_index).ToTrim();
                        // Only codes longer than nine characters are cut. A 12-character ZLDWDM
                        // gives its first nine characters, while one of exactly nine leaves XZQDM
                        // untouched, null for a freshly added field.
                        if (!string.IsNullOrWhiteSpace(zldwdm) && zldwdm.Length > 9)
                        {
                            pRow.set_Value(XZQDM_index, zldwdm.Substring(0, 9));
                        }
                    }

                    // Both branches of the conditional give the same trimmed text, so the effect
                    // is writing HDMC back in its ToTrim form; a DBNull value turns into an empty
                    // string through ToString first.
                    if (HDMC_index != -1)
                        pRow.set_Value(HDMC_index, pRow.get_Value(HDMC_index).ToString().ToTrim() == "" ? "" : pRow.get_Value(HDMC_index).ToString().ToTrim());

                    pCursor.UpdateRow(pRow);
                }
                // Flush writes the buffered updates before the cursor is released and before
                // DeleteSearchedRows runs on the same table.
                pCursor.Flush();
                // Releasing the COM cursor right away frees its hold on the table instead of
                // waiting for garbage collection.
                if (Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);

                //删掉只有行政区代码调整一种为行腾挪的数据，界线二级不存在，会产生跨级行政区和跨级图斑
                pDLTB.DeleteSearchedRows(new QueryFilterClass() { WhereClause = "XZQTZLX=4 or XZQTZLX=2" });

                _nmTbLayer = outLayer;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Copies JcTbLayer with a DGPID step into NMDatabase as DLTB_NMK and removes the features
        /// whose BSM occurs as BGQTBBSM in GxgcTBLayer. It then appends GxTbLayer, adds the XZQDM
        /// and XZQTZLX fields and fills XZQDM and HDMC; unlike CreateNMK2 it deletes nothing by
        /// XZQTZLX.
        /// </summary>
        public virtual void CreateNMK3(IDGParameter parm)
        {
            IFeatureCursor pCursor = null;

            try
            {
                IFeatureLayer outLayer = null;

                KGIS.Framework.AE.GPHelper.GPParamClass pPara = new KGIS.Framework.AE.GPHelper.GPParamClass();
                pPara.FirstFeatureLayer = JcTbLayer;
                pPara.OutFeatureClassPath = parm.PrjInfo.NMDatabase;
                pPara.IsGetOutPutFeature = true;
                pPara.GPType = KGIS.Framework.AE.GPHelper.EnumGPType.DGPID;
                pPara.FcName = "DLTB_NMK";
                GPHelper.Instance.ExeGPForProces(pPara, ref outLayer);

                // SubFields limits the recycling search to the one attribute that is read.
                pCursor = GxgcTBLayer.FeatureClass.Search(new QueryFilterClass() { SubFields = "BGQTBBSM" }, true);
                // Used as a set: the int value is never read, and the ContainsKey check keeps
                // repeated BGQTBBSM values from throwing on Add.
                Dictionary<string, int> dic = new Dictionary<string, int>();
                IFeature pFeature = null;
                int index = GxgcTBLayer.FeatureClass.FindField("BGQTBBSM");
                // If GxgcTBLayer has no BGQTBBSM field, the method returns with the GP output left
                // unfiltered and _nmTbLayer unchanged; finally still releases the cursor.
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bgqtbbsm = pFeature.get_Value(index).ToTrim();
                    if (!dic.ContainsKey(bgqtbbsm)) dic.Add(bgqtbbsm, 0);
                }

                // The search cursor is released before pCursor is reused for the update cursor,
                // which finally will release.
                if (Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
                pCursor = outLayer.FeatureClass.Update(null, true);
                index = outLayer.FeatureClass.FindField("BSM");
                // Returning here leaves the output unfiltered and _nmTbLayer unchanged, as above.
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bm = pFeature.get_Value(index).ToTrim();
                    if (dic.ContainsKey(bm))
                    {
                        // Features are marked with "-1" and deleted together by the where clause
                        // below. If the set holds an empty key, every feature whose BSM trims to
                        // empty is marked too, and so is any feature whose BSM is already "-1".
                        pFeature.set_Value(index, "-1");
                        pCursor.UpdateFeature(pFeature);
                    }
                }
                // Flushing first makes the "-1" values visible to the DeleteSearchedRows query
                // that follows.
                pCursor.Flush();
                (outLayer.FeatureClass as ITable).DeleteSearchedRows(new QueryFilterClass() { WhereClause = "BSM = '-1'" });
                
                //部分字段相交会出现一级图斑被分成两级图斑，因此要把数据从二级库追加到成果库
                IFeatureClassAPI pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(GxTbLayer.FeatureClass);
                // The append runs after the deletion, so GxTbLayer features are never matched
                // against the BGQTBBSM set.
                pFCAPI.FcToFc(outLayer.FeatureClass, null, false);

                pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(outLayer.FeatureClass);
                // Fields are added after the append here, so appended rows also get the new
                // columns, holding null until the loop sets XZQDM.
                pFCAPI.AddField("XZQDM", esriFieldType.esriFieldTypeString, "行政区代码");
                pFCAPI.AddField("XZQTZLX", esriFieldType.esriFieldTypeInteger, "行政区调整类型");

                ITable pDLTB = outLayer.FeatureClass as ITable;
                // A second cursor variable is used because pCursor has the IFeatureCursor type and
                // is released in finally; pCursor2 is released only at the end of the try block.
                ICursor pCursor2 = pDLTB.Update(null, true);

                IRow pRow = null;

                int index2 = pDLTB.FindField("BSM");
                int ZLDWDM_index = pDLTB.FindField("ZLDWDM");
                int XZQDM_index = pDLTB.FindField("XZQDM");
                int XZQTZLX_index = pDLTB.FindField("XZQTZLX");
                int HDMC_index = pDLTB.FindField("HDMC");
                while ((pRow = pCursor2.NextRow()) != null)
                {
                    if (ZLDWDM_index != -1 && XZQDM_index != -1)
                    {
                        string zldwdm = pRow.get_Value(ZLDWDM_index).ToTrim();
                        if (!string.IsNullOrWhiteSpace(zldwdm) && zldwdm.Length > 9)
                        {
                            pRow.set_Value(XZQDM_index, zldwdm.Substring(0, 9));
                        }
                    }

                    if (HDMC_index != -1)
                        pRow.set_Value(HDMC_index, pRow.get_Value(HDMC_index).ToString().ToTrim() == "" ? "" : pRow.get_Value(HDMC_index).ToString().ToTrim());

                    pCursor2.UpdateRow(pRow);
                }
                pCursor2.Flush();
                if (Marshal.IsComObject(pCursor2)) Marshal.ReleaseComObject(pCursor2);

                // The layer is stored only after every step succeeds; an exception leaves the
                // previous _nmTbLayer in place.
                _nmTbLayer = outLayer;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Releases whichever cursor pCursor held last: the search cursor after an early
                // return, otherwise the update cursor over the output.
                if (pCursor != null && Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
            }
        }
        /// <summary>
        /// Refills the existing NmTbLayer instead of creating a new class. It empties the layer,
        /// copies JcTbLayer into it, removes the BGQTBBSM matches, appends GxTbLayer and fills
        /// XZQDM and HDMC.
        /// </summary>
        public virtual void CreateNMK(IDGParameter parm)
        {
            IFeatureCursor pCursor = null;

            try
            {
                // Without a target layer there is nothing to fill, so the call returns quietly.
                if (this.NmTbLayer == null)
                    return;

                (NmTbLayer.FeatureClass as ITable).DeleteSearchedRows(null);

                IFeatureClassAPI pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(JcTbLayer.FeatureClass);
                // FcToFc is used here instead of a GP step because the target class already
                // exists. No fields are added, so XZQDM is set only if NmTbLayer already has it.
                pFCAPI.FcToFc(NmTbLayer.FeatureClass, null, false);

                pCursor = GxgcTBLayer.FeatureClass.Search(new QueryFilterClass() { SubFields = "BGQTBBSM" }, true);
                Dictionary<string, int> dic = new Dictionary<string, int>();
                IFeature pFeature = null;
                int index = GxgcTBLayer.FeatureClass.FindField("BGQTBBSM");
                // Returning here leaves NmTbLayer holding an unfiltered copy of JcTbLayer, with no
                // GxTbLayer features.
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bgqtbbsm = pFeature.get_Value(index).ToTrim();
                    if (!dic.ContainsKey(bgqtbbsm)) dic.Add(bgqtbbsm, 0);
                }

                if (Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
                // The update cursor works on the target class that FcToFc has just filled.
                pCursor = NmTbLayer.FeatureClass.Update(null, true);
                index = NmTbLayer.FeatureClass.FindField("BSM");
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bm = pFeature.get_Value(index).ToTrim();
                    if (dic.ContainsKey(bm))
                    {
                        pFeature.set_Value(index, "-1");
                        pCursor.UpdateFeature(pFeature);
                    }
                }
                pCursor.Flush();
                (NmTbLayer.FeatureClass as ITable).DeleteSearchedRows(new QueryFilterClass() { WhereClause = "BSM = '-1'" });

                pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(GxTbLayer.FeatureClass);
                // Appends after the deletion, in the same order as CreateNMK3.
                pFCAPI.FcToFc(NmTbLayer.FeatureClass, null, false);

                ITable pDLTB = NmTbLayer.FeatureClass as ITable;
                ICursor pCursor2 = pDLTB.Update(null, true);

                IRow pRow = null;

                int index2 = pDLTB.FindField("BSM");
                int ZLDWDM_index = pDLTB.FindField("ZLDWDM");
                int XZQDM_index = pDLTB.FindField("XZQDM");
                int XZQTZLX_index = pDLTB.FindField("XZQTZLX");
                int HDMC_index = pDLTB.FindField("HDMC");
                while ((pRow = pCursor2.NextRow()) != null)
                {
                    if (ZLDWDM_index != -1 && XZQDM_index != -1)
                    {
                        string zldwdm = pRow.get_Value(ZLDWDM_index).ToTrim();
                        if (!string.IsNullOrWhiteSpace(zldwdm) && zldwdm.Length > 9)
                        {
                            pRow.set_Value(XZQDM_index, zldwdm.Substring(0, 9));
                        }
                    }

                    if (HDMC_index != -1)
                        pRow.set_Value(HDMC_index, pRow.get_Value(HDMC_index).ToString().ToTrim() == "" ? "" : pRow.get_Value(HDMC_index).ToString().ToTrim());

                    pCursor2.UpdateRow(pRow);
                }
                pCursor2.Flush();
                if (Marshal.IsComObject(pCursor2)) Marshal.ReleaseComObject(pCursor2);
            }
            catch (Exception ex)
            {
                // Writes the message and the stack trace to the console before rethrowing, so the
                // failure shows in console logs even if the caller swallows it.
                Console.WriteLine("Err:地类图斑数据提取-生成年末库数据异常！" + ex.Message);
                Console.WriteLine("Err:地类图斑数据提取-生成年末库数据异常！" + ex.StackTrace);
                throw ex;
            }
            finally
            {
                if (pCursor != null && Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
            }
        }
        /// <summary>
        /// Same steps as CreateNMK3, but it reads the layers from pLayerSource and writes to the
        /// workspace of pLayerSource.NmWsAPI. The result is stored in this object's _nmTbLayer, not
        /// in pLayerSource.
        /// </summary>
        public virtual void CreateNMK(DBLayerSourceHelper pLayerSource)
        {
            IFeatureCursor pCursor = null;

            try
            {
                IFeatureLayer outLayer = null;

                KGIS.Framework.AE.GPHelper.GPParamClass pPara = new KGIS.Framework.AE.GPHelper.GPParamClass();
                pPara.FirstFeatureLayer = pLayerSource.JcTbLayer;
                // PathName of the current NmWsAPI workspace gives the output location, so NmWsAPI
                // must already hold an open workspace.
                pPara.OutFeatureClassPath = pLayerSource.NmWsAPI.CurrentWorkspace.PathName;
                pPara.IsGetOutPutFeature = true;
                pPara.GPType = KGIS.Framework.AE.GPHelper.EnumGPType.DGPID;
                pPara.FcName = "DLTB_NMK";
                GPHelper.Instance.ExeGPForProces(pPara, ref outLayer);

                pCursor = pLayerSource.GxgcTBLayer.FeatureClass.Search(new QueryFilterClass() { SubFields = "BGQTBBSM" }, true);
                Dictionary<string, int> dic = new Dictionary<string, int>();
                IFeature pFeature = null;
                int index = pLayerSource.GxgcTBLayer.FeatureClass.FindField("BGQTBBSM");
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bgqtbbsm = pFeature.get_Value(index).ToTrim();
                    if (!dic.ContainsKey(bgqtbbsm)) dic.Add(bgqtbbsm, 0);
                }

                if (Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
                // pCursor now holds the update cursor, which the finally block releases.
                pCursor = outLayer.FeatureClass.Update(null, true);
                index = outLayer.FeatureClass.FindField("BSM");
                if (index == -1)
                    return;
                while ((pFeature = pCursor.NextFeature()) != null)
                {
                    string bm = pFeature.get_Value(index).ToTrim();
                    if (dic.ContainsKey(bm))
                    {
                        pFeature.set_Value(index, "-1");
                        pCursor.UpdateFeature(pFeature);
                    }
                }
                pCursor.Flush();
                (outLayer.FeatureClass as ITable).DeleteSearchedRows(new QueryFilterClass() { WhereClause = "BSM = '-1'" });
                
                //部分字段相交会出现一级图斑被分成两级图斑，因此要把数据从二级库追加到成果库
                IFeatureClassAPI pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(pLayerSource.GxTbLayer.FeatureClass);
                // GxTbLayer features are appended only after the marked features are deleted.
                pFCAPI.FcToFc(outLayer.FeatureClass, null, false);

                pFCAPI = new KGIS.Framework.AE.FeatureClassAPI(outLayer.FeatureClass);
                pFCAPI.AddField("XZQDM", esriFieldType.esriFieldTypeString, "行政区代码");
                pFCAPI.AddField("XZQTZLX", esriFieldType.esriFieldTypeInteger, "行政区调整类型");

                ITable pDLTB = outLayer.FeatureClass as ITable;
                ICursor pCursor2 = pDLTB.Update(null, true);

                IRow pRow = null;

                int index2 = pDLTB.FindField("BSM");
                int ZLDWDM_index = pDLTB.FindField("ZLDWDM");
                int XZQDM_index = pDLTB.FindField("XZQDM");
                int XZQTZLX_index = pDLTB.FindField("XZQTZLX");
                int HDMC_index = pDLTB.FindField("HDMC");
                while ((pRow = pCursor2.NextRow()) != null)
                {
                    if (ZLDWDM_index != -1 && XZQDM_index != -1)
                    {
                        string zldwdm = pRow.get_Value(ZLDWDM_index).ToTrim();
                        if (!string.IsNullOrWhiteSpace(zldwdm) && zldwdm.Length > 9)
                        {
                            pRow.set_Value(XZQDM_index, zldwdm.Substring(0, 9));
                        }
                    }

                    if (HDMC_index != -1)
                        pRow.set_Value(HDMC_index, pRow.get_Value(HDMC_index).ToString().ToTrim() == "" ? "" : pRow.get_Value(HDMC_index).ToString().ToTrim());

                    pCursor2.UpdateRow(pRow);
                }
                pCursor2.Flush();
                if (Marshal.IsComObject(pCursor2)) Marshal.ReleaseComObject(pCursor2);

                // Stored only after every step succeeds.
                _nmTbLayer = outLayer;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (pCursor != null && Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor);
            }
        }


        /// <summary>
        /// Opens pLayerInfo.FcName in the database at FcPath as a new feature layer named after the
        /// class alias. It returns null for a null config, a blank path or name, or a path that is
        /// neither a file nor a folder. Errors from opening the class are not caught here.
        /// </summary>
        internal IFeatureLayer OpenLayer(LayerCfg pLayerInfo)
        {
            if (pLayerInfo == null) return null;
            if (string.IsNullOrWhiteSpace(pLayerInfo.FcPath) || string.IsNullOrWhiteSpace(pLayerInfo.FcName)) return null;
            // The path may be a folder, as with a .gdb, or a file, as with a .mdb, so both checks
            // are needed.
            if (!File.Exists(pLayerInfo.FcPath) && !Directory.Exists(pLayerInfo.FcPath)) return null;
            FileInfo fi = new FileInfo(pLayerInfo.FcPath);
            //打开工作空间，获取要素工作空间
            KGIS.Framework.AE.Enum.WorkspaceTypeEnum type = KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB;
            // The type is chosen only from the extension, ignoring case: "x.GDB" gives FileGDB,
            // "x.mdb" gives AccessGdb, and any other path, including a plain folder, gives Dbf.
            if (fi.FullName.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            {
                type = KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB;
            }
            else if (fi.FullName.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            {
                type = KGIS.Framework.AE.Enum.WorkspaceTypeEnum.AccessGdb;
            }
            else
                type = KGIS.Framework.AE.Enum.WorkspaceTypeEnum.Dbf;
            if (DicWsAPI == null) DicWsAPI = new Dictionary<string, IWorkspaceAPI>();
            // Different spellings of one path that FileInfo resolves to the same FullName share
            // one cached workspace.
            if (!DicWsAPI.ContainsKey(fi.FullName))
            {
                //创建地类图斑的工作空间对象
                IWorkspaceAPI pFcWsAPI_ZLDWDLTB = new KGIS.Framework.AE.WorkspaceAPI(fi.FullName, type);
                DicWsAPI.Add(fi.FullName, pFcWsAPI_ZLDWDLTB);
            }
            //根据要素工作空间打开要素类
            IFeatureClassAPI fcapi_ZLDWDLTB = DicWsAPI[fi.FullName].OpenFeatureClass(pLayerInfo.FcName);
            //根据要素类获取图层
            IFeatureLayer pFeatureLayer_DltbZL = new FeatureLayerClass() { FeatureClass = fcapi_ZLDWDLTB.FeatureClass, Name = fcapi_ZLDWDLTB.FeatureClass.AliasName };
            return pFeatureLayer_DltbZL;
        }

        /// <summary>
        /// Opens a feature class from an already open workspace. It returns null for a blank name
        /// or a missing workspace, and it logs any failure and returns null, so callers must test
        /// the result.
        /// </summary>
        internal IFeatureLayer OpenLayer(IWorkspaceAPI pWsAPI,string pLayerName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pLayerName)) return null;

                if (pWsAPI != null && pWsAPI.CurrentWorkspace != null)
                {
                    //根据要素工作空间打开要素类
                    IFeatureClassAPI fcapi_ZLDWDLTB = pWsAPI.OpenFeatureClass(pLayerName);

                    //根据要素类获取图层
                    IFeatureLayer pFeatureLayer_DltbZL = new FeatureLayerClass() { FeatureClass = fcapi_ZLDWDLTB.FeatureClass, Name = fcapi_ZLDWDLTB.FeatureClass.AliasName };
                    return pFeatureLayer_DltbZL;
                }
                return null;
            }
            catch (Exception)
            {
                Console.WriteLine(string.Format("Err:{0}图层获取失败",pLayerName));
                return null;
            }
        }


        /// <summary>
        /// Treats pType as a parent folder path, empties it, then creates a subfolder named
        /// pSubType, or a millisecond timestamp when pSubType is blank. It makes a file geodatabase
        /// named TempGDB in that subfolder and copies Template\Temp.db there as Temp.sqlite. It
        /// returns the subfolder path, not the geodatabase path.
        /// </summary>
        public virtual string CreateTempDB(string pType, string pSubType = "")
        {
            string outPath = string.Empty;

            try
            {
                string dbTemplate = SysAppPath.GetCurrentAppPath() + "Template\\Temp.db";
                
                string tempPath = pType;
                if (!System.IO.Directory.Exists(tempPath)) System.IO.Directory.CreateDirectory(tempPath);
                // Errors while emptying are ignored. If old contents remain, the later Create or
                // File.Copy, which does not overwrite, can fail, and that exception is rethrown.
                try
                {
                    DelectDirect(tempPath);//还是直接删除，图斑比较大
                }
                catch
                {
                }
                //新建工作空间
                ESRI.ArcGIS.Geodatabase.IWorkspaceFactory workspaceFactory = new ESRI.ArcGIS.DataSourcesGDB.FileGDBWorkspaceFactoryClass();

                // Seventeen digits down to milliseconds, so two calls within the same millisecond
                // with a blank pSubType would pick the same folder.
                string pDate = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var tempDatabasePath = System.IO.Path.Combine(tempPath, string.IsNullOrWhiteSpace(pSubType)?pDate:pSubType);
                if (!System.IO.Directory.Exists(tempDatabasePath))
                {
                    System.IO.Directory.CreateDirectory(tempDatabasePath);
                }
                workspaceFactory.Create(tempDatabasePath, "TempGDB", null, 0);

                // A missing template is only logged; the geodatabase is still created and its path
                // returned.
                if (File.Exists(dbTemplate))
                {
                    File.Copy(dbTemplate, System.IO.Path.Combine(tempDatabasePath, "Temp.sqlite"));//复制模板
                }
                else
                {
                    Console.WriteLine(string.Format("文件{0}不存在！", dbTemplate));
                }
                outPath = tempDatabasePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine("创建临时数据库失败！" + ex.Message);
                throw ex;
            }
            return outPath;
        }
        //删除文件夹中的数据
        public virtual void DelectDirect(string srcPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
                foreach (FileSystemInfo i in fileinfo)
                {
                    if (i is DirectoryInfo)            //判断是否文件夹
                    {
                        DirectoryInfo subdir = new DirectoryInfo(i.FullName);
                        subdir.Delete(true);          //删除子目录和文件
                    }
                    else
                    {
                        File.Delete(i.FullName);      //删除指定文件
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies sourceDir as a child of targetDirPath, so a sourceDir ending in "B" and a target
        /// "C" give "C\B". Existing files are overwritten. It returns false if the source is
        /// missing, a nested copy fails or any exception occurs, and files copied before the
        /// failure stay in place.
        /// </summary>
        public bool DirectoryCopy(string sourceDir, string targetDirPath)
        {
            try
            {
                //如果源目录不存在，返回false
                if (!Directory.Exists(sourceDir)) return false;

                // Path.GetFileName takes the last segment of sourceDir; a trailing backslash on
                // sourceDir would make it empty.
                string strDirName = targetDirPath + @"\" + Path.GetFileName(sourceDir);

                if (!Directory.Exists(strDirName))
                    Directory.CreateDirectory(strDirName);

                //文件夹子目录
                string[] directionName = Directory.GetDirectories(sourceDir);
                //文件
                string[] fileName = Directory.GetFiles(sourceDir);
                //拷贝文件
                if (fileName.Length != 0)
                {
                    string everyName = "";
                    foreach (string item in fileName)
                    {
                        //获取当前循环文件的名称不包括路径
                        everyName = Path.GetFileName(item);
                        File.Copy(sourceDir + @"\" + everyName, strDirName + @"\" + everyName, true);
                    }
                }
                if (directionName.Length != 0)
                {
                    string everyName = "";
                    foreach (string item in directionName)
                    {
                        everyName = Path.GetFileName(item);
                        // The recursive call below creates the same folder itself, since it joins
                        // its target with the subfolder name; creating it here first has no
                        // further effect.
                        Directory.CreateDirectory(strDirName + @"\" + everyName);
                        if (!DirectoryCopy(item, strDirName)) return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("行政区提取时，数据拷贝失败！");
                return false;
            }
        }

        /// <summary>
        /// Formats the time from timeA to now as HH:MM:SS. For example, 1 h 5 min 7 s gives
        /// "01:05:07", 3 min 9 s gives "00:03:09" and 42 s gives "00:00:42". TimeSpan.Hours is only
        /// the hour part within a day, so 25 hours reads as "01".
        /// </summary>
        public string GetTime(DateTime timeA)
        {
            DateTime endTime = System.DateTime.Now;
            TimeSpan r = endTime - timeA;
            string _endTime = "";
            if (r.Hours > 0)
            {
                _endTime = string.Format("{0:00}", r.Hours) + ":" + string.Format("{0:00}", r.Minutes) + ":" + string.Format("{0:00}", r.Seconds);
            }
            // Exactly one of the three branches matches for a non-negative span, so later branches
            // never overwrite an earlier result.
            if (r.Hours == 0 && r.Minutes > 0)
            {
                _endTime = "00:" + string.Format("{0:00}", r.Minutes) + ":" + string.Format("{0:00}", r.Seconds);
            }
            if (r.Hours == 0 && r.Minutes == 0)
            {
                _endTime = "00:00:" + string.Format("{0:00}", r.Seconds);
            }
            return _endTime;
        }
    }
}
