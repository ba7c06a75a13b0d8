/*
 * Checks a TEIF model and its XML before submission and reports the problems it finds. A null
 * model, empty XML or malformed XML stops at once with IsValid false. Otherwise every business
 * rule runs in turn and each failure adds a message, so one call can report several errors. The
 * rules cover seller and buyer identity, numbering and date, each line, and whether totals agree
 * within 0.05.
 */
using System;
using System.Linq;
using System.Xml;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{

    public class TeifValidationService : ITeifValidator
    {
        public TeifValidationResult ValidateTeif(TeifInvoiceModel model, string xmlContent)
        {
            var result = new TeifValidationResult();

            if (model == null)
            {
                result.IsValid = false;
                result.BusinessErrors.Add("Les données de la facture sont manquantes ou nulles.");
                return result;
            }

            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                result.IsValid = false;
                result.BusinessErrors.Add("Le document XML TEIF est vide.");
                return result;
            }

            // 1. Validité XML bien formé
            try
            {
                // The document is parsed only to prove it is well-formed; no schema is checked and
                // the parsed result is discarded.
                var doc = new XmlDocument();
                doc.LoadXml(xmlContent);
            }
            catch (Exception ex)
            {
                result.IsValid = false;
                result.BusinessErrors.Add("Le document XML TEIF généré contient des erreurs de syntaxe XML.");
                // The parser's message goes to TechnicalErrors, while BusinessErrors gets a
                // general sentence.
                result.TechnicalErrors.Add("XmlException: " + ex.Message);
                return result;
            }

            // 2. Validation Métier
            if (string.IsNullOrWhiteSpace(model.SellerTaxId))
            {
                result.BusinessErrors.Add("Le matricule fiscal de votre entreprise (émetteur) est obligatoire pour la facturation électronique.");
            }
            else if (model.SellerTaxId.Length < 8)
            {
                // Only the length is checked, at least 8 characters; the content is not.
                result.BusinessErrors.Add("Le matricule fiscal de l'émetteur est invalide (longueur minimale 8 caractères).");
            }

            if (string.IsNullOrWhiteSpace(model.SellerName))
            {
                result.BusinessErrors.Add("La raison sociale de l'émetteur est obligatoire.");
            }

            if (string.IsNullOrWhiteSpace(model.BuyerName))
            {
                result.BusinessErrors.Add("Le nom ou la raison sociale du client est obligatoire.");
            }

            // The threshold applies to TotalTtc including stamp, and exactly 3000 already requires
            // a buyer tax id.
            if (model.TotalTtc >= 3000m && string.IsNullOrWhiteSpace(model.BuyerTaxId))
            {
                result.BusinessErrors.Add("Pour une facture supérieure ou égale à 3 000 DT, le matricule fiscal ou CIN du client est légalement obligatoire.");
            }

            // 3. Numérotation & Dates
            if (string.IsNullOrWhiteSpace(model.InvoiceNumber))
            {
                result.BusinessErrors.Add("Le numéro de facture est obligatoire.");
            }

            // Rejects a default date and any date more than one day after the current UTC time, so
            // a small offset into tomorrow still passes.
            if (model.IssueDate == default || model.IssueDate > DateTime.UtcNow.AddDays(1))
            {
                result.BusinessErrors.Add("La date de facture ne peut pas être postérieure à la date du jour.");
            }

            // 4. Validation des lignes
            if (model.Lines == null || !model.Lines.Any())
            {
                result.BusinessErrors.Add("La facture doit comporter au moins une ligne d'article.");
            }
            else
            {
                // Each line is checked on its own, and messages cite LineNumber rather than the
                // list index.
                for (int i = 0; i < model.Lines.Count; i++)
                {
                    var line = model.Lines[i];
                    if (line.Quantity <= 0)
                        result.BusinessErrors.Add($"Ligne {line.LineNumber} : La quantité facturée doit être strictement positive.");
                    if (line.UnitPriceHt < 0)
                        result.BusinessErrors.Add($"Ligne {line.LineNumber} : Le prix unitaire HT ne peut pas être négatif.");
                    if (string.IsNullOrWhiteSpace(line.Description))
                        result.BusinessErrors.Add($"Ligne {line.LineNumber} : La désignation de l'article est obligatoire.");
                }
            }

            // 5. Cohérence des totaux et de la TVA
            decimal calcHt = model.Lines?.Sum(l => l.TotalLineHt) ?? 0m;
            // Tolerance is 0.05: lines summing to 18.000 pass against a TotalHt of 18.040 and fail
            // against 18.060. A null Lines list sums to 0.
            if (Math.Abs(calcHt - model.TotalHt) > 0.05m)
            {
                result.BusinessErrors.Add($"Incohérence des totaux HT : La somme des lignes ({calcHt:0.000} DT) diffère du sous-total déclaré ({model.TotalHt:0.000} DT).");
            }

            // Compares the breakdown sum with TotalTva, not with the VAT on the lines.
            decimal calcTva = model.TaxBreakdowns?.Sum(t => t.TaxAmount) ?? 0m;
            if (Math.Abs(calcTva - model.TotalTva) > 0.05m)
            {
                result.BusinessErrors.Add($"Incohérence de la TVA : La somme de la ventilation TVA ({calcTva:0.000} DT) diffère du montant total TVA déclaré ({model.TotalTva:0.000} DT).");
            }

            // The expected TTC adds stamp and FODEC and subtracts withholding: 18 + 3.42 + 1 + 0 -
            // 0 gives 22.420, so a declared 22.42 passes.
            decimal calcTtc = Math.Round(model.TotalHt + model.TotalTva + model.StampTaxAmount + model.FodecAmount - model.WithholdingTaxAmount, 3);
            if (Math.Abs(calcTtc - model.TotalTtc) > 0.05m)
            {
                result.BusinessErrors.Add($"Incohérence arithmétique TTC : Le total TTC calculé ({calcTtc:0.000} DT) ne correspond pas au total déclaré ({model.TotalTtc:0.000} DT).");
            }

            // The result is valid only when both error lists are empty.
            result.IsValid = !result.BusinessErrors.Any() && !result.TechnicalErrors.Any();
            return result;
        }
    }
}
