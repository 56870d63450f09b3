// Stand-in for the ArcObjects host (ESRI.ArcGIS.Geodatabase), not ArcGIS rebuilt: only the types and
// members QUALARA and GPHelper call. A workspace is one SQLite database, a table an SQLite table with
// OBJECTID INTEGER PRIMARY KEY; a feature class also has SHAPE (WKT), SHAPE_Length and SHAPE_Area.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldType
    {
        esriFieldTypeSmallInteger,
        esriFieldTypeInteger,
        esriFieldTypeSingle,
        esriFieldTypeDouble,
        esriFieldTypeString,
        esriFieldTypeDate,
        esriFieldTypeOID,
        esriFieldTypeGeometry
    }

    public enum esriDatasetType
    {
        esriDTFeatureClass,
        esriDTTable
    }

    public interface IField
    {
        string Name { get; }
        string AliasName { get; }
        esriFieldType Type { get; }
        bool Editable { get; }
    }

    public class FieldClass : IField
    {
        public string Name { get; set; }
        public string AliasName { get; set; }
        public esriFieldType Type { get; set; }
        public bool Editable { get; set; } = true;
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
        int FindField(string name);
    }

    internal class FieldsClass : IFields
    {
        internal readonly List<IField> List = new List<IField>();

        public int FieldCount { get { return List.Count; } }

        public IField get_Field(int index) { return List[index]; }

        public int FindField(string name)
        {
            return List.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface IQueryFilter
    {
        string WhereClause { get; set; }
        string SubFields { get; set; }
    }

    public class QueryFilterClass : IQueryFilter
    {
        public string WhereClause { get; set; }
        public string SubFields { get; set; }
    }

    public interface IName
    {
    }

    public interface IWorkspaceName : IName
    {
        string PathName { get; }
    }

    public class WorkspaceNameClass : IWorkspaceName
    {
        public string PathName { get; set; }
    }

    public interface IDatasetName : IName
    {
        string Name { get; set; }
        IWorkspaceName WorkspaceName { get; set; }
    }

    public interface ITableName : IDatasetName
    {
    }

    public class TableNameClass : ITableName
    {
        public string Name { get; set; }
        public IWorkspaceName WorkspaceName { get; set; }
    }

    public interface IDataset
    {
        string Name { get; }
        IName FullName { get; }
        IWorkspace Workspace { get; }
        void Delete();
    }

    public interface IEnumDataset
    {
        void Reset();
        IDataset Next();
    }

    public interface IRow
    {
        int OID { get; }
        IFields Fields { get; }
        object get_Value(int index);
        void set_Value(int index, object value);
        void Store();
        void Delete();
    }

    public interface IFeatureBuffer
    {
        IGeometry Shape { get; set; }
        IFields Fields { get; }
        object get_Value(int index);
        void set_Value(int index, object value);
    }

    public interface IFeature : IRow
    {
        IGeometry Shape { get; set; }
        IGeometry ShapeCopy { get; }
    }

    public interface ICursor
    {
        IRow NextRow();
        void UpdateRow(IRow row);
        void Flush();
    }

    public interface IFeatureCursor
    {
        IFeature NextFeature();
        void UpdateFeature(IFeature feature);
        object InsertFeature(IFeatureBuffer buffer);
        void Flush();
    }

    public interface IClass
    {
        IFields Fields { get; }
        int FindField(string name);
        string OIDFieldName { get; }
        void AddField(IField field);
    }

    public interface ITable : IClass
    {
        ICursor Search(IQueryFilter filter, bool recycling);
        ICursor Update(IQueryFilter filter, bool recycling);
        void DeleteSearchedRows(IQueryFilter filter);
    }

    public interface IFeatureClass : IClass
    {
        string AliasName { get; }
        string ShapeFieldName { get; }
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        IFeatureCursor Update(IQueryFilter filter, bool recycling);
        IFeatureCursor Insert(bool useBuffering);
        IFeatureBuffer CreateFeatureBuffer();
        int FeatureCount(IQueryFilter filter);
    }

    /// <summary>Declared for the callers' load-only switch; no class of this stand-in has such a mode.</summary>
    public interface IFeatureClassLoad
    {
        bool LoadOnlyMode { get; set; }
    }

    public interface IWorkspace
    {
        string PathName { get; }
        IEnumDataset get_Datasets(esriDatasetType type);
    }

    public interface IWorkspace2
    {
        bool get_NameExists(esriDatasetType type, string name);
    }

    public interface IFeatureWorkspace
    {
        ITable OpenTable(string name);
        IFeatureClass OpenFeatureClass(string name);
    }

    public interface IWorkspaceFactory
    {
        IWorkspaceName Create(string parentDirectory, string name, object connectionProperties, int hWnd);
        IWorkspace OpenFromFile(string fileName, int hWnd);
    }

    public interface IEnumFieldError
    {
    }

    public interface IFieldChecker
    {
        IWorkspace InputWorkspace { get; set; }
        IWorkspace ValidateWorkspace { get; set; }
        void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields);
    }

    /// <summary>Output fields are the input fields: SQLite takes every name the inputs have.</summary>
    public class FieldCheckerClass : IFieldChecker
    {
        public IWorkspace InputWorkspace { get; set; }
        public IWorkspace ValidateWorkspace { get; set; }

        /// <summary>
        /// This stub returns the given fields unchanged with a null error list. ArcObjects' field
        /// checker instead renames fields that are invalid for the validate workspace and reports
        /// them.
        /// </summary>
        public void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields)
        {
            error = null;
            fixedFields = fields;
        }
    }

    public interface IFeatureDataConverter
    {
        void ConvertTable(IDatasetName input, IQueryFilter filter, IDatasetName output, IFields fields, string configKeyword, int flushInterval, int parentHWnd);
    }

    /// <summary>Copies the rows of a table or feature class, without SHAPE, into a new table of the output workspace.</summary>
    public class FeatureDataConverterClass : IFeatureDataConverter
    {
        /// <summary>
        /// The fields, configKeyword and flushInterval arguments are ignored here, and the output
        /// gets source columns except SHAPE. ArcObjects' ConvertTable builds the output from the
        /// fields it is given.
        /// </summary>
        public void ConvertTable(IDatasetName input, IQueryFilter filter, IDatasetName output, IFields fields, string configKeyword, int flushInterval, int parentHWnd)
        {
            Table source = (Table)SqliteWorkspace.Open(input.WorkspaceName.PathName).OpenTable(input.Name);
            SqliteWorkspace.Open(output.WorkspaceName.PathName).CopyTable(source, filter, output.Name, false);
        }
    }

    public interface ITableSort
    {
        ITable Table { get; set; }
        IQueryFilter QueryFilter { get; set; }
        string Fields { get; set; }
        void set_Ascending(string field, bool ascending);
        void Sort(object trackCancel);
        ICursor Rows { get; }
    }

    public class TableSortClass : ITableSort
    {
        private readonly Dictionary<string, bool> m_Ascending = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public ITable Table { get; set; }
        public IQueryFilter QueryFilter { get; set; }
        public string Fields { get; set; }
        public ICursor Rows { get; private set; }

        public void set_Ascending(string field, bool ascending) { m_Ascending[field] = ascending; }

        public void Sort(object trackCancel)
        {
            string order = string.Join(",", Fields.Split(',').Select(f => f.Trim()).Select(f =>
                "[" + f + "]" + (m_Ascending.TryGetValue(f, out bool asc) && !asc ? " DESC" : "")));
            Rows = ((Table)Table).Query(QueryFilter, order);
        }
    }

    /// <summary>One SQLite database: a .gdb folder's one SQLite file, or an SQLite file itself.</summary>
    internal class SqliteWorkspace : IWorkspace, IWorkspace2, IFeatureWorkspace, IDataset
    {
        internal const string GdbFileName = "gdb.sqlite";
        internal const string MetaTable = "GDB_META";
        internal readonly string DbFile;

        internal SqliteWorkspace(string pathName, string dbFile)
        {
            PathName = pathName;
            DbFile = dbFile;
        }

        /// <summary>Opens the workspace a path names: a folder as a geodatabase, a file as SQLite.</summary>
        internal static SqliteWorkspace Open(string path)
        {
            path = System.IO.Path.GetFullPath(path);
            if (System.IO.Directory.Exists(path)) return new SqliteWorkspace(path, System.IO.Path.Combine(path, GdbFileName));
            if (System.IO.File.Exists(path)) return new SqliteWorkspace(path, path);
            throw new System.IO.FileNotFoundException("工作空间不存在：" + path);
        }

        public string PathName { get; }
        public string Name { get { return System.IO.Path.GetFileName(PathName); } }
        public IName FullName { get { return new WorkspaceNameClass { PathName = PathName }; } }
        public IWorkspace Workspace { get { return this; } }

        public void Delete() { throw new NotSupportedException("A workspace is not deleted through this stand-in."); }

        internal SQLiteConnection Connect()
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + DbFile + ";Synchronous=Off");
            connection.Open();
            return connection;
        }

        internal void Execute(string sql, params object[] values)
        {
            using (SQLiteConnection connection = Connect())
            {
                Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        internal static SQLiteCommand Command(SQLiteConnection connection, string sql, params object[] values)
        {
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            foreach (object value in values) command.Parameters.Add(new SQLiteParameter { Value = value ?? DBNull.Value });
            return command;
        }

        /// <summary>Names of the user tables (the metadata table left out), as SQLite holds them.</summary>
        internal List<string> TableNames()
        {
            List<string> names = new List<string>();
            using (SQLiteConnection connection = Connect())
            using (SQLiteDataReader reader = Command(connection, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name <> ? COLLATE NOCASE", MetaTable).ExecuteReader())
            {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            return names;
        }

        private string ExistingName(string name)
        {
            return TableNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumDataset get_Datasets(esriDatasetType type)
        {
            List<IDataset> datasets = TableNames().Select(n => (IDataset)new Table(this, n))
                .Where(t => type == esriDatasetType.esriDTTable || ((Table)t).ShapeIndex >= 0).ToList();
            return new EnumDataset(datasets);
        }

        public bool get_NameExists(esriDatasetType type, string name)
        {
            string existing = ExistingName(name);
            return existing != null && (type == esriDatasetType.esriDTTable || new Table(this, existing).ShapeIndex >= 0);
        }

        public ITable OpenTable(string name)
        {
            string existing = ExistingName(name);
            if (existing == null) throw new ArgumentException("表不存在：" + name + "（" + PathName + "）");
            return new Table(this, existing);
        }

        public IFeatureClass OpenFeatureClass(string name)
        {
            return (IFeatureClass)OpenTable(name);
        }

        /// <summary>Creates (replacing one of the same name) a table, or a feature class when a spatial reference is given.</summary>
        internal Table CreateTable(string name, IEnumerable<IField> fields, string spatialReference, string alias)
        {
            List<string> columns = new List<string> { "OBJECTID INTEGER PRIMARY KEY" };
            if (spatialReference != null) columns.AddRange(new[] { "SHAPE TEXT", "SHAPE_Length REAL", "SHAPE_Area REAL" });
            foreach (IField field in fields)
            {
                if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry) continue;
                if (spatialReference != null && (Table.IsShapeMeasure(field.Name) || string.Equals(field.Name, "SHAPE", StringComparison.OrdinalIgnoreCase))) continue;
                columns.Add("[" + field.Name + "] " + Table.DeclaredType(field.Type));
            }
            using (SQLiteConnection connection = Connect())
            {
                Command(connection, "DROP TABLE IF EXISTS [" + name + "]").ExecuteNonQuery();
                Command(connection, "CREATE TABLE [" + name + "] (" + string.Join(", ", columns) + ")").ExecuteNonQuery();
                Command(connection, "CREATE TABLE IF NOT EXISTS " + MetaTable + " (NAME TEXT PRIMARY KEY COLLATE NOCASE, SRNAME TEXT, ALIAS TEXT)").ExecuteNonQuery();
                Command(connection, "DELETE FROM " + MetaTable + " WHERE NAME = ?", name).ExecuteNonQuery();
                if (spatialReference != null)
                    Command(connection, "INSERT INTO " + MetaTable + " (NAME, SRNAME, ALIAS) VALUES (?, ?, ?)", name, spatialReference, alias ?? name).ExecuteNonQuery();
            }
            return new Table(this, name);
        }

        /// <summary>Copies a table or feature class (with its shapes or without) into this workspace under a new name.</summary>
        internal Table CopyTable(Table source, IQueryFilter filter, string name, bool withShape)
        {
            bool spatial = withShape && source.ShapeIndex >= 0;
            List<IField> fields = ((FieldsClass)source.Fields).List
                .Where(f => spatial || !string.Equals(f.Name, "SHAPE", StringComparison.OrdinalIgnoreCase)).ToList();
            Table target = CreateTable(name, fields, spatial ? source.SpatialReferenceName : null, source.AliasName);
            List<Row> rows = source.Read(filter?.WhereClause, null);
            foreach (Row row in rows) row.Move(target);
            target.InsertAll(rows, true);
            return target;
        }
    }

    internal class EnumDataset : IEnumDataset
    {
        private readonly List<IDataset> m_Datasets;
        private int m_Position;

        internal EnumDataset(List<IDataset> datasets) { m_Datasets = datasets; }

        public void Reset() { m_Position = 0; }

        public IDataset Next() { return m_Position < m_Datasets.Count ? m_Datasets[m_Position++] : null; }
    }

    /// <summary>An SQLite table; with a SHAPE column it is a feature class.</summary>
    internal class Table : ITable, IFeatureClass, IDataset
    {
        internal readonly SqliteWorkspace Ws;
        private readonly string m_Name;
        private FieldsClass m_Fields;
        internal string SpatialReferenceName;
        private string m_Alias;

        internal Table(SqliteWorkspace workspace, string name)
        {
            Ws = workspace;
            m_Name = name;
            LoadSchema();
        }

        internal int ShapeIndex { get { return m_Fields.FindField("SHAPE"); } }

        internal static bool IsShapeMeasure(string name)
        {
            return string.Equals(name, "SHAPE_Length", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "SHAPE_Area", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>SHAPE_Length or SHAPE_Area of a shape.</summary>
        private static object Measure(string name, NetTopologySuite.Geometries.Geometry shape)
        {
            return name.EndsWith("Area", StringComparison.OrdinalIgnoreCase) ? shape.Area : shape.Length;
        }

        internal static string DeclaredType(esriFieldType type)
        {
            switch (type)
            {
                case esriFieldType.esriFieldTypeSmallInteger: return "SMALLINT";
                case esriFieldType.esriFieldTypeInteger: return "INTEGER";
                case esriFieldType.esriFieldTypeSingle: return "FLOAT";
                case esriFieldType.esriFieldTypeDouble: return "REAL";
                case esriFieldType.esriFieldTypeDate: return "DATE";
                default: return "TEXT";
            }
        }

        private static esriFieldType FieldType(string declared)
        {
            string t = (declared ?? "").ToUpperInvariant();
            if (t.StartsWith("SMALLINT")) return esriFieldType.esriFieldTypeSmallInteger;
            if (t.StartsWith("INT")) return esriFieldType.esriFieldTypeInteger;
            if (t.StartsWith("REAL") || t.StartsWith("NUMERIC") || t.StartsWith("DOUBLE")) return esriFieldType.esriFieldTypeDouble;
            if (t.StartsWith("FLOAT")) return esriFieldType.esriFieldTypeSingle;
            if (t.StartsWith("DATE")) return esriFieldType.esriFieldTypeDate;
            return esriFieldType.esriFieldTypeString;
        }

        private void LoadSchema()
        {
            FieldsClass fields = new FieldsClass();
            using (SQLiteConnection connection = Ws.Connect())
            {
                using (SQLiteDataReader reader = SqliteWorkspace.Command(connection, "PRAGMA table_info([" + m_Name + "])").ExecuteReader())
                {
                    while (reader.Read()) fields.List.Add(new FieldClass { Name = reader.GetString(1), AliasName = reader.GetString(1), Type = FieldType(reader.IsDBNull(2) ? "" : reader.GetString(2)) });
                }
                bool spatial = fields.FindField("SHAPE") >= 0;
                foreach (FieldClass field in fields.List)
                {
                    if (string.Equals(field.Name, "OBJECTID", StringComparison.OrdinalIgnoreCase)) { field.Type = esriFieldType.esriFieldTypeOID; field.Editable = false; }
                    else if (spatial && string.Equals(field.Name, "SHAPE", StringComparison.OrdinalIgnoreCase)) field.Type = esriFieldType.esriFieldTypeGeometry;
                    else if (spatial && IsShapeMeasure(field.Name)) { field.Type = esriFieldType.esriFieldTypeDouble; field.Editable = false; }
                }
                if (spatial)
                {
                    using (SQLiteCommand command = SqliteWorkspace.Command(connection, "SELECT SRNAME, ALIAS FROM " + SqliteWorkspace.MetaTable + " WHERE NAME = ?", m_Name))
                    {
                        try
                        {
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    SpatialReferenceName = reader.IsDBNull(0) ? null : reader.GetString(0);
                                    m_Alias = reader.IsDBNull(1) ? null : reader.GetString(1);
                                }
                            }
                        }
                        catch (SQLiteException)
                        {
                            // No metadata table: the class has no known spatial reference.
                        }
                    }
                }
            }
            m_Fields = fields;
        }

        public string Name { get { return m_Name; } }
        public string AliasName { get { return string.IsNullOrEmpty(m_Alias) ? m_Name : m_Alias; } }
        public IName FullName { get { return new TableNameClass { Name = m_Name, WorkspaceName = (IWorkspaceName)Ws.FullName }; } }
        public IWorkspace Workspace { get { return Ws; } }
        public IFields Fields { get { return m_Fields; } }
        public string OIDFieldName { get { return "OBJECTID"; } }
        public string ShapeFieldName { get { return "SHAPE"; } }

        public int FindField(string name) { return m_Fields.FindField(name); }

        public void Delete()
        {
            Ws.Execute("DROP TABLE [" + m_Name + "]");
        }

        public void AddField(IField field)
        {
            if (FindField(field.Name) >= 0) throw new ArgumentException("字段已存在：" + field.Name);
            Ws.Execute("ALTER TABLE [" + m_Name + "] ADD COLUMN [" + field.Name + "] " + DeclaredType(field.Type));
            LoadSchema();
        }

        private static string Where(string whereClause)
        {
            return string.IsNullOrWhiteSpace(whereClause) ? "" : " WHERE " + whereClause;
        }

        /// <summary>Reads the rows meeting a where clause into memory, in the given order (OBJECTID when none).</summary>
        internal List<Row> Read(string whereClause, string orderBy)
        {
            List<Row> rows = new List<Row>();
            WKTReader wktReader = new WKTReader();
            ISpatialReference spatialReference = new Geometry.SpatialReference(SpatialReferenceName);
            int oidIndex = FindField("OBJECTID");
            using (SQLiteConnection connection = Ws.Connect())
            using (SQLiteDataReader reader = SqliteWorkspace.Command(connection, "SELECT * FROM [" + m_Name + "]" + Where(whereClause) + " ORDER BY " + (orderBy ?? "OBJECTID")).ExecuteReader())
            {
                while (reader.Read())
                {
                    Row row = new Row(this);
                    for (int i = 0; i < m_Fields.FieldCount; i++)
                    {
                        object value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                        if (i == ShapeIndex)
                            row.Values[i] = value is string wkt && wkt.Trim().Length > 0 ? new PolygonClass(wktReader.Read(wkt), spatialReference) : null;
                        else
                            row.Values[i] = ToFieldType(value, m_Fields.List[i].Type);
                    }
                    NetTopologySuite.Geometries.Geometry shape = (row.Shape as PolygonClass)?.Geometry;
                    for (int i = 0; shape != null && i < m_Fields.FieldCount; i++)
                    {
                        if (IsShapeMeasure(m_Fields.List[i].Name)) row.Values[i] = Measure(m_Fields.List[i].Name, shape);
                    }
                    row.OID = Convert.ToInt32(row.Values[oidIndex]);
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static object ToFieldType(object value, esriFieldType type)
        {
            if (value == DBNull.Value) return value;
            try
            {
                switch (type)
                {
                    case esriFieldType.esriFieldTypeOID:
                    case esriFieldType.esriFieldTypeInteger: return Convert.ToInt32(value);
                    case esriFieldType.esriFieldTypeSmallInteger: return Convert.ToInt16(value);
                    case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value);
                    case esriFieldType.esriFieldTypeSingle: return Convert.ToSingle(value);
                    case esriFieldType.esriFieldTypeDate: return Convert.ToDateTime(value);
                    default: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return value;
            }
        }

        internal Cursor Query(IQueryFilter filter, string orderBy)
        {
            return new Cursor(Read(filter?.WhereClause, orderBy));
        }

        ICursor ITable.Search(IQueryFilter filter, bool recycling) { return Query(filter, null); }

        /// <summary>
        /// Same as Search here: all matching rows are read into memory when the cursor opens, and
        /// each UpdateRow writes its row at once. An ArcObjects cursor instead fetches rows as it
        /// moves.
        /// </summary>
        ICursor ITable.Update(IQueryFilter filter, bool recycling) { return Query(filter, null); }

        /// <summary>
        /// SubFields and recycling are ignored, so every column is read and each row is a new
        /// object. ArcObjects fetches only SubFields and, with recycling true, reuses one feature
        /// object.
        /// </summary>
        public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return Query(filter, null); }

        public IFeatureCursor Update(IQueryFilter filter, bool recycling) { return Query(filter, null); }

        /// <summary>
        /// useBuffering is ignored. Each InsertFeature writes its row in its own transaction,
        /// whereas ArcObjects may buffer inserts until Flush.
        /// </summary>
        public IFeatureCursor Insert(bool useBuffering) { return new Cursor(new List<Row>()); }

        public IFeatureBuffer CreateFeatureBuffer() { return new Row(this); }

        public int FeatureCount(IQueryFilter filter)
        {
            using (SQLiteConnection connection = Ws.Connect())
            {
                return Convert.ToInt32(SqliteWorkspace.Command(connection, "SELECT COUNT(*) FROM [" + m_Name + "]" + Where(filter?.WhereClause)).ExecuteScalar());
            }
        }

        public void DeleteSearchedRows(IQueryFilter filter)
        {
            Ws.Execute("DELETE FROM [" + m_Name + "]" + Where(filter?.WhereClause));
        }

        internal void DeleteRow(int oid)
        {
            Ws.Execute("DELETE FROM [" + m_Name + "] WHERE OBJECTID = ?", oid);
        }

        /// <summary>The values a row stores: its shape as WKT with SHAPE_Length and SHAPE_Area taken from it.</summary>
        private List<KeyValuePair<string, object>> Columns(Row row, bool keepOID)
        {
            List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
            NetTopologySuite.Geometries.Geometry shape = (row.Shape as PolygonClass)?.Geometry;
            for (int i = 0; i < m_Fields.FieldCount; i++)
            {
                IField field = m_Fields.List[i];
                object value = row.Values[i];
                if (field.Type == esriFieldType.esriFieldTypeOID)
                {
                    if (!keepOID || row.OID <= 0) continue;
                    value = row.OID;
                }
                else if (field.Type == esriFieldType.esriFieldTypeGeometry) value = shape == null ? null : new WKTWriter().Write(shape);
                else if (ShapeIndex >= 0 && IsShapeMeasure(field.Name))
                    value = shape == null ? null : Measure(field.Name, shape);
                columns.Add(new KeyValuePair<string, object>(field.Name, value));
            }
            return columns;
        }

        internal void Store(Row row)
        {
            if (row.OID <= 0)
            {
                row.OID = InsertAll(new List<Row> { row }, false);
                return;
            }
            List<KeyValuePair<string, object>> columns = Columns(row, false);
            Ws.Execute("UPDATE [" + m_Name + "] SET " + string.Join(", ", columns.Select(c => "[" + c.Key + "] = ?")) + " WHERE OBJECTID = ?",
                columns.Select(c => c.Value).Concat(new object[] { row.OID }).ToArray());
        }

        /// <summary>Inserts rows in one transaction and returns the last new OBJECTID.</summary>
        internal int InsertAll(List<Row> rows, bool keepOID)
        {
            int oid = -1;
            using (SQLiteConnection connection = Ws.Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                foreach (Row row in rows)
                {
                    List<KeyValuePair<string, object>> columns = Columns(row, keepOID);
                    string sql = columns.Count == 0 ? "INSERT INTO [" + m_Name + "] DEFAULT VALUES"
                        : "INSERT INTO [" + m_Name + "] (" + string.Join(", ", columns.Select(c => "[" + c.Key + "]")) + ") VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";
                    SqliteWorkspace.Command(connection, sql, columns.Select(c => c.Value).ToArray()).ExecuteNonQuery();
                    oid = (int)connection.LastInsertRowId;
                }
                transaction.Commit();
            }
            return oid;
        }
    }

    /// <summary>A row, feature or feature buffer: its values in the order of its table's fields.</summary>
    internal class Row : IFeature, IFeatureBuffer
    {
        internal Table Owner;
        internal object[] Values;

        internal Row(Table owner)
        {
            Owner = owner;
            Values = Enumerable.Repeat((object)DBNull.Value, owner.Fields.FieldCount).ToArray();
            OID = -1;
        }

        public int OID { get; internal set; }
        public IFields Fields { get { return Owner.Fields; } }

        public object get_Value(int index) { return Values[index]; }

        public void set_Value(int index, object value) { Values[index] = value ?? DBNull.Value; }

        public IGeometry Shape
        {
            get { return Owner.ShapeIndex < 0 ? null : Values[Owner.ShapeIndex] as IGeometry; }
            set { Values[Owner.ShapeIndex] = value; }
        }

        public IGeometry ShapeCopy
        {
            get
            {
                PolygonClass shape = Shape as PolygonClass;
                return shape == null ? null : new PolygonClass(shape.Geometry.Copy(), shape.SpatialReference);
            }
        }

        public void Store() { Owner.Store(this); }

        public void Delete() { Owner.DeleteRow(OID); }

        /// <summary>Re-maps this row's values onto the same-named fields of another table.</summary>
        internal void Move(Table target)
        {
            object[] values = Enumerable.Repeat((object)DBNull.Value, target.Fields.FieldCount).ToArray();
            for (int i = 0; i < Values.Length; i++)
            {
                int index = target.FindField(Owner.Fields.get_Field(i).Name);
                if (index >= 0) values[index] = Values[i];
            }
            Owner = target;
            Values = values;
        }
    }

    internal class Cursor : ICursor, IFeatureCursor
    {
        private readonly List<Row> m_Rows;
        private int m_Position;

        internal Cursor(List<Row> rows) { m_Rows = rows; }

        public IRow NextRow() { return m_Position < m_Rows.Count ? m_Rows[m_Position++] : null; }

        public IFeature NextFeature() { return (IFeature)NextRow(); }

        public void UpdateRow(IRow row) { row.Store(); }

        public void UpdateFeature(IFeature feature) { feature.Store(); }

        public object InsertFeature(IFeatureBuffer buffer)
        {
            Row row = (Row)buffer;
            return row.Owner.InsertAll(new List<Row> { row }, false);
        }

        /// <summary>
        /// Does nothing here, because inserts and updates are already written. In ArcObjects, Flush
        /// writes buffered inserts.
        /// </summary>
        public void Flush() { }
    }
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
    using ESRI.ArcGIS.Geodatabase;

    /// <summary>A file geodatabase X.gdb is a folder holding one SQLite file.</summary>
    public class FileGDBWorkspaceFactoryClass : IWorkspaceFactory
    {
        public IWorkspaceName Create(string parentDirectory, string name, object connectionProperties, int hWnd)
        {
            string path = System.IO.Path.Combine(parentDirectory, name.EndsWith(".gdb", System.StringComparison.OrdinalIgnoreCase) ? name : name + ".gdb");
            // This stub only creates an empty folder, and the SQLite file appears on first
            // connection. ArcObjects writes a complete file geodatabase at this point.
            System.IO.Directory.CreateDirectory(path);
            return new WorkspaceNameClass { PathName = System.IO.Path.GetFullPath(path) };
        }

        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            if (!System.IO.Directory.Exists(fileName)) throw new System.IO.DirectoryNotFoundException("文件地理数据库不存在：" + fileName);
            return SqliteWorkspace.Open(fileName);
        }
    }

    /// <summary>Opens an SQLite file itself as a workspace.</summary>
    public class SqlWorkspaceFactoryClass : IWorkspaceFactory
    {
        public IWorkspaceName Create(string parentDirectory, string name, object connectionProperties, int hWnd)
        {
            string path = System.IO.Path.Combine(parentDirectory, name);
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, new byte[0]);
            return new WorkspaceNameClass { PathName = System.IO.Path.GetFullPath(path) };
        }

        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            if (!System.IO.File.Exists(fileName)) throw new System.IO.FileNotFoundException("SQLite文件不存在：" + fileName);
            return SqliteWorkspace.Open(fileName);
        }
    }
}
