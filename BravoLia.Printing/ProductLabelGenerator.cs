/*
 * Builds printable HTML for product price labels: either a single label sized for a 50x30 or 60x40
 * roll, or an A4 sheet laid out as a three-column grid. A business sector definition, passed with
 * each call or stored once through SetActiveSector, supplies the price colour and, for single
 * labels, an emoji after the reference. Product text is HTML-encoded before insertion. Prices are
 * always printed with three decimals and a DT suffix.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using BravoLia.Core.Models;

namespace BravoLia.Printing
{
    public static class ProductLabelGenerator
    {
        /// <summary>
        /// Shared by every caller in the process; it is only a fallback, read when a build method
        /// receives no sector of its own, and it may stay null.
        /// </summary>
        private static BusinessSectorDefinition _activeSector;

        public static void SetActiveSector(BusinessSectorDefinition sector)
        {
            _activeSector = sector;
        }

        public static BusinessSectorDefinition GetActiveSector()
        {
            return _activeSector;
        }

        public static string BuildSingleLabelHtml(ProductLabelItem item, string format = "60x40", BusinessSectorDefinition sector = null)
        {
            // An explicit sector wins over the stored one; with neither, the price uses a fixed
            // default colour and no emoji is added.
            var activeSector = sector ?? _activeSector;
            // Choix du thème ou sectoriel
            string themeColor = !string.IsNullOrWhiteSpace(activeSector?.ThemeColorHex) ? activeSector.ThemeColorHex : "#047857";

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<style>");
            sb.AppendLine("  @page { size: auto; margin: 0; }");
            sb.AppendLine("  body { margin: 0; padding: 4px; font-family: 'Segoe UI', Arial, sans-serif; }");
            // Only the exact string "50x30" selects the smaller layout; any other value, including
            // the default "60x40", gets the 58 by 38 mm box. The small layout defines no .ref
            // style, so its reference line keeps the body font.
            if (format == "50x30")
            {
                sb.AppendLine("  .label { width: 48mm; height: 28mm; border: 1px dashed #CBD5E1; padding: 3px; display: flex; flex-direction: column; justify-content: space-between; text-align: center; }");
                sb.AppendLine("  .title { font-size: 10px; font-weight: bold; height: 24px; overflow: hidden; line-height: 1.1; }");
                sb.AppendLine($"  .price {{ font-size: 16px; font-weight: 900; color: {themeColor}; }}");
                sb.AppendLine("  .barcode { font-family: monospace; font-size: 9px; letter-spacing: 2px; }");
            }
            else
            {
                sb.AppendLine("  .label { width: 58mm; height: 38mm; border: 1px dashed #CBD5E1; padding: 4px; display: flex; flex-direction: column; justify-content: space-between; text-align: center; }");
                sb.AppendLine("  .title { font-size: 11px; font-weight: bold; height: 28px; overflow: hidden; line-height: 1.2; }");
                sb.AppendLine("  .ref { font-size: 9px; color: #64748B; }");
                sb.AppendLine($"  .price {{ font-size: 20px; font-weight: 900; color: {themeColor}; }}");
                sb.AppendLine("  .barcode { font-family: monospace; font-size: 10px; letter-spacing: 2px; }");
            }
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class=\"label\">");
            sb.AppendLine($"  <div class=\"title\">{WebUtility.HtmlEncode(item.Name)}</div>");
            // The reference falls back to the SKU when Reference is null; the sector emoji is
            // appended after encoding, as raw text.
            string reference = "Réf : " + WebUtility.HtmlEncode(item.Reference ?? item.Sku);
            if (activeSector != null)
            {
                reference += " • " + activeSector.Emoji;
            }
            sb.AppendLine($"  <div class=\"ref\">{reference}</div>");
            // The number uses the current culture's decimal separator, e.g. 12.5 prints as "12,500
            // DT" under a French culture.
            sb.AppendLine($"  <div class=\"price\">{item.Price:0.000} DT</div>");
            // The bar characters are fixed text, identical on every label; only the encoded
            // barcode value beneath them changes.
            sb.AppendLine($"  <div class=\"barcode\">||| | |||| ||| ||||<br>{WebUtility.HtmlEncode(item.Barcode)}</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        public static string BuildA4LabelSheetHtml(List<ProductLabelItem> items, BusinessSectorDefinition sector = null)
        {
            var activeSector = sector ?? _activeSector;
            string themeColor = !string.IsNullOrWhiteSpace(activeSector?.ThemeColorHex) ? activeSector.ThemeColorHex : "#047857";

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>Planche d'Étiquettes A4 (24 par page)</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("  @page { size: A4; margin: 10mm; }");
            sb.AppendLine("  body { margin: 0; font-family: 'Segoe UI', Arial, sans-serif; }");
            sb.AppendLine("  .grid { display: grid; grid-template-columns: repeat(3, 1fr); gap: 4mm; width: 100%; }");
            sb.AppendLine("  .label-cell { border: 1px solid #E2E8F0; border-radius: 4px; padding: 6px; text-align: center; height: 33mm; display: flex; flex-direction: column; justify-content: space-between; }");
            sb.AppendLine("  .p-name { font-size: 11px; font-weight: bold; color: #0F172A; max-height: 26px; overflow: hidden; line-height: 1.2; }");
            sb.AppendLine("  .p-ref { font-size: 9px; color: #64748B; }");
            sb.AppendLine($"  .p-price {{ font-size: 17px; font-weight: 900; color: {themeColor}; }}");
            sb.AppendLine("  .p-barcode { font-family: monospace; font-size: 9px; letter-spacing: 1px; color: #1E293B; }");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class=\"grid\">");
            // Each product is repeated PrintQuantity times as separate grid cells, and a quantity
            // of zero or less emits none. The CSS grid lays the cells out three per row.
            foreach (var item in items)
            {
                for (int i = 0; i < item.PrintQuantity; i++)
                {
                    sb.AppendLine("<div class=\"label-cell\">");
                    sb.AppendLine($"  <div class=\"p-name\">{WebUtility.HtmlEncode(item.Name)}</div>");
                    // Unlike the single label, sheet cells carry no sector emoji; here the sector
                    // only sets the price colour.
                    sb.AppendLine($"  <div class=\"p-ref\">Réf : {WebUtility.HtmlEncode(item.Reference ?? item.Sku)}</div>");
                    sb.AppendLine($"  <div class=\"p-price\">{item.Price:0.000} DT</div>");
                    sb.AppendLine($"  <div class=\"p-barcode\">|||| ||| |||| ||||<br>{WebUtility.HtmlEncode(item.Barcode)}</div>");
                    sb.AppendLine("</div>");
                }
            }
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }
    }
}
