using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public interface IDatamodelCodegenDatabase
    {
        string TruncateTables(IEnumerable<Datamodel.Table> tables);
    }

    /// <summary>
    /// The dialect-neutral contract for the DDL and DML scripts of a datamodel. Scripts separate
    /// statements that must run alone with the token SQL_STATEMENT_SEPARATOR.
    /// </summary>
    public abstract class DatamodelCodegenBase : IDatamodelCodegenDatabase
    {
        public abstract string GenerateTables(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateIndices(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateMissingColumns(DatamodelDifferences differences);
        /// <summary>Item1 is the column in the database, Item2 the expected one.</summary>
        public abstract string GenerateAlterColumns(List<Tuple<Datamodel.Column, Datamodel.Column>> differentColumns);
        public abstract string GenerateAuditTables(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateAuditTriggers(IEnumerable<Datamodel.Table> tables);
        public abstract string UpsertSequences(IEnumerable<Datamodel.Table> tables);
        public abstract string UpsertSequence(Sequence sequence);
        public abstract string TruncateTables(IEnumerable<Datamodel.Table> tables);
        public abstract string GenerateViews(List<Datamodel.View> views);
        public abstract string InitializeDatabase(Datamodel model);
        public abstract string GenerateUserTables();
        public abstract string InsertSeedData();

        /// <summary>
        /// Rows every new database gets: a "fullTableName" key plus columns whose values are SQL
        /// literals, built anew on each read because InsertSeedData removes that key. No table of
        /// the shipped datamodel needs a seeded row; the first user is bootstrapped at start.
        /// </summary>
        protected virtual IEnumerable<DynamicEntity> SeedData => Enumerable.Empty<DynamicEntity>();
    }
}
