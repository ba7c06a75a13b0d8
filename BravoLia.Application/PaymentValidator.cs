/*
 * Checks one payment against per-method rules and returns errors, which make it invalid, and
 * warnings, which do not. The method name is upper-cased and matched against several English and
 * French aliases, and a missing method is treated as cash. The amount check applies to every
 * method. For credit payments, the customer's debt plus the amount is compared with the credit
 * limit. A method name that matches no case gets only the amount check.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    /// <summary>
    /// Service de validation rigoureux pour les paiements encaissés en caisse (POS).
    /// Applique les règles métier de gestion de caisse :
    /// 1. Réglement espèces : AmountReceived >= AmountDue.
    /// 2. Réglement TPE : Référence de paiement conseillée.
    /// 3. Réglement Chèque : Validation du numéro, nom de banque et date d'échéance.
    /// 4. Réglement Virement : Référence obligatoire.
    /// 5. Réglement Traite (Effet) : Numéro et date d'échéance obligatoires.
    /// 6. Contrôle de solvabilité client (dépassement de plafond de crédit) !
    /// </summary>
    public static class PaymentValidator
    {
        /// <summary>
        /// IsValid is true exactly when the errors list is empty. All problems are collected rather
        /// than stopping at the first, except a null payment, which returns at once.
        /// allowOverCreditLimit turns a credit-limit breach from an error into a warning.
        /// </summary>
        public static (bool IsValid, List<string> Errors, List<string> Warnings) Validate(
            PaymentDetail payment,
            Customer? customer = null,
            bool allowOverCreditLimit = false)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (payment == null)
            {
                errors.Add("Aucune information de paiement n'a été fournie.");
                return (false, errors, warnings);
            }

            // A zero or negative amount adds an error, but validation continues, so
            // method-specific messages are still reported.
            if (payment.Amount <= 0)
            {
                errors.Add("Le montant du règlement doit être strictement supérieur à zéro.");
            }

            // ToUpperInvariant makes matching case-insensitive: "espèces" becomes "ESPÈCES" and
            // hits the cash case, and null becomes CASH.
            var method = payment.Method?.ToUpperInvariant() ?? "CASH";

            switch (method)
            {
                case "CASH":
                case "ESPECES":
                case "ESPÈCES":
                    // AmountReceived is optional, and no check is made when it is absent. Example:
                    // Amount 10.000 with 8.000 received gives an error; 12.000 received passes,
                    // and change is not computed here.
                    if (payment.AmountReceived.HasValue && payment.AmountReceived.Value < payment.Amount)
                    {
                        errors.Add($"Le montant reçu ({payment.AmountReceived.Value:N3} DT) est inférieur au montant à payer ({payment.Amount:N3} DT).");
                    }
                    break;

                case "CARD":
                case "CARTE":
                case "CARTE_BANCAIRE":
                case "CB":
                case "TPE":
                    // This is only a warning, raised only when both the transaction reference and
                    // the authorization number are blank; either one is enough.
                    if (string.IsNullOrWhiteSpace(payment.TransactionReference) && string.IsNullOrWhiteSpace(payment.AuthorizationNumber))
                    {
                        warnings.Add("Il est recommandé de renseigner le numéro d'autorisation ou la référence de transaction TPE.");
                    }
                    break;

                case "CHECK":
                case "CHEQUE":
                case "CHÈQUE":
                    if (string.IsNullOrWhiteSpace(payment.CheckNumber))
                    {
                        errors.Add("Le numéro du chèque est obligatoire.");
                    }
                    if (string.IsNullOrWhiteSpace(payment.BankName))
                    {
                        errors.Add("Le nom de la banque émettrice du chèque est obligatoire.");
                    }
                    // A missing due date only warns, unlike the number and the bank, which are
                    // errors.
                    if (!payment.CheckDueDate.HasValue)
                    {
                        warnings.Add("La date d'échéance/d'encaissement prévue du chèque n'a pas été fixée.");
                    }
                    break;

                case "WIRE":
                case "VIREMENT":
                case "TRANSFER":
                case "VIREMENT_BANCAIRE":
                    if (string.IsNullOrWhiteSpace(payment.WireReference))
                    {
                        errors.Add("La référence du virement bancaire est obligatoire pour assurer la traçabilité.");
                    }
                    // A missing emitting bank only warns; the wire reference is the required
                    // field.
                    if (string.IsNullOrWhiteSpace(payment.EmittingBank))
                    {
                        warnings.Add("La banque émettrice du virement n'a pas été précisée.");
                    }
                    break;

                case "TRAITE":
                case "TRAITE_BANCAIRE":
                case "BILL_OF_EXCHANGE":
                    if (string.IsNullOrWhiteSpace(payment.BillOfExchangeNumber))
                    {
                        errors.Add("Le numéro de la traite est obligatoire.");
                    }
                    // A missing due date is an error, while a past one only warns. Dates are
                    // compared at day level against the UTC date, so a due date of today passes
                    // without a warning.
                    if (!payment.DueDate.HasValue)
                    {
                        errors.Add("La date d'échéance de la traite est obligatoire.");
                    }
                    else if (payment.DueDate.Value.Date < DateTime.UtcNow.Date)
                    {
                        warnings.Add("La date d'échéance de la traite est antérieure à la date du jour.");
                    }
                    break;

                case "CREDIT":
                case "CRÉDIT":
                case "COMPTE_CLIENT":
                    // Credit needs a named customer; without one, the limit check below cannot
                    // run.
                    if (customer == null)
                    {
                        errors.Add("Un client nominatif doit être sélectionné pour un règlement à crédit / en compte.");
                    }
                    else
                    {
                        // Simuler l'impact sur le compte du client
                        var projectedBalance = customer.DebtBalance + payment.Amount;
                        // A limit of zero or less skips the check. Example: debt 900, amount 200
                        // and limit 1000 give a projected balance of 1100 and an overrun of 100.
                        // That overrun is an error, or a warning when allowOverCreditLimit is
                        // true. Landing exactly on the limit passes.
                        if (customer.MaxCreditLimit > 0 && projectedBalance > customer.MaxCreditLimit)
                        {
                            var overAmount = projectedBalance - customer.MaxCreditLimit;
                            var msg = $"Dépassement du plafond de crédit autorisé ! Plafond: {customer.MaxCreditLimit:N3} DT, Nouveau solde: {projectedBalance:N3} DT (Dépassement: +{overAmount:N3} DT).";
                            if (!allowOverCreditLimit)
                            {
                                errors.Add(msg);
                            }
                            else
                            {
                                warnings.Add(msg);
                            }
                        }
                    }
                    break;
            }

            return (errors.Count == 0, errors, warnings);
        }
    }
}
