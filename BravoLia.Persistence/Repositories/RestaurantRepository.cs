/*
 * Reads and writes restaurant dining-room state in SQLite through Dapper: rooms (called zones in
 * the models), the tables placed in them, orders and order items, and kitchen item progress.
 * Simple reads and single-statement writes each open and dispose their own connection from the
 * context. Transfers, merges and order saves run their several statements through the context's
 * RunTransaction. A table row mirrors its active order, so SaveRestaurantOrder, UpdateTableStatus,
 * TransferTable and MergeTables each rewrite parts of its status, total, waiter, active order id
 * and occupied_since. Ids are stored as strings and timestamps as round-trip UTC text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Keeps no state beyond the context, so each call reads or writes the database afresh and
    /// nothing is cached between calls.
    /// </summary>
    public class RestaurantRepository
    {
        /// <summary>
        /// Source of connections and of RunTransaction; each using block below disposes its own
        /// connection, so no connection is shared between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// Seeds a default layout only into empty tables. The rooms step and the tables step are
        /// checked separately, so a database with rooms but no tables still gets tables, hung on
        /// whatever rooms exist. Once both tables have rows, running it again adds nothing.
        /// </summary>
        public void EnsureDefaultZonesAndTables()
        {
            using (var conn = _context.CreateConnection())
            {
                // Counts every room, not just those of one store, so any existing room suppresses
                // the three defaults.
                var count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_rooms;");
                if (count == 0)
                {
                    // Fresh ids on each run. The tables step below finds the rooms again by
                    // sort_order instead of reusing these variables, which only hold values when
                    // rooms were just inserted.
                    var z1 = Guid.NewGuid().ToString();
                    var z2 = Guid.NewGuid().ToString();
                    var z3 = Guid.NewGuid().ToString();

                    // All three rooms share the same literal store_id and get sort_order 1 to 3,
                    // which fixes the order in which tables are assigned below.
                    conn.Execute("INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Salle Principale', 1);", new { id = z1 });
                    conn.Execute("INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Terrasse Jardin', 2);", new { id = z2 });
                    conn.Execute("INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Salon VIP', 3);", new { id = z3 });
                }

                var tCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_tables;");
                if (tCount == 0)
                {
                    // Only Id and Name are selected; the first three rooms in sort_order receive
                    // the tables listed for z1, z2 and z3 in turn.
                    var zones = conn.Query<RestaurantZone>("SELECT id AS Id, name AS Name FROM restaurant_rooms ORDER BY sort_order ASC;").ToList();
                    // With fewer than three rooms, the missing ones fall back to the first, so a
                    // single existing room gets all fourteen tables. The random id is reached only
                    // if the room list is empty, and then the tables point at no room.
                    var z1Id = zones.Count > 0 ? zones[0].Id.ToString() : Guid.NewGuid().ToString();
                    var z2Id = zones.Count > 1 ? zones[1].Id.ToString() : z1Id;
                    var z3Id = zones.Count > 2 ? zones[2].Id.ToString() : z1Id;

                    // Fourteen tables: eight in the first room, four in the second and two in the
                    // third, all starting LIBRE with a zero total. Coordinates step by 130 on a
                    // three-column grid and restart at 50,50 in each room.
                    var tables = new[]
                    {
                        (RoomId: z1Id, Num: "1", Cap: 4,  Status: "LIBRE", Total: 0m, X: 50,  Y: 50),
                        (RoomId: z1Id, Num: "2", Cap: 2,  Status: "LIBRE", Total: 0m, X: 180, Y: 50),
                        (RoomId: z1Id, Num: "3", Cap: 6,  Status: "LIBRE", Total: 0m, X: 310, Y: 50),
                        (RoomId: z1Id, Num: "4", Cap: 4,  Status: "LIBRE", Total: 0m, X: 50,  Y: 180),
                        (RoomId: z1Id, Num: "5", Cap: 4,  Status: "LIBRE", Total: 0m, X: 180, Y: 180),
                        (RoomId: z1Id, Num: "6", Cap: 8,  Status: "LIBRE", Total: 0m, X: 310, Y: 180),
                        (RoomId: z1Id, Num: "7", Cap: 4,  Status: "LIBRE", Total: 0m, X: 50,  Y: 310),
                        (RoomId: z1Id, Num: "8", Cap: 4,  Status: "LIBRE", Total: 0m, X: 180, Y: 310),
                        (RoomId: z2Id, Num: "T1", Cap: 4, Status: "LIBRE", Total: 0m, X: 50,  Y: 50),
                        (RoomId: z2Id, Num: "T2", Cap: 4, Status: "LIBRE", Total: 0m, X: 180, Y: 50),
                        (RoomId: z2Id, Num: "T3", Cap: 6, Status: "LIBRE", Total: 0m, X: 310, Y: 50),
                        (RoomId: z2Id, Num: "T4", Cap: 4, Status: "LIBRE", Total: 0m, X: 50,  Y: 180),
                        (RoomId: z3Id, Num: "VIP 1", Cap: 10, Status: "LIBRE", Total: 0m, X: 50, Y: 50),
                        (RoomId: z3Id, Num: "VIP 2", Cap: 8,  Status: "LIBRE", Total: 0m, X: 180, Y: 50)
                    };

                    // One INSERT per table, each with a new id. The waiter is a cast null because
                    // an anonymous-type member cannot be assigned an untyped null.
                    foreach (var t in tables)
                    {
                        conn.Execute(@"
                        INSERT INTO restaurant_tables (id, room_id, table_number, capacity, status, current_waiter, current_total, position_x, position_y)
                        VALUES (@id, @rId, @num, @cap, @stat, @waiter, @tot, @px, @py);
                    ", new { id = Guid.NewGuid().ToString(), rId = t.RoomId, num = t.Num, cap = t.Cap, stat = t.Status, waiter = (string?)null, tot = t.Total, px = t.X, py = t.Y });
                    }
                }
            }
        }

        /// <summary>
        /// Stores the context only; no connection is opened until a method runs.
        /// </summary>
        public RestaurantRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Inserts one table and fills gaps: an empty Id gets a new Guid, a capacity of zero or
        /// less becomes 4, and a null or empty status becomes LIBRE. ActiveOrderId and
        /// OccupiedSince are not written here. A generated id is not copied back onto the passed
        /// object.
        /// </summary>
        public void AddTable(RestaurantTable table)
        {
            using (var conn = _context.CreateConnection())
            {
                conn.Execute(@"
                INSERT INTO restaurant_tables (id, room_id, table_number, capacity, status, current_waiter, current_total, position_x, position_y)
                VALUES (@id, @roomId, @tableNumber, @capacity, @status, @currentWaiter, @currentTotal, @positionX, @positionY);
            ", new
                {
                    id = (table.Id != Guid.Empty ? table.Id : Guid.NewGuid()).ToString(),
                    roomId = table.RoomId.ToString(),
                    tableNumber = table.TableNumber,
                    capacity = table.Capacity > 0 ? table.Capacity : 4,
                    status = string.IsNullOrEmpty(table.Status) ? "LIBRE" : table.Status,
                    currentWaiter = table.CurrentWaiter,
                    currentTotal = table.CurrentTotal,
                    positionX = table.PositionX,
                    positionY = table.PositionY
                });
            }
        }

        /// <summary>
        /// Deletes only the table row. No order rows are touched, and an unknown id deletes
        /// nothing.
        /// </summary>
        public void DeleteTable(Guid tableId)
        {
            using (var conn = _context.CreateConnection())
            {
                conn.Execute("DELETE FROM restaurant_tables WHERE id = @id;", new { id = tableId.ToString() });
            }
        }

        /// <summary>
        /// Inserts a room as given, except that an empty Id is replaced by a new Guid. Store id,
        /// name and sort order are written without checks.
        /// </summary>
        public void AddZone(RestaurantZone zone)
        {
            using (var conn = _context.CreateConnection())
            {
                conn.Execute("INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, @storeId, @name, @sortOrder);", new
                {
                    id = (zone.Id != Guid.Empty ? zone.Id : Guid.NewGuid()).ToString(),
                    storeId = zone.StoreId.ToString(),
                    name = zone.Name,
                    sortOrder = zone.SortOrder
                });
            }
        }

        /// <summary>
        /// Returns rooms in sort_order. Dapper's Query buffers results by default, so the rows are
        /// all read before the using block disposes the connection.
        /// </summary>
        public IEnumerable<RestaurantZone> GetZones()
        {
            using (var conn = _context.CreateConnection())
            {
                return conn.Query<RestaurantZone>("SELECT id AS Id, store_id AS StoreId, name AS Name, sort_order AS SortOrder FROM restaurant_rooms ORDER BY sort_order ASC;");
            }
        }

        public IEnumerable<RestaurantTable> GetTables(Guid? zoneId = null)
        {
            using (var conn = _context.CreateConnection())
            {
                var sql = @"
                SELECT 
                    rt.id AS Id,
                    rt.room_id AS RoomId,
                    rt.table_number AS TableNumber,
                    rt.capacity AS Capacity,
                    rt.status AS Status,
                    rt.current_waiter AS CurrentWaiter,
                    rt.current_total AS CurrentTotal,
                    rt.active_order_id AS ActiveOrderId,
                    rt.occupied_since AS OccupiedSince,
                    rt.position_x AS PositionX,
                    rt.position_y AS PositionY,
                    rr.name AS ZoneName
                FROM restaurant_tables rt
                LEFT JOIN restaurant_rooms rr ON rt.room_id = rr.id
                WHERE (@zoneId IS NULL OR rt.room_id = @zoneId)
                ORDER BY rt.table_number ASC;";
                // The Guid is converted to text to match the string ids stored in room_id; a null
                // zoneId stays null, which selects all tables.
                return conn.Query<RestaurantTable>(sql, new { zoneId = zoneId?.ToString() });
            }
        }

        /// <summary>
        /// Uses the same columns and join as GetTables for a single id, and returns null when no
        /// row matches.
        /// </summary>
        public RestaurantTable? GetTableById(Guid tableId)
        {
            using (var conn = _context.CreateConnection())
            {
                var sql = @"
                SELECT 
                    rt.id AS Id,
                    rt.room_id AS RoomId,
                    rt.table_number AS TableNumber,
                    rt.capacity AS Capacity,
                    rt.status AS Status,
                    rt.current_waiter AS CurrentWaiter,
                    rt.current_total AS CurrentTotal,
                    rt.active_order_id AS ActiveOrderId,
                    rt.occupied_since AS OccupiedSince,
                    rt.position_x AS PositionX,
                    rt.position_y AS PositionY,
                    rr.name AS ZoneName
                FROM restaurant_tables rt
                LEFT JOIN restaurant_rooms rr ON rt.room_id = rr.id
                WHERE rt.id = @id
                LIMIT 1;";
                return conn.QueryFirstOrDefault<RestaurantTable>(sql, new { id = tableId.ToString() });
            }
        }

        /// <summary>
        /// Overwrites status, total, waiter and active order id together, so the defaults clear
        /// them: calling with only a status sets the total to 0 and the waiter and order id to
        /// null. In the CASE, LIBRE clears occupied_since. Any other status sets it to now only if
        /// it was empty, so a table first occupied and later given another busy status keeps its
        /// first time.
        /// </summary>
        public void UpdateTableStatus(Guid tableId, string status, decimal total = 0, string? waiter = null, Guid? activeOrderId = null)
        {
            using (var conn = _context.CreateConnection())
            {
                // Computed in C# to give the CASE a fallback value; for LIBRE it is null and the
                // CASE never reaches it.
                var occupiedSince = status != "LIBRE" ? DateTime.UtcNow.ToString("o") : null;
                var sql = @"
                UPDATE restaurant_tables 
                SET status = @status, current_total = @total, current_waiter = @waiter, active_order_id = @activeOrderId,
                    occupied_since = CASE WHEN @status = 'LIBRE' THEN NULL WHEN occupied_since IS NULL THEN @occupiedSince ELSE occupied_since END
                WHERE id = @tableId;";
                conn.Execute(sql, new
                {
                    status,
                    total,
                    waiter,
                    activeOrderId = activeOrderId?.ToString(),
                    occupiedSince,
                    tableId = tableId.ToString()
                });
            }
        }

        /// <summary>
        /// Moves a party from one table to another in one transaction. The active order is
        /// re-pointed, the new table copies the old one's state, the old one is reset to LIBRE, and
        /// a transfer log row is written. If either table id is unknown, the lambda returns false
        /// before any write.
        /// </summary>
        public void TransferTable(Guid oldTableId, Guid newTableId, Guid waiterId, string waiterName, string reason)
        {
            _context.RunTransaction((conn, tran) => {
                var oldT = conn.QueryFirstOrDefault<RestaurantTable>("SELECT * FROM restaurant_tables WHERE id = @id;", new { id = oldTableId.ToString() }, tran);
                var newT = conn.QueryFirstOrDefault<RestaurantTable>("SELECT * FROM restaurant_tables WHERE id = @id;", new { id = newTableId.ToString() }, tran);
                
                if (oldT == null || newT == null) return false;

                // Only an order recorded on the old table is moved; its table_number is refreshed
                // to the new table's number.
                if (oldT.ActiveOrderId.HasValue)
                {
                   conn.Execute("UPDATE restaurant_orders SET table_id = @newTableId, table_number = @newTableNumber WHERE id = @orderId;",
                              new { newTableId = newTableId.ToString(), newTableNumber = newT.TableNumber, orderId = oldT.ActiveOrderId.Value.ToString() }, tran);
                }

                // Whatever the new table held before is overwritten. The waiter falls back to the
                // caller's waiterName when the old table had none, and occupied_since keeps the
                // old table's time or becomes now. Status and total come from oldT as read above,
                // so the reset that follows cannot change them.
                conn.Execute(@"
                    UPDATE restaurant_tables
                    SET status = @status, current_total = @total, current_waiter = @waiter, active_order_id = @orderId, occupied_since = @occ
                    WHERE id = @id;",
                    new
                    {
                        id = newTableId.ToString(),
                        status = oldT.Status,
                        total = oldT.CurrentTotal,
                        waiter = oldT.CurrentWaiter ?? waiterName,
                        orderId = oldT.ActiveOrderId?.ToString(),
                        occ = oldT.OccupiedSince?.ToString("o") ?? DateTime.UtcNow.ToString("o")
                    }, tran);

                // Resets the old table after its values were copied; the in-memory oldT still
                // supplies the log values below.
                conn.Execute(@"
                    UPDATE restaurant_tables
                    SET status = 'LIBRE', current_total = 0, current_waiter = NULL, active_order_id = NULL, occupied_since = NULL
                    WHERE id = @id;",
                    new { id = oldTableId.ToString() }, tran);

                // Logs with the same literal store_id that the seeding uses. The reason defaults
                // to Transfert client when null, and the time is this call's UTC moment.
                conn.Execute(@"
                    INSERT INTO table_transfer_logs (id, store_id, old_table_id, old_table_number, new_table_id, new_table_number, order_id, waiter_id, waiter_name, reason, transferred_at)
                    VALUES (@id, '22222222-2222-2222-2222-222222222222', @oldId, @oldNum, @newId, @newNum, @orderId, @wId, @wName, @reason, @now);",
                    new
                    {
                        id = Guid.NewGuid().ToString(),
                        oldId = oldTableId.ToString(),
                        oldNum = oldT.TableNumber,
                        newId = newTableId.ToString(),
                        newNum = newT.TableNumber,
                        orderId = oldT.ActiveOrderId?.ToString(),
                        wId = waiterId.ToString(),
                        wName = waiterName,
                        reason = reason ?? "Transfert client",
                        now = DateTime.UtcNow.ToString("o")
                    }, tran);

                return true;
            });
        }

        /// <summary>
        /// Folds the merged table into the primary one in one transaction; unknown ids return false
        /// before any write. Order rows are combined according to which tables have active orders,
        /// and then both table rows and a merge log are written.
        /// </summary>
        public void MergeTables(Guid primaryTableId, Guid mergedTableId, string waiterName)
        {
            _context.RunTransaction((conn, tran) => {
                var primaryT = conn.QueryFirstOrDefault<RestaurantTable>("SELECT * FROM restaurant_tables WHERE id = @id;", new { id = primaryTableId.ToString() }, tran);
                var mergedT = conn.QueryFirstOrDefault<RestaurantTable>("SELECT * FROM restaurant_tables WHERE id = @id;", new { id = mergedTableId.ToString() }, tran);

                if (primaryT == null || mergedT == null) return false;

                // When both tables have orders, the items move to the primary order, its
                // total_amount grows by the merged order's, and the merged order is deleted. The
                // delete must stay last, because the total update reads the merged amount through
                // its subquery; COALESCE adds 0 if that row is absent.
                if (primaryT.ActiveOrderId.HasValue && mergedT.ActiveOrderId.HasValue)
                {
                    conn.Execute("UPDATE restaurant_order_items SET order_id = @primaryOrderId WHERE order_id = @mergedOrderId;",
                               new { primaryOrderId = primaryT.ActiveOrderId.Value.ToString(), mergedOrderId = mergedT.ActiveOrderId.Value.ToString() }, tran);

                    conn.Execute("UPDATE restaurant_orders SET total_amount = total_amount + COALESCE((SELECT total_amount FROM restaurant_orders WHERE id = @mergedOrderId), 0) WHERE id = @primaryOrderId;",
                               new { primaryOrderId = primaryT.ActiveOrderId.Value.ToString(), mergedOrderId = mergedT.ActiveOrderId.Value.ToString() }, tran);
                    
                    conn.Execute("DELETE FROM restaurant_orders WHERE id = @mergedOrderId;",
                               new { mergedOrderId = mergedT.ActiveOrderId.Value.ToString() }, tran);
                }
                else if (mergedT.ActiveOrderId.HasValue)
                {
                    // When only the merged table has an order, it is re-pointed to the primary
                    // table and becomes its active order. When only the primary has one, or
                    // neither does, no order row changes.
                    conn.Execute("UPDATE restaurant_orders SET table_id = @pId, table_number = @pNum WHERE id = @mergedOrderId;",
                               new { pId = primaryTableId.ToString(), pNum = primaryT.TableNumber, mergedOrderId = mergedT.ActiveOrderId.Value.ToString() }, tran);

                    conn.Execute("UPDATE restaurant_tables SET active_order_id = @mergedOrderId WHERE id = @pId;",
                               new { pId = primaryTableId.ToString(), mergedOrderId = mergedT.ActiveOrderId.Value.ToString() }, tran);
                }

                // Totals add up, for example 42.50 + 18.00 = 60.50 on the primary table. Its
                // waiter and occupied_since are left as they were, it takes the merged order only
                // when it had none, and its status is forced to OCCUPÉE.
                var newTotal = primaryT.CurrentTotal + mergedT.CurrentTotal;
                conn.Execute("UPDATE restaurant_tables SET current_total = @newTotal, status = 'OCCUPÉE' WHERE id = @id;",
                           new { newTotal = newTotal, id = primaryTableId.ToString() }, tran);

                // Resets the merged table exactly as the old table is reset in a transfer.
                conn.Execute("UPDATE restaurant_tables SET status = 'LIBRE', current_total = 0, current_waiter = NULL, active_order_id = NULL, occupied_since = NULL WHERE id = @id;",
                           new { id = mergedTableId.ToString() }, tran);

                // Records both tables' numbers as they were read before the changes.
                conn.Execute(@"
                    INSERT INTO table_merge_logs (id, store_id, primary_table_id, primary_table_number, merged_table_id, merged_table_number, primary_order_id, merged_order_id, waiter_name, merged_at)
                    VALUES (@id, '22222222-2222-2222-2222-222222222222', @pId, @pNum, @mId, @mNum, @pOrd, @mOrd, @wName, @now);",
                    new
                    {
                        id = Guid.NewGuid().ToString(),
                        pId = primaryTableId.ToString(),
                        pNum = primaryT.TableNumber,
                        mId = mergedTableId.ToString(),
                        mNum = mergedT.TableNumber,
                        pOrd = primaryT.ActiveOrderId?.ToString() ?? Guid.NewGuid().ToString(),
                        mOrd = mergedT.ActiveOrderId?.ToString() ?? Guid.NewGuid().ToString(),
                        wName = waiterName,
                        now = DateTime.UtcNow.ToString("o")
                    }, tran);

                return true;
            });
        }

        /// <summary>
        /// Returns only stations with is_active = 1; without an ORDER BY, rows come back in
        /// whatever order SQLite yields.
        /// </summary>
        public IEnumerable<KitchenStationConfig> GetKitchenStations()
        {
            using (var conn = _context.CreateConnection())
            {
                return conn.Query<KitchenStationConfig>("SELECT * FROM kitchen_station_configs WHERE is_active = 1;");
            }
        }

        public IEnumerable<RestaurantOrderItem> GetKitchenOrders(string? station = null)
        {
            using (var conn = _context.CreateConnection())
            {
                var sql = @"
                SELECT 
                    roi.id AS Id,
                    roi.order_id AS OrderId,
                    roi.product_id AS ProductId,
                    roi.product_name AS ProductName,
                    roi.quantity AS Quantity,
                    roi.unit_price AS UnitPrice,
                    roi.notes AS Notes,
                    roi.station AS Station,
                    roi.kitchen_status AS KitchenStatus,
                    roi.created_at AS CreatedAt,
                    roi.preparation_started_at AS PreparationStartedAt,
                    roi.ready_at AS ReadyAt,
                    roi.served_at AS ServedAt
                FROM restaurant_order_items roi
                WHERE roi.kitchen_status NOT IN ('SERVI', 'ANNULÉ')
                  AND (@station IS NULL OR roi.station = @station)
                ORDER BY roi.created_at ASC;";
                return conn.Query<RestaurantOrderItem>(sql, new { station });
            }
        }

        /// <summary>
        /// Sets kitchen_status and stamps the time column that the switch picks. Any other status
        /// changes only kitchen_status and leaves earlier stamps alone. Repeating a status
        /// overwrites its stamp with the new time.
        /// </summary>
        public void UpdateKitchenItemStatus(Guid itemId, string status)
        {
            using (var conn = _context.CreateConnection())
            {
                var now = DateTime.UtcNow.ToString("o");
                var extraField = status switch
                {
                    "EN_PRÉPARATION" => ", preparation_started_at = @now",
                    "PRÊT" => ", ready_at = @now",
                    "SERVI" => ", served_at = @now",
                    _ => ""
                };
                // Only one of the fixed fragments is concatenated, and the status itself stays a
                // parameter. For example, PRÊT yields SET kitchen_status = @status , ready_at =
                // @now WHERE id = @id. @now is passed even when no fragment uses it.
                var sql = "UPDATE restaurant_order_items SET kitchen_status = @status " + extraField + " WHERE id = @id;";
                conn.Execute(sql, new { status, id = itemId.ToString(), now });
            }
        }

        /// <summary>
        /// Returns the newest order on the table whose status is neither CLÔTURÉ nor ANNULÉ, with
        /// its items attached in creation order, or null when there is none. Both queries share one
        /// connection.
        /// </summary>
        public RestaurantOrder? GetActiveOrderByTable(Guid tableId)
        {
            using (var conn = _context.CreateConnection())
            {
                var order = conn.QueryFirstOrDefault<RestaurantOrder>(@"SELECT * FROM restaurant_orders WHERE table_id = @tableId AND status NOT IN ('CLÔTURÉ', 'ANNULÉ') ORDER BY created_at DESC LIMIT 1;",
                    new { tableId = tableId.ToString() });

                if (order != null)
                {
                    order.Items = conn.Query<RestaurantOrderItem>(@"SELECT * FROM restaurant_order_items WHERE order_id = @orderId ORDER BY created_at ASC;",
                        new { orderId = order.Id.ToString() }).ToList();
                }

                return order;
            }
        }

        /// <summary>
        /// Upserts an order, its items and the table's live state in one transaction. A new order
        /// id is inserted with created_at set to now. An existing one has only total_amount and
        /// status updated, so its table, table number and waiter stay as first saved.
        /// </summary>
        public void SaveRestaurantOrder(RestaurantOrder order)
        {
            _context.RunTransaction((conn, tran) => {
                var exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_orders WHERE id = @id;", new { id = order.Id.ToString() }, tran) > 0;
                // One timestamp for the whole save, used for a new order, new items and the
                // table's occupied_since.
                var now = DateTime.UtcNow.ToString("o");

                if (!exists)
                {
                    conn.Execute(@"
                        INSERT INTO restaurant_orders (id, table_id, table_number, waiter_name, total_amount, status, created_at)
                        VALUES (@id, @tId, @tNum, @waiter, @tot, @stat, @now);",
                        new
                        {
                            id = order.Id.ToString(),
                            tId = order.TableId.ToString(),
                            tNum = order.TableNumber,
                            waiter = order.WaiterName,
                            tot = order.TotalAmount,
                            stat = order.Status,
                            now = now
                        }, tran);
                }
                else
                {
                    conn.Execute(@"
                        UPDATE restaurant_orders
                        SET total_amount = @tot, status = @stat
                        WHERE id = @id;",
                        new
                        {
                            tot = order.TotalAmount,
                            stat = order.Status,
                            id = order.Id.ToString()
                        }, tran);
                }

                // Items absent from the order are removed. Existing items are updated in place,
                // keeping their created_at and preparation, ready and served timestamps; new items
                // are inserted with created_at set to this save's time. Item ids are kept when
                // non-empty, so callers can still address them afterwards.
                var keepIds = order.Items.Where(i => i.Id != Guid.Empty).Select(i => i.Id.ToString()).ToList();
                // Dapper expands keepIds into one parameter per id. The delete runs before the
                // loop, so rows updated or inserted below are not removed by it.
                conn.Execute("DELETE FROM restaurant_order_items WHERE order_id = @id AND id NOT IN @keepIds;", new { id = order.Id.ToString(), keepIds }, tran);

                foreach (var item in order.Items)
                {
                    // Empty fields get defaults: station CUISINE and kitchen status EN_ATTENTE. An
                    // empty Id gets a new Guid, which is not written back to the item object.
                    var itemParams = new
                        {
                            id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            ordId = order.Id.ToString(),
                            pId = item.ProductId.ToString(),
                            pName = item.ProductName,
                            qty = item.Quantity,
                            price = item.UnitPrice,
                            notes = item.Notes,
                            st = string.IsNullOrEmpty(item.Station) ? "CUISINE" : item.Station,
                            stat = string.IsNullOrEmpty(item.KitchenStatus) ? "EN_ATTENTE" : item.KitchenStatus,
                            now = now
                        };
                    // Tries an update first and inserts only when no row with this id belongs to
                    // this order. The order_id condition keeps the update from touching another
                    // order's item.
                    var updated = conn.Execute(@"
                        UPDATE restaurant_order_items
                        SET product_id = @pId, product_name = @pName, quantity = @qty, unit_price = @price, notes = @notes, station = @st, kitchen_status = @stat
                        WHERE id = @id AND order_id = @ordId;", itemParams, tran);
                    if (updated == 0)
                    {
                        conn.Execute(@"
                        INSERT INTO restaurant_order_items (id, order_id, product_id, product_name, quantity, unit_price, notes, station, kitchen_status, created_at)
                        VALUES (@id, @ordId, @pId, @pName, @qty, @price, @notes, @st, @stat, @now);", itemParams, tran);
                    }
                }

                // Marks the order's table OCCUPÉE regardless of the order's status and copies the
                // total, waiter and order id onto it. occupied_since is set to now only if empty,
                // so repeated saves keep the first time.
                conn.Execute(@"
                    UPDATE restaurant_tables
                    SET status = 'OCCUPÉE', current_total = @tot, current_waiter = @waiter, active_order_id = @ordId,
                        occupied_since = CASE WHEN occupied_since IS NULL THEN @now ELSE occupied_since END
                    WHERE id = @tId;",
                    new
                    {
                        tot = order.TotalAmount,
                        waiter = order.WaiterName,
                        ordId = order.Id.ToString(),
                        tId = order.TableId.ToString(),
                        now = now
                    }, tran);

                return true;
            });
        }
    }
}
