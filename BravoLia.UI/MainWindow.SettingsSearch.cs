/*
 * Runs the settings search box on every text change. An empty or whitespace query restores the
 * level filters and category list and re-applies the category filter. Any other text swaps in a
 * results list built from seven sources in a fixed order: setting categories, customers, products,
 * users, suppliers, roles, and the company identity. Each source after the categories is wrapped
 * in its own try, so a failing service removes only that group from the results. Every result
 * carries a module code and the matched object, which ListSettingsSearchResults_SelectionChanged
 * uses to navigate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        private void TxtSearchSettings_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Two forms of the query are kept. query is used for case-sensitive substring checks
            // on phone, tax id, barcode and tax number. queryLower is compared with
            // ToLowerInvariant text for names and codes, so "ABC" finds "abc-01".
            string query = TxtSearchSettings?.Text?.Trim() ?? "";

            // Si la recherche est vide, on restaure l'affichage normal (menu + results list)
            if (string.IsNullOrWhiteSpace(query))
            {
                if (PanelSettingsFilterLevels != null) PanelSettingsFilterLevels.Visibility = Visibility.Visible;
                if (ListSettingCategories != null) ListSettingCategories.Visibility = Visibility.Visible;
                if (ListSettingsSearchResults != null) ListSettingsSearchResults.Visibility = Visibility.Collapsed;

                // Re-filtering here brings the category list back to the current level filter
                // after search mode.
                FilterSettingCategories();
                return;
            }

            // Sinon, on passe en mode Recherche Globale Spotlight
            if (PanelSettingsFilterLevels != null) PanelSettingsFilterLevels.Visibility = Visibility.Collapsed;
            if (ListSettingCategories != null) ListSettingCategories.Visibility = Visibility.Collapsed;
            if (ListSettingsSearchResults != null) ListSettingsSearchResults.Visibility = Visibility.Visible;

            string queryLower = query.ToLowerInvariant();
            var results = new List<GlobalSearchResultItem>();

            // 1. Rechercher dans les paramètres et catégories
            var matchingSettings = _allSettingCategories
                .Where(c => c.Title.ToLowerInvariant().Contains(queryLower) ||
                            c.Description.ToLowerInvariant().Contains(queryLower) ||
                            c.Code.ToLowerInvariant().Contains(queryLower))
                .ToList();
            
            foreach (var cat in matchingSettings)
            {
                // TargetData holds the category view model itself, so selecting the result can
                // find the same category by Id.
                results.Add(new GlobalSearchResultItem
                {
                    CategoryType = "PARAMÈTRE",
                    BadgeColor = "#2563EB",
                    Icon = cat.IconDisplay,
                    Title = cat.Title,
                    Subtitle = cat.Description + " • Code: " + cat.Code,
                    TargetModule = "SETTING_CATEGORY",
                    TargetData = cat
                });
            }

            // 2. Rechercher dans les clients
            try
            {
                // Customers are fetched from the service on every keystroke and kept in service
                // order, capped at 10. Name is read without a null check, while Code, Phone and
                // TaxId are null-guarded. A query "98" matches a phone containing "98".
                var matchingCustomers = _customerService.GetCustomers(null, false)
                    .Where(c => c.Name.ToLowerInvariant().Contains(queryLower) ||
                                (c.Code != null && c.Code.ToLowerInvariant().Contains(queryLower)) ||
                                (c.Phone != null && c.Phone.Contains(query)) ||
                                (c.TaxId != null && c.TaxId.Contains(query)))
                    .Take(10)
                    .ToList();

                foreach (var c in matchingCustomers)
                {
                    results.Add(new GlobalSearchResultItem
                    {
                        CategoryType = "CLIENT",
                        BadgeColor = "#059669",
                        Icon = "👤",
                        Title = c.Name,
                        Subtitle = $"Code: {c.Code} • Tél: {c.Phone} • Type: {c.CustomerType}",
                        TargetModule = "CUSTOMER",
                        TargetData = c
                    });
                }
            }
            catch { }

            // 3. Rechercher dans les articles / stock
            try
            {
                // Products come from the in-memory _allProducts, not from a service, capped at 15.
                // The subtitle shows the price with three decimals and the stock with up to two:
                // 12.5 becomes "12.500" and a stock of 3 becomes "3".
                var matchingProducts = _allProducts
                    .Where(p => p.Name.ToLowerInvariant().Contains(queryLower) ||
                                (p.Sku != null && p.Sku.ToLowerInvariant().Contains(queryLower)) ||
                                (p.Barcode != null && p.Barcode.Contains(query)))
                    .Take(15)
                    .ToList();

                foreach (var p in matchingProducts)
                {
                    results.Add(new GlobalSearchResultItem
                    {
                        CategoryType = "ARTICLE",
                        BadgeColor = "#7C3AED",
                        Icon = "🛍️",
                        Title = p.Name,
                        Subtitle = $"Réf: {p.Sku} • Code-barres: {p.Barcode} • Prix: {p.SellingPrice:0.000} DT • Stock: {p.CurrentStock:0.##}",
                        TargetModule = "PRODUCT",
                        TargetData = p
                    });
                }
            }
            catch { }

            // 4. Rechercher dans les utilisateurs
            try
            {
                // Users are limited to the current tenant and capped at 8. DisplayName is read
                // without a null check, and the subtitle shows RoleId as it is.
                var matchingUsers = _userService.GetUsers(_tenantId)
                    .Where(u => u.DisplayName.ToLowerInvariant().Contains(queryLower) ||
                                (u.Username != null && u.Username.ToLowerInvariant().Contains(queryLower)))
                    .Take(8)
                    .ToList();

                foreach (var u in matchingUsers)
                {
                    results.Add(new GlobalSearchResultItem
                    {
                        CategoryType = "UTILISATEUR",
                        BadgeColor = "#D97706",
                        Icon = "👥",
                        Title = $"{u.DisplayName} (@{u.Username})",
                        Subtitle = $"Rôle: {u.RoleId} • Statut: {(u.IsActive ? "Actif" : "Désactivé")} • Email: {u.Email}",
                        TargetModule = "USER",
                        TargetData = u
                    });
                }
            }
            catch { }

            // 5. Rechercher dans les fournisseurs
            try
            {
                // Suppliers are capped at 6 and matched on name, code or phone.
                var matchingSuppliers = _supplierService.GetSuppliers(null, false)
                    .Where(s => s.Name.ToLowerInvariant().Contains(queryLower) ||
                                (s.Code != null && s.Code.ToLowerInvariant().Contains(queryLower)) ||
                                (s.Phone != null && s.Phone.Contains(query)))
                    .Take(6)
                    .ToList();

                foreach (var s in matchingSuppliers)
                {
                    results.Add(new GlobalSearchResultItem
                    {
                        CategoryType = "FOURNISSEUR",
                        BadgeColor = "#0284C7",
                        Icon = "🚚",
                        Title = s.Name,
                        Subtitle = $"Contact: {s.ContactPerson} • Tél: {s.Phone}",
                        TargetModule = "SUPPLIER",
                        TargetData = s
                    });
                }
            }
            catch { }

            // 6. Rechercher dans les rôles / habilitations
            try
            {
                // Roles are limited to the current tenant and capped at 5. IsSystem decides
                // whether the subtitle says built-in or custom.
                var matchingRoles = _settingsService.GetRoles(_tenantId)
                    .Where(r => r.Name.ToLowerInvariant().Contains(queryLower) ||
                                (r.Description != null && r.Description.ToLowerInvariant().Contains(queryLower)) ||
                                (r.Code != null && r.Code.ToLowerInvariant().Contains(queryLower)))
                    .Take(5)
                    .ToList();

                foreach (var r in matchingRoles)
                {
                    results.Add(new GlobalSearchResultItem
                    {
                        CategoryType = "RÔLE & ACCÈS",
                        BadgeColor = "#DB2777",
                        Icon = "🛡️",
                        Title = $"Rôle: {r.Name}",
                        Subtitle = $"Code: {r.Code} • Système: {(r.IsSystem ? "Oui" : "Personnalisé")}",
                        TargetModule = "ROLE",
                        TargetData = r
                    });
                }
            }
            catch { }

            // 7. Rechercher dans l'identité de l'entreprise / organisation
            try
            {
                // This reuses the same settings that documents print, so when no tenant name is
                // set the built-in fallback profile can be matched as well. Only the name,
                // ignoring case, or a case-sensitive substring of the tax number counts, and at
                // most one result is added.
                var companySettings = GetCurrentCompanyDocumentSettings();
                if (companySettings != null && !string.IsNullOrEmpty(companySettings.CompanyName))
                {
                    if (companySettings.CompanyName.ToLowerInvariant().Contains(queryLower) ||
                        (companySettings.TaxNumber != null && companySettings.TaxNumber.Contains(query)))
                    {
                        results.Add(new GlobalSearchResultItem
                        {
                            CategoryType = "ORGANISATION",
                            BadgeColor = "#0D9488",
                            Icon = "🏢",
                            Title = companySettings.CompanyName,
                            Subtitle = $"Matricule: {companySettings.TaxNumber} • {companySettings.Address}",
                            TargetModule = "COMPANY",
                            TargetData = companySettings
                        });
                    }
                }
            }
            catch { }

            // A new list replaces the previous results each time. The order of the groups above is
            // the order they are displayed in.
            if (ListSettingsSearchResults != null) ListSettingsSearchResults.ItemsSource = results;
        }
    }
}
