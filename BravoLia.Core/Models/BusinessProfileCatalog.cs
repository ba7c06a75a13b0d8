/*
 * Holds a fixed, in-memory catalogue of fifteen business sector profiles and serves them to
 * callers either as a whole list or by code lookup. Each profile pairs a sector code with display
 * texts, an emoji, hex colours, a header image path, a list of default module codes and four
 * highlight labels. Every profile's module list starts with the same five modules (POS_RETAIL,
 * COMMERCIAL_DOCUMENTS, INVENTORY_STOCK, CREDIT_MANAGEMENT, ACCOUNTING_INTEGRATION) and adds
 * sector-specific ones after them. The list is built once, when the class is first used, and the
 * lookup falls back to its first entry, so the order of entries is part of the behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// The only state is the static sector list, so every caller in the process shares the same
    /// definitions: there is no per-tenant or per-instance copy. No member here adds, removes or
    /// reorders entries after the list is built.
    /// </summary>
    public static class BusinessProfileCatalog
    {
        /// <summary>
        /// The readonly keyword only stops the field from being pointed at another list; the list
        /// itself is still a mutable List&lt;T&gt;, which GetAllSectors exposes only as
        /// IReadOnlyList. Order matters: GetSector returns index 0 when no code matches, and
        /// GetAllSectors hands entries out in exactly this order. In every entry BadgeColor,
        /// ThemeColorHex and DefaultThemePrimary hold the same #RRGGBB value and DefaultThemeAccent
        /// holds a second colour. Some Emoji values append U+FE0F, the Unicode variation selector
        /// that requests emoji rather than text rendering.
        /// </summary>
        private static readonly List<BusinessSectorDefinition> _sectors =
        [
            new()
            {
                // Code is the only field GetSector compares, and it compares without regard to
                // case, so codes must stay distinct even ignoring case; if two differed only in
                // case, the later one could never be returned. Codes are matched exactly as
                // written, so renaming any code would make callers that still pass the old code
                // receive this first entry instead. Because this entry sits at index 0, it is also
                // the profile returned for any unknown, empty or null code.
                Code = "RESTAURANT_FAST_FOOD",
                DisplayName = "Restauration Rapide & Fast-Food",
                Subtitle = "Burgers, Tacos, Pizzerias, Sandwicheries",
                Emoji = "🍔",
                BadgeColor = "#EA580C",
                ThemeColorHex = "#EA580C",
                HeaderPhotoPath = "Images/Sectors/fast_food.jpg",
                DefaultThemePrimary = "#EA580C",
                DefaultThemeAccent = "#C2410C",
                Description = "Encaissement ultra-rapide, KDS cuisine, borne de commande extérieure, écran client et gestion complète des stocks & achats.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "POS_KIOSK_BORNE", "KDS_KITCHEN_DISPLAY", "CUSTOMER_DISPLAY", "LOYALTY_PROGRAM"],
                Highlights = ["Borne Kiosk", "Écran Cuisine (KDS)", "Stock & Achats", "Encaissement Express"]
            },
            new()
            {
                Code = "RESTAURANT_TABLE",
                DisplayName = "Restaurant Traditionnel / À Table",
                Subtitle = "Restaurants gastronomiques, Brasseries, Pizzerias",
                Emoji = "🍽\uFE0F",
                BadgeColor = "#991B1B",
                ThemeColorHex = "#991B1B",
                HeaderPhotoPath = "Images/Sectors/restaurant.jpg",
                DefaultThemePrimary = "#991B1B",
                DefaultThemeAccent = "#B91C1C",
                Description = "Plan de salle interactif, gestion des serveurs, additions séparées, suivi cuisine en direct, stocks fiches techniques et facturation.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "POS_RESTAURANT_TABLES", "KDS_KITCHEN_DISPLAY", "WAITERS_MANAGEMENT", "CUSTOMER_DISPLAY"],
                Highlights = ["Plan de Tables", "Commandes Serveurs", "Fiches Recettes", "Facturation & Devis"]
            },
            new()
            {
                Code = "CAFE_SALON_THE",
                DisplayName = "Café, Salon de Thé & Bar",
                Subtitle = "Coffee Shops, Bars, Salons de thé, Glaciers",
                Emoji = "☕",
                BadgeColor = "#78350F",
                ThemeColorHex = "#78350F",
                HeaderPhotoPath = "Images/Sectors/cafe.jpg",
                DefaultThemePrimary = "#78350F",
                DefaultThemeAccent = "#92400E",
                Description = "Commandes express boissons et formules, tables terrasse et comptoir, gestion stocks consommables, achats et clôture de caisse.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "POS_RESTAURANT_TABLES", "LOYALTY_PROGRAM"],
                Highlights = ["Commandes Express", "Terrasse & Comptoir", "Gestion Boissons", "Stock Ingrédients"]
            },
            new()
            {
                Code = "SUPERETTE_ALIMENTATION",
                DisplayName = "Supermarché & Supérette",
                Subtitle = "Alimentation générale, Épiceries fines, Minimarkets",
                Emoji = "🛒",
                BadgeColor = "#059669",
                ThemeColorHex = "#059669",
                HeaderPhotoPath = "Images/Sectors/supermarche.jpg",
                DefaultThemePrimary = "#059669",
                DefaultThemeAccent = "#047857",
                Description = "Scan code-barres haute cadence, intégration balance poids/prix, réapprovisionnement, alertes stock, achats fournisseurs et PMP.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "BARCODE_SCALE", "CUSTOMER_DISPLAY", "LOYALTY_PROGRAM"],
                Highlights = ["Lecteur Continu", "Balances Poids/Prix", "Gestion Réassort", "Achats & PMP"]
            },
            new()
            {
                Code = "BOUTIQUE_PRET_A_PORTER",
                DisplayName = "Boutique Prêt-à-Porter & Mode",
                Subtitle = "Vêtements, Chaussures, Maroquinerie, Accessoires",
                Emoji = "👗",
                BadgeColor = "#9333EA",
                ThemeColorHex = "#9333EA",
                HeaderPhotoPath = "Images/Sectors/mode.jpg",
                DefaultThemePrimary = "#9333EA",
                DefaultThemeAccent = "#7E22CE",
                Description = "Déclinaisons Taille / Couleur, gestion des retours clients, bons d'achat, soldes, stock précis, devis et facturation.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "LOYALTY_PROGRAM"],
                Highlights = ["Tailles & Couleurs", "Fidélité Client", "Avoirs & Échanges", "Tickets Cadeaux"]
            },
            new()
            {
                Code = "PHARMACIE_PARAPHARMACIE",
                DisplayName = "Pharmacie & Parapharmacie",
                Subtitle = "Médicaments, Cosmétique médicale, Soins",
                Emoji = "💊",
                BadgeColor = "#0284C7",
                ThemeColorHex = "#0284C7",
                HeaderPhotoPath = "Images/Sectors/pharmacie.jpg",
                DefaultThemePrimary = "#0284C7",
                DefaultThemeAccent = "#0369A1",
                Description = "Traçabilité des lots et dates de péremption, carnet de crédit clients réguliers, factures conventionnées et gestion de stock rigoureuse.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION"],
                Highlights = ["Lots & Péremption", "Carnet Crédit", "Factures Conventionnées", "Inventaire Précis"]
            },
            new()
            {
                Code = "BOULANGERIE_PATISSERIE",
                DisplayName = "Boulangerie & Pâtisserie",
                Subtitle = "Artisans boulangers, Pâtisseries, Viennoiseries",
                Emoji = "🥖",
                BadgeColor = "#D97706",
                ThemeColorHex = "#D97706",
                HeaderPhotoPath = "Images/Sectors/boulangerie.jpg",
                DefaultThemePrimary = "#D97706",
                DefaultThemeAccent = "#B45309",
                Description = "Encaissement rapide pièces/monnaie, commandes de gâteaux avec acomptes, gestion des matières premières et production.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "CUSTOMER_DISPLAY"],
                Highlights = ["Commandes Événements", "Gestion Acomptes", "Pertes & Démarque", "Stocks Matières"]
            },
            new()
            {
                Code = "PARFUMERIE_BEAUTE",
                DisplayName = "Parfumerie & Cosmétique",
                Subtitle = "Parfums de luxe, Maquillage, Soins de beauté",
                Emoji = "✨",
                BadgeColor = "#E11D48",
                ThemeColorHex = "#E11D48",
                HeaderPhotoPath = "Images/Sectors/parfumerie.jpg",
                DefaultThemePrimary = "#E11D48",
                DefaultThemeAccent = "#BE123C",
                Description = "Conseil personnalisé, suivi d'achats clients, emballages cadeaux, coffrets promotionnels, fidélité VIP et traçabilité des testeurs.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "LOYALTY_PROGRAM"],
                Highlights = ["Packs & Coffrets", "Fidélité VIP", "Gestion Testeurs", "Recommandations"]
            },
            new()
            {
                Code = "SERVICES_REPARATION",
                DisplayName = "Atelier Réparation & SAV",
                Subtitle = "Téléphonie, Informatique, Électroménager, Mécanique",
                Emoji = "🔧",
                BadgeColor = "#2563EB",
                ThemeColorHex = "#2563EB",
                HeaderPhotoPath = "Images/Sectors/sav.jpg",
                DefaultThemePrimary = "#2563EB",
                DefaultThemeAccent = "#1D4ED8",
                Description = "Création d'ordres de réparation (OR), devis préalables, acomptes, suivi des pièces détachées et facturation main-d'œuvre + matériel.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "SAV_REPAIRS"],
                Highlights = ["Fiches de Réparation", "Devis & Acomptes", "Facturation Pièces + MO", "Stock Composants"]
            },
            new()
            {
                Code = "SALON_COIFFURE_BEAUTE",
                DisplayName = "Salon de Coiffure & Soins",
                Subtitle = "Coiffure, Barber shops, Spas, Instituts de beauté",
                Emoji = "✂\uFE0F",
                BadgeColor = "#DB2777",
                ThemeColorHex = "#DB2777",
                HeaderPhotoPath = "Images/Sectors/coiffure.jpg",
                DefaultThemePrimary = "#DB2777",
                DefaultThemeAccent = "#BE185D",
                Description = "Encaissement prestations et revente produits capillaires, commissions collaborateurs, fidélité et gestion du stock bacs & revente.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "LOYALTY_PROGRAM"],
                Highlights = ["Prestations & Forfaits", "Revente Produits", "Fidélité Soins", "Gestion Stocks"]
            },
            new()
            {
                Code = "COMMERCE_GROS_DISTRIBUTION",
                DisplayName = "Commerce de Gros & Grossistes",
                Subtitle = "Grossistes alimentaires, Quincaillerie pro, Import/Export",
                Emoji = "📦",
                BadgeColor = "#0D9488",
                ThemeColorHex = "#0D9488",
                HeaderPhotoPath = "Images/Sectors/grossiste.jpg",
                DefaultThemePrimary = "#0D9488",
                DefaultThemeAccent = "#0F766E",
                Description = "Chaîne commerciale intégrale (Devis -> BC -> BL -> Facture), gestion des tournées, tarifs par client, carnet de dettes et multi-dépôts.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "MULTI_STORE_GROUPS"],
                Highlights = ["Chaîne Devis/BL/Factures", "Relevés de Compte", "Gestion Multi-dépôts", "Prix Dégressifs"]
            },
            new()
            {
                Code = "HOTEL_HEBERGEMENT",
                DisplayName = "Hôtel & Hébergement",
                Subtitle = "Hôtels, Résidences hôtelières, Maisons d'hôtes",
                Emoji = "🏨",
                BadgeColor = "#4338CA",
                ThemeColorHex = "#4338CA",
                HeaderPhotoPath = "Images/Sectors/hotel.jpg",
                DefaultThemePrimary = "#4338CA",
                DefaultThemeAccent = "#3730A3",
                Description = "Facturation des séjours, extras restaurant rattachés à la chambre, taxes de séjour, devis entreprises, achats et stocks économat.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "POS_RESTAURANT_TABLES", "CUSTOMER_DISPLAY"],
                Highlights = ["Extras Chambres", "Facturation Entreprise", "Taxes de Séjour", "Stock Économat"]
            },
            new()
            {
                Code = "FLEURISTE_JARDINERIE",
                DisplayName = "Fleuriste & Décoration",
                Subtitle = "Fleurs coupées, Plantes, Compositions florales, Événements",
                Emoji = "🌸",
                BadgeColor = "#16A34A",
                ThemeColorHex = "#16A34A",
                HeaderPhotoPath = "Images/Sectors/fleuriste.jpg",
                DefaultThemePrimary = "#16A34A",
                DefaultThemeAccent = "#15803D",
                Description = "Livraisons à domicile, devis mariages/événements, acomptes compositions, suivi des pertes fleurs et approvisionnements journaliers.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "CUSTOMER_DISPLAY"],
                Highlights = ["Livraisons", "Devis Événements", "Acomptes Compositions", "Gestion Pertes"]
            },
            new()
            {
                Code = "QUICAILLERIE_BRICOLAGE",
                DisplayName = "Quincaillerie & Matériaux",
                Subtitle = "Outillage, Peinture, Sanitaire, Électricité, BTP",
                Emoji = "🔨",
                BadgeColor = "#475569",
                ThemeColorHex = "#475569",
                HeaderPhotoPath = "Images/Sectors/quincaillerie.jpg",
                DefaultThemePrimary = "#475569",
                DefaultThemeAccent = "#334155",
                Description = "Vente au mètre/poids/unité, comptes artisans et professionnels, devis chantiers, bons de livraison et chaîne complète de stock.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION", "BARCODE_SCALE"],
                Highlights = ["Comptes Artisans", "Vente au Mètre/Poids", "Bons de Livraison Chantiers", "Stock & Réassort"]
            },
            new()
            {
                Code = "PRESTATAIRE_SERVICES_B2B",
                DisplayName = "Prestation de Services & Consultants",
                Subtitle = "Bureaux d'études, Agences, Formations, Freelances",
                Emoji = "💼",
                BadgeColor = "#0F766E",
                ThemeColorHex = "#0F766E",
                HeaderPhotoPath = "Images/Sectors/services.jpg",
                DefaultThemePrimary = "#0F766E",
                DefaultThemeAccent = "#115E59",
                Description = "Devis d'honoraires, factures d'acompte, suivi des règlements par virement/chèque, gestion des achats et débours, export comptable et RS.",
                DefaultModules = ["POS_RETAIL", "COMMERCIAL_DOCUMENTS", "INVENTORY_STOCK", "CREDIT_MANAGEMENT", "ACCOUNTING_INTEGRATION"],
                Highlights = ["Facturation Honoraires", "Devis & Acomptes", "Achats & Frais", "Retenue Source (RS)"]
            }
        ];

        /// <summary>
        /// Returns the backing list itself through the IReadOnlyList interface, so no copy is made
        /// and every call yields the same object with the same 15 entries in declaration order. The
        /// interface offers no Add or Remove, but the entries are the shared instances, so any
        /// change made to one through its own members, if its type allows that, is seen by every
        /// later caller of either method.
        /// </summary>
        public static IReadOnlyList<BusinessSectorDefinition> GetAllSectors() => _sectors;

        /// <summary>
        /// Never returns null. An unmatched code yields the first profile instead of failing, so
        /// the result alone does not tell an unknown code apart from a real request for the
        /// fast-food profile; compare the returned Code with the argument when that difference
        /// matters.
        /// </summary>
        public static BusinessSectorDefinition GetSector(string code)
        {
            // Scans the entries in order with an ordinal, case-insensitive comparison, so culture
            // rules play no part and the first match wins. For example, "cafe_salon_the" matches
            // CAFE_SALON_THE and returns that profile, while "BAKERY", an empty string or a null
            // argument matches nothing, and the ?? operator substitutes _sectors[0], the
            // RESTAURANT_FAST_FOOD profile. A null argument does not throw, because string.Equals
            // with a null value returns false; it is each entry's Code that is dereferenced, so
            // every entry needs a non-null Code. Indexing [0] depends on the list never being
            // empty.
            return _sectors.FirstOrDefault(s => s.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase)) ?? _sectors[0];
        }
    }
}
