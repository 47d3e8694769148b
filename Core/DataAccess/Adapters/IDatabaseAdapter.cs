using System;
using System.Collections.Generic;
using System.Data;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.DataAccess.Adapters
{
    /// <summary>
    /// One open database connection with at most one transaction: queries with row-level security,
    /// entity inserts and updates, ID sequences and raw SQL.
    /// </summary>
    public interface IDatabaseAdapter : IDisposable
    {
        List<CreatedIDs> CreateIDs(List<CreatedIDs> requests);
        Datamodel LoadDatabaseTables();
        List<Datamodel.View> LoadDatabaseViews();
        void ExecuteMultiStatementSql(string sql, params object[] parameters);
        void InsertEntities(List<DynamicEntity> entitiesToInsert);
        void UpdateEntities(List<DynamicEntity> entitiesToUpdate, bool updateVersion = true);

        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();

        QueryResult ExecuteQueryDefinition(QueryDefinition query);
        QueryResult ExecuteEntityIndexQuery(string searchTerm);
        DynamicEntity FetchEntity(string id, string lcEClass);
        bool CanWrite(string id, string entityClass);
        bool CanRead(string id, string entityClass);
        void DeleteAssociatedRecord(long id, string entityClass);
        void DeleteEntity(string id, string entityClass);

        int ExecuteNonQuery(string sql, params object[] parameters);
        /// <summary>dynamic, so callers compare or assign a count as an int.</summary>
        dynamic ExecuteScalar(string sql, params object[] parameters);
        IDataReader ExecuteReader(string sql, params object[] parameters);
    }
}
