/*
 * Manages delivery drivers and delivery slips in SQLite through Dapper, with one short-lived
 * connection per method. Drivers and deliveries each follow the same pattern: count rows by id,
 * then insert a full row or update a subset of its columns. Deliveries store the driver both as an
 * id and as a copied name. They also carry optional order and sale links, which become NULL when
 * absent. UpdateDeliveryStatus changes only the status, the driver columns and the delivery
 * timestamp, and leaves the rest of the slip untouched.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class DeliveryRepository
    {
        /// <summary>
        /// Shared factory for connections, set once by the constructor.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public DeliveryRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        // ==================== DELIVERY DRIVERS (LIVREURS) ====================

        /// <summary>
        /// Récupère tous les livreurs actifs enregistrés.
        /// </summary>
        public IEnumerable<DeliveryDriver> GetDrivers()
        {
            using var conn = _context.CreateConnection();
            // Only active drivers are returned, and availability is not filtered. No method in
            // this class lists deactivated drivers.
            string sql = "SELECT * FROM delivery_drivers WHERE is_active = 1 ORDER BY name ASC;";
            return conn.Query<DeliveryDriver>(sql);
        }

        /// <summary>
        /// Enregistre ou met à jour un livreur.
        /// </summary>
        public void SaveDriver(DeliveryDriver driver)
        {
            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM delivery_drivers WHERE id = @id;";
            // The existence check by id decides whether the driver is inserted or updated.
            bool exists = conn.ExecuteScalar<int>(checkSql, new { id = driver.Id.ToString() }) > 0;

            if (!exists)
            {
                string sql = @"
                    INSERT INTO delivery_drivers (id, tenant_id, name, phone, vehicle, is_available, total_deliveries, is_active, created_at)
                    VALUES (@Id, @TenantId, @Name, @Phone, @Vehicle, @IsAvailable, @TotalDeliveries, @IsActive, @CreatedAt);";
                // Unlike the delivery insert, created_at comes from the driver object rather than
                // from the current time.
                conn.Execute(sql, new {
                    Id = driver.Id.ToString(),
                    TenantId = driver.TenantId.ToString(),
                    Name = driver.Name,
                    Phone = driver.Phone,
                    Vehicle = driver.Vehicle,
                    IsAvailable = driver.IsAvailable ? 1 : 0,
                    TotalDeliveries = driver.TotalDeliveries,
                    IsActive = driver.IsActive ? 1 : 0,
                    CreatedAt = driver.CreatedAt.ToString("o")
                });
            }
            else
            {
                string sql = @"
                    UPDATE delivery_drivers 
                    SET name = @Name, phone = @Phone, vehicle = @Vehicle, is_available = @IsAvailable, is_active = @IsActive
                    WHERE id = @Id;";
                // tenant_id, total_deliveries and created_at are left out of the update, so
                // SaveDriver can set the delivery count only when the driver is first inserted.
                conn.Execute(sql, new {
                    Id = driver.Id.ToString(),
                    Name = driver.Name,
                    Phone = driver.Phone,
                    Vehicle = driver.Vehicle,
                    IsAvailable = driver.IsAvailable ? 1 : 0,
                    IsActive = driver.IsActive ? 1 : 0
                });
            }
        }

        /// <summary>
        /// Désactive un livreur (soft-delete).
        /// </summary>
        public void DeactivateDriver(Guid id)
        {
            using var conn = _context.CreateConnection();
            // The driver row stays in place, and links stored on existing deliveries are not
            // changed.
            string sql = "UPDATE delivery_drivers SET is_active = 0 WHERE id = @id;";
            conn.Execute(sql, new { id = id.ToString() });
        }

        // ==================== LIVRAISONS (DELIVERIES) ====================

        /// <summary>
        /// Récupère l'ensemble des livraisons ou les filtre par statut et par recherche (numéro ou nom du client).
        /// </summary>
        public IEnumerable<Delivery> GetDeliveries(string statusFilter = null, string query = null)
        {
            using var conn = _context.CreateConnection();
            // Both filters are optional when passed as null. The status must match exactly, while
            // the text is searched in the delivery number or the customer name, and the newest
            // deliveries come first.
            string sql = @"
                SELECT * FROM deliveries 
                WHERE (@statusFilter IS NULL OR status = @statusFilter)
                  AND (@query IS NULL OR delivery_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";

            return conn.Query<Delivery>(sql, new { statusFilter, query });
        }

        /// <summary>
        /// Crée ou met à jour un bon de livraison.
        /// </summary>
        public void SaveDelivery(Delivery del)
        {
            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM deliveries WHERE id = @id;";
            bool exists = conn.ExecuteScalar<int>(checkSql, new { id = del.Id.ToString() }) > 0;
            string now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                // A number is generated only for a new delivery without one, and any number
                // supplied by the caller is kept.
                if (string.IsNullOrEmpty(del.DeliveryNumber))
                {
                    // The count covers every existing delivery, whatever its year. With 41 rows
                    // the number becomes LIV-, then the current UTC year, then -000042.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM deliveries;") + 1;
                    del.DeliveryNumber = $"LIV-{DateTime.UtcNow.Year}-{count:D6}";
                }

                string sql = @"
                    INSERT INTO deliveries (id, tenant_id, order_id, sale_id, delivery_number, order_number, customer_name, customer_phone, delivery_address, driver_id, driver_name, total_amount, status, notes, created_at, scheduled_at)
                    VALUES (@Id, @TenantId, @OrderId, @SaleId, @DeliveryNumber, @OrderNumber, @CustomerName, @CustomerPhone, @DeliveryAddress, @DriverId, @DriverName, @TotalAmount, @Status, @Notes, @CreatedAt, @ScheduledAt);";
                
                // Optional ids are converted with ?., so a missing order, sale or driver is stored
                // as NULL.
                conn.Execute(sql, new {
                    Id = del.Id.ToString(),
                    TenantId = del.TenantId.ToString(),
                    OrderId = del.OrderId?.ToString(),
                    SaleId = del.SaleId?.ToString(),
                    DeliveryNumber = del.DeliveryNumber,
                    OrderNumber = del.OrderNumber,
                    CustomerName = del.CustomerName,
                    CustomerPhone = del.CustomerPhone,
                    DeliveryAddress = del.DeliveryAddress,
                    DriverId = del.DriverId?.ToString(),
                    DriverName = del.DriverName,
                    TotalAmount = del.TotalAmount,
                    Status = del.Status,
                    Notes = del.Notes,
                    CreatedAt = now,
                    ScheduledAt = del.ScheduledAt?.ToString("o")
                });
            }
            else
            {
                // order_id, sale_id, delivery_number, order_number, scheduled_at, created_at and
                // delivered_at keep their stored values on update.
                string sql = @"
                    UPDATE deliveries 
                    SET customer_name = @CustomerName, customer_phone = @CustomerPhone, delivery_address = @DeliveryAddress,
                        driver_id = @DriverId, driver_name = @DriverName, total_amount = @TotalAmount, status = @Status, notes = @Notes
                    WHERE id = @Id;";
                
                conn.Execute(sql, new {
                    Id = del.Id.ToString(),
                    CustomerName = del.CustomerName,
                    CustomerPhone = del.CustomerPhone,
                    DeliveryAddress = del.DeliveryAddress,
                    DriverId = del.DriverId?.ToString(),
                    DriverName = del.DriverName,
                    TotalAmount = del.TotalAmount,
                    Status = del.Status,
                    Notes = del.Notes
                });
            }
        }

        /// <summary>
        /// Modifie le statut opérationnel d'une livraison et assigne éventuellement un livreur.
        /// </summary>
        public void UpdateDeliveryStatus(Guid deliveryId, string status, Guid? driverId = null, string driverName = null)
        {
            using var conn = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");
            // Only the exact string "LIVRÉE", with its accent, sets the delivery time. Any other
            // status writes NULL, which clears a time recorded earlier, for example when a
            // delivered slip is moved back to another status.
            string deliveredAt = (status == "LIVRÉE") ? now : null;

            // The driver columns are written only when an id is given. A driverName passed without
            // a driverId is therefore ignored, and the current assignment is kept.
            if (driverId != null)
            {
                string sql = @"
                    UPDATE deliveries 
                    SET status = @status, driver_id = @driverId, driver_name = @driverName, delivered_at = @deliveredAt
                    WHERE id = @deliveryId;";
                
                conn.Execute(sql, new {
                    status = status,
                    driverId = driverId.Value.ToString(),
                    driverName = driverName,
                    deliveredAt = deliveredAt,
                    deliveryId = deliveryId.ToString()
                });
            }
            else
            {
                // This statement leaves driver_id and driver_name untouched, so the driver already
                // assigned stays in place.
                string sql = @"
                    UPDATE deliveries 
                    SET status = @status, delivered_at = @deliveredAt
                    WHERE id = @deliveryId;";
                
                conn.Execute(sql, new {
                    status = status,
                    deliveredAt = deliveredAt,
                    deliveryId = deliveryId.ToString()
                });
            }
        }
    }
}
