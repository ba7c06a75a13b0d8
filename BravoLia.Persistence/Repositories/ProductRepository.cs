/*
 * Reads and writes products, their stock in each store, recipes, categories, menu visibility,
 * brands, units, packs and fabrication orders in a SQLite-style database through Dapper. Every
 * method that touches the database gets a fresh connection from the shared context and disposes it
 * when it returns. Ids are stored and passed as Guid strings, and booleans are written as 1 or 0.
 * Product reads join the stocks row for one store and use COALESCE defaults when that row is
 * missing. Only SaveRecipe and SavePack use an explicit transaction, and SavePack calls
 * SaveProduct before opening its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Groups the catalogue queries for several tables in one class. It keeps no state between
    /// calls except the injected context.
    /// </summary>
    public class ProductRepository
    {
        /// <summary>
        /// Connection factory shared by all methods. Each CreateConnection call yields a separate
        /// connection, owned and disposed by the calling method through using var.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public ProductRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Gets products with stock figures and category details.
        /// </summary>
        public IEnumerable<Product> GetProductsWithStock(Guid storeId, string? searchQuery = null, Guid? categoryId = null, bool includeInactive = false)
        {
            using var connection = _context.CreateConnection();

            string sql = @"
                SELECT 
                    p.id AS Id,
                    p.tenant_id AS TenantId,
                    p.sku AS Sku,
                    p.barcode AS Barcode,
                    p.name AS Name,
                    p.description AS Description,
                    p.category_id AS CategoryId,
                    p.brand_id AS BrandId,
                    p.unit_id AS UnitId,
                    p.purchase_price AS PurchasePrice,
                    p.selling_price AS SellingPrice,
                    p.tax_rate AS TaxRate,
                    p.product_type AS ProductType,
                    p.track_stock AS TrackStock,
                    p.allow_negative_stock AS AllowNegativeStock,
                    p.is_active AS IsActive,
                    p.image_url AS ImageUrl,
                    p.is_favorite AS IsFavorite,
                    p.created_at AS CreatedAt,
                    p.updated_at AS UpdatedAt,
                    c.name AS CategoryName,
                    u.code AS UnitCode,
                    COALESCE(s.current_quantity, 0.0) AS CurrentStock,
                    COALESCE(s.min_quantity, 5.0) AS MinStock,
                    COALESCE(s.pmp_cost, p.purchase_price) AS PmpCost
                FROM products p
                LEFT JOIN categories c ON p.category_id = c.id
                LEFT JOIN units u ON p.unit_id = u.id
                LEFT JOIN stocks s ON p.id = s.product_id AND s.store_id = @storeId
                WHERE (p.is_active = 1 OR @includeInactive = 1)
                  AND (@searchQuery IS NULL OR p.name LIKE '%' || @searchQuery || '%' OR p.barcode LIKE '%' || @searchQuery || '%' OR p.sku LIKE '%' || @searchQuery || '%')
                  AND (@categoryId IS NULL OR p.category_id = @categoryId OR p.category_id IN (SELECT sub.id FROM categories sub WHERE sub.parent_id = @categoryId))
                ORDER BY p.is_favorite DESC, p.name ASC;";

            // Guids become strings so they compare with the stored text ids. A null categoryId
            // stays null, so the @categoryId IS NULL test passes. includeInactive becomes 1 or 0
            // because the SQL compares it with 1.
            return connection.Query<Product>(sql, new 
            { 
                storeId = storeId.ToString(), 
                searchQuery, 
                categoryId = categoryId?.ToString(),
                includeInactive = includeInactive ? 1 : 0
            });
        }

        /// <summary>
        /// Runs the same query as GetProductsWithStock for one store, with no category filter and
        /// active products only.
        /// </summary>
        public IEnumerable<Product> SearchProducts(string query, Guid storeId)
        {
            return GetProductsWithStock(storeId, query);
        }

        /// <summary>
        /// The WHERE clause has no is_active test, so deactivated products are still found by id.
        /// With no matching row it returns null. The stock columns use the same COALESCE defaults
        /// as the list query.
        /// </summary>
        public Product? GetProductById(Guid id, Guid storeId)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    p.*,
                    c.name AS CategoryName,
                    u.code AS UnitCode,
                    COALESCE(s.current_quantity, 0.0) AS CurrentStock,
                    COALESCE(s.min_quantity, 5.0) AS MinStock,
                    COALESCE(s.pmp_cost, p.purchase_price) AS PmpCost
                FROM products p
                LEFT JOIN categories c ON p.category_id = c.id
                LEFT JOIN units u ON p.unit_id = u.id
                LEFT JOIN stocks s ON p.id = s.product_id AND s.store_id = @storeId
                WHERE p.id = @id LIMIT 1;";
            return connection.QueryFirstOrDefault<Product>(sql, new { id = id.ToString(), storeId = storeId.ToString() });
        }

        /// <summary>
        /// Matches the barcode exactly, not with LIKE, and only among active products. If several
        /// active products share a barcode, LIMIT 1 without ORDER BY returns whichever row the
        /// database yields first. It returns null when none match.
        /// </summary>
        public Product? GetProductByBarcode(string barcode, Guid storeId)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    p.*,
                    c.name AS CategoryName,
                    u.code AS UnitCode,
                    COALESCE(s.current_quantity, 0.0) AS CurrentStock,
                    COALESCE(s.min_quantity, 5.0) AS MinStock,
                    COALESCE(s.pmp_cost, p.purchase_price) AS PmpCost
                FROM products p
                LEFT JOIN categories c ON p.category_id = c.id
                LEFT JOIN units u ON p.unit_id = u.id
                LEFT JOIN stocks s ON p.id = s.product_id AND s.store_id = @storeId
                WHERE p.barcode = @barcode AND p.is_active = 1
                LIMIT 1;";
            return connection.QueryFirstOrDefault<Product>(sql, new { barcode, storeId = storeId.ToString() });
        }

        /// <summary>
        /// Save product along with optional initial stock quantity.
        /// </summary>
        public void SaveProduct(Product p, Guid storeId)
        {
            using var connection = _context.CreateConnection();

            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM products WHERE id = @id;", new { id = p.Id.ToString() }) > 0;
            var now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                // An empty TenantId is replaced by a fixed tenant id before the insert. A
                // non-empty one is kept as given.
                var tenantId = p.TenantId != Guid.Empty ? p.TenantId : Guid.Parse("11111111-1111-1111-1111-111111111111");
                // Without a category, the first row in categories is used. With no ORDER BY, which
                // row that is is not defined, and an empty table yields a newly generated id
                // instead. Units follow the same rule below, after the unit code the form picked.
                var dbCategoryId = p.CategoryId != Guid.Empty ? p.CategoryId.ToString() : connection.ExecuteScalar<string>("SELECT id FROM categories LIMIT 1;");
                // Covers both a non-empty CategoryId and the lookup. When categories is empty, the
                // scalar is null and a fresh Guid string is written instead.
                if (dbCategoryId == null) { dbCategoryId = Guid.NewGuid().ToString(); }

                // The unit is resolved in this order: the explicit UnitId, then the unit whose
                // code equals p.UnitCode, then any unit, then a new Guid. For example, UnitId
                // empty and UnitCode "KG" with a matching row gives that row's id.
                var dbUnitId = p.UnitId != Guid.Empty ? p.UnitId.ToString() : connection.ExecuteScalar<string>("SELECT id FROM units WHERE code = @code LIMIT 1;", new { code = p.UnitCode }) ?? connection.ExecuteScalar<string>("SELECT id FROM units LIMIT 1;");
                if (dbUnitId == null) { dbUnitId = Guid.NewGuid().ToString(); }

                // The insert fills gaps before writing. An empty Barcode takes the SKU, a null
                // Description becomes "", and an empty ProductType becomes "Simple". The stocks
                // row written next takes MaxStock, or 500 when MaxStock is zero or less, and uses
                // the purchase price as its pmp cost. INSERT OR REPLACE gives it a new id each
                // time.
                connection.Execute(@"
                    INSERT INTO products (id, tenant_id, sku, barcode, name, description, category_id, brand_id, unit_id, purchase_price, selling_price, tax_rate, product_type, track_stock, allow_negative_stock, is_active, is_favorite, image_url, brand_name, supplier_id, supplier_name, supplier_sku, location, purchase_unit, conversion_factor, wholesale_price, lead_time_days, manage_expiry, expiry_alert_days, available_for_sale, available_in_pos, created_at, updated_at)
                    VALUES (@Id, @TenantId, @Sku, @Barcode, @Name, @Description, @CategoryId, @BrandId, @UnitId, @PurchasePrice, @SellingPrice, @TaxRate, @ProductType, @TrackStock, @AllowNegativeStock, @IsActive, @IsFavorite, @ImageUrl, @BrandName, @SupplierId, @SupplierName, @SupplierSku, @Location, @PurchaseUnit, @ConversionFactor, @WholesalePrice, @LeadTimeDays, @ManageExpiry, @ExpiryAlertDays, @AvailableForSale, @AvailableInPos, @CreatedAt, @UpdatedAt);",
                    new
                    {
                        Id = p.Id.ToString(),
                        TenantId = tenantId.ToString(),
                        p.Sku,
                        Barcode = string.IsNullOrEmpty(p.Barcode) ? p.Sku : p.Barcode,
                        p.Name,
                        Description = p.Description ?? "",
                        CategoryId = dbCategoryId,
                        BrandId = p.BrandId?.ToString(),
                        UnitId = dbUnitId,
                        p.PurchasePrice,
                        p.SellingPrice,
                        p.TaxRate,
                        ProductType = string.IsNullOrEmpty(p.ProductType) ? "Simple" : p.ProductType,
                        TrackStock = p.TrackStock ? 1 : 0,
                        AllowNegativeStock = p.AllowNegativeStock ? 1 : 0,
                        IsActive = p.IsActive ? 1 : 0,
                        IsFavorite = p.IsFavorite ? 1 : 0,
                        p.ImageUrl,
                        BrandName = p.BrandName,
                        SupplierId = p.SupplierId?.ToString(),
                        p.SupplierName,
                        p.SupplierSku,
                        p.Location,
                        p.PurchaseUnit,
                        p.ConversionFactor,
                        p.WholesalePrice,
                        p.LeadTimeDays,
                        ManageExpiry = p.ManageExpiry ? 1 : 0,
                        p.ExpiryAlertDays,
                        AvailableForSale = p.AvailableForSale ? 1 : 0,
                        AvailableInPos = p.AvailableInPos ? 1 : 0,
                        CreatedAt = now,
                        UpdatedAt = now
                    });

                // Insert or update Stock row
                connection.Execute(@"
                    INSERT OR REPLACE INTO stocks (id, store_id, product_id, current_quantity, min_quantity, max_quantity, pmp_cost, updated_at)
                    VALUES (@sId, @storeId, @prodId, @qty, @minQty, @maxQty, @pmp, @now);",
                    new
                    {
                        sId = Guid.NewGuid().ToString(),
                        storeId = storeId.ToString(),
                        prodId = p.Id.ToString(),
                        qty = p.CurrentStock,
                        minQty = p.MinStock,
                        maxQty = p.MaxStock > 0 ? p.MaxStock : 500,
                        pmp = p.PurchasePrice,
                        now = now
                    });

                // A movement row is recorded only for a positive starting quantity. Zero or
                // negative CurrentStock still gets the stocks row above, but no movement.
                if (p.CurrentStock > 0)
                {
                    // The movement needs a user id. This takes the first users row, which is not a
                    // defined one without ORDER BY, or a new Guid when the table is empty.
                    var user = connection.ExecuteScalar<string>("SELECT id FROM users LIMIT 1;");
                    if (user == null) { user = Guid.NewGuid().ToString(); }
                    
                    // The movement mirrors the stocks row just written: same quantity and purchase
                    // price as unit cost. The product id is reused as reference_id under a fixed
                    // reference type and note text.
                    connection.Execute(@"
                        INSERT INTO stock_movements (id, product_id, store_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                        VALUES (@mId, @prodId, @storeId, 'INITIAL_STOCK', @qty, @pmp, 'PRODUCT_CREATION', @prodId, 'Stock Initial Création', @userId, @now);",
                        new
                        {
                            mId = Guid.NewGuid().ToString(),
                            prodId = p.Id.ToString(),
                            storeId = storeId.ToString(),
                            qty = p.CurrentStock,
                            pmp = p.PurchasePrice,
                            userId = user,
                            now = now
                        });
                }
            }
            else
            {
                // The update branch applies no defaults: Barcode, Description and ProductType are
                // written exactly as the object holds them. tenant_id, brand_id,
                // allow_negative_stock and created_at are not in the SET list, so they keep their
                // stored values. UnitId prefers the unit found by UnitCode and uses p.UnitId only
                // when no unit has that code. The stocks update below changes only min and max
                // quantity. current_quantity and pmp_cost are untouched, and if the store has no
                // stocks row for this product, no row changes.
                connection.Execute(@"
                    UPDATE products 
                    SET sku = @Sku, barcode = @Barcode, name = @Name, description = @Description, category_id = @CategoryId, 
                        unit_id = @UnitId, purchase_price = @PurchasePrice, selling_price = @SellingPrice, tax_rate = @TaxRate, 
                        product_type = @ProductType, track_stock = @TrackStock, is_active = @IsActive, is_favorite = @IsFavorite,
                        image_url = @ImageUrl, brand_name = @BrandName, supplier_id = @SupplierId, supplier_name = @SupplierName,
                        supplier_sku = @SupplierSku, location = @Location, purchase_unit = @PurchaseUnit, conversion_factor = @ConversionFactor,
                        wholesale_price = @WholesalePrice, lead_time_days = @LeadTimeDays, manage_expiry = @ManageExpiry,
                        expiry_alert_days = @ExpiryAlertDays, available_for_sale = @AvailableForSale, available_in_pos = @AvailableInPos,
                        updated_at = @UpdatedAt
                    WHERE id = @Id;",
                    new
                    {
                        Id = p.Id.ToString(),
                        p.Sku,
                        Barcode = p.Barcode,
                        p.Name,
                        Description = p.Description,
                        CategoryId = p.CategoryId.ToString(),
                        UnitId = connection.ExecuteScalar<string>("SELECT id FROM units WHERE code = @code LIMIT 1;", new { code = p.UnitCode }) ?? p.UnitId.ToString(),
                        p.PurchasePrice,
                        p.SellingPrice,
                        p.TaxRate,
                        p.ProductType,
                        TrackStock = p.TrackStock ? 1 : 0,
                        IsActive = p.IsActive ? 1 : 0,
                        IsFavorite = p.IsFavorite ? 1 : 0,
                        p.ImageUrl,
                        BrandName = p.BrandName,
                        SupplierId = p.SupplierId?.ToString(),
                        p.SupplierName,
                        p.SupplierSku,
                        p.Location,
                        p.PurchaseUnit,
                        p.ConversionFactor,
                        p.WholesalePrice,
                        p.LeadTimeDays,
                        ManageExpiry = p.ManageExpiry ? 1 : 0,
                        p.ExpiryAlertDays,
                        AvailableForSale = p.AvailableForSale ? 1 : 0,
                        AvailableInPos = p.AvailableInPos ? 1 : 0,
                        UpdatedAt = now
                    });

                // Update stock levels
                connection.Execute(@"
                    UPDATE stocks 
                    SET min_quantity = @minQty, max_quantity = @maxQty, updated_at = @now
                    WHERE store_id = @storeId AND product_id = @prodId;",
                    new
                    {
                        minQty = p.MinStock,
                        maxQty = p.MaxStock > 0 ? p.MaxStock : 500,
                        now = now,
                        storeId = storeId.ToString(),
                        prodId = p.Id.ToString()
                    });
            }
        }

        /// <summary>
        /// A soft delete: the row stays, so GetProductById still returns it. GetProductsWithStock
        /// and GetProductByBarcode skip it unless includeInactive is set.
        /// </summary>
        public void DeactivateProduct(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("UPDATE products SET is_active = 0, updated_at = @now WHERE id = @id;", 
                new { now = DateTime.UtcNow.ToString("o"), id = id.ToString() });
        }

        // --- RECIPES (PRODUCT COMPOSITION) ---

        public ProductRecipe? GetRecipeForProduct(Guid compositeProductId)
        {
            // The recipe name is built from the product name. When the joined product is missing,
            // the concatenation is NULL and COALESCE yields the bare prefix. If several recipes
            // point at the same product, the first row returned wins. Items are loaded with a
            // second query on the same connection.
            using var connection = _context.CreateConnection();
            var recipe = connection.QueryFirstOrDefault<ProductRecipe>(@"SELECT 
                    r.id AS Id, 
                    r.composite_product_id AS CompositeProductId, 
                    COALESCE('Recette ' || p.name, 'Recette') AS Name,
                    r.version AS Version,
                    r.yield_quantity AS YieldQuantity,
                    r.preparation_time_minutes AS PreparationTimeMinutes,
                    r.loss_percent AS LossPercent,
                    r.estimated_unit_cost AS EstimatedUnitCost,
                    r.notes AS Notes,
                    r.created_at AS CreatedAt 
                FROM product_recipes r
                LEFT JOIN products p ON r.composite_product_id = p.id
                WHERE r.composite_product_id = @id;", new { id = compositeProductId.ToString() });

            // With no recipe row, it returns null without running the items query.
            if (recipe == null) return null;

            // An inner JOIN on products, so an item whose ingredient product no longer exists is
            // left out of Items. The unit code is a LEFT JOIN and may be null.
            string sqlItems = @"
                SELECT 
                    pri.id AS Id,
                    pri.recipe_id AS RecipeId,
                    pri.ingredient_product_id AS IngredientProductId,
                    pri.quantity AS Quantity,
                    pri.unit_cost AS UnitCost,
                    pri.loss_percent AS LossPercent,
                    p.name AS IngredientName,
                    u.code AS IngredientUnit
                FROM product_recipe_items pri
                JOIN products p ON pri.ingredient_product_id = p.id
                LEFT JOIN units u ON p.unit_id = u.id
                WHERE pri.recipe_id = @recipeId;";
            recipe.Items = connection.Query<ProductRecipeItem>(sqlItems, new { recipeId = recipe.Id.ToString() }).ToList();

            return recipe;
        }

        /// <summary>
        /// Writes the recipe header and replaces its full item list as one unit of work. Either
        /// every statement commits, or none does.
        /// </summary>
        public void SaveRecipe(ProductRecipe recipe)
        {
            using var connection = _context.CreateConnection();
            // BeginTransaction needs an open connection, so it is opened explicitly. Every command
            // below passes the transaction so it joins it.
            connection.Open();

            using var transaction = connection.BeginTransaction();
            try
            {
                var now = DateTime.UtcNow.ToString("o");

                // Check if recipe for this composite product exists
                bool exists = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM product_recipes WHERE id = @id OR composite_product_id = @comp;", 
                    new { id = recipe.Id.ToString(), comp = recipe.CompositeProductId.ToString() }, transaction) > 0;

                // A match on either the recipe id or the composite product id counts as existing.
                // A new recipe object for a product that already has a recipe therefore takes the
                // update path.
                if (!exists)
                {
                    connection.Execute(@"
                        INSERT INTO product_recipes (id, composite_product_id, version, yield_quantity, preparation_time_minutes, loss_percent, estimated_unit_cost, notes, created_at)
                        VALUES (@Id, @CompositeProductId, @Version, @YieldQuantity, @PreparationTimeMinutes, @LossPercent, @EstimatedUnitCost, @Notes, @now);",
                        new
                        {
                            Id = recipe.Id.ToString(),
                            CompositeProductId = recipe.CompositeProductId.ToString(),
                            Version = recipe.Version,
                            YieldQuantity = recipe.YieldQuantity,
                            PreparationTimeMinutes = recipe.PreparationTimeMinutes,
                            LossPercent = recipe.LossPercent,
                            EstimatedUnitCost = recipe.EstimatedUnitCost,
                            Notes = recipe.Notes,
                            now = now
                        }, transaction);
                }
                else
                {
                    // The stored version is incremented, and recipe.Version is ignored here:
                    // version 3 becomes 4. The row is located by composite product id, and its id
                    // column is not rewritten.
                    connection.Execute(@"
                        UPDATE product_recipes 
                        SET version = version + 1, yield_quantity = @YieldQuantity, preparation_time_minutes = @PreparationTimeMinutes,
                            loss_percent = @LossPercent, estimated_unit_cost = @EstimatedUnitCost, notes = @Notes
                        WHERE composite_product_id = @CompositeProductId;",
                        new
                        {
                            CompositeProductId = recipe.CompositeProductId.ToString(),
                            YieldQuantity = recipe.YieldQuantity,
                            PreparationTimeMinutes = recipe.PreparationTimeMinutes,
                            LossPercent = recipe.LossPercent,
                            EstimatedUnitCost = recipe.EstimatedUnitCost,
                            Notes = recipe.Notes
                        }, transaction);
                }

                // Delete and recreate recipe items
                connection.Execute("DELETE FROM product_recipe_items WHERE recipe_id = @rId;", new { rId = recipe.Id.ToString() }, transaction);

                // All old items were deleted just above, so this list becomes the complete item
                // set. An empty list leaves the recipe with no items. Items with an empty Id get a
                // new Guid.
                foreach (var item in recipe.Items)
                {
                    connection.Execute(@"
                        INSERT INTO product_recipe_items (id, recipe_id, ingredient_product_id, quantity, unit_cost, loss_percent, notes)
                        VALUES (@Id, @RecipeId, @IngredientProductId, @Quantity, @UnitCost, @LossPercent, @Notes);",
                        new
                        {
                            Id = item.Id != Guid.Empty ? item.Id.ToString() : Guid.NewGuid().ToString(),
                            RecipeId = recipe.Id.ToString(),
                            IngredientProductId = item.IngredientProductId.ToString(),
                            Quantity = item.Quantity,
                            UnitCost = item.UnitCost,
                            LossPercent = item.LossPercent,
                            Notes = item.Notes
                        }, transaction);
                }

                // Commit happens only after the header and every item are written.
                transaction.Commit();
            }
            catch
            {
                // Any exception undoes all writes of this call, then is rethrown unchanged to the
                // caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// One command carries both statements: items first, then the recipe row. There is no
        /// explicit transaction around them.
        /// </summary>
        public void DeleteRecipe(Guid recipeId)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("DELETE FROM product_recipe_items WHERE recipe_id = @id; DELETE FROM product_recipes WHERE id = @id;", new { id = recipeId.ToString() });
        }

        // --- CATEGORIES ---

        public IEnumerable<Category> GetCategories(bool includeInactive = false)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    c.id AS Id,
                    c.code AS Code,
                    c.name AS Name,
                    c.color AS Color,
                    c.icon AS Icon,
                    c.description AS Description,
                    c.parent_id AS ParentId,
                    c.sort_order AS SortOrder,
                    c.is_active AS IsActive,
                    p.name AS ParentName,
                    COALESCE((SELECT COUNT(*) FROM products prod WHERE prod.category_id = c.id OR prod.category_id IN (SELECT sub.id FROM categories sub WHERE sub.parent_id = c.id)), 0) AS ProductCount
                FROM categories c
                LEFT JOIN categories p ON c.parent_id = p.id
                WHERE (c.is_active = 1 OR @includeInactive = 1)
                ORDER BY c.sort_order ASC, c.name ASC;";
            return connection.Query<Category>(sql, new { includeInactive = includeInactive ? 1 : 0 });
        }

        /// <summary>
        /// Existence by id picks insert or update. Defaults apply only on insert: a blank Code
        /// becomes the first up to three letters of Name in upper case ("Tea" gives "TEA", "Ab"
        /// gives "AB"). A blank Color takes a fixed hex colour and a blank Icon becomes "Tag". The
        /// update writes every field as given, blanks included. A null Name with a blank Code
        /// throws on insert.
        /// </summary>
        public void SaveCategory(Category c)
        {
            using var connection = _context.CreateConnection();
            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM categories WHERE id = @id;", new { id = c.Id.ToString() }) > 0;
            if (!exists)
            {
                connection.Execute(@"
                    INSERT INTO categories (id, code, name, color, icon, description, parent_id, sort_order, is_active)
                    VALUES (@Id, @Code, @Name, @Color, @Icon, @Description, @ParentId, @SortOrder, @IsActive);",
                    new { Id = c.Id.ToString(), Code = string.IsNullOrWhiteSpace(c.Code) ? c.Name.Substring(0, Math.Min(3, c.Name.Length)).ToUpperInvariant() : c.Code, c.Name, Color = string.IsNullOrWhiteSpace(c.Color) ? "#3B82F6" : c.Color, Icon = string.IsNullOrWhiteSpace(c.Icon) ? "Tag" : c.Icon, c.Description, ParentId = c.ParentId?.ToString(), c.SortOrder, IsActive = c.IsActive ? 1 : 0 });
            }
            else
            {
                connection.Execute(@"
                    UPDATE categories 
                    SET code = @Code, name = @Name, color = @Color, icon = @Icon, description = @Description,
                        parent_id = @ParentId, sort_order = @SortOrder, is_active = @IsActive
                    WHERE id = @Id;",
                    new { Id = c.Id.ToString(), c.Code, c.Name, c.Color, c.Icon, c.Description, ParentId = c.ParentId?.ToString(), c.SortOrder, IsActive = c.IsActive ? 1 : 0 });
            }
        }

        /// <summary>
        /// If any product references the category directly, it is only deactivated. Otherwise the
        /// row is deleted. Products in child categories and the child categories themselves are not
        /// checked.
        /// </summary>
        public void DeleteCategory(Guid id)
        {
            using var connection = _context.CreateConnection();
            bool hasProducts = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM products WHERE category_id = @id;", new { id = id.ToString() }) > 0;
            if (hasProducts)
            {
                connection.Execute("UPDATE categories SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
            }
            else
            {
                connection.Execute("DELETE FROM categories WHERE id = @id;", new { id = id.ToString() });
            }
        }

        // --- MENU VISIBILITY ---

        public IEnumerable<MenuRoleVisibility> GetMenuVisibility(Guid tenantId, string roleCode)
        {
            using var connection = _context.CreateConnection();
            return connection.Query<MenuRoleVisibility>(@"SELECT id AS Id, tenant_id AS TenantId, role_code AS RoleCode, menu_key AS MenuKey, is_visible AS IsVisible, updated_at AS UpdatedAt 
                  FROM menu_role_visibility WHERE tenant_id = @tenantId AND role_code = @roleCode;", new { tenantId = tenantId.ToString(), roleCode });
        }

        /// <summary>
        /// The upsert relies on a unique constraint over (tenant_id, role_code, menu_key); the ON
        /// CONFLICT target needs one. The fresh id is used only when a row is inserted, and an
        /// existing row keeps its id and gets the new flag and timestamp.
        /// </summary>
        public void SaveMenuVisibility(Guid tenantId, string roleCode, string menuKey, bool isVisible)
        {
            using var connection = _context.CreateConnection();
            var now = DateTime.UtcNow.ToString("o");
            connection.Execute(@"INSERT INTO menu_role_visibility (id, tenant_id, role_code, menu_key, is_visible, updated_at)
                  VALUES (@id, @tenantId, @roleCode, @menuKey, @isVisible, @now)
                  ON CONFLICT(tenant_id, role_code, menu_key) DO UPDATE SET is_visible = @isVisible, updated_at = @now;",
                new { id = Guid.NewGuid().ToString(), tenantId = tenantId.ToString(), roleCode, menuKey, isVisible = isVisible ? 1 : 0, now });
        }

        /// <summary>
        /// Keys are menu keys with the default, case-sensitive string comparer. ToDictionary throws
        /// on a duplicate key, which the unique constraint assumed by SaveMenuVisibility keeps from
        /// occurring. Menu keys with no stored row are simply absent from the result.
        /// </summary>
        public Dictionary<string, bool> GetMenuVisibilityDict(Guid tenantId, string roleCode)
        {
            var list = GetMenuVisibility(tenantId, roleCode);
            return list.ToDictionary(m => m.MenuKey, m => m.IsVisible);
        }

        // --- BRANDS ---

        public IEnumerable<Brand> GetBrands(bool includeInactive = false)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    b.id AS Id,
                    b.tenant_id AS TenantId,
                    b.code AS Code,
                    b.name AS Name,
                    b.logo_url AS LogoUrl,
                    b.description AS Description,
                    b.website AS Website,
                    b.country AS Country,
                    b.is_active AS IsActive,
                    b.created_at AS CreatedAt,
                    (SELECT COUNT(*) FROM products p WHERE p.brand_id = b.id) AS ProductCount
                FROM brands b
                WHERE (b.is_active = 1 OR @includeInactive = 1)
                ORDER BY b.name ASC;";
            return connection.Query<Brand>(sql, new { includeInactive = includeInactive ? 1 : 0 });
        }

        /// <summary>
        /// Existence by id picks insert or update. The update leaves tenant_id and created_at as
        /// first stored, and no field gets a default on either path.
        /// </summary>
        public void SaveBrand(Brand b)
        {
            using var connection = _context.CreateConnection();
            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM brands WHERE id = @id;", new { id = b.Id.ToString() }) > 0;
            var now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                connection.Execute(@"
                    INSERT INTO brands (id, tenant_id, code, name, logo_url, description, website, country, is_active, created_at)
                    VALUES (@Id, @TenantId, @Code, @Name, @LogoUrl, @Description, @Website, @Country, @IsActive, @now);",
                    new
                    {
                        Id = b.Id.ToString(),
                        TenantId = b.TenantId.ToString(),
                        b.Code,
                        b.Name,
                        b.LogoUrl,
                        b.Description,
                        b.Website,
                        b.Country,
                        IsActive = b.IsActive ? 1 : 0,
                        now
                    });
            }
            else
            {
                connection.Execute(@"
                    UPDATE brands 
                    SET code = @Code, name = @Name, logo_url = @LogoUrl, description = @Description,
                        website = @Website, country = @Country, is_active = @IsActive
                    WHERE id = @Id;",
                    new
                    {
                        Id = b.Id.ToString(),
                        b.Code,
                        b.Name,
                        b.LogoUrl,
                        b.Description,
                        b.Website,
                        b.Country,
                        IsActive = b.IsActive ? 1 : 0
                    });
            }
        }

        /// <summary>
        /// Brands are never removed, only marked inactive, whether or not products reference them.
        /// </summary>
        public void DeleteBrand(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("UPDATE brands SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
        }

        // --- UNITS ---

        public IEnumerable<BravoLia.Core.Models.Unit> GetUnits(bool includeInactive = false)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    u.id AS Id,
                    u.code AS Code,
                    u.name AS Name,
                    COALESCE(u.symbol, u.code) AS Symbol,
                    COALESCE(u.allow_decimals, 0) AS AllowDecimals,
                    u.base_unit_id AS BaseUnitId,
                    COALESCE(u.conversion_rate, 1.0) AS ConversionRate,
                    COALESCE(u.is_active, 1) AS IsActive,
                    (SELECT COUNT(*) FROM products p WHERE p.unit_id = u.id) AS ProductCount
                FROM units u
                WHERE (COALESCE(u.is_active, 1) = 1 OR @includeInactive = 1)
                ORDER BY u.name ASC;";
            return connection.Query<BravoLia.Core.Models.Unit>(sql, new { includeInactive = includeInactive ? 1 : 0 });
        }

        /// <summary>
        /// On insert, a blank Symbol takes the unit code. The update writes Symbol as given, so a
        /// blank symbol can be stored there and GetUnits then shows the code only if the column is
        /// NULL.
        /// </summary>
        public void SaveUnit(BravoLia.Core.Models.Unit u)
        {
            using var connection = _context.CreateConnection();
            bool exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM units WHERE id = @id;", new { id = u.Id.ToString() }) > 0;
            if (!exists)
            {
                connection.Execute(@"
                    INSERT INTO units (id, code, name, symbol, allow_decimals, base_unit_id, conversion_rate, is_active)
                    VALUES (@Id, @Code, @Name, @Symbol, @AllowDecimals, @BaseUnitId, @ConversionRate, @IsActive);",
                    new { Id = u.Id.ToString(), u.Code, u.Name, Symbol = string.IsNullOrWhiteSpace(u.Symbol) ? u.Code : u.Symbol, AllowDecimals = u.AllowDecimals ? 1 : 0, BaseUnitId = u.BaseUnitId?.ToString(), u.ConversionRate, IsActive = u.IsActive ? 1 : 0 });
            }
            else
            {
                connection.Execute(@"
                    UPDATE units 
                    SET code = @Code, name = @Name, symbol = @Symbol, allow_decimals = @AllowDecimals,
                        base_unit_id = @BaseUnitId, conversion_rate = @ConversionRate, is_active = @IsActive
                    WHERE id = @Id;",
                    new { Id = u.Id.ToString(), u.Code, u.Name, u.Symbol, AllowDecimals = u.AllowDecimals ? 1 : 0, BaseUnitId = u.BaseUnitId?.ToString(), u.ConversionRate, IsActive = u.IsActive ? 1 : 0 });
            }
        }

        /// <summary>
        /// A soft delete, applied even when products still use the unit. ProductCount in GetUnits
        /// keeps counting them.
        /// </summary>
        public void DeleteUnit(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("UPDATE units SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
        }

        // --- PACKS (BUNDLES) ---

        public IEnumerable<PackItem> GetPackItems(Guid packProductId, Guid storeId)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    pi.id AS Id,
                    pi.pack_product_id AS PackProductId,
                    pi.component_product_id AS ComponentProductId,
                    pi.quantity AS Quantity,
                    pi.unit_selling_price AS UnitSellingPrice,
                    p.name AS ComponentName,
                    p.sku AS ComponentSku,
                    p.barcode AS ComponentBarcode,
                    COALESCE(s.current_quantity, 0.0) AS ComponentStock
                FROM pack_items pi
                JOIN products p ON pi.component_product_id = p.id
                LEFT JOIN stocks s ON p.id = s.product_id AND s.store_id = @storeId
                WHERE pi.pack_product_id = @packId;";
            return connection.Query<PackItem>(sql, new { packId = packProductId.ToString(), storeId = storeId.ToString() });
        }

        public void SavePack(Product pack, List<PackItem> items, Guid storeId)
        {
            // Sets the type on the caller's object before saving. The insert branch of SaveProduct
            // then stores "Pack", and the update branch writes it too.
            pack.ProductType = "Pack";
            // SaveProduct uses its own connection and finishes before the transaction below
            // begins. A rollback of the item writes therefore leaves the product row as
            // SaveProduct wrote it.
            SaveProduct(pack, storeId);

            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // The delete and re-insert make the items list the complete component set. An
                // empty list leaves the pack with no components. Items with an empty Id get a new
                // Guid.
                connection.Execute("DELETE FROM pack_items WHERE pack_product_id = @pId;", new { pId = pack.Id.ToString() }, transaction);
                foreach (var item in items)
                {
                    connection.Execute(@"
                        INSERT INTO pack_items (id, pack_product_id, component_product_id, quantity, unit_selling_price)
                        VALUES (@Id, @PackProductId, @ComponentProductId, @Quantity, @UnitSellingPrice);",
                        new
                        {
                            Id = item.Id != Guid.Empty ? item.Id.ToString() : Guid.NewGuid().ToString(),
                            PackProductId = pack.Id.ToString(),
                            ComponentProductId = item.ComponentProductId.ToString(),
                            item.Quantity,
                            item.UnitSellingPrice
                        }, transaction);
                }
                // Commits only after all components are inserted. The catch below rolls back every
                // item write and rethrows.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        // --- FABRICATION HISTORY ---

        public IEnumerable<FabricationOrder> GetFabricationOrders(Guid storeId, int limit = 100)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    fo.id AS Id,
                    fo.order_number AS OrderNumber,
                    fo.tenant_id AS TenantId,
                    fo.store_id AS StoreId,
                    fo.composite_product_id AS CompositeProductId,
                    fo.target_quantity AS TargetQuantity,
                    fo.produced_quantity AS ProducedQuantity,
                    fo.total_cost AS TotalCost,
                    fo.status AS Status,
                    fo.notes AS Notes,
                    fo.user_id AS UserId,
                    fo.created_at AS CreatedAt,
                    p.name AS CompositeProductName,
                    u.full_name AS UserName
                FROM fabrication_orders fo
                JOIN products p ON fo.composite_product_id = p.id
                LEFT JOIN users u ON fo.user_id = u.id
                WHERE fo.store_id = @storeId
                ORDER BY fo.created_at DESC
                LIMIT @limit;";
            // The orders are put in a list so each one can receive its Items below while the
            // connection issues further queries.
            var orders = connection.Query<FabricationOrder>(sql, new { storeId = storeId.ToString(), limit }).ToList();

            string sqlItems = @"
                SELECT 
                    foi.id AS Id,
                    foi.fabrication_order_id AS FabricationOrderId,
                    foi.ingredient_product_id AS IngredientProductId,
                    foi.quantity_required AS QuantityRequired,
                    foi.quantity_consumed AS QuantityConsumed,
                    foi.unit_cost AS UnitCost,
                    foi.total_cost AS TotalCost,
                    p.name AS IngredientName,
                    un.code AS IngredientUnit
                FROM fabrication_order_items foi
                JOIN products p ON foi.ingredient_product_id = p.id
                LEFT JOIN units un ON p.unit_id = un.id
                WHERE foi.fabrication_order_id = @foId;";

            // One items query runs per order, so 100 orders means 101 queries in total. Each
            // order's Items includes only rows whose ingredient product still exists.
            foreach (var order in orders)
            {
                order.Items = connection.Query<FabricationOrderItem>(sqlItems, new { foId = order.Id.ToString() }).ToList();
            }

            return orders;
        }
    }
}
