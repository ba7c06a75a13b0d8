using System;

namespace BravoLia.Core.Services
{
    /// <summary>
    /// Moteur de validation de la machine d'état des retenues à la source.
    /// </summary>
    public static class WithholdingTaxStateMachine
    {
        /// <summary>
        /// Vérifie si une transition de statut fiscal est autorisée selon le cycle de vie.
        /// </summary>
        public static bool CanTransition(string currentStatus, string targetStatus)
        {
            // Staying in the same status is always allowed, including DECLARED and CANCELLED.
            if (string.Equals(currentStatus, targetStatus, StringComparison.OrdinalIgnoreCase)) return true;

            // Une retenue déclarée est scellée et ne peut plus être modifiée
            if (string.Equals(currentStatus, "DECLARED", StringComparison.OrdinalIgnoreCase))
                return false;

            // Une retenue annulée ne peut revenir à aucun état intermédiaire
            if (string.Equals(currentStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                return false;

            // The two sealed statuses were already handled by the case-insensitive checks above. A
            // null current status is treated as DRAFT from here on, while a null target never
            // matches any status below.
            var current = (currentStatus ?? "DRAFT").ToUpperInvariant();
            var target = (targetStatus ?? "").ToUpperInvariant();

            if (current == "DRAFT")
            {
                // DRAFT may jump directly to VALIDATED without going through CALCULATED.
                return target == "CALCULATED" || target == "VALIDATED" || target == "CANCELLED";
            }

            if (current == "CALCULATED")
            {
                // CALCULATED may go back to DRAFT. It is the only backward move allowed.
                return target == "VALIDATED" || target == "DRAFT" || target == "CANCELLED";
            }

            if (current == "VALIDATED")
            {
                // After validation, the only moves are into payment, declaration or cancellation.
                return target == "PARTIALLY_PAID" || target == "PAID" || target == "DECLARED" || target == "CANCELLED";
            }

            if (current == "PARTIALLY_PAID")
            {
                // A partial payment can no longer be cancelled.
                return target == "PAID" || target == "DECLARED";
            }

            if (current == "PAID")
            {
                return target == "DECLARED";
            }

            // Any status not listed above, such as an unknown code, allows no transition out of
            // it.
            return false;
        }

        /// <summary>
        /// Vérifie si une retenue à la source peut être modifiée (Brouillon ou Calculée).
        /// </summary>
        public static bool IsEditable(string status)
        {
            // Null counts as DRAFT and is therefore editable. Matching ignores case.
            var current = (status ?? "DRAFT").ToUpperInvariant();
            return current == "DRAFT" || current == "CALCULATED";
        }
    }
}
