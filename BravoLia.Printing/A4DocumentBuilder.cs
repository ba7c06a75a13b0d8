/*
 * Builds complete, self-contained printable A4 HTML pages as strings for four kinds of paper:
 * commercial documents, withholding tax certificates, vehicle pre-departure checklists and
 * transport mission orders. Each public builder appends a head with inline print CSS, then the
 * body sections in a fixed top-to-bottom order, into one StringBuilder and returns the text. A
 * static sector profile set through SetActiveSector is shared by all callers of the commercial,
 * vehicle and mission builders, which use it for theme colors when no sector argument is passed.
 * The certificate builder ignores it. Private helpers escape free text, split the tax identifier
 * and ID card number into per-character boxes, and write checklist rows.
 */
using System.Linq;

namespace BravoLia.Printing;

public static class A4DocumentBuilder
{
    // Escapes only the characters that HTML markup gives a meaning to, so accented text stays as typed.
    private static string HtmlText(string? text) => (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    // Profil métier actif, utilisé quand aucun secteur n'est fourni. null = comportement par défaut.
    private static BravoLia.Core.Models.BusinessSectorDefinition? _activeSector = null;
    /// <summary>
    /// Stores the profile in a static field, so it applies process-wide to every later build call
    /// that passes no sector of its own, and each call replaces the previous value. The parameter
    /// is non-nullable, so this method is not the way to return to the unsectored default.
    /// </summary>
    public static void SetActiveSector(BravoLia.Core.Models.BusinessSectorDefinition sector)
    {
        _activeSector = sector;
    }
    /// <summary>
    /// Returns the profile from the most recent SetActiveSector call, or null if it has never been
    /// called.
    /// </summary>
    public static BravoLia.Core.Models.BusinessSectorDefinition? GetActiveSector()
    {
        return _activeSector;
    }

    /// <summary>
    /// Construit le rapport HTML imprimable pour un document commercial (A4).
    /// </summary>
    public static string BuildHtml(BravoLia.Core.Models.UnifiedDocument doc, BravoLia.Core.Models.BusinessSectorDefinition? sector = null)
    {
        // Sector precedence is: explicit argument first, then the shared active profile. When both
        // are null, no sector badge or ribbon is printed and both colors come from the company
        // settings or the literal fallbacks.
        var actualSector = sector ?? _activeSector;
        var sb = new System.Text.StringBuilder();

        // Couleurs thème sectoriel ou par défaut du document
        string primaryColor = string.IsNullOrWhiteSpace(actualSector?.ThemeColorHex) ? (doc.Company?.PrimaryColor ?? "#1E293B") : actualSector.ThemeColorHex;
        // Same fallback chain for the accent color. The vehicle and mission builders use a
        // different literal default for the accent.
        string accentColor = string.IsNullOrWhiteSpace(actualSector?.BadgeColor) ? (doc.Company?.AccentColor ?? "#047857") : actualSector.BadgeColor;

        // A default-constructed settings object stands in when the document carries none, so every
        // later section can read company fields without null checks. The two colors above are
        // taken from doc.Company directly and do not see this substitute.
        var company = doc.Company ?? new BravoLia.Core.Models.CompanyDocumentSettings();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"fr\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"UTF-8\">");
        // Title and number are inserted into the markup as they are, without passing through
        // HtmlText.
        sb.AppendLine($"  <title>{doc.DocumentTitle} - {doc.DocumentNumber}</title>");
        sb.AppendLine("  <style>");
        // The @page rule fixes the paper size and margins for the browser's print dialog.
        // print-color-adjust: exact asks the browser to keep background fills, such as table
        // headers and badges, when printing instead of dropping them.
        sb.AppendLine("    @page { size: A4; margin: 12mm 15mm 15mm 15mm; }");
        sb.AppendLine("    @media print { body { -webkit-print-color-adjust: exact; print-color-adjust: exact; } .no-print { display: none !important; } }");
        sb.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; }");
        sb.AppendLine("    body { font-family: 'Segoe UI', Arial, Helvetica, sans-serif; font-size: 11.5px; color: #1E293B; background: #FFF; line-height: 1.4; }");
        sb.AppendLine("    .container { width: 100%; max-width: 800px; margin: 0 auto; }");
        sb.AppendLine("    .header-table { width: 100%; margin-bottom: 16px; border-bottom: 2px solid #E2E8F0; padding-bottom: 14px; }");
        sb.AppendLine("    .header-table td { vertical-align: top; }");
        // Theme colors are concatenated straight into the CSS rules, so a value must be a valid
        // CSS color. Otherwise the browser drops that declaration and the element keeps its
        // inherited color.
        sb.AppendLine("    .company-logo { font-size: 20px; font-weight: bold; color: " + primaryColor + "; letter-spacing: -0.5px; }");
        sb.AppendLine("    .company-sub { font-size: 10px; color: #64748B; margin-top: 2px; }");
        sb.AppendLine("    .company-details { font-size: 10px; color: #334155; margin-top: 6px; line-height: 1.35; }");
        sb.AppendLine("    .doc-meta { text-align: right; }");
        sb.AppendLine("    .doc-title { font-size: 20px; font-weight: 800; color: " + primaryColor + "; text-transform: uppercase; letter-spacing: 0.5px; }");
        sb.AppendLine("    .doc-number { font-size: 14px; font-weight: bold; color: " + accentColor + "; margin-top: 2px; }");
        sb.AppendLine("    .status-badge { display: inline-block; padding: 3px 10px; font-size: 10px; font-weight: bold; border-radius: 4px; background: #F1F5F9; color: #334155; margin-top: 5px; border: 1px solid #CBD5E1; }");
        sb.AppendLine("    .parties-table { width: 100%; margin-bottom: 14px; }");
        sb.AppendLine("    .party-box { width: 48%; border: 1px solid #E2E8F0; border-radius: 6px; padding: 10px 12px; background: #F8FAFC; vertical-align: top; }");
        sb.AppendLine("    .party-title { font-size: 10px; font-weight: bold; text-transform: uppercase; color: #64748B; margin-bottom: 4px; border-bottom: 1px solid #E2E8F0; padding-bottom: 3px; }");
        sb.AppendLine("    .party-name { font-size: 13px; font-weight: bold; color: #0F172A; }");
        sb.AppendLine("    .party-info { font-size: 10.5px; color: #334155; margin-top: 2px; line-height: 1.35; }");
        sb.AppendLine("    .meta-box { width: 100%; border: 1px solid #E2E8F0; border-radius: 6px; padding: 8px 12px; background: #F8FAFC; margin-bottom: 14px; font-size: 10.5px; }");
        sb.AppendLine("    .linked-badge { display: inline-block; background: #EFF6FF; color: #1D4ED8; border: 1px solid #BFDBFE; padding: 2px 7px; border-radius: 4px; font-weight: 600; font-size: 10px; margin-right: 6px; }");
        sb.AppendLine("    .lines-table { width: 100%; border-collapse: collapse; margin-bottom: 14px; }");
        // Column header cells of the lines table take both fill and border from the primary color,
        // so the header band follows the sector theme.
        sb.AppendLine("    .lines-table th { background: " + primaryColor + "; color: #FFFFFF; font-size: 10.5px; font-weight: 600; text-align: left; padding: 7px 8px; border: 1px solid " + primaryColor + "; }");
        sb.AppendLine("    .lines-table td { padding: 6px 8px; border: 1px solid #E2E8F0; font-size: 10.5px; }");
        // Even body rows are shaded to make long line lists easier to follow across the page.
        sb.AppendLine("    .lines-table tr:nth-child(even) td { background: #F8FAFC; }");
        sb.AppendLine("    .text-center { text-align: center; }");
        sb.AppendLine("    .text-right { text-align: right; }");
        sb.AppendLine("    .font-bold { font-weight: bold; }");
        sb.AppendLine("    .bottom-grid { width: 100%; margin-bottom: 14px; }");
        sb.AppendLine("    .bottom-grid td { vertical-align: top; }");
        sb.AppendLine("    .totals-table { width: 100%; border-collapse: collapse; float: right; }");
        sb.AppendLine("    .totals-table td { padding: 4px 8px; font-size: 11px; }");
        // The total-ttc and reste-du row classes defined here are only applied in the billing
        // totals block further down.
        sb.AppendLine("    .totals-table tr.total-ttc td { font-size: 14px; font-weight: 800; color: " + primaryColor + "; border-top: 2px solid " + primaryColor + "; border-bottom: 2px solid " + primaryColor + "; padding: 6px 8px; background: #F1F5F9; }");
        sb.AppendLine("    .totals-table tr.reste-du td { font-size: 12px; font-weight: bold; color: #DC2626; border-top: 1px solid #E2E8F0; }");
        sb.AppendLine("    .tax-table { width: 95%; border-collapse: collapse; font-size: 10px; margin-top: 4px; }");
        sb.AppendLine("    .tax-table th { background: #F1F5F9; color: #475569; padding: 4px 6px; border: 1px solid #CBD5E1; }");
        sb.AppendLine("    .tax-table td { padding: 3px 6px; border: 1px solid #E2E8F0; }");
        sb.AppendLine("    .sign-table { width: 100%; margin-top: 18px; margin-bottom: 14px; border-collapse: collapse; }");
        sb.AppendLine("    .sign-box { width: 48%; height: 85px; border: 1px dashed #94A3B8; border-radius: 6px; padding: 8px; font-size: 10px; color: #64748B; vertical-align: top; background: #FAFAFA; }");
        sb.AppendLine("    .footer { border-top: 1px solid #E2E8F0; padding-top: 8px; margin-top: 15px; font-size: 9px; color: #64748B; text-align: center; line-height: 1.4; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"container\">");

        // 1. Header (Company branding + Document meta)
        sb.AppendLine("<table class=\"header-table\">");
        sb.AppendLine("  <tr>");
        sb.AppendLine("    <td style=\"width: 55%;\">");
        // The logo is embedded as a data URI with an image/png MIME type, so the output needs no
        // external file. The base64 text is inserted unchanged.
        if (!string.IsNullOrWhiteSpace(company.LogoBase64))
        {
            sb.AppendLine($"      <div style=\"margin-bottom: 6px;\"><img src=\"data:image/png;base64,{company.LogoBase64}\" style=\"max-height: 52px; max-width: 220px; object-fit: contain;\" alt=\"Logo\" /></div>");
        }
        // CompanyName is inserted raw. With the empty substitute settings it prints only the
        // emoji.
        sb.AppendLine($"      <div class=\"company-logo\">🏢 {company.CompanyName}</div>");
        // The sector badge appears only when a sector was resolved. DisplayName is uppercased with
        // the current culture's rules and must not be null.
        if (actualSector != null)
        {
            string badgeText = actualSector.DisplayName.ToUpper();
            sb.AppendLine($"      <div style=\"display: inline-block; background: {primaryColor}; color: #FFFFFF; font-size: 10px; font-weight: 800; border-radius: 4px; padding: 3px 9px; margin-top: 4px; letter-spacing: 0.5px;\">{actualSector.Emoji} {badgeText}</div>");
        }
        // The trade name is skipped when it equals CompanyName under an ordinal, case-sensitive
        // comparison. For example, "abc" and "ABC" are both printed.
        if (!string.IsNullOrWhiteSpace(company.TradeName) && company.TradeName != company.CompanyName)
        {
            sb.AppendLine($"      <div class=\"company-sub\">{company.TradeName}</div>");
        }
        sb.AppendLine("      <div class=\"company-details\">");
        if (!string.IsNullOrWhiteSpace(company.Address))
        {
            sb.AppendLine($"        {company.Address}<br>");
        }
        // Contact items are collected first and then joined with " | ", so separators only fall
        // between fields that are present. With only phone and website set, the line reads "Tél :
        // … | Site : …". With none set, the whole line and its <br> are omitted.
        var contactInfo = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.Phone)) contactInfo.Add("<strong>Tél :</strong> " + company.Phone);
        if (!string.IsNullOrWhiteSpace(company.Email)) contactInfo.Add("<strong>Email :</strong> " + company.Email);
        if (!string.IsNullOrWhiteSpace(company.Website)) contactInfo.Add("<strong>Site :</strong> " + company.Website);
        if (contactInfo.Count > 0)
        {
            sb.AppendLine($"        {string.Join(" | ", contactInfo)}<br>");
        }
        // Same join pattern for fiscal number and trade register. No <br> follows, because the
        // bank line below starts with its own.
        var legalInfo = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.TaxNumber)) legalInfo.Add("<strong>Matricule Fiscal :</strong> " + company.TaxNumber);
        if (!string.IsNullOrWhiteSpace(company.TradeRegister)) legalInfo.Add("<strong>RC :</strong> " + company.TradeRegister);
        if (legalInfo.Count > 0)
        {
            sb.AppendLine($"        {string.Join(" | ", legalInfo)}");
        }
        // The bank line depends on the RIB alone. A bank name without a RIB is not printed, and a
        // RIB without a name prints without the "Banque" prefix.
        if (!string.IsNullOrWhiteSpace(company.BankRib))
        {
            string bankNamePrefix = !string.IsNullOrWhiteSpace(company.BankName) ? ("<strong>Banque :</strong> " + company.BankName + " | ") : "";
            sb.AppendLine($"        <br>{bankNamePrefix}<strong>RIB :</strong> {company.BankRib}");
        }
        sb.AppendLine("      </div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("    <td class=\"doc-meta\" style=\"width: 45%;\">");
        sb.AppendLine($"      <div class=\"doc-title\">{doc.DocumentTitle}</div>");
        sb.AppendLine($"      <div class=\"doc-number\">N° {doc.DocumentNumber}</div>");
        // In .NET custom formats the "/" is the current culture's date separator, so the printed
        // separator can differ from "/" depending on the machine culture.
        sb.AppendLine($"      <div style=\"font-size: 11px; margin-top: 4px; color: #475569;\"><strong>Date :</strong> {doc.DocumentDate:dd/MM/yyyy}</div>");
        // Due date and validity date are independent nullable values; either, both or neither may
        // appear.
        if (doc.DueDate.HasValue)
        {
            sb.AppendLine($"      <div style=\"font-size: 11px; color: #DC2626;\"><strong>Échéance :</strong> {doc.DueDate.Value:dd/MM/yyyy}</div>");
        }
        if (doc.ValidityDate.HasValue)
        {
            sb.AppendLine($"      <div style=\"font-size: 11px; color: #D97706;\"><strong>Validité jusqu'au :</strong> {doc.ValidityDate.Value:dd/MM/yyyy}</div>");
        }
        // From here on the checks use IsNullOrEmpty rather than IsNullOrWhiteSpace, so a string of
        // spaces still produces a labelled row with blank content.
        if (!string.IsNullOrEmpty(doc.PeriodFormatted))
        {
            sb.AppendLine($"      <div style=\"font-size: 11px; margin-top: 4px; color: #0369A1; font-weight: bold; background: #F0F9FF; padding: 2px 6px; border-radius: 4px; border: 1px solid #BAE6FD;\">Période : {doc.PeriodFormatted}</div>");
        }
        if (!string.IsNullOrEmpty(doc.CommercialName))
        {
            // HtmlText maps null to an empty string and replaces "&" first, so entities it adds
            // later are not escaped a second time. For example, "A<B & C" becomes "A&lt;B &amp;
            // C", whereas replacing "<" first would have turned the "&lt;" into "&amp;lt;".
            sb.AppendLine($"      <div style=\"font-size: 10px; color: #64748B;\">Commercial : {HtmlText(doc.CommercialName)}</div>");
        }
        if (!string.IsNullOrEmpty(doc.AcquisitionSource))
        {
            sb.AppendLine($"      <div style=\"font-size: 10px; color: #2563EB;\"><strong>Source :</strong> {HtmlText(doc.AcquisitionSource)}</div>");
        }
        // Status is printed through its default string conversion, so whatever that conversion
        // returns appears after the bullet.
        sb.AppendLine($"      <div><span class=\"status-badge\">● {doc.Status}</span></div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        // 2. Domain Specific Ribbon
        if (actualSector != null && !string.IsNullOrWhiteSpace(actualSector.Subtitle))
        {
            // The ribbon appears only for a resolved sector with a non-blank subtitle. Description
            // is inserted even when empty, which leaves a trailing dash.
            sb.AppendLine("<div style=\"background: #F8FAFC; border-left: 4px solid " + primaryColor + "; padding: 7px 12px; margin-bottom: 12px; font-size: 10.5px; color: #334155; border-radius: 0 4px 4px 0;\">");
            sb.AppendLine($"  <strong>Spécialité &amp; Métier :</strong> {actualSector.DisplayName} • <em>{actualSector.Subtitle}</em> — {actualSector.Description}");
            sb.AppendLine("</div>");
        }

        // 3. Parties (Client / Supplier & Shipping / Logistic details)
        sb.AppendLine("<table class=\"parties-table\">");
        sb.AppendLine("  <tr>");
        // The customer takes priority over the supplier for the details shown. The box title is
        // chosen separately, from whether a supplier is set.
        var partyToDisplay = doc.Customer ?? doc.Supplier;
        // The title says supplier whenever Supplier is non-null, and client otherwise.
        bool isSupplierOrder = doc.Supplier != null;
        sb.AppendLine("    <td class=\"party-box\" style=\"width: 50%;\">");
        sb.AppendLine($"      <div class=\"party-title\">{(isSupplierOrder ? "INFORMATIONS FOURNISSEUR" : "INFORMATIONS CLIENT")}</div>");
        if (partyToDisplay != null)
        {
            sb.AppendLine($"      <div class=\"party-name\">{HtmlText(partyToDisplay.Name)}</div>");
            if (!string.IsNullOrEmpty(partyToDisplay.ContactPerson)) sb.AppendLine($"      <div class=\"party-info\"><strong>Contact :</strong> {HtmlText(partyToDisplay.ContactPerson)}</div>");
            if (!string.IsNullOrEmpty(partyToDisplay.TaxId)) sb.AppendLine($"      <div class=\"party-info\"><strong>Matricule Fiscal :</strong> {HtmlText(partyToDisplay.TaxId)}</div>");
            if (!string.IsNullOrEmpty(partyToDisplay.Phone)) sb.AppendLine($"      <div class=\"party-info\"><strong>Téléphone :</strong> {HtmlText(partyToDisplay.Phone)}</div>");
            if (!string.IsNullOrEmpty(partyToDisplay.Email)) sb.AppendLine($"      <div class=\"party-info\"><strong>Email :</strong> {HtmlText(partyToDisplay.Email)}</div>");
            if (!string.IsNullOrEmpty(partyToDisplay.Address)) sb.AppendLine($"      <div class=\"party-info\"><strong>Adresse :</strong> {HtmlText(partyToDisplay.Address)}</div>");
        }
        else
        {
            // With neither a customer nor a supplier, the box shows a fixed walk-in counter label
            // and no detail rows.
            sb.AppendLine("      <div class=\"party-name\">Client Passager / Comptoir</div>");
        }
        sb.AppendLine("    </td>");
        sb.AppendLine("    <td style=\"width: 4%;\"></td>");
        sb.AppendLine("    <td class=\"party-box\" style=\"width: 46%;\">");
        sb.AppendLine("      <div class=\"party-title\">RÉFÉRENCES &amp; LOGISTIQUE</div>");
        // Each logistics line is optional, but the box and its title are always printed, so a
        // document with none of these values shows an empty framed box.
        if (!string.IsNullOrEmpty(doc.DeliveryAddress)) sb.AppendLine($"      <div class=\"party-info\"><strong>Adresse Livraison :</strong> {HtmlText(doc.DeliveryAddress)}</div>");
        if (!string.IsNullOrEmpty(doc.DriverName)) sb.AppendLine($"      <div class=\"party-info\"><strong>Transporteur / Chauffeur :</strong> {HtmlText(doc.DriverName)}</div>");
        if (!string.IsNullOrEmpty(doc.SourceWarehouse)) sb.AppendLine($"      <div class=\"party-info\"><strong>Origine :</strong> {HtmlText(doc.SourceWarehouse)}</div>");
        if (!string.IsNullOrEmpty(doc.DestinationWarehouse)) sb.AppendLine($"      <div class=\"party-info\"><strong>Destination :</strong> {HtmlText(doc.DestinationWarehouse)}</div>");
        if (!string.IsNullOrEmpty(doc.Reason)) sb.AppendLine($"      <div class=\"party-info\"><strong>Motif / Objet :</strong> {HtmlText(doc.Reason)}</div>");
        if (!string.IsNullOrEmpty(doc.PaymentTerms)) sb.AppendLine($"      <div class=\"party-info\"><strong>Conditions :</strong> {HtmlText(doc.PaymentTerms)}</div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        // 4. Linked Documents Section
        if (doc.LinkedDocuments.Any())
        {
            // This block is reached only when LinkedDocuments has at least one entry. Any() needs
            // a non-null collection. Each link becomes one inline badge with type, number and
            // status inserted raw.
            sb.AppendLine("<div class=\"meta-box\">");
            sb.AppendLine("  <strong>🔗 Documents Associés :</strong> ");
            foreach (var link in doc.LinkedDocuments)
            {
                sb.AppendLine($"  <span class=\"linked-badge\">{link.DocumentType} : {link.DocumentNumber} ({link.Status})</span>");
            }
            sb.AppendLine("</div>");
        }

        // 5. Financial & Stock Lines Table
        sb.AppendLine("<table class=\"lines-table\">");
        sb.AppendLine("  <thead>");
        sb.AppendLine("    <tr>");
        sb.AppendLine("      <th style=\"width: 12%;\">Réf.</th>");
        sb.AppendLine("      <th style=\"width: 38%;\">Désignation des Articles / Prestations</th>");
        // Columns are chosen by exact, case-sensitive string comparison on DocumentType. Any other
        // value, null included, gets the billing columns. The same three-way test is repeated for
        // each row cell set and for the totals block, so a new document type must be handled in
        // all three places to keep headers, cells and totals aligned.
        if (doc.DocumentType == "BON_LIVRAISON" || doc.DocumentType == "BON_RECEPTION")
        {
            sb.AppendLine("      <th style=\"width: 12%;\" class=\"text-center\">Qté Cde</th>");
            sb.AppendLine("      <th style=\"width: 12%;\" class=\"text-center\">Qté Livrée</th>");
            sb.AppendLine("      <th style=\"width: 10%;\" class=\"text-center\">Unité</th>");
            sb.AppendLine("      <th style=\"width: 16%;\" class=\"text-right\">Observations</th>");
        }
        else if (doc.DocumentType == "FICHE_INVENTAIRE")
        {
            sb.AppendLine("      <th style=\"width: 14%;\" class=\"text-center\">Stock Théor.</th>");
            sb.AppendLine("      <th style=\"width: 14%;\" class=\"text-center\">Stock Réel</th>");
            sb.AppendLine("      <th style=\"width: 12%;\" class=\"text-center\">Écart</th>");
            sb.AppendLine("      <th style=\"width: 10%;\" class=\"text-center\">Unité</th>");
        }
        else
        {
            // Billing layout: quantity, unit, unit price excluding tax, discount, tax rate and
            // line total.
            sb.AppendLine("      <th style=\"width: 9%;\" class=\"text-center\">Qté</th>");
            sb.AppendLine("      <th style=\"width: 7%;\" class=\"text-center\">Unité</th>");
            sb.AppendLine("      <th style=\"width: 12%;\" class=\"text-right\">P.U HT</th>");
            sb.AppendLine("      <th style=\"width: 8%;\" class=\"text-center\">Rem.</th>");
            sb.AppendLine("      <th style=\"width: 7%;\" class=\"text-center\">TVA</th>");
            sb.AppendLine("      <th style=\"width: 13%;\" class=\"text-right\">Total HT</th>");
        }
        sb.AppendLine("    </tr>");
        sb.AppendLine("  </thead>");
        sb.AppendLine("  <tbody>");

        // One table row per line, in collection order. Reference and designation cells are common
        // to all three layouts.
        foreach (var line in doc.Lines)
        {
            sb.AppendLine("    <tr>");
            sb.AppendLine($"      <td style=\"font-size: 10px; color: #475569;\">{HtmlText(line.Reference)}</td>");
            // Line notes appear in small text under the designation whenever they are non-empty.
            sb.AppendLine($"      <td><strong>{HtmlText(line.Designation)}</strong>{(string.IsNullOrEmpty(line.Notes) ? "" : "<br><span style=\"font-size: 9.5px; color: #64748B;\">" + HtmlText(line.Notes) + "</span>")}</td>");

            if (doc.DocumentType == "BON_LIVRAISON" || doc.DocumentType == "BON_RECEPTION")
            {
                // The "0.##" format drops trailing zeros and rounds to two decimals: 3 prints as
                // "3", 2.5 as "2.5", and 1.256 as "1.26". The decimal separator follows the
                // current culture.
                sb.AppendLine($"      <td class=\"text-center\">{line.OrderedQuantity:0.##}</td>");
                sb.AppendLine($"      <td class=\"text-center font-bold\">{line.Quantity:0.##}</td>");
                sb.AppendLine($"      <td class=\"text-center\">{line.Unit}</td>");
                // The ?? operator only replaces null. An empty Notes string prints an empty
                // observation cell, not "Conforme".
                sb.AppendLine($"      <td class=\"text-right\" style=\"font-size: 10px; color: #64748B;\">{HtmlText(line.Notes ?? "Conforme")}</td>");
            }
            else if (doc.DocumentType == "FICHE_INVENTAIRE")
            {
                sb.AppendLine($"      <td class=\"text-center\">{line.TheoreticalStock:0.##}</td>");
                sb.AppendLine($"      <td class=\"text-center font-bold\">{line.ActualStock:0.##}</td>");
                // The style depends on the sign of the difference: zero, positive, and negative
                // each get their own color, and only the negative case is also bold.
                string colorEcart = line.StockDifference == 0 ? "color: #047857;" : (line.StockDifference > 0 ? "color: #1D4ED8;" : "color: #DC2626; font-weight: bold;");
                // Only positive differences get an explicit "+"; negative values already carry
                // their "-". For example, 3 prints "+3", -2.5 prints "-2.5" and 0 prints "0".
                sb.AppendLine($"      <td class=\"text-center\" style=\"{colorEcart}\">{(line.StockDifference > 0 ? "+" : "")}{line.StockDifference:0.##}</td>");
                sb.AppendLine($"      <td class=\"text-center\">{line.Unit}</td>");
            }
            else
            {
                sb.AppendLine($"      <td class=\"text-center font-bold\">{line.Quantity:0.##}</td>");
                sb.AppendLine($"      <td class=\"text-center\" style=\"font-size: 10px;\">{line.Unit}</td>");
                // Prices and totals always show three decimals: 12.5 prints "12.500". No currency
                // is shown per line; it appears only in the totals.
                sb.AppendLine($"      <td class=\"text-right\">{line.UnitPriceHT:0.000}</td>");
                // Any discount of zero or less prints "-". Positive values use "0.#", so 12.5
                // prints "12.5%" and 10 prints "10%".
                sb.AppendLine($"      <td class=\"text-center\">{(line.DiscountPercent > 0 ? $"{line.DiscountPercent:0.#}%" : "-")}</td>");
                sb.AppendLine($"      <td class=\"text-center\">{line.TaxRate:0.#}%</td>");
                // The line total is read from the model as stored. It is not recomputed here from
                // quantity, price and discount, so a stale value prints as is.
                sb.AppendLine($"      <td class=\"text-right font-bold\">{line.TotalHT:0.000}</td>");
            }
            sb.AppendLine("    </tr>");
        }
        sb.AppendLine("  </tbody>");
        sb.AppendLine("</table>");

        // 6. Totals, Amount in Words & Tax Summary (Only for billing documents)
        if (doc.DocumentType != "BON_LIVRAISON" && doc.DocumentType != "BON_RECEPTION" && doc.DocumentType != "FICHE_INVENTAIRE")
        {
            // Billing-only footer grid: the tax breakdown and remarks on the left at 52 percent,
            // the totals stack on the right at 48 percent.
            sb.AppendLine("<table class=\"bottom-grid\">");
            sb.AppendLine("  <tr>");
            sb.AppendLine("    <td style=\"width: 52%;\">");
            // The tax table is printed only when at least one summary row exists. Each row pairs a
            // rate with its base and tax amount.
            if (doc.TaxSummaries.Any())
            {
                sb.AppendLine("      <div style=\"font-size: 10px; font-weight: bold; color: #64748B; margin-bottom: 2px;\">DÉTAIL DES TAXES (TVA)</div>");
                sb.AppendLine("      <table class=\"tax-table\">");
                sb.AppendLine("        <tr><th>Taux</th><th class=\"text-right\">Base HT</th><th class=\"text-right\">Montant TVA</th></tr>");
                foreach (var taxLine in doc.TaxSummaries)
                {
                    // Every amount carries the company currency suffix. With the empty substitute
                    // settings, whatever default Currency the settings class holds is used.
                    sb.AppendLine($"        <tr><td>{taxLine.TaxRate:0.#}%</td><td class=\"text-right\">{taxLine.BaseHT:0.000} {company.Currency}</td><td class=\"text-right font-bold\">{taxLine.TaxAmount:0.000} {company.Currency}</td></tr>");
                }
                sb.AppendLine("      </table>");
            }

            // Document-level remarks are printed only inside this billing block, so delivery,
            // reception and inventory documents never show doc.Notes.
            if (!string.IsNullOrEmpty(doc.Notes))
            {
                sb.AppendLine($"      <div style=\"margin-top: 10px; font-size: 10.5px; color: #475569;\"><strong>Remarques :</strong> {HtmlText(doc.Notes)}</div>");
            }
            sb.AppendLine("    </td>");

            sb.AppendLine("    <td style=\"width: 48%;\">");
            sb.AppendLine("      <table class=\"totals-table\">");
            // All totals are taken from the document model with no arithmetic here. The discount
            // row appears only when DiscountTotal is positive and is printed with a leading minus:
            // 5 prints "-5.000".
            sb.AppendLine($"        <tr><td>Total Brut HT :</td><td class=\"text-right font-bold\">{doc.SubTotalHT:0.000} {company.Currency}</td></tr>");
            if (doc.DiscountTotal > 0)
            {
                sb.AppendLine($"        <tr><td>Remise Globale :</td><td class=\"text-right\" style=\"color: #DC2626;\">-{doc.DiscountTotal:0.000} {company.Currency}</td></tr>");
            }
            sb.AppendLine($"        <tr><td>Total Net HT :</td><td class=\"text-right font-bold\">{doc.TaxableBase:0.000} {company.Currency}</td></tr>");
            sb.AppendLine($"        <tr><td>Total TVA :</td><td class=\"text-right\">{doc.TaxTotal:0.000} {company.Currency}</td></tr>");
            // The stamp duty row is shown only when StampTax is positive.
            if (doc.StampTax > 0)
            {
                sb.AppendLine($"        <tr><td>Droit de Timbre :</td><td class=\"text-right\">{doc.StampTax:0.000} {company.Currency}</td></tr>");
            }
            sb.AppendLine($"        <tr class=\"total-ttc\"><td>TOTAL TTC :</td><td class=\"text-right\">{doc.TotalTTC:0.000} {company.Currency}</td></tr>");
            // Paid and remaining rows are each conditional on a positive value. A fully settled
            // document with RemainingAmount 0 shows no net-to-pay row.
            if (doc.PaidAmount > 0)
            {
                sb.AppendLine($"        <tr><td>Montant Réglé :</td><td class=\"text-right\" style=\"color: #047857;\">{doc.PaidAmount:0.000} {company.Currency}</td></tr>");
            }
            if (doc.RemainingAmount > 0)
            {
                sb.AppendLine($"        <tr class=\"reste-du\"><td>NET À PAYER :</td><td class=\"text-right\">{doc.RemainingAmount:0.000} {company.Currency}</td></tr>");
            }
            sb.AppendLine("      </table>");
            sb.AppendLine("    </td>");
            sb.AppendLine("  </tr>");
            sb.AppendLine("</table>");

            // Montant TTC en toutes lettres
            string amountWords = FrenchNumberToWords.GetLegalAmountSentence(doc.DocumentType, doc.TotalTTC, company.Currency);

            // The amount in words comes from FrenchNumberToWords.GetLegalAmountSentence, which is
            // given the document type, TotalTTC and the currency. It is therefore based on the
            // full total including tax, not the remaining amount, and it is inserted without
            // escaping.
            sb.AppendLine("<div style=\"margin: 12px 0 10px 0; padding: 8px 14px; background: #F8FAFC; border-left: 4px solid #0284C7; border-radius: 4px; font-size: 10.5px; color: #1E293B; line-height: 1.4;\">");
            sb.AppendLine($"  <span style=\"color: #475569; font-weight: 600;\">Arrêté de compte :</span> <strong style=\"color: #0F172A;\">{amountWords}</strong>");
            sb.AppendLine("</div>");
        }

        // 7. Signatures & Footer
        sb.AppendLine("<table class=\"sign-table\">");
        // Signature boxes are printed for every document type. doc.Signatures must be non-null,
        // and its title and name strings are inserted raw.
        sb.AppendLine("  <tr>");
        sb.AppendLine($"    <td class=\"sign-box\"><strong>{doc.Signatures.PreparedByTitle}</strong><br><br><br><span style=\"font-size: 9px;\">{doc.Signatures.PreparedByName}</span></td>");
        sb.AppendLine("    <td style=\"width: 4%;\"></td>");
        // The right-hand box always carries the handwritten read-and-approved hint, whatever title
        // the signature settings provide.
        sb.AppendLine($"    <td class=\"sign-box\"><strong>{doc.Signatures.ClientSignatureTitle}</strong><br><br><br><span style=\"font-size: 9px;\">(Mention manuscrite 'Lu et approuvé')</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<div class=\"footer\">");
        // The legal notice is optional. The footer text line is always printed and ends with a
        // fixed suffix.
        if (!string.IsNullOrEmpty(company.LegalNotice))
        {
            sb.AppendLine($"  <div>{company.LegalNotice}</div>");
        }
        sb.AppendLine($"  <div style=\"font-weight: bold; margin-top: 2px;\">{company.FooterText} — Logiciel POSVEEP 2.0</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // The method only returns the HTML text. Showing, printing or saving it is up to the
        // caller.
        return sb.ToString();
    }

    /// <summary>
    /// Construit le formulaire officiel imprimable de certificat de retenue à la source.
    /// Reprend le cadre officiel du Ministère des Finances de Tunisie (DGCF).
    /// </summary>
    public static string BuildWithholdingCertificateHtml(
        string certificateNumber,
        System.DateTime date,
        string payerName,
        string payerTaxId,
        string payerAddress,
        string beneficiaryName,
        string beneficiaryTaxId,
        string beneficiaryCin,
        string beneficiaryAddress,
        string operationCategory,
        decimal grossAmount,
        decimal ratePercent,
        decimal withholdingAmount,
        decimal netAmount,
        string docRef = "",
        string city = "SFAX",
        bool isNonResident = false)
    {
        // Parse identifiant fiscal payeur (ex: "1234567B/A/M/000")
        var (pTax, pTva, pCat, pEst) = ParseTunisianTaxId(payerTaxId);

        // Parse identifiant fiscal bénéficiaire
        var (bTax, bTva, bCat, bEst) = ParseTunisianTaxId(beneficiaryTaxId);

        // Parse CIN bénéficiaire (8 caractères individuellement)
        string[] cinBoxes = ParseCinBoxes(beneficiaryCin);

        // The three parse calls above always yield fixed-size arrays: 8 tax cells, 3 establishment
        // cells and 8 ID cells. Because of that, the boxed grids below have the same shape for any
        // input, including null or empty identifiers. This builder uses only its arguments and
        // reads no sector or company state.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"fr\">");
        sb.AppendLine("<head>");
        // The X-UA-Compatible header asks Internet Explorer–based renderers for their latest
        // document mode. The two charset declarations cover engines that read either form.
        sb.AppendLine("  <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />");
        sb.AppendLine("  <meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
        sb.AppendLine("  <meta charset=\"UTF-8\" />");
        // Accented text in this form is written as HTML entities, so it renders correctly even if
        // the charset declaration is ignored.
        sb.AppendLine($"  <title>Certificat de Retenue d'Imp&ocirc;t - {certificateNumber}</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine("    @page { size: A4 portrait; margin: 10mm 12mm 10mm 12mm; }");
        sb.AppendLine("    @media print { body { -webkit-print-color-adjust: exact; print-color-adjust: exact; } .no-print { display: none !important; } }");
        // The serif font is applied through the universal selector, so tables and boxes that set
        // their own size still inherit it.
        sb.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; font-family: 'Times New Roman', Times, serif, Arial; }");
        sb.AppendLine("    body { font-size: 11pt; color: #000; background: #FFF; line-height: 1.25; }");
        sb.AppendLine("    .page-container { width: 100%; max-width: 780px; margin: 0 auto; }");

        // Header classes
        sb.AppendLine("    .header-tbl { width: 100%; border-collapse: collapse; margin-bottom: 6px; }");
        sb.AppendLine("    .header-left { width: 48%; vertical-align: top; font-weight: bold; font-size: 10pt; line-height: 1.2; text-transform: uppercase; }");
        sb.AppendLine("    .header-right { width: 52%; vertical-align: top; font-weight: bold; font-size: 10pt; line-height: 1.2; text-align: center; text-transform: uppercase; }");

        // Date row
        sb.AppendLine("    .date-row { text-align: center; font-weight: bold; font-size: 10.5pt; margin: 10px 0 8px 0; }");

        // Section boxes
        sb.AppendLine("    .sec-box { border: 1.5px solid #000; margin-bottom: 8px; padding: 6px 8px; }");
        sb.AppendLine("    .sec-header-tbl { width: 100%; border-collapse: collapse; margin-bottom: 6px; }");
        sb.AppendLine("    .sec-title { font-weight: bold; font-size: 10.5pt; vertical-align: top; }");

        // ID grids
        sb.AppendLine("    .id-grid-wrap { text-align: right; vertical-align: top; }");
        sb.AppendLine("    .id-grid-title { font-weight: bold; font-size: 9pt; text-align: center; margin-bottom: 2px; }");
        sb.AppendLine("    .id-grid-tbl { border-collapse: collapse; display: inline-table; margin-left: auto; }");
        sb.AppendLine("    .id-grid-tbl th { border: 1px solid #000; font-size: 7.5pt; font-weight: normal; padding: 2px 4px; text-align: center; }");
        sb.AppendLine("    .id-grid-tbl td { border: 1px solid #000; font-size: 9.5pt; font-weight: bold; text-align: center; height: 20px; }");

        // Cell character boxes
        sb.AppendLine("    .cell-box { width: 15px; height: 18px; border: 1px solid #000; display: inline-block; text-align: center; line-height: 18px; font-weight: bold; font-size: 9pt; margin: 0; }");
        sb.AppendLine("    .cell-group { display: inline-flex; border-collapse: collapse; }");
        sb.AppendLine("    .cell-group .cell-box + .cell-box { border-left: none; }");

        // Table B
        sb.AppendLine("    .table-b { width: 100%; border-collapse: collapse; border: 1.5px solid #000; margin-bottom: 8px; }");
        sb.AppendLine("    .table-b th { border: 1px solid #000; padding: 5px 4px; font-size: 9.5pt; font-weight: bold; text-align: center; }");
        sb.AppendLine("    .table-b td { border: 1px solid #000; padding: 4px 6px; font-size: 9.5pt; }");
        sb.AppendLine("    .table-b .cat-cell { font-size: 8.5pt; line-height: 1.25; }");

        sb.AppendLine("    .text-right { text-align: right; }");
        sb.AppendLine("    .text-center { text-align: center; }");
        sb.AppendLine("    .font-bold { font-weight: bold; }");

        // Section C
        sb.AppendLine("    .cin-tbl { margin: 4px 0 6px 0; font-size: 9.5pt; }");
        sb.AppendLine("    .cin-boxes { display: inline-flex; vertical-align: middle; margin: 0 6px; }");
        sb.AppendLine("    .cin-boxes .cin-cell { width: 16px; height: 18px; border: 1px solid #000; text-align: center; line-height: 18px; font-size: 9.5pt; font-weight: bold; }");
        sb.AppendLine("    .cin-boxes .cin-cell + .cin-cell { border-left: none; }");

        // Footer
        sb.AppendLine("    .footer-box { border: 1.5px solid #000; padding: 10px 14px; text-align: center; margin-top: 4px; min-height: 120px; }");
        sb.AppendLine("    .footer-statement { font-size: 9.5pt; margin-bottom: 10px; line-height: 1.3; }");
        sb.AppendLine("    .footer-location { font-size: 10pt; font-weight: bold; margin-bottom: 4px; }");
        sb.AppendLine("    .footer-signature-title { font-size: 10pt; font-weight: bold; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"page-container\">");

        // 1. Header Table
        sb.AppendLine("  <table class=\"header-tbl\">");
        sb.AppendLine("    <tr>");
        sb.AppendLine("      <td class=\"header-left\">");
        sb.AppendLine("        REPUBLIQUE TUNISIENNE<br>");
        sb.AppendLine("        MINISTERE DES FINANCES<br>");
        sb.AppendLine("        DIRECTION GENERALE<br>");
        sb.AppendLine("        DU CONTROLE FISCAL");
        sb.AppendLine("      </td>");
        sb.AppendLine("      <td class=\"header-right\">");
        sb.AppendLine("        CERTIFICAT DE RETENUE D'IMPOT<br>");
        sb.AppendLine("        SUR LE REVENU<br>");
        sb.AppendLine("        OU D'IMPOT SUR LES SOCIETES");
        sb.AppendLine("      </td>");
        sb.AppendLine("    </tr>");
        sb.AppendLine("  </table>");

        // The withholding date appears here and again in the signature line, formatted with the
        // culture's date separator.
        sb.AppendLine($"  <div class=\"date-row\">Retenue effectu&eacute;e le, <strong>{date:dd/MM/yyyy}</strong></div>");

        // 2. Section A - Payeur
        sb.AppendLine("  <div class=\"sec-box\">");
        sb.AppendLine("    <table class=\"sec-header-tbl\">");
        sb.AppendLine("      <tr>");
        sb.AppendLine("        <td class=\"sec-title\" style=\"width: 45%;\">A-PERSONNE OU ORGANISME PAYEUR</td>");
        sb.AppendLine("        <td class=\"id-grid-wrap\" style=\"width: 55%;\">");
        sb.AppendLine("          <div class=\"id-grid-title\">IDENTIFIANT</div>");
        sb.AppendLine("          <table class=\"id-grid-tbl\">");
        sb.AppendLine("            <tr>");
        sb.AppendLine("              <th>Matricule fiscal</th>");
        sb.AppendLine("              <th>CODE<br>TVA</th>");
        sb.AppendLine("              <th>Code<br>cat&eacute;gorie</th>");
        sb.AppendLine("              <th>N&deg;&eacute;tab<br>Secondaire</th>");
        sb.AppendLine("            </tr>");
        sb.AppendLine("            <tr>");
        sb.AppendLine("              <td style=\"padding: 1px 2px;\">");
        sb.AppendLine("                <div class=\"cell-group\">");
        // One box per tax identifier character. Blank entries become &nbsp; so an empty box keeps
        // its height and stays aligned with filled ones.
        foreach (var ch in pTax)
        {
            sb.AppendLine($"                  <span class=\"cell-box\">{(string.IsNullOrWhiteSpace(ch) ? "&nbsp;" : ch)}</span>");
        }
        sb.AppendLine("                </div>");
        sb.AppendLine("              </td>");
        // TVA code and category code are single-character boxes. The parser truncates longer
        // values to their first character.
        sb.AppendLine($"              <td style=\"padding: 1px 4px;\"><span class=\"cell-box\">{(string.IsNullOrWhiteSpace(pTva) ? "&nbsp;" : pTva)}</span></td>");
        sb.AppendLine($"              <td style=\"padding: 1px 4px;\"><span class=\"cell-box\">{(string.IsNullOrWhiteSpace(pCat) ? "&nbsp;" : pCat)}</span></td>");
        sb.AppendLine("              <td style=\"padding: 1px 2px;\">");
        sb.AppendLine("                <div class=\"cell-group\">");
        foreach (var ch in pEst)
        {
            sb.AppendLine($"                  <span class=\"cell-box\">{(string.IsNullOrWhiteSpace(ch) ? "&nbsp;" : ch)}</span>");
        }
        sb.AppendLine("                </div>");
        sb.AppendLine("              </td>");
        sb.AppendLine("            </tr>");
        sb.AppendLine("          </table>");
        sb.AppendLine("        </td>");
        sb.AppendLine("      </tr>");
        sb.AppendLine("    </table>");

        // Payer name and address pass through HtmlText, so null prints as an empty bold span.
        sb.AppendLine($"    <div style=\"font-size: 10pt; margin-top: 6px;\">D&eacute;nomination de la personne ou de l'organisme payeur : <strong>{HtmlText(payerName)}</strong></div>");
        sb.AppendLine($"    <div style=\"font-size: 10pt; margin-top: 4px;\">Adresse : <strong>{HtmlText(payerAddress)}</strong></div>");
        sb.AppendLine("  </div>");

        // 3. Section B - Table of retentions
        sb.AppendLine("  <table class=\"table-b\">");
        sb.AppendLine("    <thead>");
        sb.AppendLine("      <tr>");
        sb.AppendLine("        <th style=\"width: 52%; text-align: left;\">B &ndash; RETENUES EFFECTUEES SUR :</th>");
        sb.AppendLine("        <th style=\"width: 16%;\">MONTANT BRUT</th>");
        // The rate appears only in the column header, with "0.#": 1.5 prints "1.5 %" and 10 prints
        // "10 %".
        sb.AppendLine($"        <th style=\"width: 16%;\">RETENUE<br>({ratePercent:0.#} %)</th>");
        sb.AppendLine("        <th style=\"width: 16%;\">MONTANT NET</th>");
        sb.AppendLine("      </tr>");
        sb.AppendLine("    </thead>");
        sb.AppendLine("    <tbody>");
        sb.AppendLine("      <tr>");
        // The category list is fixed text. No category is marked, and the single amount row
        // applies to the whole list.
        sb.AppendLine("        <td class=\"cat-cell\" style=\"vertical-align: top; height: 90px;\">");
        sb.AppendLine("          - Honoraire, commissions, courtage, vacation, et loyer<br>");
        sb.AppendLine("          - Retenue/march&eacute; FN&deg;<br>");
        sb.AppendLine("          - Revenus des comptes sp&eacute;ciaux d'&eacute;pargne ouverts aupr&egrave;s des banques<br>");
        sb.AppendLine("          - Revenus des capitaux mobiliers<br>");
        sb.AppendLine("          - Revenus des bons de caisse au porteur");
        // The reference line appears only for a non-empty docRef and is inserted raw.
        if (!string.IsNullOrEmpty(docRef))
        {
            sb.AppendLine($"          <div style=\"margin-top: 4px; font-weight: bold; font-style: italic;\">R&eacute;f / Facture : {docRef}</div>");
        }
        sb.AppendLine("        </td>");
        // Amounts use N3, which groups thousands and shows three decimals in the current culture:
        // 1234.5 prints "1,234.500" under en-US. Gross, withholding and net are printed as passed,
        // without checking that net equals gross minus withholding.
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"vertical-align: top;\">{grossAmount:N3}</td>");
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"vertical-align: top;\">{withholdingAmount:N3}</td>");
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"vertical-align: top;\">{netAmount:N3}</td>");
        sb.AppendLine("      </tr>");
        sb.AppendLine("      <tr>");
        // With only one row, the general total repeats the same three amounts.
        sb.AppendLine("        <td class=\"text-center font-bold\" style=\"font-size: 10pt;\">Total g&eacute;n&eacute;ral</td>");
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"font-size: 10pt;\">{grossAmount:N3}</td>");
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"font-size: 10pt;\">{withholdingAmount:N3}</td>");
        sb.AppendLine($"        <td class=\"text-right font-bold\" style=\"font-size: 10pt;\">{netAmount:N3}</td>");
        sb.AppendLine("      </tr>");
        sb.AppendLine("    </tbody>");
        sb.AppendLine("  </table>");

        // 4. Section C - Bénéficiaire
        sb.AppendLine("  <div class=\"sec-box\">");
        sb.AppendLine("    <table class=\"sec-header-tbl\">");
        sb.AppendLine("      <tr>");
        sb.AppendLine("        <td class=\"sec-title\" style=\"width: 45%;\">C-BENEFICIAIRE</td>");
        sb.AppendLine("        <td class=\"id-grid-wrap\" style=\"width: 55%;\">");
        sb.AppendLine("          <div class=\"id-grid-title\">IDENTIFIANT</div>");
        sb.AppendLine("          <table class=\"id-grid-tbl\">");
        sb.AppendLine("            <tr>");
        sb.AppendLine("              <th>Matricule fiscal</th>");
        sb.AppendLine("              <th>CODE<br>TVA</th>");
        sb.AppendLine("              <th>Code<br>cat&eacute;gorie</th>");
        sb.AppendLine("              <th>N&deg;&eacute;tab<br>Secondaire</th>");
        sb.AppendLine("            </tr>");
        sb.AppendLine("            <tr>");
        sb.AppendLine("              <td style=\"padding: 1px 2px;\">");
        sb.AppendLine("                <div class=\"cell-group\">");
        foreach (var ch in bTax)
        {
            sb.AppendLine($"                  <span class=\"cell-box\">{(string.IsNullOrWhiteSpace(ch) ? "&nbsp;" : ch)}</span>");
        }
        sb.AppendLine("                </div>");
        sb.AppendLine("              </td>");
        sb.AppendLine($"              <td style=\"padding: 1px 4px;\"><span class=\"cell-box\">{(string.IsNullOrWhiteSpace(bTva) ? "&nbsp;" : bTva)}</span></td>");
        sb.AppendLine($"              <td style=\"padding: 1px 4px;\"><span class=\"cell-box\">{(string.IsNullOrWhiteSpace(bCat) ? "&nbsp;" : bCat)}</span></td>");
        sb.AppendLine("              <td style=\"padding: 1px 2px;\">");
        sb.AppendLine("                <div class=\"cell-group\">");
        foreach (var ch in bEst)
        {
            sb.AppendLine($"                  <span class=\"cell-box\">{(string.IsNullOrWhiteSpace(ch) ? "&nbsp;" : ch)}</span>");
        }
        sb.AppendLine("                </div>");
        sb.AppendLine("              </td>");
        sb.AppendLine("            </tr>");
        sb.AppendLine("          </table>");
        sb.AppendLine("        </td>");
        sb.AppendLine("      </tr>");
        sb.AppendLine("    </table>");

        // The eight ID boxes come from ParseCinBoxes. Blank entries render as &nbsp;.
        sb.AppendLine("    <div class=\"cin-tbl\">");
        sb.AppendLine("      N&deg;carte d'identit&eacute; ");
        sb.AppendLine("      <div class=\"cin-boxes\">");
        foreach (var ch in cinBoxes)
        {
            sb.AppendLine($"        <span class=\"cin-cell\">{(string.IsNullOrWhiteSpace(ch) ? "&nbsp;" : ch)}</span>");
        }
        sb.AppendLine("      </div>");
        // The place-of-issue field is always an empty dotted line, left for handwriting.
        sb.AppendLine("      <span style=\"margin-left: 12px;\">O&ugrave;</span> <span style=\"display: inline-block; width: 80px; border-bottom: 1px dotted #000;\">&nbsp;</span>");
        // The foreign-residence box gets an "X" only when isNonResident is true; otherwise it
        // stays blank.
        sb.AppendLine($"      <span style=\"margin-left: 12px;\">De s&eacute;jour pour les &eacute;trangers</span> <span class=\"cell-box\" style=\"vertical-align: middle;\">{(isNonResident ? "X" : "&nbsp;")}</span>");
        sb.AppendLine("    </div>");

        sb.AppendLine($"    <div style=\"font-size: 10pt; margin-top: 6px;\">Nom, pr&eacute;nom ou raison social : <strong>{HtmlText(beneficiaryName)}</strong></div>");
        sb.AppendLine($"    <div style=\"font-size: 10pt; margin-top: 4px;\">Adresse professionnelle : <strong>{HtmlText(beneficiaryAddress)}</strong></div>");
        sb.AppendLine("  </div>");

        // 5. Footer declaration statement
        sb.AppendLine("  <div class=\"footer-box\">");
        sb.AppendLine("    <div class=\"footer-statement\">");
        sb.AppendLine("      Je soussign&eacute;, certifie exacts les renseignements figurant sur le pr&eacute;sent certificat et m'expose aux sanctions pr&eacute;vues par la loi pour toute inexactitude");
        sb.AppendLine("    </div>");
        // The city is uppercased with the current culture's rules and must not be null. The date
        // matches the withholding date at the top.
        sb.AppendLine($"    <div class=\"footer-location\">A {city.ToUpper()}, LE {date:dd/MM/yyyy}</div>");
        sb.AppendLine("    <div class=\"footer-signature-title\">Cachet et signature du payeur</div>");
        sb.AppendLine("    <div style=\"height: 45px;\"></div>");
        sb.AppendLine("  </div>");

        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    // --- Helpers Methods for Tax & CIN ---
    private static (string[] Tax, string Tva, string Cat, string[] Est) ParseTunisianTaxId(string? raw)
    {
        // Defaults: 8 blank tax cells, TVA code "A", category "M" and establishment "000". A
        // missing or partial identifier therefore still fills the grid with these values.
        var taxDigits = new string[] { " ", " ", " ", " ", " ", " ", " ", " " };
        var estDigits = new string[] { "0", "0", "0" };
        string tva = "A";
        string cat = "M";

        if (string.IsNullOrWhiteSpace(raw))
            return (taxDigits, tva, cat, estDigits);

        // The identifier is trimmed and uppercased, then split on slash, space or hyphen with
        // empty pieces dropped. "1234567x / b-p/12" becomes ["1234567X", "B", "P", "12"].
        var parts = raw.Trim().ToUpperInvariant().Split(new char[] { '/', ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
        string digits8 = parts.Length > 0 ? parts[0] : "";
        // Without a second part, the TVA code is taken from the ninth character of the first part
        // if there is one. "123456789" yields TVA "9", the tax cells "12345678", category "M" and
        // establishment "000".
        tva = parts.Length > 1 ? parts[1] : (digits8.Length > 8 ? digits8.Substring(8, 1) : "A");
        cat = parts.Length > 2 ? parts[2] : "M";
        string est = parts.Length > 3 ? parts[3] : "000";

        // Up to eight characters are copied into the tax cells. Extra characters are dropped, and
        // a shorter first part leaves the remaining cells blank.
        for (int i = 0; i < 8 && i < digits8.Length; i++)
        {
            taxDigits[i] = digits8[i].ToString();
        }
        // TVA and category codes are cut to their first character to fit their single boxes.
        if (tva.Length > 1) tva = tva.Substring(0, 1);
        if (cat.Length > 1) cat = cat.Substring(0, 1);

        // The establishment number is left-padded to three digits and then only its first three
        // characters are kept: "12" gives 0,1,2 while "1234" gives 1,2,3.
        est = est.PadLeft(3, '0');
        for (int i = 0; i < 3 && i < est.Length; i++)
        {
            estDigits[i] = est[i].ToString();
        }

        return (taxDigits, tva, cat, estDigits);
    }

    /// <summary>
    /// Returns exactly eight cells for the ID card grid, blank where no character is available.
    /// </summary>
    private static string[] ParseCinBoxes(string? cin)
    {
        var result = new string[] { " ", " ", " ", " ", " ", " ", " ", " " };
        if (string.IsNullOrWhiteSpace(cin)) return result;

        // Only letters and digits are kept, so separators vanish: "01 234-567" becomes "01234567".
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        var cleanCin = new string(cin.Where(char.IsLetterOrDigit).ToArray());
        // Characters beyond the eighth are dropped. A shorter number fills cells from the left and
        // leaves the rest blank.
        for (int i = 0; i < 8 && i < cleanCin.Length; i++)
        {
            result[i] = cleanCin[i].ToString();
        }
        return result;
    }

    /// <summary>
    /// Construit la fiche de contrôle technique & sécurité d’un véhicule avant départ mission.
    /// </summary>
    public static string BuildVehicleCheckHtml(
        BravoLia.Core.Models.FleetVehicleCheck check,
        BravoLia.Core.Models.CompanyDocumentSettings company,
        BravoLia.Core.Models.BusinessSectorDefinition? sector = null)
    {
        // Same sector precedence as the commercial builder: argument first, then the shared active
        // profile.
        var actualSector = sector ?? _activeSector;
        var sb = new System.Text.StringBuilder();

        // Unlike BuildHtml, there is no substitute here for missing company settings, so the
        // company argument must be non-null. Color fallbacks follow the same blank-means-missing
        // rule.
        string primaryColor = string.IsNullOrWhiteSpace(actualSector?.ThemeColorHex) ? (company.PrimaryColor ?? "#1E293B") : actualSector.ThemeColorHex;
        string accentColor = string.IsNullOrWhiteSpace(actualSector?.BadgeColor) ? (company.AccentColor ?? "#0284C7") : actualSector.BadgeColor;

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"fr\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"UTF-8\">");
        sb.AppendLine($"  <title>Fiche de Contrôle Avant Départ - {check.VehicleRegistration}</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine("    @page { size: A4; margin: 12mm 15mm 15mm 15mm; }");
        sb.AppendLine("    @media print { body { -webkit-print-color-adjust: exact; print-color-adjust: exact; } .no-print { display: none !important; } }");
        sb.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; }");
        sb.AppendLine("    body { font-family: 'Segoe UI', Arial, Helvetica, sans-serif; font-size: 11.5px; color: #1E293B; background: #FFF; line-height: 1.4; }");
        sb.AppendLine("    .container { width: 100%; max-width: 800px; margin: 0 auto; }");
        sb.AppendLine("    .header-table { width: 100%; margin-bottom: 16px; border-bottom: 2px solid #E2E8F0; padding-bottom: 14px; }");
        sb.AppendLine("    .header-table td { vertical-align: top; }");
        sb.AppendLine("    .company-logo { font-size: 20px; font-weight: bold; color: " + primaryColor + "; letter-spacing: -0.5px; }");
        sb.AppendLine("    .company-sub { font-size: 10px; color: #64748B; margin-top: 2px; }");
        sb.AppendLine("    .company-details { font-size: 10px; color: #334155; margin-top: 6px; line-height: 1.35; }");
        sb.AppendLine("    .doc-meta { text-align: right; }");
        sb.AppendLine("    .doc-title { font-size: 18px; font-weight: 800; color: " + primaryColor + "; text-transform: uppercase; }");
        sb.AppendLine("    .doc-number { font-size: 13px; font-weight: bold; color: " + accentColor + "; margin-top: 2px; }");
        // The status badge class sets only its shape. Background, text and border colors are added
        // inline at the point of use from the pass or fail state.
        sb.AppendLine("    .status-badge { display: inline-block; padding: 4px 12px; font-size: 11px; font-weight: bold; border-radius: 4px; margin-top: 5px; }");
        sb.AppendLine("    .info-table { width: 100%; margin-bottom: 14px; border-collapse: collapse; background: #F8FAFC; border: 1px solid #E2E8F0; border-radius: 6px; }");
        sb.AppendLine("    .info-table td { padding: 8px 12px; font-size: 11px; }");
        sb.AppendLine("    .checklist-table { width: 100%; border-collapse: collapse; margin-bottom: 14px; }");
        sb.AppendLine("    .checklist-table th { background: " + primaryColor + "; color: #FFFFFF; font-size: 10.5px; font-weight: 600; text-align: left; padding: 7px 8px; border: 1px solid " + primaryColor + "; }");
        sb.AppendLine("    .checklist-table td { padding: 6px 8px; border: 1px solid #E2E8F0; font-size: 10.5px; }");
        sb.AppendLine("    .checklist-table tr:nth-child(even) td { background: #F8FAFC; }");
        sb.AppendLine("    .badge-ok { background: #ECFDF5; color: #047857; border: 1px solid #A7F3D0; padding: 2px 8px; border-radius: 4px; font-weight: bold; font-size: 10px; }");
        sb.AppendLine("    .badge-ko { background: #FEF2F2; color: #DC2626; border: 1px solid #FECACA; padding: 2px 8px; border-radius: 4px; font-weight: bold; font-size: 10px; }");
        sb.AppendLine("    .sign-table { width: 100%; margin-top: 20px; border-collapse: collapse; }");
        sb.AppendLine("    .sign-box { width: 48%; height: 90px; border: 1px dashed #94A3B8; border-radius: 6px; padding: 8px; font-size: 10px; color: #64748B; vertical-align: top; background: #FAFAFA; }");
        sb.AppendLine("    .footer { border-top: 1px solid #E2E8F0; padding-top: 8px; margin-top: 15px; font-size: 9px; color: #64748B; text-align: center; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"container\">");

        // 1. Header
        sb.AppendLine("<table class=\"header-table\">");
        sb.AppendLine("  <tr>");
        sb.AppendLine("    <td style=\"width: 55%;\">");
        // This header repeats the commercial layout without the sector badge, website or bank
        // line.
        if (!string.IsNullOrWhiteSpace(company.LogoBase64))
        {
            sb.AppendLine($"      <div style=\"margin-bottom: 6px;\"><img src=\"data:image/png;base64,{company.LogoBase64}\" style=\"max-height: 52px; max-width: 220px; object-fit: contain;\" alt=\"Logo\" /></div>");
        }
        sb.AppendLine($"      <div class=\"company-logo\">🏢 {company.CompanyName}</div>");
        if (!string.IsNullOrWhiteSpace(company.TradeName) && company.TradeName != company.CompanyName)
            sb.AppendLine($"      <div class=\"company-sub\">{company.TradeName}</div>");
        sb.AppendLine("      <div class=\"company-details\">");
        if (!string.IsNullOrWhiteSpace(company.Address)) sb.AppendLine($"        {company.Address}<br>");
        var ci = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.Phone)) ci.Add("<strong>Tél :</strong> " + company.Phone);
        if (!string.IsNullOrWhiteSpace(company.Email)) ci.Add("<strong>Email :</strong> " + company.Email);
        if (ci.Count > 0) sb.AppendLine($"        {string.Join(" | ", ci)}<br>");
        var li = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.TaxNumber)) li.Add("<strong>Matricule Fiscal :</strong> " + company.TaxNumber);
        if (!string.IsNullOrWhiteSpace(company.TradeRegister)) li.Add("<strong>RC :</strong> " + company.TradeRegister);
        if (li.Count > 0) sb.AppendLine($"        {string.Join(" | ", li)}");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("    <td class=\"doc-meta\" style=\"width: 45%;\">");
        sb.AppendLine("      <div class=\"doc-title\">FICHE DE CONTRÔLE VÉHICULE</div>");
        // The number is built from the check date as yyyyMMdd plus the first four characters of
        // the Id's string form, uppercased. That string must be at least four characters long, or
        // Substring throws.
        sb.AppendLine($"      <div class=\"doc-number\">N° CHK-{check.CheckDate:yyyyMMdd}-{check.Id.ToString().Substring(0, 4).ToUpper()}</div>");
        sb.AppendLine($"      <div style=\"font-size: 11px; margin-top: 4px; color: #475569;\"><strong>Date &amp; Heure :</strong> {check.CheckDate:dd/MM/yyyy HH:mm}</div>");
        sb.AppendLine("      <div style=\"font-size: 11px; color: #64748B;\"><strong>Type de contrôle :</strong> Avant Départ</div>");
        // Passed alone picks the background, text color and label of the overall badge. The
        // individual checklist booleans do not change it here.
        string bg = check.Passed ? "#ECFDF5" : "#FEF2F2";
        string fg = check.Passed ? "#047857" : "#DC2626";
        string bt = check.Passed ? "✅ VÉHICULE APTE AU DÉPART" : "⚠\uFE0F RÉSERVES / NON CONFORME";
        sb.AppendLine($"      <div><span class=\"status-badge\" style=\"background: {bg}; color: {fg}; border: 1px solid {fg};\">{bt}</span></div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        // 2. Véhicule & conducteur
        sb.AppendLine("<table class=\"info-table\">");
        sb.AppendLine("  <tr>");
        // The registration is inserted raw in the accent color. The driver name is escaped.
        sb.AppendLine($"    <td><strong>Véhicule (Immatriculation) :</strong> <span style=\"font-size: 13px; font-weight: bold; color: {accentColor};\">{check.VehicleRegistration}</span></td>");
        sb.AppendLine($"    <td><strong>Conducteur / Chauffeur :</strong> <strong>{HtmlText(check.DriverName)}</strong></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("  <tr>");
        // N0 rounds to a whole number with culture grouping: 15234.6 prints "15,235" under en-US.
        // The fuel level is printed as stored, with a percent sign.
        sb.AppendLine($"    <td><strong>Compteur Kilométrique :</strong> {check.OdometerReading:N0} km</td>");
        sb.AppendLine($"    <td><strong>Niveau Carburant :</strong> {check.FuelLevelPercent} %</td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        // 3. Checklist
        sb.AppendLine("<table class=\"checklist-table\">");
        sb.AppendLine("  <thead>");
        sb.AppendLine("    <tr>");
        sb.AppendLine("      <th style=\"width: 8%; text-align: center;\">N°</th>");
        sb.AppendLine("      <th style=\"width: 32%;\">Point de Contrôle Réglementaire</th>");
        sb.AppendLine("      <th style=\"width: 25%;\">Éléments Vérifiés</th>");
        sb.AppendLine("      <th style=\"width: 20%; text-align: center;\">État / Résultat</th>");
        sb.AppendLine("      <th style=\"width: 15%;\">Observations</th>");
        sb.AppendLine("    </tr>");
        sb.AppendLine("  </thead>");
        sb.AppendLine("  <tbody>");
        // Seven fixed rows with numbers 1 to 7. Each row takes one boolean from the check, and
        // "Conforme" is shown only when that boolean is true.
        checkRow(1, "Niveau d'Huile Moteur", "Jauge huile & absence de fuite", check.OilLevelOk, "Conforme", ref sb);
        checkRow(2, "Liquide de Refroidissement", "Vase d'expansion et niveau d'eau", check.CoolantLevelOk, "Conforme", ref sb);
        checkRow(3, "Pneumatiques", "Pression, usure et bande de roulement", check.TiresOk, "Conforme", ref sb);
        checkRow(4, "Système de Freinage", "Frein de service, frein de parc, liquide", check.BrakesOk, "Conforme", ref sb);
        checkRow(5, "Éclairage & Signalisation", "Phares, clignotants, feux stop, feux détresse", check.LightsOk, "Conforme", ref sb);
        checkRow(6, "Visibilité", "Pare-brise, essuie-glaces, rétroviseurs", check.CleanlinessOk, "Conforme", ref sb);
        checkRow(7, "Documents de Bord (GED)", "Carte grise, vignette, assurance, visite", check.DocumentsPresent, "Conforme", ref sb);
        sb.AppendLine("  </tbody>");
        sb.AppendLine("</table>");

        // The driver's remarks block appears only for non-blank notes, and the text is escaped.
        if (!string.IsNullOrWhiteSpace(check.Notes))
        {
            sb.AppendLine("<div style=\"background: #F8FAFC; border: 1px solid #CBD5E1; border-radius: 6px; padding: 8px 12px; margin-bottom: 14px; font-size: 11px;\">");
            sb.AppendLine($"  <strong>Remarques / Observations du Conducteur :</strong> {HtmlText(check.Notes)}");
            sb.AppendLine("</div>");
        }

        // 4. Signatures
        sb.AppendLine("<table class=\"sign-table\">");
        sb.AppendLine("  <tr>");
        // The driver's name is escaped. HtmlText turns a null name into an empty line under the
        // box title.
        sb.AppendLine($"    <td class=\"sign-box\"><strong>Visa &amp; Signature du Conducteur :</strong><br><span style=\"font-size: 9.5px;\">{HtmlText(check.DriverName)}</span><br><br><span style=\"font-size: 8.5px; color: #94A3B8;\">Atteste avoir effectué les vérifications obligatoires avant départ.</span></td>");
        sb.AppendLine("    <td style=\"width: 4%;\"></td>");
        sb.AppendLine("    <td class=\"sign-box\"><strong>Visa &amp; Cachet Responsable Flotte / Chef de Parc :</strong><br><span style=\"font-size: 9.5px;\">Service Logistique POSVEEP</span><br><br><span style=\"font-size: 8.5px; color: #94A3B8;\">Autorisation de mise en route et départ dépôt.</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<div class=\"footer\">");
        // DateTime.Now stamps the local machine time of generation, so two builds of the same
        // check differ in the footer.
        sb.AppendLine($"  {company.CompanyName} • {company.Address} • Matricule Fiscal : {company.TaxNumber} • Document édité le {System.DateTime.Now:dd/MM/yyyy HH:mm} via POSVEEP Flotte &amp; Logistique");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Produit l’ordre de mission formel (A4) — programmé ou non programmé.
    /// </summary>
    public static string BuildFleetMissionHtml(
        BravoLia.Core.Models.FleetMission mission,
        BravoLia.Core.Models.CompanyDocumentSettings company,
        BravoLia.Core.Models.BusinessSectorDefinition? sector = null)
    {
        var actualSector = sector ?? _activeSector;
        // Same theme resolution as the vehicle check. The company argument must be non-null.
        string primaryColor = string.IsNullOrWhiteSpace(actualSector?.ThemeColorHex) ? (company.PrimaryColor ?? "#1E293B") : actualSector.ThemeColorHex;
        string accentColor = string.IsNullOrWhiteSpace(actualSector?.BadgeColor) ? (company.AccentColor ?? "#0284C7") : actualSector.BadgeColor;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"fr\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"UTF-8\">");
        sb.AppendLine($"  <title>Ordre de Mission - {mission.MissionNumber}</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine("    @page { size: A4; margin: 12mm 15mm 15mm 15mm; }");
        sb.AppendLine("    @media print { body { -webkit-print-color-adjust: exact; print-color-adjust: exact; } .no-print { display: none !important; } }");
        sb.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; }");
        sb.AppendLine("    body { font-family: 'Segoe UI', Arial, Helvetica, sans-serif; font-size: 11.5px; color: #1E293B; background: #FFF; line-height: 1.4; }");
        sb.AppendLine("    .container { width: 100%; max-width: 800px; margin: 0 auto; }");
        sb.AppendLine("    .header-table { width: 100%; margin-bottom: 16px; border-bottom: 2px solid #E2E8F0; padding-bottom: 14px; }");
        sb.AppendLine("    .header-table td { vertical-align: top; }");
        sb.AppendLine("    .company-logo { font-size: 20px; font-weight: bold; color: " + primaryColor + "; letter-spacing: -0.5px; }");
        sb.AppendLine("    .company-sub { font-size: 10px; color: #64748B; margin-top: 2px; }");
        sb.AppendLine("    .company-details { font-size: 10px; color: #334155; margin-top: 6px; line-height: 1.35; }");
        sb.AppendLine("    .doc-meta { text-align: right; }");
        sb.AppendLine("    .doc-title { font-size: 18px; font-weight: 800; color: " + primaryColor + "; text-transform: uppercase; }");
        sb.AppendLine("    .doc-number { font-size: 13px; font-weight: bold; color: " + accentColor + "; margin-top: 2px; }");
        sb.AppendLine("    .status-badge { display: inline-block; padding: 4px 12px; font-size: 11px; font-weight: bold; border-radius: 4px; margin-top: 5px; background: #EFF6FF; color: #1D4ED8; border: 1px solid #BFDBFE; }");
        sb.AppendLine("    .mission-box { width: 100%; margin-bottom: 14px; border: 1px solid #E2E8F0; border-radius: 6px; padding: 12px; background: #F8FAFC; }");
        sb.AppendLine("    .mission-table { width: 100%; border-collapse: collapse; }");
        sb.AppendLine("    .mission-table td { padding: 6px 10px; font-size: 11px; vertical-align: top; }");
        sb.AppendLine("    .badge-pill { display: inline-block; padding: 3px 10px; border-radius: 4px; font-weight: bold; font-size: 10.5px; }");
        sb.AppendLine("    .sign-table { width: 100%; margin-top: 24px; border-collapse: collapse; }");
        sb.AppendLine("    .sign-box { width: 48%; height: 95px; border: 1px dashed #94A3B8; border-radius: 6px; padding: 8px; font-size: 10px; color: #64748B; vertical-align: top; background: #FAFAFA; }");
        sb.AppendLine("    .footer { border-top: 1px solid #E2E8F0; padding-top: 8px; margin-top: 20px; font-size: 9px; color: #64748B; text-align: center; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"container\">");

        // Header
        sb.AppendLine("<table class=\"header-table\">");
        sb.AppendLine("  <tr>");
        sb.AppendLine("    <td style=\"width: 55%;\">");
        if (!string.IsNullOrWhiteSpace(company.LogoBase64))
        {
            sb.AppendLine($"      <div style=\"margin-bottom: 6px;\"><img src=\"data:image/png;base64,{company.LogoBase64}\" style=\"max-height: 52px; max-width: 220px; object-fit: contain;\" alt=\"Logo\" /></div>");
        }
        sb.AppendLine($"      <div class=\"company-logo\">🏢 {company.CompanyName}</div>");
        if (!string.IsNullOrWhiteSpace(company.TradeName) && company.TradeName != company.CompanyName)
            sb.AppendLine($"      <div class=\"company-sub\">{company.TradeName}</div>");
        sb.AppendLine("      <div class=\"company-details\">");
        if (!string.IsNullOrWhiteSpace(company.Address)) sb.AppendLine($"        {company.Address}<br>");
        var ci = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.Phone)) ci.Add("<strong>Tél :</strong> " + company.Phone);
        if (!string.IsNullOrWhiteSpace(company.Email)) ci.Add("<strong>Email :</strong> " + company.Email);
        if (ci.Count > 0) sb.AppendLine($"        {string.Join(" | ", ci)}<br>");
        var li = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(company.TaxNumber)) li.Add("<strong>Matricule Fiscal :</strong> " + company.TaxNumber);
        if (!string.IsNullOrWhiteSpace(company.TradeRegister)) li.Add("<strong>RC :</strong> " + company.TradeRegister);
        if (li.Count > 0) sb.AppendLine($"        {string.Join(" | ", li)}");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("    <td class=\"doc-meta\" style=\"width: 45%;\">");
        sb.AppendLine("      <div class=\"doc-title\">ORDRE DE MISSION DE TRANSPORT</div>");
        sb.AppendLine($"      <div class=\"doc-number\">N° {mission.MissionNumber}</div>");
        sb.AppendLine($"      <div style=\"font-size: 11px; margin-top: 4px; color: #475569;\"><strong>Date d'Émission :</strong> {mission.MissionDate:dd/MM/yyyy}</div>");
        // The mission status is printed through its default string conversion inside a badge whose
        // colors are fixed in the CSS.
        sb.AppendLine($"      <div><span class=\"status-badge\">● STATUT : {mission.Status}</span></div>");
        sb.AppendLine("    </td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        // Type de programmation
        string modeText = mission.IsProgrammed ? "🎯 MISSION PROGRAMMÉE (Date fixe)" : "📅 MISSION NON PROGRAMMÉE (Période)";
        // IsProgrammed selects the badge label and its background together, and further down it
        // also selects the schedule row layout.
        string modeBg = mission.IsProgrammed ? "#0284C7" : "#D97706";
        // With a linked number, the label names a delivery note only when LinkedDocumentType is
        // exactly "BON_LIVRAISON"; any other type prints as an exit note. Without a number, the
        // label depends on IsProgrammed instead, for example delivery note generated for a
        // programmed mission.
        string linkText = !string.IsNullOrWhiteSpace(mission.LinkedDocumentNumber) 
            ? (mission.LinkedDocumentType == "BON_LIVRAISON" ? "Bon de Livraison (BL)" : "Bon de Sortie (BS)") + " N° <strong>" + mission.LinkedDocumentNumber + "</strong>"
            : (mission.IsProgrammed ? "Bon de Livraison (BL) généré" : "Bon de Sortie (BS) généré");

        sb.AppendLine("<div class=\"mission-box\">");
        sb.AppendLine("<table class=\"mission-table\">");
        sb.AppendLine("  <tr>");
        sb.AppendLine($"    <td style=\"width: 50%;\"><strong>Type d'Opération :</strong> <span class=\"badge-pill\" style=\"background: {modeBg}; color: white;\">{modeText}</span></td>");
        sb.AppendLine($"    <td style=\"width: 50%;\"><strong>Document Commercial Lié :</strong> <span style=\"color: #1D4ED8;\">{linkText}</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("  <tr>");
        // A programmed mission prints two cells, departure and planned return, and the return
        // shows "-" when null. An unprogrammed one prints a single cell spanning both columns.
        if (mission.IsProgrammed)
        {
            sb.AppendLine($"    <td><strong>Date &amp; Heure de Livraison :</strong> {mission.ScheduledDeparture:dd/MM/yyyy HH:mm}</td>");
            sb.AppendLine($"    <td><strong>Retour Prévu :</strong> {mission.ScheduledReturn?.ToString("dd/MM/yyyy HH:mm") ?? "-"}</td>");
        }
        else
        {
            // A missing period start falls back to the scheduled departure date, and a missing end
            // falls back to departure plus five days. A mission leaving on day D with no period
            // therefore prints "Du D jusqu'au D+5".
            string start = mission.PeriodStartDate?.ToString("dd/MM/yyyy") ?? mission.ScheduledDeparture.ToString("dd/MM/yyyy");
            string end = mission.PeriodEndDate?.ToString("dd/MM/yyyy") ?? mission.ScheduledDeparture.AddDays(5).ToString("dd/MM/yyyy");
            sb.AppendLine($"    <td colspan=\"2\"><strong>Période de Sortie / Utilisation :</strong> <span style=\"font-weight: bold; color: #B45309;\">Du {start} jusqu'au {end}</span></td>");
        }
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>");

        // Véhicule / Conducteur / Itinéraire
        sb.AppendLine("<div class=\"mission-box\">");
        sb.AppendLine("<table class=\"mission-table\">");
        sb.AppendLine("  <tr>");
        // A null registration shows the unassigned label. The value is inserted raw, in the accent
        // color.
        sb.AppendLine($"    <td style=\"width: 50%;\"><strong>Véhicule Affecté :</strong> <span style=\"font-weight: bold; font-size: 13px; color: {accentColor};\">{mission.VehicleRegistration ?? "Non assigné"}</span></td>");
        // A null driver shows the unassigned label, passed through HtmlText.
        sb.AppendLine($"    <td style=\"width: 50%;\"><strong>Conducteur Titulaire :</strong> <span style=\"font-weight: bold; font-size: 12px;\">{HtmlText(mission.DriverName ?? "Non assigné")}</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("  <tr>");
        // Departure and destination are escaped, so null prints as empty.
        sb.AppendLine($"    <td><strong>Lieu de Départ :</strong> {HtmlText(mission.DepartureLocation)}</td>");
        sb.AppendLine($"    <td><strong>Destination / Client :</strong> <span style=\"font-weight: bold;\">{HtmlText(mission.Destination)}</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("  <tr>");
        // Distance uses N0 rounding. Revenue uses N3 with a fixed "DT" suffix rather than
        // company.Currency.
        sb.AppendLine($"    <td><strong>Distance Estimée :</strong> {mission.EstimatedDistanceKm:N0} km</td>");
        sb.AppendLine($"    <td><strong>Chiffre d'Affaires Transport :</strong> {mission.TransportRevenue:N3} DT</td>");
        sb.AppendLine("  </tr>");
        // The instructions row is added only for non-blank notes, spanning both columns.
        if (!string.IsNullOrWhiteSpace(mission.Notes))
        {
            sb.AppendLine($"  <tr><td colspan=\"2\"><strong>Instructions Spécifiques :</strong> {HtmlText(mission.Notes)}</td></tr>");
        }
        sb.AppendLine("</table>");
        sb.AppendLine("</div>");

        // Signatures
        sb.AppendLine("<table class=\"sign-table\">");
        sb.AppendLine("  <tr>");
        sb.AppendLine("    <td class=\"sign-box\"><strong>Ordre Émis par (Direction / Logistique) :</strong><br><span style=\"font-size: 9.5px;\">Service Exploitation &amp; Transport</span><br><br><span style=\"font-size: 8.5px; color: #94A3B8;\">Signature et cachet officiel de l'entreprise.</span></td>");
        sb.AppendLine("    <td style=\"width: 4%;\"></td>");
        // The signature box escapes DriverName without the unassigned fallback, so a null driver
        // leaves this line blank.
        sb.AppendLine($"    <td class=\"sign-box\"><strong>Prise en Charge par le Chauffeur :</strong><br><span style=\"font-size: 9.5px;\">{HtmlText(mission.DriverName)}</span><br><br><span style=\"font-size: 8.5px; color: #94A3B8;\">Atteste avoir reçu la mission et les documents rattachés.</span></td>");
        sb.AppendLine("  </tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<div class=\"footer\">");
        // The footer prints company name, address and fiscal number raw, even when they are empty.
        sb.AppendLine($"  {company.CompanyName} • {company.Address} • Matricule Fiscal : {company.TaxNumber} • POSVEEP Logistique — Ordre de mission officiel");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Appends one checklist row whose five cells match the five header columns. The point and
    /// element labels are inserted raw.
    /// </summary>
    private static void checkRow(int n, string pt, string elem, bool ok, string obs, ref System.Text.StringBuilder sb)
    {
        sb.AppendLine("    <tr>");
        sb.AppendLine($"      <td style=\"text-align: center; font-weight: bold;\">{n}</td>");
        sb.AppendLine($"      <td><strong>{pt}</strong></td>");
        sb.AppendLine($"      <td>{elem}</td>");
        // A true flag gives the conforming badge and a false flag gives the anomaly badge. The two
        // CSS classes are defined in the vehicle check stylesheet only.
        string badge = ok ? "<span class=\"badge-ok\">✓ CONFORME</span>" : "<span class=\"badge-ko\">✗ ANOMALIE</span>";
        sb.AppendLine($"      <td style=\"text-align: center;\">{badge}</td>");
        // On failure the caller's observation text is replaced by a fixed correction notice, so
        // obs is only ever seen for passing rows.
        sb.AppendLine($"      <td>{(ok ? obs : "<strong style='color:#DC2626;'>À corriger</strong>")}</td>");
        sb.AppendLine("    </tr>");
    }
}
