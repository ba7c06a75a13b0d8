using System;
using System.Reflection;

namespace BravoLia.Core
{
    /// <summary>
    /// Informations de version de l'application lues dynamiquement
    /// depuis l'assembly compilé.
    /// </summary>
    public static class AppVersionInfo
    {
        public const string AppName = "POSVEEP";
        public const string AppFullName = "POSVEEP — Commerce & Gestion de Caisse";
        public const string Publisher = "CyvaRia";
        public const string OfficialWebsite = "https://posveep.example";
        public const string OfficialLicenseServer = "https://caisse.cyvaria.example";

        /// <summary>
        /// Version lue dynamiquement depuis l'assembly .NET compilé (Ex: "2.3.0").
        /// </summary>
        public static string Version
        {
            get
            {
                return $"{_assemblyVersion.Major}.{_assemblyVersion.Minor}.{_assemblyVersion.Build}";
            }
        }

        /// <summary>
        /// Version complète d'assemblage incluant les révisions.
        /// </summary>
        public static string AssemblyVersionString => _assemblyVersion.ToString();

        /// <summary>
        /// Libellé d'affichage complet de l'application.
        /// </summary>
        public static string FullDisplayName => $"{AppName} v{Version} (Build {BuildDate})";

        private static readonly Version _assemblyVersion = typeof(AppVersionInfo).Assembly.GetName().Version ?? new Version(2, 6, 0, 0);

        /// <summary>
        /// Date du build formatée pour l'affichage console de suivi d'exécution.
        /// </summary>
        public static string BuildDate { get; } = "2026-09-15";

        /// <summary>
        /// Compare la version locale actuelle avec une version distante (V2.3.1, 2.4.0...).
        /// Si la version distante est plus récente, retourne > 0.
        /// Toutes les versions sont normalisées en Major.Minor.Build pour éviter toute exception de type Revision mismatch.
        /// </summary>
        public static int CompareToCurrentVersion(string? remoteVersionStr)
        {
            // A null or blank remote version counts as equal, so callers never see an update
            // offered for an empty value.
            if (string.IsNullOrWhiteSpace(remoteVersionStr))
                return 0;

            try
            {
                // A leading "v" or "V" is removed so that "V2.3.1" and "2.3.1" parse alike.
                // Version.TryParse needs at least two parts, so a bare "3" is not parsed and the
                // method returns 0.
                var cleanRemote = remoteVersionStr.Trim().TrimStart('v', 'V');
                if (System.Version.TryParse(cleanRemote, out var remote))
                {
                    // On normalise en Major.Minor.Build (on ignore la Revision 4ème champ)
                    var localNormalized = new Version(_assemblyVersion.Major, _assemblyVersion.Minor, Math.Max(0, _assemblyVersion.Build));
                    // Build is -1 when the parsed string has only two parts. Math.Max turns that
                    // into 0, so "2.4" compares the same as "2.4.0".
                    var remoteNormalized = new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build));

                    // The result is positive when the remote version is newer, negative when it is
                    // older, and 0 when they are equal. For example, a remote "2.4.0" against a
                    // local 2.3.0 gives a value above 0.
                    return remoteNormalized.CompareTo(localNormalized);
                }
            }
            catch
            {
                // Fallback de sécurité
            }

            // Both an unparseable remote string and any exception end here as 0, meaning "not
            // newer".
            return 0;
        }

        /// <summary>
        /// Vérifie si la version v1 est STRICTEMENT supérieure à la version v2.
        /// Si les versions sont identiques ou si v1 est plus ancienne, retourne false.
        /// </summary>
        public static bool IsNewerThan(string? v1, string? v2)
        {
            // A missing v1 can never be newer. A missing v2 with a present v1 counts as newer,
            // even when v1 later turns out not to parse.
            if (string.IsNullOrWhiteSpace(v1))
                return false;
            if (string.IsNullOrWhiteSpace(v2))
                return true;

            try
            {
                var c1 = v1.Trim().TrimStart('v', 'V');
                var c2 = v2.Trim().TrimStart('v', 'V');

                // When either side fails to parse, the method returns false instead of guessing.
                if (System.Version.TryParse(c1, out var ver1) && System.Version.TryParse(c2, out var ver2))
                {
                    var normalized1 = new Version(ver1.Major, ver1.Minor, Math.Max(0, ver1.Build));
                    var normalized2 = new Version(ver2.Major, ver2.Minor, Math.Max(0, ver2.Build));
                    // The comparison is strict, so "2.3" against "2.3.0" gives false after both
                    // are normalised to 2.3.0.
                    return normalized1 > normalized2;
                }
            }
            catch
            {
                // Fallback de sécurité
            }

            return false;
        }
    }
}
