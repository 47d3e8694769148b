/*
 * Describes the database schema that the rest of the program works from. A Datamodel holds Tables
 * and Views, each View or Table holds Columns, and each Column owns a Form that derives its editor
 * and label on demand. A column's declared database type drives everything else: setting it fills
 * in the matching SQL Server, SQLite, Oracle, CLR, DataTable, DbType and Edm types. Tables, views
 * and columns are found by name through case-insensitive caches, and narrower admin and non-admin
 * datamodels are built by filtering on access-scope strings. Tables get their standard columns
 * from CreateSharedColumns, and column lists or database names can be refreshed later from what
 * the database layer loads.
 */
using Newtonsoft.Json;
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Core.DataAccess.Model
{
    public class Datamodel
    {
        /// <summary>
        /// Caches of lookups keyed by the requested name, compared ignoring case. FindTable fills
        /// the first and FindView the second. Nothing in this class removes entries, so a name
        /// keeps returning the object first found for it.
        /// </summary>
        private Dictionary<string, Table> _cachedTables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, View> _cachedViews = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);

        public const int N_SHARED_COLS_PRIMARY = 16;
        public const int N_SHARED_COLS_PLAIN = 2;

        /// <summary>
        /// These are the TableCategory values that IsEntity and CreateSharedColumns switch on.
        /// RESULT_ENTITY is also compared against ClassInheritsFrom when building the admin and
        /// non-admin datamodels.
        /// </summary>
        public const string PRIMARY_ENTITY = "PrimaryEntity";
        public const string RESULT_ENTITY = "ResultEntity";
        public const string RAW = "Raw";
        public const string BASIC_ENTITY = "BasicEntity";
        public const string ASSOCIATED = "Associated";
        public const string PROJECT_MULTI = "Multi";
        public const string PROJECT_SINGLE = "Single";
        
        public List<Table> Tables { get; set; } = new List<Table>();
        public List<View> Views { get; set; } = new List<View>();

        /// <summary>
        /// Newtonsoft.Json skips JsonIgnore properties, so only Tables and Views travel in a
        /// serialized Datamodel.
        /// </summary>
        [JsonIgnore]
        public string DataAccess { get; set; } = "DP";
        [JsonIgnore]
        public List<Sequence> Sequences { get; set; } = new List<Sequence>();

        #region Lookup

        public View FindView(string name)
        {
            // The cache is consulted first. A name found in neither list throws before anything is
            // cached, so a later call searches again.
            if (!_cachedViews.TryGetValue(name, out var view))
            {
                // Views are searched before tables, which is possible because Table derives from
                // View. Matching is against Name, which includes any AppPrefix, ignoring case.
                // SingleOrDefault throws if two entries in one list share a name.
                view = Views.SingleOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (view == null)
                {
                    view = Tables.SingleOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                }
                if (view == null)
                {
                    throw new UserMessageException("Could not find view: " + name, "");
                }
                _cachedViews.Add(name, view);
            }
            return view;
        }

        public Table FindTable(string name)
        {
            // Searches only Tables, so a plain view's name throws here even though FindView would
            // return it.
            if (!_cachedTables.TryGetValue(name, out var table))
            {
                table = Tables.SingleOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (table == null)
                {
                    throw new UserMessageException("Could not find table: " + name, "");
                }
                _cachedTables.Add(name, table);
            }
            return table;
        }

        #endregion

        #region Admin / NonAdmin datamodels

        /// <summary>
        /// GetNonAdminDatamodel looks for these as substrings of a scope string. The default scope
        /// "Admin" contains none of them.
        /// </summary>
        private static List<string> _allowedAccessScopes = new List<string> { "All", "Department", "Project", "Custom" };

        /// <summary>
        /// Returns a datamodel consisting of what an Admin is allowed to see.
        /// </summary>
        public Datamodel GetAdminDatamodel()
        {
            // Builds a new Datamodel whose new lists hold the same Table and View objects, so a
            // change to an item shows in both models. DataAccess and Sequences take their
            // defaults. A table qualifies if either scope is set and does not contain "None" as a
            // substring, or if it inherits from ResultEntity whatever its scopes. A view needs a
            // read scope without "None". Example: default "Admin"/"Admin" scopes pass,
            // "None"/"None" does not.
            return new Datamodel
            {
                Tables = Tables.Where(x => (x.ReadAccessScope != null && !x.ReadAccessScope.Contains("None")) || (x.WriteAccessScope != null && !x.WriteAccessScope.Contains("None")) || x.ClassInheritsFrom == RESULT_ENTITY).ToList(),
                Views = Views.Where(x => x.ReadAccessScope != null && !x.ReadAccessScope.Contains("None")).ToList()
            };
        }

        /// <summary>
        /// Returns a datamodel consisting of what a non admin is allowed to see.
        /// </summary>
        public Datamodel GetNonAdminDatamodel()
        {
            // Same shape as the admin model, but a scope passes only when it contains an entry of
            // _allowedAccessScopes as a substring. For example, "Project" or "DepartmentRead"
            // pass, while the default "Admin" fails. ResultEntity tables pass regardless.
            return new Datamodel
            {
                Tables = Tables.Where(x => _allowedAccessScopes.Any(a => x.ReadAccessScope != null && x.ReadAccessScope.Contains(a)) || _allowedAccessScopes.Any(a => x.WriteAccessScope != null && x.WriteAccessScope.Contains(a)) || x.ClassInheritsFrom == RESULT_ENTITY).ToList(),
                Views = Views.Where(x => _allowedAccessScopes.Any(a => x.ReadAccessScope != null && x.ReadAccessScope.Contains(a))).ToList()
            };
        }

        #endregion

        #region Datamodel Updaters

        /// <summary>
        /// Replaces the columns of all views with those of the 'loadedViews'.
        /// If a new view is discovered it is ignored.
        /// This is needed in the case the databse layer is adding
        /// columns after the server has been started.
        /// </summary>
        public void UpdateViewColumns(List<View> loadedViews)
        {
            // Views are matched by FullName with an exact, case-sensitive comparison. The matched
            // view then takes the loaded Columns list object itself, not a copy.
            foreach (var view in loadedViews)
            {
                var match = Views.FirstOrDefault(v => v.FullName == view.FullName);

                if (match != null)
                {
                    match.Columns = view.Columns;
                }
            }
        }

        /// <summary>
        /// Updates the database names of the columns of all tables with the 'loadedTables'.
        /// If a new table is discovered it is ignored.
        /// </summary>
        public void UpdateTableColumns(List<Table> loadedTables)
        {
            // Unlike UpdateViewColumns, this keeps the model's column objects and list and
            // overwrites only DBName.
            foreach (var table in loadedTables)
            {
                var match = Tables.FirstOrDefault(v => v.FullName == table.FullName);

                if (match != null)
                {
                    foreach (var column in match.Columns)
                    {
                        // Columns pair up on NameLC, so a database "SampleId" matches a model
                        // "SampleID" and DBName takes the database spelling. Model columns missing
                        // from the loaded table keep their previous DBName. Loaded columns missing
                        // from the model are ignored.
                        var matchcolumn = table.Columns.FirstOrDefault(c => c.NameLC == column.NameLC);
                        if (matchcolumn != null)
                        {
                            column.DBName = matchcolumn.Name;
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Holds presentation hints for one column. It keeps a reference to the column and reads it
        /// on every Editor or IsRequired call, so these follow later changes to the column's type
        /// or nullability.
        /// </summary>
        public class Form
        {
            private Column _column;
            private string _label;

            public Form(Column column)
            {
                _column = column;
            }

            public string Editor
            {
                get
                {
                    // Checks run in order and the first match wins; HTML comes first because its
                    // ClrType is also string. A string column with no Size and no foreign key gets
                    // a textarea. One with a Size, such as VARCHAR(30) or NVARCHAR(MAX), falls
                    // through to "text". JSON and CLOB get Size "MAX" from SetTypes, so they end
                    // as "text" too, as do DateTime and decimal columns.
                    if (_column.Type.Equals("HTML", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return "rte";
                    }
                    else if (_column.ClrType.Equals("string", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(_column.ForeignKeyTo) && string.IsNullOrEmpty(_column.Size))
                    {
                        return "textarea";
                    }
                    else if (_column.ClrType.Equals("string", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(_column.ForeignKeyTo))
                    {
                        return "foreign-key";
                    }
                    else if (_column.ClrType.Equals("bool", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return "checkbox";
                    }
                    else if (_column.ClrType.Equals("int", StringComparison.InvariantCultureIgnoreCase) || _column.ClrType.Equals("long", StringComparison.InvariantCultureIgnoreCase) || _column.ClrType.Equals("double", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return "number";
                    }
                    else
                    {
                        return "text";
                    }
                }
            }

            public string Label
            {
                get
                {
                    // The label is derived from Name on first read and then kept, unless a
                    // non-empty value was assigned through the setter. Assigning null or an empty
                    // string makes the next read derive it again.
                    if (string.IsNullOrEmpty(_label))
                    {
                        _label = _column.Name;

                        // "ID" alone is left as is. Otherwise a trailing "ID" is dropped and a
                        // space goes before each capital that does not start a word:
                        // "DepartmentID" gives "Department", "CreatedBy" gives "Created By",
                        // "ExternalURI" gives "External U R I".
                        if (_label != "ID")
                        {
                            if (_label.EndsWith("ID", StringComparison.Ordinal))
                            {
                                _label = _label.Substring(0, _label.Length - 2);
                            }

                            // Space between camel case
                            _label = Regex.Replace(_label, @"(\B[A-Z])", @" $1");
                        }
                    }
                    return _label;
                }
                set
                {
                    _label = value;
                }
            }

            public string DocLink { get; set; }

            /// <summary>
            /// Editor decides the checkbox case, so any column with ClrType bool is optional. Every
            /// other column is required exactly when AllowNull is false.
            /// </summary>
            public bool IsRequired
            {
                get
                {
                    // checkboxes can't be 'required'
                    // no need for null's since unchecked == ""
                    return !Editor.Equals("checkbox", StringComparison.InvariantCultureIgnoreCase) && !_column.AllowNull;
                }
            }

            /// <summary>
            /// Free text set by callers; CreateSharedColumns sets "editor:select" on the Status
            /// column.
            /// </summary>
            public string Options { get; set; }
        }

        /// <summary>
        /// Describes one column. Assigning Type recomputes the provider-specific, CLR and Edm types
        /// below, so those are only meaningful after Type is set.
        /// </summary>
        public class Column
        {
            /// <summary>
            /// Captures what sits between the first "(" after a word-only name and a closing ")" at
            /// the very end. For example, "VARCHAR(30)" yields "30" and "DECIMAL(18,4)" yields
            /// "18,4".
            /// </summary>
            private static Regex reSize = new Regex(@"^\w+\((.*)\)$");

            [JsonIgnore]
            public Table Table { get; set; }

            public string Size { get; set; }
            
            [JsonIgnore]
            public bool IsPrimaryKey { get; set; }

            /// <summary>
            /// Empty for string and byte[], which are reference types in C#. Other types get "?"
            /// only when AllowNull is true, so a nullable INT gives "?" and a NOT NULL INT gives
            /// "".
            /// </summary>
            [JsonIgnore]
            public string NullableOperator => ClrType == "string" || ClrType == "byte[]" ? "" : AllowNull ? "?" : "";           

            /// <summary>
            /// If true, nulls are allowed in db.
            /// False if NOT_NULL
            /// </summary>
            [JsonIgnore]
            public bool AllowNull { get; set; }

            /// <summary>
            /// Yields the SQL fragment "NOT NULL" for columns that reject nulls and an empty string
            /// otherwise; ToString includes it.
            /// </summary>
            [JsonIgnore]
            public string AllowNullString => AllowNull ? "" : "NOT NULL";

            [JsonIgnore]
            public bool IsMasterID { get; set; }
            [JsonIgnore]
            public bool CreateIndex { get; set; }
            /// <summary>
            /// To be used, for example, on the 'Species' table.
            /// This creates a column that represents who is allowed to view/modify
            /// which Species.
            /// 
            /// This is useful in the case we enter legacy data, for which there is not
            /// any UserProject/UserDepartment data.
            /// </summary>
            [JsonIgnore]
            public bool AdditionalOwner { get; set; }
            /// <summary>
            /// Support for upgrading the db schema 
            /// </summary>
            [JsonIgnore]
            public string UpgradeDefaultValue { get; set; }

            private string _nameLC;
            [JsonIgnore]
            public string NameLC
            {
                get
                {
                    // Computed from Name on first read and kept, so a later change to Name is not
                    // reflected here.
                    if (string.IsNullOrEmpty(_nameLC))
                    {
                        _nameLC = Name.ToLowerInvariant();
                    }
                    return _nameLC;
                }
            }

            private string _nameLCF;
            [JsonIgnore]
            public string NameLCF
            {
                get
                {
                    // Like NameLC, this is the result of ToLowerFirst on Name, cached on first
                    // read.
                    if (string.IsNullOrEmpty(_nameLCF))
                    {
                        _nameLCF = Name.ToLowerFirst();
                    }
                    return _nameLCF;
                }
            }

            [JsonIgnore]
            public bool RequireAuditEvent { get; set; }

            /// <summary>
            /// Starts equal to Name in the constructors; UpdateTableColumns overwrites it with the
            /// spelling the database layer reports.
            /// </summary>
            [JsonIgnore]
            public string DBName { get; internal set; }

            public bool IsAlwaysVisible { get; set; }

            [JsonIgnore]
            public string SqliteType { get; private set; }
            [JsonIgnore]
            public string SqlServerType { get; private set; }

            #region Type switcher

            public string Name { get; set; }

            [JsonProperty("dbType")]
            public string Type {
                get
                {
                    return _type;
                }
                set
                {
                    // A null or empty value is ignored, which leaves the previous type, Size and
                    // derived types unchanged.
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }
                    // Example: "nvarchar(850)" becomes "NVARCHAR(850)", the "(" sits at index 8,
                    // Size becomes "850" and Type becomes "NVARCHAR". A type without parentheses
                    // leaves Size untouched, and one with "(" at index 0 or 1 is kept whole.
                    _type = value.ToUpperInvariant();
                    var idx = _type.IndexOf('(');
                    if (idx > 1)
                    {
                        var type = _type.Substring(0, idx);
                        var m = reSize.Match(_type);
                        if (m.Success)
                        {
                            Size = m.Groups[1].Value;
                        }
                        _type = type;
                    }
                    // Every accepted assignment recomputes all derived types, and for JSON, HTML,
                    // CLOB and BLOB also forces Size to "MAX".
                    SetTypes();
                }
            }
            private string _type;

            /// <summary>
            /// Serialized under "type", while Type is serialized under "dbType".
            /// </summary>
            [JsonProperty("type")]
            public string ClrType { get; private set; }

            [JsonIgnore]
            public string EdmType { get; private set; }

            [JsonIgnore]
            public string OracleType { get; private set; }
      
            [JsonIgnore]
            public System.Type DataTableType { get; private set; }

            [JsonIgnore]
            public System.Data.DbType DbType { get; private set; }

            /// <summary>
            /// Compares the bare type, so this is true for VARCHAR and NVARCHAR of any size but
            /// false for CHAR, JSON, HTML and CLOB, even though their ClrType is string.
            /// </summary>
            [JsonIgnore]
            public bool IsStringType => Type == "VARCHAR" || Type == "NVARCHAR";

            private void SetTypes()
            {
                // Every derived type first becomes the bare Type, with a string DataTable type and
                // AnsiString DbType, and the switch then overrides known types. An unknown type
                // such as "UNIQUEIDENTIFIER" therefore keeps that name as its ClrType and provider
                // types. SqlServerType never carries the size, which stays in Size.
                SqlServerType = Type;
                SqliteType = Type;
                OracleType = Type;
                ClrType = Type;
                DataTableType = typeof(string);
                DbType = System.Data.DbType.AnsiString;

                switch (Type)
                {
                    // JSON, HTML and CLOB are all stored as unlimited Unicode text; Size becomes
                    // "MAX" whatever the declaration held.
                    case "JSON":
                    case "HTML":
                    case "CLOB":
                        SqlServerType = "NVARCHAR";
                        Size = "MAX";
                        SqliteType = "NVARCHAR";
                        OracleType = "NCLOB";
                        ClrType = "string";
                        DbType = System.Data.DbType.String;
                        break;
                    case "BLOB":
                        SqlServerType = "VARBINARY";
                        Size = "MAX";
                        SqliteType = "VARBINARY";
                        OracleType = "BLOB";
                        ClrType = "byte[]";
                        DataTableType = typeof(byte[]);
                        DbType = System.Data.DbType.Binary;
                        break;
                    // SQLite gets INTEGER for both INT and BIGINT, while SQL Server keeps the
                    // declared name. SetSqliteType maps INTEGER back to INT.
                    case "INT":
                        SqliteType = "INTEGER";
                        OracleType = "NUMBER(10,0)";
                        ClrType = "int";
                        DataTableType = typeof(int);
                        DbType = System.Data.DbType.Int32;
                        break;
                    case "BIGINT":
                        SqliteType = "INTEGER";
                        OracleType = "NUMBER(20,0)";
                        ClrType = "long";
                        DataTableType = typeof(long);
                        DbType = System.Data.DbType.Int64;
                        break;
                    // All three date types share the Oracle DATE type and the CLR DateTime; SQLite
                    // and SQL Server keep the declared name.
                    case "DATE":
                    case "DATETIME":
                    case "DATETIME2":
                        OracleType = "DATE";
                        ClrType = "DateTime";
                        DataTableType = typeof(DateTime);
                        DbType = System.Data.DbType.DateTime;
                        break;
                    // The Oracle type and DbType depend on Size, so Size must be set before this
                    // runs, as the Type setter does. VARCHAR(MAX) gives CLOB and AnsiString, while
                    // VARCHAR(30) gives VARCHAR2 and AnsiStringFixedLength.
                    case "VARCHAR":
                        OracleType = Size == "MAX" ? "CLOB" : "VARCHAR2";
                        ClrType = "string";
                        DbType = Size == "MAX" ? System.Data.DbType.AnsiString : System.Data.DbType.AnsiStringFixedLength;
                        break;
                    case "NVARCHAR":
                        OracleType = Size == "MAX" ? "NCLOB" : "NVARCHAR2";
                        ClrType = "string";
                        DbType = Size == "MAX" ? System.Data.DbType.String : System.Data.DbType.StringFixedLength;
                        break;
                    // CHAR changes only ClrType and DbType; the SQL Server, SQLite and Oracle
                    // types stay "CHAR".
                    case "CHAR":
                        ClrType = "string";
                        DbType = System.Data.DbType.AnsiStringFixedLength;
                        break;
                    case "BIT":
                        OracleType = "NUMBER(1,0)";
                        ClrType = "bool";
                        DataTableType = typeof(bool);
                        DbType = System.Data.DbType.Boolean;
                        break;
                    case "DECIMAL":
                        // The Oracle precision is fixed at 18,4 whatever Size the declaration
                        // carried.
                        OracleType = "NUMBER(18,4)";
                        ClrType = "decimal";
                        DataTableType = typeof(decimal);
                        DbType = System.Data.DbType.Decimal;
                        break;
                    case "FLOAT":
                        OracleType = "DOUBLE PRECISION";
                        ClrType = "double";
                        DataTableType = typeof(double);
                        DbType = System.Data.DbType.Double;
                        break;
                }

                SetEdmType();
            }

            /// <summary>
            /// Builds an OData-style "Edm." name from ClrType, so it must run after ClrType is
            /// final, which is why SetTypes calls it last. DateTime maps to DateTimeOffset. Types
            /// not listed (string, decimal, double or an unknown type name) are appended after
            /// ToUpperFirst.
            /// </summary>
            private void SetEdmType()
            {
                var type = "Edm.";

                switch (ClrType)
                {
                    case "bool":
                        type += "Boolean";
                        break;
                    case "int":
                        type += "Int32";
                        break;
                    case "long":
                        type += "Int64";
                        break;
                    case "byte[]":
                        type += "Binary";
                        break;
                    case "DateTime":
                        type += "DateTimeOffset";
                        break;
                    default:
                        type += ClrType.ToUpperFirst();
                        break;
                }
                EdmType = type;
            }

            public void SetSqliteType(string type)
            {
                // This bypasses the Type setter, so the value is not upper-cased or split on "(",
                // and Size is left alone. INTEGER becomes INT so that SetTypes yields int, Int32
                // and SQLite INTEGER again. SetTypes also reassigns SqliteType from the resulting
                // Type.
                SqliteType = type;
                _type = type;

                switch (SqliteType)
                {
                    case "INTEGER":
                        _type = "INT";
                        break;
                }

                SetTypes();
            }

            public void SetSqlServerType(string type)
            {
                // The given name is stored unchanged as Type. The derived types follow from it
                // only if it matches a case in SetTypes; otherwise all of them equal the given
                // name.
                SqlServerType = type;
                _type = type;
                SetTypes();
            }

            public void SetOracleType(string type)
            {
                // As with SetSqlServerType, the name is stored unchanged as Type and SetTypes
                // derives every other type from it.
                OracleType = type;
                _type = type;
                SetTypes();
            }

            #endregion

            /// <summary>
            /// Every constructor chains to this one, so each Column starts with a Form bound to
            /// itself.
            /// </summary>
            public Column()
            {
                if (Form == null)
                {
                    Form = new Form(this);
                }
            }

            public Column(string name, string type, bool allowNull, bool isPrimaryKey)
                : this()
            {
                // Type is assigned last so that Size and the derived types come from parsing the
                // type string. DBName starts as the logical name until UpdateTableColumns replaces
                // it.
                Name = name;
                DBName = name;
                IsPrimaryKey = isPrimaryKey;
                AllowNull = allowNull;
                Type = type;
            }

            public Column(Table table, string name, string type, bool allowNull, bool isShared, bool isPrimaryKey, string foreignKeyTo = null, bool isAlwaysVisible = false)
                : this(name, type, allowNull, isPrimaryKey)
            {
                // These are set after the chained constructor has already parsed the type.
                Table = table;
                IsShared = isShared;
                ForeignKeyTo = foreignKeyTo;
                IsAlwaysVisible = isAlwaysVisible;
            }

            public Form Form { get; set; }

            /// <summary>
            /// Example: the shared entity ID column prints as "ID [VARCHAR 30 NOT NULL PRIMARY]".
            /// </summary>
            public override string ToString() => $"{Name} [{Type} {Size} {AllowNullString} {(IsPrimaryKey ? "PRIMARY" : "")}]";

            public string ForeignKeyTo { get; set; }

            /// <summary>
            /// Only 'shared' columns can be updated by '...Audit(int stepID,string newValue)' methods.
            /// </summary>
            public bool IsShared { get; set; }

            /// <summary>
            /// Default value of the column as a string of T-SQL
            /// </summary>
            public string DefaultValue { get; set; }

            public string Description { get; set; }
        }

        /// <summary>
        /// A View with entity metadata. The name passed to the constructor is the base name, which
        /// is prefixed once AppPrefix is set.
        /// </summary>
        public class Table : View
        {
            /// <summary>
            /// Prevent users from adding multiple times the same value
            /// for this column to the database.
            /// 
            /// An extra check will be performed before call SaveChages, if the
            /// the constraint failed an ExceptionUserMessage will be thrown.
            /// 
            /// Only applies to 'Name' column.
            /// </summary>
            public bool AllowDuplicateNames { get; set; }

            public List<string> FormOrder { get; set; } = new List<string>();

            public string TableCategory { get; set; }

            public string Description { get; set; }

            public string Label { get; set; }

            /// <summary>
            /// BASIC_ENTITY counts too, so basic entities get a VARCHAR(30) ID in
            /// CreateSharedColumns even though they skip the Status and Name block.
            /// </summary>
            public bool IsEntity => TableCategory == PRIMARY_ENTITY || TableCategory == RESULT_ENTITY || TableCategory == BASIC_ENTITY;

            /// <summary>
            /// Per-table column lookups keyed by the requested name ignoring case; FindColumn fills
            /// it.
            /// </summary>
            private readonly Dictionary<string, Column> _cachedColumns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

            public Table(string name)
            {
                Name = name;
                // Type.GetType with a namespace-qualified name searches only the calling assembly
                // and the core library, and returns null when no type matches the base name.
                CSType = System.Type.GetType("Oblatec.Core.DataAccess." + name);
            }

            [JsonIgnore]
            public bool IsRaw { get; set; }

            /// <summary>
            /// Default wether this table should be added to the central entity
            /// index or not.
            /// 
            /// 'Primary tables' are both added, and 'Result tables' are not.
            /// </summary>
            [JsonIgnore]
            public bool IsInEntityIndex { get; set; }

            [JsonIgnore]
            public System.Type CSType { get; set; }

            [JsonIgnore]
            public string ClassInheritsFrom { get; set; }
            [JsonIgnore]
            public string IDPrefix { get; set; }
            [JsonIgnore]
            public int IDMinDigits { get; set; } = 4;

            [JsonIgnore]
            public bool DoAudit { get; set; }

            /// <summary>
            /// Set to false to prevent updates on what's usually 
            /// an updateble table.
            /// 
            /// Example, this is false on 'Report' because reports are 
            /// immutable once the have been submitted.
            /// </summary>
            [JsonIgnore]
            public bool IsUpdateable { get; set; }

            /// <summary>
            /// Example: a table named "Sample" uses the sequence "SampleID". Since Name carries any
            /// AppPrefix, the prefix is part of the sequence name too.
            /// </summary>
            [JsonIgnore]
            public string SequenceID => Name + "ID";

            /// <summary>
            /// True for any non-empty prefix other than "Manual" in any casing; a null or empty
            /// prefix means no generated sequence.
            /// </summary>
            [JsonIgnore]
            public bool IDIsGeneratedSequence => !string.IsNullOrEmpty(IDPrefix) && !IDPrefix.Equals("Manual", StringComparison.InvariantCultureIgnoreCase);

            public Column FindColumn(string name)
            {
                if (!_cachedColumns.TryGetValue(name, out var col))
                {
                    // Matches on NameLC ignoring case and stores the result even when it is null,
                    // so each name is searched in Columns once per table and later calls return
                    // the stored result. SingleOrDefault throws if two columns share a name.
                    col = Columns.SingleOrDefault(c => c.NameLC.Equals(name, StringComparison.OrdinalIgnoreCase));
                    _cachedColumns.Add(name, col);
                }
                return col;
            }

            public bool HasColumn(string name)
            {
                // Relies on FindColumn returning null, rather than throwing, for an unknown name.
                return FindColumn(name) != null;
            }

            /// <summary>
            /// With this default, a table passes the admin filter and fails the non-admin filter on
            /// write scope.
            /// </summary>
            [JsonIgnore]
            public string WriteAccessScope { get; set; } = "Admin";
            [JsonIgnore]
            public string ProjectAssocation { get; set; } = string.Empty;

            [JsonIgnore]
            public string[] Status { get; set; } = new[] { "Initial", "InProgress", "Completed" };

            /// <summary>
            /// Create the columns shared by all classes.
            /// Let's 'Primary' Entities do extra work (.InsertUpdate(Save)Primary method)
            /// by copying data to the index table.
            /// </summary>
            public void CreateSharedColumns()
            {
                // Appends to Columns without checking its contents, so this should run once per
                // table, after IsRaw, TableCategory and IsUpdateable are set, since these decide
                // which columns are added. Raw tables get none.
                if (IsRaw)
                {
                    return;
                }

                // The primary key column
                if (IsEntity)
                {
                    // Entities get string IDs; every other table gets a BIGINT key.
                    Columns.Add(new Column(this, "ID", "VARCHAR(30)", false, true, true, isAlwaysVisible: true));
                }
                else
                {
                    Columns.Add(new Column(this, "ID", "BIGINT", false, true, true, isAlwaysVisible: true));
                }

                // Each NOT NULL shared column carries an UpgradeDefaultValue written as a SQL
                // literal, with quotes for dates and text.
                Columns.Add(new Column(this, "SortIndex", "INT", false, true, false, isAlwaysVisible: true) { UpgradeDefaultValue = "0" });

                Columns.Add(new Column(this, "CreatedDate", "DATE", false, true, false, isAlwaysVisible: true) { UpgradeDefaultValue = "'01-01-1900'" });
                Columns.Add(new Column(this, "CreatedUtc", "DATETIME2", false, true, false, isAlwaysVisible: true) { UpgradeDefaultValue = "'01-01-1900'" });
                // CreatedBy, ModifiedBy and UserID point at the User table through ForeignKeyTo,
                // so Form.Editor gives them "foreign-key".
                Columns.Add(new Column(this, "CreatedBy", "VARCHAR(30)", false, true, false, "User", isAlwaysVisible: true) { UpgradeDefaultValue = "'[N/A]'" });

                // A table that is not updatable keeps the five columns above. An updatable
                // non-entity table ends with nine: ID, SortIndex, three Created and four
                // Version/Modified columns.
                if (IsUpdateable)
                {
                    var c = new Column(this, "Version", "INT", false, true, false, isAlwaysVisible: true);
                    c.UpgradeDefaultValue = "0";
                    Columns.Add(c);

                    Columns.Add(new Column(this, "ModifiedDate", "DATE", false, true, false, isAlwaysVisible: true) { UpgradeDefaultValue = "'01-01-1900'" });
                    Columns.Add(new Column(this, "ModifiedUtc", "DATETIME2", false, true, false, isAlwaysVisible: true) { UpgradeDefaultValue = "'01-01-1900'" });
                    Columns.Add(new Column(this, "ModifiedBy", "VARCHAR(30)", false, true, false, "User", isAlwaysVisible: true) { UpgradeDefaultValue = "'[N/A]'" });
                }

                if(TableCategory == PRIMARY_ENTITY || TableCategory == RESULT_ENTITY)
                {
                    var s = new Column(this, "Status", "VARCHAR(30)", false, true, false, isAlwaysVisible: true);
                    // Status is indexed, and its form gets a select editor through Options.
                    s.CreateIndex = true; s.Form.Options = "editor:select";
                    Columns.Add(s);
                    
                    if (TableCategory == PRIMARY_ENTITY)
                    {
                        // DisplayID is added only for primary entities and, unlike the other
                        // columns in this block, allows nulls.
                        Columns.Add(new Column(this, "DisplayID", "VARCHAR(30)", true, true, false, isAlwaysVisible: true) { CreateIndex = true });
                    }
                    Columns.Add(new Column(this, "Name", "NVARCHAR(850)", false, true, false, isAlwaysVisible: true));
                    Columns.Add(new Column(this, "DepartmentID", "VARCHAR(30)", true, true, false, "Department", isAlwaysVisible: true));
                    Columns.Add(new Column(this, "Type", "VARCHAR(100)", false, true, false, isAlwaysVisible: true) { CreateIndex = true });

                    // Attributes and Tags are nullable and carry no UpgradeDefaultValue. Their
                    // JSON type becomes NVARCHAR(MAX) on SQL Server and NCLOB on Oracle.
                    Columns.Add(new Column(this, "Attributes", "JSON", true, true, false));
                    Columns.Add(new Column(this, "Tags", "JSON", true, true, false));
                }

                // Example: an updatable PRIMARY_ENTITY gets nine base columns, seven from the
                // block above and five here, 21 in all.
                switch (TableCategory)
                {
                    case PRIMARY_ENTITY:
                        Columns.Add(new Column(this, "Description", "NVARCHAR(MAX)", true, true, false));
                        Columns.Add(new Column(this, "UserID", "VARCHAR(30)", true, true, false, "User", isAlwaysVisible: true));

                        Columns.Add(new Column(this, "ExternalURI", "NVARCHAR(MAX)", true, true, false, isAlwaysVisible: true));
                        var c = new Column(this, "ExternalID", "NVARCHAR(MAX)", true, true, false, isAlwaysVisible: true);
                        // The label is set explicitly because the derived one would drop the
                        // trailing "ID" and read "External".
                        c.Form.Label = "External ID"; c.Description = "Can be used for referencing this data to external data not in Oblatec.";
                        Columns.Add(c);
                        Columns.Add(new Column(this, "ExternalSystem", "VARCHAR(30)", true, true, false, isAlwaysVisible: true));
                        break;

                    case RESULT_ENTITY:
                        // Result entities get a required link to ResultSet.
                        Columns.Add(new Column(this, "ResultSetID", "VARCHAR(30)", false, true, false, "ResultSet", isAlwaysVisible: true));
                        break;

                    case BASIC_ENTITY:
                        // Basic entities gain only UserID, with no Status, Name or Department
                        // columns.
                        Columns.Add(new Column(this, "UserID", "VARCHAR(30)", true, true, false, "User", isAlwaysVisible: true));
                        break;
                }
            }            
        }

        /// <summary>
        /// Holds a named column list. AppPrefix, Group and the base name are kept separately, and
        /// Name and FullName are rebuilt whenever any of them is set.
        /// </summary>
        public class View
        {
            [JsonIgnore]
            public string AppPrefix {
                get => _appPrefix;
                set { _appPrefix = value; SetName(); }
            }
            public string Group {
                get => _group;
                set { _group = value; SetName(); }
            }
            /// <summary>
            /// The getter returns the prefixed name, so assigning a value read from Name back to
            /// Name stores it as the base name and prefixes it again.
            /// </summary>
            public string Name
            {
                get => _name;
                set => SetName(value);
            }

            public List<Column> Columns { get; set; } = new List<Column>();

            [JsonIgnore]
            public string FullName { get; private set; }

            [JsonIgnore]
            public string SqlView { get; set; }

            /// <summary>
            /// With this default, a view passes the admin filter and fails the non-admin one.
            /// </summary>
            [JsonIgnore]
            public string ReadAccessScope { get; set; } = "Admin";

            #region members

            private string _name;
            private string _group;
            private string _appPrefix;
            private string _baseName;

            #endregion

            private void SetName(string newName = null)
            {
                // With no argument, the stored base name is reused, which is how changes to
                // AppPrefix or Group refresh Name.
                if (newName != null)
                {
                    _baseName = newName;
                }
                _name = _baseName;
                if (!string.IsNullOrEmpty(AppPrefix))
                {
                    _name = AppPrefix + "_" + _name;
                }

                // Example: base "Sample", AppPrefix "X" and Group "Lab" give Name "X_Sample", and
                // FullName "Lab_X_Sample" for a Table or "Lab_V_X_Sample" for a plain view. A null
                // Group leaves FullName starting with "_". The order of assignments does not
                // matter, since each setter recomputes.
                FullName = (this is Table ? Group : Group + "_V") + "_" + _name;
            }

            public override string ToString() => FullName;
        }
    }
}
