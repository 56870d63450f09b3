// Stand-in for the ArcObjects host (ESRI.ArcGIS.Geoprocessor, .Geoprocessing and the system toolboxes),
// not ArcGIS rebuilt: only the tools QUALARA and GPHelper run. Overlays are computed with NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace ESRI.ArcGIS.Geoprocessing
{
    public interface IGeoProcessorResult
    {
        esriJobStatus Status { get; }
    }

    internal class GeoProcessorResult : IGeoProcessorResult
    {
        public esriJobStatus Status { get; internal set; }
    }

    public interface IGeoProcessor
    {
        bool OverwriteOutput { get; set; }
        int MessageCount { get; }
        void AddToolbox(string toolbox);
        void RemoveToolbox(string toolbox);
        IGeoProcessorResult Execute(string name, IVariantArray parameters, object trackCancel);
        string GetMessage(int index);
        string GetMessages(ref object severity);
    }

    /// <summary>Runs toolbox tools by name. This stand-in has no toolbox tools: every such run fails with a message.</summary>
    public class GeoProcessorClass : IGeoProcessor
    {
        private readonly List<string> m_Toolboxes = new List<string>();
        private readonly List<string> m_Messages = new List<string>();

        public bool OverwriteOutput { get; set; }
        public int MessageCount { get { return m_Messages.Count; } }

        public void AddToolbox(string toolbox) { m_Toolboxes.Add(toolbox); }

        public void RemoveToolbox(string toolbox) { m_Toolboxes.Remove(toolbox); }

        /// <summary>
        /// Always fails and records a message that lists the added toolboxes, ignoring the
        /// parameters and the cancel tracker; the ArcObjects GeoProcessor runs the named tool from
        /// its toolboxes.
        /// </summary>
        public IGeoProcessorResult Execute(string name, IVariantArray parameters, object trackCancel)
        {
            m_Messages.Add("工具 " + name + " 不可用：此替身不含工具箱工具（" + string.Join(";", m_Toolboxes) + "）");
            return new GeoProcessorResult { Status = esriJobStatus.esriJobFailed };
        }

        public string GetMessage(int index) { return m_Messages[index]; }

        /// <summary>
        /// Ignores the severity argument and joins every message; ArcObjects filters the messages
        /// by that severity.
        /// </summary>
        public string GetMessages(ref object severity) { return string.Join(Environment.NewLine, m_Messages); }
    }
}

namespace ESRI.ArcGIS.Geoprocessor
{
    public interface IGPProcess
    {
        string ToolName { get; }
    }

    /// <summary>Base of the stand-in's system tools.</summary>
    public abstract class GPTool : IGPProcess
    {
        public abstract string ToolName { get; }

        internal abstract void Run(bool overwriteOutput);

        /// <summary>A tool input: a feature class, a layer, or a path "workspace\name".</summary>
        internal static Table Input(object value)
        {
            if (value is IFeatureLayer layer) return (Table)layer.FeatureClass;
            if (value is Table table) return table;
            string path = Convert.ToString(value);
            return (Table)SqliteWorkspace.Open(System.IO.Path.GetDirectoryName(path)).OpenTable(System.IO.Path.GetFileName(path));
        }

        /// <summary>The workspace and name of an output path "workspace\name".</summary>
        internal static SqliteWorkspace Output(string path, bool overwriteOutput, out string name)
        {
            name = System.IO.Path.GetFileName(path);
            SqliteWorkspace workspace = SqliteWorkspace.Open(System.IO.Path.GetDirectoryName(path));
            if (!overwriteOutput && workspace.get_NameExists(esriDatasetType.esriDTTable, name)) throw new InvalidOperationException("输出已存在：" + path);
            return workspace;
        }
    }

    public class Geoprocessor
    {
        private readonly List<string> m_Messages = new List<string>();

        public bool OverwriteOutput { get; set; }
        public int MessageCount { get { return m_Messages.Count; } }

        public string GetMessage(int index) { return m_Messages[index]; }

        /// <summary>Runs a tool; a failure gives a failed result and its message.</summary>
        public object Execute(IGPProcess process, object trackCancel)
        {
            // Catches any tool failure and returns it as a failed result, whereas the ArcGIS
            // Geoprocessor throws when a tool fails; trackCancel is ignored, so a run cannot be
            // cancelled.
            try
            {
                m_Messages.Add("Executing: " + process.ToolName);
                ((GPTool)process).Run(OverwriteOutput);
                m_Messages.Add("Succeeded: " + process.ToolName);
                return new GeoProcessorResult { Status = esriJobStatus.esriJobSucceeded };
            }
            catch (Exception ex)
            {
                m_Messages.Add("Failed: " + process.ToolName + ": " + ex.Message);
                return new GeoProcessorResult { Status = esriJobStatus.esriJobFailed };
            }
        }
    }
}

namespace ESRI.ArcGIS.DataManagementTools
{
    using ESRI.ArcGIS.Geoprocessor;

    /// <summary>Repairs invalid polygons in place; delete_null "TRUE" deletes features without a shape.</summary>
    public class RepairGeometry : GPTool
    {
        public object in_features { get; set; }
        public object delete_null { get; set; }
        public override string ToolName { get { return "RepairGeometry_management"; } }

        internal override void Run(bool overwriteOutput)
        {
            Table table = Input(in_features);
            foreach (Row row in table.Read(null, null))
            {
                PolygonClass shape = row.Shape as PolygonClass;
                if (shape == null || shape.Geometry.IsEmpty)
                {
                    // Deletes only when delete_null reads TRUE, ignoring case, so an unset value
                    // keeps shapeless rows; the ArcGIS tool deletes them by default.
                    if (string.Equals(Convert.ToString(delete_null), "TRUE", StringComparison.OrdinalIgnoreCase)) row.Delete();
                }
                else if (!shape.Geometry.IsValid)
                {
                    row.Shape = new PolygonClass(shape.Geometry.Buffer(0), shape.SpatialReference);
                    row.Store();
                }
            }
        }
    }
}

namespace ESRI.ArcGIS.ConversionTools
{
    using ESRI.ArcGIS.Geoprocessor;

    /// <summary>Copies the rows of a table or feature class, without shapes, into a table of another workspace.</summary>
    public class TableToTable : GPTool
    {
        public object in_rows { get; set; }
        public object out_path { get; set; }
        public object out_name { get; set; }
        public override string ToolName { get { return "TableToTable_conversion"; } }

        internal override void Run(bool overwriteOutput)
        {
            Output(System.IO.Path.Combine(Convert.ToString(out_path), Convert.ToString(out_name)), overwriteOutput, out string name)
                .CopyTable(Input(in_rows), null, name, false);
        }
    }

    /// <summary>Copies a feature class, with its shapes, into a workspace under a new name.</summary>
    public class FeatureClassToFeatureClass : GPTool
    {
        public object in_features { get; set; }
        public object out_path { get; set; }
        public object out_name { get; set; }
        public override string ToolName { get { return "FeatureClassToFeatureClass_conversion"; } }

        internal override void Run(bool overwriteOutput)
        {
            Output(System.IO.Path.Combine(Convert.ToString(out_path), Convert.ToString(out_name)), overwriteOutput, out string name)
                .CopyTable(Input(in_features), null, name, true);
        }
    }
}

namespace ESRI.ArcGIS.AnalysisTools
{
    using ESRI.ArcGIS.Geoprocessor;

    /// <summary>Every piece of both inputs. in_features: the two inputs, as "first;second" paths or a sequence.</summary>
    public class Union : GPTool
    {
        public object in_features { get; set; }
        public object out_feature_class { get; set; }
        public override string ToolName { get { return "Union_analysis"; } }

        internal override void Run(bool overwriteOutput)
        {
            List<object> inputs = in_features is string paths ? paths.Split(';').Cast<object>().ToList() : ((System.Collections.IEnumerable)in_features).Cast<object>().ToList();
            // Reads only the first two inputs, from a semicolon list or a sequence; ArcGIS Union
            // overlays any number of inputs.
            Overlay.Run(Input(inputs[0]), Input(inputs[1]), Convert.ToString(out_feature_class), overwriteOutput, true, true);
        }
    }

    /// <summary>The pieces of the first input, split by the second.</summary>
    public class Identity : GPTool
    {
        public object in_features { get; set; }
        public object identity_features { get; set; }
        public object out_feature_class { get; set; }
        public override string ToolName { get { return "Identity_analysis"; } }

        internal override void Run(bool overwriteOutput)
        {
            Overlay.Run(Input(in_features), Input(identity_features), Convert.ToString(out_feature_class), overwriteOutput, false, true);
        }
    }

    /// <summary>Computed as Union: callers read only its FID fields.</summary>
    public class Update : GPTool
    {
        public object in_features { get; set; }
        public object update_features { get; set; }
        public object out_feature_class { get; set; }
        public override string ToolName { get { return "Update_analysis"; } }

        internal override void Run(bool overwriteOutput)
        {
            // Keeps the pieces of both inputs with both sets of fields; the ArcGIS Update tool
            // instead replaces the input's geometry and attributes with the update features where
            // they overlap.
            Overlay.Run(Input(in_features), Input(update_features), Convert.ToString(out_feature_class), overwriteOutput, true, true);
        }
    }

    /// <summary>The first input minus the second, with the first input's fields.</summary>
    public class Erase : GPTool
    {
        public object in_features { get; set; }
        public object erase_features { get; set; }
        public object out_feature_class { get; set; }
        public override string ToolName { get { return "Erase_analysis"; } }

        internal override void Run(bool overwriteOutput)
        {
            Overlay.Run(Input(in_features), Input(erase_features), Convert.ToString(out_feature_class), overwriteOutput, false, false);
        }
    }

    internal static class Overlay
    {
        /// <summary>
        /// Result polygons of this area or less, in map units, are dropped; ArcGIS overlays settle
        /// slivers by snapping within the XY tolerance rather than by a fixed area.
        /// </summary>
        private const double MinArea = 1e-6;

        /// <summary>
        /// Output fields: FID_first, the first's fields, FID_second, the second's fields (a taken name gets _1);
        /// the output's own SHAPE_Length and SHAPE_Area are the piece's. FID is -1 outside an input.
        /// </summary>
        internal static void Run(Table first, Table second, string outPath, bool overwriteOutput, bool keepSecondPieces, bool withSecondFields)
        {
            SqliteWorkspace workspace = GPTool.Output(outPath, overwriteOutput, out string name);
            List<Row> firstRows = first.Read(null, null);
            List<Row> secondRows = second.Read(null, null);

            List<IField> fields = new List<IField>();
            HashSet<string> taken = new HashSet<string>(new[] { "OBJECTID", "SHAPE", "SHAPE_Length", "SHAPE_Area" }, StringComparer.OrdinalIgnoreCase);
            List<int> firstMap = MapFields(first, withSecondFields, false, fields, taken);
            List<int> secondMap = withSecondFields ? MapFields(second, true, true, fields, taken) : new List<int>();
            Table output = workspace.CreateTable(name, fields, first.SpatialReferenceName ?? second.SpatialReferenceName, name);
            ISpatialReference spatialReference = new SpatialReference(output.SpatialReferenceName);

            STRtree<Row> secondIndex = Index(secondRows);
            Dictionary<Row, List<NetTopologySuite.Geometries.Geometry>> secondCovers = secondRows.ToDictionary(b => b, b => new List<NetTopologySuite.Geometries.Geometry>());
            List<Row> pieces = new List<Row>();
            foreach (Row a in firstRows)
            {
                NetTopologySuite.Geometries.Geometry shape = Shape(a);
                if (shape == null) continue;
                List<NetTopologySuite.Geometries.Geometry> covers = new List<NetTopologySuite.Geometries.Geometry>();
                // Only overlaps between the two inputs are cut, so features that overlap within
                // one input stay whole; ArcGIS Union also splits overlaps within a single input.
                foreach (Row b in secondIndex.Query(shape.EnvelopeInternal))
                {
                    NetTopologySuite.Geometries.Geometry part = Polygonal(shape.Intersection(Shape(b)));
                    if (part == null) continue;
                    covers.Add(Shape(b));
                    secondCovers[b].Add(shape);
                    if (withSecondFields) pieces.Add(Piece(output, spatialReference, part, a, firstMap, b, secondMap));
                }
                NetTopologySuite.Geometries.Geometry rest = Rest(shape, covers);
                if (rest != null) pieces.Add(Piece(output, spatialReference, rest, a, firstMap, null, secondMap));
            }
            if (keepSecondPieces)
            {
                foreach (Row b in secondRows)
                {
                    NetTopologySuite.Geometries.Geometry rest = Shape(b) == null ? null : Rest(Shape(b), secondCovers[b]);
                    if (rest != null) pieces.Add(Piece(output, spatialReference, rest, null, firstMap, b, secondMap));
                }
            }
            output.InsertAll(pieces, false);
        }

        /// <summary>Adds FID_&lt;class&gt; and the class's fields; returns, per added field, the source index (-1 for the FID).</summary>
        private static List<int> MapFields(Table table, bool withFid, bool withShapeMeasures, List<IField> fields, HashSet<string> taken)
        {
            List<int> map = new List<int>();
            if (withFid)
            {
                fields.Add(new FieldClass { Name = Unique("FID_" + table.Name, taken), Type = esriFieldType.esriFieldTypeInteger });
                map.Add(-1);
            }
            for (int i = 0; i < table.Fields.FieldCount; i++)
            {
                IField field = table.Fields.get_Field(i);
                if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry) continue;
                if (!withShapeMeasures && Table.IsShapeMeasure(field.Name)) continue;
                fields.Add(new FieldClass { Name = Unique(field.Name, taken), AliasName = field.AliasName, Type = field.Type });
                map.Add(i);
            }
            return map;
        }

        private static string Unique(string name, HashSet<string> taken)
        {
            string unique = name;
            for (int n = 1; taken.Contains(unique); n++) unique = name + "_" + n;
            taken.Add(unique);
            return unique;
        }

        private static Row Piece(Table output, ISpatialReference spatialReference, NetTopologySuite.Geometries.Geometry part, Row a, List<int> firstMap, Row b, List<int> secondMap)
        {
            Row piece = new Row(output);
            int index = output.FindField("SHAPE_Area") + 1;
            foreach (KeyValuePair<Row, List<int>> input in new[] { new KeyValuePair<Row, List<int>>(a, firstMap), new KeyValuePair<Row, List<int>>(b, secondMap) })
            {
                foreach (int source in input.Value)
                {
                    piece.Values[index++] = source == -1 ? (object)(input.Key == null ? -1 : input.Key.OID) : input.Key == null ? DBNull.Value : input.Key.Values[source];
                }
            }
            piece.Shape = new PolygonClass(part, spatialReference);
            return piece;
        }

        /// <summary>The part of a shape outside the shapes covering it, or null when none is left.</summary>
        private static NetTopologySuite.Geometries.Geometry Rest(NetTopologySuite.Geometries.Geometry shape, List<NetTopologySuite.Geometries.Geometry> covers)
        {
            return covers.Count == 0 ? shape : Polygonal(shape.Difference(NetTopologySuite.Operation.Union.CascadedPolygonUnion.Union(covers)));
        }

        private static NetTopologySuite.Geometries.Geometry Shape(Row row)
        {
            return (row.Shape as PolygonClass)?.Geometry;
        }

        private static STRtree<Row> Index(List<Row> rows)
        {
            STRtree<Row> index = new STRtree<Row>();
            foreach (Row row in rows.Where(r => Shape(r) != null)) index.Insert(Shape(row).EnvelopeInternal, row);
            return index;
        }

        /// <summary>The polygonal part of an overlay result, or null when it has no area.</summary>
        private static NetTopologySuite.Geometries.Geometry Polygonal(NetTopologySuite.Geometries.Geometry geometry)
        {
            List<Polygon> polygons = new List<Polygon>();
            for (int i = 0; i < geometry.NumGeometries; i++)
            {
                if (geometry.GetGeometryN(i) is Polygon polygon && polygon.Area > MinArea) polygons.Add(polygon);
            }
            if (polygons.Count == 0) return null;
            return polygons.Count == 1 ? (NetTopologySuite.Geometries.Geometry)polygons[0] : geometry.Factory.CreateMultiPolygon(polygons.ToArray());
        }
    }
}
