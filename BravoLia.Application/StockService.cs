/*
 * Serves the stock screens of one store. Catalog reads fetch products with their stock from
 * ProductRepository and narrow them by ProductType, while pack availability and fabrication
 * capacity are derived from component stocks. The two write paths, LaunchFabrication and
 * RecordMovement, do all their writes on the connection and transaction that
 * SqliteDatabaseContext.RunTransaction passes to the lambda, so stock quantity changes,
 * stock_movements rows and order or sync records go in together. StockKpiStats holds the counts
 * that GetStockKpiStats aggregates from a single product read. The CRUD proxies pass straight
 * through to ProductRepository.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    /// <summary>
    /// Key performance indicators for the Stock PRO catalog.
    /// </summary>
    public class StockKpiStats
    {
        public int TotalProducts { get; set; }
        public int ActiveProducts { get; set; }
        public int OutOfStockCount { get; set; }
        public int LowStockCount { get; set; }
        public decimal TotalStockValuePmp { get; set; }
        public int RawMaterialsCount { get; set; }
        public int CompositeProductsCount { get; set; }
        public int PacksCount { get; set; }
    }

    /// <summary>
    /// Stock Pro Management service. Handles catalog reads, composite recipes (BOM),
    /// ad-hoc fabrication, weighted-average (PMP) stock movements, and dynamic pack stock check.
    /// </summary>
    public class StockService
    {
        /// <summary>
        /// Used only for RunTransaction; every database write in this class goes through the conn
        /// and tran it provides.
        /// </summary>
        private readonly SqliteDatabaseContext _context;
        private readonly ProductRepository _productRepo;
        private readonly StockRepository _stockRepo;
        private readonly SyncQueueRepository _syncRepo;

        public StockService(
            SqliteDatabaseContext context,
            ProductRepository productRepo,
            StockRepository stockRepo,
            SyncQueueRepository syncRepo)
        {
            _context = context;
            _productRepo = productRepo;
            _stockRepo = stockRepo;
            _syncRepo = syncRepo;
        }

        // =========================================================================
        // 1. READING CATALOG & COMPONENTS SEGMENTS
        // =========================================================================

        /// <summary>
        /// Returns the filtered detailed stock catalog list based on search string, category, type, or active status.
        /// </summary>
        public IEnumerable<Product> GetCatalog(Guid storeId, string searchQuery = null, Guid? categoryId = null, string typeFilter = null, bool includeInactive = false)
        {
            // An empty filter or the exact string "ALL" skips type filtering. Any other value is
            // compared to ProductType ignoring case, so "composite" matches "Composite", but "all"
            // is treated as a type name.
            var products = _productRepo.GetProductsWithStock(storeId, searchQuery, categoryId, includeInactive);
            if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "ALL")
            {
                products = products.Where(p => string.Equals(p.ProductType, typeFilter, StringComparison.OrdinalIgnoreCase));
            }
            return products;
        }

        /// <summary>
        /// Returns raw material products for a given store.
        /// </summary>
        public IEnumerable<Product> GetRawMaterials(Guid storeId, string searchQuery = null)
        {
            // Matches ProductType "RawMaterial" ignoring case, on the same repository read the
            // catalog uses.
            return _productRepo.GetProductsWithStock(storeId, searchQuery)
                .Where(p => string.Equals(p.ProductType, "RawMaterial", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns composite products for a given store.
        /// </summary>
        public IEnumerable<Product> GetCompositeProducts(Guid storeId, string searchQuery = null)
        {
            return _productRepo.GetProductsWithStock(storeId, searchQuery)
                .Where(p => string.Equals(p.ProductType, "Composite", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns custom packs for a given store.
        /// </summary>
        public IEnumerable<Product> GetPacks(Guid storeId, string searchQuery = null)
        {
            // ToList materializes the result, so the CurrentStock values written in the loop stay
            // on the instances returned to the caller.
            var packs = _productRepo.GetProductsWithStock(storeId, searchQuery)
                .Where(p => string.Equals(p.ProductType, "Pack", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Dynamically calculate pack stock availability based on current ingredient stocks
            foreach (var pack in packs)
            {
                // A pack's stored CurrentStock is replaced by how many packs its components allow.
                // This costs one GetPackItems query per pack.
                pack.CurrentStock = GetPackAvailability(pack.Id, storeId);
            }
            return packs;
        }

        /// <summary>
        /// Calculates dynamic pack availability: min( Floor(component_stock / component_qty) ) among all parts in the pack.
        /// </summary>
        public decimal GetPackAvailability(Guid packProductId, Guid storeId)
        {
            // A pack with no items reports 0 available.
            var items = _productRepo.GetPackItems(packProductId, storeId).ToList();
            if (!items.Any()) return 0;

            // decimal.MaxValue means no component has limited the count yet. It survives only if
            // every item has a Quantity of 0 or less, and that case then yields 0.
            decimal maxAssemblies = decimal.MaxValue;

            foreach (var item in items)
            {
                if (item.Quantity <= 0) continue;
                // Example: a pack needing 2 of A and 3 of B, with stocks 7 and 20, gives
                // Floor(3.5)=3 and Floor(6.67)=6, so 3 packs.
                decimal capacityForThis = Math.Floor(item.ComponentStock / item.Quantity);
                if (capacityForThis < maxAssemblies)
                {
                    maxAssemblies = capacityForThis;
                }
            }

            // Math.Max clamps the result to 0 when a component's stock is negative and its floor
            // falls below zero.
            return maxAssemblies == decimal.MaxValue ? 0 : Math.Max(0, maxAssemblies);
        }

        // =========================================================================
        // 6. ADHOC PRODUCTION & FABRICATION AUDIT LEDGER (ATOMIC)
        // =========================================================================

        /// <summary>
        /// Calculates the maximum quantity that can be fabricated for a composite product given current ingredient stocks.
        /// </summary>
        public decimal CalculateMaxFabricable(Guid compositeProductId, Guid storeId)
        {
            // The recipe lookup takes no store, while each ingredient's stock below is read for
            // storeId.
            var recipe = _productRepo.GetRecipeForProduct(compositeProductId);
            if (recipe == null || !recipe.Items.Any()) return 0;

            decimal maxProducible = decimal.MaxValue;
            foreach (var item in recipe.Items)
            {
                if (item.Quantity <= 0) continue;
                // An ingredient the store doesn't have counts as stock 0, which caps the result at
                // 0.
                var ingredient = _productRepo.GetProductById(item.IngredientProductId, storeId);
                decimal ingredientStock = ingredient?.CurrentStock ?? 0m;
                // Loss percent is applied here as in LaunchFabrication. With 10 kg of stock,
                // 1 kg per unit and 10% loss, this gives 9, since fabricating 10 needs 11 kg.
                decimal capacity = Math.Floor(ingredientStock / (item.Quantity * (1 + (item.LossPercent / 100m))));
                if (capacity < maxProducible)
                {
                    maxProducible = capacity;
                }
            }

            // Same sentinel and clamping as GetPackAvailability: lines with Quantity 0 or less are
            // ignored, and a negative ingredient stock yields 0.
            return maxProducible == decimal.MaxValue ? 0 : Math.Max(0, maxProducible);
        }

        /// <summary>
        /// Executes an ad-hoc production from raw materials in a single atomic transaction,
        /// including ingredient stock checks, stock movements and the fabrication order records.
        /// </summary>
        public FabricationOrder LaunchFabrication(
            Guid storeId,
            Guid compositeProductId,
            decimal quantity,
            Guid userId,
            string userName,
            string notes = null)
        {
            // All validation happens before the transaction opens, so these errors leave no writes
            // behind.
            if (quantity <= 0)
            {
                throw new InvalidOperationException("La quantité à fabriquer doit être supérieure à zéro.");
            }

            var recipe = _productRepo.GetRecipeForProduct(compositeProductId);
            if (recipe == null || !recipe.Items.Any())
            {
                throw new InvalidOperationException("Aucune recette (BOM) définie pour ce produit composé.");
            }

            // compProd supplies the product name used in movement notes and the TenantId written
            // with the order.
            var compProd = _productRepo.GetProductById(compositeProductId, storeId);
            if (compProd == null)
            {
                throw new InvalidOperationException("Produit composé introuvable.");
            }

            // Map component products for named reads inside transaction
            var ingredientMap = new Dictionary<Guid, Product>();
            // Ingredients are loaded once, before the transaction. Their CurrentStock,
            // AllowNegativeStock and PurchasePrice drive the checks and costs inside it, and an
            // ingredient not found for the store is simply absent from the map.
            foreach (var item in recipe.Items)
            {
                var ingProd = _productRepo.GetProductById(item.IngredientProductId, storeId);
                if (ingProd != null)
                {
                    ingredientMap[item.IngredientProductId] = ingProd;
                }
            }

            return _context.RunTransaction((conn, tran) =>
            {
                // One timestamp is shared by every movement and by the order, so all records of
                // one fabrication carry the same time.
                var fabDate = DateTime.UtcNow;
                var utcNowStr = fabDate.ToString("o");
                var orderId = Guid.NewGuid();
                // The order number joins the UTC date as yyMMdd with a random number from 1000 to
                // 9998, since Random.Next excludes its upper bound.
                var orderNumber = $"FAB-{fabDate:yyMMdd}-{new Random().Next(1000, 9999)}";

                decimal totalProductionCost = 0m;
                var fabItems = new List<FabricationOrderItem>();

                // Step 1: Deplete ingredient stocks, verify no shortage (unless product AllowNegativeStock is TRUE)
                foreach (var ingItem in recipe.Items)
                {
                    ingredientMap.TryGetValue(ingItem.IngredientProductId, out var ingProd);
                    // An ingredient missing from the map reads as stock 0.
                    decimal curqty = ingProd?.CurrentStock ?? 0m;

                    // Wastage/Loss represents actual structural material consumed, so we deplete ((quantity * (1 + loss_percent/100)))
                    decimal requiredConsumption = ingItem.Quantity * quantity * (1 + (ingItem.LossPercent / 100m));

                    // If a later ingredient throws here, earlier ones were already depleted
                    // through tran, so atomicity relies on RunTransaction discarding that work on
                    // an exception. A missing ingredient throws whenever the requirement is
                    // positive, since a null AllowNegativeStock is not true.
                    if (curqty < requiredConsumption)
                    {
                        if (ingProd?.AllowNegativeStock != true)
                        {
                            throw new InvalidOperationException(
                                $"Stock insuffisant pour l'ingrédient '{ingItem.IngredientName}'. " +
                                $"Requis: {requiredConsumption:N2}, Disponible: {curqty:N2}.");
                        }
                    }

                    // The ingredient's current PurchasePrice takes precedence over the cost stored
                    // on the recipe line. The recipe cost is used only when the ingredient wasn't
                    // found.
                    decimal unitExtCost = ingProd?.PurchasePrice ?? ingItem.UnitCost;
                    // Continuing the example at a price of 4, 3.3 kg costs 13.2. Each line is
                    // rounded to 3 decimals before it is added to the total.
                    decimal lineCost = Math.Round(requiredConsumption * unitExtCost, 3);
                    totalProductionCost += lineCost;

                    // Update physical stock (depletion: - requiredConsumption)
                    _stockRepo.UpdateStockQuantity(conn, tran, storeId, ingItem.IngredientProductId, -requiredConsumption);

                    // Write audit segment to stock_movements
                    var mvm = new StockMovement
                    {
                        Id = Guid.NewGuid(),
                        ProductId = ingItem.IngredientProductId,
                        StoreId = storeId,
                        Type = "PRODUCTION_CONSO",
                        Quantity = -requiredConsumption,
                        UnitCost = unitExtCost,
                        ReferenceType = "FABRICATION_ORDER",
                        ReferenceId = orderId,
                        Notes = $"Consommation pour fabrication {orderNumber} ({compProd.Name} x{quantity})",
                        UserId = userId,
                        CreatedAt = fabDate
                    };
                    // Consumption movements carry negative quantities and link to the order
                    // through ReferenceId, which is the id later inserted into fabrication_orders.
                    _stockRepo.RecordStockMovement(conn, tran, mvm);

                    // Record structured ingredient line items
                    fabItems.Add(new FabricationOrderItem
                    {
                        Id = Guid.NewGuid(),
                        FabricationOrderId = orderId,
                        IngredientProductId = ingItem.IngredientProductId,
                        IngredientName = ingItem.IngredientName ?? ingProd?.Name ?? "Ingrédient",
                        IngredientUnit = ingItem.IngredientUnit ?? ingProd?.UnitCode ?? "u",
                        QuantityRequired = ingItem.Quantity * quantity,  // standard quantity from recipe
                        QuantityConsumed = requiredConsumption,          // actual consumed including loss
                        UnitCost = unitExtCost,
                        TotalCost = lineCost
                    });
                }

                // Step 2: Average unit cost recipe evaluation
                decimal newCompositeUnitCost = quantity > 0 ? Math.Round(totalProductionCost / quantity, 3) : 0m;

                // Step 3: Increment the composite product stock
                _stockRepo.UpdateStockQuantity(conn, tran, storeId, compositeProductId, quantity);

                // Input stock movement segment on ledger
                var entryMvm = new StockMovement
                {
                    Id = Guid.NewGuid(),
                    ProductId = compositeProductId,
                    StoreId = storeId,
                    Type = "PRODUCTION_ENTREE",
                    Quantity = quantity,
                    UnitCost = newCompositeUnitCost,
                    ReferenceType = "FABRICATION_ORDER",
                    ReferenceId = orderId,
                    Notes = $"Entrée stock fabrication {orderNumber}",
                    UserId = userId,
                    CreatedAt = fabDate
                };
                _stockRepo.RecordStockMovement(conn, tran, entryMvm);

                // Step 4: Persist production order records
                var order = new FabricationOrder
                {
                    Id = orderId,
                    OrderNumber = orderNumber,
                    TenantId = compProd.TenantId,
                    StoreId = storeId,
                    CompositeProductId = compositeProductId,
                    CompositeProductName = compProd.Name,
                    TargetQuantity = quantity,
                    ProducedQuantity = quantity,
                    TotalCost = totalProductionCost,
                    Status = "COMPLETED",
                    Notes = notes,
                    UserId = userId,
                    UserName = userName,
                    CreatedAt = fabDate,
                    Items = fabItems
                };

                const string insertOrderSql = @"
                    INSERT INTO fabrication_orders (id, order_number, tenant_id, store_id, composite_product_id, target_quantity, produced_quantity, total_cost, status, notes, user_id, created_at)
                    VALUES (@Id, @OrderNumber, @TenantId, @StoreId, @CompositeProductId, @TargetQuantity, @ProducedQuantity, @TotalCost, @Status, @Notes, @UserId, @now);";

                // Ids are written as strings, like every other id parameter in this class. A
                // TenantId equal to Guid.Empty is replaced by a fixed fallback identifier.
                conn.Execute(insertOrderSql, new
                {
                    Id = order.Id.ToString(),
                    order.OrderNumber,
                    TenantId = (order.TenantId != Guid.Empty ? order.TenantId : Guid.Parse("11111111-1111-1111-1111-111111111111")).ToString(),
                    StoreId = order.StoreId.ToString(),
                    CompositeProductId = order.CompositeProductId.ToString(),
                    order.TargetQuantity,
                    order.ProducedQuantity,
                    order.TotalCost,
                    order.Status,
                    order.Notes,
                    UserId = order.UserId.ToString(),
                    now = utcNowStr
                }, tran);

                // Each ingredient line is inserted in the same transaction. Names and units stay
                // only on the in-memory items.
                foreach (var item in fabItems)
                {
                    const string insertItemSql = @"
                        INSERT INTO fabrication_order_items (id, fabrication_order_id, ingredient_product_id, quantity_required, quantity_consumed, unit_cost, total_cost)
                        VALUES (@Id, @FabricationOrderId, @IngredientProductId, @QuantityRequired, @QuantityConsumed, @UnitCost, @TotalCost);";

                    conn.Execute(insertItemSql, new
                    {
                        Id = item.Id.ToString(),
                        FabricationOrderId = item.FabricationOrderId.ToString(),
                        IngredientProductId = item.IngredientProductId.ToString(),
                        item.QuantityRequired,
                        item.QuantityConsumed,
                        item.UnitCost,
                        item.TotalCost
                    }, tran);
                }

                // The caller receives the order built here, not one reread from the database.
                return order;
            });
        }

        // =========================================================================
        // 7. STOCK KPI STATISTICS
        // =========================================================================

        /// <summary>
        /// Aggregates catalog analytics segments for dashboard KPI cards.
        /// </summary>
        public StockKpiStats GetStockKpiStats(Guid storeId, Guid tenantId)
        {
            // Inactive products are included so TotalProducts counts every product; each other
            // figure filters on IsActive.
            var products = _productRepo.GetProductsWithStock(storeId, null, null, true).ToList();

            // Negative stock counts as out of stock. Low stock means positive but at or below
            // MinStock, so a product with a MinStock of 0 is never low. Stock value uses PMP when
            // it is positive and falls back to purchase price: 4 units with PMP 0 and price 2.5
            // add 10, and products at zero or negative stock add nothing.
            return new StockKpiStats
            {
                TotalProducts = products.Count,
                ActiveProducts = products.Count(p => p.IsActive),
                OutOfStockCount = products.Count(p => p.IsActive && p.CurrentStock <= 0),
                LowStockCount = products.Count(p => p.IsActive && p.CurrentStock > 0 && p.CurrentStock <= p.MinStock),
                TotalStockValuePmp = products.Where(p => p.IsActive && p.CurrentStock > 0).Sum(p => p.CurrentStock * (p.PmpCost > 0 ? p.PmpCost : p.PurchasePrice)),
                RawMaterialsCount = products.Count(p => p.IsActive && string.Equals(p.ProductType, "RawMaterial", StringComparison.OrdinalIgnoreCase)),
                CompositeProductsCount = products.Count(p => p.IsActive && string.Equals(p.ProductType, "Composite", StringComparison.OrdinalIgnoreCase)),
                PacksCount = products.Count(p => p.IsActive && string.Equals(p.ProductType, "Pack", StringComparison.OrdinalIgnoreCase))
            };
        }

        // =========================================================================
        // DELEGATIF CRUD REPOSITORY METHODS
        // =========================================================================
        #region CRUD Proxies

        // --- Categories ---
        public IEnumerable<Category> GetCategories(bool includeInactive = false) => _productRepo.GetCategories(includeInactive);
        /// <summary>
        /// Like the other proxies in this region, this adds no logic and passes its arguments
        /// straight to ProductRepository.
        /// </summary>
        public void SaveCategory(Category c) => _productRepo.SaveCategory(c);
        public void DeleteCategory(Guid id) => _productRepo.DeleteCategory(id);

        // --- Brands ---
        public IEnumerable<Brand> GetBrands(bool includeInactive = false) => _productRepo.GetBrands(includeInactive);
        public void SaveBrand(Brand b) => _productRepo.SaveBrand(b);
        public void DeleteBrand(Guid id) => _productRepo.DeleteBrand(id);

        // --- Units ---
        public IEnumerable<Unit> GetUnits(bool includeInactive = false) => _productRepo.GetUnits(includeInactive);
        public void SaveUnit(Unit u) => _productRepo.SaveUnit(u);
        public void DeleteUnit(Guid id) => _productRepo.DeleteUnit(id);

        // --- Recipes & BOM ---
        public ProductRecipe GetRecipe(Guid compositeProductId) => _productRepo.GetRecipeForProduct(compositeProductId);
        public void SaveRecipe(ProductRecipe recipe) => _productRepo.SaveRecipe(recipe);
        public void DeleteRecipe(Guid recipeId) => _productRepo.DeleteRecipe(recipeId);

        // --- Packs ---
        public IEnumerable<PackItem> GetPackItems(Guid packProductId, Guid storeId) => _productRepo.GetPackItems(packProductId, storeId);
        public void SavePack(Product pack, List<PackItem> items, Guid storeId) => _productRepo.SavePack(pack, items, storeId);

        // --- Fabrications ---
        public IEnumerable<FabricationOrder> GetFabricationOrders(Guid storeId, int limit = 100) => _productRepo.GetFabricationOrders(storeId, limit);

        #endregion

        /// <summary>
        /// Records a manual stock movement, updating the weighted-average cost (PMP) on purchases.
        /// </summary>
        public StockMovement RecordMovement(Guid storeId, Guid productId, string type, decimal quantity, decimal unitCost, string referenceType, Guid referenceId, Guid userId, string notes = null)
        {
            // The stock change, the ledger row and the sync entry are all written through conn and
            // tran, so they commit or fail together.
            return _context.RunTransaction((conn, tran) =>
            {
                var utcNow = DateTime.UtcNow;
                var utcNowStr = utcNow.ToString("o");
                var movementId = Guid.NewGuid();

                // Update physical stock level and track Weighted Average (PMP) on inflows
                if (type == "PURCHASE" && quantity > 0)
                {
                    var stockSql = "SELECT * FROM stocks WHERE store_id = @sId AND product_id = @pId;";
                    // The existing row is read inside the transaction, so the quantity and PMP
                    // used come from the state the upsert then replaces.
                    var currentStock = conn.QueryFirstOrDefault<Stock>(stockSql, new { sId = storeId.ToString(), pId = productId.ToString() }, tran);

                    decimal currentQty = currentStock?.CurrentQuantity ?? 0m;
                    decimal currentPmp = currentStock?.PmpCost ?? unitCost;
                    decimal newQty = currentQty + quantity;
                    // Weighted average: 10 units at PMP 2 plus 5 bought at 5 gives (20 + 25) / 15
                    // = 3. With no stock row, currentPmp starts at unitCost, so the first purchase
                    // sets PMP to its own price. newQty is 0 or less only when the existing
                    // quantity is negative enough, and PMP then becomes unitCost.
                    decimal newPmp = newQty > 0 ? ((currentQty * currentPmp) + (quantity * unitCost)) / newQty : unitCost;

                    // This updates the existing stock row, or creates it when the store holds none.
                    const string updatePmpSql = @"
                        INSERT INTO stocks (id, store_id, product_id, current_quantity, pmp_cost, updated_at)
                        VALUES (@id, @sId, @pId, @newQty, @newPmp, @now)
                        ON CONFLICT(store_id, product_id) DO UPDATE SET
                            current_quantity = @newQty, pmp_cost = @newPmp, updated_at = @now;";
                    // A fresh id is generated on every call but kept only when a new row is
                    // inserted; on conflict only the quantity, PMP and timestamp columns change.
                    conn.Execute(updatePmpSql, new
                    {
                        id = Guid.NewGuid().ToString(),
                        newQty,
                        newPmp,
                        now = utcNowStr,
                        sId = storeId.ToString(),
                        pId = productId.ToString()
                    }, tran);
                }
                else
                {
                    // The UI sends a positive quantity; a SORTIE takes it out.
                    _stockRepo.UpdateStockQuantity(conn, tran, storeId, productId, type == "SORTIE" ? -quantity : quantity);
                }

                // Record audit ledger log
                var mvm = new StockMovement
                {
                    Id = movementId,
                    ProductId = productId,
                    StoreId = storeId,
                    Type = type,
                    Quantity = quantity,
                    UnitCost = unitCost,
                    ReferenceType = referenceType,
                    ReferenceId = referenceId,
                    Notes = notes,
                    UserId = userId,
                    CreatedAt = utcNow
                };
                // Quantity is stored as passed, so a SORTIE appears with a positive quantity in
                // the ledger even though stock was reduced.
                _stockRepo.RecordStockMovement(conn, tran, mvm);

                // Log synchronization queue task
                _syncRepo.Enqueue(conn, tran, new SyncQueueItem
                {
                    EntityType = "STOCK_MVMT",
                    EntityId = movementId,
                    Operation = "CREATE",
                    Payload = JsonSerializer.Serialize(mvm),
                    CreatedAt = utcNow,
                    Status = "PENDING"
                });

                // The sync payload is this same movement serialized to JSON, with EntityId equal
                // to the movement id.
                return mvm;
            });
        }
    }
}
