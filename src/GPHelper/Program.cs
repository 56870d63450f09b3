/*
 * Runs one ArcGIS geoprocessing tool in its own process. Main decodes the first argument from
 * Base64 and reads it as UTF-8 XML describing a GPParamClass. Execute picks and configures a tool
 * by GPType, runs it with a Geoprocessor and returns an output path, which Main prints. Any
 * exception is logged and the word error is printed instead, so a calling process only needs to
 * read the printed line. After a plain Identity, Execute also adds an OLDOBJECTID field to the
 * output and fills it from the first input's FID_ column.
 */
using ESRI.ArcGIS.AnalysisTools;
using ESRI.ArcGIS.ConversionTools;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;
using KGIS.Framework.AE;
using KGIS.Framework.AE.GPHelper;
using KGIS.Framework.Utils;
using System;
using System.IO;
using System.Text;

namespace GPHelper {
    class Program {
        /// <summary>
        /// 执行一个地理处理步骤：唯一参数为GPParamClass的UTF-8 XML的Base64，最后一行输出结果要素类路径，失败输出error
        /// </summary>
        static void Main(string[] args) {
            try {
                // A missing argument throws IndexOutOfRangeException and bad Base64 throws
                // FormatException; both reach the catch below, so the caller sees error.
                string xml = Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
                GPParamClass gpParam = SerializeAPI.DeserializeToObject<GPParamClass>(xml);
                Console.WriteLine(Execute(gpParam));
            } catch (Exception ex) {
                LogAPI.Debug(ex);
                Console.WriteLine("error");
            }
        }

        /// <summary>
        /// 按GPType执行工具，返回结果要素类路径
        /// </summary>
        private static string Execute(GPParamClass gpParam) {
            // This is the default result. IdentityMultipart replaces it, and DGPID uses it as the
            // output location rather than as a class path.
            string outPath = gpParam.OutFeatureClassPath;
            IGPProcess tool;
            switch (gpParam.GPType) {
                case EnumGPType.Union:
                // Union_FindID runs exactly the same Union as Union; nothing in this method treats
                // the two differently.
                case EnumGPType.Union_FindID:
                    tool = new Union() { in_features = new[] { gpParam.FirstFeatureLayer, gpParam.SecondFeatureLayer }, out_feature_class = outPath };
                    break;
                case EnumGPType.Identity:
                    tool = new Identity() { in_features = gpParam.FirstFeatureLayer, identity_features = gpParam.SecondFeatureLayer, out_feature_class = outPath };
                    break;
                case EnumGPType.IdentityMultipart:
                    // OutFeatureClassPath is ignored here: output goes to a fixed class name
                    // inside TempGDBPath, and that path is what gets returned.
                    outPath = Path.Combine(gpParam.TempGDBPath, "GXGC_Multipart");
                    tool = new Identity() { in_features = gpParam.FirstFeatureLayer, identity_features = gpParam.SecondFeatureLayer, out_feature_class = outPath };
                    break;
                case EnumGPType.Update:
                    tool = new Update() { in_features = gpParam.FirstFeatureLayer, update_features = gpParam.SecondFeatureLayer, out_feature_class = outPath };
                    break;
                case EnumGPType.GPID:
                    tool = new Erase() { in_features = gpParam.FirstFeatureLayer, erase_features = gpParam.SecondFeatureLayer, out_feature_class = outPath };
                    break;
                case EnumGPType.DGPID:
                    // Here outPath is the output location and FcName the new class name, so the
                    // path returned is the location, not the class.
                    tool = new FeatureClassToFeatureClass() { in_features = gpParam.FirstFeatureLayer, out_path = outPath, out_name = gpParam.FcName };
                    break;
                default:
                    throw new NotSupportedException("不支持的地理处理类型：" + gpParam.GPType);
            }
            // OverwriteOutput lets a rerun replace an existing output of the same name instead of
            // failing.
            Geoprocessor gp = new Geoprocessor() { OverwriteOutput = true };
            IGeoProcessorResult result = (IGeoProcessorResult)gp.Execute(tool, null);
            // A null result or any status other than succeeded collects every geoprocessor
            // message, one per line, into the exception text, which Main logs.
            if (result == null || result.Status != esriJobStatus.esriJobSucceeded) {
                string msg = "";
                for (int i = 0; i < gp.MessageCount; i++) { msg += gp.GetMessage(i) + "\n"; }
                throw new Exception(msg);
            }
            // 坡度赋值按OLDOBJECTID关联叠加结果与第一输入要素
            if (gpParam.GPType == EnumGPType.Identity) {
                IFeatureClassAPI outAPI = new WorkspaceAPI(Path.GetDirectoryName(outPath), KGIS.Framework.AE.Enum.WorkspaceTypeEnum.FileGDB).OpenFeatureClass(Path.GetFileName(outPath));
                outAPI.AddField("OLDOBJECTID", esriFieldType.esriFieldTypeInteger, "OLDOBJECTID");
                // Identity writes each input's source OBJECTID into a column named FID_ plus the
                // input dataset name, for example FID_Parcels for an input named Parcels.
                int fidIndex = outAPI.FeatureClass.FindField("FID_" + ((IDataset)gpParam.FirstFeatureLayer.FeatureClass).Name);
                int oldIndex = outAPI.FeatureClass.FindField("OLDOBJECTID");
                // A null filter visits every output row.
                IFeatureCursor cursor = outAPI.FeatureClass.Update(null, true);
                IFeature feature = null;
                while ((feature = cursor.NextFeature()) != null) {
                    feature.set_Value(oldIndex, feature.get_Value(fidIndex));
                    cursor.UpdateFeature(feature);
                }
                // Flush runs once after the loop, after all updates have been issued.
                cursor.Flush();
            }
            return outPath;
        }
    }
}
