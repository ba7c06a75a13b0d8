/*
 * Collects local SQLite data into one anonymous payload and posts it through the cloud client,
 * together with the license key and hardware identifiers. The payload holds every sale with its
 * items, active products with their stock, every purchase invoice with its items, the 200 newest
 * cash movements and the 50 newest orders. A periodic loop (StartWorker), fire-and-forget triggers
 * and direct awaited calls all end in TriggerSyncAsync. A one-slot semaphore there lets one sync
 * run at a time, and a caller that waits 100 ms without getting it gives up. Each data section has
 * its own try/catch, so a failing query leaves that list empty, or partly filled for sales and
 * purchases, and the upload still goes ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BravoLia.Core;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Sync;

/// <summary>
/// Service C# de synchronisation automatique arrière-plan BravoLia v2.6.0.
/// Interroge les ventes, le stock, les achats et mouvements de caisse en SQLite local et les envoie 
/// à l'API distante CyvariaCloud.
/// </summary>
public class CloudSyncService
{
    /// <summary>
    /// Supplies a new connection for the license fallback query and another for the data reads, and
    /// each is disposed by its using block.
    /// </summary>
    private readonly SqliteDatabaseContext _context;
    private readonly CyvariaCloudClient _cloudClient;
    private readonly LicenseRepository _licenseRepo;
    /// <summary>
    /// Initial and maximum count are both 1. Only TriggerSyncAsync takes it, and its finally
    /// releases it exactly once for each successful wait.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Token source of the current background loop. StartWorker replaces it on each call and
    /// StopWorker cancels it.
    /// </summary>
    private CancellationTokenSource? _workerCts;

    /// <summary>
    /// True from just after the semaphore is acquired until the finally block of TriggerSyncAsync
    /// runs.
    /// </summary>
    public bool IsSyncing { get; private set; }
    public DateTime? LastSyncAt { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Set to true after each successful upload.
    /// </summary>
    public bool IsOnline { get; private set; } = true;
    /// <summary>
    /// These counts change only after a successful upload, so a failed sync leaves the previous
    /// values in place.
    /// </summary>
    public int LastSalesSyncedCount { get; private set; }
    public int LastStockSyncedCount { get; private set; }

    /// <summary>
    /// Awaits use ConfigureAwait(false), so handlers may run on a thread-pool thread rather than on
    /// the caller's thread.
    /// </summary>
    public event Action<CloudSyncResult>? OnSyncStatusChanged;

    public CloudSyncService(SqliteDatabaseContext context, CyvariaCloudClient cloudClient, LicenseRepository licenseRepo)
    {
        _context = context;
        _cloudClient = cloudClient;
        _licenseRepo = licenseRepo;
    }

    /// <summary>
    /// Démarre la boucle de synchronisation de fond périodique (toutes les 25 secondes par défaut).
    /// </summary>
    public void StartWorker(int intervalSeconds = 25)
    {
        // Cancelling the previous source ends any loop that is already running, so calling
        // StartWorker again does not leave two loops syncing side by side.
        _workerCts?.Cancel();
        _workerCts = new CancellationTokenSource();
        var token = _workerCts.Token;

        // The task is neither stored nor awaited. Passing the token means that if it is cancelled
        // before the task starts, the task never runs.
        Task.Run(async () =>
        {
            // Attendre 3 secondes de démarrage avant la première synchro
            await Task.Delay(3000, token).ConfigureAwait(false);

            // The same token is passed to each sync, so StopWorker can also cut short the wait for
            // the semaphore.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // TriggerSyncAsync turns most failures into returned results. This catch
                    // covers what still escapes, such as the OperationCanceledException thrown by
                    // the semaphore wait once the token is cancelled.
                    await TriggerSyncAsync(token).ConfigureAwait(false);
                }
                catch
                {
                    // Silencieux en cas d'échec en arrière-plan (on laisse le prochain cycle se relancer)
                }

                try
                {
                    // The interval is clamped to at least 15 seconds: 5 gives 15 s and the default
                    // of 25 gives 25 s. Cancelling during this wait throws
                    // OperationCanceledException, and the catch below ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(15, intervalSeconds)), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    public void StopWorker()
    {
        // The loop exits at its next delay or loop-condition check. A sync in progress receives
        // the cancelled token.
        _workerCts?.Cancel();
    }

    /// <summary>
    /// Déclenche immédiatement une synchronisation en ligne non-bloquante.
    /// </summary>
    public void TriggerInstantSync(string sourceEvent = "Sale")
    {
        // Runs detached with no token, so StopWorker has no effect on it, and every exception is
        // swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                // Petit délai de sécurité (400ms) pour laisser SQLite committer proprement la transaction
                await Task.Delay(400).ConfigureAwait(false);
                // If another sync holds the semaphore for more than 100 ms, this call gets back
                // the "already running" result, which is discarded. The new data then goes out
                // only with a later sync.
                await TriggerSyncAsync().ConfigureAwait(false);
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Déclenche immédiatement une synchronisation en ligne non-bloquante pour une vente.
    /// </summary>
    public void TriggerInstantPushForSale(Guid saleId)
    {
        // This still runs a full sync. Every sale is sent, not only the one with this id.
        TriggerInstantSync($"Sale-{saleId}");
    }

    /// <summary>
    /// Construit le payload JSON complet et l'expédie au cloud.
    /// </summary>
    public async Task<CloudSyncResult> TriggerSyncAsync(CancellationToken ct = default)
    {
        // Acquisition du sémaphore non-bloquante pour ne pas cumuler les synchros lentes
        if (!await _syncLock.WaitAsync(100, ct).ConfigureAwait(false))
        {
            // A busy semaphore returns this result without setting LastError or raising
            // OnSyncStatusChanged.
            return new CloudSyncResult { Success = false, Message = "Une synchronisation est déjà en cours." };
        }

        // Set only after the semaphore is held, so a concurrent caller that gave up never changes
        // the flag.
        IsSyncing = true;
        try
        {
            var activeLicense = _licenseRepo.GetActiveLicense();
            // A null license or key becomes an empty string. Otherwise the key is normalized, for
            // example " abc-12 " becomes "ABC-12".
            var licenseKey = activeLicense?.LicenseKey?.Trim().ToUpperInvariant() ?? string.Empty;

            // Fallback SQL si le cache du dépôt est absent
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                // Reads the first ACTIVE row straight from the licenses table. A key from this
                // path is not trimmed or upper-cased, and activeLicense stays null, so companyName
                // is later sent empty.
                using var conn1 = _context.CreateConnection();
                licenseKey = conn1.QueryFirstOrDefault<string>("SELECT license_key FROM licenses WHERE status = 'ACTIVE' LIMIT 1;") ?? string.Empty;
            }

            // A blank key stops the sync before any data is read or any hardware lookup is made.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                var res = new CloudSyncResult
                {
                    Success = false,
                    Message = "Aucune licence active configurée pour la synchronisation Web."
                };
                // Records the error but raises no event, unlike the failure paths further down.
                LastError = res.Message;
                return res;
            }

            // Récupérer l'empreinte physique pour l'identifiant unique machine
            var hwInfo = Licensing.HardwareFingerprintEngine.GetHardwareInfo();
            // The machine id and MAC address go to the upload call as separate arguments, not
            // inside the payload object.
            var machineId = hwInfo.MachineId;
            var macAddress = hwInfo.PrimaryMacAddress;

            // Exécution des requêtes SQL locales en lecture pure (Dapper)
            using var conn = _context.CreateConnection();

            // 1. Récupération des Ventes et Détails Articles
            var salesList = new List<object>();
            try
            {
                // The query has no date filter and no sync marker, so every upload resends the
                // whole sales history. PaymentMethod comes from a single sale_payments row (LIMIT
                // 1 with no ORDER BY) and falls back to CASH when the sale has no payment row.
                var salesSql = @"
                        SELECT 
                            s.id AS Id,
                            s.document_number AS DocumentNumber,
                            s.total_amount AS TotalAmount,
                            s.sub_total AS SubTotal,
                            s.discount_total AS DiscountTotal,
                            s.tax_total AS TaxTotal,
                            s.paid_amount AS PaidAmount,
                            s.change_amount AS ChangeAmount,
                            s.status AS Status,
                            COALESCE(s.sale_source, 'caisse') AS SaleSource,
                            COALESCE((SELECT method FROM sale_payments WHERE sale_id = s.id LIMIT 1), 'CASH') AS PaymentMethod,
                            COALESCE(c.name, 'Client Passager') AS CustomerName,
                            COALESCE(u.full_name, u.username, 'Administrateur') AS CashierName,
                            s.notes AS Notes,
                            s.created_at AS CreatedAt
                        FROM sales s
                        LEFT JOIN customers c ON s.customer_id = c.id
                        LEFT JOIN users u ON s.user_id = u.id
                        ORDER BY s.created_at DESC;";

                var salesQuery = conn.Query<dynamic>(salesSql).ToList();

                // SubTotal is quantity times unit price before any discount: 3 × 250 gives 750
                // even when discount_amount is 50.
                var itemsSql = @"
                        SELECT 
                            si.sale_id AS SaleId,
                            si.product_name AS ProductName,
                            si.quantity AS Quantity,
                            si.unit_price AS UnitPrice,
                            (si.quantity * si.unit_price) AS SubTotal,
                            si.discount_amount AS DiscountAmount,
                            si.tax_rate AS TaxRate,
                            si.total_line AS TotalAmount
                        FROM sale_items si;";

                var allItemsRaw = conn.Query<dynamic>(itemsSql).ToList();
                // Every item is loaded in one query and grouped by the string form of its sale id.
                // The key uses the same ToString conversion as saleIdStr below, so lookups match
                // without running a query per sale.
                var saleIdToItems = allItemsRaw.GroupBy(i => (string)i.SaleId.ToString()).ToDictionary(g => g.Key, g => g.ToList());

                foreach (var s in salesQuery)
                {
                    var saleIdStr = (string)s.Id.ToString();
                    // A sale with no item rows gets an empty items list rather than null.
                    var matchingItems = saleIdToItems.ContainsKey(saleIdStr) ? saleIdToItems[saleIdStr] : new List<dynamic>();
                    
                    // The C# fallbacks cover columns that arrive null: a missing DocumentNumber
                    // becomes the sale id, and a missing CreatedAt becomes the current UTC time in
                    // round-trip "o" format. taxRate is converted with Convert.ToInt32, so a
                    // fractional rate is rounded to the nearest integer, with ties going to even:
                    // 5.5 becomes 6 and 2.5 becomes 2.
                    salesList.Add(new
                    {
                        id = saleIdStr,
                        saleDate = s.CreatedAt != null ? s.CreatedAt.ToString() : DateTime.UtcNow.ToString("o"),
                        customerName = (string)(s.CustomerName ?? "Client Passager"),
                        cashierName = (string)(s.CashierName ?? "Administrateur"),
                        documentNumber = (string)(s.DocumentNumber ?? saleIdStr),
                        paymentMethod = (string)(s.PaymentMethod ?? ""),
                        totalAmount = Convert.ToDouble(s.TotalAmount ?? 0),
                        source = (string)(s.SaleSource ?? "caisse"),
                        observation = (string)(s.Notes ?? ""),
                        items = matchingItems.Select(it => new
                        {
                            productName = (string)(it.ProductName ?? "Article"),
                            qty = Convert.ToDouble(it.Quantity ?? 1),
                            unitPrice = Convert.ToDouble(it.UnitPrice ?? 0),
                            subTotal = Convert.ToDouble(it.SubTotal ?? 0),
                            taxRate = Convert.ToInt32(it.TaxRate ?? 0),
                            discountAmount = Convert.ToDouble(it.DiscountAmount ?? 0)
                        }).ToList()
                    });
                }
            }
            catch (Exception) { }

            // 2. Récupération de l'État des Stocks
            var stockList = new List<object>();
            try
            {
                // Only active products are read. A product with no stocks row gets quantity 0 and
                // threshold 5, and cost prefers pmp_cost over purchase_price. Because stocks is
                // joined with LEFT JOIN, a product with several stocks rows appears once per row.
                var stockSql = @"
                        SELECT 
                            p.id AS Id,
                            COALESCE(p.sku, p.barcode, '') AS Code,
                            p.name AS Name,
                            COALESCE(cat.name, '') AS CategoryName,
                            COALESCE(s.current_quantity, 0) AS CurrentStock,
                            COALESCE(s.min_quantity, 5) AS MinStockLevel,
                            COALESCE(p.selling_price, 0) AS SellingPrice,
                            COALESCE(s.pmp_cost, p.purchase_price, 0) AS CostPrice
                        FROM products p
                        LEFT JOIN categories cat ON p.category_id = cat.id
                        LEFT JOIN stocks s ON p.id = s.product_id
                        WHERE p.is_active = 1;";

                var prodRaw = conn.Query<dynamic>(stockSql).ToList();
                // COALESCE returns '' when sku and barcode are both null, and also picks an
                // empty-string sku over a barcode. In both cases the blank code is replaced here
                // by the product id.
                stockList = prodRaw.Select(p => new
                {
                    productId = p.Id.ToString(),
                    productCode = string.IsNullOrWhiteSpace((string?)p.Code) ? p.Id.ToString() : (string)p.Code,
                    productName = (string)(p.Name ?? "Produit"),
                    category = (string)(p.CategoryName ?? ""),
                    stockAvailable = Convert.ToDouble(p.CurrentStock ?? 0),
                    alertThreshold = Convert.ToDouble(p.MinStockLevel ?? 0),
                    sellingPrice = Convert.ToDouble(p.SellingPrice ?? 0),
                    unitPrice = Convert.ToDouble(p.CostPrice ?? 0)
                }).ToList<object>();
            }
            catch (Exception) { }

            // 3. Récupération des Achats (Fournitures)
            var purchasesList = new List<object>();
            try
            {
                // Every invoice is read, newest first, with no limit.
                var purchasesSql = @"
                        SELECT 
                            pi.id AS Id,
                            pi.document_number AS DocumentNumber,
                            COALESCE(pi.supplier_name, 'Fournisseur') AS SupplierName,
                            COALESCE(pi.total_amount, 0) AS TotalAmount,
                            pi.created_at AS CreatedAt
                        FROM purchase_invoices pi
                        ORDER BY pi.created_at DESC;";

                var purchRaw = conn.Query<dynamic>(purchasesSql).ToList();

                var purchItemsSql = @"
                        SELECT 
                            pii.purchase_invoice_id AS InvoiceId,
                            pii.product_name AS ProductName,
                            pii.quantity AS Quantity,
                            pii.unit_price AS UnitPrice,
                            pii.total_line AS TotalAmount
                        FROM purchase_invoice_items pii;";

                var allPurchItemsRaw = conn.Query<dynamic>(purchItemsSql).ToList();
                // Invoice items are grouped by the string form of the invoice id, the same way
                // sale items are grouped.
                var invIdToItems = allPurchItemsRaw.GroupBy(i => (string)i.InvoiceId.ToString()).ToDictionary(g => g.Key, g => g.ToList());

                foreach (var p in purchRaw)
                {
                    var invIdStr = (string)p.Id.ToString();
                    var matchingItems = invIdToItems.ContainsKey(invIdStr) ? invIdToItems[invIdStr] : new List<dynamic>();
                    
                    // Purchase items carry only name, quantity and unit price. The selected line
                    // total is not placed in the payload.
                    purchasesList.Add(new
                    {
                        id = invIdStr,
                        supplierName = (string)(p.SupplierName ?? "Fournisseur"),
                        date = p.CreatedAt != null ? p.CreatedAt.ToString() : DateTime.UtcNow.ToString("o"),
                        reference = (string)(p.DocumentNumber ?? invIdStr),
                        totalAmount = Convert.ToDouble(p.TotalAmount ?? 0),
                        items = matchingItems.Select(it => new
                        {
                            productName = (string)(it.ProductName ?? "Article"),
                            qty = Convert.ToDouble(it.Quantity ?? 1),
                            unitPrice = Convert.ToDouble(it.UnitPrice ?? 0)
                        }).ToList()
                    });
                }
            }
            catch (Exception) { }

            // 4. Récupération de la caisse (Mouvements de caisse)
            var cashList = new List<object>();
            try
            {
                // Only the 200 most recent movements are sent, so older ones drop out of the
                // payload as new ones are recorded.
                var cashSql = @"
                        SELECT 
                            cm.id AS Id,
                            cm.movement_number AS MovementNumber,
                            cm.direction AS Direction,
                            cm.amount AS Amount,
                            COALESCE(cm.reason, cm.beneficiary, 'Mouvement de caisse') AS Reason,
                            cm.created_at AS CreatedAt
                        FROM cash_movements cm
                        ORDER BY cm.created_at DESC LIMIT 200;";

                var cashRaw = conn.Query<dynamic>(cashSql).ToList();
                // id and step are positions 1..n in newest-first order, not database ids, so the
                // same movement gets a new id once newer movements exist. Direction "IN" in any
                // letter case maps to 11, and everything else, including null or empty, maps to
                // 12. The cashier field carries the movement number.
                cashList = cashRaw.Select((cm, idx) => new
                {
                    id = idx + 1,
                    type = ((string)(cm.Direction ?? "")).ToUpper() == "IN" ? 11 : 12,
                    step = idx + 1,
                    movementDate = cm.CreatedAt != null ? cm.CreatedAt.ToString() : DateTime.UtcNow.ToString("o"),
                    designation = (string)(cm.Reason ?? "Caisse"),
                    amount = Convert.ToDouble(cm.Amount ?? 0),
                    cashier = (string)(cm.MovementNumber ?? "")
                }).ToList<object>();
            }
            catch (Exception) { }

            // 5. Récupération des commandes clients (Module Commandes)
            var commandsList = new List<object>();
            try
            {
                // Only the 50 most recent orders are read.
                var cmdSql = @"
                        SELECT 
                            o.id AS Id,
                            o.order_number AS OrderNumber,
                            COALESCE(o.customer_name, 'Client Passager') AS CustomerName,
                            COALESCE(o.total_amount, 0) AS TotalAmount,
                            o.created_at AS CreatedAt
                        FROM orders o
                        ORDER BY o.created_at DESC LIMIT 50;";

                var ordersRaw = conn.Query<dynamic>(cmdSql).ToList();
                // Orders are sent with position-based ids, a fixed cashier name and an
                // always-empty items list. A null order number becomes "CMD-" plus the position,
                // for example CMD-3.
                commandsList = ordersRaw.Select((o, idx) => new
                {
                    id = idx + 1,
                    step = idx + 1,
                    commandDate = o.CreatedAt != null ? o.CreatedAt.ToString() : DateTime.UtcNow.ToString("o"),
                    commandNumber = (string)(o.OrderNumber ?? $"CMD-{idx + 1}"),
                    customerName = (string)(o.CustomerName ?? "Client"),
                    cashierName = "Caissier",
                    totalAmount = Convert.ToDouble(o.TotalAmount ?? 0),
                    items = new List<object>()
                }).ToList<object>();
            }
            catch (Exception) { }

            // 6. Assemblage de la charge utile finale
            var payload = new
            {
                licenseKey = licenseKey,
                license = licenseKey,
                sales = salesList,
                stocks = stockList,
                purchases = purchasesList,
                cashFlows = cashList,
                commands = commandsList,
                computerName = Environment.MachineName,
                machineName = Environment.MachineName,
                appVersion = AppVersionInfo.Version,
                companyName = activeLicense?.TenantName ?? "",
                cashierName = "Administrateur"
            };

            // 7. Envoi POST vers le Cloud Cyvaria
            var resPost = await _cloudClient.UploadFullSyncPayloadAsync(payload, licenseKey, machineId, macAddress, AppVersionInfo.Version, ct).ConfigureAwait(false);

            // Success depends only on the flag returned by the cloud client. Data sections that
            // failed earlier and stayed empty do not make the upload fail.
            if (resPost.Success)
            {
                // A successful upload restores the online flag, clears the last error and stamps
                // the sync time in UTC.
                IsOnline = true;
                LastError = null;
                LastSyncAt = DateTime.UtcNow;
                LastSalesSyncedCount = salesList.Count;
                LastStockSyncedCount = stockList.Count;

                // The message text counts only sales, products and purchases. Cash-flow and order
                // counts appear only in their own fields, and Timestamp is read separately from
                // LastSyncAt, so the two can differ slightly.
                var finalRes = new CloudSyncResult
                {
                    Success = true,
                    Message = $"Synchronisation réussie : {salesList.Count} vente(s), {stockList.Count} produit(s), {purchasesList.Count} achat(s)",
                    SalesCount = salesList.Count,
                    StockCount = stockList.Count,
                    PurchasesCount = purchasesList.Count,
                    CashFlowsCount = cashList.Count,
                    CommandsCount = commandsList.Count,
                    Timestamp = DateTime.UtcNow
                };

                // Raised before returning, so handlers see the new status properties already set.
                OnSyncStatusChanged?.Invoke(finalRes);
                return finalRes;
            }
            else
            {
                // A failure with no message from the client is reported as the generic text.
                LastError = resPost.Message ?? "Erreur de synchronisation";
                var failedRes = new CloudSyncResult
                {
                    Success = false,
                    Message = LastError
                };
                OnSyncStatusChanged?.Invoke(failedRes);
                return failedRes;
            }
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the per-section catches, such as the license lookup,
            // the hardware lookup, opening the connection or the upload, including an
            // OperationCanceledException. Each becomes a failed result and raises the event.
            LastError = ex.Message;
            var errRes = new CloudSyncResult
            {
                Success = false,
                Message = "Erreur : " + ex.Message
            };
            OnSyncStatusChanged?.Invoke(errRes);
            return errRes;
        }
        finally
        {
            // Runs on every exit after the semaphore was acquired, including the early return for
            // a missing license, so the semaphore is always released exactly once.
            IsSyncing = false;
            _syncLock.Release();
        }
    }
}
