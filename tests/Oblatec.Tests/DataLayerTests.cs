/*
 * Tests the data layer against a temporary SQLite file. Each test builds a model from the embedded
 * datamodel description, sometimes edited in memory. It then opens a DataAccessManager with a
 * fixed admin user and creates or upgrades the database. Finally it inserts, reads and updates
 * Note rows through an adapter. Start may run more than once on the same file, so a later call
 * exercises the upgrade path against rows an earlier call left. Dispose clears the SQLite
 * connection pools before it deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.MigrationsHelper;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// The data layer as Program.cs joins it at start (BuildModel, DataAccessManager, CreateOrUpgrade),
    /// on a fresh SQLite file, with a fixed admin as the current user.
    /// </summary>
    public class DataLayerTests : IDisposable
    {
        /// <summary>The fixed admin the data-layer tests act as.</summary>
        internal class Admin : ICurrentUserAccessor
        {
            /// <summary>
            /// One fixed user serves every adapter these tests open. DepartmentID D1 and ID ADMIN
            /// match the values NewNote writes into each row.
            /// </summary>
            public CurrentUser CurrentUser { get; } = new CurrentUser { ID = "ADMIN", DepartmentID = "D1", IsAdmin = true };
        }

        /// <summary>
        /// The file name comes from a new GUID per instance. xUnit builds one instance per test, so
        /// no two tests share a database file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "oblatec-dl-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly OblatecSettings _settings;

        public DataLayerTests()
        {
            // The connection string points at the per-test file. Start and Dispose both rely on
            // this one path.
            _settings = new OblatecSettings { Database = { ConnectionString = "Data Source=" + _file }, Security = { DataAccess = "R" } };
        }

        /// <summary>
        /// Reads the datamodel text embedded next to DatabaseMigrator. The tests edit it with
        /// string replacements to model a changed description, so those replacements depend on its
        /// exact lines, including the four-space indent and the \n endings.
        /// </summary>
        public static string ShippedDescription()
        {
            using (var reader = new StreamReader(typeof(DatabaseMigrator).Assembly.GetManifestResourceStream(DatabaseMigrator.DATAMODEL_RESOURCE)))
                return reader.ReadToEnd();
        }

        /// <summary>One start: the model from the description, then the database created or upgraded.</summary>
        private (Datamodel model, DataAccessManager manager) Start(string description = null)
        {
            // With description null no edited text is passed. Tests that need a changed model pass
            // the shipped text with replacements instead.
            var model = DatabaseMigrator.BuildModel(_settings, description);
            var manager = new DataAccessManager(_settings, model, new Admin());
            // The adapter used for the migration is disposed before returning. Later work in a
            // test opens its own adapter from the returned manager.
            using (var adapter = manager.CreateAdapter()) DatabaseMigrator.CreateOrUpgrade(model, _settings, adapter);
            return (model, manager);
        }

        /// <summary>
        /// Gives every Note column these tests need a fixed value, with state NEW so InsertEntities
        /// treats it as a new row. Version starts at 0, which the later updates must quote.
        /// </summary>
        private static DynamicEntity NewNote(Datamodel model, string id) => new DynamicEntity(model.FindTable("Note"), DynamicEntity.EntityState.NEW)
        {
            ["ID"] = id, ["Name"] = "note " + id, ["SortIndex"] = 0, ["Status"] = "Active", ["Type"] = "Other", ["Text"] = "<p>hi</p>", ["UserID"] = "ADMIN", ["DepartmentID"] = "D1",
            ["CreatedBy"] = "ADMIN", ["CreatedUtc"] = DateTime.UtcNow, ["CreatedDate"] = DateTime.UtcNow.Date,
            ["Version"] = 0, ["ModifiedBy"] = "ADMIN", ["ModifiedUtc"] = DateTime.UtcNow, ["ModifiedDate"] = DateTime.UtcNow.Date
        };

        /// <summary>
        /// Reads one Note by ID through an eq filter. Fields of the returned rows are then read
        /// with lowercase names such as name and version.
        /// </summary>
        private static QueryResult ReadNote(IDatabaseAdapter adapter, Datamodel model, string id) => adapter.ExecuteQueryDefinition(new QueryDefinition
        {
            View = model.FindTable("Note"),
            FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "eq", id)
        });

        [Fact]
        public void CreatedDatabaseStoresRowsWithSequenceIDsAndRefusesStaleVersions()
        {
            var (model, manager) = Start();
            using (var adapter = manager.CreateAdapter())
            {
                // IDs as the save service reserves them: one block per sequence, the next block after it.
                var ids = adapter.CreateIDs(new List<CreatedIDs> { new CreatedIDs { SequenceID = "NoteID", Count = 2 }, new CreatedIDs { SequenceID = "NoSuchID", Count = 1 } });
                // The request for the unknown NoSuchID sequence yields no block, so the single
                // block returned is the NoteID one.
                var block = Assert.Single(ids);
                Assert.Equal("N000001", block.Get(0));
                // The first block reserved N000001 and N000002, so the next request for one ID
                // starts at N000003.
                Assert.Equal("N000003", adapter.CreateIDs(new List<CreatedIDs> { new CreatedIDs { SequenceID = "NoteID", Count = 1 } })[0].Get(0));

                adapter.InsertEntities(new List<DynamicEntity> { NewNote(model, block.Get(0)), NewNote(model, block.Get(1)) });
                var row = Assert.Single(ReadNote(adapter, model, "N000001").Rows);
                Assert.Equal("N000001", row.ID);
                Assert.Equal("note N000001", row.Value<string>("name"));
                Assert.Equal(0, row.Value<int>("version"));

                // An entity made without a state, holding only ID, the changed column and Version,
                // updates just that column. Version 0 is the version the row was inserted with.
                var update = new DynamicEntity(model.FindTable("Note")) { ["ID"] = "N000001", ["Name"] = "renamed", ["Version"] = 0 };
                adapter.UpdateEntities(new List<DynamicEntity> { update });
                // UpdateEntities writes the new version back into the entity, from 0 to 1.
                Assert.Equal(1, update.Value<int>("Version"));
                var stale = new DynamicEntity(model.FindTable("Note")) { ["ID"] = "N000001", ["Name"] = "stale", ["Version"] = 0 };
                // This entity still carries Version 0 while the row is at 1. The adapter therefore
                // raises concurrent_modification, and the read below shows the row unchanged.
                var refused = Assert.Throws<UserMessageException>(() => adapter.UpdateEntities(new List<DynamicEntity> { stale }));
                Assert.Equal(ErrorCode.concurrent_modification, refused.Code);
                row = ReadNote(adapter, model, "N000001").Rows.Single();
                Assert.Equal("renamed", row.Value<string>("name"));
                Assert.Equal(1, row.Value<int>("version"));
            }
        }

        [Fact]
        public void LaterStartsAddColumnsAndRefuseNotNullWithoutDefaultOnTablesWithRows()
        {
            var (model, manager) = Start();
            // The row left here lets the next Start exercise an upgrade of a table that already
            // holds data.
            using (var adapter = manager.CreateAdapter()) adapter.InsertEntities(new List<DynamicEntity> { NewNote(model, "N000001") });

            var shipped = ShippedDescription();
            // Guards the edits below: if this exact line were gone, Replace would silently change
            // nothing and the test would check the wrong model.
            Assert.Contains("    Text HTML\n", shipped);
            // On the empty Template table a NOT NULL column without default is allowed.
            (model, manager) = Start(shipped.Replace("    Text HTML\n", "    Text HTML\n    Mood VARCHAR(50)\n")
                .Replace("    AccessScope VARCHAR(30)\n", "    AccessScope VARCHAR(30)\n    Level INT NOTNULL\n"));
            using (var adapter = manager.CreateAdapter())
            {
                // LoadDatabaseTables reads the schema from the database itself rather than the
                // model, so this confirms the column was really added.
                Assert.NotNull(adapter.LoadDatabaseTables().FindTable("Note").FindColumn("Mood"));
                Assert.False(adapter.LoadDatabaseTables().FindTable("Template").FindColumn("Level").AllowNull);
                var row = ReadNote(adapter, model, "N000001").Rows.Single();
                // The row inserted before the upgrade still reads, and it now has the added mood
                // field.
                Assert.True(row.HasField("mood"));
                Assert.Equal("note N000001", row.Value<string>("name"));
                // The upgraded database meets the model, and the audit trigger copies the new column.
                Assert.True(new DatamodelDifferences(model, adapter.LoadDatabaseTables(), "SQLITE", adapter).AreCompatible);
                // Version 0 is still current, because the upgrade left the row's version alone.
                adapter.UpdateEntities(new List<DynamicEntity> { new DynamicEntity(model.FindTable("Note")) { ["ID"] = "N000001", ["Mood"] = "calm", ["Version"] = 0 } });
                Assert.Equal("calm", ReadNote(adapter, model, "N000001").Rows.Single().Value<string>("mood"));
                // AuditOp 'U' picks the audit row written by the update above, which carries the
                // new Mood value.
                Assert.Equal("calm", (object)adapter.ExecuteScalar("SELECT Mood FROM _Audit_Core_Note WHERE AuditOp = 'U'"));
            }

            // Grade is NOT NULL with neither Default nor UpgradeDefault, and Core_Note already
            // holds a row, so this Start throws.
            var refused = Assert.Throws<UserMessageException>(() => Start(shipped.Replace("    Text HTML\n", "    Text HTML\n    Mood VARCHAR(50)\n    Grade VARCHAR(10) NOTNULL\n")));
            Assert.Contains("New NOT NULL columns must set a Default or UpgradeDefault value in the datamodel for column: Grade in table: Core_Note", refused.Message);
            // The manager from the earlier Start still opens the same file, and the refused column
            // is absent from it.
            using (var adapter = manager.CreateAdapter()) Assert.Null(adapter.LoadDatabaseTables().FindTable("Note").FindColumn("Grade"));
        }

        [Fact]
        public void DescriptionDropsCommentsRefusesStrayBracketsAndReadsProjectTagsInAnyCase()
        {
            var shipped = ShippedDescription();
            // The edits add a comment line holding a bracketed word, a trailing # comment after
            // NOTNULL, and lowercase project tags. The asserts show comments are dropped, NOTNULL
            // still applies, and Sample.ProjectID and Template_Project.EntityID still appear.
            var model = DatabaseMigrator.BuildModel(_settings, shipped.Replace("    Text HTML\n", "    # the body [HTML]\n    Text HTML NOTNULL# required\n")
                .Replace("Project:Multi", "project:multi").Replace("Project:Single", "project:single"));
            Assert.False(model.FindTable("Note").FindColumn("Text").AllowNull);
            Assert.True(model.FindTable("Sample").HasColumn("ProjectID"));
            Assert.NotNull(model.FindTable("Template_Project").FindColumn("EntityID"));
            // A closing bracket without an opening one, outside any comment, makes BuildModel
            // refuse the description with this message.
            var refused = Assert.Throws<UserMessageException>(() => DatabaseMigrator.BuildModel(_settings, shipped.Replace("    Text HTML\n", "    Text HTML]\n")));
            Assert.Equal("Missing opening bracket: [", refused.Message);
        }

        public void Dispose()
        {
            // Pooled connections may keep the file open and make File.Delete fail, so the pools
            // are cleared first.
            SqliteConnection.ClearAllPools();
            File.Delete(_file);
        }
    }
}
