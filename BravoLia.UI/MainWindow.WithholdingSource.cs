/*
 * Drives the withholding-tax form in the main window. Choosing a third-party type refills the
 * third-party list, and picking a party copies its tax number into the form. Any change to
 * amounts, operation type or VAT rate recomputes the VAT, total, withholding and net figures. The
 * print actions turn a stored registry entry into certificate HTML and show it in a modal preview.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;

namespace BravoLia.UI;

public partial class MainWindow
{
    private void PopulateWithholdingThirdParties()
    {
        // Handlers can run before the named controls are assigned, so every control access here
        // and below is guarded against null.
        if (CmbRsThirdParty == null) return;
        CmbRsThirdParty.Items.Clear();

        // Index 0, or a missing type combo, means suppliers; any other index means customers.
        if ((CmbRsThirdPartyType?.SelectedIndex ?? 0) == 0)
        {
            // A missing service gives an empty list, which leaves the combo cleared with nothing
            // selected.
            var suppliers = _supplierService?.GetSuppliers(null, false) ?? Enumerable.Empty<Supplier>();
            foreach (var s in suppliers)
            {
                // The entity is kept in Tag so the selection handler can read its tax number back
                // without a lookup.
                CmbRsThirdParty.Items.Add(new ComboBoxItem
                {
                    Content = s.Name + " (" + (s.TaxNumber ?? "N/A") + ")",
                    Tag = s
                });
            }
        }
        else
        {
            var customers = _customerService?.GetCustomers(null, false) ?? Enumerable.Empty<Customer>();
            foreach (var c in customers)
            {
                CmbRsThirdParty.Items.Add(new ComboBoxItem
                {
                    Content = c.Name + " (" + (c.TaxId ?? "N/A") + ")",
                    Tag = c
                });
            }
        }

        if (CmbRsThirdParty.Items.Count > 0)
        {
            // Selecting the first item raises CmbRsThirdParty_SelectionChanged, which fills the
            // tax number box.
            CmbRsThirdParty.SelectedIndex = 0;
        }
    }

    private void CmbRsThirdPartyType_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        PopulateWithholdingThirdParties();
    }

    private void CmbRsThirdParty_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // After Items.Clear() the selection is null, so this does nothing and the tax number box
        // keeps its old text.
        if (CmbRsThirdParty?.SelectedItem is ComboBoxItem item)
        {
            if (item.Tag is Supplier s)
            {
                if (TxtRsTaxNumber != null) TxtRsTaxNumber.Text = s.TaxNumber ?? "";
            }
            else if (item.Tag is Customer c)
            {
                if (TxtRsTaxNumber != null) TxtRsTaxNumber.Text = c.TaxId ?? "";
            }
        }
    }

    private void CmbRsOperationType_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The operation's Tag holds its withholding rate as a string, which is shown here and
        // parsed again during the calculation.
        if (CmbRsOperationType?.SelectedItem is ComboBoxItem item && item.Tag is string rateStr)
        {
            if (TxtRsRate != null)
            {
                TxtRsRate.Text = rateStr + " %";
            }
        }
        CalculateWithholdingAmounts();
    }

    private void CmbRsVatRate_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        CalculateWithholdingAmounts();
    }

    private void TxtRsAmounts_TextChanged(object? sender, TextChangedEventArgs e)
    {
        CalculateWithholdingAmounts();
    }

    private void CalculateWithholdingAmounts()
    {
        if (TxtRsGrossAmount == null || TxtRsWithholdingAmount == null || TxtRsNetAmount == null) return;

        // Spaces are removed and commas become decimal points, so "1 000,5" parses as 1000.5; when
        // parsing fails, grossAmount is 0.
        decimal.TryParse(TxtRsGrossAmount.Text?.Replace(" ", "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal grossAmount);

        // 19 is used only when no VAT item with a string Tag is selected; an unparsable Tag sets
        // the rate to 0, because TryParse writes 0 on failure.
        decimal vatRate = 19m;
        if (CmbRsVatRate?.SelectedItem is ComboBoxItem vatItem && vatItem.Tag is string vatRateStr)
        {
            decimal.TryParse(vatRateStr, NumberStyles.Any, CultureInfo.InvariantCulture, out vatRate);
        }

        decimal vatAmount = (grossAmount * vatRate) / 100m;
        decimal totalTtc = grossAmount + vatAmount;

        decimal whRate = 0.5m;
        var opItem = CmbRsOperationType?.SelectedItem as ComboBoxItem;
        if (opItem?.Tag is string opRateStr)
        {
            // As with the VAT rate, an unparsable Tag sets whRate to 0 rather than keeping 0.5.
            decimal.TryParse(opRateStr, NumberStyles.Any, CultureInfo.InvariantCulture, out whRate);
        }

        decimal whAmount = 0m;
        // Operations whose label contains "RS TVA" withhold from the VAT amount only; all others
        // withhold from the full total. Example: gross 1000 at 19% gives VAT 190 and total 1190,
        // and a 0.5% rate withholds 0.95 for "RS TVA" or 5.95 otherwise, leaving a net of 1189.05
        // or 1184.05.
        if (opItem?.Content?.ToString()?.Contains("RS TVA") == true)
        {
            whAmount = (vatAmount * whRate) / 100m;
        }
        else
        {
            whAmount = (totalTtc * whRate) / 100m;
        }

        decimal netAmount = totalTtc - whAmount;
        // A negative net, for example from a negative gross, is shown as zero.
        if (netAmount < 0) netAmount = 0m;

        if (TxtRsVatAmount != null) TxtRsVatAmount.Text = vatAmount.ToString("N3") + " DT";
        if (TxtRsTotalTtc != null) TxtRsTotalTtc.Text = totalTtc.ToString("N3") + " DT";
        if (TxtRsWithholdingAmount != null) TxtRsWithholdingAmount.Text = whAmount.ToString("N3") + " DT";
        if (TxtRsNetAmount != null) TxtRsNetAmount.Text = netAmount.ToString("N3") + " DT";
    }

    private void BtnRsResetForm_Click(object sender, RoutedEventArgs e)
    {
        if (TxtRsGrossAmount != null) TxtRsGrossAmount.Text = "1000.000";
        // The reference is built from the current time to the minute, so two resets within the
        // same minute give the same reference.
        if (TxtRsDocRef != null) TxtRsDocRef.Text = "FAC-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
        if (DpRsDocDate != null) DpRsDocDate.SelectedDate = DateTime.Today;
        if (CmbRsOperationType != null) CmbRsOperationType.SelectedIndex = 0;
        if (CmbRsVatRate != null) CmbRsVatRate.SelectedIndex = 0;

        // Setting the text and indexes may already have fired the change handlers; this call makes
        // sure the totals are recomputed.
        CalculateWithholdingAmounts();
    }

    private void BtnRsPrintDirect_Click(object sender, RoutedEventArgs e)
    {
        // Prints the first item in _withholdingEntries; when the collection is empty, it falls
        // back to the save-and-print handler.
        if (_withholdingEntries.FirstOrDefault() is { } lastEntry)
        {
            PrintWithholdingCert(lastEntry);
        }
        else
        {
            BtnRsSaveAndPrint_Click(sender, e);
        }
    }

    private void BtnRsGridPrint_Click(object sender, RoutedEventArgs e)
    {
        // Each grid row's print button carries the entry Id in its Tag.
        if (sender is Button btn && btn.Tag is Guid id)
        {
            if (_withholdingEntries.FirstOrDefault(x => x.Id == id) is { } entry)
            {
                PrintWithholdingCert(entry);
            }
        }
    }

    private void PrintWithholdingCert(WithholdingRegistryEntry entry)
    {
        try
        {
            var company = GetCurrentCompanyDocumentSettings();
            // Each sender field falls back to a fixed literal when the company settings are
            // missing or the value is blank.
            var senderName = !string.IsNullOrWhiteSpace(company?.CompanyName) ? company.CompanyName : "SOCIETE EXEMPLE";
            var senderTaxReg = !string.IsNullOrWhiteSpace(company?.TaxNumber) ? company.TaxNumber : "0000000X/A/M/000";
            var senderAddress = !string.IsNullOrWhiteSpace(company?.Address) ? company.Address : "Rue Exemple Km 1 - 1000 Villexemple";

            var receiverName = !string.IsNullOrWhiteSpace(entry.ThirdPartyName) ? entry.ThirdPartyName : "TIERS BÉNÉFICIAIRE";
            var receiverTaxReg = !string.IsNullOrWhiteSpace(entry.TaxNumber) ? entry.TaxNumber : "";
            // Unlike receiverTaxReg, this passes TaxNumber unchanged, so it may be null or blank.
            var receiverNationalId = entry.TaxNumber;
            var receiverCountry = "Tunisie";

            var html = BravoLia.Printing.A4DocumentBuilder.BuildWithholdingCertificateHtml(
                entry.CertificateNumber,
                entry.Date,
                senderName,
                senderTaxReg,
                senderAddress,
                receiverName,
                receiverTaxReg,
                receiverNationalId,
                receiverCountry,
                entry.OperationType,
                entry.GrossAmount,
                entry.WithholdingRate,
                entry.WithholdingAmount,
                entry.NetAmount,
                entry.DocRef,
                "VILLEXEMPLE",
                false);

            var previewWindow = new DocumentPreviewWindow(html, "CERTIFICAT DE RETENUE D'IMPÔTS (TUNISIE)", "OFFICIEL", entry.CertificateNumber)
            {
                Owner = this
            };
            // ShowDialog blocks until the preview closes; errors from building the HTML or opening
            // the preview are reported in the message box below.
            previewWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de la génération du certificat de retenue à la source : " + ex.Message, "Erreur Impression", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
