namespace BravoLia.UI
{
    /// <summary>
    /// One global-search hit. The badge colour and icon do not follow from CategoryType, so a
    /// caller must set all three together.
    /// </summary>
    public class GlobalSearchResultItem
    {
        public string CategoryType { get; set; } = "PARAMÈTRE"; // CLIENT, ARTICLE, VENTE, ACHAT, PARAMÈTRE
        public string BadgeColor { get; set; } = "#3B82F6";     // Bleu par défaut
        public string Icon { get; set; } = "⚙\uFE0F";          // Icône par défaut
        public string Title { get; set; } = string.Empty;      // Nom
        public string Subtitle { get; set; } = string.Empty;   // Identifiant court
        public string TargetModule { get; set; } = string.Empty; // Onglet cible (ex: Products, Sales, Clients)
        /// <summary>
        /// Holds either the raw object or an identifier, so the consumer must check its type.
        /// </summary>
        public object? TargetData { get; set; }                  // Objet brut ou identifiant renvoyé
    }
}
