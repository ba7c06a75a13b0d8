/*
 * Fleet-tab event handlers of the main window: a driver departure check, the alerts list, a CSV
 * export of vehicles, archiving and evaluating a vehicle from its 360 sheet, closing a mission
 * with its expenses, scanning documents into the document store, and a quick mileage-entry modal.
 * Every handler goes through the shared `_fleetServiceInstance` (or `_fleetRepoInstance`) and
 * scopes its reads by `_tenantId`. `BtnMissionClose_Click` must run before
 * `BtnConfirmCloseMission_Click`, because it stores the mission id the confirm step reads. In the
 * mileage modal, `ValidateDriverQuickKm` runs again whenever the vehicle, the typed kilometres or
 * the correction checkbox changes, so its panels always match the latest input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Application.Fleet;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    // --- MODAL: CONTRÔLE DÉPART CHAUFFEUR ---
    private void BtnSaveFleetCheck_Click(object sender, RoutedEventArgs e)
    {
        // Without a service the click does nothing and the modal stays open.
        if (_fleetServiceInstance == null) return;

        // A null or non-Guid selection gives an empty nullable, so the handler returns without
        // saving.
        Guid? selectedVehId = CmbModalChkVehicle?.SelectedValue as Guid?;
        if (!selectedVehId.HasValue) return;

        var vehicle = _fleetServiceInstance.GetVehicleById(selectedVehId.Value);
        // The driver recorded is the first driver the service returns for the tenant, not one
        // linked to the vehicle. With no drivers, a newly generated Guid and a fixed label fill
        // the driver fields.
        var driver = _fleetServiceInstance.GetDrivers(_tenantId).FirstOrDefault();

        // The odometer comes from the vehicle's stored mileage rather than user input, and Passed
        // is fixed to true. If the vehicle lookup returns null, the registration is empty and the
        // odometer is 0.
        var check = new FleetVehicleCheck
        {
            TenantId = _tenantId,
            VehicleId = selectedVehId.Value,
            VehicleRegistration = vehicle?.RegistrationNumber ?? "",
            DriverId = driver?.Id ?? Guid.NewGuid(),
            DriverName = driver?.FullName ?? "Chauffeur",
            CheckDate = DateTime.UtcNow,
            OdometerReading = vehicle?.CurrentMileage ?? 0,
            Passed = true
        };

        // The check is saved first, then the modal is hidden and the list refreshed, so the
        // blocking message box appears over an already updated screen.
        _fleetServiceInstance.SaveVehicleCheck(check);
        if (ModalFleetCheck != null) ModalFleetCheck.Visibility = Visibility.Collapsed;
        RefreshFleetChecks();
        MessageBox.Show("Contrôle de départ validé avec succès.", "Contrôle Véhicule", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // --- REFRESH COSTS ---
    private void RefreshFleetCosts()
    {
        // The costs view has no data of its own here and reloads the whole dashboard.
        RefreshFleetDashboard();
    }

    // --- REFRESH ALERTS ---
    private void RefreshFleetAlerts()
    {
        if (_fleetServiceInstance == null) return;
        // Only unacknowledged alerts are requested, so an alert drops out of the grid on the
        // refresh after it is acknowledged.
        var alerts = _fleetServiceInstance.GetAlerts(_tenantId, onlyUnack: true);
        if (GridFleetAlerts != null) GridFleetAlerts.ItemsSource = alerts;
    }

    private void BtnAcknowledgeAlert_Click(object sender, RoutedEventArgs e)
    {
        // The alert id travels in the button's Tag; when no Guid can be read from it, nothing
        // happens.
        if (sender is Button btn && TryGetGuid(btn.Tag, out Guid alertId))
        {
            // A null service skips the acknowledgement, but both views are still refreshed.
            _fleetServiceInstance?.AcknowledgeAlert(alertId);
            RefreshFleetAlerts();
            RefreshFleetDashboard();
        }
    }

    private void BtnScanFleetAlerts_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation message appears even when the service is null and no scan ran.
        _fleetServiceInstance?.ScanAndGenerateAlerts(_tenantId);
        RefreshFleetAlerts();
        RefreshFleetDashboard();
        MessageBox.Show("Scan des alertes effectué. Échéances et seuils mis à jour.", "Alertes Flotte", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // --- REFRESH PLANNING / GPS ---
    private void RefreshFleetPlanning()
    {
        // Delegates to the richer planning refresh.
        RefreshFleetPlanningRich();
    }

    private void RefreshFleetGps()
    {
        // Delegates to the richer GPS refresh.
        RefreshFleetGpsRich();
    }

    private void RefreshFleetSettings()
    {
        // Any exception is swallowed and the grid keeps its previous items. A null service,
        // however, yields null and clears the grid.
        try
        {
            var costCenters = _fleetServiceInstance?.GetCostCenters(_tenantId);
            if (GridFleetCostCenters != null) GridFleetCostCenters.ItemsSource = costCenters;
        }
        catch { }
    }

    private void BtnExportFleetReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vehicles = _fleetServiceInstance?.GetVehicles(_tenantId);
            // A missing service and an empty vehicle list both lead to the same warning, and no
            // file is written.
            if (vehicles == null || !vehicles.Any())
            {
                MessageBox.Show("Aucune donnée à exporter.", "Export Flotte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The file name carries the local time down to the second. Two exports within the same
            // second target the same path, and WriteAllLines replaces the earlier file.
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"Rapport_Flotte_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // Columns are separated by semicolons, and the header order must match the field order
            // of the data line below.
            var lines = new List<string> { "Code;Immatriculation;Marque;Modele;Type;Statut;Compteur Km;Carburant;Charge Max (kg);Volume (m3)" };
            foreach (var v in vehicles)
            {
                // Numbers are formatted with the current culture, so decimal separators follow the
                // machine's regional settings.
                lines.Add($"{v.InternalCode};{v.RegistrationNumber};{v.Brand};{v.Model};{v.VehicleType};{v.Status};{v.CurrentMileage};{v.FuelType};{v.MaxPayloadKg};{v.UsefulVolumeM3}");
            }
            // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet tools detect
            // accented characters.
            System.IO.File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
            MessageBox.Show("Rapport de flotte exporté sur le Bureau :\n" + path, "Export Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure (path, permissions, service) ends here with its message shown.
            MessageBox.Show("Erreur lors de l'exportation :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- VEHICLE 360 CRUD ---
    private void BtnV360Archive_Click(object sender, RoutedEventArgs e)
    {
        // Needs a vehicle already selected on the 360 sheet.
        if (!_selectedVehicleId.HasValue) return;
        if (MessageBox.Show("Êtes-vous sûr de vouloir archiver ce véhicule ?\nIl sera retiré de la liste active tout en conservant son historique complet.", 
            "Archivage Véhicule", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Archiving uses a fixed reason and a fixed user label. The 360 modal closes because
            // its vehicle leaves the active list.
            _fleetServiceInstance?.ArchiveVehicle(_selectedVehicleId.Value, "Archivé depuis la Fiche 360", "ADMIN");
            if (ModalFleetVehicle360 != null) ModalFleetVehicle360.Visibility = Visibility.Collapsed;
            RefreshFleetVehicles();
            RefreshFleetDashboard();
            MessageBox.Show("Véhicule archivé avec succès.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnV360AddEvaluation_Click(object sender, RoutedEventArgs e)
    {
        if (!_selectedVehicleId.HasValue) return;
        // The vehicle is read through the repository but the evaluation is saved through the
        // service.
        var vehicle = _fleetRepoInstance?.GetVehicleById(_selectedVehicleId.Value);
        if (vehicle == null) return;

        // Every score and the category are constants; GlobalScore is not computed from the four
        // sub-scores. The market value uses CurrentEstimatedValue when positive, otherwise 70% of
        // PurchasePrice, e.g. 50,000 gives 35,000.
        var eval = new FleetVehicleEvaluation
        {
            TenantId = vehicle.TenantId,
            VehicleId = vehicle.Id,
            VehicleRegistration = vehicle.RegistrationNumber,
            EvaluationDate = DateTime.UtcNow,
            MileageAtEvaluation = vehicle.CurrentMileage,
            GeneralStateScore = 85,
            MechanicalScore = 85,
            BodyworkScore = 80,
            TiresScore = 85,
            GlobalScore = 84,
            ScoreCategory = "BON",
            EstimatedMarketValue = vehicle.CurrentEstimatedValue > 0 ? vehicle.CurrentEstimatedValue : (vehicle.PurchasePrice * 0.7m),
            EvaluatorName = "Chef de Parc",
            Notes = "Évaluation périodique effectuée."
        };

        _fleetServiceInstance?.SaveVehicleEvaluation(eval);
        MessageBox.Show($"Nouvelle évaluation enregistrée pour {vehicle.RegistrationNumber} (Score: {eval.GlobalScore}/100 - {eval.ScoreCategory}).", "Évaluation Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);
        // Re-runs the 360 sheet handler through a throwaway Button whose Tag carries the vehicle
        // id, so the sheet reloads with the same Tag-based lookup a real click uses.
        BtnViewVehicle360_Click(new Button { Tag = _selectedVehicleId.Value }, new RoutedEventArgs());
    }

    // --- MISSIONS CLOSING & FUEL RECEIPT ---
    private void BtnMissionClose_Click(object sender, RoutedEventArgs e)
    {
        // The mission id read from the button's Tag is stored before the lookup, so the confirm
        // handler reads it even if this method returns early.
        if (sender is Button btn && TryGetGuid(btn.Tag, out Guid missionId))
        {
            _selectedMissionId = missionId;
            var mission = _fleetServiceInstance?.GetMissionById(missionId);
            if (mission == null) return;

            if (TxtCloseMissionSubtitle != null) TxtCloseMissionSubtitle.Text = $"Mission {mission.MissionNumber} - {mission.Destination}";
            if (TxtCloseMissionStartKm != null) TxtCloseMissionStartKm.Text = $"{mission.StartMileage:N0} km";
            // Return mileage is prefilled as start plus the larger of the estimated distance and
            // 25 km. Start 12,000 with an estimate of 10 gives 12025; with 140 it gives 12140.
            if (TxtCloseMissionReturnKm != null) TxtCloseMissionReturnKm.Text = (mission.StartMileage + Math.Max(mission.EstimatedDistanceKm, 25m)).ToString("0"); // Valeur pré-remplie
            // The expense boxes reset to zero on each opening, so values from a previous mission
            // are not carried over.
            if (TxtCloseMissionFuelAmount != null) TxtCloseMissionFuelAmount.Text = "0";
            if (TxtCloseMissionTollAmount != null) TxtCloseMissionTollAmount.Text = "0";
            if (TxtCloseMissionMealsAmount != null) TxtCloseMissionMealsAmount.Text = "0";
            if (TxtCloseMissionOtherAmount != null) TxtCloseMissionOtherAmount.Text = "0";
            
            if (ModalFleetCloseMission != null) ModalFleetCloseMission.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseFleetCloseMissionModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetCloseMission != null) ModalFleetCloseMission.Visibility = Visibility.Collapsed;
    }

    private void BtnConfirmCloseMission_Click(object sender, RoutedEventArgs e)
    {
        // Depends on the id stored by BtnMissionClose_Click; the id is not cleared after a
        // successful close.
        if (!_selectedMissionId.HasValue) return;

        decimal returnKm = 0;
        // An unparsable return value stops the close. If the textbox is absent, returnKm stays 0
        // and the close goes ahead. Parsing follows the current culture.
        if (TxtCloseMissionReturnKm != null && !decimal.TryParse(TxtCloseMissionReturnKm.Text, out returnKm))
        {
            MessageBox.Show("Veuillez saisir un kilométrage de retour valide.", "Erreur Saisie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        decimal fuelAmt = 0;
        decimal tollAmt = 0;
        decimal mealsAmt = 0;
        decimal otherAmt = 0;

        // Parse failures are ignored and leave the amount at 0, so an invalid entry simply adds no
        // expense line.
        if (TxtCloseMissionFuelAmount != null) decimal.TryParse(TxtCloseMissionFuelAmount.Text, out fuelAmt);
        if (TxtCloseMissionTollAmount != null) decimal.TryParse(TxtCloseMissionTollAmount.Text, out tollAmt);
        if (TxtCloseMissionMealsAmount != null) decimal.TryParse(TxtCloseMissionMealsAmount.Text, out mealsAmt);
        if (TxtCloseMissionOtherAmount != null) decimal.TryParse(TxtCloseMissionOtherAmount.Text, out otherAmt);

        // The default station name applies only when the control or its text is null; an empty box
        // gives an empty name.
        var stationName = TxtCloseMissionStation?.Text?.Trim() ?? "SNDP Agil";
        // The payment method is the displayed text of the selected ComboBoxItem; with no selection
        // it falls back to cash.
        var paymentMethod = (CmbCloseMissionPaymentMethod?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Espèces";

        // Only strictly positive amounts become expense lines. Toll and meal lines get fixed
        // suppliers, while fuel and other use the station name.
        var expenses = new List<(string type, decimal amount, string description, string paymentMethod, string supplier)>();
        if (fuelAmt > 0) expenses.Add(("Carburant", fuelAmt, "Plein route station " + stationName, paymentMethod, stationName));
        if (tollAmt > 0) expenses.Add(("Péage", tollAmt, "Frais péage et autoroute", paymentMethod, "Tunisie Autoroutes"));
        if (mealsAmt > 0) expenses.Add(("Repas / Hébergement", mealsAmt, "Frais repas chauffeur", paymentMethod, "Restaurant"));
        if (otherAmt > 0) expenses.Add(("Autre", otherAmt, "Frais divers mission", paymentMethod, stationName));

        // Clôture mission avec kilométrage et charges
        var result = _fleetServiceInstance?.CompleteMissionWithExpenses(_fleetServiceInstance.GetMissionById(_selectedMissionId.Value)?.TenantId ?? Guid.Empty, _selectedMissionId.Value, returnKm, DateTime.UtcNow, expenses, "ADMIN");

        // The tenant is resolved by fetching the mission again, falling back to Guid.Empty. With a
        // null service the result is null, which leads to the error branch and its default
        // message.
        if (result?.success == true)
        {
            // The service's own success message is shown as is.
            MessageBox.Show(result.Value.message, "Mission Clôturée avec Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            if (ModalFleetCloseMission != null) ModalFleetCloseMission.Visibility = Visibility.Collapsed;
            // Vehicles are refreshed too, since closing a mission can change a vehicle's mileage.
            RefreshFleetMissions();
            RefreshFleetVehicles();
            RefreshFleetDashboard();
        }
        else
        {
            MessageBox.Show(result?.message ?? "Erreur lors de la clôture.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- OCR GED SCANNER ---
    private void BtnFleetScanDoc_Click(object sender, RoutedEventArgs e)
    {
        // Shows the scan modal; its fields keep whatever they held last time.
        if (ModalFleetScanDoc != null) ModalFleetScanDoc.Visibility = Visibility.Visible;
    }

    private void BtnCloseFleetScanDocModal_Click(object sender, RoutedEventArgs e)
    {
        // Hides the modal without clearing its fields.
        if (ModalFleetScanDoc != null) ModalFleetScanDoc.Visibility = Visibility.Collapsed;
    }

    private void BtnRunDocScan_Click(object sender, RoutedEventArgs e)
    {
        // The fallback name applies only when the control or its text is null.
        string fileName = TxtScanDocFileName?.Text?.Trim() ?? "document.pdf";
        string extractedText = TxtScanDocContent?.Text?.Trim() ?? "";
        decimal? manualAmt = null;
        // The manual amount is passed only when it parses; otherwise it stays null.
        if (TxtScanDocManualAmount != null && decimal.TryParse(TxtScanDocManualAmount.Text, out decimal amt)) manualAmt = amt;

        // This only previews the detection; nothing is stored here.
        var doc = _fleetServiceInstance?.AnalyzeAndDetectDocument(fileName, extractedText, manualAmt);
        if (doc != null)
        {
            if (TxtDetectedType != null) TxtDetectedType.Text = doc.DetectedType;
            if (TxtDetectedPlate != null) TxtDetectedPlate.Text = doc.DetectedPlate ?? "";
            if (TxtDetectedSupplier != null) TxtDetectedSupplier.Text = doc.DetectedSupplier ?? "";
            // Amounts show with two decimals and a DT suffix, or a "not detected" label when null.
            if (TxtDetectedAmount != null) TxtDetectedAmount.Text = doc.DetectedAmount.HasValue ? $"{doc.DetectedAmount.Value:N2} DT" : "Non détecté";
            if (TxtDetectedScore != null) TxtDetectedScore.Text = $"Confiance : {doc.ConfidenceScore}%";
        }
    }

    /// <summary>
    /// Saving runs the analysis again rather than reusing the preview, then lets non-blank fields
    /// edited in the preview override the detected type, plate and supplier.
    /// </summary>
    private void BtnSaveScannedDoc_Click(object sender, RoutedEventArgs e)
    {
        string fileName = TxtScanDocFileName?.Text?.Trim() ?? "scan.pdf";
        string extractedText = TxtScanDocContent?.Text?.Trim() ?? "";
        decimal? manualAmt = null;
        if (TxtScanDocManualAmount != null && decimal.TryParse(TxtScanDocManualAmount.Text, out decimal amt)) manualAmt = amt;

        var doc = _fleetServiceInstance?.AnalyzeAndDetectDocument(fileName, extractedText, manualAmt);
        if (doc == null) return;

        // The tenant is set here, after analysis, before insertion.
        doc.TenantId = _tenantId;
        if (TxtDetectedType != null && !string.IsNullOrWhiteSpace(TxtDetectedType.Text)) doc.DocumentType = TxtDetectedType.Text;
        if (TxtDetectedPlate != null && !string.IsNullOrWhiteSpace(TxtDetectedPlate.Text)) doc.VehicleRegistration = TxtDetectedPlate.Text;
        if (TxtDetectedSupplier != null && !string.IsNullOrWhiteSpace(TxtDetectedSupplier.Text)) doc.SupplierName = TxtDetectedSupplier.Text;

        // The document is inserted through the repository directly, not through the service.
        _fleetRepoInstance?.InsertDocument(doc);
        MessageBox.Show($"Document {doc.DocumentNumber} enregistré en GED et indexé avec succès !", "GED Flotte", MessageBoxButton.OK, MessageBoxImage.Information);
        if (ModalFleetScanDoc != null) ModalFleetScanDoc.Visibility = Visibility.Collapsed;
        RefreshFleetDocuments();
    }

    private void BtnFleetNewDoc_Click(object sender, RoutedEventArgs e)
    {
        // A new document goes through the same scan modal.
        BtnFleetScanDoc_Click(sender, e);
    }

    // --- DRIVER QUICK ENTRY (KILOMÉTRAGE CHAUFFEUR) ---

    private void BtnFleetDriverQuickMileage_Click(object sender, RoutedEventArgs e)
    {
        // Ouvrir la modale avec premier véhicule actif par défaut
        OpenDriverQuickEntryModal(null);
    }

    private void BtnDashboardVehicleQuickKm_Click(object sender, RoutedEventArgs e)
    {
        // A button without a readable Guid Tag falls back to the default vehicle selection.
        if (sender is Button btn && TryGetGuid(btn.Tag, out Guid vehId))
        {
            OpenDriverQuickEntryModal(vehId);
        }
        else
        {
            OpenDriverQuickEntryModal(null);
        }
    }

    /// <summary>
    /// Fills the vehicle list with active vehicles sorted by InternalCode and selects either the
    /// requested vehicle or the first one. It then resets every input and feedback panel before
    /// showing the modal.
    /// </summary>
    private void OpenDriverQuickEntryModal(Guid? targetVehicleId)
    {
        // Needs both the modal and the service; otherwise nothing opens.
        if (ModalFleetDriverQuickEntry == null || _fleetServiceInstance == null) return;

        // Charger les véhicules actifs
        var activeVehicles = _fleetServiceInstance.GetVehicles(_tenantId)
            .Where(v => v.IsActive)
            .OrderBy(v => v.InternalCode)
            .ToList();

        if (CmbDriverQuickVehicle != null)
        {
            CmbDriverQuickVehicle.ItemsSource = activeVehicles;
            CmbDriverQuickVehicle.DisplayMemberPath = "DisplayTitle";
            CmbDriverQuickVehicle.SelectedValuePath = "Id";

            // Guid.Empty counts as "no target", so the first active vehicle is selected instead.
            if (targetVehicleId.HasValue && targetVehicleId.Value != Guid.Empty)
                CmbDriverQuickVehicle.SelectedValue = targetVehicleId.Value;
            else if (activeVehicles.Any())
                CmbDriverQuickVehicle.SelectedIndex = 0;
        }

        // Pré-remplir le chauffeur avec l'utilisateur en session
        if (TxtDriverQuickDriverName != null)
            TxtDriverQuickDriverName.Text = GetCurrentUserName();

        // Fields reset on each opening so a previous entry cannot be resubmitted.
        if (TxtDriverQuickNewKm != null) TxtDriverQuickNewKm.Text = "";
        if (TxtDriverQuickNotes != null) TxtDriverQuickNotes.Text = "";
        if (ChkDriverQuickIsCorrection != null) ChkDriverQuickIsCorrection.IsChecked = false;
        if (TxtDriverQuickCorrectionReason != null) 
        {
            TxtDriverQuickCorrectionReason.Visibility = Visibility.Collapsed;
            TxtDriverQuickCorrectionReason.Text = "";
        }
        if (BorderDriverQuickDelta != null) BorderDriverQuickDelta.Visibility = Visibility.Collapsed;
        if (BorderDriverQuickError != null) BorderDriverQuickError.Visibility = Visibility.Collapsed;

        ModalFleetDriverQuickEntry.Visibility = Visibility.Visible;
        // Puts the cursor in the kilometre box so the driver can type at once.
        TxtDriverQuickNewKm?.Focus();
    }

    private void BtnCloseDriverQuickEntryModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetDriverQuickEntry != null)
            ModalFleetDriverQuickEntry.Visibility = Visibility.Collapsed;
    }

    private void CmbDriverQuickVehicle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the selected vehicle's stored mileage and assigned driver, then revalidates,
        // because the comparison baseline has changed.
        if (CmbDriverQuickVehicle?.SelectedItem is FleetVehicle selectedVeh)
        {
            if (TxtDriverQuickCurrentKm != null)
                TxtDriverQuickCurrentKm.Text = $"{selectedVeh.CurrentMileage:N0} km";

            if (TxtDriverQuickVehicleDriver != null)
                TxtDriverQuickVehicleDriver.Text = !string.IsNullOrWhiteSpace(selectedVeh.AssignedDriverName) 
                    ? selectedVeh.AssignedDriverName 
                    : "Non assigné";

            ValidateDriverQuickKm();
        }
    }

    private void TxtDriverQuickNewKm_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateDriverQuickKm();
    }

    /// <summary>
    /// Compares the typed kilometres with the selected vehicle's stored mileage and shows either
    /// the error panel or the delta panel. It only toggles these panels and does not block anything
    /// itself.
    /// </summary>
    private void ValidateDriverQuickKm()
    {
        // Without a selected vehicle there is no baseline, so the panels are left as they are.
        if (CmbDriverQuickVehicle?.SelectedItem is not FleetVehicle selectedVeh) return;

        // Blank, unparsable, zero or negative input hides both panels rather than showing an
        // error.
        if (!decimal.TryParse(TxtDriverQuickNewKm?.Text?.Trim(), out decimal newKm) || newKm <= 0)
        {
            if (BorderDriverQuickDelta != null) BorderDriverQuickDelta.Visibility = Visibility.Collapsed;
            if (BorderDriverQuickError != null) BorderDriverQuickError.Visibility = Visibility.Collapsed;
            return;
        }

        decimal currentKm = selectedVeh.CurrentMileage;
        bool isCorrection = ChkDriverQuickIsCorrection?.IsChecked ?? false;

        // A lower reading is flagged, with wording that depends on the correction checkbox.
        // Current 45,200 and new 45,000 report a delta of -200 km.
        if (newKm < currentKm)
        {
            if (BorderDriverQuickDelta != null) BorderDriverQuickDelta.Visibility = Visibility.Collapsed;
            if (BorderDriverQuickError != null) BorderDriverQuickError.Visibility = Visibility.Visible;
            if (TxtDriverQuickError != null)
            {
                TxtDriverQuickError.Text = isCorrection 
                    ? $"⚠️ Correction demandée : Nouveau ({newKm:N0} km) inférieur à l'actuel ({currentKm:N0} km). Motif obligatoire."
                    : $"⛔ Interdit : Le kilométrage ne peut pas régresser ! Actuel : {currentKm:N0} km (Delta: -{(currentKm - newKm):N0} km).";
            }
        }
        else
        {
            if (BorderDriverQuickError != null) BorderDriverQuickError.Visibility = Visibility.Collapsed;
            if (BorderDriverQuickDelta != null)
            {
                BorderDriverQuickDelta.Visibility = Visibility.Visible;
                decimal delta = newKm - currentKm;
                // Jumps over 10,000 km add a warning: current 45,200 and new 56,000 give +10,800
                // km with the warning. An equal reading is accepted as +0 km.
                string warning = delta > 10000 ? " ⚠️ (Attention: saut kilométrique très élevé)" : "";
                if (TxtDriverQuickDelta != null) TxtDriverQuickDelta.Text = $"✅ Saisie conforme : +{delta:N0} km parcourus{warning}";
            }
        }
    }

    /// <summary>
    /// The reason box appears, and validation reruns because the error wording depends on this
    /// checkbox.
    /// </summary>
    private void ChkDriverQuickIsCorrection_Checked(object sender, RoutedEventArgs e)
    {
        if (TxtDriverQuickCorrectionReason != null) TxtDriverQuickCorrectionReason.Visibility = Visibility.Visible;
        ValidateDriverQuickKm();
    }

    /// <summary>
    /// The reason box is hidden, and validation reruns to restore the non-correction error wording.
    /// </summary>
    private void ChkDriverQuickIsCorrection_Unchecked(object sender, RoutedEventArgs e)
    {
        if (TxtDriverQuickCorrectionReason != null) TxtDriverQuickCorrectionReason.Visibility = Visibility.Collapsed;
        ValidateDriverQuickKm();
    }
}
