/*
 * Runs geoprocessing jobs through static wrappers. Four wrappers load a script toolbox from the
 * Resource folder under the application's base directory and run a named tool from it with the
 * caller's variant array. RepairGeo and TableToTable instead run system tools through the managed
 * Geoprocessor. Each call creates its own geoprocessor, so calls share no state and need no set-up
 * order. A failed job surfaces as an Exception whose text joins the geoprocessor's messages, each
 * prefixed with "$" and followed by a blank line, built either inline or by ReturnMessages.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataManagementTools;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessor;
using System;
using System.IO;
namespace GPHelper {
    public class CustomGPHelper {
        /// <summary>
        /// 执行地类图斑合并
        /// </summary>
        /// <param name="pParam"></param>
        public static void DLTBBGDissolve_Tool(IVariantArray pParam) {
            // Receives the full message text in finally; the value is never read afterwards.
            object msg = null;
            // A fresh COM geoprocessor per call, released in finally, so every run starts with no
            // toolbox added.
            IGeoProcessor gp = new GeoProcessorClass();
            try {
                // Lets the tool replace outputs that already exist instead of failing on them.
                gp.OverwriteOutput = true;
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.EndsWith("\\")) {
                    path += "\\";
                }
                // Gives "<base>\Resource\ZLDatabaseTool.tbx", where <base> is the application's
                // base directory ending in a separator.
                string filePath = Path.Combine(path, "Resource\\ZLDatabaseTool.tbx");
                // Checked before AddToolbox, so a missing toolbox reports this message rather than
                // a geoprocessor error.
                if (!File.Exists(filePath))
                    throw new Exception("未找到预变更工具！");
                gp.AddToolbox(filePath);
                // The tool is found by name in the added toolbox, and pParam supplies its
                // parameters in order. The null third argument means no cancel tracker.
                var result = gp.Execute("DLTBBGDissolve", pParam, null);
                // A failed job throws with the messages gathered here; a null result counts as
                // success.
                if (result != null && result.Status != esriJobStatus.esriJobSucceeded) {
                    string strMsg = "";
                    if (gp.MessageCount > 0) {
                        // Two messages "A" and "B" give "$A\n\n$B\n\n"; with no messages the
                        // exception text is empty.
                        for (int i = 0; i <= gp.MessageCount - 1; i++) {
                            strMsg += "$" + gp.GetMessage(i) + "\n\n";
                        }
                    }
                    throw new Exception(strMsg);
                }
            } catch (Exception ex) {
                // Passes any failure, including the two thrown above, to the caller; finally still
                // runs first.
                throw ex;
            }
            finally {
                // Runs on both success and failure; the fetched messages are discarded.
                if (gp.MessageCount > 0) {
                    gp.GetMessages(ref msg).ToString();
                }
                // Releases the COM reference at once instead of leaving it to the finalizer.
                if (System.Runtime.InteropServices.Marshal.IsComObject(gp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(gp);
            }
        }

        /// <summary>
        /// 设置耕地坡度级别
        /// </summary>
        /// <param name="pParam"></param>
        public static void SetGDPDJB_Tool(IVariantArray pParam) {
            // Same sequence as DLTBBGDissolve_Tool, differing only in the tool name executed.
            object msg = null;
            IGeoProcessor gp = new GeoProcessorClass();
            try {
                gp.OverwriteOutput = true;
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.EndsWith("\\")) {
                    path += "\\";
                }
                string filePath = Path.Combine(path, "Resource\\ZLDatabaseTool.tbx");
                if (!File.Exists(filePath))
                    throw new Exception("未找到预变更工具！");
                gp.AddToolbox(filePath);
                // Runs the toolbox tool SetGDPDJBTool with the caller's parameters.
                var result = gp.Execute("SetGDPDJBTool", pParam, null);
                if (result != null && result.Status != esriJobStatus.esriJobSucceeded) {
                    string strMsg = "";
                    if (gp.MessageCount > 0) {
                        for (int i = 0; i <= gp.MessageCount - 1; i++) {
                            strMsg += "$" + gp.GetMessage(i) + "\n\n";
                        }
                    }
                    throw new Exception(strMsg);
                }
            } catch (Exception ex) {
                throw ex;
            }
            finally {
                if (gp.MessageCount > 0) {
                    gp.GetMessages(ref msg).ToString();
                }
                if (System.Runtime.InteropServices.Marshal.IsComObject(gp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(gp);
            }
        }

        /// <summary>
        /// 执行地类图斑变更
        /// </summary>
        /// <param name="pParam"></param>
        public static void DLTBBG_Tool(IVariantArray pParam) {
            // Same sequence as DLTBBGDissolve_Tool, differing only in the tool name executed.
            object msg = null;
            IGeoProcessor gp = new GeoProcessorClass();
            try {
                gp.OverwriteOutput = true;
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.EndsWith("\\")) {
                    path += "\\";
                }
                string filePath = Path.Combine(path, "Resource\\ZLDatabaseTool.tbx");
                if (!File.Exists(filePath))
                    throw new Exception("未找到预变更工具！");
                gp.AddToolbox(filePath);
                // Runs the toolbox tool DLTBBGTool with the caller's parameters.
                var result = gp.Execute("DLTBBGTool", pParam, null);
                if (result != null && result.Status != esriJobStatus.esriJobSucceeded) {
                    string strMsg = "";
                    if (gp.MessageCount > 0) {
                        for (int i = 0; i <= gp.MessageCount - 1; i++) {
                            strMsg += "$" + gp.GetMessage(i) + "\n\n";
                        }
                    }
                    throw new Exception(strMsg);
                }
            } catch (Exception ex) {
                throw ex;
            }
            finally {
                if (gp.MessageCount > 0) {
                    gp.GetMessages(ref msg).ToString();
                }
                if (System.Runtime.InteropServices.Marshal.IsComObject(gp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(gp);
            }
        }

        /// <summary>
        /// Repairs the geometry of the feature class behind gPParam.FirstFeatureLayer, in place,
        /// with the system RepairGeometry tool.
        /// </summary>
        public static void RepairGeo(KGIS.Framework.AE.GPHelper.GPParamClass gPParam) {
            Geoprocessor gp = new Geoprocessor();
            try {
                ESRI.ArcGIS.DataManagementTools.RepairGeometry pProjectTool = new ESRI.ArcGIS.DataManagementTools.RepairGeometry();
                pProjectTool.in_features = gPParam.FirstFeatureLayer.FeatureClass;
                // "TRUE" makes the tool delete features whose geometry is null instead of keeping
                // them.
                pProjectTool.delete_null = "TRUE";
                // The null argument means no cancel tracker. The cast exposes Status for the check
                // below.
                ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult pGPResult = (ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult)gp.Execute(pProjectTool, null);
                // Unlike the toolbox wrappers, a null result counts as failure here.
                if (pGPResult == null || pGPResult.Status != esriJobStatus.esriJobSucceeded) {
                    throw new Exception(ReturnMessages(gp));
                } else {
                    // On success the messages are gathered but not used.
                    var s = ReturnMessages(gp);
                }

            } catch (Exception ex) {

                // Whatever was thrown in the try, including the exception above, is replaced by a
                // new Exception whose text is the messages read again from gp.
                throw new Exception(ReturnMessages(gp));
            }
        }

        /// <summary>
        /// Same steps as the overload above, but for a feature class passed directly.
        /// </summary>
        public static void RepairGeo(IFeatureClass pFc) {
            Geoprocessor gp = new Geoprocessor();
            try {
                ESRI.ArcGIS.DataManagementTools.RepairGeometry pProjectTool = new ESRI.ArcGIS.DataManagementTools.RepairGeometry();
                pProjectTool.in_features = pFc;
                pProjectTool.delete_null = "TRUE";
                ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult pGPResult = (ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult)gp.Execute(pProjectTool, null);
                if (pGPResult == null || pGPResult.Status != esriJobStatus.esriJobSucceeded) {
                    throw new Exception(ReturnMessages(gp));
                } else {
                    var s = ReturnMessages(gp);
                }

            } catch (Exception ex) {

                throw new Exception(ReturnMessages(gp));
            }
        }

        /// <summary>
        /// 执行地类图斑更新
        /// </summary>
        /// <param name="pParam"></param>
        public static void DLTBGXGC_Tool(IVariantArray pParam) {
            // Only this wrapper removes the toolbox, on the success path; the COM object is
            // released in finally, as in the other wrappers.
            IGeoProcessor gp = new GeoProcessorClass();
            try {
                gp.OverwriteOutput = true;
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.EndsWith("\\")) {
                    path += "\\";
                }
                string filePath = Path.Combine(path, "Resource\\ZLDatabaseTool.tbx");
                if (!File.Exists(filePath))
                    throw new Exception("未找到预变更工具！");
                gp.AddToolbox(filePath);
                // Runs the toolbox tool DLTBGXGCTool. Unlike the other toolbox wrappers, finally
                // here reads no messages.
                var result = gp.Execute("DLTBGXGCTool", pParam, null);
                if (result != null && result.Status != esriJobStatus.esriJobSucceeded) {
                    string strMsg = "";
                    if (gp.MessageCount > 0) {
                        for (int i = 0; i <= gp.MessageCount - 1; i++) {
                            strMsg += "$" + gp.GetMessage(i) + "\n\n";
                        }
                    }
                    throw new Exception(strMsg);
                }
                gp.RemoveToolbox(filePath);
            } catch (Exception ex) {
                throw ex;
            }
            finally {
                if (System.Runtime.InteropServices.Marshal.IsComObject(gp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(gp);
            }
        }
        /// <summary>
        /// 将图层导出表
        /// </summary>
        /// <param name="pLayer"></param>
        /// <param name="pOutLocal">保存的路径不包含名称</param>
        /// <param name="pOutName">保存的文件名称</param>
        public static void TableToTable(IFeatureLayer pLayer, string pOutLocal, string pOutName) {
            // Any exception, including a failed result, is rethrown to the caller.
            try {
                Geoprocessor gp = new Geoprocessor();
                gp.OverwriteOutput = true;
                // The ConversionTools TableToTable tool copies the rows of the layer's feature
                // class into a new table named out_name in the location out_path.
                ESRI.ArcGIS.ConversionTools.TableToTable pFeatureClassToFeatureClass = new ESRI.ArcGIS.ConversionTools.TableToTable();
                pFeatureClassToFeatureClass.in_rows = pLayer.FeatureClass;
                pFeatureClassToFeatureClass.out_path = pOutLocal;
                //传入导出数据名称
                pFeatureClassToFeatureClass.out_name = pOutName;
                ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult pGPResult = (ESRI.ArcGIS.Geoprocessing.IGeoProcessorResult)gp.Execute(pFeatureClassToFeatureClass, null);
                // A null result counts as failure, as in RepairGeo.
                if (pGPResult == null || pGPResult.Status != esriJobStatus.esriJobSucceeded) {
                    string returnMsg = ReturnMessages(gp); throw new Exception(returnMsg);
                }
            } catch (Exception ex) { throw ex; } }
        /// <summary>
        /// Joins every geoprocessor message as "$message\n\n" and returns an empty string when
        /// there are none; RepairGeo and TableToTable use it for their exception text.
        /// </summary>
        private static string ReturnMessages(Geoprocessor gp) {
            string strMsg = "";
            if (gp.MessageCount > 0) {
                for (int i = 0; i <= gp.MessageCount - 1; i++) { strMsg += "$" + gp.GetMessage(i) + "\n\n"; }
            }
            return strMsg; } }
}
