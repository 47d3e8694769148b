/*
 * Manages storage locations and the movement of items into and out of them. Locations are read
 * through OData-style query definitions and given two computed values: "available", which is
 * capacity minus the samples held there, and "displayName", which joins ancestor names found by a
 * recursive CTE. Inserting locations forces eClass to Location, saves through the save service and
 * then fills empty hierarchy tags from the name. Check-in and check-out first validate the items
 * and load each one's stored locationID. They then save StorageTransaction records together with
 * the updated items, and refuse a check-in that would overrun a positive capacity.
 */
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.Infrastructure;
using Oblatec.Modules.DataUpload;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Oblatec.Modules.Storage
{
    public class StorageManager
    {
        private readonly ServiceSaveEntities _saveEntities;
        private readonly IDataAccessManager _dam;
        private readonly Datamodel _model;
        private const string CHECK_IN = "CheckIn";
        private const string CHECK_OUT = "CheckOut";
        /// <summary>
        /// Counts the samples whose locationID is the given location; this is the occupancy figure
        /// behind "available".
        /// </summary>
        private const string SQL_COUNT = "SELECT COUNT(*) FROM PnS_Sample WHERE locationID = @locationID";

        public StorageManager(ServiceSaveEntities saveEntities, IDataAccessManager dam, Datamodel model)
        {
            _saveEntities = saveEntities;
            _dam = dam;
            _model = model;
        }

        /// <summary>
        /// Query parameters pass straight into the Location query. The ID-to-row map lets display
        /// names reuse parents that are already in the result set. GetDisplayName also adds any
        /// ancestors it fetches to this map, so siblings share one lookup.
        /// </summary>
        public QueryResult GetAll(IEnumerable<KeyValuePair<string, StringValues>> queryParams = null)
        {
            var qdef = new QueryFromODataURL(_model, "Location", queryParams);
            using (var adapter = _dam.CreateAdapter())
            {
                var result = adapter.ExecuteQueryDefinition(qdef);
                // ToDictionary throws if two returned rows share an ID.
                var map = result.Rows.ToDictionary(r => r.ID, r => r);
                // Each location costs one COUNT query, and possibly one CTE query when its parent
                // is not yet in the map.
                foreach (var location in result.Rows)
                {
                    SetExtraProperties(adapter, location);
                    location["displayName"] = GetDisplayName(adapter, location, map);
                }

                return result;
            }
        }

        public DynamicEntity Get(string locationID)
        {
            if (string.IsNullOrEmpty(locationID)) throw new UserMessageException(ErrorCode.BAD_REQUEST, "LocationID cannot be null");

            // Single quotes are doubled so the ID stays inside the OData string literal; O'Brien
            // becomes 'O''Brien'.
            var qdef = new QueryFromODataURL(_model, "Location", new List<KeyValuePair<string, StringValues>> { new KeyValuePair<string, StringValues>("$filter", "ID eq '" + locationID.Replace("'", "''") + "'") });
            using (var adapter = _dam.CreateAdapter())
            {
                var result = adapter.ExecuteQueryDefinition(qdef);
                if (result.Count == 0)
                {
                    throw new UserMessageException(ErrorCode.ENTITY_DOES_NOT_EXIST);
                }

                var location = result.Rows[0];
                SetExtraProperties(adapter, location, true);
                // An empty map is passed, so the whole ancestor chain is fetched through
                // GetParents on first need.
                location["displayName"] = GetDisplayName(adapter, location, new Dictionary<string, DynamicEntity>());
                return location;
            }
        }

        /// <summary>
        /// Returns the location with the given ID first, then each ancestor up to the root,
        /// following LocationID upward. Each entry carries only its ID, name and locationID. An
        /// unknown ID yields an empty list.
        /// </summary>
        public List<DynamicEntity> GetParents(string locationID, IDatabaseAdapter adapter = null)
        {
            var disposeAdapter = false;
            if (adapter == null)
            {
                adapter = _dam.CreateAdapter();
                disposeAdapter = true;
            }

            var result = new List<DynamicEntity>();
            const string cte =
                @"
                WITH Locations (ID, LocationID, Name) AS ( 
                    SELECT ID, LocationID, Name FROM PnS_Location WHERE ID = @id
                        UNION ALL
                    SELECT parent.ID, parent.LocationID, parent.Name 
                        FROM PnS_Location parent 
                        JOIN Locations child ON parent.ID = child.LocationID
                )
                SELECT * FROM Locations";
            // The adapter is disposed only when it was created here, also when the query throws.
            // An adapter passed in by the caller stays open for the caller's further use.
            using (disposeAdapter ? adapter : null)
            using (var reader = adapter.ExecuteReader(cte, "@id", locationID))
            {
                while (reader.Read())
                {
                    var item = new DynamicEntity();
                    item.ID = reader.GetString(0);
                    item["name"] = reader.GetString(2);
                    // A root location has a NULL LocationID, which is kept as null.
                    item["locationID"] = reader.IsDBNull(1) ? null : reader.GetString(1);
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// "available" is capacity minus sample count, and null when capacity is null; capacity 10
        /// with 4 samples gives 6.
        /// </summary>
        private void SetExtraProperties(IDatabaseAdapter adapter, DynamicEntity location, bool includeItems = false)
        {
            var count = (int)adapter.ExecuteScalar(SQL_COUNT, "@locationID", location.ID);
            location["available"] = null;
            if (location.Value("capacity") != null)
            {
                location["available"] = location.Value<int>("capacity") - count;
            }
        }

        /// <summary>
        /// Builds the path from the outermost ancestor down to this location. displayName carries
        /// the part already built for the child, and each call prepends its own name. Example:
        /// Shelf A in Room 1 in Building gives "Building &gt; Room 1 &gt; Shelf A". A non-empty
        /// title replaces the name.
        /// </summary>
        private string GetDisplayName(IDatabaseAdapter adapter, DynamicEntity location, Dictionary<string, DynamicEntity> locationMap, string displayName = null)
        {
            var name = location.Value<string>("name");
            var title = location.Value<string>("title");
            if (!string.IsNullOrEmpty(title))
            {
                name = title;
            }

            if (displayName == null)
            {
                displayName = name;
            }
            else
            {
                displayName = name + " > " + displayName;
            }

            var parentLocationId = location.Value<string>("locationID");
            if (!string.IsNullOrEmpty(parentLocationId))
            {
                // On a miss, the whole chain from the parent upward is fetched once and cached, so
                // later recursion steps and sibling locations find their ancestors in the map.
                if (!locationMap.ContainsKey(parentLocationId))
                {
                    var parents = GetParents(parentLocationId, adapter);
                    foreach (var parent in parents)
                    {
                        locationMap[parent.ID] = parent;
                    }
                }

                // Checked again because the parent ID may not exist in the database; the path then
                // ends at this location.
                if (locationMap.ContainsKey(parentLocationId))
                {
                    displayName = GetDisplayName(adapter, locationMap[parentLocationId], locationMap, displayName);
                }
            }

            return displayName;
        }

        /// <summary>
        /// The validation loop runs before any database access. It rejects an entity whose eClass
        /// is set to anything other than Location (compared case-insensitively), and otherwise
        /// writes the canonical "Location".
        /// </summary>
        public List<DynamicEntity> Insert(IEnumerable<DynamicEntity> inputLocations)
        {
            // Validation
            foreach (var location in inputLocations)
            {
                var eClass = location.Value<string>("eClass");
                if (!string.IsNullOrEmpty(eClass) && !eClass.Equals("Location", StringComparison.OrdinalIgnoreCase))
                {
                    throw new UserMessageException(ErrorCode.INVALID_INPUT_PARAMETER, "Only entities with eClass 'Location' allowed.");
                }

                location["eClass"] = "Location";
            }

            using (var adapter = _dam.CreateAdapter())
            {
                if (inputLocations.Any(il => !string.IsNullOrEmpty(il.ID)))
                {
                    // check existing
                    adapter.ExecuteQueryDefinition(new QueryFromODataURL(_model, "Location", new List<KeyValuePair<string, StringValues>> { new KeyValuePair<string, StringValues>("$filter", $"ID in ({string.Join(",", inputLocations.Select(il => $"'{il.ID?.Replace("'", "''")}'"))})") }));
                }

                // The locations are saved with the table permission check turned off; hierarchy
                // tags are filled in afterwards on the returned entities.
                var result = _saveEntities.Save(JObject.FromObject(new { entities = inputLocations }), options: new ServiceSaveEntities.Options { IgnoreTablePermissionCheck = true });
                UpdateNullTags(adapter, result);
                return result;
            }
        }

        /// <summary>
        /// Saved rows that have a name and an empty hierarchyTag take the name as their tag; for
        /// example, name "Freezer 2" with tag "" becomes "Freezer 2". The update entity holds only
        /// ID and hierarchyTag, so only that column is written. The returned row is also changed so
        /// the caller sees the new tag.
        /// </summary>
        private void UpdateNullTags(IDatabaseAdapter adapter, List<DynamicEntity> result)
        {
            var toUpdate = new List<DynamicEntity>();
            foreach (var r in result.Where(r => r.HasField("name") && r.HasField("hierarchyTag") && string.IsNullOrEmpty(r.Value<string>("hierarchyTag"))))
            {
                var l = new DynamicEntity(r.Table, DynamicEntity.EntityState.update);
                r["hierarchyTag"] = r["name"];
                l["hierarchyTag"] = r["hierarchyTag"];
                l.ID = r.ID;
                toUpdate.Add(l);
            }

            adapter.UpdateEntities(toUpdate, false);
        }

        /// <summary>
        /// Validation loads each item's current location, so CheckInOutEntities can record
        /// check-outs from the old locations before the check-in.
        /// </summary>
        public DynamicEntity CheckIn(string locationID, IEnumerable<DynamicEntity> items)
        {
            ValidateAndSetCurrentLocationID(items);
            return CheckInOut(locationID, items, true);
        }

        /// <summary>
        /// Items without a current location are left out of the result. One CheckInOut runs per
        /// distinct current location, and the returned list holds those locations with their
        /// adjusted "available".
        /// </summary>
        public List<DynamicEntity> CheckOut(IEnumerable<DynamicEntity> items)
        {
            ValidateAndSetCurrentLocationID(items);
            // group by existing locations
            var withCurrentLocation = items.Where(i => !string.IsNullOrEmpty(i.Value<string>("locationID")));
            var existingLocations = withCurrentLocation.Select(i => i.Value<string>("locationID")).Distinct().ToList();
            var result = new List<DynamicEntity>();
            foreach (var existingLocationID in existingLocations)
            {
                result.Add(CheckInOut(existingLocationID, withCurrentLocation.Where(i => i.Value<string>("locationID").Equals(existingLocationID, StringComparison.OrdinalIgnoreCase)), false));
            }
            return result;
        }

        private DynamicEntity CheckInOut(string locationID, IEnumerable<DynamicEntity> items, bool checkin)
        {
            // Get throws when the location does not exist, so nothing is saved in that case.
            var location = Get(locationID);
            var capacity = location["capacity"];
            var available = location["available"];
            // Only samples count toward occupancy, as in SetExtraProperties.
            var itemsCount = items.Count(i => i.Table.FullName == "PnS_Sample");
            // Check-in is refused only when the location has a positive capacity and the free
            // count would drop below zero. Example: capacity 10, 8 samples already stored
            // (available 2), checking in 3 samples gives 2 - 3 = -1, so the request is rejected. A
            // capacity of null or 0 means no limit is enforced.
            if (checkin && capacity != null && (int)capacity > 0 && available != null && (int)available - itemsCount < 0)
            {
                throw new UserMessageException(ErrorCode.INVALID_INPUT_PARAMETER, "Not enough capacity in location.");
            }

            // This runs only after the capacity check, so a refused check-in writes nothing.
            CheckInOutEntities(locationID, items, checkin);

            // with inventory, update available count
            if (capacity != null && (int)capacity > 0 && available != null)
            {
                // For a check-out the subtraction is of a negative count, so available grows.
                // Example: available 2 and 3 samples checked out gives 2 - (-3) = 5. The returned
                // entity reflects the change without re-reading the database.
                location["available"] = (int)available - (checkin ? itemsCount : -itemsCount);
            }
            return location;
        }

        /// <summary>
        /// Adds one CheckOut transaction for each distinct previous location, then one CheckIn
        /// transaction at the target for check-in, then the items themselves. Example: two samples
        /// in A and one in B checked into C give CheckOut A (2 items), CheckOut B (1), CheckIn C
        /// (3) and the three items. An item already at the target also gets a CheckOut record for
        /// it.
        /// </summary>
        private List<DynamicEntity> CheckInOutEntities(string locationID, IEnumerable<DynamicEntity> items, bool checkin)
        {
            var list = new List<DynamicEntity>();

            var itemsWithCurrentLocation = items.Where(i => !string.IsNullOrEmpty(i.Value<string>("locationID"))).ToList();
            var existingLocations = itemsWithCurrentLocation.Select(i => i.Value<string>("locationID")).Distinct().ToList();
            foreach (var existingLocationID in existingLocations)
            {
                list.Add(new DynamicEntity
                {
                    { "eClass", "StorageTransaction" },
                    { "locationID", existingLocationID },
                    { "type", CHECK_OUT },
                    { "Dti", Now.Dti },
                    {
                        "StorageTcnItems",
                        itemsWithCurrentLocation.Where(i => i.Value<string>("locationID").Equals(existingLocationID, StringComparison.OrdinalIgnoreCase))
                            .Select(i => new DynamicEntity
                            {
                                { "SubjectClass", i.Value<string>("eClass") },
                                { "SubjectID", i.ID }
                            }).ToList()
                    },
                });
            }

            if (checkin)
            {
                list.Add(new DynamicEntity
                {
                    { "eClass", "StorageTransaction" },
                    { "locationID", locationID },
                    { "type", CHECK_IN },
                    { "Dti", Now.Dti },
                    {
                        "StorageTcnItems",
                        items.Select(i => new DynamicEntity
                        {
                            { "SubjectClass", i.Value<string>("eClass") },
                            { "SubjectID", i.ID }
                        }).ToList()
                    },
                });
            }

            foreach (var item in items)
            {
                // On check-out the item's locationID is cleared to null.
                item["locationID"] = checkin ? locationID : null;
                list.Add(item);
            }

            // All transactions and item updates go to the save service in one call.
            return _saveEntities.Save(JObject.FromObject(new { entities = list }), null);
        }

        /// <summary>
        /// Each item must hold exactly two fields, eClass and id; an item that also carries a name
        /// is rejected. After this method runs, each item also has Table set and its stored
        /// locationID filled in.
        /// </summary>
        private void ValidateAndSetCurrentLocationID(IEnumerable<DynamicEntity> items)
        {
            //validate
            foreach (var i in items)
            {
                if (i.Count != 2 || !i.HasField("eClass") || !i.HasField("id"))
                {
                    throw new UserMessageException(ErrorCode.INVALID_INPUT_PARAMETER, "eClass or id missing on: " + i);
                }
                var table = _model.FindTable(i.Value<string>("eClass"));
                table.FindColumn("LocationID"); // validate PnS_Location
                // Table drives the per-table grouping below and the PnS_Sample count in
                // CheckInOut.
                i.Table = table;
            }

            // populate LocationID from DB
            using (var adapter = _dam.CreateAdapter())
            {
                // One query per table loads all requested IDs with an "in" filter.
                foreach (var entitiesByTable in items.GroupBy(i => i.Table))
                {
                    // load db item
                    var query = new QueryDefinition
                    {
                        View = entitiesByTable.Key,
                        FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "in", entitiesByTable.Select(e => e.ID).ToList())
                    };
                    var existingEntities = adapter.ExecuteQueryDefinition(query).Rows;
                    foreach (var item in entitiesByTable)
                    {
                        // IDs are matched with exact string equality; an ID not found in the table
                        // raises BAD_REQUEST.
                        var existingEntity = existingEntities.FirstOrDefault(e => e.ID == item.ID);
                        if (existingEntity == null)
                        {
                            throw new UserMessageException(ErrorCode.BAD_REQUEST, "Entity does not exist: " + item);
                        }

                        // The stored location, or null when there is none, becomes the item's
                        // locationID; CheckOut and CheckInOutEntities group the items by this
                        // value.
                        item["locationID"] = existingEntity.Value<string>("locationID");
                    }
                }
            }
        }
    }
}
