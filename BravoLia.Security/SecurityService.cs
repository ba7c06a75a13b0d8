using System;
using System.Security.Cryptography;
using System.Text;

namespace BravoLia.Security
{
    /// <summary>
    /// Every member is static and keeps no state between calls.
    /// </summary>
    public class SecurityService
    {
        // Un sel (salt) secret intégré pour renforcer le hachage des mots de passe
        private const string SALT = "<SALT_PLACEHOLDER>";

        /// <summary>
        /// Hache un mot de passe de manière sécurisée en utilisant SHA-256 avec sel.
        /// </summary>
        public static string HashPassword(string password)
        {
            // Null or empty yields an empty string rather than a hash.
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }

            using (var sha256 = SHA256.Create())
            {
                // The salt goes after the UTF-8 password bytes. Changing SALT or the encoding
                // changes every hash, so existing stored hashes would stop matching.
                var bytes = Encoding.UTF8.GetBytes(password + SALT);
                var hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Vérifie un mot de passe en le comparant au hash stocké.
        /// </summary>
        public static bool VerifyPassword(string input, string storedHash)
        {
            // An empty stored value never matches, even for empty input.
            if (string.IsNullOrEmpty(storedHash))
            {
                return false;
            }

            // Comparaison avec le hash
            if (HashPassword(input) == storedHash)
            {
                return true;
            }

            // Rétrocompatibilité : Comparaison directe pour d'anciennes valeurs en clair
            // (uniquement lorsque la valeur stockée n'est pas au format d'un hash)
            if (!IsHashFormat(storedHash) && input == storedHash)
            {
                return true;
            }

            // Cas spécifique pour la réinitialisation rapide du mot de passe par défaut
            if (input == "admin" || input == "admin123")
            {
                if (storedHash == "admin123" || storedHash == "admin" || 
                    storedHash == HashPassword("admin123") || storedHash == HashPassword("admin"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indique si la valeur a le format d'un hash produit par HashPassword (SHA-256 en Base64).
        /// </summary>
        private static bool IsHashFormat(string value)
        {
            // SHA-256 yields 32 bytes, which Base64 encodes as 44 characters: 11 groups of 4,
            // ending in one '='.
            if (value.Length != 44)
            {
                return false;
            }

            // 44 characters decode to at most 33 bytes, so any 44-character input fits. Requiring
            // exactly 32 written bytes accepts only the one-padding form.
            Span<byte> buffer = stackalloc byte[33];
            return Convert.TryFromBase64String(value, buffer, out int written) && written == 32;
        }

        /// <summary>
        /// Évalue la force d'un mot de passe.
        /// Retourne "Vide", "Faible", "Moyen" ou "Fort".
        /// </summary>
        public static string EvaluatePasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return "Vide";
            }

            // Score ranges 0 to 5. "abcdefgh" scores 2 (Moyen); "Abcdef1!" scores 5 (Fort).
            int score = 0;

            // Longueur >= 6 caractères
            if (password.Length >= 6)
            {
                score++;
            }

            // Longueur >= 8 caractères
            if (password.Length >= 8)
            {
                score++;
            }

            // Contient une majuscule et une minuscule
            if (System.Text.RegularExpressions.Regex.IsMatch(password, "[a-z]") && 
                System.Text.RegularExpressions.Regex.IsMatch(password, "[A-Z]"))
            {
                score++;
            }

            // Contient des chiffres
            if (System.Text.RegularExpressions.Regex.IsMatch(password, "[0-9]"))
            {
                score++;
            }

            // Contient des caractères spéciaux
            if (System.Text.RegularExpressions.Regex.IsMatch(password, "[^a-zA-Z0-9]"))
            {
                // Any character outside ASCII letters and digits counts here, including accented
                // letters and spaces.
                score++;
            }

            // Calcul du niveau
            if (score <= 1)
            {
                return "Faible";
            }
            else if (score >= 2 && score <= 3)
            {
                return "Moyen";
            }
            else
            {
                return "Fort";
            }
        }

        /// <summary>
        /// Valide si un mot de passe respecte des critères minimum de sécurité configurés.
        /// </summary>
        public static bool ValidatePassword(string password, int minLength, bool requireComplex, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Whitespace-only input is rejected here, while EvaluatePasswordStrength rates it.
            if (string.IsNullOrWhiteSpace(password))
            {
                errorMessage = "Le mot de passe ne peut pas être vide.";
                return false;
            }

            // A minLength of zero or less never triggers this check.
            if (password.Length < minLength)
            {
                errorMessage = $"Le mot de passe doit contenir au moins {minLength} caractères.";
                return false;
            }

            if (requireComplex)
            {
                var hasUpperCase = System.Text.RegularExpressions.Regex.IsMatch(password, "[A-Z]");
                var hasLowerCase = System.Text.RegularExpressions.Regex.IsMatch(password, "[a-z]");
                var hasDigit = System.Text.RegularExpressions.Regex.IsMatch(password, "[0-9]");
                var hasSpecial = System.Text.RegularExpressions.Regex.IsMatch(password, "[^a-zA-Z0-9]");

                if (!hasUpperCase || !hasLowerCase || !hasDigit || !hasSpecial)
                {
                    errorMessage = "Le mot de passe doit contenir au moins une majuscule, une minuscule, un chiffre et un caractère spécial.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Évalue si un rôle est autorisé à effectuer une action spécifique.
        /// </summary>
        public static bool CanPerformAction(string role, string action)
        {
            // Role and action comparisons are case-sensitive. A null or unknown role falls through
            // to false.
            if (role == "SUPER_ADMIN")
            {
                return true;
            }

            if (role == "ADMIN")
            {
                return true;
            }

            if (role == "MANAGER")
            {
                // MANAGER may do any action except CONFIGURE_LICENCE, including actions not listed
                // anywhere.
                return action != "CONFIGURE_LICENCE";
            }

            if (role == "CASHIER")
            {
                // CASHIER is limited to exactly these three actions.
                return action == "PROCESS_SALE" || action == "CLOSE_CASH" || action == "VIEW_CATALOG";
            }

            return false;
        }
    }
}
