// Working replacement of the outside framework's KGIS.Framework.AE, written from its callers:
// only the members QUALARA and GPHelper call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using KGIS.Framework.Utils;

namespace KGIS.Framework.AE
{
    public static class AELicense
    {
        /// <summary>ArcGIS licence check. No ArcGIS licence can be had on this machine: it says so and refuses, always.</summary>
        public static bool AoInit(bool pShowMessage)
        {
            Console.WriteLine("Err:ArcGIS许可初始化失败，无法获取ArcGIS Engine许可！");
            return false;
        }
    }

    public interface IWorkspaceAPI
    {
        IWorkspace CurrentWorkspace { get; }
        IFeatureClassAPI OpenFeatureClass(string pName);
    }

    /// <summary>Opens the workspace a path names: a .gdb folder or an SQLite (.sqlite/.db) file, whatever type is given.</summary>
    public class WorkspaceAPI : IWorkspaceAPI
    {
        public WorkspaceAPI(string pPath, Enum.WorkspaceTypeEnum pType, bool pOption = false)
        {
            try
            {
                CurrentWorkspace = Directory.Exists(pPath) ? new FileGDBWorkspaceFactoryClass().OpenFromFile(pPath, 0) : new SqlWorkspaceFactoryClass().OpenFromFile(pPath, 0);
            }
            catch (Exception ex)
            {
                LogAPI.Debug(ex);
            }
        }

        public IWorkspace CurrentWorkspace { get; }

        public IFeatureClassAPI OpenFeatureClass(string pName)
        {
            return new FeatureClassAPI(((IFeatureWorkspace)CurrentWorkspace).OpenFeatureClass(pName));
        }
    }

    public interface IFeatureClassAPI
    {
        IFeatureClass FeatureClass { get; }
        void AddField(string pName, esriFieldType pType, string pAliasName);
        void FcToFc(IFeatureClass pTarget, IQueryFilter pFilter, bool pIsClear);
    }

    public class FeatureClassAPI : IFeatureClassAPI
    {
        public FeatureClassAPI(IFeatureClass pFeatureClass)
        {
            FeatureClass = pFeatureClass;
        }

        public IFeatureClass FeatureClass { get; }

        /// <summary>Adds the field unless the class has one of that name.</summary>
        public void AddField(string pName, esriFieldType pType, string pAliasName)
        {
            if (FeatureClass.FindField(pName) != -1) return;
            FeatureClass.AddField(new FieldClass { Name = pName, Type = pType, AliasName = pAliasName });
        }

        /// <summary>Appends the features meeting the filter to the target: shapes and same-named editable fields.</summary>
        public void FcToFc(IFeatureClass pTarget, IQueryFilter pFilter, bool pIsClear)
        {
            if (pIsClear) ((ITable)pTarget).DeleteSearchedRows(null);
            Dictionary<int, int> fieldMap = new Dictionary<int, int>();
            for (int i = 0; i < pTarget.Fields.FieldCount; i++)
            {
                IField field = pTarget.Fields.get_Field(i);
                if (!field.Editable || field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry) continue;
                int source = FeatureClass.FindField(field.Name);
                if (source != -1) fieldMap.Add(i, source);
            }
            IFeatureCursor insertCursor = pTarget.Insert(true);
            IFeatureBuffer buffer = pTarget.CreateFeatureBuffer();
            IFeatureCursor cursor = FeatureClass.Search(pFilter, true);
            IFeature feature;
            while ((feature = cursor.NextFeature()) != null)
            {
                buffer.Shape = feature.ShapeCopy;
                foreach (KeyValuePair<int, int> pair in fieldMap) buffer.set_Value(pair.Key, feature.get_Value(pair.Value));
                insertCursor.InsertFeature(buffer);
            }
            insertCursor.Flush();
        }
    }

    public static class FeatureAPI
    {
        private static NetTopologySuite.Geometries.Geometry Nts(IGeometry pGeometry)
        {
            return (pGeometry as PolygonClass)?.Geometry;
        }

        /// <summary>The features of the layer whose shapes meet the geometry.</summary>
        public static List<IFeature> Identify2(IGeometry pGeometry, IFeatureLayer pLayer)
        {
            List<IFeature> features = new List<IFeature>();
            NetTopologySuite.Geometries.Geometry geometry = Nts(pGeometry);
            if (geometry == null || pLayer?.FeatureClass == null) return features;
            IFeatureCursor cursor = pLayer.FeatureClass.Search(null, false);
            IFeature feature;
            while ((feature = cursor.NextFeature()) != null)
            {
                NetTopologySuite.Geometries.Geometry shape = Nts(feature.Shape);
                if (shape != null && shape.Intersects(geometry)) features.Add(feature);
            }
            return features;
        }

        /// <summary>The area of the intersection of two polygons.</summary>
        public static double GetInterArea(IGeometry pGeometry1, IGeometry pGeometry2)
        {
            NetTopologySuite.Geometries.Geometry a = Nts(pGeometry1), b = Nts(pGeometry2);
            return a == null || b == null ? 0 : a.Intersection(b).Area;
        }

        /// <summary>One polygon per outer ring, each with its own holes.</summary>
        public static List<IGeometry> DissolveGeometryByRing(IGeometry pGeometry)
        {
            NetTopologySuite.Geometries.Geometry geometry = Nts(pGeometry);
            List<IGeometry> result = new List<IGeometry>();
            if (geometry == null) return result;
            for (int i = 0; i < geometry.NumGeometries; i++)
                result.Add(new PolygonClass(geometry.GetGeometryN(i).Copy(), pGeometry.SpatialReference));
            return result;
        }
    }

    /// <summary>Persists a layer as its workspace path and class name, a variant array element by element.</summary>
    public static class GeoDBAPI
    {
        private const char Separator = '|';

        public static string SerialzedPersist(object pObject)
        {
            if (pObject is IFeatureLayer layer)
            {
                IDataset dataset = (IDataset)layer.FeatureClass;
                return string.Join(Separator.ToString(), "FeatureLayer", dataset.Workspace.PathName, dataset.Name, layer.Name);
            }
            if (pObject is IVariantArray array)
            {
                List<string> elements = Enumerable.Range(0, array.Count).Select(i => SerialzedPersist(array.get_Element(i))).ToList();
                return "VarArray" + Separator + SerializeAPI.SerializeToXML(elements);
            }
            return "Value" + Separator + Convert.ToString(pObject);
        }

        public static object DeSerialzedPersist(string pPersist)
        {
            string[] parts = pPersist.Split(new[] { Separator }, 2);
            switch (parts[0])
            {
                case "FeatureLayer":
                    string[] layer = parts[1].Split(Separator);
                    IWorkspaceAPI workspaceAPI = new WorkspaceAPI(layer[0], Enum.WorkspaceTypeEnum.FileGDB);
                    return new FeatureLayerClass { FeatureClass = workspaceAPI.OpenFeatureClass(layer[1]).FeatureClass, Name = layer[2] };
                case "VarArray":
                    IVariantArray array = new VarArrayClass();
                    foreach (string element in SerializeAPI.DeserializeToObject<List<string>>(parts[1])) array.Add(DeSerialzedPersist(element));
                    return array;
                default:
                    return parts[1];
            }
        }
    }
}

namespace KGIS.Framework.AE.Enum
{
    public enum WorkspaceTypeEnum
    {
        FileGDB,
        AccessGdb,
        Sqlite,
        Dbf,
        SHP,
        SDEGeodatabase
    }
}

namespace KGIS.Framework.AE.GPHelper
{
    public enum EnumGPType
    {
        Union,
        Union_FindID,
        Identity,
        IdentityMultipart,
        Update,
        GPID,
        DGPID,
        创建泰森多边形
    }

    /// <summary>One geoprocessing step; its layers cross to GPHelper.exe as persisted strings.</summary>
    public class GPParamClass
    {
        [XmlIgnore]
        public IFeatureLayer FirstFeatureLayer { get; set; }

        [XmlIgnore]
        public IFeatureLayer SecondFeatureLayer { get; set; }

        public string FirstLayer
        {
            get { return FirstFeatureLayer == null ? null : GeoDBAPI.SerialzedPersist(FirstFeatureLayer); }
            set { FirstFeatureLayer = string.IsNullOrEmpty(value) ? null : (IFeatureLayer)GeoDBAPI.DeSerialzedPersist(value); }
        }

        public string SecondLayer
        {
            get { return SecondFeatureLayer == null ? null : GeoDBAPI.SerialzedPersist(SecondFeatureLayer); }
            set { SecondFeatureLayer = string.IsNullOrEmpty(value) ? null : (IFeatureLayer)GeoDBAPI.DeSerialzedPersist(value); }
        }

        public string OutFeatureClassPath { get; set; }
        public string FcName { get; set; }
        public string TempGDBPath { get; set; }
        public string Tolerance { get; set; }
        public string PreserveAttributes { get; set; }
        public bool IsGetOutPutFeature { get; set; }
        public EnumGPType GPType { get; set; }
    }
}
