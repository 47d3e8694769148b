using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.SqlBuilders;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Adapters
{
    /// <summary>
    /// What the SQLite and SQL Server adapters share: script execution, entity inserts and
    /// updates, and ID blocks from Core_Sequence through the dialect's reserve statement.
    /// </summary>
    public abstract class DatabaseAdapter : DatabaseAdapterBase, IDatabaseAdapter
    {
        protected DatabaseAdapter(IDbConnection connection, Datamodel model, ICurrentUserAccessor currentUserAccessor, SqlBuilder sqlBuilder)
            : base(connection, model, currentUserAccessor, sqlBuilder)
        {
        }

        private static readonly Regex TableNamePattern = new Regex("^([A-Za-z]+)_(.+)$");

        /// <summary>
        /// Adds @count to NextValue of sequence @id and returns, in one statement, the first value
        /// of the reserved block, the prefix and the minimum digits.
        /// </summary>
        protected abstract string ReserveSequenceSql { get; }

        /// <summary>The columns of every table (or view) in the catalogue, by object name, in column order.</summary>
        protected abstract List<KeyValuePair<string, Datamodel.Column>> LoadCatalogColumns(bool views);

        /// <summary>The tables named Group_Name, leaving out audit, temporary and the database's own tables.</summary>
        public override Datamodel LoadDatabaseTables()
        {
            var model = new Datamodel();
            foreach (var columns in LoadCatalogColumns(false).GroupBy(c => c.Key))
            {
                var match = TableNamePattern.Match(columns.Key);
                if (!match.Success || match.Groups[1].Value == "sqlite" || match.Groups[1].Value == "tmp") continue;
                var table = new Datamodel.Table(match.Groups[2].Value) { Group = match.Groups[1].Value };
                foreach (var column in columns.Select(c => c.Value))
                {
                    column.Table = table;
                    table.Columns.Add(column);
                }
                model.Tables.Add(table);
            }
            LoadSequences(model);
            return model;
        }

        public override List<Datamodel.View> LoadDatabaseViews()
        {
            var views = new List<Datamodel.View>();
            foreach (var columns in LoadCatalogColumns(true).GroupBy(c => c.Key))
            {
                var match = OBLATEC_VIEW_NAME_PATTERN.Match(columns.Key);
                if (!match.Success) continue;
                var view = new Datamodel.View { Group = match.Groups[1].Value, Name = match.Groups[2].Value };
                view.Columns.AddRange(columns.Select(c => c.Value));
                views.Add(view);
            }
            return views;
        }

        /// <summary>
        /// Reserves a block per request. A sequence that does not exist is left out of the answer,
        /// so its entities keep their alias (result entities get their IDs from ResultsPipe).
        /// </summary>
        public override List<CreatedIDs> CreateIDs(List<CreatedIDs> requests)
        {
            var created = new List<CreatedIDs>();
            foreach (var request in requests.Where(r => r.Count > 0))
            {
                using (var reader = ExecuteReader(ReserveSequenceSql, "@count", request.Count, "@id", request.SequenceID))
                {
                    if (!reader.Read()) continue;
                    request.FirstValue = System.Convert.ToInt32(reader.GetValue(0));
                    request.Prefix = reader.GetString(1);
                    request.MinDigits = System.Convert.ToInt32(reader.GetValue(2));
                    created.Add(request);
                }
            }
            return created;
        }

        public override void ExecuteMultiStatementSql(string sql, params object[] parameters)
        {
            foreach (var statement in sql.Split("SQL_STATEMENT_SEPARATOR").Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                ExecuteNonQuery(statement, parameters);
            }
        }

        public override void InsertEntities(List<DynamicEntity> entitiesToInsert)
        {
            foreach (var entity in entitiesToInsert)
            {
                var columns = ColumnsOf(entity).Where(c => !(c.IsPrimaryKey && entity.Value(c.Name) == null)).ToList();
                var parameters = columns.SelectMany((c, i) => new[] { "@p" + i, ToDbValue(entity[c.Name]) }).ToArray();
                ExecuteNonQuery($"INSERT INTO {entity.Table.FullName} ({string.Join(", ", columns.Select(c => c.Name))}) " +
                                $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})", parameters);
            }
        }

        /// <summary>
        /// Writes the posted columns. On updateable tables, with updateVersion, Version is raised by
        /// one and, when the entity carries a Version, the row must still have it: a stale version
        /// changes nothing and is refused.
        /// </summary>
        public override void UpdateEntities(List<DynamicEntity> entitiesToUpdate, bool updateVersion = true)
        {
            foreach (var entity in entitiesToUpdate)
            {
                var versioned = updateVersion && entity.Table.IsUpdateable;
                var checkVersion = versioned && entity.Value("Version") != null;
                var columns = ColumnsOf(entity).Where(c => !c.IsPrimaryKey && c.Name != "Version").ToList();
                var assignments = columns.Select((c, i) => $"{c.Name} = @p{i}").ToList();
                if (versioned) assignments.Add("Version = Version + 1");
                if (assignments.Count == 0) continue;

                var parameters = columns.SelectMany((c, i) => new[] { "@p" + i, ToDbValue(entity[c.Name]) })
                    .Concat(new[] { "@id", entity["id"], "@version", entity.Value("Version") }).ToArray();
                var count = ExecuteNonQuery($"UPDATE {entity.Table.FullName} SET {string.Join(", ", assignments)} " +
                                            $"WHERE ID = @id{(checkVersion ? " AND Version = @version" : "")}", parameters);
                // ID is the key, so no row means a missing or stale one; SQL Server adds the
                // audit trigger's row to the count.
                if (count == 0)
                {
                    throw new UserMessageException(ErrorCode.concurrent_modification,
                        $"{entity.Table.Name} {entity.ID} does not exist or has been changed since version {entity.Value("Version")}",
                        "Get the latest version through /api/query/entity/" + entity.Table.Name + "/" + entity.ID);
                }
                if (checkVersion) entity["Version"] = System.Convert.ToInt32(entity.Value("Version")) + 1;
            }
        }

        /// <summary>Counts come back as int where the provider returns a long that fits.</summary>
        dynamic IDatabaseAdapter.ExecuteScalar(string sql, params object[] parameters)
        {
            var value = ExecuteScalar(sql, parameters);
            return value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value;
        }

        private static IEnumerable<Datamodel.Column> ColumnsOf(DynamicEntity entity) =>
            entity.Keys.Select(k => entity.Table.FindColumn(k)).Where(c => c != null);

        /// <summary>JSON values become their text; unwrapped JSON scalars are written as they are.</summary>
        protected static object ToDbValue(object value)
        {
            switch (value)
            {
                case JValue jValue: return jValue.Value;
                case JToken token: return token.ToString(Formatting.None);
                case null:
                case string _:
                case System.DateTime _:
                case byte[] _:
                case System.ValueType _:
                    return value;
                default: return JsonConvert.SerializeObject(value);
            }
        }
    }
}
