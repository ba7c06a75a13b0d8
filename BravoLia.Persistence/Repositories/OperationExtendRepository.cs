/*
 * Dapper data access over SQLite for three tables: warehouses, card payment devices in
 * tpe_devices, and their transactions in tpe_transactions. Each method opens its own connection
 * through the shared context, runs one or a few statements, and disposes the connection when it
 * returns, so no database transaction spans two calls. Guid keys are written and compared as their
 * ToString text, so every lookup depends on rows holding that same text form. Reads pull in store,
 * terminal and user names through LEFT JOINs and rely on the column aliases to map onto model
 * properties by name. Saves choose insert or update by first counting rows with the given id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Reads and writes warehouse rows. Removal is a soft delete through is_active, and created_at
    /// and updated_at come from SQLite's datetime('now') rather than the .NET clock.
    /// </summary>
    public class WarehouseRepository
    {
        /// <summary>
        /// Used only to create a fresh connection for each call. This class never disposes the
        /// context itself.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public WarehouseRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the tenant's active warehouses with their store names filled in. A tenant with
        /// no active rows gives an empty sequence, not null.
        /// </summary>
        public IEnumerable<Warehouse> GetWarehouses(Guid tenantId)
        {
            // Dapper buffers rows by default, so the returned sequence is already in memory when
            // this connection is disposed at the end of the method.
            using var connection = _context.CreateConnection();
            // Only warehouses of the requested tenant are returned. Inactive rows never appear. The
            // default warehouse sorts first, then the rest by name.
            const string sql = @"
                SELECT 
                    w.id AS Id,
                    w.tenant_id AS TenantId,
                    w.store_id AS StoreId,
                    w.code AS Code,
                    w.name AS Name,
                    w.address AS Address,
                    w.city AS City,
                    w.phone AS Phone,
                    w.manager_name AS ManagerName,
                    w.description AS Description,
                    w.surface_m2 AS SurfaceM2,
                    w.is_default AS IsDefault,
                    w.is_active AS IsActive,
                    COALESCE(s.name, 'Non Assigné') AS StoreName
                FROM warehouses w
                LEFT JOIN stores s ON w.store_id = s.id
                WHERE w.tenant_id = @tId
                  AND w.is_active = 1
                ORDER BY w.is_default DESC, w.name ASC;";

            // The tenant Guid is sent as text so it compares equal to the text stored in
            // tenant_id.
            return connection.Query<Warehouse>(sql, new { tId = tenantId.ToString() });
        }

        /// <summary>
        /// Unlike GetWarehouses, this does not filter on is_active, so a soft-deleted warehouse is
        /// still found. Returns null when no row has the id.
        /// </summary>
        public Warehouse? GetWarehouseById(Guid id)
        {
            using var connection = _context.CreateConnection();
            // The LEFT JOIN keeps warehouses whose store_id is null or points at no store row. For
            // those, COALESCE puts the 'Non Assigné' label into StoreName instead of null.
            const string sql = @"
                SELECT 
                    w.id AS Id,
                    w.tenant_id AS TenantId,
                    w.store_id AS StoreId,
                    w.code AS Code,
                    w.name AS Name,
                    w.address AS Address,
                    w.city AS City,
                    w.phone AS Phone,
                    w.manager_name AS ManagerName,
                    w.description AS Description,
                    w.surface_m2 AS SurfaceM2,
                    w.is_default AS IsDefault,
                    w.is_active AS IsActive,
                    COALESCE(s.name, 'Non Assigné') AS StoreName
                FROM warehouses w
                LEFT JOIN stores s ON w.store_id = s.id
                WHERE w.id = @id;";

            return connection.QueryFirstOrDefault<Warehouse>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Upserts by id. An unknown id inserts a new active row, and a known id overwrites the
        /// editable columns. tenant_id and created_at are only written on insert, and the update
        /// path never changes them.
        /// </summary>
        public void SaveWarehouse(Warehouse w)
        {
            using var connection = _context.CreateConnection();
            // Any matching row, not exactly one, sends the save down the update branch.
            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM warehouses WHERE id = @id;", new { id = w.Id.ToString() }) > 0;
            
            // Keeps one default per tenant among rows saved here. Example: tenant has A as default
            // and B is saved with IsDefault true. Every warehouse of the tenant, A and B included,
            // gets is_default 0, then the write below sets B back to 1, so B becomes the only
            // default. Saving with IsDefault false leaves other warehouses untouched.
            if (w.IsDefault)
            {
                // This clears by w.TenantId, which on the update path is not written to the row,
                // so it must match the row's stored tenant to have the intended effect.
                connection.Execute("UPDATE warehouses SET is_default = 0 WHERE tenant_id = @tId;", new { tId = w.TenantId.ToString() });
            }

            if (!exists)
            {
                // is_active is fixed to 1 here, so w.IsActive has no effect on a new row.
                const string insertSql = @"
                    INSERT INTO warehouses (
                        id, tenant_id, store_id, code, name, address, city, 
                        phone, manager_name, description, surface_m2, is_default, 
                        is_active, created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @StoreId, @Code, @Name, @Address, @City,
                        @Phone, @ManagerName, @Description, @SurfaceM2, @IsDefault,
                        1, datetime('now'), datetime('now')
                    );";
                // StoreId?.ToString() sends a database null when no store is set; reads then show
                // the fallback store label. Booleans are sent as 1 or 0 to match the integer
                // columns the queries compare against.
                connection.Execute(insertSql, new
                {
                    Id = w.Id.ToString(),
                    TenantId = w.TenantId.ToString(),
                    StoreId = w.StoreId?.ToString(),
                    w.Code,
                    w.Name,
                    w.Address,
                    w.City,
                    w.Phone,
                    w.ManagerName,
                    w.Description,
                    w.SurfaceM2,
                    IsDefault = w.IsDefault ? 1 : 0
                });
            }
            else
            {
                // updated_at is refreshed and created_at is left as it was. The update matches on
                // id alone.
                const string updateSql = @"
                    UPDATE warehouses SET 
                        store_id = @StoreId,
                        code = @Code,
                        name = @Name,
                        address = @Address,
                        city = @City,
                        phone = @Phone,
                        manager_name = @ManagerName,
                        description = @Description,
                        surface_m2 = @SurfaceM2,
                        is_default = @IsDefault,
                        is_active = @IsActive,
                        updated_at = datetime('now')
                    WHERE id = @Id;";
                // IsActive is passed on this path, so saving an existing warehouse can reactivate
                // one removed by DeleteWarehouse.
                connection.Execute(updateSql, new
                {
                    Id = w.Id.ToString(),
                    StoreId = w.StoreId?.ToString(),
                    w.Code,
                    w.Name,
                    w.Address,
                    w.City,
                    w.Phone,
                    w.ManagerName,
                    w.Description,
                    w.SurfaceM2,
                    IsDefault = w.IsDefault ? 1 : 0,
                    IsActive = w.IsActive ? 1 : 0
                });
            }
        }

        /// <summary>
        /// Soft delete: sets is_active to 0. GetWarehouses stops returning the row, while
        /// GetWarehouseById still finds it. An unknown id updates no row and raises no error.
        /// </summary>
        public void DeleteWarehouse(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("UPDATE warehouses SET is_active = 0, updated_at = datetime('now') WHERE id = @id;", new { id = id.ToString() });
        }
    }

    /// <summary>
    /// Stores card payment devices and the transactions recorded against them. Timestamps are made
    /// in .NET as DateTime.UtcNow in the round-trip "o" format, unlike the warehouse table's SQLite
    /// datetime text.
    /// </summary>
    public class TpeRepository
    {
        private readonly SqliteDatabaseContext _context;

        public TpeRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IEnumerable<TpeDevice> GetTpeDevices(Guid tenantId, Guid? storeId = null)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    t.id AS Id,
                    t.tenant_id AS TenantId,
                    t.store_id AS StoreId,
                    t.assigned_terminal_id AS AssignedTerminalId,
                    t.is_backup_device AS IsBackupDevice,
                    t.internal_code AS InternalCode,
                    t.name AS Name,
                    t.serial_number AS SerialNumber,
                    t.brand AS Brand,
                    t.model AS Model,
                    t.device_type AS DeviceType,
                    t.firmware_version AS FirmwareVersion,
                    t.provider_name AS ProviderName,
                    t.acquirer_bank AS AcquirerBank,
                    t.terminal_id_tid AS TerminalIdTid,
                    t.merchant_id_mid AS MerchantIdMid,
                    t.connection_type AS ConnectionType,
                    t.ip_address AS IpAddress,
                    t.port AS Port,
                    t.com_port AS ComPort,
                    t.baud_rate AS BaudRate,
                    t.timeout_seconds AS TimeoutSeconds,
                    t.protocol_type AS ProtocolType,
                    t.config_json AS ConfigJson,
                    t.status AS Status,
                    t.is_active AS IsActive,
                    t.last_heartbeat_at AS LastHeartbeatAt,
                    t.created_at AS CreatedAt,
                    t.updated_at AS UpdatedAt,
                    s.name AS StoreName,
                    term.name AS AssignedTerminalName
                FROM tpe_devices t
                LEFT JOIN stores s ON t.store_id = s.id
                LEFT JOIN terminals term ON t.assigned_terminal_id = term.id
                WHERE t.tenant_id = @tId AND (@sId IS NULL OR t.store_id = @sId)
                ORDER BY t.internal_code ASC;";

            // A null storeId becomes a database null rather than empty text, which is what makes
            // the IS NULL branch of the filter apply.
            return connection.Query<TpeDevice>(sql, new
            {
                tId = tenantId.ToString(),
                sId = storeId?.ToString()
            });
        }

        /// <summary>
        /// Looks a device up by id regardless of is_active. Returns null when no row matches.
        /// </summary>
        public TpeDevice? GetTpeById(Guid id)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    t.id AS Id,
                    t.tenant_id AS TenantId,
                    t.store_id AS StoreId,
                    t.assigned_terminal_id AS AssignedTerminalId,
                    t.is_backup_device AS IsBackupDevice,
                    t.internal_code AS InternalCode,
                    t.name AS Name,
                    t.serial_number AS SerialNumber,
                    t.brand AS Brand,
                    t.model AS Model,
                    t.device_type AS DeviceType,
                    t.firmware_version AS FirmwareVersion,
                    t.provider_name AS ProviderName,
                    t.acquirer_bank AS AcquirerBank,
                    t.terminal_id_tid AS TerminalIdTid,
                    t.merchant_id_mid AS MerchantIdMid,
                    t.connection_type AS ConnectionType,
                    t.ip_address AS IpAddress,
                    t.port AS Port,
                    t.com_port AS ComPort,
                    t.baud_rate AS BaudRate,
                    t.timeout_seconds AS TimeoutSeconds,
                    t.protocol_type AS ProtocolType,
                    t.config_json AS ConfigJson,
                    t.status AS Status,
                    t.is_active AS IsActive,
                    t.last_heartbeat_at AS LastHeartbeatAt,
                    t.created_at AS CreatedAt,
                    t.updated_at AS UpdatedAt,
                    s.name AS StoreName,
                    term.name AS AssignedTerminalName
                FROM tpe_devices t
                LEFT JOIN stores s ON t.store_id = s.id
                LEFT JOIN terminals term ON t.assigned_terminal_id = term.id
                WHERE t.id = @id;";

            return connection.QueryFirstOrDefault<TpeDevice>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Picks the one active device assigned to a terminal. is_backup_device ASC puts non-backup
        /// devices (0) before backups (1), and created_at ASC then prefers the oldest. Example: a
        /// backup created first and a non-backup created later are both assigned, and the
        /// non-backup is returned. If only backups are active, the oldest backup is returned.
        /// </summary>
        public TpeDevice? GetTpeByTerminal(Guid terminalId)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    t.id AS Id,
                    t.tenant_id AS TenantId,
                    t.store_id AS StoreId,
                    t.assigned_terminal_id AS AssignedTerminalId,
                    t.is_backup_device AS IsBackupDevice,
                    t.internal_code AS InternalCode,
                    t.name AS Name,
                    t.serial_number AS SerialNumber,
                    t.brand AS Brand,
                    t.model AS Model,
                    t.device_type AS DeviceType,
                    t.firmware_version AS FirmwareVersion,
                    t.provider_name AS ProviderName,
                    t.acquirer_bank AS AcquirerBank,
                    t.terminal_id_tid AS TerminalIdTid,
                    t.merchant_id_mid AS MerchantIdMid,
                    t.connection_type AS ConnectionType,
                    t.ip_address AS IpAddress,
                    t.port AS Port,
                    t.com_port AS ComPort,
                    t.baud_rate AS BaudRate,
                    t.timeout_seconds AS TimeoutSeconds,
                    t.protocol_type AS ProtocolType,
                    t.config_json AS ConfigJson,
                    t.status AS Status,
                    t.is_active AS IsActive,
                    t.last_heartbeat_at AS LastHeartbeatAt,
                    t.created_at AS CreatedAt,
                    t.updated_at AS UpdatedAt,
                    s.name AS StoreName,
                    term.name AS AssignedTerminalName
                FROM tpe_devices t
                LEFT JOIN stores s ON t.store_id = s.id
                LEFT JOIN terminals term ON t.assigned_terminal_id = term.id
                WHERE t.assigned_terminal_id = @termId AND t.is_active = 1
                ORDER BY t.is_backup_device ASC, t.created_at ASC
                LIMIT 1;";

            // Returns null when the terminal has no active assigned device.
            return connection.QueryFirstOrDefault<TpeDevice>(sql, new { termId = terminalId.ToString() });
        }

        /// <summary>
        /// Upserts a device by id. Unlike SaveWarehouse, the insert honours IsActive, and no flag
        /// is cleared on other devices. This holds for is_backup_device too, so several non-backup
        /// devices can share a terminal.
        /// </summary>
        public void SaveTpeDevice(TpeDevice device)
        {
            using var connection = _context.CreateConnection();
            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tpe_devices WHERE id = @id;", new { id = device.Id.ToString() }) > 0;
            // Computed once, so a new row gets identical created_at and updated_at. UTC "o"
            // strings have a fixed width, so text ordering on these columns follows time order.
            var now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                const string insertSql = @"
                    INSERT INTO tpe_devices (
                        id, tenant_id, store_id, assigned_terminal_id, is_backup_device,
                        internal_code, name, serial_number, brand, model, device_type,
                        firmware_version, provider_name, acquirer_bank, terminal_id_tid,
                        merchant_id_mid, connection_type, ip_address, port, com_port,
                        baud_rate, timeout_seconds, protocol_type, config_json, status,
                        is_active, created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @StoreId, @AssignedTerminalId, @IsBackupDevice,
                        @InternalCode, @Name, @SerialNumber, @Brand, @Model, @DeviceType,
                        @FirmwareVersion, @ProviderName, @AcquirerBank, @TerminalIdTid,
                        @MerchantIdMid, @ConnectionType, @IpAddress, @Port, @ComPort,
                        @BaudRate, @TimeoutSeconds, @ProtocolType, @ConfigJson, @Status,
                        @IsActive, @CreatedAt, @UpdatedAt
                    );";
                // A null AssignedTerminalId stores the device as unassigned, and GetTpeByTerminal
                // cannot return it.
                connection.Execute(insertSql, new
                {
                    Id = device.Id.ToString(),
                    TenantId = device.TenantId.ToString(),
                    StoreId = device.StoreId.ToString(),
                    AssignedTerminalId = device.AssignedTerminalId?.ToString(),
                    IsBackupDevice = device.IsBackupDevice ? 1 : 0,
                    device.InternalCode,
                    device.Name,
                    device.SerialNumber,
                    device.Brand,
                    device.Model,
                    device.DeviceType,
                    device.FirmwareVersion,
                    device.ProviderName,
                    device.AcquirerBank,
                    device.TerminalIdTid,
                    device.MerchantIdMid,
                    device.ConnectionType,
                    device.IpAddress,
                    device.Port,
                    device.ComPort,
                    device.BaudRate,
                    device.TimeoutSeconds,
                    device.ProtocolType,
                    device.ConfigJson,
                    device.Status,
                    IsActive = device.IsActive ? 1 : 0,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
            else
            {
                // tenant_id, created_at and last_heartbeat_at are left unchanged. The heartbeat is
                // only written by UpdateTpeStatus.
                const string updateSql = @"
                    UPDATE tpe_devices SET
                        store_id = @StoreId,
                        assigned_terminal_id = @AssignedTerminalId,
                        is_backup_device = @IsBackupDevice,
                        internal_code = @InternalCode,
                        name = @Name,
                        serial_number = @SerialNumber,
                        brand = @Brand,
                        model = @Model,
                        device_type = @DeviceType,
                        firmware_version = @FirmwareVersion,
                        provider_name = @ProviderName,
                        acquirer_bank = @AcquirerBank,
                        terminal_id_tid = @TerminalIdTid,
                        merchant_id_mid = @MerchantIdMid,
                        connection_type = @ConnectionType,
                        ip_address = @IpAddress,
                        port = @Port,
                        com_port = @ComPort,
                        baud_rate = @BaudRate,
                        timeout_seconds = @TimeoutSeconds,
                        protocol_type = @ProtocolType,
                        config_json = @ConfigJson,
                        status = @Status,
                        is_active = @IsActive,
                        updated_at = @UpdatedAt
                    WHERE id = @Id;";
                connection.Execute(updateSql, new
                {
                    Id = device.Id.ToString(),
                    StoreId = device.StoreId.ToString(),
                    AssignedTerminalId = device.AssignedTerminalId?.ToString(),
                    IsBackupDevice = device.IsBackupDevice ? 1 : 0,
                    device.InternalCode,
                    device.Name,
                    device.SerialNumber,
                    device.Brand,
                    device.Model,
                    device.DeviceType,
                    device.FirmwareVersion,
                    device.ProviderName,
                    device.AcquirerBank,
                    device.TerminalIdTid,
                    device.MerchantIdMid,
                    device.ConnectionType,
                    device.IpAddress,
                    device.Port,
                    device.ComPort,
                    device.BaudRate,
                    device.TimeoutSeconds,
                    device.ProtocolType,
                    device.ConfigJson,
                    device.Status,
                    IsActive = device.IsActive ? 1 : 0,
                    UpdatedAt = now
                });
            }
        }

        /// <summary>
        /// Removes the row outright, unlike DeleteWarehouse. Any transaction rows still pointing at
        /// the id are still returned by GetTpeTransactions, with TpeName and TpeModel null because
        /// of the LEFT JOIN.
        /// </summary>
        public void DeleteTpeDevice(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("DELETE FROM tpe_devices WHERE id = @id;", new { id = id.ToString() });
        }

        /// <summary>
        /// Sets the device status and heartbeat time together, along with updated_at. An unknown id
        /// changes nothing.
        /// </summary>
        public void UpdateTpeStatus(Guid id, string status, DateTime? lastHeartbeat = null)
        {
            using var connection = _context.CreateConnection();
            // A given heartbeat is formatted as passed, with no conversion to UTC. A null
            // heartbeat falls back to the current UTC time, which then equals updated_at to within
            // the moment between the two clock reads.
            var heartbeat = lastHeartbeat?.ToString("o") ?? DateTime.UtcNow.ToString("o");
            var now = DateTime.UtcNow.ToString("o");
            connection.Execute(
                "UPDATE tpe_devices SET status = @status, last_heartbeat_at = @hb, updated_at = @now WHERE id = @id;",
                new { id = id.ToString(), status, hb = heartbeat, now });
        }

        /// <summary>
        /// Inserts a new transaction row with no existence check. created_at always comes from the
        /// clock at this call, not from the transaction object.
        /// </summary>
        public void RecordTransaction(TpeTransaction tx)
        {
            using var connection = _context.CreateConnection();
            var createdAt = DateTime.UtcNow.ToString("o");
            // A null CompletedAt stays null in the row until UpdateTransactionStatus fills it.
            var completedAt = tx.CompletedAt?.ToString("o");
            const string sql = @"
                INSERT INTO tpe_transactions (
                    id, tenant_id, store_id, terminal_id, tpe_device_id, sale_id,
                    session_id, user_id, transaction_number, provider_transaction_id,
                    authorization_code, card_scheme, card_masked_pan, amount,
                    currency, status, response_code, response_message, raw_response,
                    created_at, completed_at
                ) VALUES (
                    @Id, @TenantId, @StoreId, @TerminalId, @TpeDeviceId, @SaleId,
                    @SessionId, @UserId, @TransactionNumber, @ProviderTransactionId,
                    @AuthorizationCode, @CardScheme, @CardMaskedPan, @Amount,
                    @Currency, @Status, @ResponseCode, @ResponseMessage, @RawResponse,
                    @CreatedAt, @CompletedAt
                );";
            connection.Execute(sql, new
            {
                Id = tx.Id.ToString(),
                TenantId = tx.TenantId.ToString(),
                StoreId = tx.StoreId.ToString(),
                TerminalId = tx.TerminalId.ToString(),
                TpeDeviceId = tx.TpeDeviceId.ToString(),
                SaleId = tx.SaleId?.ToString(),
                SessionId = tx.SessionId.ToString(),
                UserId = tx.UserId.ToString(),
                tx.TransactionNumber,
                tx.ProviderTransactionId,
                tx.AuthorizationCode,
                tx.CardScheme,
                tx.CardMaskedPan,
                tx.Amount,
                tx.Currency,
                tx.Status,
                tx.ResponseCode,
                tx.ResponseMessage,
                tx.RawResponse,
                CreatedAt = createdAt,
                CompletedAt = completedAt
            });
        }

        /// <summary>
        /// Updates a transaction's outcome. status is always replaced, while each nullable argument
        /// overwrites its column only when non-null. Example: authCode null and providerRef set
        /// keeps the stored authorization code and replaces provider_transaction_id. completed_at
        /// is set to now on every call, whatever the status.
        /// </summary>
        public void UpdateTransactionStatus(Guid txId, string status, string? authCode, string? providerRef, string? responseMsg)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                UPDATE tpe_transactions SET
                    status = @status,
                    authorization_code = COALESCE(@authCode, authorization_code),
                    provider_transaction_id = COALESCE(@providerRef, provider_transaction_id),
                    response_message = COALESCE(@responseMsg, response_message),
                    completed_at = @now
                WHERE id = @id;";
            // Declared after the SQL text but before Execute, so it is ready when the parameters
            // are bound.
            var now = DateTime.UtcNow.ToString("o");
            connection.Execute(sql, new
            {
                id = txId.ToString(),
                status,
                authCode,
                providerRef,
                responseMsg,
                now
            });
        }

        /// <summary>
        /// Returns the newest transactions first, up to filter.Limit, with device, terminal and
        /// cashier names joined in. Each null filter field disables its condition. Example: only
        /// StoreId set returns that store's transactions across every tenant. All filters null
        /// returns transactions of all tenants.
        /// </summary>
        public IEnumerable<TpeTransaction> GetTpeTransactions(TpeReportFilter filter)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    tx.id AS Id,
                    tx.tenant_id AS TenantId,
                    tx.store_id AS StoreId,
                    tx.terminal_id AS TerminalId,
                    tx.tpe_device_id AS TpeDeviceId,
                    tx.sale_id AS SaleId,
                    tx.session_id AS SessionId,
                    tx.user_id AS UserId,
                    tx.transaction_number AS TransactionNumber,
                    tx.provider_transaction_id AS ProviderTransactionId,
                    tx.authorization_code AS AuthorizationCode,
                    tx.card_scheme AS CardScheme,
                    tx.card_masked_pan AS CardMaskedPan,
                    tx.amount AS Amount,
                    tx.currency AS Currency,
                    tx.status AS Status,
                    tx.response_code AS ResponseCode,
                    tx.response_message AS ResponseMessage,
                    tx.raw_response AS RawResponse,
                    tx.created_at AS CreatedAt,
                    tx.completed_at AS CompletedAt,
                    t.name AS TpeName,
                    t.model AS TpeModel,
                    term.name AS TerminalName,
                    u.full_name AS CashierName
                FROM tpe_transactions tx
                LEFT JOIN tpe_devices t ON tx.tpe_device_id = t.id
                LEFT JOIN terminals term ON tx.terminal_id = term.id
                LEFT JOIN users u ON tx.user_id = u.id
                WHERE (@tId IS NULL OR tx.tenant_id = @tId)
                  AND (@sId IS NULL OR tx.store_id = @sId)
                  AND (@termId IS NULL OR tx.terminal_id = @termId)
                  AND (@tpeId IS NULL OR tx.tpe_device_id = @tpeId)
                  AND (@status IS NULL OR tx.status = @status)
                  AND (@userId IS NULL OR tx.user_id = @userId)
                ORDER BY tx.created_at DESC
                LIMIT @Limit;";

            // Guid filters are sent as text or database null to feed the IS NULL tests. Limit is
            // passed as is, and SQLite treats a negative LIMIT as no upper bound.
            return connection.Query<TpeTransaction>(sql, new
            {
                tId = filter.TenantId?.ToString(),
                sId = filter.StoreId?.ToString(),
                termId = filter.TerminalId?.ToString(),
                tpeId = filter.TpeDeviceId?.ToString(),
                status = filter.Status,
                userId = filter.UserId?.ToString(),
                filter.Limit
            });
        }
    }
}
