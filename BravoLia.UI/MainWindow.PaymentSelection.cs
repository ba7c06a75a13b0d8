/*
 * Drives the full-screen checkout modal of the main window: it fixes the amount to collect, shows
 * one payment form at a time and keeps the on-screen receipt preview in step with the chosen
 * method. OpenPosPaymentSelectionModal stores the total in _modalTotalToPay, fills the fixed
 * labels, then selects cash and reveals the modal; the handlers that compare or display amounts
 * read that stored total. SelectPayMethod records the choice in _selectedPaymentMethod, which
 * UpdateModalReceiptPreview uses to label the payment line. Typed amounts are read by turning
 * commas into dots and parsing with the invariant culture; in the quick-amount and mixed handlers
 * an empty or unparsable field counts as zero.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BravoLia.Core.Models;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    #region --- POS PAYMENT SELECTION MODAL ---

    /// <summary>
    /// Ouvre la modale d'encaissement plein écran avec les différents modes de paiement.
    /// Reprise des calculs de règlements espèces, TPE, chèques, etc.
    /// </summary>
    public void OpenPosPaymentSelectionModal(decimal amount = 0.0m)
    {
        // 1. Récupérer le montant à encaisser (les produits en cours d'élaboration)
        if (amount <= 0.0m && _cartItems != null && _cartItems.Any())
        {
            // A positive amount argument wins; otherwise cart lines are summed first.
            amount = _cartItems.Sum(i => i.TotalLine);
        }
        // _normalSaleItems is used only when the cart gave zero or less, so a positive cart total
        // makes this list be ignored even if it also has items.
        if (amount <= 0.0m && _normalSaleItems != null && _normalSaleItems.Any())
        {
            amount = _normalSaleItems.Sum(i => i.TotalTTC);
        }
        // With nothing positive from any source the method returns before touching any field, and
        // the modal stays hidden.
        if (amount <= 0.0m)
        {
            return; // Rien à encaisser
        }

        // Stored once here; the cash, mixed and preview code all compare against this value, so it
        // must be set before SelectPayMethod runs below.
        _modalTotalToPay = amount;

        // 2. Affichage des montants à payer sur les boutons fixes
        if (TxtModalCashTotalToPay != null)
            TxtModalCashTotalToPay.Text = $"{_modalTotalToPay:N3} DT";
        
        if (TxtModalCashRemaining != null)
            TxtModalCashRemaining.Text = $"{_modalTotalToPay:N3} DT";
            
        if (TxtModalCashChangeDue != null)
            TxtModalCashChangeDue.Text = "0,000 DT";
            
        // Left empty so the change calculation starts from nothing; quick bill and coin buttons
        // add onto whatever parses here, and an empty text counts as zero there.
        if (TxtModalCashReceivedInput != null)
            TxtModalCashReceivedInput.Text = ""; // Champ vide par défaut pour calcul dynamique

        if (TxtModalTpeTotalAmount != null)
            TxtModalTpeTotalAmount.Text = $"{_modalTotalToPay:N3} DT";

        if (TxtMealCardTotalDue != null)
            TxtMealCardTotalDue.Text = $"{_modalTotalToPay:N3} DT";

        // Unlike the other labels this uses the invariant culture with a dot separator, so 12.5
        // shows as 12.500 DT whatever the machine culture.
        if (TxtMealCardAmountInput != null)
            TxtMealCardAmountInput.Text = $"{_modalTotalToPay.ToString("0.000", CultureInfo.InvariantCulture)} DT";

        // Synchroniser le ticket de la facture avec le panier actuel
        if (TxtTicketSubtotalHt != null)
            TxtTicketSubtotalHt.Text = $"{(_modalTotalToPay / 1.19m):N3} DT";

        // The total is treated as tax-inclusive: dividing by 1.19 gives the pre-tax part and the
        // difference is the tax, so 119.000 shows 100.000 HT and 19.000 tax.
        // UpdateModalReceiptPreview writes the same three values again.
        if (TxtTicketTotalTax != null)
            TxtTicketTotalTax.Text = $"{(_modalTotalToPay - (_modalTotalToPay / 1.19m)):N3} DT";

        if (TxtTicketTotalTtc != null)
            TxtTicketTotalTtc.Text = $"{_modalTotalToPay:N3} DT";

        // Only the cart list is bound; when the cart is empty and the amount came from the
        // argument or _normalSaleItems, the ticket list keeps whatever source it had before.
        if (ListTicketItems != null && _cartItems != null && _cartItems.Any())
        {
            ListTicketItems.ItemsSource = _cartItems;
        }

        // Initialiser l'onglet Crédit
        InitModalCreditForm();

        // Sélectionner Espèces par défaut à l'ouverture
        SelectPayMethod("CASH");

        // Rafraîchir l'aperçu
        UpdateModalReceiptPreview();

        if (ModalPosPaymentSelection != null)
        {
            ModalPosPaymentSelection.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Only hides the modal; _modalTotalToPay, _selectedPaymentMethod and typed fields keep their
    /// values, and the next opening rewrites the totals and the cash input but not every form
    /// field.
    /// </summary>
    private void BtnClosePaymentSelectionModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalPosPaymentSelection != null)
        {
            ModalPosPaymentSelection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each tile forwards a fixed code that must match the cases in SelectPayMethod and
    /// UpdateModalReceiptPreview; OTHER has no case in the preview and falls to its default label.
    /// </summary>
    private void SelectPayMethodCash_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("CASH");
    private void SelectPayMethodCard_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("CARD");
    private void SelectPayMethodMealCard_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("MEAL_CARD");
    private void SelectPayMethodCheck_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("CHECK");
    private void SelectPayMethodTransfer_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("TRANSFER");
    private void SelectPayMethodOther_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("OTHER");
    private void SelectPayMethodCredit_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("CREDIT");
    private void SelectPayMethodMixed_Click(object sender, MouseButtonEventArgs e) => SelectPayMethod("MIXED");

    /// <summary>
    /// Works in two passes: each of the eight tiles, check icons and form panels is first reset to
    /// the inactive look and hidden, then only the one matching the code is highlighted and shown.
    /// An unrecognised code therefore leaves every panel hidden. Brushes are rebuilt from colour
    /// strings on each call.
    /// </summary>
    public void SelectPayMethod(string method)
    {
        _selectedPaymentMethod = method;

        // Remettre le style "Inactif" sur tous les boutons
        var darkBg = (SolidColorBrush)new BrushConverter().ConvertFromString("#0F172A");
        var darkBorder = (SolidColorBrush)new BrushConverter().ConvertFromString("#1E293B");
        var activeGreenBg = (SolidColorBrush)new BrushConverter().ConvertFromString("#064E3B");
        var activeGreenBorder = (SolidColorBrush)new BrushConverter().ConvertFromString("#10B981");
        var activeBlueBg = (SolidColorBrush)new BrushConverter().ConvertFromString("#0C4A6E");
        var activeBlueBorder = (SolidColorBrush)new BrushConverter().ConvertFromString("#0284C7");

        if (BorderMethodCash != null) { BorderMethodCash.Background = darkBg; BorderMethodCash.BorderBrush = darkBorder; }
        if (BorderMethodCard != null) { BorderMethodCard.Background = darkBg; BorderMethodCard.BorderBrush = darkBorder; }
        if (BorderMethodMealCard != null) { BorderMethodMealCard.Background = darkBg; BorderMethodMealCard.BorderBrush = darkBorder; }
        if (BorderMethodCheck != null) { BorderMethodCheck.Background = darkBg; BorderMethodCheck.BorderBrush = darkBorder; }
        if (BorderMethodTransfer != null) { BorderMethodTransfer.Background = darkBg; BorderMethodTransfer.BorderBrush = darkBorder; }
        if (BorderMethodOther != null) { BorderMethodOther.Background = darkBg; BorderMethodOther.BorderBrush = darkBorder; }
        if (BorderMethodCredit != null) { BorderMethodCredit.Background = darkBg; BorderMethodCredit.BorderBrush = darkBorder; }
        if (BorderMethodMixed != null) { BorderMethodMixed.Background = darkBg; BorderMethodMixed.BorderBrush = darkBorder; }

        // Cacher toutes les coches vertes
        if (IconCheckCash != null) IconCheckCash.Visibility = Visibility.Collapsed;
        if (IconCheckCard != null) IconCheckCard.Visibility = Visibility.Collapsed;
        if (IconCheckMealCard != null) IconCheckMealCard.Visibility = Visibility.Collapsed;
        if (IconCheckCheck != null) IconCheckCheck.Visibility = Visibility.Collapsed;
        if (IconCheckTransfer != null) IconCheckTransfer.Visibility = Visibility.Collapsed;
        if (IconCheckOther != null) IconCheckOther.Visibility = Visibility.Collapsed;
        if (IconCheckCredit != null) IconCheckCredit.Visibility = Visibility.Collapsed;
        if (IconCheckMixed != null) IconCheckMixed.Visibility = Visibility.Collapsed;

        // Cacher tous les panels de règlement
        if (PanelCashForm != null) PanelCashForm.Visibility = Visibility.Collapsed;
        if (PanelTpeForm != null) PanelTpeForm.Visibility = Visibility.Collapsed;
        if (PanelMealCardForm != null) PanelMealCardForm.Visibility = Visibility.Collapsed;
        if (PanelCheckForm != null) PanelCheckForm.Visibility = Visibility.Collapsed;
        if (PanelTransferForm != null) PanelTransferForm.Visibility = Visibility.Collapsed;
        if (PanelOtherForm != null) PanelOtherForm.Visibility = Visibility.Collapsed;
        if (PanelCreditForm != null) PanelCreditForm.Visibility = Visibility.Collapsed;
        if (PanelMixedForm != null) PanelMixedForm.Visibility = Visibility.Collapsed;

        // Activer le mode sélectionné
        if (BtnModalConfirmFinalPayment != null) BtnModalConfirmFinalPayment.IsEnabled = method != "MIXED";
        switch (method)
        {
            case "CASH":
                if (BorderMethodCash != null) { BorderMethodCash.Background = activeGreenBg; BorderMethodCash.BorderBrush = activeGreenBorder; }
                if (IconCheckCash != null) IconCheckCash.Visibility = Visibility.Visible;
                if (PanelCashForm != null) PanelCashForm.Visibility = Visibility.Visible;
                // Focus moves to the field the cashier fills next, here the cash received.
                if (TxtModalCashReceivedInput != null) TxtModalCashReceivedInput.Focus();
                break;

            case "CARD":
                if (BorderMethodCard != null) { BorderMethodCard.Background = activeBlueBg; BorderMethodCard.BorderBrush = activeBlueBorder; }
                if (IconCheckCard != null) IconCheckCard.Visibility = Visibility.Visible;
                if (PanelTpeForm != null) PanelTpeForm.Visibility = Visibility.Visible;
                break;

            case "MEAL_CARD":
                if (BorderMethodMealCard != null) { BorderMethodMealCard.Background = activeBlueBg; BorderMethodMealCard.BorderBrush = activeBlueBorder; }
                if (IconCheckMealCard != null) IconCheckMealCard.Visibility = Visibility.Visible;
                if (PanelMealCardForm != null) PanelMealCardForm.Visibility = Visibility.Visible;
                if (TxtMealCardBarcodeInput != null) TxtMealCardBarcodeInput.Focus();
                break;

            case "CHECK":
                if (BorderMethodCheck != null) { BorderMethodCheck.Background = activeGreenBg; BorderMethodCheck.BorderBrush = activeGreenBorder; }
                if (IconCheckCheck != null) IconCheckCheck.Visibility = Visibility.Visible;
                if (PanelCheckForm != null) PanelCheckForm.Visibility = Visibility.Visible;
                break;

            case "TRANSFER":
                if (BorderMethodTransfer != null) { BorderMethodTransfer.Background = activeGreenBg; BorderMethodTransfer.BorderBrush = activeGreenBorder; }
                if (IconCheckTransfer != null) IconCheckTransfer.Visibility = Visibility.Visible;
                if (PanelTransferForm != null) PanelTransferForm.Visibility = Visibility.Visible;
                break;

            case "OTHER":
                if (BorderMethodOther != null) { BorderMethodOther.Background = activeGreenBg; BorderMethodOther.BorderBrush = activeGreenBorder; }
                if (IconCheckOther != null) IconCheckOther.Visibility = Visibility.Visible;
                if (PanelOtherForm != null) PanelOtherForm.Visibility = Visibility.Visible;
                break;

            case "CREDIT":
                // Pink brushes are built only in this branch, so credit is the one method with its
                // own highlight colours.
                var activePinkBg = (SolidColorBrush)new BrushConverter().ConvertFromString("#831843");
                var activePinkBorder = (SolidColorBrush)new BrushConverter().ConvertFromString("#F472B6");
                if (BorderMethodCredit != null) { BorderMethodCredit.Background = activePinkBg; BorderMethodCredit.BorderBrush = activePinkBorder; }
                if (IconCheckCredit != null) IconCheckCredit.Visibility = Visibility.Visible;
                if (PanelCreditForm != null) PanelCreditForm.Visibility = Visibility.Visible;
                // InitModalCreditForm runs again on each switch to credit, in addition to the call
                // made when the modal opens.
                InitModalCreditForm();
                if (TxtModalCreditAcompte != null) TxtModalCreditAcompte.Focus();
                break;

            case "MIXED":
                if (BorderMethodMixed != null) { BorderMethodMixed.Background = activeGreenBg; BorderMethodMixed.BorderBrush = activeGreenBorder; }
                if (IconCheckMixed != null) IconCheckMixed.Visibility = Visibility.Visible;
                if (PanelMixedForm != null) PanelMixedForm.Visibility = Visibility.Visible;
                // Called directly with a null event argument, which the handler never reads, so
                // the current split is evaluated and the confirm button set at once.
                TxtModalMixed_TextChanged(this, null!);
                break;
        }

        // Refreshed last so the receipt label reflects the _selectedPaymentMethod set at the top.
        UpdateModalReceiptPreview();
    }

    // --- CALCULATRICE ESPÈCES ---
    private void BtnQuickBill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // A caption such as 20 DT loses its currency suffix and is parsed with the invariant
            // culture; a caption that does not parse makes the click do nothing.
            var content = btn.Content?.ToString()?.Replace(" DT", "").Trim();
            if (decimal.TryParse(content, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qty))
            {
                if (TxtModalCashReceivedInput != null)
                {
                    // The return value is ignored: an empty or unparsable field leaves current at
                    // zero, so from empty, tapping 20 then 10 gives 30.000. The result is written
                    // with the current culture's separator, which the comma-to-dot replace handles
                    // on the next tap.
                    decimal.TryParse(TxtModalCashReceivedInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal current);
                    TxtModalCashReceivedInput.Text = (current + qty).ToString("0.000");
                }
            }
        }
    }

    /// <summary>
    /// Same accumulation as BtnQuickBill_Click, applied to the coin buttons.
    /// </summary>
    private void BtnQuickCoin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            var content = btn.Content?.ToString()?.Replace(" DT", "").Trim();
            if (decimal.TryParse(content, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qty))
            {
                if (TxtModalCashReceivedInput != null)
                {
                    decimal.TryParse(TxtModalCashReceivedInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal current);
                    TxtModalCashReceivedInput.Text = (current + qty).ToString("0.000");
                }
            }
        }
    }

    private void BtnQuickExactCash_Click(object sender, RoutedEventArgs e)
    {
        if (TxtModalCashReceivedInput != null)
        {
            // When TxtModalCashReceivedInput_TextChanged handles this field, the exact total
            // yields a zero difference, so change due reads zero and the status shows the amount
            // as sufficient.
            TxtModalCashReceivedInput.Text = _modalTotalToPay.ToString("0.000");
        }
    }

    /// <summary>
    /// Recomputes on each edit as received minus _modalTotalToPay: zero or more is change due, a
    /// negative value is the amount still missing. For a 52.500 total, typing 60 gives 7.500 change
    /// and 0 remaining; typing 50 gives 0 change and 2.500 remaining.
    /// </summary>
    private void TxtModalCashReceivedInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // All three labels are required; without any of them the method exits before parsing and
        // the preview is not refreshed.
        if (TxtModalCashReceivedInput == null || TxtModalCashChangeDue == null || TxtModalCashRemaining == null) return;

        if (decimal.TryParse(TxtModalCashReceivedInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal received))
        {
            decimal diff = received - _modalTotalToPay;
            if (diff >= 0)
            {
                TxtModalCashChangeDue.Text = $"{diff:N3} DT";
                TxtModalCashChangeDue.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#34D399");
                TxtModalCashRemaining.Text = "0,000 DT";
                if (TxtModalCashStatusMsg != null)
                {
                    TxtModalCashStatusMsg.Text = "✔ Montant suffisant";
                    TxtModalCashStatusMsg.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#34D399");
                }
            }
            else
            {
                TxtModalCashChangeDue.Text = "0,000 DT";
                TxtModalCashChangeDue.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#94A3B8");
                TxtModalCashRemaining.Text = $"{Math.Abs(diff):N3} DT";
                if (TxtModalCashStatusMsg != null)
                {
                    TxtModalCashStatusMsg.Text = "⚠\uFE0F Montant insuffisant";
                    TxtModalCashStatusMsg.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#F87171");
                }
            }
        }
        else
        {
            // Empty or unparsable text resets change to zero and remaining to the full total, but
            // the status message and change colour keep their previous look.
            TxtModalCashChangeDue.Text = "0,000 DT";
            TxtModalCashRemaining.Text = $"{_modalTotalToPay:N3} DT";
        }

        UpdateModalReceiptPreview();
    }

    /// <summary>
    /// Mirrors another text box into the received field, so the received field's change calculation
    /// runs on the mirrored text.
    /// </summary>
    private void TxtModalCashOtherAmount_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox txt && TxtModalCashReceivedInput != null)
        {
            TxtModalCashReceivedInput.Text = txt.Text;
        }
    }

    // --- RÉPARTITION MIXTE ---
    private void TxtModalMixed_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Shared by the mixed split inputs and by SelectPayMethod. The cash, card, check and
        // status controls are required, while the meal card box is optional and counts as zero
        // when absent.
        if (TxtModalMixedCash == null || TxtModalMixedCard == null || TxtModalMixedCheck == null || TxtModalMixedStatus == null) return;

        decimal.TryParse(TxtModalMixedCash.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cash);
        decimal.TryParse(TxtModalMixedCard.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal card);
        decimal.TryParse(TxtModalMixedCheck.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal check);
        decimal.TryParse(TxtModalMixedMealCard?.Text?.Replace(',', '.') ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out decimal mealCard);

        // Unparsable boxes add zero, so a typo lowers the sum rather than blocking the check.
        decimal sum = cash + card + check + mealCard;
        decimal diff = _modalTotalToPay - sum;

        // Balanced means within 0.001 of the stored total. For 50.000, 20 cash plus 30 card gives
        // zero and enables confirm; 20 plus 35 gives -5.000, shown as a negative gap, and keeps it
        // disabled, so overpaying is refused like underpaying.
        if (Math.Abs(diff) < 0.001m)
        {
            TxtModalMixedStatus.Text = $"🟢 Équilibré (Total Réparti : {sum:0.000} DT)";
            TxtModalMixedStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#34D399");
            if (BtnModalConfirmFinalPayment != null) BtnModalConfirmFinalPayment.IsEnabled = true;
        }
        else
        {
            TxtModalMixedStatus.Text = $"🔴 Écart : {diff:0.000} DT restant à répartir";
            TxtModalMixedStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#F87171");
            if (BtnModalConfirmFinalPayment != null) BtnModalConfirmFinalPayment.IsEnabled = false;
        }

        UpdateModalReceiptPreview();
    }

    // --- MISE À JOUR DE L'APERÇU DU TICKET ---
    private void UpdateModalReceiptPreview()
    {
        // Rewrites the ticket totals from _modalTotalToPay with the same 1.19 split used at
        // opening, then labels the payment line by _selectedPaymentMethod; every method but credit
        // shows the full total on that line.
        if (TxtTicketTotalTtc != null)
            TxtTicketTotalTtc.Text = $"{_modalTotalToPay:N3} DT";
        
        if (TxtTicketSubtotalHt != null)
            TxtTicketSubtotalHt.Text = $"{(_modalTotalToPay / 1.19m):N3} DT";
        
        if (TxtTicketTotalTax != null)
            TxtTicketTotalTax.Text = $"{(_modalTotalToPay - (_modalTotalToPay / 1.19m)):N3} DT";

        // Both labels must exist for the method line to change; the remaining-amount reset below
        // runs regardless.
        if (TxtTicketMethodLabel != null && TxtTicketMethodAmount != null)
        {
            switch (_selectedPaymentMethod)
            {
                case "CASH":
                    TxtTicketMethodLabel.Text = " - ESPÈCES :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                case "CARD":
                    TxtTicketMethodLabel.Text = " - CARTE TPE :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                case "MEAL_CARD":
                    TxtTicketMethodLabel.Text = " - CARTE REPAS :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                case "CHECK":
                    TxtTicketMethodLabel.Text = " - CHÈQUE :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                case "TRANSFER":
                    TxtTicketMethodLabel.Text = " - VIREMENT :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                case "CREDIT":
                    // The down payment text may carry a DT suffix or a comma, both stripped; if it
                    // still does not parse, acc is zero and the full total is shown as credit.
                    decimal.TryParse(TxtModalCreditAcompte?.Text?.Replace(',', '.').Replace("DT", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal acc);
                    // Clamped at zero: a 100.000 total with a 30.000 down payment leaves 70.000,
                    // while a 120.000 down payment leaves 0.000 rather than a negative credit.
                    decimal creditRemain = Math.Max(0, _modalTotalToPay - acc);
                    TxtTicketMethodLabel.Text = " - CRÉDIT CLIENT :";
                    TxtTicketMethodAmount.Text = $"{creditRemain:N3} DT";
                    if (TxtTicketRemainingAmount != null)
                        TxtTicketRemainingAmount.Text = $"{creditRemain:N3} DT";
                    break;
                case "MIXED":
                    TxtTicketMethodLabel.Text = " - MIXTE :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
                // OTHER and any unrecognised code land here.
                default:
                    TxtTicketMethodLabel.Text = " - AUTRE :";
                    TxtTicketMethodAmount.Text = $"{_modalTotalToPay:N3} DT";
                    break;
            }
        }

        // Outside credit the remaining line is forced to zero; the credit case sets its own value
        // above, so this check keeps it from being overwritten.
        if (TxtTicketRemainingAmount != null && _selectedPaymentMethod != "CREDIT")
        {
            TxtTicketRemainingAmount.Text = "0,000 DT";
        }
    }

    // --- IMPRESSION DU TICKET THERMIQUE ---
    private void BtnModalPrintTicket_Click(object sender, RoutedEventArgs e)
    {
        // Only shows an information message; this handler sends nothing to a printer.
        MessageBox.Show("Impression du ticket thermique en cours...", "Ticket POS", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    #endregion
}
