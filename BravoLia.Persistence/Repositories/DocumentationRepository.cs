/*
 * Reads, searches, saves and seeds help articles stored in the documentation_articles table of a
 * SQLite database. Each method opens its own connection from the shared context and disposes it
 * when the method ends, so no connection is held between calls. Each SELECT renames the snake_case
 * columns to the DocumentationArticle property names, which is how Dapper fills the objects.
 * Constructing the repository runs the seeding routine first: it deletes rows whose id or text
 * matches fixed patterns and then writes the default articles with INSERT OR REPLACE. Read methods
 * return only published rows unless told otherwise, and SaveArticle decides between insert and
 * update by looking up the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class DocumentationRepository
    {
        /// <summary>
        /// Source of connections; every method calls CreateConnection on it and owns the returned
        /// connection only for the length of that call.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public DocumentationRepository(SqliteDatabaseContext context)
        {
            _context = context;
            // Seeding runs on every construction, and EnsureDefaultSeed swallows its exceptions,
            // so a failed seed never stops the repository from being built. If id is a unique key,
            // a seeded article edited through SaveArticle is reverted by the next construction,
            // because the seed uses INSERT OR REPLACE.
            EnsureDefaultSeed();
        }

        /// <summary>
        /// With publishedOnly true, only rows with is_published = 1 come back; with false, drafts
        /// are included. Rows are sorted by display_order, with title breaking ties, and an empty
        /// table gives an empty list.
        /// </summary>
        public List<DocumentationArticle> GetAllArticles(bool publishedOnly = true)
        {
            using var conn = _context.CreateConnection();
            // The only concatenated piece is one of two fixed strings chosen by the flag. It is
            // inserted before ORDER BY, so the clause order stays valid either way.
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    module_key AS ModuleKey,
                    sub_module AS SubModule,
                    title AS Title,
                    short_description AS ShortDescription,
                    content_markdown AS ContentMarkdown,
                    steps_json AS StepsJson,
                    tips_text AS TipsText,
                    warnings_text AS WarningsText,
                    video_url AS VideoUrl,
                    video_title AS VideoTitle,
                    video_duration AS VideoDuration,
                    images_json AS ImagesJson,
                    keywords AS Keywords,
                    display_order AS DisplayOrder,
                    is_published AS IsPublished,
                    is_featured AS IsFeatured,
                    version AS Version,
                    updated_by AS UpdatedBy,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM documentation_articles
                " + (publishedOnly ? "WHERE is_published = 1 " : "") + @"
                ORDER BY display_order ASC, title ASC;";
            return conn.Query<DocumentationArticle>(sql).ToList();
        }

        /// <summary>
        /// Matches module_key by equality on the passed value, for example "CAISSE". The published
        /// filter starts with AND here because the WHERE clause already exists.
        /// </summary>
        public List<DocumentationArticle> GetArticlesByModule(string moduleKey, bool publishedOnly = true)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    module_key AS ModuleKey,
                    sub_module AS SubModule,
                    title AS Title,
                    short_description AS ShortDescription,
                    content_markdown AS ContentMarkdown,
                    steps_json AS StepsJson,
                    tips_text AS TipsText,
                    warnings_text AS WarningsText,
                    video_url AS VideoUrl,
                    video_title AS VideoTitle,
                    video_duration AS VideoDuration,
                    images_json AS ImagesJson,
                    keywords AS Keywords,
                    display_order AS DisplayOrder,
                    is_published AS IsPublished,
                    is_featured AS IsFeatured,
                    version AS Version,
                    updated_by AS UpdatedBy,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM documentation_articles
                WHERE module_key = @moduleKey " + (publishedOnly ? "AND is_published = 1 " : "") + @"
                ORDER BY display_order ASC, title ASC;";
            // moduleKey is sent as a bound parameter, never spliced into the SQL text.
            return conn.Query<DocumentationArticle>(sql, new { moduleKey }).ToList();
        }

        /// <summary>
        /// A null, empty or whitespace query falls back to GetAllArticles. That path has no 50-row
        /// cap and does not put featured articles first. Any other query is a substring search over
        /// title, description, body, keywords and module key.
        /// </summary>
        public List<DocumentationArticle> SearchArticles(string query, bool publishedOnly = true)
        {
            if (string.IsNullOrWhiteSpace(query))
                return GetAllArticles(publishedOnly);

            // Trimming and wrapping turns "  caisse " into "%caisse%", which matches any of the
            // five columns containing that text. SQLite's default LIKE ignores case only for ASCII
            // letters, so "CAISSE" finds "caisse" but accented letters must match exactly. Any %
            // or _ typed by the user keeps its wildcard meaning.
            query = "%" + query.Trim() + "%";
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    module_key AS ModuleKey,
                    sub_module AS SubModule,
                    title AS Title,
                    short_description AS ShortDescription,
                    content_markdown AS ContentMarkdown,
                    steps_json AS StepsJson,
                    tips_text AS TipsText,
                    warnings_text AS WarningsText,
                    video_url AS VideoUrl,
                    video_title AS VideoTitle,
                    video_duration AS VideoDuration,
                    images_json AS ImagesJson,
                    keywords AS Keywords,
                    display_order AS DisplayOrder,
                    is_published AS IsPublished,
                    is_featured AS IsFeatured,
                    version AS Version,
                    updated_by AS UpdatedBy,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM documentation_articles
                WHERE (title LIKE @query OR short_description LIKE @query OR content_markdown LIKE @query OR keywords LIKE @query OR module_key LIKE @query)
                " + (publishedOnly ? "AND is_published = 1 " : "") + @"
                ORDER BY is_featured DESC, display_order ASC, title ASC LIMIT 50;";
            // The single @query parameter is reused for all five LIKE comparisons.
            return conn.Query<DocumentationArticle>(sql, new { query }).ToList();
        }

        /// <summary>
        /// Looks up one article by exact id regardless of its published state, so drafts can be
        /// loaded for editing. Returns null when no row matches.
        /// </summary>
        public DocumentationArticle? GetArticleById(string id)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    module_key AS ModuleKey,
                    sub_module AS SubModule,
                    title AS Title,
                    short_description AS ShortDescription,
                    content_markdown AS ContentMarkdown,
                    steps_json AS StepsJson,
                    tips_text AS TipsText,
                    warnings_text AS WarningsText,
                    video_url AS VideoUrl,
                    video_title AS VideoTitle,
                    video_duration AS VideoDuration,
                    images_json AS ImagesJson,
                    keywords AS Keywords,
                    display_order AS DisplayOrder,
                    is_published AS IsPublished,
                    is_featured AS IsFeatured,
                    version AS Version,
                    updated_by AS UpdatedBy,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM documentation_articles
                WHERE id = @id LIMIT 1;";
            return conn.QueryFirstOrDefault<DocumentationArticle>(sql, new { id });
        }

        /// <summary>
        /// Returns at most 10 rows that are both published and featured. Rows sharing a
        /// display_order have no secondary sort key, so their relative order is up to SQLite.
        /// </summary>
        public List<DocumentationArticle> GetFeaturedArticles()
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    module_key AS ModuleKey,
                    sub_module AS SubModule,
                    title AS Title,
                    short_description AS ShortDescription,
                    content_markdown AS ContentMarkdown,
                    steps_json AS StepsJson,
                    tips_text AS TipsText,
                    warnings_text AS WarningsText,
                    video_url AS VideoUrl,
                    video_title AS VideoTitle,
                    video_duration AS VideoDuration,
                    images_json AS ImagesJson,
                    keywords AS Keywords,
                    display_order AS DisplayOrder,
                    is_published AS IsPublished,
                    is_featured AS IsFeatured,
                    version AS Version,
                    updated_by AS UpdatedBy,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM documentation_articles
                WHERE is_published = 1 AND is_featured = 1
                ORDER BY display_order ASC LIMIT 10;";
            return conn.Query<DocumentationArticle>(sql).ToList();
        }

        /// <summary>
        /// Builds a fixed list of 16 modules on each call, then fills ArticleCount from the number
        /// of published articles per module_key. Modules with no published articles keep the
        /// default count. Database keys that are not in the list are ignored.
        /// </summary>
        public List<DocumentationModuleSummary> GetModuleSummaries()
        {
            // These Key values must equal the module_key strings stored on articles, or the counts
            // below will not attach to them.
            var modules = new List<DocumentationModuleSummary>
            {
                new DocumentationModuleSummary { Key = "BIEN_DEMARRER", Title = "Bien Démarrer", Icon = "🚀", Color = "#10B981", Description = "Parcours d'installation & premier paramétrage" },
                new DocumentationModuleSummary { Key = "ACCUEIL", Title = "Accueil", Icon = "🏠", Color = "#6366F1", Description = "Tableau de bord, KPIs du jour, alertes et synchronisation" },
                new DocumentationModuleSummary { Key = "VENTES", Title = "Ventes", Icon = "💰", Color = "#059669", Description = "Gestion des ventes, devis, factures, BL et avoirs" },
                new DocumentationModuleSummary { Key = "CAISSE", Title = "Caisse (POS)", Icon = "🧾", Color = "#F59E0B", Description = "Point de vente tactile, encaissements, scanner et clôture" },
                new DocumentationModuleSummary { Key = "COMMANDES", Title = "Commandes", Icon = "📦", Color = "#0EA5E9", Description = "Prise de commande client, acomptes et suivi" },
                new DocumentationModuleSummary { Key = "LIVRAISONS", Title = "Livraisons", Icon = "🚚", Color = "#EA580C", Description = "Gestion des tournées, livreurs et statuts de livraison" },
                new DocumentationModuleSummary { Key = "STOCK", Title = "Stock", Icon = "📦", Color = "#0D9488", Description = "Articles, entrées/sorties, inventaires et calcul PMP" },
                new DocumentationModuleSummary { Key = "CLIENTS", Title = "Clients", Icon = "👥", Color = "#E11D48", Description = "Fiche client 360°, suivi des crédits et grand livre" },
                new DocumentationModuleSummary { Key = "PROMOTIONS", Title = "Promotions", Icon = "🏷\uFE0F", Color = "#D946EF", Description = "Remises automatiques, coupons, happy hours et règles" },
                new DocumentationModuleSummary { Key = "FIDELITE", Title = "Fidélité", Icon = "🎁", Color = "#8B5CF6", Description = "Cartes de fidélité, barème de points et bons d'achat" },
                new DocumentationModuleSummary { Key = "ACHATS", Title = "Achats", Icon = "🛒", Color = "#4338CA", Description = "Fournisseurs, commandes d'achat, réceptions et dettes" },
                new DocumentationModuleSummary { Key = "RAPPORTS", Title = "Rapports", Icon = "📊", Color = "#F97316", Description = "Statistiques de ventes, marges réelles et clôtures Z" },
                new DocumentationModuleSummary { Key = "SAUVEGARDE", Title = "Sauvegarde", Icon = "💾", Color = "#2563EB", Description = "Backups locaux, Cloud chiffré et restauration d'urgence" },
                new DocumentationModuleSummary { Key = "PARAMETRES", Title = "Paramètres", Icon = "⚙\uFE0F", Color = "#334155", Description = "Entreprise, rôles RBAC, imprimantes, TVA et TPE" },
                new DocumentationModuleSummary { Key = "ZAKAT", Title = "Zakât Commerciale", Icon = "☪\uFE0F", Color = "#059669", Description = "Calcul islamique, Nisâb, Hawl et attestation A4" },
                new DocumentationModuleSummary { Key = "FAQ", Title = "FAQ & Dépannage", Icon = "❓", Color = "#0284C7", Description = "Questions fréquentes et résolutions d'incidents" }
            };

            using var conn = _context.CreateConnection();
            // Only the counting is guarded. If the query fails, the modules are still returned,
            // just without counts.
            try
            {
                // Fetch counts for each module
                var counts = conn.Query<(string ModuleKey, int Count)>(@"
                    SELECT module_key AS ModuleKey, COUNT(*) AS Count
                    FROM documentation_articles
                    WHERE is_published = 1
                    GROUP BY module_key;").ToDictionary(x => x.ModuleKey, x => x.Count);
                
                foreach (var mod in modules)
                {
                    // The dictionary uses the default ordinal string comparer, so "caisse" in the
                    // database would not match the key "CAISSE".
                    if (counts.TryGetValue(mod.Key, out int c))
                    {
                        mod.ArticleCount = c;
                    }
                }
            }
            catch { }

            return modules;
        }

        /// <summary>
        /// Acts as an upsert by id: it counts rows with that id, inserts when there are none, and
        /// otherwise updates the row. It also sets UpdatedAt on the caller's object before writing.
        /// The check and the write are separate statements, not a single transaction.
        /// </summary>
        public void SaveArticle(DocumentationArticle a)
        {
            using var conn = _context.CreateConnection();
            // Set before either branch, so both the insert and the update store the same timestamp
            // the caller can read back afterward.
            a.UpdatedAt = DateTime.UtcNow;
            
            int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM documentation_articles WHERE id = @Id;", new { Id = a.Id });
            if (count == 0)
            {
                var sql = @"
                    INSERT INTO documentation_articles (
                        id, tenant_id, module_key, sub_module, title, short_description,
                        content_markdown, steps_json, tips_text, warnings_text,
                        video_url, video_title, video_duration, images_json, keywords,
                        display_order, is_published, is_featured, version, updated_by,
                        created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @ModuleKey, @SubModule, @Title, @ShortDescription,
                        @ContentMarkdown, @StepsJson, @TipsText, @WarningsText,
                        @VideoUrl, @VideoTitle, @VideoDuration, @ImagesJson, @Keywords,
                        @DisplayOrder, @IsPublished, @IsFeatured, @Version, @UpdatedBy,
                        @CreatedAt, @UpdatedAt
                    );";
                // Booleans are stored as 1 or 0, and dates as ISO 8601 round-trip strings from the
                // "o" format.
                conn.Execute(sql, new 
                {
                    a.Id, a.TenantId, a.ModuleKey, a.SubModule, a.Title, a.ShortDescription,
                    a.ContentMarkdown, a.StepsJson, a.TipsText, a.WarningsText,
                    a.VideoUrl, a.VideoTitle, a.VideoDuration, a.ImagesJson, a.Keywords,
                    a.DisplayOrder, IsPublished = a.IsPublished ? 1 : 0, IsFeatured = a.IsFeatured ? 1 : 0,
                    a.Version, a.UpdatedBy, 
                    CreatedAt = a.CreatedAt.ToString("o"), 
                    UpdatedAt = a.UpdatedAt.ToString("o")
                });
            }
            else
            {
                // tenant_id and created_at are left out, so an update keeps the values written at
                // insert time even if the object now carries others.
                var sql = @"
                    UPDATE documentation_articles SET
                        module_key = @ModuleKey,
                        sub_module = @SubModule,
                        title = @Title,
                        short_description = @ShortDescription,
                        content_markdown = @ContentMarkdown,
                        steps_json = @StepsJson,
                        tips_text = @TipsText,
                        warnings_text = @WarningsText,
                        video_url = @VideoUrl,
                        video_title = @VideoTitle,
                        video_duration = @VideoDuration,
                        images_json = @ImagesJson,
                        keywords = @Keywords,
                        display_order = @DisplayOrder,
                        is_published = @IsPublished,
                        is_featured = @IsFeatured,
                        version = @Version,
                        updated_by = @UpdatedBy,
                        updated_at = @UpdatedAt
                    WHERE id = @Id;";
                conn.Execute(sql, new 
                {
                    a.Id, a.ModuleKey, a.SubModule, a.Title, a.ShortDescription,
                    a.ContentMarkdown, a.StepsJson, a.TipsText, a.WarningsText,
                    a.VideoUrl, a.VideoTitle, a.VideoDuration, a.ImagesJson, a.Keywords,
                    a.DisplayOrder, IsPublished = a.IsPublished ? 1 : 0, IsFeatured = a.IsFeatured ? 1 : 0,
                    a.Version, a.UpdatedBy, 
                    UpdatedAt = a.UpdatedAt.ToString("o")
                });
            }
        }

        /// <summary>
        /// Deleting an id that does not exist affects no rows and raises no error.
        /// </summary>
        public void DeleteArticle(string id)
        {
            using var conn = _context.CreateConnection();
            conn.Execute("DELETE FROM documentation_articles WHERE id = @id;", new { id });
        }

        /// <summary>
        /// Public, so it can be re-run after construction. Any exception from seeding is swallowed:
        /// if the insert loop fails partway, the articles written before the failure stay and the
        /// rest are missing, with no signal to the caller.
        /// </summary>
        public void EnsureDefaultSeed()
        {
            using var conn = _context.CreateConnection();
            try
            {
                SeedArticles(conn);
            }
            catch { }
        }

        /// <summary>
        /// Runs three steps in order: a pattern delete, a second count-and-delete, then writing
        /// every default article. Each cleanup step has its own try/catch, so a failure there does
        /// not stop the later steps. The insert loop is not guarded here, so its first failure ends
        /// the loop and reaches EnsureDefaultSeed.
        /// </summary>
        private void SeedArticles(System.Data.IDbConnection conn)
        {
            // Step 1: Clean up any corrupted seeds (IDs starting with doc- or titles with weird characters)
            try
            {
                // Removes only rows matching these patterns.
                conn.Execute("DELETE FROM documentation_articles WHERE id LIKE 'doc-%' OR title LIKE '%Ã%' OR title LIKE '%ð%' OR title LIKE '%â€%';");
            }
            catch { }

            // Step 2: Force overwrite if title contains double-encoded patterns
            try
            {
                // If any row still matches, the matching rows are deleted.
                int corruptedCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM documentation_articles WHERE title LIKE '%Ãƒ%' OR title LIKE '%📄%' OR title LIKE '%â€%' OR short_description LIKE '%Ãƒ%';");
                // With zero matches the DELETE below would change nothing anyway; the count only
                // skips issuing it.
                if (corruptedCount > 0)
                {
                    conn.Execute("DELETE FROM documentation_articles WHERE title LIKE '%Ãƒ%' OR title LIKE '%📄%' OR title LIKE '%â€%' OR short_description LIKE '%Ãƒ%';");
                }
            }
            catch { }

            // The default set comes from DocumentationSeedData; the loop below writes every entry
            // in it, in the order returned.
            var defaultArticles = DocumentationSeedData.GetInitialArticles();
            foreach (var a in defaultArticles)
            {
                // When a row conflicts on a unique key, INSERT OR REPLACE deletes the existing row
                // and inserts the seed version. All columns, created_at included, then come from
                // the seed data rather than from the old row.
                var sql = @"
                    INSERT OR REPLACE INTO documentation_articles (
                        id, tenant_id, module_key, sub_module, title, short_description,
                        content_markdown, steps_json, tips_text, warnings_text,
                        video_url, video_title, video_duration, images_json, keywords,
                        display_order, is_published, is_featured, version, updated_by,
                        created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @ModuleKey, @SubModule, @Title, @ShortDescription,
                        @ContentMarkdown, @StepsJson, @TipsText, @WarningsText,
                        @VideoUrl, @VideoTitle, @VideoDuration, @ImagesJson, @Keywords,
                        @DisplayOrder, @IsPublished, @IsFeatured, @Version, @UpdatedBy,
                        @CreatedAt, @UpdatedAt
                    );";
                // Uses the same conversions as the insert in SaveArticle: 1 or 0 for the flags and
                // "o" strings for both timestamps.
                conn.Execute(sql, new 
                {
                    a.Id, a.TenantId, a.ModuleKey, a.SubModule, a.Title, a.ShortDescription,
                    a.ContentMarkdown, a.StepsJson, a.TipsText, a.WarningsText,
                    a.VideoUrl, a.VideoTitle, a.VideoDuration, a.ImagesJson, a.Keywords,
                    a.DisplayOrder, IsPublished = a.IsPublished ? 1 : 0, IsFeatured = a.IsFeatured ? 1 : 0,
                    a.Version, a.UpdatedBy, 
                    CreatedAt = a.CreatedAt.ToString("o"), 
                    UpdatedAt = a.UpdatedAt.ToString("o")
                });
            }
        }
    }
}
