/*
 * Builds the company identity used on generated documents from the current tenant's settings
 * record, and fills the company settings form from that same record. Any field the tenant leaves
 * out is filled from built-in defaults. The logo is read from a PNG in a Resources folder and kept
 * as Base64 in a static cache. GetCurrentCompanyDocumentSettings reads the tenant through
 * _settingsService and _tenantId, merges the address parts and splits the bank details. It falls
 * back to a fixed profile when no named tenant exists or when any step throws. LoadCompanySettings
 * copies the raw tenant fields into the text boxes, with a default only for currency.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Printing;
using System.Text.Json;
using System.Net.Sockets;
using System.IO;
using Microsoft.Data.Sqlite;
using QRCoder;

using BravoLia.Core.Models;
using BravoLia.Core.Services;
using DrawingPoint = System.Drawing.Point;
using DrawingColor = System.Drawing.Color;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the logo as Base64 so it can be embedded in documents. A non-empty cached value
        /// short-circuits the disk lookup. Only a successful read is cached, so when neither file
        /// exists every call probes the disk again and returns an empty string.
        /// </summary>
        public static string GetOfficialLogoBase64()
        {
            if (!string.IsNullOrEmpty(_cachedOfficialLogoBase64))
                return _cachedOfficialLogoBase64;
            
            // Any I/O or permission failure is swallowed and gives the same empty result, so
            // callers must treat an empty logo as "no logo" rather than as an error.
            try
            {
                string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
                // The first location tried is the Resources folder next to the running
                // executable's base directory.
                string officialPath = System.IO.Path.Combine(baseDir, "Resources", "cylafen_logo_official.png");
                if (System.IO.File.Exists(officialPath))
                {
                    _cachedOfficialLogoBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(officialPath));
                    return _cachedOfficialLogoBase64;
                }
                // Dev folder fallback
                string devPath = System.IO.Path.Combine(baseDir, "..", "..", "..", "Resources", "cylafen_logo_official.png");
                // The second location climbs three directory levels above the base directory,
                // which reaches a project-level Resources folder when the app runs from a build
                // output folder.
                if (System.IO.File.Exists(devPath))
                {
                    _cachedOfficialLogoBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(devPath));
                    return _cachedOfficialLogoBase64;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Maps the tenant record into CompanyDocumentSettings. A tenant whose Name is blank is
        /// handled like a missing tenant and gets the fixed profile, and so does a null
        /// _settingsService through the null-conditional call. An exception from the service or the
        /// logo lookup reaches the final return, which differs from the no-tenant profile only in
        /// BankName and in calling the logo lookup a second time.
        /// </summary>
        public CompanyDocumentSettings GetCurrentCompanyDocumentSettings()
        {
            try
            {
                var tenant = _settingsService?.GetTenant(_tenantId);
                // The logo is fetched before the tenant check so that both the tenant branch and
                // the fixed profile use the same value.
                string officialLogoBase64 = GetOfficialLogoBase64();

                if (tenant != null && !string.IsNullOrWhiteSpace(tenant.Name))
                {
                    // Compose full address: Address + City + PostalCode + Country
                    string fullAddress = tenant.Address ?? "";
                    // A null PostalCode or City concatenates as empty, and Trim removes the
                    // leftover space. For example, PostalCode "1000" with a null City gives
                    // "1000".
                    string loc = (tenant.PostalCode + " " + tenant.City).Trim();
                    // The Contains check stops a location that already appears inside Address from
                    // being added twice. "12 Rue X, 1000 Tunis" with loc "1000 Tunis" stays as it
                    // is, while "12 Rue X" becomes "12 Rue X, 1000 Tunis".
                    if (!string.IsNullOrWhiteSpace(loc) && !fullAddress.Contains(loc))
                    {
                        fullAddress = string.IsNullOrWhiteSpace(fullAddress) ? loc : fullAddress + ", " + loc;
                    }
                    // Country follows the same duplicate check, so the result reads Address, then
                    // postal code and city, then country.
                    if (!string.IsNullOrWhiteSpace(tenant.Country) && !fullAddress.Contains(tenant.Country))
                    {
                        fullAddress = string.IsNullOrWhiteSpace(fullAddress) ? tenant.Country : fullAddress + ", " + tenant.Country;
                    }

                    // Parse bank details (e.g. "BIAT - 0800 1234 5678 9012 3456" or "BIAT | 0800...")
                    string bankName = "Banque";
                    // When BankDetails has neither separator, the whole string is kept as the
                    // account number and the bank name stays the generic default label.
                    string bankRib = tenant.BankDetails ?? "";
                    
                    if (bankRib.Contains(" - "))
                    {
                        // RemoveEmptyEntries drops blank pieces. "Bank A - 0800 1234" gives the
                        // name "Bank A" and the account "0800 1234". Anything after a second " - "
                        // is ignored, because only the first two parts are read.
                        string[] parts = bankRib.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                        // Text such as " - 0800" leaves a single part after removing empties, so
                        // the split is skipped and the raw text, separator included, stays as the
                        // account.
                        if (parts.Length >= 2)
                        {
                            bankName = parts[0].Trim();
                            bankRib = parts[1].Trim();
                        }
                    }
                    else if (bankRib.Contains(" | "))
                    {
                        // The pipe separator is tried only when no " - " is present, and it
                        // follows the same two-part rule.
                        string[] parts = bankRib.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            bankName = parts[0].Trim();
                            bankRib = parts[1].Trim();
                        }
                    }

                    // Name, TradeName, Address, Currency, terms and footer fall back when blank.
                    // Phone, Email, Website, TaxNumber and TradeRegister use ??, so they fall back
                    // only when null, and an empty string from the tenant stays empty. The
                    // CompanyName fallback cannot trigger here because Name was already checked.
                    // LegalNotice is always the fixed text.
                    return new CompanyDocumentSettings
                    {
                        CompanyName = string.IsNullOrWhiteSpace(tenant.Name) ? "CYLAFEN ENTERPRISE" : tenant.Name,
                        TradeName = string.IsNullOrWhiteSpace(tenant.TradeName) ? tenant.Name : tenant.TradeName,
                        Address = string.IsNullOrWhiteSpace(fullAddress) ? "Tunis, Tunisie" : fullAddress,
                        Phone = tenant.Phone ?? "+216 71 000 000",
                        Email = tenant.Email ?? "contact@boutique.example",
                        Website = tenant.Website ?? "www.boutique.example",
                        TaxNumber = tenant.TaxNumber ?? "0000000/A/M/000",
                        TradeRegister = tenant.LegalId ?? "B000000000",
                        BankName = bankName,
                        BankRib = bankRib,
                        Currency = string.IsNullOrWhiteSpace(tenant.Currency) ? "DT" : tenant.Currency,
                        LogoBase64 = officialLogoBase64,
                        DefaultPaymentTerms = string.IsNullOrWhiteSpace(tenant.GeneralTerms) 
                            ? "Paiement à échéance par Chèque ou Virement Bancaire" 
                            : tenant.GeneralTerms,
                        FooterText = string.IsNullOrWhiteSpace(tenant.DocumentFooter) 
                            ? "CYLAFEN 2.0 — Solution Omnicanale de Caisse, Logistique & Gestion Commerciale" 
                            : tenant.DocumentFooter,
                        LegalNotice = "En cas de retard de paiement, une pénalité au taux légal sera appliquée. Aucun escompte pour paiement anticipé."
                    };
                }
                
                // Fallback dynamic profile if not initialized in settings
                return new CompanyDocumentSettings
                {
                    CompanyName = "CYLAFEN RETAIL & FLEET GROUP",
                    TradeName = "CYLAFEN 2.0",
                    TaxNumber = "0000000/A/M/000",
                    TradeRegister = "B000000000",
                    Phone = "+216 71 000 000 / 98 000 000",
                    Email = "contact@boutique.example",
                    Website = "www.boutique.example",
                    Address = "Avenue Exemple, 1000 Tunis, Tunisie",
                    BankName = "BIAT / UIB",
                    BankRib = "0800 1234 5678 9012 3456",
                    Currency = "DT",
                    LogoBase64 = officialLogoBase64,
                    FooterText = "CYLAFEN 2.0 — Solution Omnicanale de Caisse, Logistique & Gestion Commerciale"
                };
            }
            catch { }
            
            // Reached only when something inside the try block threw.
            return new CompanyDocumentSettings
            {
                CompanyName = "CYLAFEN RETAIL & FLEET GROUP",
                TradeName = "CYLAFEN 2.0",
                TaxNumber = "0000000/A/M/000",
                TradeRegister = "B000000000",
                Phone = "+216 71 000 000 / 98 000 000",
                Email = "contact@boutique.example",
                Website = "www.boutique.example",
                Address = "Avenue Exemple, 1000 Tunis, Tunisie",
                BankName = "BIAT",
                BankRib = "0800 1234 5678 9012 3456",
                Currency = "DT",
                LogoBase64 = GetOfficialLogoBase64(),
                FooterText = "CYLAFEN 2.0 — Solution Omnicanale de Caisse, Logistique & Gestion Commerciale"
            };
        }

        /// <summary>
        /// Shows raw tenant values without the document defaults, so blank fields stay blank for
        /// editing. When no tenant is found, nothing is touched and the boxes keep whatever they
        /// held before. The service call has no null guard here.
        /// </summary>
        private void LoadCompanySettings()
        {
            var tenant = _settingsService.GetTenant(_tenantId);
            if (tenant != null)
            {
                TxtCompName.Text = tenant.Name;
                TxtCompTradeName.Text = tenant.TradeName;
                TxtCompTaxNumber.Text = tenant.TaxNumber;
                TxtCompLegalId.Text = tenant.LegalId;
                TxtCompAddress.Text = tenant.Address;
                TxtCompCity.Text = tenant.City;
                TxtCompPostalCode.Text = tenant.PostalCode;
                TxtCompPhone.Text = tenant.Phone;
                TxtCompEmail.Text = tenant.Email;
                TxtCompWebsite.Text = tenant.Website;
                if (CboCompCurrency != null)
                {
                    // The currency box is never left blank: "DT" is shown when the tenant has no
                    // currency.
                    CboCompCurrency.Text = string.IsNullOrWhiteSpace(tenant.Currency) ? "DT" : tenant.Currency;
                }
                TxtCompTimezone.Text = tenant.Timezone;
                TxtCompDateFormat.Text = tenant.DateFormat;
                TxtCompBankDetails.Text = tenant.BankDetails;
                TxtCompGeneralTerms.Text = tenant.GeneralTerms;
                TxtCompDocumentFooter.Text = tenant.DocumentFooter;
            }
        }
    }
}
