/*
 * Drives the electronic-invoice modal in the main window. A click picks an invoice, either from
 * the clicked element's data context or from the invoice grid, then opens the modal. The modal
 * shows the stored document's status, TTN reference, SHA-256 hash, XML preview and audit log. The
 * generate, sign and submit handlers call a lazily created EInvoiceService, keep the returned
 * document in _currentEInvoiceDoc, copy its status onto the selected invoice and redraw through
 * RefreshEInvoiceModalDisplay. Because _selectedInvoiceForEInvoice and _currentEInvoiceDoc carry
 * state between handlers, the modal must be opened through BtnEInvoiceAction_Click before any step
 * button works. A separate loader fills the settings page from the tenant's configuration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Application.Services;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves the service once and caches it in _eInvoiceService, so every later call returns the
    /// same instance. It tries the DI container first. If the container is null or lacks the
    /// service, the ?. yields null and it builds one by hand from the window's _commercialService
    /// and a database context.
    /// </summary>
    private Application.Services.EInvoice.EInvoiceService GetEInvoiceService()
    {
        if (_eInvoiceService == null)
        {
            _eInvoiceService = App.ServiceProvider?.GetService(typeof(Application.Services.EInvoice.EInvoiceService)) as Application.Services.EInvoice.EInvoiceService;
            if (_eInvoiceService == null)
            {
                // The database context also comes from the container when possible. Otherwise a
                // fresh SqliteDatabaseContext is created, so the fallback works even with no
                // ServiceProvider at all.
                var db = App.ServiceProvider?.GetService(typeof(SqliteDatabaseContext)) as SqliteDatabaseContext ?? new SqliteDatabaseContext();
                _eInvoiceService = new Application.Services.EInvoice.EInvoiceService(db, _commercialService);
            }
        }
        return _eInvoiceService;
    }

    /// <summary>
    /// Public click handler shared by row buttons and a toolbar button. The sender's DataContext
    /// wins over the grid selection, so a button inside a row opens that row's invoice even when
    /// another row is selected.
    /// </summary>
    public void BtnEInvoiceAction_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Invoice? invoice = null;
            if (sender is FrameworkElement fe && fe.DataContext is Invoice inv)
            {
                invoice = inv;
            }
            else
            {
                if (GridInvoices != null && GridInvoices.SelectedItem is Invoice sel)
                {
                    invoice = sel;
                }
            }

            // When neither source yields an Invoice, only an information box appears; the shared
            // fields keep their previous values.
            if (invoice == null)
            {
                MessageBox.Show("Veuillez sélectionner une facture pour accéder au module Facturation Électronique TTN.", "Facture requise", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Stored before opening because the generate handler, the audit tab and the refresh
            // all read the invoice from this field rather than from the grid.
            _selectedInvoiceForEInvoice = invoice;
            OpenEInvoiceModal(invoice);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur d'ouverture du module e-Facture : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns silently when the modal element is absent. Otherwise it fills the header from the
    /// invoice and the tenant configuration, loads the stored document, redraws, and only then
    /// makes the modal visible.
    /// </summary>
    private void OpenEInvoiceModal(Invoice invoice)
    {
        if (ModalEInvoiceAction == null) return;

        var svc = GetEInvoiceService();
        var config = svc.GetConfiguration(_tenantId);

        if (TxtEInvModalDocSummary != null)
        {
            // A null customer name shows as "Comptoir", and the total uses three decimals, so
            // 1234.5 becomes "1234.500 DT".
            TxtEInvModalDocSummary.Text = $"Facture N° {invoice.DocumentNumber} | Client : {invoice.CustomerName ?? "Comptoir"} | Date : {invoice.CreatedAt:dd/MM/yyyy} | Total TTC : {invoice.TotalAmount:0.000} DT";
        }

        if (TxtEInvModalEnvBadge != null && BadgeEInvEnv != null)
        {
            // Exact, case-sensitive comparison: any other value, including null or "production",
            // produces the TEST badge and its amber colours.
            bool isProd = config.Environment == "PRODUCTION";
            TxtEInvModalEnvBadge.Text = isProd ? "ENV: PRODUCTION" : "ENV: TEST (HOMOLOGATION)";
            BadgeEInvEnv.Background = new System.Windows.Media.SolidColorBrush(isProd ? System.Windows.Media.Color.FromRgb(127, 29, 29) : System.Windows.Media.Color.FromRgb(120, 53, 15));
            BadgeEInvEnv.BorderBrush = new System.Windows.Media.SolidColorBrush(isProd ? System.Windows.Media.Color.FromRgb(239, 68, 68) : System.Windows.Media.Color.FromRgb(245, 158, 11));
        }

        // Refresh treats a null document as DRAFT, so an invoice with nothing generated yet still
        // shows a consistent modal.
        _currentEInvoiceDoc = svc.GetEInvoiceDocument(invoice.Id);
        RefreshEInvoiceModalDisplay();

        ModalEInvoiceAction.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds every modal field from the two shared fields, checking each control for null. Every
    /// action handler calls it after replacing _currentEInvoiceDoc, so the display never keeps
    /// values from the previous document.
    /// </summary>
    private void RefreshEInvoiceModalDisplay()
    {
        var status = _currentEInvoiceDoc?.Status ?? "DRAFT";
        // The reference comes from the document first, then from the invoice's own EInvoiceTtnRef,
        // and "-" only when both are null.
        var ttnRef = _currentEInvoiceDoc?.TtnReferenceNumber ?? _selectedInvoiceForEInvoice?.EInvoiceTtnRef ?? "-";
        var hash = _currentEInvoiceDoc?.CanonicalHashSha256 ?? "-";

        if (TxtEInvModalStatus != null)
        {
            TxtEInvModalStatus.Text = GetStatusLabel(status);
        }
        if (BadgeEInvStatus != null)
        {
            BadgeEInvStatus.Background = GetStatusBrush(status);
        }
        if (TxtEInvModalTtnRef != null)
        {
            TxtEInvModalTtnRef.Text = ttnRef;
        }
        if (TxtEInvModalHash != null)
        {
            TxtEInvModalHash.Text = hash;
        }
        if (TxtEInvXmlPreview != null)
        {
            // Signed XML is preferred over raw XML, and an empty string counts as absent. A signed
            // document therefore always previews its signed form.
            if (!string.IsNullOrEmpty(_currentEInvoiceDoc?.SignedXmlContent))
            {
                TxtEInvXmlPreview.Text = _currentEInvoiceDoc.SignedXmlContent;
            }
            else if (!string.IsNullOrEmpty(_currentEInvoiceDoc?.RawXmlContent))
            {
                TxtEInvXmlPreview.Text = _currentEInvoiceDoc.RawXmlContent;
            }
            else
            {
                TxtEInvXmlPreview.Text = "Aucun document TEIF XML généré pour cette facture.\nCliquez sur '1. ⚙️ Générer XML TEIF' pour créer le fichier conforme à la norme TEIF 2.0.";
            }
        }

        // The audit log is queried again on each refresh, so entries written by the last action
        // appear at once.
        if (GridEInvAuditLogs != null && _selectedInvoiceForEInvoice != null)
        {
            var svc = GetEInvoiceService();
            var logs = svc.GetAuditLogs(_selectedInvoiceForEInvoice.Id);
            GridEInvAuditLogs.ItemsSource = logs;
        }

        if (TxtEInvModalMessage != null)
        {
            // Overwrites any earlier message with the neutral status line. Handlers that report a
            // result therefore set their own message after calling this method, not before.
            TxtEInvModalMessage.Text = "Document à jour. Statut actuel : " + GetStatusLabel(status);
            TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
        }
    }

    /// <summary>
    /// Maps status codes to French labels. An unknown code, including the empty string passed by
    /// the status check, is shown unchanged.
    /// </summary>
    private static string GetStatusLabel(string status)
    {
        return status switch
        {
            "DRAFT" => "BROUILLON (NON GÉNÉRÉE)",
            "TEIF_GENERATED" => "TEIF 2.0 GÉNÉRÉ",
            "VALIDATED" => "VALIDÉ CONFORME",
            "SIGNED" => "SIGNÉE ÉLECTRONIQUEMENT",
            "SUBMITTED" => "TRANSMIS À LA TTN",
            "ACCEPTED" => "ACCEPTÉ PAR LA TTN (OFFICIEL)",
            "REJECTED" => "REJETÉ PAR LA TTN",
            _ => status
        };
    }

    /// <summary>
    /// Unknown codes get the same slate colour as DRAFT. A new brush is built on each call, so
    /// callers never share a brush instance.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetStatusBrush(string status)
    {
        return status switch
        {
            "DRAFT" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
            "TEIF_GENERATED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 132, 199)),
            "VALIDATED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
            "SIGNED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(99, 102, 241)),
            "SUBMITTED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)),
            "ACCEPTED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),
            "REJECTED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105))
        };
    }

    /// <summary>
    /// Only hides the modal and keeps both shared fields. Reopening through the action button
    /// reloads the document anyway.
    /// </summary>
    private void BtnCloseEInvoiceModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalEInvoiceAction != null)
        {
            ModalEInvoiceAction.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Switches to the XML tab by toggling visibility and swapping the highlighted colours between
    /// the two tab buttons. The preview text is not reloaded here.
    /// </summary>
    private void BtnTabEInvXml_Click(object sender, RoutedEventArgs e)
    {
        if (TxtEInvXmlPreview != null) TxtEInvXmlPreview.Visibility = Visibility.Visible;
        if (GridEInvAuditLogs != null) GridEInvAuditLogs.Visibility = Visibility.Collapsed;

        if (BtnTabEInvXml != null)
        {
            BtnTabEInvXml.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
            BtnTabEInvXml.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
        }
        if (BtnTabEInvAudit != null)
        {
            BtnTabEInvAudit.Background = System.Windows.Media.Brushes.Transparent;
            BtnTabEInvAudit.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
        }
    }

    /// <summary>
    /// Besides the tab toggle, it reloads the audit log when an invoice is selected, so the list
    /// stays current even without a full refresh.
    /// </summary>
    private void BtnTabEInvAudit_Click(object sender, RoutedEventArgs e)
    {
        if (TxtEInvXmlPreview != null) TxtEInvXmlPreview.Visibility = Visibility.Collapsed;
        if (GridEInvAuditLogs != null) GridEInvAuditLogs.Visibility = Visibility.Visible;

        if (BtnTabEInvXml != null)
        {
            BtnTabEInvXml.Background = System.Windows.Media.Brushes.Transparent;
            BtnTabEInvXml.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
        }
        if (BtnTabEInvAudit != null)
        {
            BtnTabEInvAudit.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
            BtnTabEInvAudit.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
        }

        if (GridEInvAuditLogs != null && _selectedInvoiceForEInvoice != null)
        {
            var svc = GetEInvoiceService();
            var logs = svc.GetAuditLogs(_selectedInvoiceForEInvoice.Id);
            GridEInvAuditLogs.ItemsSource = logs;
        }
    }

    /// <summary>
    /// Does nothing without a selected invoice. The acting user falls back to _cashierId and
    /// "Administrateur" when no one is logged in, and the same fallback is repeated in the sign and
    /// submit handlers.
    /// </summary>
    private void BtnEInvGenerateTeif_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedInvoiceForEInvoice == null) return;

        try
        {
            // The service returns a success flag, the document and a validation result. The
            // document is used even when success is false.
            var (success, doc, validation) = GetEInvoiceService().PrepareAndGenerateTeif(
                _selectedInvoiceForEInvoice.Id,
                _currentUser?.Id ?? _cashierId,
                _currentUser?.FullName ?? "Administrateur");

            // The document and its status are kept even on validation failure. The warning below
            // then lists the errors, while the modal already shows the new state.
            _currentEInvoiceDoc = doc;
            _selectedInvoiceForEInvoice.EInvoiceStatus = doc.Status;
            // Refresh runs before the result message is written, because refresh overwrites
            // TxtEInvModalMessage.
            RefreshEInvoiceModalDisplay();

            if (success)
            {
                if (TxtEInvModalMessage != null)
                {
                    TxtEInvModalMessage.Text = "✅ Fichier XML TEIF 2.0 généré et validé avec succès (9 contrôles fiscaux conformes).";
                    TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                }
                MessageBox.Show("Le fichier XML TEIF 2.0 a été généré avec succès pour la facture " + _selectedInvoiceForEInvoice.DocumentNumber + ".\n\nEmpreinte SHA-256 : " + doc.CanonicalHashSha256, "Génération TEIF Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Joins with "\n• ", and the dialog adds the first "• ", so every error gets a
                // bullet: ["A","B"] becomes "• A\n• B".
                var errorsText = string.Join("\n• ", validation.BusinessErrors);
                if (TxtEInvModalMessage != null)
                {
                    TxtEInvModalMessage.Text = "❌ Erreurs fiscales détectées lors du contrôle TEIF.";
                    TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
                MessageBox.Show("Le document a été généré mais présente des anomalies fiscales :\n• " + errorsText, "Avertissement Validation TEIF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            if (TxtEInvModalMessage != null)
            {
                TxtEInvModalMessage.Text = "❌ Échec de génération TEIF : " + ex.Message;
                TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
            MessageBox.Show("Erreur lors de la génération TEIF :\n" + ex.Message, "Erreur Validation Fiscale", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Needs a document already loaded or generated. It signs by the document's InvoiceId rather
    /// than by the selected invoice, so the two fields must refer to the same invoice.
    /// </summary>
    private void BtnEInvSign_Click(object sender, RoutedEventArgs e)
    {
        if (_currentEInvoiceDoc == null)
        {
            MessageBox.Show("Veuillez d'abord générer le document XML TEIF avant de le signer.", "Étape préalable requise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var (success, doc, message) = GetEInvoiceService().SignTeif(
                _currentEInvoiceDoc.InvoiceId,
                _currentUser?.Id ?? _cashierId,
                _currentUser?.FullName ?? "Administrateur");

            _currentEInvoiceDoc = doc;
            // The selected invoice is checked for null before its status is updated, then the
            // modal is redrawn before the result is reported.
            if (_selectedInvoiceForEInvoice != null) _selectedInvoiceForEInvoice.EInvoiceStatus = doc.Status;
            RefreshEInvoiceModalDisplay();

            if (success)
            {
                if (TxtEInvModalMessage != null)
                {
                    TxtEInvModalMessage.Text = "🔏 Signature électronique qualifiée apposée avec succès.";
                    TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(99, 102, 241));
                }
                MessageBox.Show("Le document TEIF a été signé avec succès conformément aux exigences TunTrust / DigiGo.", "Signature Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (TxtEInvModalMessage != null)
                {
                    TxtEInvModalMessage.Text = "❌ Échec de signature : " + message;
                    TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
                MessageBox.Show("Échec de la signature électronique :\n" + message + "\n\nVérifiez vos paramètres de certificat dans Paramètres > 32. Facturation Électronique TTN.", "Erreur Signature", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            if (TxtEInvModalMessage != null)
            {
                TxtEInvModalMessage.Text = "❌ Échec de signature : " + ex.Message;
                TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
            MessageBox.Show("Erreur lors de la signature électronique :\n" + ex.Message, "Erreur Signature", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Declared async void as a WPF event handler, so the try/catch is the only place its
    /// exceptions are handled. After the await, WPF's synchronization context resumes on the UI
    /// thread, which lets the controls below be updated directly.
    /// </summary>
    private async void BtnEInvSubmitTtn_Click(object sender, RoutedEventArgs e)
    {
        if (_currentEInvoiceDoc == null)
        {
            MessageBox.Show("Veuillez d'abord générer et signer le document TEIF.", "Étape requise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The in-progress text is shown only while the await runs; the refresh after the call
            // replaces it.
            if (TxtEInvModalMessage != null)
            {
                TxtEInvModalMessage.Text = "🚀 Transmission vers la TTN en cours...";
                TxtEInvModalMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
            }

            var (success, doc, message) = await GetEInvoiceService().SubmitToTtnAsync(
                _currentEInvoiceDoc.InvoiceId,
                _currentUser?.Id ?? _cashierId,
                _currentUser?.FullName ?? "Administrateur");

            _currentEInvoiceDoc = doc;
            // Copies both the status and the TTN reference onto the invoice. The reference
            // fallback in the refresh and any grid bound to the invoice then show the new
            // reference.
            if (_selectedInvoiceForEInvoice != null && _currentEInvoiceDoc != null)
            {
                _selectedInvoiceForEInvoice.EInvoiceStatus = _currentEInvoiceDoc.Status;
                _selectedInvoiceForEInvoice.EInvoiceTtnRef = _currentEInvoiceDoc.TtnReferenceNumber;
            }
            RefreshEInvoiceModalDisplay();

            if (success)
            {
                MessageBox.Show("Transmission TTN effectuée avec succès !\n\nRéférence TTN : " + doc.TtnReferenceNumber + "\nStatut : " + doc.Status, "Transmission TTN Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // A null service message is shown as "Échec".
                MessageBox.Show("Résultat transmission TTN :\n" + (message ?? "Échec") + "\n\nNote : Les intégrations directes sans agrément officiel TTN actif sont taguées [TTN_OFFICIAL_SPEC_REQUIRED].", "Information TTN", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de la transmission vers la TTN :\n" + ex.Message, "Erreur Transmission", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the stored document again through GetEInvoiceDocument and redraws. Unlike the action
    /// handlers, it does not copy the status onto the selected invoice.
    /// </summary>
    private void BtnEInvCheckStatus_Click(object sender, RoutedEventArgs e)
    {
        if (_currentEInvoiceDoc == null) return;

        try
        {
            var svc = GetEInvoiceService();
            _currentEInvoiceDoc = svc.GetEInvoiceDocument(_currentEInvoiceDoc.InvoiceId);
            RefreshEInvoiceModalDisplay();
            // A null document after the reload gives an empty label, which GetStatusLabel passes
            // through unchanged.
            MessageBox.Show("Statut TTN actualisé : " + GetStatusLabel(_currentEInvoiceDoc?.Status ?? ""), "Actualisation Statut", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur d'interrogation de statut : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the unsigned XML. It is refused when no document exists or when its raw content is
    /// empty.
    /// </summary>
    private void BtnEInvDownloadRawXml_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentEInvoiceDoc?.RawXmlContent))
        {
            MessageBox.Show("Aucun XML brut disponible. Veuillez d'abord générer le document.", "Non disponible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested name is TEIF_, then the invoice number ("FACT" when no invoice is
        // selected), then today's date as yyyyMMdd, with the .xml extension.
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Télécharger le fichier XML TEIF 2.0 Brut",
            Filter = "Fichiers XML (*.xml)|*.xml|Tous les fichiers (*.*)|*.*",
            FileName = $"TEIF_{_selectedInvoiceForEInvoice?.DocumentNumber ?? "FACT"}_{DateTime.Now:yyyyMMdd}.xml"
        };

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog writes nothing.
        if (sfd.ShowDialog() == true)
        {
            try
            {
                // Encoding.UTF8 makes File.WriteAllText write a byte-order mark before the XML.
                // Write errors are reported in a dialog and do not propagate.
                System.IO.File.WriteAllText(sfd.FileName, _currentEInvoiceDoc.RawXmlContent, System.Text.Encoding.UTF8);
                MessageBox.Show("Fichier TEIF brut enregistré dans :\n" + sfd.FileName, "Export Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur d'enregistrement du fichier : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Same flow as the raw export, but for the signed XML and with a TEIF_SIGNED_ file-name
    /// prefix. It is refused until signed content exists.
    /// </summary>
    private void BtnEInvDownloadSignedXml_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentEInvoiceDoc?.SignedXmlContent))
        {
            MessageBox.Show("Aucun XML signé disponible. Veuillez d'abord signer le document.", "Non disponible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Télécharger le fichier XML TEIF 2.0 Signé",
            Filter = "Fichiers XML (*.xml)|*.xml|Tous les fichiers (*.*)|*.*",
            FileName = $"TEIF_SIGNED_{_selectedInvoiceForEInvoice?.DocumentNumber ?? "FACT"}_{DateTime.Now:yyyyMMdd}.xml"
        };

        if (sfd.ShowDialog() == true)
        {
            try
            {
                System.IO.File.WriteAllText(sfd.FileName, _currentEInvoiceDoc.SignedXmlContent, System.Text.Encoding.UTF8);
                MessageBox.Show("Fichier TEIF signé enregistré dans :\n" + sfd.FileName, "Export Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur d'enregistrement du fichier : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Public loader that copies the tenant's configuration into the settings controls, checking
    /// each control for null. Any exception is shown in the status text rather than in a dialog.
    /// </summary>
    public void LoadEInvoiceSettings()
    {
        try
        {
            var config = GetEInvoiceService().GetConfiguration(_tenantId);

            if (ChkEInvoiceEnabled != null) ChkEInvoiceEnabled.IsChecked = config.IsEnabled;
            // As in the modal badge, only the exact string "PRODUCTION" counts as production.
            // Exactly one radio button is checked, and the warning banner appears only in
            // production.
            bool isProd = config.Environment == "PRODUCTION";
            if (RadioEInvEnvProd != null) RadioEInvEnvProd.IsChecked = isProd;
            if (RadioEInvEnvTest != null) RadioEInvEnvTest.IsChecked = !isProd;
            if (BannerEInvProdWarning != null) BannerEInvProdWarning.Visibility = isProd ? Visibility.Visible : Visibility.Collapsed;

            if (TxtEInvIssuerVat != null) TxtEInvIssuerVat.Text = config.IssuerVatNumber;
            if (TxtEInvCustomsCode != null) TxtEInvCustomsCode.Text = config.IssuerCustomsCode;
            if (TxtEInvTtnPartnerId != null) TxtEInvTtnPartnerId.Text = config.TtnPartnerId;

            if (CmbEInvSignatureProvider != null)
            {
                // DIGIGO maps to index 1, ENTERPRISE_ID to index 2, and any other value, including
                // null, to index 0. This relies on the combo listing its providers in that order.
                CmbEInvSignatureProvider.SelectedIndex = config.SignatureProvider switch
                {
                    "DIGIGO" => 1,
                    "ENTERPRISE_ID" => 2,
                    _ => 0
                };
            }

            if (TxtEInvCertPath != null) TxtEInvCertPath.Text = config.CertificatePath;
            if (PwdEInvCertPassword != null) PwdEInvCertPassword.Password = config.CertificatePassword;
            if (TxtEInvDigiGoClientId != null) TxtEInvDigiGoClientId.Text = config.DigiGoClientId;
            if (PwdEInvDigiGoSecret != null) PwdEInvDigiGoSecret.Password = config.DigiGoApiSecret;

            // Only "SFTP" selects index 1. Every other mode, including null, selects the first
            // entry.
            if (CmbEInvConnectionMode != null) CmbEInvConnectionMode.SelectedIndex = config.ConnectionMode == "SFTP" ? 1 : 0;
            if (TxtEInvWsUrl != null) TxtEInvWsUrl.Text = config.TtnWebServiceUrl;
            if (PwdEInvWsApiKey != null) PwdEInvWsApiKey.Password = config.TtnApiKey;

            if (TxtEInvSftpHost != null) TxtEInvSftpHost.Text = config.SftpHost;
            // Numeric settings such as the port and the retention years are turned into text here.
            if (TxtEInvSftpPort != null) TxtEInvSftpPort.Text = config.SftpPort.ToString();
            if (TxtEInvSftpUser != null) TxtEInvSftpUser.Text = config.SftpUsername;
            if (PwdEInvSftpPassword != null) PwdEInvSftpPassword.Password = config.SftpPassword;

            if (ChkEInvStrictValidation != null) ChkEInvStrictValidation.IsChecked = config.StrictValidationEnabled;
            if (ChkEInvAutoArchive != null) ChkEInvAutoArchive.IsChecked = config.AutoArchiveEnabled;
            if (TxtEInvRetentionYears != null) TxtEInvRetentionYears.Text = config.RetentionYears.ToString();

            if (TxtEInvSettingsStatus != null)
            {
                // Confirms the load and repeats the environment as PRODUCTION or TEST, matching
                // the radio buttons.
                TxtEInvSettingsStatus.Text = "Configuration chargée pour le locataire. Mode actuel : " + (isProd ? "PRODUCTION" : "TEST");
                TxtEInvSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
            }
        }
        catch (Exception ex)
        {
            if (TxtEInvSettingsStatus != null)
            {
                TxtEInvSettingsStatus.Text = "Erreur de chargement : " + ex.Message;
                TxtEInvSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
        }
    }
}
