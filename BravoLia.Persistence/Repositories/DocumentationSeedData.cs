/*
 * Builds the fixed set of help-centre articles that the persistence layer uses as initial
 * documentation content. One static method creates fourteen article objects in a single list
 * initializer. Each article's numbered steps are built as a typed list and turned into a JSON
 * string with System.Text.Json, so the article stores them as one text field. All articles share
 * one timestamp taken at the start of the call. Nothing is cached: every call builds new objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Holds no fields or state, so calling its one method is the only way to use it and repeated
    /// calls never affect each other.
    /// </summary>
    public static class DocumentationSeedData
    {
        /// <summary>
        /// Returns a new list of fourteen articles in the order they are written below. Module keys
        /// group them: CAISSE has three articles with DisplayOrder 1, 2 and 3, and each other
        /// module has one article with DisplayOrder 1. Every article is published and has Version
        /// "2.0". Eight are featured and six are not. Only the first and third articles set the
        /// video properties; the others leave them at the model's defaults. Because the list and
        /// its objects are new on each call, a caller can change them without changing what later
        /// calls return.
        /// </summary>
        public static List<DocumentationArticle> GetInitialArticles()
        {
            // Read once so that CreatedAt and UpdatedAt hold the same value within each article
            // and across all fourteen. Using UtcNow gives a UTC-kind value. Two calls made at
            // different moments return different timestamps even though every other field matches,
            // so the timestamps cannot tell whether two lists hold the same content.
            var now = DateTime.UtcNow;

            return new List<DocumentationArticle>
            {
                // 1. BIEN_DEMARRER - Guide de démarrage
                new DocumentationArticle
                {
                    // Ids are fixed string literals, and each of the fourteen is different. They
                    // are the only value that stays the same between calls and also names one
                    // article, since the timestamps change on every call. Changing an Id here
                    // makes the article look like a different article to any code that looks
                    // articles up by Id.
                    Id = "doc-start-10steps",
                    ModuleKey = "BIEN_DEMARRER",
                    SubModule = "Mise en route",
                    Title = "🚀 Guide de démarrage rapide en 10 étapes",
                    ShortDescription = "Découvrez le parcours complet pour configurer POSVEEP et réaliser votre première vente en quelques minutes.",
                    ContentMarkdown = "Bienvenue dans **POSVEEP 2.0**, la suite omnicanale de caisse et de gestion commerciale.\n\nCe guide vous accompagne pas à pas pour configurer votre établissement et commencer à encaisser sereinement.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Configurer l'Entreprise", Description = "Rendez-vous dans Paramètres > Entreprise pour renseigner votre raison sociale, matricule fiscal, adresse et téléphone." },
                        new DocumentationStep { StepNumber = 2, Title = "Créer les Rôles et Utilisateurs", Description = "Définissez vos caissiers et vendeurs avec leurs codes PIN sécurisés dans Paramètres > Utilisateurs." },
                        new DocumentationStep { StepNumber = 3, Title = "Créer les Catégories et Sous-catégories", Description = "Organisez votre catalogue (ex: Boissons > Sodas, Pizza > Classique) pour fluidifier la recherche en caisse." },
                        new DocumentationStep { StepNumber = 4, Title = "Ajouter vos Produits", Description = "Enregistrez vos articles avec leur référence, code-barres, prix de vente TTC et taux de TVA applicable." },
                        new DocumentationStep { StepNumber = 5, Title = "Initialiser le Stock initial", Description = "Saisissez les quantités en stock et vos prix d'achat pour un calcul précis du PMP et de votre marge brute." },
                        new DocumentationStep { StepNumber = 6, Title = "Configurer l'Imprimante Ticket", Description = "Dans Paramètres > Imprimantes, sélectionnez votre imprimante thermique (ESC/POS 80mm ou 58mm)." },
                        new DocumentationStep { StepNumber = 7, Title = "Connecter le TPE / Tiroir-Caisse", Description = "Vérifiez l'ouverture automatique du tiroir-caisse lors de l'encaissement en espèces." },
                        new DocumentationStep { StepNumber = 8, Title = "Ouvrir votre Session de Caisse", Description = "Allez dans Caisse, indiquez le fond de caisse initial (ex: 150.000 DT) pour démarrer la journée." },
                        new DocumentationStep { StepNumber = 9, Title = "Effectuer votre Première Vente", Description = "Sélectionnez des articles, choisissez le mode de règlement (Espèces, Carte, etc.) et validez le ticket." },
                        new DocumentationStep { StepNumber = 10, Title = "Vérifier la Sauvegarde Automatique", Description = "Assurez-vous que la sauvegarde locale et Cloud est active dans le module Sauvegarde." }
                    }),
                    TipsText = "💡 Astuce : Vous pouvez utiliser le raccourci tactile en haut de l'écran pour basculer rapidement entre la Caisse et les Stocks.",
                    WarningsText = "⚠️ Important : Ne réalisez jamais de clôture Z avant la fin effective de la journée de travail.",
                    VideoUrl = "https://www.youtube.com/channel/UC0000000000000000000000",
                    VideoTitle = "Tutoriel Vidéo : Démarrage express avec POSVEEP",
                    VideoDuration = "03:45",
                    Keywords = "demarrage, debuter, configuration, premier pas, installation, etapes, mise en route",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 2. ACCUEIL - Tableau de bord
                new DocumentationArticle
                {
                    Id = "doc-accueil-kpis",
                    ModuleKey = "ACCUEIL",
                    SubModule = "Tableau de bord",
                    Title = "🏠 Comprendre les indicateurs du tableau de bord",
                    ShortDescription = "Analysez en temps réel le chiffre d'affaires, le panier moyen, la marge brute et l'état de votre caisse.",
                    ContentMarkdown = "Le tableau de bord **Accueil** synthétise en direct l'activité de votre commerce :\n\n- **Chiffre d'Affaires du Jour** : Total des ventes validées (TTC).\n- **Nombre de Ventes** : Nombre total de tickets et factures émis.\n- **Panier Moyen** : CA divisé par le nombre de tickets.\n- **Marge Brute Réelle** : Gain net basé sur le Prix Moyen Pondéré (PMP).\n- **Fonds en Caisse** : Liquidités disponibles dans les sessions ouvertes.\n- **Alertes de Stock** : Nombre de produits ayant atteint le seuil critique de réapprovisionnement.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Consulter les 6 Cartes KPI", Description = "Surveillez les variations en pourcentage par rapport à la journée précédente." },
                        new DocumentationStep { StepNumber = 2, Title = "Vérifier les Top Produits", Description = "Identifiez vos meilleures ventes pour ajuster vos commandes fournisseurs." },
                        new DocumentationStep { StepNumber = 3, Title = "Contrôler le Statut de Synchronisation", Description = "Le voyant vert 'En Ligne' confirme que vos données sont sauvegardées en Cloud." }
                    }),
                    TipsText = "💡 Vous pouvez cliquer sur la tuile 'Alertes de Stock' pour basculer directement sur la liste des produits à commander.",
                    WarningsText = "⚠️ Les données de marge nécessitent que le prix d'achat (PMP) de vos produits soit correctement renseigné.",
                    Keywords = "accueil, dashboard, kpi, chiffre affaires, panier moyen, marge brute, alertes stock",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 3. CAISSE - Vente POS
                new DocumentationArticle
                {
                    Id = "doc-caisse-vente",
                    ModuleKey = "CAISSE",
                    SubModule = "Point de Vente Tactile",
                    Title = "🧾 Effectuer une vente en Caisse Tactile (POS)",
                    ShortDescription = "Guide complet : sélection client, ajout d'articles, application de remises, encaissement multi-règlements et impression.",
                    ContentMarkdown = "L'écran de **Caisse POSVEEP** est optimisé pour une rapidité d'encaissement maximale sur écran tactile ou PC classique.\n\n### Fonctions principales de l'écran :\n- **Barre de Recherche Rapide** : Saisie par nom, référence ou scan direct par douchette.\n- **Filtres Catégories & Sous-catégories** : Boutons tactiles avec icônes et couleurs personnalisées.\n- **Panier d'articles** : Modification immédiate de la quantité (+ / -), du prix unitaire ou de la remise ligne.\n- **Raccourcis Commerciaux** : Devis direct, Facture directe, Bon de Livraison, Vente en attente.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Sélectionner le Client", Description = "Par défaut 'Client de passage'. Cliquez sur le bouton Client pour sélectionner un client enregistré (recherche par nom/tél) et cumuler ses points fidélité." },
                        new DocumentationStep { StepNumber = 2, Title = "Ajouter les Produits au Panier", Description = "Scannez le code-barres ou touchez l'image du produit dans la grille des catégories." },
                        new DocumentationStep { StepNumber = 3, Title = "Ajuster Quantité & Remise", Description = "Cliquez sur un article du panier pour modifier la quantité avec le pavé numérique ou appliquer un rabais." },
                        new DocumentationStep { StepNumber = 4, Title = "Cliquer sur 'Paiement / Encaissement'", Description = "Le panneau de paiement s'ouvre affichant le Total TTC, le montant reçu et la monnaie à rendre." },
                        new DocumentationStep { StepNumber = 5, Title = "Sélectionner le Mode de Règlement", Description = "Espèces, Carte Bancaire / TPE, Chèque, Bon d'Achat ou Crédit Client. Les paiements mixtes sont gérés automatiquement." },
                        new DocumentationStep { StepNumber = 6, Title = "Valider & Imprimer", Description = "Le tiroir-caisse s'ouvre, le ticket de caisse est imprimé et le stock est décrémenté instantanément." }
                    }),
                    TipsText = "💡 Utilisez la touche raccourci Espace ou F12 pour ouvrir instantanément la fenêtre de paiement rapide en espèces.",
                    WarningsText = "⚠️ Si un client souhaite payer à crédit, vous devez obligatoirement sélectionner sa fiche client au préalable.",
                    VideoUrl = "https://www.youtube.com/channel/UC0000000000000000000000",
                    VideoTitle = "Vidéo : Maîtriser la Caisse Tactile POSVEEP",
                    VideoDuration = "04:15",
                    Keywords = "caisse, pos, vente tactile, ticket, paiement, especes, carte, remise, scanner, encaissement",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 4. CAISSE - Mise en attente / reprise
                new DocumentationArticle
                {
                    Id = "doc-caisse-attente-reprise",
                    ModuleKey = "CAISSE",
                    SubModule = "Mise en attente",
                    Title = "⏸ Mettre un ticket en attente et le reprendre",
                    ShortDescription = "Comment gérer plusieurs clients simultanément sans perdre les articles saisis dans le panier.",
                    ContentMarkdown = "Lorsqu'un client a oublié un article en rayon ou souhaite temporairement différer son règlement, le bouton **Mettre en attente (⏸)** permet de libérer la caisse immédiatement pour servir le client suivant.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Cliquer sur 'En attente'", Description = "Le panier actuel est sauvegardé avec l'heure et le nom du client (ou 'Client de passage')." },
                        new DocumentationStep { StepNumber = 2, Title = "Encaisser les autres clients", Description = "La caisse redevient immédiatement vierge pour les ventes suivantes." },
                        new DocumentationStep { StepNumber = 3, Title = "Cliquer sur 'Reprendre'", Description = "Ouvre la liste des tickets suspendus avec le montant et l'heure. Cliquez sur 'Charger' pour récupérer le panier exact." }
                    }),
                    TipsText = "💡 Vous pouvez mettre en attente autant de tickets que nécessaire sans aucune limite.",
                    WarningsText = "⚠️ Les tickets en attente doivent être soldés ou annulés avant la clôture journalière (Rapport Z).",
                    Keywords = "attente, reprise, panier suspendu, pause, ticket en cours",
                    DisplayOrder = 2,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 5. CAISSE - Clôture Z & X
                new DocumentationArticle
                {
                    Id = "doc-caisse-cloture-z",
                    ModuleKey = "CAISSE",
                    SubModule = "Clôtures de Caisse",
                    Title = "🔍 Rapport X (en cours) et Rapport Z (clôture journalière)",
                    ShortDescription = "Procédures de comptage des espèces, gestion des éÉcarts de caisse et édition des rapports officiels.",
                    ContentMarkdown = "### Distinction essentielle :\n- **Rapport X** : Aperçu intermédiaire de la session en cours. Il peut être édité à tout moment sans fermer la caisse.\n- **Rapport Z** : Clôture définitive journalière ou de fin de service. Il verrouille la session, enregistre les totaux financiers et déclenche la sauvegarde de sécurité.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Accéder au Menu Caisse > Clôture", Description = "Sélectionnez 'Ouverture / Fermeture de caisse' ou 'Rapport Z'." },
                        new DocumentationStep { StepNumber = 2, Title = "Saisir le Comptage Réel des Espèces", Description = "Utilisez la grille de décomposition des billets et pièces (50 DT, 20 DT, 10 DT, etc.)." },
                        new DocumentationStep { StepNumber = 3, Title = "Vérifier l'Écart de Caisse", Description = "POSVEEP compare le montant théorique attendu avec votre comptage physique." },
                        new DocumentationStep { StepNumber = 4, Title = "Valider la Clôture Z", Description = "Le rapport Z est imprimé sur le ticket et archivé dans la base comptable." }
                    }),
                    TipsText = "💡 En cas d'écart de caisse (positif ou négatif), saisissez un motif explicatif pour l'audit administratif.",
                    WarningsText = "⚠️ Une fois le Rapport Z validé, la session de caisse ne peut plus être modifiée.",
                    Keywords = "cloture, rapport z, rapport x, ecart caisse, comptage billets, fermeture caisse",
                    DisplayOrder = 3,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 6. VENTES - Documents commerciaux
                new DocumentationArticle
                {
                    Id = "doc-ventes-documents",
                    ModuleKey = "VENTES",
                    SubModule = "Documents Commerciaux",
                    Title = "💰 Devis, Bons de Livraison, Factures et Avoirs",
                    ShortDescription = "Guide du cycle de vente : de la proposition commerciale au règlement et à l'avoir éventuel.",
                    ContentMarkdown = "Le module **Ventes** permet de gérer tous vos flux commerciaux B2B et B2C :\n\n- **Devis** : Proposition de prix avec date de validité.\n- **Bon de Livraison (BL)** : Justificatif de remise de marchandise sortant le stock.\n- **Facture de Vente** : Document fiscal officiel avec TVA et timbre fiscal.\n- **Facture d'Avoir** : Remboursement ou annulation totale/partielle d'une facture.\n- **Bon de Sortie** : Mouvement de stock interne.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Créer un Devis Client", Description = "Dans Ventes > Devis, sélectionnez le client, ajoutez les articles et fixez les conditions tarifaires." },
                        new DocumentationStep { StepNumber = 2, Title = "Convertir en Bon de Livraison ou Facture", Description = "En un clic, convertissez le devis accepté en Bon de Livraison (BL) ou directement en Facture." },
                        new DocumentationStep { StepNumber = 3, Title = "Enregistrer le Règlement", Description = "Associez les paiements (virement, chèque, traite) à la facture correspondante." },
                        new DocumentationStep { StepNumber = 4, Title = "Imprimer au format A4 ou Ticket", Description = "Générez un PDF professionnel aux couleurs de votre entreprise avec QR code de vérification." }
                    }),
                    TipsText = "💡 Vous pouvez envoyer directement la facture par email ou imprimer le duplicata en cas de besoin.",
                    WarningsText = "⚠️ Les factures validées sont numérotées selon une séquence chronologique ininterrompue conformément aux normes fiscales.",
                    Keywords = "ventes, devis, facture, bon de livraison, avoir, bon de sortie, conversion",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 7. STOCK - Produits, entrées, sorties, inventaire, PMP
                new DocumentationArticle
                {
                    Id = "doc-stock-produits-pmp",
                    ModuleKey = "STOCK",
                    SubModule = "Gestion des Articles & PMP",
                    Title = "📦 Gestion des Articles, Entrées/Sorties et Calcul PMP",
                    ShortDescription = "Comment créer des produits, suivre les mouvements de stock et maîtriser le Prix Moyen Pondéré.",
                    ContentMarkdown = "POSVEEP intègre un moteur de gestion de stock en temps réel avec valorisation automatique au **Prix Moyen Pondéré (PMP)**.\n\n### Types de produits gérés :\n- **Simple** : Article standard acheté et revendu tel quel.\n- **Composite / Recette** : Plat ou produit fabriqué assemblant des matières premières (ex: Pizza, Cocktail).\n- **Matière Première** : Ingrédient ou composant utilisé dans les fabrications (non soumis à la Zakât).\n- **Consommable** : Fournitures d'exploitation (emballages, sacs, etc.).",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Créer un Produit", Description = "Dans Stock > Produits, renseignez le nom, code-barres, catégorie, sous-catégorie, prix d'achat et prix de vente." },
                        new DocumentationStep { StepNumber = 2, Title = "Définir les Alertes de Stock", Description = "Indiquez la 'Quantité Minimale' pour recevoir une alerte visuelle automatique dès que le stock est bas." },
                        new DocumentationStep { StepNumber = 3, Title = "Enregistrer une Entrée / Réception", Description = "Les achats fournisseurs augmentent le stock et recalculent automatiquement le PMP selon la formule : (Valeur Stock Ancien + Valeur Achat) / Quantité Totale." },
                        new DocumentationStep { StepNumber = 4, Title = "Réaliser un Ajustement d'Inventaire", Description = "En cas de casse, vol ou comptage physique, ajustez la quantité avec le motif correspondant." }
                    }),
                    TipsText = "💡 Activez l'option 'Suivi de Stock' uniquement pour les articles physiques gérés en inventaire (désactivez-la pour les prestations de services).",
                    WarningsText = "⚠️ Un PMP nul ou erroné faussera le calcul de votre marge brute dans les rapports.",
                    Keywords = "stock, pmp, produit, inventaire, entree stock, sortie stock, quantite mini, alerte stock",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 8. CLIENTS - Fiches clients sold dettes
                new DocumentationArticle
                {
                    Id = "doc-clients-dettes",
                    ModuleKey = "CLIENTS",
                    SubModule = "Comptes Clients & Dettes",
                    Title = "👥 Gestion de la Fiche Client, Dettes et Grand Livre",
                    ShortDescription = "Suivez les encours financiers de vos clients, les échéances de paiement et l'historique complet des achats.",
                    ContentMarkdown = "Le module **Clients** offre une vue 360° sur vos partenaires :\n\n- **Solde Financier en Direct** : Suivi des montants dus et des avances.\n- **Plafond de Crédit** : Blocage automatique en caisse si le client dépasse son crédit autorisé.\n- **Grand Livre Client** : Relevé chronologique de toutes les factures, règlements et avoirs.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Créer une Fiche Client", Description = "Renseignez le nom, téléphone, email, adresse et matricule fiscal." },
                        new DocumentationStep { StepNumber = 2, Title = "Fixer le Plafond de Crédit", Description = "Définissez le montant maximal de crédit consenti au client." },
                        new DocumentationStep { StepNumber = 3, Title = "Consulter le Solde et Historique", Description = "Visualisez la liste des achats réalisés en caisse ou par facturation." },
                        new DocumentationStep { StepNumber = 4, Title = "Enregistrer un Règlement de Dette", Description = "Saisissez un versement pour apurer tout ou partie du solde débiteur." }
                    }),
                    TipsText = "💡 Vous pouvez imprimer un relevé de compte officiel A4 pour votre client d'un simple clic.",
                    WarningsText = "⚠️ Pensez à renseigner le numéro de téléphone pour l'envoi de SMS ou rappels de factures.",
                    Keywords = "clients, fiche client, dettes, credit, grand livre, solde, reglement dette",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 9. ACHATS - Fournisseurs & Règlements
                new DocumentationArticle
                {
                    Id = "doc-achats-cycle",
                    ModuleKey = "ACHATS",
                    SubModule = "Approvisionnements",
                    Title = "🛒 Cycle des Achats Fournisseurs et Règlements",
                    ShortDescription = "De la commande d'achat à la réception de marchandise et au règlement de la facture fournisseur.",
                    ContentMarkdown = "Maîtrisez vos coûts d'approvisionnement avec l'espace **Achats** :\n\n1. **Bon de Commande Fournisseur** : Préparation de la commande d'articles.\n2. **Réception de Marchandise** : Contrôle des quantités reçues et incrémentation immédiate du stock.\n3. **Facture d'Achat** : Enregistrement de la dette fournisseur et date d'échéance.\n4. **Paiement Fournisseur** : Saisie du règlement par chèque, traite, virement ou espèces.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Sélectionner le Fournisseur", Description = "Dans Achats > Nouvel Achat, choisissez votre fournisseur." },
                        new DocumentationStep { StepNumber = 2, Title = "Ajouter les Articles Achetés", Description = "Indiquez les quantités reçues et le prix d'achat unitaire HT." },
                        new DocumentationStep { StepNumber = 3, Title = "Valider la Réception", Description = "Le stock augmente automatiquement et le PMP des produits est actualisé." },
                        new DocumentationStep { StepNumber = 4, Title = "Enregistrer le Mode de Paiement", Description = "Renseignez la référence du chèque ou de la traite pour le suivi des décaissements." }
                    }),
                    TipsText = "💡 Le tableau de bord des Achats affiche vos dettes fournisseurs arrivant à échéance cette semaine.",
                    WarningsText = "⚠️ Assurez-vous de vérifier le bon de livraison fournisseur avant de valider la réception.",
                    Keywords = "achats, fournisseurs, commande achat, reception, facture fournisseur, reglement, dette",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 10. PROMOTIONS - Promos & Fidélité
                new DocumentationArticle
                {
                    Id = "doc-promo-fidelite",
                    ModuleKey = "PROMOTIONS",
                    SubModule = "Marketing & Fidélisation",
                    Title = "🏷️ Promotions, Coupons et Programme de Fidélité",
                    ShortDescription = "Boostez vos ventes avec les remises automatiques, les codes promo et le cumul de points cadeaux.",
                    ContentMarkdown = "### Règles commerciales disponibles :\n- **Remise en Pourcentage ou Montant Fixe** sur des articles ou catégories.\n- **Happy Hour** : Promotion active uniquement sur certaines plages horaires (ex: 17h - 19h).\n- **Coupons & Codes Promo** : Saisie d'un code en caisse pour déclencher un avantage.\n- **Programme Fidélité** : 1 DT dépensé = X points, convertibles en bons d'achat.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Créer une Promotion", Description = "Dans Promotions, cliquez sur 'Nouvelle Promotion', choisissez le type de remise et la période." },
                        new DocumentationStep { StepNumber = 2, Title = "Configurer le Barème de Fidélité", Description = "Dans Fidélité, définissez le taux de conversion des points et les paliers cadeaux." },
                        new DocumentationStep { StepNumber = 3, Title = "Application en Caisse", Description = "Le moteur applique automatiquement les meilleures remises lors de la saisie des articles." }
                    }),
                    TipsText = "💡 Les points de fidélité sont automatiquement imprimés au bas du ticket de caisse du client.",
                    WarningsText = "⚠️ Vérifiez les dates de début et de fin de vos promotions pour éviter les remises expirées.",
                    Keywords = "promotions, fidelite, remise, coupon, points, happy hour, rabais, carte fidelite",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 11. RAPPORTS - Analyses & Bilans périodiques
                new DocumentationArticle
                {
                    Id = "doc-rapports-analyses",
                    ModuleKey = "RAPPORTS",
                    SubModule = "Analyses Financières",
                    Title = "📊 Analyse des Ventes, Marges et Clôtures Financières",
                    ShortDescription = "Comment exploiter les rapports périodiques, filtrer par vendeur/magasin et exporter vos bilans en PDF/Excel.",
                    ContentMarkdown = "Le centre de **Rapports POSVEEP** offre une visibilité totale sur la santé de votre entreprise :\n\n- **Rapport des Ventes** : Répartition par date, mode de règlement, vendeur, client et catégorie.\n- **Rapport de Marge Réelle** : Analyse produit par produit du chiffre d'affaires, coût d'achat et marge nette.\n- **Rapport des Clôtures Z** : Historique comptable certifié de toutes les journées de caisse.\n- **Valorisation du Stock** : Valeur totale de vos actifs au PMP.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Sélectionner le Type de Rapport", Description = "Choisissez parmi les 10 modèles prédéfinis." },
                        new DocumentationStep { StepNumber = 2, Title = "Appliquer les Filtres de Date", Description = "Aujourd'hui, Cette Semaine, Ce Mois ou Période Personnalisée." },
                        new DocumentationStep { StepNumber = 3, Title = "Analyser les Tableaux et Graphiques", Description = "Visualisez les courbes d'évolution et les totaux consolidés." },
                        new DocumentationStep { StepNumber = 4, Title = "Exporter ou Imprimer", Description = "Générez un export imprimable au format A4 ou sauvegardez les données." }
                    }),
                    TipsText = "💡 Utilisez le filtre par vendeur pour calculer facilement les primes et commissions sur ventes.",
                    WarningsText = "⚠️ Les rapports de marge nécessitent que les prix d'achat soient renseignés sur l'ensemble de vos références.",
                    Keywords = "rapports, statistiques, marge, bilan, ventes, analyse, export, cloture z",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = false,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 12. SAUVEGARDE & RESTAURATION
                new DocumentationArticle
                {
                    Id = "doc-sauvegarde-securite",
                    ModuleKey = "SAUVEGARDE",
                    SubModule = "Protection des Données",
                    Title = "💾 Sauvegarde Locale, Sauvegarde Cloud et Restauration",
                    ShortDescription = "Protégez vos données commerciales contre les pannes matérielles et assurez la continuité de service.",
                    ContentMarkdown = "POSVEEP intègre un système de **triple protection des données** :\n\n1. **Sauvegarde Locale Instantanée** : Copie de la base SQLite compressée dans votre dossier utilisateur.\n2. **Sauvegarde Automatique à la Clôture Z** : Chaque fermeture de journée déclenche un backup automatique sans action manuelle.\n3. **Sauvegarde Cloud Chiffrée** : Vos données sont chiffrées (AES-256) et synchronisées sur les serveurs sécurisés POSVEEP.\n4. **Restauration Rapide** : Récupération de votre historique en cas de changement d'ordinateur.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Créer une Sauvegarde Manuelle", Description = "Dans Sauvegarde, cliquez sur '💾 Sauvegarder Maintenant'. Le fichier ZIP est généré en quelques secondes." },
                        new DocumentationStep { StepNumber = 2, Title = "Vérifier la Destination des Fichiers", Description = "Vous pouvez copier le fichier de backup sur une clé USB externe pour une sécurité maximale." },
                        new DocumentationStep { StepNumber = 3, Title = "Restaurer en Cas de Sinistre", Description = "Sélectionnez un point de sauvegarde dans l'historique et cliquez sur '🔍„ Restaurer cette version'." }
                    }),
                    TipsText = "💡 Conservez toujours une copie de vos sauvegardes sur un support physique externe (clé USB, disque dur externe).",
                    WarningsText = "⚠️ La restauration d'une sauvegarde remplace l'intégralité des données actuelles par celles du point de restauration.",
                    Keywords = "sauvegarde, backup, restauration, securite, cloud, donnees, protection, zip",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 13. ZAKAT - Moteur Charia islamique
                new DocumentationArticle
                {
                    Id = "doc-zakat-charia",
                    ModuleKey = "ZAKAT",
                    SubModule = "Moteur Islamique",
                    Title = "☪️ Calcul de la Zakât Commerciale selon la Charia islamique",
                    ShortDescription = "Guide complet : Seuil du Nisâb, année lunaire du Hawl, exclusion des matières premières et attestation A4.",
                    ContentMarkdown = "Le module **Zakât Commerciale (الزكاة التجارية)** calcule avec rigueur votre obligation selon les règles de la Charia islamique :\n\n$$\\text{Assiette de Zakât} = \\text{Stocks Commerciaux (PMP)} + \\text{Liquidités Caisse} + \\text{Créances Retenues} - \\text{Dettes Déductibles}$$\n\n$$\\text{Zakât Due} = \\text{Assiette} \\times 2.5\\% \\quad (\\text{si Assiette} \\ge \\text{Nisâb})$$\n\n### Principes juridiques appliqués :\n- **Stock commercial uniquement** : Seuls les articles destinés à la revente sont inclus. Les matières premières et consommables d'exploitation sont **exclus**.\n- **Nisâb paramétrable** : 85g d'Or (standard) calculé sur le cours du gramme, 595g d'Argent ou valeur manuelle.\n- **Suivi du Hawl** : Calcul sur l'année lunaire islamique (354 jours).\n- **Méthodes juridiques** : Hanafi, Maliki, Chafi'i.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Accéder à l'Espace Zakât", Description = "Ouvrez le menu Ventes > '☪️ Zakat des ventes' ou depuis l'onglet dédié." },
                        new DocumentationStep { StepNumber = 2, Title = "Vérifier les Paramètres du Nisâb", Description = "Indiquez le cours actuel du gramme d'or (ex: 225 DT/g) dans '⚙️ Paramètres'." },
                        new DocumentationStep { StepNumber = 3, Title = "Saisir Créances et Dettes", Description = "Indiquez les créances certaines à encaisser et déduisez vos dettes fournisseurs à court terme." },
                        new DocumentationStep { StepNumber = 4, Title = "Consulter le Détail des Stocks", Description = "Cliquez sur 'Voir détail ▾' pour vérifier la liste des articles inclus et exclus." },
                        new DocumentationStep { StepNumber = 5, Title = "Enregistrer la Déclaration & Imprimer", Description = "Cliquez sur '🖨️ Imprimer Attestation الزكاة' pour générer le document officiel bilingue A4." }
                    }),
                    TipsText = "💡 L'attestation générée peut être imprimée ou transmise à votre expert-comptable ou conseiller religieux.",
                    WarningsText = "⚠️ Le Chiffre d'Affaires annuel est affiché à titre d'information et ne constitue pas l'assiette imposable de la Zakât.",
                    Keywords = "zakat, charia, islam, nisab, hawl, or, argent, assiette, stock commercial, attestation",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                },

                // 14. FAQ & SUPPORT
                new DocumentationArticle
                {
                    Id = "doc-faq-depannage",
                    ModuleKey = "FAQ",
                    SubModule = "Résolution d'incidents",
                    Title = "❓ Foire Aux Questions & Dépannage Rapide",
                    ShortDescription = "Solutions immédiates aux 12 questions et incidents les plus fréquents rencontrés par les utilisateurs.",
                    ContentMarkdown = "### 1. Comment réimprimer un ticket de caisse passé ?\nAllez dans Ventes > Liste des ventes, recherchez la transaction par numéro ou date et cliquez sur 'Imprimer Ticket'.\n\n### 2. Le scanner de code-barres ne lit plus les articles ?\nVérifiez que le câble USB est bien connecté et que le curseur n'est pas bloqué dans un champ texte inapproprié.\n\n### 3. Le tiroir-caisse ne s'ouvre pas automatiquement ?\nDans Paramètres > Imprimantes, vérifiez que l'option 'Ouvrir tiroir-caisse à l'encaissement' est cochée et que le câble RJ12 reliant le tiroir à l'imprimante thermique est bien enfiché.\n\n### 4. Comment modifier un prix de vente temporaire en caisse ?\nCliquez sur l'article dans le panier, puis sur le champ 'Prix Unit.' pour saisir un nouveau montant si vos droits utilisateur vous y autorisent.\n\n### 5. Comment changer la langue de l'application (Français / Arabe) ?\nOuvrez Paramètres > Langues, sélectionnez Français ou Arabe (avec inversion automatique du sens de lecture RTL) et validez.\n\n### 6. Que faire si la connexion Internet est coupée ?\nPOSVEEP fonctionne à **100% en mode hors-ligne local**. Vous pouvez continuer à encaisser sans interruption. Dès le retour de la connexion, vos données seront synchronisées automatiquement.",
                    StepsJson = JsonSerializer.Serialize(new List<DocumentationStep>
                    {
                        new DocumentationStep { StepNumber = 1, Title = "Identifier l'incident", Description = "Consultez les rubriques d'aide ci-dessus correspondant à votre situation." },
                        new DocumentationStep { StepNumber = 2, Title = "Vérifier les connexions matérielles", Description = "Imprimante, tiroir, douchette et alimentation électrique." },
                        new DocumentationStep { StepNumber = 3, Title = "Contacter le Support POSVEEP", Description = "Si l'anomalie persiste, utilisez le bouton '🆘 Contacter le Support' pour une assistance rapide." }
                    }),
                    TipsText = "💡 Le mode hors-ligne de POSVEEP garantit que votre magasin ne s'arrête jamais de vendre même en cas de coupure réseau.",
                    WarningsText = "⚠️ Ne débranchez jamais l'ordinateur pendant une clôture de caisse Z ou une sauvegarde.",
                    Keywords = "faq, aide, probleme, panne, depannage, tiroir bloque, code barre, reimpression, hors ligne",
                    DisplayOrder = 1,
                    IsPublished = true,
                    IsFeatured = true,
                    Version = "2.0",
                    UpdatedBy = "Équipe POSVEEP",
                    CreatedAt = now,
                    UpdatedAt = now
                }
            };
        }
    }
}
