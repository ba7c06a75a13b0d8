using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Modèle statique de définition d'un métier / secteur d'activité professionnel.
    /// </summary>
    public class BusinessSectorDefinition
    {
        /// <summary>
        /// Code technique unique du métier (ex: RESTAURANT_FAST_FOOD, COIFFURE_BEAUTE).
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Nom commercial d'affichage au tenant.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Sous-titre court ou slogan d'accroche de la carte.
        /// </summary>
        public string Subtitle { get; set; } = string.Empty;

        /// <summary>
        /// Émoji décoratif représentant le métier.
        /// </summary>
        public string Emoji { get; set; } = "🏢";

        /// <summary>
        /// Couleur HEX de fond du badge par défaut.
        /// </summary>
        public string BadgeColor { get; set; } = "#3B82F6";

        /// <summary>
        /// Couleur HEX primaire par défaut du thème POS associé.
        /// </summary>
        public string ThemeColorHex { get; set; } = "#3B82F6";

        /// <summary>
        /// Chemin relatif de la photo vectorielle ou bitmap d'en-tête dans les assets.
        /// </summary>
        public string HeaderPhotoPath { get; set; } = string.Empty;

        /// <summary>
        /// Description détaillée du positionnement du métier.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Couleur primaire par défaut (HEX) appliquée globalement au thème du POS.
        /// </summary>
        public string DefaultThemePrimary { get; set; } = "#F59E0B";

        /// <summary>
        /// Couleur d'accent par défaut (HEX) appliquée globalement au thème du POS.
        /// </summary>
        public string DefaultThemeAccent { get; set; } = "#F59E0B";

        /// <summary>
        /// Liste des clés de modules de navigation et d'écran POS activés par défaut.
        /// </summary>
        public List<string> DefaultModules { get; set; } = new List<string>();

        /// <summary>
        /// Dictionnaire des paramètres de configuration recommandés (ex: "HideKitchenScreen": "true").
        /// </summary>
        public Dictionary<string, string> RecommendedSettings { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Liste des bénéfices et capacités clés du métier pour les cartes d'onboarding.
        /// </summary>
        public List<string> Highlights { get; set; } = new List<string>();
    }
}
