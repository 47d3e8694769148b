using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Infrastructure;
using Datamodel = Oblatec.Core.DataAccess.Model.Datamodel;

namespace Oblatec.Core.DataAccess.Adapters {
	public abstract class DatabaseAdapterBase : IDatabaseAdapter {

		public IDbConnection Connection => _connection;
		private readonly IDbConnection _connection;

		public IDbTransaction Transaction => _transaction;
		private IDbTransaction _transaction;

		public int CommandTimeout { get; set; } = 30;

		private readonly Datamodel _model;
		private readonly ICurrentUserAccessor _currentUserAccessor;
		private readonly SqlBuilder _sqlBuilder;
		private List<IDbCommand> _commands = new List<IDbCommand>();

		protected static readonly Regex OBLATEC_VIEW_NAME_PATTERN = new Regex("^([A-Za-z]+)_V_(.*)$");

		protected DatabaseAdapterBase(IDbConnection connection, Datamodel model, ICurrentUserAccessor currentUserAccessor,
			SqlBuilder sqlBuilder) {
			_connection = connection;
			_model = model;
			_currentUserAccessor = currentUserAccessor;
			_sqlBuilder = sqlBuilder;
			_connection.Open();
		}

		//==========================================================================================
		//= Implementation of IDBAdapter
		//==========================================================================================



		#region Implementation of IDBAdapter

		public abstract List<CreatedIDs> CreateIDs(List<CreatedIDs> requests);

		public abstract Datamodel LoadDatabaseTables();

		public abstract List<Datamodel.View> LoadDatabaseViews();

		// Execute multiple statements (that cannot be parameterized) in one step
		public abstract void ExecuteMultiStatementSql(string sql, params object[] parameters);

		public abstract void InsertEntities(List<DynamicEntity> entitiesToInsert);

		public abstract void UpdateEntities(List<DynamicEntity> entitiesToUpdate, bool updateVersion = true);

		protected virtual object CastValue(object value, Datamodel.Column column, string columnName) {
			if (column != null) {
				// JSON columns come back from the reader as text and are turned into an object
				// graph here; null stays null.
				if (column.Type == "JSON" || column.Name == "Attributes") // Attributes columns are always JSON
				{ if (value != null) value = JsonConvert.DeserializeObject((string)value); }
			}
			return value;
		}

		protected void LoadSequences(Datamodel model) {

			// If the table does not exist, do not load the sequences
			if (!model.Tables.Any(t => t.FullName.Equals("Core_Sequence"))) return;

			// Load sequences for ID creation
			using (var reader = ExecuteReader("SELECT ID, NextValue, Prefix, MinDigits FROM Core_Sequence")) {
				while (reader.Read()) {
					var tableName = reader.GetString(0);
					// Sequence IDs name a table plus an ID suffix, e.g. SampleID maps to table
					// Sample.
					if (tableName.EndsWith("ID", StringComparison.Ordinal)) tableName = tableName.Substring(0, tableName.Length - 2);
					var table = model.Tables.FirstOrDefault(x => x.Name.Equals(tableName, StringComparison.InvariantCultureIgnoreCase));
					// Sequences with no matching table are skipped.
					if (table == null) continue;
					table.IDPrefix = reader.GetString(2);
					table.IDMinDigits = reader.GetInt32(3);
				}
			}
		}

		private string GetNormalizedColumnName(string colName, bool camelCasePropertyNames) {

			// If the column is referencing another table, extract just the column name (remove the view name)
			if (colName.Contains('.')) colName = colName.Split('.')[1];

			if (camelCasePropertyNames) colName = colName.ToLowerFirst();

			return colName;
		}

		private QueryResult ReadDataFromSql(QueryDefinition query, string sql, List<object> parameters, QueryResult result = null, bool checkCustomRls = true) {
			result = result ?? new QueryResult();

			// Dictionary contains the normalized names for each column returned in the result
			var normalizedColumnName = new Dictionary<string, string>();
			var normalizedColumn = new Dictionary<string, Datamodel.Column>();

			using (var reader = ExecuteReader(sql, parameters.ToArray())) {
				while (reader.Read()) {
					var row = new DynamicEntity();
					for (var i = 0; i < reader.FieldCount; i++) {
						// Determine the normalized column name from the available metadata
						//  if there is no metadata available (ie. we are querying an arbitrary SQL), then send the real property name
						string normColName;
						var colName = reader.GetName(i);
						// Names are worked out once per column name and cached for all later rows;
						// a column repeated in the result shares one entry.
						if (!normalizedColumnName.TryGetValue(colName, out normColName)) {
							normColName = GetNormalizedColumnName(colName, query.CamelCasePropertyNames);
							normalizedColumnName.Add(colName, normColName);
							// SingleOrDefault throws if two view columns match the name
							// case-insensitively.
							normalizedColumn.Add(colName, query.View.Columns.SingleOrDefault(x => x.Name.Equals(normColName, StringComparison.OrdinalIgnoreCase)));
						}

						object fieldValue = null;
						if (!reader.IsDBNull(i)) {
							var column = normalizedColumn[colName];
							// EClass and AccessType are always read as strings, with no metadata
							// lookup, because the access checks below compare them as text.
							if (colName == "EClass" || colName == "AccessType") { // Special cases
								fieldValue = reader.GetString(i);
							} else if (column == null) { // No metadata available (mostly for temp tables, internal use)
								fieldValue = reader.GetValue(i);
							} else if (column.Type == "JSON" || column.Name == "Attributes") { // Attributes columns are always JSON
								fieldValue = JsonConvert.DeserializeObject(reader.GetString(i));
							} else if (column.ClrType == "string") { // Hardcoded Types match to (hopefully) avoid new objects getting created
								fieldValue = reader.GetString(i);
							} else if (column.ClrType == "int") {
								fieldValue = reader.GetInt32(i);
							} else { // everything else should fall through here
								fieldValue = CastValue(reader.GetValue(i), column, normColName);
							}
						}

						// With no metadata, the raw reader name is used, minus any view prefix
						// before a dot.
						row[normColName] = fieldValue;
					}

					result.Rows.Add(row);
				}
			}

			// The custom check runs before the redaction filter, so rows it marks None are dropped
			// below unless IncludeRedacted is set.
			if (checkCustomRls) {
				CheckCustomRLS(query, result);
			}

			// Filter redacted objects (those with AccessType.None).

			// I don't like keeping redacted stuff around at all. That would leave information to a non-authorized user which could be used to derive secret information, like how many samples are stored or results exist.
			// Also, I think user-experience-wise, it's way better to not show restricted objects at all, because then search behaves more as expected.
			// However, if we want to preserve that structure, I think it would at the very least be more clear to show inaccessible objects with Id having value ???

			var tmpResult = new QueryResult();
			foreach (var row in result.Rows) {
				// Rows with no AccessType value are kept, since only the exact value None is
				// filtered.
				if (!query.IncludeRedacted && !string.IsNullOrEmpty(row.AccessType) && row.AccessType.Equals("None")) continue;

				// Remove AccessType column if not needed by query
				if (!query.IncludeAccessTypeColumn && !string.IsNullOrEmpty(row.AccessType)) row.Remove("accessType");
				// Simplify access type from just reading as "read"/"write" to JS for any query for more complex things like queries in pipeline edit step which can be write

				// Write permission is a superset of read, so whenever we have Write access, we can set that as well for clients
				else if (!string.IsNullOrEmpty(row.AccessType) && row.AccessType.Equals("Write", StringComparison.OrdinalIgnoreCase)) row["canWrite"] = true; // Special property, not from database columns

				tmpResult.Rows.Add(row);
			}

			result = tmpResult;
			// A Total already set on a passed-in result is kept; otherwise Total is the count
			// after redacted rows are filtered out.
			if (result.Total == 0) result.Total = result.Rows.Count;

			return result;
		}

		private void CheckCustomRLS(QueryDefinition query, QueryResult result) {
			// Check RLS based on "subject", which is custom
			if (query.View.FullName == "Core_Note" || query.View.FullName == "Core_File") {
				// Only rows without Write access are rechecked; a Write row keeps its own access
				// and skips the subject lookup.
				var readable = result.Rows.Where(r => r.AccessType != "Write");
				if (readable.Any()) {
					// To load the subject, we need to order the query by entity class for now (query by the subject entity only allows single EClass per query definition)
					// On the plus side, that allows for much more efficient queries as well

					// 1. Determine entity types and ids we need to query
					var subjectByClass = new Dictionary<string, IEnumerable<string>>();
					// Grouped by subject class because a subject query can take only one EClass;
					// with N classes this runs N extra queries.
					foreach (var group in readable.GroupBy(r => r.Value<string>("subjectClass"))) {
						subjectByClass.Add(group.Key, group.Select(r => r.Value<string>("subjectID")));
					}

					// 2. Load query subjects, regardless of RLS
					var subjects = new List<DynamicEntity>();
					foreach (var kv in subjectByClass) {
						// The subject query goes through ExecuteQueryDefinition, so the subject's
						// own row-level access decides the note's or file's access.
						var subjectQuery = new QueryDefinition {
							View = _model.FindTable(kv.Key),
							IncludeAccessTypeColumn = true,
							IncludeEClassColumn = true,
							Columns = new List<QueryDefinition.Field> { new QueryDefinition.Field("id") },
							FilterExpression =
								new QueryDefinition.Filter(new QueryDefinition.Field("id"), "in", kv.Value.ToList())
						};

						// Load the subjects
						subjects.AddRange(ExecuteQueryDefinition(subjectQuery).Rows);
					}

					// 3. Loop through the original results and update the AccessType with the subjects
					foreach (var row in readable) {
						var entity = subjects.FirstOrDefault(e =>
							e.Value<string>("eClass") == row.Value<string>("subjectClass") && e.ID == row.Value<string>("subjectID"));
						// If we did not find the subject, or the subject is not accessible
						// OR the accessType is None, we need to redact the note
						if (entity == null || entity.AccessType == "None") {
							row.AccessType = "None";
							// Redact the note.
							foreach (var column in query.View.Columns.Where(c => !c.IsShared && !c.IsAlwaysVisible)) {
								if (row.HasField(column.Name)) row[column.Name] = null;
							}
							continue;
						} 
						
						// A readable note takes its subject's access, so a Read subject caps the
						// row at Read and a Write subject raises it to Write.
						row.AccessType = entity.AccessType;
					}
				}
			}
		}

		public void BeginTransaction() {
			// Only one transaction level is supported; a second begin throws instead of nesting.
			if (_transaction != null) throw new Exception("Nested begin-transaction calls not handled, yet");
			_transaction = _connection.BeginTransaction();
		}

		public virtual void CommitTransaction() {
			if (_transaction == null) throw new Exception("Committing transaction without begin");
			DisposeCommands(_transaction);
			_transaction.Commit();
			// Clearing the field lets a new transaction begin and stops Dispose from rolling back
			// again.
			_transaction = null;
		}

		public virtual void RollbackTransaction() {
			if (_transaction == null) throw new Exception("Rolling back transaction without begin");
			DisposeCommands(_transaction);
			_transaction.Rollback();
			_transaction = null;
		}

		public QueryResult ExecuteQueryDefinition(QueryDefinition query) {
			// Load main query - with all columns, joins, etc - but filter, paginate, and sort
			var (sql, parameters) = _sqlBuilder.GenerateResult(query);
			var result = ReadDataFromSql(query, sql, parameters);

			// If we are using pagination, calculate the total items
			if (query.Fetch > 0) {
				var (totalSql, totalParams) = _sqlBuilder.GenerateCount(query);
				// The dynamic cast unboxes whatever numeric type the provider returns for the
				// count into long.
				result.Total = (long)(dynamic)ExecuteScalar(totalSql, totalParams.ToArray());
			}

			return result;
		}

		public QueryResult ExecuteEntityIndexQuery(string searchTerm) {
			var query = new QueryDefinition {
				IsDistinct = true,
				View = _model.FindView("Entity"),
				IncludeAccessTypeColumn = false,
				IncludeEClassColumn = false,
				CustomWhere = "ent.ID LIKE @SearchTerm OR ent.Name LIKE @SearchTerm OR ent.ExternalID LIKE @SearchTerm"
			};
			
			// Load main query - with all columns, joins, etc - but filter, paginate, and sort
			var (sql, parameters) = _sqlBuilder.GenerateResult(query);
			// Search parameters are appended after the generated ones, as a name/value pair.
			parameters.Add("@SearchTerm");
			parameters.Add($"%{searchTerm}%");
			
			var searchResultsEntities = ReadDataFromSql(query, sql, parameters);
			
			// Search Entity Custom Attributes for the tag if an entity w/ a matching name isnt found
			query.Joins.Add(new QueryDefinition.Join("Core_V_EntityAttribute", "a", "a.ID = ent.ID AND a.EntityClass = ent.EClass", false));
			query.CustomWhere = "a.Value LIKE @SearchTerm";
			(sql, parameters) = _sqlBuilder.GenerateResult(query);
			parameters.Add("@SearchTerm");
			parameters.Add($"%{searchTerm}%");
			var searchResultsAttributes = ReadDataFromSql(query, sql, parameters);
			// Attribute hits already found by ID or name (same id and eClass) are left out, so
			// each entity appears once.
			var uniqueResults = searchResultsAttributes.Rows.Where(ar => !searchResultsEntities.Rows.Any(er => er["id"].Equals(ar["id"]) && er["eClass"].Equals(ar["eClass"])));
			searchResultsEntities.Rows.AddRange(uniqueResults);
			// Total is reset to the merged count, since each pass set its own Total.
			searchResultsEntities.Total = searchResultsEntities.Rows.Count;

			return searchResultsEntities;
		}

		public virtual DynamicEntity FetchEntity(string id, string lcEClass) {
			lcEClass = lcEClass.ToLowerInvariant();

			var query = new QueryFetchEntity(_model, lcEClass, id);

			var (sql, parameters) = _sqlBuilder.GenerateResult(query);
			var result = ReadDataFromSql(query, sql, parameters);
			if (result.Rows.Count == 0) return null;

			var subject = result.Rows[0];

			// A redacted entity comes back without its files, history or links, so nothing else
			// about it is exposed.
			if (subject.AccessType.Equals("None", StringComparison.OrdinalIgnoreCase)) return subject;

			if (subject.AccessType.Equals("Write", StringComparison.OrdinalIgnoreCase)) subject["canWrite"] = true;

			// Load files

			var fileParams = new List<object> {
				new QueryDefinition.FieldParameter {Name = "@entityClass", DbType = DbType.AnsiString}, lcEClass, 
				new QueryDefinition.FieldParameter {Name = "@entityID", DbType = DbType.AnsiString}, id, 
				new QueryDefinition.FieldParameter {Name = "@fileStatus", DbType = DbType.AnsiString}, "Discarded"
			};
			var filesSql = @"SELECT ID, Name, MediaType, Type, Size
                                   FROM Core_File 
                                  WHERE SubjectClass LIKE @entityClass AND SubjectID = @entityID AND Status <> @fileStatus
                               ORDER BY Name";
			// The file query skips the custom check; the subject has just passed its own access
			// check.
			subject["files"] = ReadDataFromSql(new QueryDefinition {View = _model.FindTable("File")}, filesSql, fileParams, null, false).Rows;

			var eventsSql = @"SELECT *
                                   FROM Log_AuditEvent 
                                  WHERE SubjectClass LIKE @entityClass AND SubjectID = @entityID";
			// The same parameter list is reused; an unused name such as @fileStatus is simply
			// bound and ignored.
			subject["auditEvents"] = ReadDataFromSql(new QueryDefinition {View = _model.FindTable("AuditEvent")}, eventsSql, fileParams).Rows;

			if (query.View is Datamodel.Table table && table.IsEntity) {
				var xrefSql = @"SELECT SortIndex, Type, FromClass, FromID, ToClass, ToID 
                                   FROM Core_XRef 
                                  WHERE (FromClass LIKE @entityClass AND FromID = @entityID) OR (ToClass LIKE @entityClass AND ToID = @entityID) 
                               ORDER BY SortIndex, Type, FromID, ToID, ID";
				subject["xRefs"] = ReadDataFromSql(new QueryDefinition {View = _model.FindTable("XRef")}, xrefSql, fileParams).Rows;

				var stepInputSql = @"SELECT s.ID, s.Type, s.Status, s.UserID, s.DepartmentID, s.Description, s.DateStarted, s.DateCompleted, s.Name
                                    FROM WFM_StepInput AS si 
                                    JOIN WFM_Step AS s ON s.ID = si.StepID 
                                   WHERE si.EntityID = @entityID AND si.EntityClass LIKE @entityClass
                                ORDER BY si.SortIndex";
				subject["usedIn"] = ReadDataFromSql(new QueryDefinition {View = _model.FindTable("Step")}, stepInputSql, fileParams).Rows;
			}

			// Load children

			if (lcEClass == "sample" || lcEClass == "experiment" || lcEClass == "step") {
				var childrenSql = @"SELECT ID AS ChildID, ParentID
                                       FROM " + query.View.FullName + @" 
                                      WHERE ParentID = @entityID
                                   ORDER BY ID";
				subject["children"] = ReadDataFromSql(new QueryDefinition {View = query.View}, childrenSql, fileParams).Rows;
			} else if (lcEClass == "plate" || lcEClass == "resultset") {
				// Plates and result sets keep parents in a separate link table, so both directions
				// are read from it.
				var parentsQuery = new QueryDefinition {View = _model.FindTable(lcEClass == "resultset" ? "ResultSetParent" : "PlateParent")};

				// parents
				var parentsSql = @"SELECT ChildID, ParentID, Type
                                      FROM " + parentsQuery.View.FullName + @" 
                                     WHERE ChildID = @entityID
                                  ORDER BY SortIndex, ID";
				subject["parents"] = ReadDataFromSql(parentsQuery, parentsSql, fileParams).Rows;

				// children
				var childrenSql = @"SELECT ChildID, ParentID, Type
                                       FROM " + parentsQuery.View.FullName + @" 
                                      WHERE ParentID = @entityID
                                   ORDER BY SortIndex, ID";
				subject["children"] = ReadDataFromSql(parentsQuery, childrenSql, fileParams).Rows;
			}

			return subject;
		}

		public bool CanWrite(string id, string entityClass) {
			var query = new QueryFetchEntity(_model, entityClass, id) {Columns = new List<QueryDefinition.Field> {new QueryDefinition.Field("id")}};

			var (sql, parameters) = _sqlBuilder.GenerateResult(query);
			var result = ReadDataFromSql(query, sql, parameters);

			// Exactly one row is needed; a missing or redacted entity gives false.
			return result.Count == 1 && result.Rows[0].Value<string>("accessType") == "Write";
		}

		public bool CanRead(string id, string entityClass) {
			var query = new QueryFetchEntity(_model, entityClass, id) {Columns = new List<QueryDefinition.Field> {new QueryDefinition.Field("id")}};

			var (sql, parameters) = _sqlBuilder.GenerateResult(query);
			var result = ReadDataFromSql(query, sql, parameters);

			return result.Count == 1 && (result.Rows[0].Value<string>("accessType") == "Read" || result.Rows[0].Value<string>("accessType") == "Write");
		}

		public void DeleteAssociatedRecord(long id, string entityClass) {
			var (cmd, prms) = _sqlBuilder.GenerateDelete(id, entityClass);
			ExecuteMultiStatementSql(cmd, prms.ToArray());
		}

		public void DeleteEntity(string id, string entityClass) {
			var (cmd, prms) = _sqlBuilder.GenerateDelete(id, entityClass);
			ExecuteMultiStatementSql(cmd, prms.ToArray());
		}

		public int ExecuteNonQuery(string sql, params object[] parameters) {
			var cmd = CreateCommand(sql, parameters);
			_commands.Add(cmd);
			return cmd.ExecuteNonQuery();
		}

		public object ExecuteScalar(string sql, params object[] parameters) {
			var cmd = CreateCommand(sql, parameters);
			_commands.Add(cmd);
			return cmd.ExecuteScalar();
		}

		public IDataReader ExecuteReader(string sql, params object[] parameters) {
			var cmd = CreateCommand(sql, parameters);
			_commands.Add(cmd);
			return cmd.ExecuteReader();
		}

		#endregion Implementation of IDBAdapter




		//==========================================================================================
		//= Base Functionality
		//==========================================================================================



		protected virtual string PreprocessSql(string sql) {
			return sql;
		}

		protected virtual IDbCommand CreateCommand(string sql, params object[] parameters) {
			// The connection is opened in the constructor, but it is reopened here if it has been
			// closed since.
			if (_connection.State != ConnectionState.Open) _connection.Open();
			var cmd = _connection.CreateCommand();
			cmd.Transaction = _transaction;
			cmd.CommandText = PreprocessSql(sql);
			cmd.CommandTimeout = CommandTimeout;
			// Parameters come as flat name/value pairs: even index is a string name or a
			// FieldParameter, the next index is its value. An odd-length array throws
			// IndexOutOfRange on the last name.
			for (var i = 0; i < parameters.Length; i += 2) {
				var value = parameters[i + 1];
				// Both null and the empty string are sent as DBNull, so an empty string can never
				// be stored through this path.
				if (value == null || value.Equals("")) value = DBNull.Value;

				var parameter = cmd.CreateParameter();
				parameter.Value = value;
				// A FieldParameter also fixes the DbType; a plain string name leaves the provider
				// to infer the type from the value.
				if (parameters[i] is QueryDefinition.FieldParameter) {
					var fieldParam = parameters[i] as QueryDefinition.FieldParameter;
					parameter.ParameterName = fieldParam.Name;
					parameter.DbType = fieldParam.DbType;
				} else {
					parameter.ParameterName = (string)parameters[i];
				}

				cmd.Parameters.Add(parameter);
			}
			return cmd;
		}

		//==========================================================================================
		//= IDisposable implementation
		//==========================================================================================

		public void Dispose() {
			if (_transaction != null) {
				// With the Dispose call, that would imply a rollback
				RollbackTransaction();
			}

			DisposeCommands();

			_connection.Close();
			_connection.Dispose();
		}

		private void DisposeCommands(IDbTransaction currentTransaction = null) {
			// Explicitly disposing all commands is necessary.
			foreach (var cmd in currentTransaction == null ? _commands : _commands.Where(c => c.Transaction == currentTransaction)) cmd.Dispose();

			// Commands outside the transaction stay listed, so Dispose still disposes them.
			_commands.RemoveAll(c => currentTransaction == null || c.Transaction == currentTransaction);
		}
	}

	public class CreatedIDs {
		public string SequenceID { get; set; }
		public int FirstValue { get; set; }
		public int Count { get; set; }
		public int MinDigits { get; set; }
		public string Prefix { get; set; }

		public string Get(int index) {
			var v = FirstValue + index;
			var s = v.ToString();
			// Zero-padded to MinDigits, e.g. FirstValue 41, index 1, MinDigits 5, Prefix "S" gives
			// "S00042"; longer numbers are never cut.
			while (s.Length < MinDigits) {
				s = "0" + s;
			}

			return Prefix + s;
		}
	}
}
