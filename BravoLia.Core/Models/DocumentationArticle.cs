/*
 * Holds one help-centre article and turns its stored text columns into typed views for display.
 * Steps and images are kept as JSON strings; the Steps and Images properties parse them on every
 * read and write them back on every assignment. The Has* flags and the module badge colour, icon
 * and display name are computed from those values and from ModuleKey.
 */
using System.Text.Json;

namespace BravoLia.Core.Models;

public class DocumentationArticle
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// A new article gets this fixed tenant identifier unless the caller sets another.
    /// </summary>
    public string TenantId { get; set; } = "11111111-1111-1111-1111-111111111111";

    /// <summary>
    /// ModuleKey selects the badge colour, icon and display name below; any key outside the listed
    /// cases gets the fallback values.
    /// </summary>
    public string ModuleKey { get; set; } = "ACCUEIL";

    public string SubModule { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string ShortDescription { get; set; } = string.Empty;

    public string ContentMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Backing store for Steps; the default "[]" parses to an empty list.
    /// </summary>
    public string StepsJson { get; set; } = "[]";

    public string TipsText { get; set; } = string.Empty;

    public string WarningsText { get; set; } = string.Empty;

    public string VideoUrl { get; set; } = string.Empty;

    public string VideoTitle { get; set; } = string.Empty;

    public string VideoDuration { get; set; } = string.Empty;

    /// <summary>
    /// Backing store for Images; like StepsJson it defaults to an empty JSON array.
    /// </summary>
    public string ImagesJson { get; set; } = "[]";

    public string Keywords { get; set; } = string.Empty;

    public bool IsPublished { get; set; } = true;

    public bool IsFeatured { get; set; } = false;

    public int DisplayOrder { get; set; } = 0;

    public string Version { get; set; } = "1.0";

    public string UpdatedBy { get; set; } = "Administrateur";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Each read returns a freshly parsed list, so adding to or editing the returned list changes
    /// nothing stored until the list is assigned back through the setter.
    /// </summary>
    public List<DocumentationStep> Steps
    {
        get
        {
            // Null, empty or whitespace-only JSON gives an empty list without calling the parser.
            if (string.IsNullOrWhiteSpace(StepsJson)) return new List<DocumentationStep>();
            // Malformed JSON or a literal "null" also ends in an empty list, so a caller cannot
            // tell bad data from no steps.
            try
            {
                return JsonSerializer.Deserialize<List<DocumentationStep>>(StepsJson) ?? new List<DocumentationStep>();
            }
            catch { return new List<DocumentationStep>(); }
        }
        set
        {
            // Assigning null stores "[]" rather than the text "null".
            StepsJson = JsonSerializer.Serialize(value ?? new List<DocumentationStep>());
        }
    }

    /// <summary>
    /// Same parse-on-read and serialize-on-write rules as Steps, applied to ImagesJson.
    /// </summary>
    public List<DocumentationImage> Images
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ImagesJson)) return new List<DocumentationImage>();
            try
            {
                return JsonSerializer.Deserialize<List<DocumentationImage>>(ImagesJson) ?? new List<DocumentationImage>();
            }
            catch { return new List<DocumentationImage>(); }
        }
        set
        {
            ImagesJson = JsonSerializer.Serialize(value ?? new List<DocumentationImage>());
        }
    }

    public bool HasVideo => !string.IsNullOrWhiteSpace(VideoUrl);

    /// <summary>
    /// Reads Steps twice, which parses StepsJson twice; a StepsJson that fails to parse counts as
    /// having no steps.
    /// </summary>
    public bool HasSteps => Steps != null && Steps.Count > 0;

    /// <summary>
    /// Like HasSteps, this parses ImagesJson on each access to Images.
    /// </summary>
    public bool HasImages => Images != null && Images.Count > 0;

    public bool HasTips => !string.IsNullOrWhiteSpace(TipsText);

    public bool HasWarnings => !string.IsNullOrWhiteSpace(WarningsText);

    /// <summary>
    /// VENTES and ZAKAT map to the same colour; any key not listed gets the fallback colour.
    /// </summary>
    public string ModuleBadgeColor
    {
        get => ModuleKey switch
        {
            "BIEN_DEMARRER" => "#10B981",
            "ACCUEIL" => "#6366F1",
            "VENTES" => "#059669",
            "CAISSE" => "#F59E0B",
            "COMMANDES" => "#0EA5E9",
            "LIVRAISONS" => "#EA580C",
            "STOCK" => "#0D9488",
            "CLIENTS" => "#E11D48",
            "PROMOTIONS" => "#D946EF",
            "FIDELITE" => "#8B5CF6",
            "ACHATS" => "#4338CA",
            "RAPPORTS" => "#F97316",
            "SAUVEGARDE" => "#2563EB",
            "PARAMETRES" => "#334155",
            "ZAKAT" => "#059669",
            "FAQ" => "#0284C7",
            _ => "#64748B"
        };
    }

    /// <summary>
    /// STOCK and COMMANDES share one icon; unlisted keys get the fallback book icon.
    /// </summary>
    public string ModuleIcon
    {
        get => ModuleKey switch
        {
            "BIEN_DEMARRER" => "🚀",
            "ACCUEIL" => "🏠",
            "VENTES" => "💰",
            "CAISSE" => "🧾",
            "COMMANDES" => "📦",
            "LIVRAISONS" => "🚚",
            "STOCK" => "📦",
            "CLIENTS" => "👥",
            "PROMOTIONS" => "🏷️",
            "FIDELITE" => "🎁",
            "ACHATS" => "🛒",
            "RAPPORTS" => "📊",
            "SAUVEGARDE" => "💾",
            "PARAMETRES" => "⚙️ï¸",
            "ZAKAT" => "☪️",
            "FAQ" => "❓",
            _ => "📚"
        };
    }

    /// <summary>
    /// An unlisted key is shown as the raw key itself, so a new module reads as its code until it
    /// is added here.
    /// </summary>
    public string ModuleDisplayName
    {
        get => ModuleKey switch
        {
            "BIEN_DEMARRER" => "Bien Démarrer",
            "ACCUEIL" => "Accueil",
            "VENTES" => "Ventes",
            "CAISSE" => "Caisse (POS)",
            "COMMANDES" => "Commandes",
            "LIVRAISONS" => "Livraisons",
            "STOCK" => "Stock",
            "CLIENTS" => "Clients",
            "PROMOTIONS" => "Promotions",
            "FIDELITE" => "Fidélité",
            "ACHATS" => "Achats",
            "RAPPORTS" => "Rapports",
            "SAUVEGARDE" => "Sauvegarde",
            "PARAMETRES" => "Paramètres",
            "ZAKAT" => "Zakât Commerciale",
            "FAQ" => "FAQ & Dépannage",
            _ => ModuleKey
        };
    }
}
