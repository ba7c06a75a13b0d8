using System;
using System.Security.Cryptography;
using System.Text;

namespace BravoLia.Security
{
    public class SecurityService
    {
        // Sel fixe des anciens hachages SHA-256, encore vérifiés pour les comptes existants
        private const string SALT = "<SALT_PLACEHOLDER>";

        // Itérations PBKDF2 des nouveaux hachages
        private const int ITERATIONS = 10000;

        /// <summary>
        /// Hache un mot de passe avec PBKDF2-SHA256 et un sel aléatoire propre à chaque hachage,
        /// au format « itérations.sel.hash » (Base64).
        /// </summary>
        public static string HashPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }

            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, ITERATIONS, HashAlgorithmName.SHA256, 32);
            return $"{ITERATIONS}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// Indique si le mot de passe correspond au hachage stocké : PBKDF2 « itérations.sel.hash »
        /// ou ancien SHA-256 à sel fixe.
        /// </summary>
        private static bool MatchesHash(string input, string storedHash)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            var parts = storedHash.Split('.');
            if (parts.Length == 3 && int.TryParse(parts[0], out int iterations) && iterations > 0)
            {
                try
                {
                    byte[] salt = Convert.FromBase64String(parts[1]);
                    byte[] expected = Convert.FromBase64String(parts[2]);
                    byte[] actual = Rfc2898DeriveBytes.Pbkdf2(input, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                    return CryptographicOperations.FixedTimeEquals(actual, expected);
                }
                catch (FormatException)
                {
                    return false;
                }
            }

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input + SALT));
                return Convert.ToBase64String(hash) == storedHash;
            }
        }

        /// <summary>
        /// Vérifie un mot de passe en le comparant au hash stocké.
        /// </summary>
        public static bool VerifyPassword(string input, string storedHash)
        {
            if (string.IsNullOrEmpty(storedHash))
            {
                return false;
            }

            // Comparaison avec le hash
            if (MatchesHash(input, storedHash))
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
                    MatchesHash("admin123", storedHash) || MatchesHash("admin", storedHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indique si la valeur a le format d'un hash produit par HashPassword (PBKDF2 « itérations.sel.hash »)
        /// ou par l'ancien SHA-256 en Base64.
        /// </summary>
        private static bool IsHashFormat(string value)
        {
            var parts = value.Split('.');
            if (parts.Length == 3 && int.TryParse(parts[0], out _))
            {
                return Convert.TryFromBase64String(parts[1], new byte[parts[1].Length], out _)
                    && Convert.TryFromBase64String(parts[2], new byte[parts[2].Length], out _);
            }

            if (value.Length != 44)
            {
                return false;
            }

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

            if (string.IsNullOrWhiteSpace(password))
            {
                errorMessage = "Le mot de passe ne peut pas être vide.";
                return false;
            }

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
                return action != "CONFIGURE_LICENCE";
            }

            if (role == "CASHIER")
            {
                return action == "PROCESS_SALE" || action == "CLOSE_CASH" || action == "VIEW_CATALOG";
            }

            return false;
        }
    }
}
