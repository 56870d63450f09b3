// Stand-in for the ArcObjects host (ESRI.ArcGIS.Geometry, .Carto, .esriSystem), not ArcGIS rebuilt:
// only the types and members QUALARA and GPHelper call. A polygon wraps a NetTopologySuite geometry.
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geometry
{
    public interface ISpatialReference
    {
        string Name { get; }
    }

    public class SpatialReference : ISpatialReference
    {
        public SpatialReference(string name) { Name = string.IsNullOrEmpty(name) ? "Unknown" : name; }

        public string Name { get; }
    }

    public interface IGeometry
    {
        ISpatialReference SpatialReference { get; set; }
    }

    public interface IPolygon : IGeometry
    {
    }

    /// <summary>A polygon (or multipolygon) in the coordinates of its spatial reference.</summary>
    public class PolygonClass : IPolygon
    {
        /// <summary>
        /// Takes a finished NetTopologySuite geometry and keeps it as is; the ArcObjects
        /// PolygonClass has no such constructor and is created empty, then built through its
        /// point-collection and ring interfaces.
        /// </summary>
        public PolygonClass(NetTopologySuite.Geometries.Geometry geometry, ISpatialReference spatialReference)
        {
            Geometry = geometry;
            SpatialReference = spatialReference;
        }

        public NetTopologySuite.Geometries.Geometry Geometry { get; }

        public ISpatialReference SpatialReference { get; set; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public interface IFeatureLayer
    {
        IFeatureClass FeatureClass { get; set; }
        string Name { get; set; }
    }

    public class FeatureLayerClass : IFeatureLayer
    {
        public IFeatureClass FeatureClass { get; set; }
        public string Name { get; set; }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriJobStatus
    {
        esriJobSucceeded,
        esriJobFailed
    }

    public interface IVariantArray
    {
        int Count { get; }
        void Add(object element);
        object get_Element(int index);
    }

    public class VarArrayClass : IVariantArray
    {
        private readonly List<object> m_Elements = new List<object>();

        public int Count { get { return m_Elements.Count; } }

        public void Add(object element) { m_Elements.Add(element); }

        public object get_Element(int index) { return m_Elements[index]; }
    }
}
