/*
 * Builds the tabular reports of a reporting screen from SQLite through Dapper, and stores saved
 * report configurations. GetUniversalReport picks one SQL query per category. Each query returns a
 * Dimension, a SubDimension, four numeric metrics and sometimes ExtraDetails, and all of them run
 * with one shared parameter object. The resulting rows are filtered in memory by search text, and
 * then a per-category format string drives FormatMetric for the first three metrics while one
 * badge colour is stamped on every row. GetCustomReports and SaveCustomReport read and upsert the
 * custom_reports table, and GetPaymentBadgeColor maps a payment-method label to a hex colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class ReportingRepository
    {
        /// <summary>
        /// Matches by substring on the upper-cased label, and the groups are tested in order, so
        /// the first hit wins: "CREDIT CARD" contains "CARD" and comes out blue, while "CREDIT"
        /// alone comes out red.
        /// </summary>
        private static string GetPaymentBadgeColor(string method)
        {
            // A null method becomes an empty string, which matches no group and falls through to
            // the slate default.
            string m = (method ?? "").ToUpperInvariant();
            if (m.Contains("CASH") || m.Contains("ESP")) return "#059669";      // Emerald - Espèces
            if (m.Contains("CARD") || m.Contains("CARTE") || m.Contains("TPE") || m.Contains("CB")) return "#2563EB"; // Blue - Carte
            if (m.Contains("CHECK") || m.Contains("CHEQUE") || m.Contains("CHÈQUE")) return "#D97706"; // Amber - Chèque
            if (m.Contains("TRANSFER") || m.Contains("VIREMENT")) return "#4F46E5"; // Indigo - Virement
            if (m.Contains("CREDIT") || m.Contains("CRÉDIT") || m.Contains("DETTE")) return "#DC2626";  // Red
            return "#64748B"; // Slate - default
        }

        // =========================================================================
        // RAPPORT UNIVERSEL PAR CATÉGORIE (PRODUITS, STOCK, ACHATS, CLIENTS ...)
        // =========================================================================

        /// <summary>
        /// Une ligne par élément de la catégorie. Metric1..Metric3 sont formatées ; l'unité de chaque
        /// métrique dépend de la catégorie (voir les colonnes de chaque requête). Une catégorie inconnue
        /// (CUSTOM, SALES) donne le CA par jour.
        /// </summary>
        public IEnumerable<UniversalReportRow> GetUniversalReport(UniversalReportFilter filter, string category)
        {
            // One connection serves the single query of this call and is disposed when the method
            // returns.
            using var connection = _context.CreateConnection();

            // Dates are cut to yyyy-MM-dd text so they compare as strings with substr(created_at,
            // 1, 10), inclusive at both ends. A missing StoreId becomes the sentinel string the
            // queries test to skip store filtering. A null or empty user, customer, supplier or
            // product id becomes SQL NULL, which turns off that filter through the "@x IS NULL OR"
            // clauses. The same object feeds every query, and each query ignores the filters it
            // does not reference. In saleScope, sales with a null or empty store_id are kept
            // whichever store is selected.
            var p = new
            {
                startDateStr = filter.StartDate.Date.ToString("yyyy-MM-dd"),
                endDateStr = filter.EndDate.Date.ToString("yyyy-MM-dd"),
                storeId = filter.StoreId?.ToString() ?? "00000000-0000-0000-0000-000000000000",
                userId = (filter.UserId == null || filter.UserId == Guid.Empty) ? null : filter.UserId.Value.ToString(),
                customerId = (filter.CustomerId == null || filter.CustomerId == Guid.Empty) ? null : filter.CustomerId.Value.ToString(),
                supplierId = (filter.SupplierId == null || filter.SupplierId == Guid.Empty) ? null : filter.SupplierId.Value.ToString(),
                productId = (filter.ProductId == null || filter.ProductId == Guid.Empty) ? null : filter.ProductId.Value.ToString()
            };

            // Ventes retenues : mêmes statuts et même période que GetDetailedSalesReport.
            const string saleScope = @"s.status IN ('COMPLETED', 'PAID', 'VALIDATED', 'CREDIT', 'PARTIALLY_PAID')
                  AND substr(s.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr
                  AND (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '')
                  AND (@userId IS NULL OR s.user_id = @userId)
                  AND (@customerId IS NULL OR s.customer_id = @customerId)";

            // sql, formats and badgeColor are assigned in every branch, including default, so all
            // three are set after the switch.
            string sql;
            // Formats des trois premières métriques : "M" montant en DT, "Q" quantité, "N" nombre entier.
            string formats;
            string badgeColor;

            // Category is matched case-insensitively, and a null category also lands in the
            // default daily-sales branch.
            switch ((category ?? "").ToUpperInvariant())
            {
                // Grouping includes name and barcode besides product_id, so one product sold under
                // two names yields two rows. Metric3 treats a missing PMP as zero, making the
                // margin equal the revenue; for example, 3 units totalling 30 with a PMP of 6 give
                // 30 - 18 = 12.
                case "PRODUCTS":
                    // Quantité vendue, CA, marge sur PMP, nombre de tickets.
                    sql = $@"
                        SELECT si.product_name AS Dimension, COALESCE(si.product_barcode, '') AS SubDimension,
                               COALESCE(SUM(si.quantity), 0) AS Metric1,
                               COALESCE(SUM(si.total_line), 0) AS Metric2,
                               COALESCE(SUM(si.total_line - si.quantity * COALESCE(si.unit_cost_pmp, 0)), 0) AS Metric3,
                               COUNT(DISTINCT s.id) AS Metric4
                        FROM sale_items si
                        JOIN sales s ON s.id = si.sale_id
                        WHERE {saleScope}
                          AND (@productId IS NULL OR si.product_id = @productId)
                        GROUP BY si.product_id, si.product_name, si.product_barcode
                        ORDER BY Metric2 DESC;";
                    // Quantity sold, revenue and margin are formatted, while the ticket count in
                    // Metric4 stays raw.
                    formats = "QMM"; badgeColor = "#3B82F6";
                    break;

                // Dates, user and customer filters do not apply here, and the inner join on stocks
                // drops products that have no stock row. Metric2 takes the highest PMP across the
                // grouped stock rows and falls back to purchase_price when every PMP is null.
                case "STOCK_PMP":
                    // Stock actuel, PMP, valorisation au PMP, valorisation au prix de vente.
                    sql = @"
                        SELECT p.name AS Dimension, COALESCE(p.sku, '') AS SubDimension,
                               COALESCE(SUM(st.current_quantity), 0) AS Metric1,
                               COALESCE(MAX(st.pmp_cost), p.purchase_price) AS Metric2,
                               COALESCE(SUM(st.current_quantity * st.pmp_cost), 0) AS Metric3,
                               COALESCE(SUM(st.current_quantity), 0) * p.selling_price AS Metric4
                        FROM products p
                        JOIN stocks st ON st.product_id = p.id
                        WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR st.store_id = @storeId)
                          AND (@productId IS NULL OR p.id = @productId)
                        GROUP BY p.id, p.name, p.sku, p.purchase_price, p.selling_price
                        ORDER BY Metric3 DESC;";
                    formats = "QMM"; badgeColor = "#8B5CF6";
                    break;

                // Produces one row per invoice with no grouping, and ExtraDetails carries the
                // invoice status. Metric3 is total minus paid, so an invoice of 500 with 200 paid
                // shows 300.
                case "PURCHASES":
                    // Montant TTC, montant réglé, reste à payer, par facture d'achat.
                    sql = @"
                        SELECT pi.document_number AS Dimension, COALESCE(pi.supplier_name, '') AS SubDimension,
                               pi.total_amount AS Metric1, pi.paid_amount AS Metric2,
                               pi.total_amount - pi.paid_amount AS Metric3, pi.tax_total AS Metric4,
                               COALESCE(pi.status, '') AS ExtraDetails
                        FROM purchase_invoices pi
                        WHERE substr(pi.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr
                          AND (@storeId = '00000000-0000-0000-0000-000000000000' OR pi.store_id = @storeId OR pi.store_id IS NULL)
                          AND (@supplierId IS NULL OR pi.supplier_id = @supplierId)
                        ORDER BY pi.created_at DESC;";
                    formats = "MMM"; badgeColor = "#F59E0B";
                    break;

                // Correlated subqueries keep suppliers with no activity in the period, showing
                // zeros for them. No store filter applies, and balance_due is the supplier's
                // current balance, not a figure for the period.
                case "SUPPLIERS":
                    // Achats de la période, règlements de la période, solde dû, nombre de factures.
                    sql = @"
                        SELECT su.name AS Dimension, COALESCE(su.code, '') AS SubDimension,
                               COALESCE((SELECT SUM(pi.total_amount) FROM purchase_invoices pi WHERE pi.supplier_id = su.id AND substr(pi.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr), 0) AS Metric1,
                               COALESCE((SELECT SUM(sp.amount) FROM supplier_payments sp WHERE sp.supplier_id = su.id AND substr(sp.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr), 0) AS Metric2,
                               su.balance_due AS Metric3,
                               (SELECT COUNT(*) FROM purchase_invoices pi WHERE pi.supplier_id = su.id AND substr(pi.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr) AS Metric4,
                               COALESCE(su.phone, '') AS ExtraDetails
                        FROM suppliers su
                        WHERE (@supplierId IS NULL OR su.id = @supplierId)
                        ORDER BY Metric1 DESC, su.name;";
                    formats = "MMM"; badgeColor = "#F97316";
                    break;

                // The inner join lists only customers with at least one sale in scope. Debt and
                // loyalty points are the customer's current values, not values for the period.
                case "CUSTOMERS":
                    // CA de la période, nombre de tickets, encours (dette), points fidélité.
                    sql = $@"
                        SELECT c.name AS Dimension, COALESCE(c.code, '') AS SubDimension,
                               COALESCE(SUM(s.total_amount), 0) AS Metric1,
                               COUNT(s.id) AS Metric2,
                               c.debt_balance AS Metric3,
                               c.loyalty_points AS Metric4,
                               COALESCE(c.phone, '') AS ExtraDetails
                        FROM customers c
                        JOIN sales s ON s.customer_id = c.id
                        WHERE {saleScope}
                        GROUP BY c.id, c.name, c.code, c.debt_balance, c.loyalty_points, c.phone
                        ORDER BY Metric1 DESC;";
                    // Revenue is shown as an amount, the ticket count as a whole number and the
                    // debt as an amount.
                    formats = "MNM"; badgeColor = "#10B981";
                    break;

                // The LEFT JOIN keeps sales whose user_id matches no user, labelled
                // 'Administrateur'. Grouping on s.user_id puts all sales with a null user_id into
                // a single row.
                case "USERS":
                    // CA, nombre de tickets, panier moyen, remises accordées, par caissier.
                    sql = $@"
                        SELECT COALESCE(u.full_name, 'Administrateur') AS Dimension, COALESCE(u.username, '') AS SubDimension,
                               COALESCE(SUM(s.total_amount), 0) AS Metric1,
                               COUNT(s.id) AS Metric2,
                               COALESCE(AVG(s.total_amount), 0) AS Metric3,
                               COALESCE(SUM(s.discount_total), 0) AS Metric4
                        FROM sales s
                        LEFT JOIN users u ON u.id = s.user_id
                        WHERE {saleScope}
                        GROUP BY s.user_id, u.full_name, u.username
                        ORDER BY Metric1 DESC;";
                    formats = "MNM"; badgeColor = "#6366F1";
                    break;

                // A session is dated by its opening time, and the product, customer and supplier
                // filters do not apply. Missing expected or closing amounts read as 0.
                case "CASH":
                    // Fond de caisse, montant attendu, montant compté, écart, par session.
                    sql = @"
                        SELECT cs.session_number AS Dimension, cs.status AS SubDimension,
                               cs.opening_amount AS Metric1,
                               COALESCE(cs.expected_amount, 0) AS Metric2,
                               COALESCE(cs.closing_amount, 0) AS Metric3,
                               COALESCE(cs.difference, 0) AS Metric4,
                               COALESCE(u.full_name, '') AS ExtraDetails
                        FROM cash_sessions cs
                        LEFT JOIN users u ON u.id = cs.user_id
                        WHERE substr(cs.opening_at, 1, 10) BETWEEN @startDateStr AND @endDateStr
                          AND (@storeId = '00000000-0000-0000-0000-000000000000' OR cs.store_id = @storeId)
                          AND (@userId IS NULL OR cs.user_id = @userId)
                        ORDER BY cs.opening_at DESC;";
                    formats = "MMM"; badgeColor = "#059669";
                    break;

                // Only customers with ledger entries in the period appear, and no store filter
                // applies. Metric3 is the current points balance whatever the period, and Metric4
                // counts ledger entries.
                case "LOYALTY":
                    // Points gagnés, points utilisés, solde actuel, par client.
                    sql = @"
                        SELECT c.name AS Dimension, COALESCE(c.loyalty_tier_name, '') AS SubDimension,
                               COALESCE(SUM(l.points_earned), 0) AS Metric1,
                               COALESCE(SUM(l.points_spent), 0) AS Metric2,
                               c.loyalty_points AS Metric3,
                               COUNT(l.id) AS Metric4
                        FROM loyalty_ledgers l
                        JOIN customers c ON c.id = l.customer_id
                        WHERE substr(l.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr
                          AND (@customerId IS NULL OR l.customer_id = @customerId)
                        GROUP BY c.id, c.name, c.loyalty_tier_name, c.loyalty_points
                        ORDER BY Metric1 DESC;";
                    formats = "NNN"; badgeColor = "#EC4899";
                    break;

                // Metric4 is the unit cost, guarded against division by zero: a cost of 120 for 40
                // produced gives 3, and 0 produced gives 0.
                case "FABRICATION":
                    // Quantité prévue, quantité produite, coût total, par ordre de fabrication.
                    sql = @"
                        SELECT fo.order_number AS Dimension, COALESCE(p.name, '') AS SubDimension,
                               fo.target_quantity AS Metric1, fo.produced_quantity AS Metric2,
                               fo.total_cost AS Metric3,
                               CASE WHEN fo.produced_quantity > 0 THEN fo.total_cost / fo.produced_quantity ELSE 0 END AS Metric4,
                               fo.status AS ExtraDetails
                        FROM fabrication_orders fo
                        LEFT JOIN products p ON p.id = fo.composite_product_id
                        WHERE substr(fo.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr
                          AND (@storeId = '00000000-0000-0000-0000-000000000000' OR fo.store_id = @storeId)
                          AND (@productId IS NULL OR fo.composite_product_id = @productId)
                        ORDER BY fo.created_at DESC;";
                    formats = "QQM"; badgeColor = "#0EA5E9";
                    break;

                // The inner join on pack_items keeps only products that have components. The sale
                // scope (dates, store, user, customer) affects only Metric4, the quantity sold,
                // while the component count and value ignore the period.
                case "PACKS":
                    // Nombre de composants, valeur des composants, prix du pack, quantité vendue.
                    sql = $@"
                        SELECT p.name AS Dimension, COALESCE(p.sku, '') AS SubDimension,
                               COUNT(pi.id) AS Metric1,
                               COALESCE(SUM(pi.quantity * pi.unit_selling_price), 0) AS Metric2,
                               p.selling_price AS Metric3,
                               COALESCE((SELECT SUM(si.quantity) FROM sale_items si JOIN sales s ON s.id = si.sale_id
                                         WHERE si.product_id = p.id AND {saleScope}), 0) AS Metric4
                        FROM products p
                        JOIN pack_items pi ON pi.pack_product_id = p.id
                        WHERE (@productId IS NULL OR p.id = @productId)
                        GROUP BY p.id, p.name, p.sku, p.selling_price
                        ORDER BY p.name;";
                    formats = "NMM"; badgeColor = "#A855F7";
                    break;

                // Rows are grouped by the date text of created_at and listed newest day first.
                default:
                    // CA, nombre de tickets, TVA, remises, par jour.
                    sql = $@"
                        SELECT substr(s.created_at, 1, 10) AS Dimension, '' AS SubDimension,
                               COALESCE(SUM(s.total_amount), 0) AS Metric1,
                               COUNT(s.id) AS Metric2,
                               COALESCE(SUM(s.tax_total), 0) AS Metric3,
                               COALESCE(SUM(s.discount_total), 0) AS Metric4
                        FROM sales s
                        WHERE {saleScope}
                        GROUP BY substr(s.created_at, 1, 10)
                        ORDER BY Dimension DESC;";
                    formats = "MNM"; badgeColor = "#3B82F6";
                    break;
            }

            // Dapper maps columns to UniversalReportRow properties by their aliases. Queries that
            // select no ExtraDetails leave it null, which the loop below replaces.
            var rows = connection.Query<UniversalReportRow>(sql, p).ToList();

            // La recherche texte porte sur la dimension et la sous-dimension.
            if (!string.IsNullOrWhiteSpace(filter.SearchQuery))
            {
                // The search is trimmed and matched case-insensitively after the query runs, so it
                // works the same for every category.
                var q = filter.SearchQuery.Trim();
                rows = rows.Where(r => (r.Dimension ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                    || (r.SubDimension ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            foreach (var r in rows)
            {
                // Null text fields become empty strings so consumers receive no nulls, whichever
                // query produced the row.
                r.Dimension ??= string.Empty;
                r.SubDimension ??= string.Empty;
                r.ExtraDetails ??= string.Empty;
                // Every format string has exactly three characters, so indexes 0 to 2 always
                // exist, and Metric4 is never formatted.
                r.FormattedMetric1 = FormatMetric(r.Metric1, formats[0]);
                r.FormattedMetric2 = FormatMetric(r.Metric2, formats[1]);
                r.FormattedMetric3 = FormatMetric(r.Metric3, formats[2]);
                r.BadgeColor = badgeColor;
            }

            return rows;
        }

        /// <summary>
        /// Formatting uses the current culture. 'M' gives three decimals plus "DT" (1234.5 gives
        /// "1,234.500 DT" in en-US). 'Q' drops trailing zeros (2.50 gives "2.5", 3 gives "3"). Any
        /// other code rounds to a whole number with group separators (1234.6 gives "1,235").
        /// </summary>
        private static string FormatMetric(decimal value, char kind) => kind switch
        {
            'M' => $"{value:N3} DT",
            'Q' => $"{value:0.###}",
            _ => $"{value:N0}"
        };

        // =========================================================================
        // RAPPORTS PERSONNALISÉS (table custom_reports)
        // =========================================================================

        public IEnumerable<CustomReportConfig> GetCustomReports()
        {
            using var connection = _context.CreateConnection();
            // Returns every saved report in name order, with no filtering.
            return connection.Query<CustomReportConfig>(@"
                SELECT id AS Id, name AS Name, category AS Category, description AS Description,
                       filters_json AS FiltersJson, columns_json AS ColumnsJson, created_at AS CreatedAt
                FROM custom_reports
                ORDER BY name;").ToList();
        }

        /// <summary>
        /// Insère le rapport, ou met à jour celui qui a le même id ; created_at reste celui de la création.
        /// </summary>
        public void SaveCustomReport(CustomReportConfig config)
        {
            // A new Id is written back into the caller's object, so after saving it holds the key
            // that was stored.
            if (config.Id == Guid.Empty) config.Id = Guid.NewGuid();

            using var connection = _context.CreateConnection();
            // The upsert's update list leaves out created_at, so the CreatedAt computed on each
            // call is stored only on first insert. A blank name or category is replaced by a
            // default before it is written.
            connection.Execute(@"
                INSERT INTO custom_reports (id, name, category, description, filters_json, columns_json, created_at)
                VALUES (@Id, @Name, @Category, @Description, @FiltersJson, @ColumnsJson, @CreatedAt)
                ON CONFLICT(id) DO UPDATE SET
                    name = excluded.name,
                    category = excluded.category,
                    description = excluded.description,
                    filters_json = excluded.filters_json,
                    columns_json = excluded.columns_json;", new
            {
                Id = config.Id.ToString(),
                Name = string.IsNullOrWhiteSpace(config.Name) ? "Rapport personnalisé" : config.Name,
                Category = string.IsNullOrWhiteSpace(config.Category) ? "SALES" : config.Category,
                config.Description,
                config.FiltersJson,
                config.ColumnsJson,
                CreatedAt = DateTime.UtcNow.ToString("o")
            });
        }
    }
}
