/*
 * Groups application-wide const settings and the short prefixes for each document kind; as const
 * fields, their values are compiled into every assembly that reads them, so changing one means
 * rebuilding those assemblies.
 */
namespace BravoLia.Core.Constants;

public static class AppConstants
{
    public const string AppName = "POSVEEP";
    public const string AppVersion = "2.6.0";
    public const string CloudApiBaseUrl = "https://caisse.pos-cloud.example/api/v1";
    public const string DefaultCurrency = "DT";
    public const int DefaultOfflineGraceDays = 30;

    public static class DocPrefixes
    {
        public const string Sale = "VTE";
        public const string Invoice = "FAC";
        public const string Return = "AVO";
        public const string Purchase = "BR";
        public const string Order = "BC";
        public const string Session = "SES";
    }
}
