/*
 * Holds the customer-facing order display settings with defaults filled in: enabled, fast-food
 * profile, global mode, a ten-second timeout, sound on at volume 80, table, server and payment
 * status shown, not fullscreen, and fixed title and subtitle texts.
 */
namespace BravoLia.Application
{
    public class CustomerDisplayConfig
    {
        public bool IsEnabled { get; set; } = true;
        public string Profile { get; set; } = "FAST_FOOD";
        public string Mode { get; set; } = "GLOBAL";
        
        public int TimeoutSeconds { get; set; } = 10;
        
        public bool IsSoundEnabled { get; set; } = true;
        public int SoundVolume { get; set; } = 80;

        public bool ShowTable { get; set; } = true;
        public bool ShowServer { get; set; } = true;
        public bool ShowPaymentStatus { get; set; } = true;
        public bool IsFullscreen { get; set; } = false;

        public string BrandTitle { get; set; } = "CYLAFEN RESTAURATION";
        public string WelcomeSubtitle { get; set; } = "SUIVEZ L'AVANCEMENT DE VOTRE COMMANDE EN TEMPS REEL";
    }
}
