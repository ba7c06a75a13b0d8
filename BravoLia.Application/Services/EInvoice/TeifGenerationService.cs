/*
 * Serializes a TeifInvoiceModel into indented TEIF XML and hashes XML text. GenerateTeifXml writes
 * in a fixed order: the header, the seller and buyer parties, payment means, one InvoiceLine per
 * model line, a TaxTotal holding the VAT breakdowns plus optional stamp and FODEC subtotals, then
 * the monetary totals. Every amount uses a point as decimal separator. ComputeTeifHash returns a
 * SHA-256 digest of any string, and a nested StringWriter makes the XML declaration report UTF-8.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class TeifGenerationService : ITeifGenerator
    {
        public string GenerateTeifXml(TeifInvoiceModel model, string version = "2.0")
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Fixing the separator to a point keeps amounts independent of the thread culture, so
            // 18 is written as 18.000 and never as 18,000.
            var invariant = new NumberFormatInfo { NumberDecimalSeparator = "." };
            // When the output is a TextWriter, XmlWriter takes the declared encoding from that
            // writer and not from these settings, which is why Utf8StringWriter overrides
            // Encoding.
            var settings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                Indent = true,
                OmitXmlDeclaration = false
            };

            var sb = new StringBuilder();
            // Disposing the writer at the end of the using block flushes it, so sb is read only
            // after the block has closed.
            using (var writer = XmlWriter.Create(new Utf8StringWriter(sb), settings))
            {
                writer.WriteStartDocument();

                // Racine TEIF
                writer.WriteStartElement("TEIF", "urn:tradenet:tn:teif:v2");
                // The version argument is written verbatim as an attribute, and the cac and cbc
                // prefixes are declared on the root for the UBL component namespaces.
                writer.WriteAttributeString("version", version);
                writer.WriteAttributeString("xmlns", "cac", null, "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                writer.WriteAttributeString("xmlns", "cbc", null, "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");

                // En-tête
                writer.WriteElementString("DocumentID", model.InvoiceNumber);
                // Date and time come from the same IssueDate value, split into two elements.
                writer.WriteElementString("IssueDate", model.IssueDate.ToString("yyyy-MM-dd"));
                writer.WriteElementString("IssueTime", model.IssueDate.ToString("HH:mm:ss"));
                writer.WriteElementString("DocumentCurrencyCode", model.Currency);
                writer.WriteElementString("DocumentTypeCode", "380"); // 380 = Facture Commerciale

                // Émetteur (Seller)
                writer.WriteStartElement("AccountingSupplierParty");
                writer.WriteStartElement("Party");
                writer.WriteElementString("PartyName", model.SellerName);
                writer.WriteElementString("TaxSchemeID", model.SellerTaxId);
                // RegistrationID is left out, rather than written empty, when SellerRne is blank.
                if (!string.IsNullOrWhiteSpace(model.SellerRne))
                    writer.WriteElementString("RegistrationID", model.SellerRne);

                writer.WriteStartElement("PostalAddress");
                writer.WriteElementString("StreetName", model.SellerAddress);
                writer.WriteElementString("CityName", model.SellerCity);
                writer.WriteElementString("PostalZone", model.SellerPostalCode);
                // The country code is fixed to TN for the seller, and again for the buyer below.
                writer.WriteElementString("CountryCode", "TN");
                writer.WriteEndElement();

                writer.WriteEndElement(); // Party
                writer.WriteEndElement(); // AccountingSupplierParty

                // Client (Buyer)
                writer.WriteStartElement("AccountingCustomerParty");
                writer.WriteStartElement("Party");
                writer.WriteElementString("PartyName", model.BuyerName);
                if (!string.IsNullOrWhiteSpace(model.BuyerTaxId))
                    writer.WriteElementString("TaxSchemeID", model.BuyerTaxId);

                // The buyer address block appears only if a street or a city is present. A null
                // city then becomes Tunis and a null street an empty element, while a whitespace
                // value is written as it is.
                if (!string.IsNullOrWhiteSpace(model.BuyerAddress) || !string.IsNullOrWhiteSpace(model.BuyerCity))
                {
                    writer.WriteStartElement("PostalAddress");
                    writer.WriteElementString("StreetName", model.BuyerAddress ?? "");
                    writer.WriteElementString("CityName", model.BuyerCity ?? "Tunis");
                    writer.WriteElementString("CountryCode", "TN");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // Party
                writer.WriteEndElement(); // AccountingCustomerParty

                // Paiement
                writer.WriteStartElement("PaymentMeans");
                // MapPaymentCode turns the method text into a code, and the due date is written
                // without a time part.
                writer.WriteElementString("PaymentMeansCode", MapPaymentCode(model.PaymentMethod));
                writer.WriteElementString("PaymentDueDate", model.DueDate.ToString("yyyy-MM-dd"));
                writer.WriteEndElement();

                // Lignes de facture
                foreach (var line in model.Lines)
                {
                    writer.WriteStartElement("InvoiceLine");
                    // Quantity keeps up to three decimals and drops trailing zeros, so 2.5 stays
                    // 2.5 and 3 stays 3, while amounts always show three decimals.
                    writer.WriteElementString("LineID", line.LineNumber.ToString());
                    writer.WriteElementString("InvoicedQuantity", line.Quantity.ToString("0.###", invariant));
                    writer.WriteElementString("LineExtensionAmount", line.TotalLineHt.ToString("0.000", invariant));

                    writer.WriteStartElement("Item");
                    writer.WriteElementString("Description", line.Description);
                    writer.WriteElementString("SellerItemIdentification", line.Sku);
                    writer.WriteStartElement("ClassifiedTaxCategory");
                    // Rates print with at most two decimals: 19 stays 19 and 7.5 stays 7.5.
                    writer.WriteElementString("Percent", line.TaxRate.ToString("0.##", invariant));
                    writer.WriteElementString("TaxSchemeID", "VAT");
                    writer.WriteEndElement();
                    writer.WriteEndElement(); // Item

                    writer.WriteStartElement("Price");
                    writer.WriteElementString("PriceAmount", line.UnitPriceHt.ToString("0.000", invariant));
                    writer.WriteEndElement(); // Price

                    writer.WriteEndElement(); // InvoiceLine
                }

                // Totaux et TVA
                writer.WriteStartElement("TaxTotal");
                // This TaxAmount is TotalTva alone. The stamp and FODEC subtotals below sit in the
                // same element but are not added to it.
                writer.WriteElementString("TaxAmount", model.TotalTva.ToString("0.000", invariant));

                foreach (var tax in model.TaxBreakdowns)
                {
                    writer.WriteStartElement("TaxSubtotal");
                    writer.WriteElementString("TaxableAmount", tax.BaseAmountHt.ToString("0.000", invariant));
                    writer.WriteElementString("TaxAmount", tax.TaxAmount.ToString("0.000", invariant));
                    writer.WriteStartElement("TaxCategory");
                    writer.WriteElementString("Percent", tax.TaxRate.ToString("0.##", invariant));
                    writer.WriteElementString("TaxSchemeID", "VAT");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Stamp duty gets its own subtotal, with a zero base and no Percent element, and
                // only when it is positive.
                if (model.StampTaxAmount > 0)
                {
                    writer.WriteStartElement("TaxSubtotal");
                    writer.WriteElementString("TaxableAmount", "0.000");
                    writer.WriteElementString("TaxAmount", model.StampTaxAmount.ToString("0.000", invariant));
                    writer.WriteStartElement("TaxCategory");
                    writer.WriteElementString("TaxSchemeID", "STAMP");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // FODEC uses TotalHt as its base and writes the percent as the fixed text 1.00,
                // whatever FodecAmount's ratio to TotalHt is.
                if (model.FodecAmount > 0)
                {
                    writer.WriteStartElement("TaxSubtotal");
                    writer.WriteElementString("TaxableAmount", model.TotalHt.ToString("0.000", invariant));
                    writer.WriteElementString("TaxAmount", model.FodecAmount.ToString("0.000", invariant));
                    writer.WriteStartElement("TaxCategory");
                    writer.WriteElementString("Percent", "1.00");
                    writer.WriteElementString("TaxSchemeID", "FODEC");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // TaxTotal

                // LegalMonetaryTotal
                writer.WriteStartElement("LegalMonetaryTotal");
                writer.WriteElementString("LineExtensionAmount", model.TotalHt.ToString("0.000", invariant));
                writer.WriteElementString("TaxExclusiveAmount", model.TotalHt.ToString("0.000", invariant));
                // TaxInclusiveAmount leaves out stamp and FODEC, while PayableAmount is TotalTtc
                // as given. With HT 18, VAT 3.42 and TotalTtc 22.42 they read 21.420 and 22.420.
                writer.WriteElementString("TaxInclusiveAmount", (model.TotalHt + model.TotalTva).ToString("0.000", invariant));
                if (model.TotalDiscount > 0)
                    writer.WriteElementString("AllowanceTotalAmount", model.TotalDiscount.ToString("0.000", invariant));
                writer.WriteElementString("PayableAmount", model.TotalTtc.ToString("0.000", invariant));
                writer.WriteEndElement();

                writer.WriteEndElement(); // TEIF
                writer.WriteEndDocument();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lower-case hex characters; null,
        /// empty or whitespace input returns an empty string. Any change to the text, even
        /// whitespace, changes the digest.
        /// </summary>
        public string ComputeTeifHash(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent)) return string.Empty;
            using var sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(xmlContent);
            byte[] hash = sha256.ComputeHash(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string MapPaymentCode(string method)
        {
            // Upper-casing makes the match case-insensitive. Null is treated as CASH, and any
            // unlisted method, CASH included, maps to 10.
            return (method ?? "CASH").ToUpperInvariant() switch
            {
                "CARD" => "48",
                "CHEQUE" => "20",
                "VIREMENT" => "30",
                "TRAITE" => "21",
                _ => "10", // Cash
            };
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, which would put utf-16 in the XML declaration;
        /// this override makes the declaration say utf-8.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture) { }

            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }
}
