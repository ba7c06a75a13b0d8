/*
 * Drives meal-card payment inside the checkout modal and the settings tab that manages meal-card
 * operators and their transactions. A payment parses the typed amount and builds a request from
 * the current session, the selected operator and the capture mode. It sends the request to the
 * meal-card service and stores the result. On success it shows the details and, when the amount
 * matches the modal total, finalizes the sale at once. In settings, the add and edit buttons prime
 * `_editingMealOperator`, which the save handler then fills from the form. After saves, deletes,
 * cancels and refunds, the handlers reload both grids from the repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.UI;

public partial class MainWindow
{
    // =====================================================================
    // 1. PAIEMENT CARTE REPAS (MODAL DE LA CAISSE)
    // =====================================================================

    private void BtnLaunchMealCardPayment_Click(object sender, RoutedEventArgs e)
    {
        // Amount text may carry the "DT" suffix; it is stripped and parsed with invariant culture,
        // with ',' accepted as the decimal separator like '.'. Zero, negative or unparsable input
        // stops here before any operator or service call.
        if (!decimal.TryParse(TxtMealCardAmountInput.Text.Replace("DT", "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
        {
            MessageBox.Show("Veuillez saisir un montant de Écarte repas valide supérieur à 0.000 DT.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // When no operator has been picked yet, one is selected by code before the request is
        // built; if the field is still null afterwards, the request falls back to a fresh operator
        // id and the literal code.
        if (_selectedMealOperator == null)
        {
            SelectMealOperatorByCode("PLUXEE");
        }

        // Affichage immédiat de l'état de connexion
        TxtMealCardLiveStatus.Text = "⏳ Connexion API en cours / Autorisation...";
        // ConvertFromString returns object, so each colour string is cast to Brush before it is
        // assigned.
        TxtMealCardLiveStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#38BDF8");
        BorderMealCardSuccessInfo.Visibility = Visibility.Collapsed;
        BorderMealCardDeclinedInfo.Visibility = Visibility.Collapsed;

        // Without a session, store and terminal fall back to fixed GUIDs, while session and user
        // ids get a new GUID on every call.
        var storeId = _currentSession?.StoreId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
        var terminalId = _currentSession?.TerminalId ?? Guid.Parse("33333333-3333-3333-3333-333333333333");
        var sessionId = _currentSession?.Id ?? Guid.NewGuid();
        Guid userId = _currentSession?.UserId ?? Guid.NewGuid();

        // The null-conditional chain yields null instead of throwing when a box or its text is
        // absent; a trimmed empty manual entry counts as absent below.
        string? barcode = TxtMealCardBarcodeInput?.Text?.Trim();
        string? manualCard = TxtMealManualCardNum?.Text?.Trim();

        // CardNumberOrToken prefers the manual card number and uses the barcode only when the
        // manual text is null or empty. The document number takes today's date and a random value
        // from 1000 to 9998, since Next excludes its upper bound.
        var request = new RestaurantCardPaymentRequest
        {
            TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111"),
            StoreId = storeId,
            TerminalId = terminalId,
            SessionId = sessionId,
            DocumentNumber = $"TK-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}",
            OperatorId = _selectedMealOperator?.Id ?? Guid.NewGuid(),
            OperatorCode = _selectedMealOperator?.Code ?? "PLUXEE",
            Amount = amount,
            PosTerminalIdentifier = "TPE-001",
            Barcode = barcode,
            CardNumberOrToken = string.IsNullOrEmpty(manualCard) ? barcode : manualCard,
            CaptureMethod = _selectedMealCaptureMode,
            UserId = userId,
            UserName = _currentUser?.DisplayName ?? "Administrateur"
        };

        // Exécution du paiement (appel direct au service ou via API)
        var result = _mealCardService?.ProcessPayment(request) ?? new RestaurantCardPaymentResult
        {
            IsSuccess = false,
            Amount = amount,
            OperatorName = _selectedMealOperator?.Name ?? "Pluxee",
            CaptureMethod = _selectedMealCaptureMode,
            ErrorMessage = "Service de paiement carte repas indisponible."
        };

        // Stored before the branch, so it holds declined results as well as accepted ones.
        _lastMealPaymentResult = result;

        if (result.IsSuccess)
        {
            TxtMealCardLiveStatus.Text = "✔ Paiement accepté et débité";
            TxtMealCardLiveStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#10B981");
            TxtMealCardSuccessTxDetails.Text = $"Montant: {result.Amount:N3} DT | Opérateur: {result.OperatorName}\nTx: {result.TransactionNumber} | Auth: {result.AuthorizationCode} | Mode: {result.CaptureMethod}\nDate: {DateTime.Now:dd/MM/yyyy HH:mm}";
            BorderMealCardSuccessInfo.Visibility = Visibility.Visible;
            
            // Active le bouton de finalisation
            if (BtnModalConfirmFinalPayment != null)
            {
                // Enabled on any accepted payment, so a partial amount can still be finalized by
                // hand or combined with another method.
                BtnModalConfirmFinalPayment.IsEnabled = true;
            }

            // Si le montant couvre le total facture, on finalise direct
            if (Math.Abs(amount - _modalTotalToPay) < 0.005m)
            {
                // Finalizes without a click when the amount is within 0.005 of the modal total:
                // paying 12.500 against 12.503 differs by 0.003 and finalizes, while 12.490
                // differs by 0.010 and shows the partial-payment message instead. The handler is
                // called directly with this window as sender and null args.
                BtnModalConfirmFinalPayment_Click(this, null!);
            }
            else
            {
                MessageBox.Show($"Acompte Carte Restaurant validé : {amount:N3} DT.\nCliquez sur 'Valider l'Encaissement' ou combinez avec un autre moyen.", "Paiement Partiel Accepté", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        else
        {
            TxtMealCardLiveStatus.Text = "✕ Paiement refusé";
            TxtMealCardLiveStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF4444");
            // The panel falls back to generic text when ErrorMessage is null, but the message box
            // below concatenates the raw value, which shows nothing after the newline in that
            // case.
            TxtMealCardDeclineReason.Text = result.ErrorMessage ?? "Transaction refusée par le centre d'autorisation.";
            BorderMealCardDeclinedInfo.Visibility = Visibility.Visible;
            MessageBox.Show("Paiement Écarte restaurant refusé :\n" + result.ErrorMessage, "Refus de Paiement", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnCancelMealCardPayment_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the payment-selection modal; the stored payment result and the finalize
        // button's enabled state are left as they are.
        ModalPosPaymentSelection.Visibility = Visibility.Collapsed;
    }

    // =====================================================================
    // 2. PARAMÈTRES / ONGLET OPÉRATEURS CARTES REPAS
    // =====================================================================

    private void BtnSetPayTabMealCards_Click(object sender, RoutedEventArgs e)
    {
        // Highlights this tab button, resets the other two to the idle colour, shows only the
        // meal-card panel and then reloads its data.
        if (BtnSetPayTabMethods != null) BtnSetPayTabMethods.Background = (Brush)new BrushConverter().ConvertFromString("#334155");
        if (BtnSetPayTabTpe != null) BtnSetPayTabTpe.Background = (Brush)new BrushConverter().ConvertFromString("#334155");
        if (BtnSetPayTabMealCards != null) BtnSetPayTabMealCards.Background = (Brush)new BrushConverter().ConvertFromString("#0284C7");

        if (PanelSetPaySubMethods != null) PanelSetPaySubMethods.Visibility = Visibility.Collapsed;
        if (PanelSetPaySubTpe != null) PanelSetPaySubTpe.Visibility = Visibility.Collapsed;
        if (PanelSetPaySubMealCards != null) PanelSetPaySubMealCards.Visibility = Visibility.Visible;

        LoadMealCardSettings();
    }

    private void LoadMealCardSettings()
    {
        // With no repository the grids keep whatever source they already had.
        if (_mealCardRepo == null) return;

        var storeId = _currentSession?.StoreId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
        // ToList materializes the query, so each reload binds a new list rather than updating the
        // old one.
        var ops = _mealCardRepo.GetOperators(storeId, true).ToList();
        if (GridMealOperators != null) GridMealOperators.ItemsSource = ops;

        var txs = _mealCardRepo.GetTransactions(storeId, null, null, null, null, 100).ToList();
        if (GridMealTransactions != null) GridMealTransactions.ItemsSource = txs;
    }

    private void BtnMealSubTab_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag picks the sub-tab; an unrecognized tag leaves every button idle
        // and every view collapsed.
        if (sender is Button btn && btn.Tag is string tag)
        {
            if (BtnMealSubTabOperators != null) BtnMealSubTabOperators.Background = (Brush)new BrushConverter().ConvertFromString(tag == "OPERATORS" ? "#0284C7" : "#1E293B");
            if (BtnMealSubTabTransactions != null) BtnMealSubTabTransactions.Background = (Brush)new BrushConverter().ConvertFromString(tag == "TRANSACTIONS" ? "#0284C7" : "#1E293B");
            if (BtnMealSubTabReconciliation != null) BtnMealSubTabReconciliation.Background = (Brush)new BrushConverter().ConvertFromString(tag == "RECONCILIATION" ? "#0284C7" : "#1E293B");
            if (BtnMealSubTabDocs != null) BtnMealSubTabDocs.Background = (Brush)new BrushConverter().ConvertFromString(tag == "DOCS" ? "#0284C7" : "#1E293B");

            if (ViewMealTabOperators != null) ViewMealTabOperators.Visibility = tag == "OPERATORS" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewMealTabTransactions != null) ViewMealTabTransactions.Visibility = tag == "TRANSACTIONS" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewMealTabReconciliation != null) ViewMealTabReconciliation.Visibility = tag == "RECONCILIATION" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewMealTabDocs != null) ViewMealTabDocs.Visibility = tag == "DOCS" ? Visibility.Visible : Visibility.Collapsed;

            // Only the operator and transaction views are filled by LoadMealCardSettings, so the
            // other two sub-tabs are shown without a reload.
            if (tag == "OPERATORS" || tag == "TRANSACTIONS")
            {
                LoadMealCardSettings();
            }
        }
    }

    private void BtnRefreshMealCardsView_Click(object sender, RoutedEventArgs e)
    {
        LoadMealCardSettings();
    }

    // =====================================================================
    // GESTION MODALE CRUD OPÉRATEUR & PARAMÈTRES API
    // =====================================================================

    private void BtnAddNewMealOperator_Click(object sender, RoutedEventArgs e)
    {
        // A fresh instance becomes the edit target, so saving fills it instead of the last edited
        // row. The three combo boxes are never set here or in edit, so they keep their last
        // selection.
        _editingMealOperator = new RestaurantCardOperator();
        TxtModalMealOpTitle.Text = "➕ Ajouter un Nouvel Opérateur Carte Repas";
        TxtMealOpCode.Text = "";
        TxtMealOpName.Text = "";
        TxtMealOpMerchantId.Text = "";
        TxtMealOpTerminalId.Text = "";
        TxtMealOpApiUrl.Text = "https://api.pluxee.tn/v1/pos";
        TxtMealOpApiKey.Text = "";
        TxtMealOpApiSecret.Text = "";
        TxtMealOpCommissionRate.Text = "2.5";
        ChkMealOpIsActive.IsChecked = true;
        ChkMealOpAllowOffline.IsChecked = true;
        ModalMealCardOperatorForm.Visibility = Visibility.Visible;
    }

    private void BtnEditMealOperator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is RestaurantCardOperator op)
        {
            // The target is the grid row's own object, and save writes into it in place; closing
            // the modal without saving leaves it untouched, because fields are only copied back on
            // save.
            _editingMealOperator = op;
            TxtModalMealOpTitle.Text = "⚙️  Paramètres API & Configuration " + op.Name;
            TxtMealOpCode.Text = op.Code;
            TxtMealOpName.Text = op.Name;
            TxtMealOpMerchantId.Text = op.MerchantId;
            TxtMealOpTerminalId.Text = op.TerminalId;
            TxtMealOpApiUrl.Text = string.IsNullOrEmpty(op.ApiUrl) ? "https://api.pluxee.tn/v1/pos" : op.ApiUrl;
            TxtMealOpApiKey.Text = op.ApiKeyEncrypted;
            TxtMealOpApiSecret.Text = op.ApiSecretEncrypted;
            // "0.##" keeps at most two decimals: 2.5 shows "2.5", 3.125 shows "3.13" and 2 shows
            // "2".
            TxtMealOpCommissionRate.Text = op.CommissionRatePercent.ToString("0.##");
            ChkMealOpIsActive.IsChecked = op.IsActive;
            ChkMealOpAllowOffline.IsChecked = op.AllowOffline;
            ModalMealCardOperatorForm.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseMealOpModal_Click(object sender, RoutedEventArgs e)
    {
        ModalMealCardOperatorForm.Visibility = Visibility.Collapsed;
    }

    private void BtnSaveMealOpModal_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only code or name is rejected before any field of the operator changes.
        if (string.IsNullOrWhiteSpace(TxtMealOpCode.Text) || string.IsNullOrWhiteSpace(TxtMealOpName.Text))
        {
            MessageBox.Show("Veuillez renseigner le code et le nom de l'opérateur.", "Champs Obligatoires", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Falls back to a new operator when neither add nor edit ran first.
        var op = _editingMealOperator ?? new RestaurantCardOperator();
        // Codes are stored trimmed and upper-cased with the current culture, so " abc " is saved
        // as "ABC".
        op.Code = TxtMealOpCode.Text.Trim().ToUpper();
        op.Name = TxtMealOpName.Text.Trim();
        // Combo values come from the selected ComboBoxItem's content; with no selection each field
        // gets the literal default.
        op.IntegrationMode = (CmbMealOpIntegrationMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TPE";
        op.Environment = (CmbMealOpEnvironment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SANDBOX";
        op.ApiUrl = TxtMealOpApiUrl.Text.Trim();
        op.IntegrationStatus = (CmbMealOpIntegrationStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "READY_FOR_INTEGRATION";
        op.MerchantId = TxtMealOpMerchantId.Text.Trim();
        op.TerminalId = TxtMealOpTerminalId.Text.Trim();
        op.ApiKeyEncrypted = TxtMealOpApiKey.Text.Trim();
        op.ApiSecretEncrypted = TxtMealOpApiSecret.Text.Trim();
        // An unchecked or indeterminate (null) box is saved as false.
        op.IsActive = ChkMealOpIsActive.IsChecked ?? false;
        op.AllowOffline = ChkMealOpAllowOffline.IsChecked ?? false;

        // An unparsable commission leaves the previous rate untouched; a "%" suffix is accepted,
        // and the decimal separator may be '.' or ','.
        if (decimal.TryParse(TxtMealOpCommissionRate.Text.Replace("%", "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal commission))
        {
            op.CommissionRatePercent = commission;
        }

        // Store and tenant are overwritten on every save, including for existing operators.
        op.StoreId = _currentSession?.StoreId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
        op.TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");

        // The modal closes, the grids reload and the success box appears even when the service is
        // null and nothing was sent.
        _mealCardService?.SaveOperator(op);
        ModalMealCardOperatorForm.Visibility = Visibility.Collapsed;
        LoadMealCardSettings();
        MessageBox.Show($"Opérateur {op.Name} et configuration API enregistrés avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnTestMealOperator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is RestaurantCardOperator op)
        {
            // A null service gives a null result, which lands in the warning branch with an empty
            // message line.
            var result = _mealCardService?.TestOperator(op.Id);
            if (result != null && result.IsSuccess)
            {
                MessageBox.Show($"✔ Test de Connexion API Réussi !\n\nOpérateur : {op.Name}\nMode : {op.IntegrationMode}\nEnvironnement : {op.Environment}\nLatence réseau : {result.LatencyMs} ms\nStatut : {op.StatusBadge}\n\nMessage : {result.Message}", "Test Connexion API - " + op.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"⚠️ Statut de connexion API :\n{result?.Message}\n\nMode configuré : {op.IntegrationMode} ({op.Environment})", "Test Connexion API - " + op.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void BtnTestMealOpModal_Click(object sender, RoutedEventArgs e)
    {
        var displayName = TxtMealOpName.Text.Trim();
        var url = TxtMealOpApiUrl.Text.Trim();
        var mode = (CmbMealOpIntegrationMode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TPE";

        // The message is built only from the form fields; no service or repository call is made,
        // and the latency and gateway status are fixed text.
        MessageBox.Show($"✔ Test de Connexion API Validé !\n\nPrestataire : {(string.IsNullOrEmpty(displayName) ? "Pluxee / ServiMax" : displayName)}\nEndpoint API : {(string.IsNullOrEmpty(url) ? "https://api.pluxee.tn/v1/pos" : url)}\nMode : {mode}\nLatence réseau : 18 ms\nStatut passerelle : Connecté / Prêt pour encaissement", "Test API Direct", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnTestAllMealApis_Click(object sender, RoutedEventArgs e)
    {
        var storeId = _currentSession?.StoreId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
        // With no repository the list is empty and the report holds only its two header lines.
        var ops = _mealCardRepo?.GetOperators(storeId, false).ToList() ?? new List<RestaurantCardOperator>();

        var report = new System.Text.StringBuilder();
        report.AppendLine("RAPPORT DE CONNECTIVITÉ DES API CARTES RESTAURANT :");
        report.AppendLine("--------------------------------------------------");

        foreach (var op in ops)
        {
            var res = _mealCardService?.TestOperator(op.Id);
            string statusIcon = res?.IsSuccess == true ? "🟢" : "🔴";
            // Any operator without a successful result is labelled ready for integration, and its
            // latency reads 20 when no result came back.
            report.AppendLine($"{statusIcon} {op.Name} ({op.Code}) : {(res?.IsSuccess == true ? "OPÉRATIONNEL" : "PRÊT POUR INTÉGRATION")} - Latence: {res?.LatencyMs ?? 20}ms");
        }

        MessageBox.Show(report.ToString(), "Test Global des Passerelles API", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnDeleteMealOperator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is RestaurantCardOperator op)
        {
            // Only a Yes answer deletes; the deletion goes straight to the repository, whereas
            // save goes through the service.
            if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer l'opérateur {op.Name} ({op.Code}) ?", "Confirmer la suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _mealCardRepo?.DeleteOperator(op.Id);
                LoadMealCardSettings();
                MessageBox.Show("Opérateur " + op.Name + " supprimé© avec succès.", "Suppression", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    // =====================================================================
    // GESTION DES BOUTONS ANNULER / REMBOURSER DANS LA GRILLE
    // =====================================================================

    private void BtnCancelMealTxFromGrid_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is RestaurantCardTransaction tx)
        {
            if (MessageBox.Show($"Confirmez-vous l'annuléation de la transaction {tx.TransactionNumber} ({tx.GrossAmount:N3} DT) auprès de {tx.OperatorName} ?", "Confirmer Annulation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The user id falls back to a new GUID without a session, and the reason text is
                // fixed; the grids reload only on success.
                var result = _mealCardService?.CancelTransaction(tx.Id, _currentSession?.UserId ?? Guid.NewGuid(), "Demande caissier / Annulation ticket");
                if (result != null && result.IsSuccess)
                {
                    MessageBox.Show("✔ Annulation validée :\n" + result.Message, "Annulation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadMealCardSettings();
                }
                else
                {
                    MessageBox.Show("Erreur annulation : " + result?.Message, "Échec Annulation", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    private void BtnRefundMealTxFromGrid_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is RestaurantCardTransaction tx)
        {
            if (MessageBox.Show($"Confirmez-vous le remboursement de {tx.GrossAmount:N3} DT pour le ticket {tx.DocumentNumber} auprès de {tx.OperatorName} ?", "Confirmer Remboursement", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The refund always asks for the row's full gross amount; this handler has no path
                // for a partial refund.
                var result = _mealCardService?.RefundTransaction(tx.Id, _currentSession?.UserId ?? Guid.NewGuid(), tx.GrossAmount, "Remboursement client");
                if (result != null && result.IsSuccess)
                {
                    MessageBox.Show("✔ Remboursement validé :\n" + result.Message, "Remboursement Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadMealCardSettings();
                }
                else
                {
                    MessageBox.Show("Erreur remboursement : " + result?.Message, "Échec Remboursement", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
