/*
 * Drives the fleet section of the main window: tire permutation, CSV report exports, analytics
 * figures, expenses, traffic incidents and pre-departure vehicle checks. Handlers share
 * _fleetServiceInstance and _tenantId; those that use the service return early or skip the call
 * when it is null. Each modal panel is shown or hidden by setting its Visibility. Opening a modal
 * fills its vehicle combo box from the tenant's vehicles. Saving reads the inputs, calls the
 * service, collapses the panel and refreshes the affected grids by assigning newly loaded lists to
 * ItemsSource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Application.Fleet;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Printing;

namespace BravoLia.UI;

public partial class MainWindow
{
    /// <summary>
    /// Opens the tire permutation modal. Selecting the first vehicle here normally raises
    /// CmbModalPermutVehicle_SelectionChanged, which fills both tire combo boxes, so the modal
    /// opens with tires already listed.
    /// </summary>
    private void BtnPermutateFleetTires_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
        
        if (CmbModalPermutVehicle != null)
        {
            CmbModalPermutVehicle.ItemsSource = vehicles;
            CmbModalPermutVehicle.DisplayMemberPath = "DisplayTitle";
            CmbModalPermutVehicle.SelectedValuePath = "Id";
            // With no vehicles nothing is selected, so the tire combo boxes are not refilled and
            // keep whatever they held before.
            if (vehicles.Any())
            {
                CmbModalPermutVehicle.SelectedIndex = 0;
            }
        }

        if (ModalFleetTirePermutation != null)
        {
            ModalFleetTirePermutation.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Fills both tire pickers with the selected vehicle's tires whose Status is exactly
    /// "EN_SERVICE". Both pickers are bound to the same filtered list.
    /// </summary>
    private void CmbModalPermutVehicle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedValuePath is "Id", so SelectedValue is the vehicle's Guid. The as Guid? cast
        // gives null when nothing is selected.
        var selectedGuid = CmbModalPermutVehicle?.SelectedValue as Guid?;
        if (selectedGuid.HasValue && _fleetServiceInstance != null)
        {
            var tires = _fleetServiceInstance.GetTires(_tenantId, selectedGuid.Value)
                .Where(t => t.Status == "EN_SERVICE")
                .ToList();

            if (CmbModalPermutTire1 != null)
            {
                CmbModalPermutTire1.ItemsSource = tires;
                CmbModalPermutTire1.DisplayMemberPath = "DisplayTitle";
                CmbModalPermutTire1.SelectedValuePath = "Id";
                if (tires.Any()) CmbModalPermutTire1.SelectedIndex = 0;
            }

            if (CmbModalPermutTire2 != null)
            {
                CmbModalPermutTire2.ItemsSource = tires;
                CmbModalPermutTire2.DisplayMemberPath = "DisplayTitle";
                CmbModalPermutTire2.SelectedValuePath = "Id";
                // Pre-selecting index 1 gives two different tires by default. With a single tire
                // both pickers point at it, and BtnExecuteTirePermutation_Click then rejects the
                // pair as identical.
                if (tires.Count > 1) CmbModalPermutTire2.SelectedIndex = 1;
                else if (tires.Any()) CmbModalPermutTire2.SelectedIndex = 0;
            }
        }
    }

    private void BtnCloseModalTirePermutation_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetTirePermutation != null)
        {
            ModalFleetTirePermutation.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Validates the two picked tires and asks the service to swap them. The service returns a
    /// success flag and a message, and that message is shown in both cases.
    /// </summary>
    private void BtnExecuteTirePermutation_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;

        Guid? tire1Id = CmbModalPermutTire1?.SelectedValue as Guid?;
        Guid? tire2Id = CmbModalPermutTire2?.SelectedValue as Guid?;

        // Either picker may have no selection, for example when the vehicle has no tires with
        // status "EN_SERVICE".
        if (tire1Id == null || tire2Id == null)
        {
            MessageBox.Show("Veuillez sélectionner deux roues à permuter.", "Permutation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (tire1Id == tire2Id)
        {
            MessageBox.Show("Veuillez sélectionner deux pneumatiques différents.", "Permutation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The third argument is the fixed string "ADMIN"; the service decides what to do with it.
        var (success, message) = _fleetServiceInstance.PermutateTires(tire1Id.Value, tire2Id.Value, "ADMIN");
        if (success)
        {
            if (ModalFleetTirePermutation != null)
            {
                ModalFleetTirePermutation.Visibility = Visibility.Collapsed;
            }
            // Tires and dashboard are reloaded before the confirmation box appears, so the grids
            // already show the swap when the user reads the message.
            RefreshFleetTires();
            RefreshFleetDashboard();
            MessageBox.Show(message, "Permutation Effectuée", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportTiresCsv_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("PNEUS", "Rapport_Pneumatiques_Flotte");
    }

    // --- ANALYTICAL & AUDIT REPORTS HUB ---

    private void RefreshFleetReports()
    {
        // Fills the four analytics labels from one GetFleetGlobalAnalytics call. Any exception
        // leaves the labels unchanged and shows nothing to the user.
        if (_fleetServiceInstance == null) return;
        try
        {
            var report = _fleetServiceInstance.GetFleetGlobalAnalytics(_tenantId);
            
            if (TxtReportTotalTco != null)
                TxtReportTotalTco.Text = $"{report.TotalTco:N3} DT";
            
            if (TxtReportCostPerKm != null)
                TxtReportCostPerKm.Text = $"{report.AverageCostPerKm:F3} DT/km";
            
            if (TxtReportAvgConsumption != null)
                TxtReportAvgConsumption.Text = $"{report.AverageConsumptionL100Km:F2} L/100km";

            if (TxtReportNetMargin != null)
                TxtReportNetMargin.Text = $"{report.NetMargin:N3} DT";
        }
        catch (Exception)
        {
        }
    }

    private void BtnRefreshFleetReports_Click(object sender, RoutedEventArgs e)
    {
        RefreshFleetReports();
    }

    /// <summary>
    /// Shared by every export button. The service builds the CSV text for reportType, and
    /// filePrefix only names the file. An error at any step, including CSV generation, folder
    /// creation or writing the file, ends up in the error message box.
    /// </summary>
    private void ExportFleetCsvGeneric(string reportType, string filePrefix)
    {
        if (_fleetServiceInstance == null) return;
        try
        {
            var csv = _fleetServiceInstance.GenerateFleetReportCsv(_tenantId, reportType);
            var exportDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "POSVEEP_Exports");
            // CreateDirectory does nothing if the folder already exists, so repeated exports reuse
            // it.
            System.IO.Directory.CreateDirectory(exportDir);
            // The UTC timestamp down to the second keeps file names distinct. Two exports with the
            // same prefix in the same second would target the same path, and WriteAllText
            // overwrites the earlier file.
            var fileName = System.IO.Path.Combine(exportDir, $"{filePrefix}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv");
            
            // WriteAllText with Encoding.UTF8 writes a byte order mark before the text.
            System.IO.File.WriteAllText(fileName, csv, Encoding.UTF8);
            
            if (MessageBox.Show($"Rapport exporté avec succès :\n{fileName}\n\nSouhaitez-vous ouvrir le dossier ?", "Export CSV Réussi", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute is needed to open a folder path. It hands the path to the shell,
                // which opens it in the file explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exportDir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'exportation : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportReportTco_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("VEHICULES", "Rapport_TCO_Rentabilite_Flotte");
    }

    private void BtnExportReportFuel_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("CARBURANT", "Rapport_Carburant_Energie");
    }

    private void BtnExportReportMaintenance_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("ENTRETIEN", "Rapport_Maintenances_Reparations");
    }

    private void BtnExportReportTires_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("PNEUS", "Rapport_Pneumatiques_Usure");
    }

    private void BtnExportReportDrivers_Click(object sender, RoutedEventArgs e)
    {
        // Requests the same "VEHICULES" report as the TCO export; only the file prefix differs.
        // The next two handlers and the full export do the same.
        ExportFleetCsvGeneric("VEHICULES", "Rapport_Activite_Chauffeurs");
    }

    private void BtnExportReportDocs_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("VEHICULES", "Rapport_Conformite_Documents");
    }

    private void BtnExportReportExpenses_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("VEHICULES", "Rapport_Depenses_CentresCouts");
    }

    private void BtnExportReportFull_Click(object sender, RoutedEventArgs e)
    {
        ExportFleetCsvGeneric("VEHICULES", "Export_ERP_Flotte_Global");
    }

    // --- DOCUMENTS SAVE & REFRESH ---

    private void RefreshFleetDocuments()
    {
        if (_fleetServiceInstance == null) return;
        var data = _fleetServiceInstance.GetDocuments(_tenantId);
        if (GridFleetDocuments != null) GridFleetDocuments.ItemsSource = data;
    }

    /// <summary>
    /// Unlike RefreshFleetReports, the list refreshes here and below have no try/catch, so a
    /// service exception reaches the caller.
    /// </summary>
    private void RefreshFleetExpenses()
    {
        if (_fleetServiceInstance == null) return;
        var data = _fleetServiceInstance.GetExpenses(_tenantId);
        if (GridFleetExpenses != null) GridFleetExpenses.ItemsSource = data;
    }

    private void BtnFleetNewExpense_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        
        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
        if (CmbModalExpVehicle != null)
        {
            CmbModalExpVehicle.ItemsSource = vehicles;
            CmbModalExpVehicle.DisplayMemberPath = "DisplayTitle";
            CmbModalExpVehicle.SelectedValuePath = "Id";
            if (vehicles.Any()) CmbModalExpVehicle.SelectedIndex = 0;
        }
        
        // Pre-fills the amount and reference with default values each time the modal opens,
        // overwriting what was typed before.
        if (TxtModalExpAmount != null) TxtModalExpAmount.Text = "20";
        if (TxtModalExpRef != null) TxtModalExpRef.Text = "Péage Autoroute";
        
        if (ModalFleetExpense != null) ModalFleetExpense.Visibility = Visibility.Visible;
    }

    private void BtnCloseFleetExpenseModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetExpense != null) ModalFleetExpense.Visibility = Visibility.Collapsed;
    }

    private void BtnSaveFleetExpense_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        
        // vId stays null when no vehicle is selected, and the expense is then saved without a
        // vehicle.
        Guid? vId = (CmbModalExpVehicle?.SelectedValue as Guid?);
        // Category comes from the selected ComboBoxItem's Content text. It falls back to "Péage"
        // only when nothing is selected or the item isn't a ComboBoxItem.
        string cat = (CmbModalExpCategory?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Péage";
        // The TryParse result is ignored. Text that doesn't parse, or a missing text box, leaves
        // amount at 0 and the expense is still saved. Parsing uses the current culture's decimal
        // separator.
        decimal.TryParse(TxtModalExpAmount?.Text, out decimal amount);
        // The "Frais" fallback applies only when the text box or its text is null. An empty box
        // saves an empty reference.
        string reference = TxtModalExpRef?.Text?.Trim() ?? "Frais";

        var expense = new FleetExpense
        {
            TenantId = _tenantId,
            VehicleId = vId,
            Category = cat,
            Amount = amount,
            Reference = reference,
            ExpenseDate = DateTime.UtcNow
        };

        // The dashboard is refreshed along with the expense grid, since saved expenses can change
        // its figures.
        _fleetServiceInstance.SaveExpense(expense);
        if (ModalFleetExpense != null) ModalFleetExpense.Visibility = Visibility.Collapsed;
        
        RefreshFleetExpenses();
        RefreshFleetDashboard();
    }

    // --- TRAFFIC INCIDENTS REFRESH ---

    private void RefreshFleetIncidents()
    {
        if (_fleetServiceInstance == null) return;
        var data = _fleetServiceInstance.GetIncidents(_tenantId);
        if (GridFleetIncidents != null) GridFleetIncidents.ItemsSource = data;
    }

    private void BtnFleetNewIncident_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        
        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
        if (CmbModalIncVehicle != null)
        {
            CmbModalIncVehicle.ItemsSource = vehicles;
            CmbModalIncVehicle.DisplayMemberPath = "DisplayTitle";
            CmbModalIncVehicle.SelectedValuePath = "Id";
            if (vehicles.Any()) CmbModalIncVehicle.SelectedIndex = 0;
        }
        
        if (ModalFleetIncident != null) ModalFleetIncident.Visibility = Visibility.Visible;
    }

    private void BtnCloseFleetIncidentModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetIncident != null) ModalFleetIncident.Visibility = Visibility.Collapsed;
    }

    private void BtnSaveFleetIncident_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        
        Guid? vId = (CmbModalIncVehicle?.SelectedValue as Guid?);
        // Unlike the expense save, an incident needs a vehicle. Without one the handler returns
        // silently and the modal stays open.
        if (vId == null) return;

        // The registration is copied onto the incident. If the lookup returns null, an empty
        // string is stored.
        var v = _fleetServiceInstance.GetVehicleById(vId.Value);
        string desc = TxtModalIncDesc?.Text?.Trim() ?? "Incident de trajet";
        string tType = (CmbModalIncType?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Panne";

        var incident = new FleetIncident
        {
            TenantId = _tenantId,
            VehicleId = vId.Value,
            VehicleRegistration = v?.RegistrationNumber ?? "",
            IncidentType = tType,
            Description = desc,
            IncidentDate = DateTime.UtcNow
        };

        _fleetServiceInstance.SaveIncident(incident);
        if (ModalFleetIncident != null) ModalFleetIncident.Visibility = Visibility.Collapsed;
        RefreshFleetIncidents();
    }

    // --- VEHICLE DAILY PRE-DEPARTURE CHECK LIST LOGIC ---

    private bool _fleetChecksSampleShown;

    /// <summary>
    /// Rebuilds the checks grid from every vehicle's checks, with one GetVehicleChecks call per
    /// vehicle, newest check first.
    /// </summary>
    private void RefreshFleetChecks()
    {
        if (_fleetServiceInstance == null) return;
        
        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
        var allChecks = new List<FleetVehicleCheck>();
        
        foreach (var v in vehicles)
        {
            allChecks.AddRange(_fleetServiceInstance.GetVehicleChecks(v.Id));
        }

        // Show mock checks if empty, only on the first load of this window
        if (!_fleetChecksSampleShown && !allChecks.Any() && vehicles.Any())
        {
            _fleetChecksSampleShown = true;
            var firstV = vehicles[0];
            var drivers = _fleetServiceInstance.GetDrivers(_tenantId);
            // When the tenant has no drivers, the samples use a fixed placeholder name and a newly
            // generated Guid that matches no stored driver.
            var driverName = drivers.FirstOrDefault()?.FullName ?? "Sami Trabelsi";
            var driverId = drivers.FirstOrDefault()?.Id ?? Guid.NewGuid();

            var mockCheck = new FleetVehicleCheck
            {
                TenantId = _tenantId,
                VehicleId = firstV.Id,
                VehicleRegistration = firstV.RegistrationNumber,
                DriverId = driverId,
                DriverName = driverName,
                CheckDate = DateTime.Now.AddHours(-2),
                CheckType = "Départ",
                OdometerReading = firstV.CurrentMileage,
                FuelLevelPercent = 90,
                OilLevelOk = true,
                CoolantLevelOk = true,
                TiresOk = true,
                BrakesOk = true,
                LightsOk = true,
                CleanlinessOk = true,
                DocumentsPresent = true,
                Passed = true,
                Notes = "Véhicule en parfait état avant tournée commerciale."
            };
            // Each sample is only added to the local list for display and is not stored.
            allChecks.Add(mockCheck);

            // A second, failing sample is added only when at least two vehicles exist. It shows
            // the failed-check layout with the oil flag false and Passed false.
            if (vehicles.Count > 1)
            {
                var secondV = vehicles[1];
                var mockCheckProblem = new FleetVehicleCheck
                {
                    TenantId = _tenantId,
                    VehicleId = secondV.Id,
                    VehicleRegistration = secondV.RegistrationNumber,
                    DriverId = driverId,
                    DriverName = driverName,
                    CheckDate = DateTime.Now.AddDays(-1),
                    CheckType = "Départ",
                    OdometerReading = secondV.CurrentMileage,
                    FuelLevelPercent = 45,
                    OilLevelOk = false,
                    CoolantLevelOk = true,
                    TiresOk = true,
                    BrakesOk = true,
                    LightsOk = true,
                    CleanlinessOk = true,
                    DocumentsPresent = true,
                    Passed = false,
                    Notes = "Niveau d'huile moteur insuffisant détecté avant départ."
                };
                allChecks.Add(mockCheckProblem);
            }
        }

        if (GridFleetChecks != null) 
        {
            // ItemsSource is cleared before the new sorted list is assigned, so the grid rebuilds
            // its rows from that list.
            GridFleetChecks.ItemsSource = null;
            GridFleetChecks.ItemsSource = allChecks.OrderByDescending(c => c.CheckDate).ToList();
        }
    }

    /// <summary>
    /// The row's button carries its FleetVehicleCheck in Tag. Anything else in Tag makes the click
    /// do nothing.
    /// </summary>
    private void BtnFleetCheckDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is FleetVehicleCheck check)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("📋 FICHE DE CONTRÔLE VÉHICULE AVANT DÉPART");
            sb.AppendLine("────────────────────────────────────────");
            sb.AppendLine($"📅 Date/Heure       : {check.CheckDate:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"🚗 Véhicule         : {check.VehicleRegistration}");
            sb.AppendLine($"👤 Chauffeur        : {check.DriverName}");
            // N0 prints the odometer reading with group separators and no decimals.
            sb.AppendLine($"🔢 Compteur Km      : {check.OdometerReading:N0} km");
            sb.AppendLine($"⛽ Jauge Carburant  : {check.FuelLevelPercent} %");
            sb.AppendLine("────────────────────────────────────────");
            sb.AppendLine($"🛢️ Niveau Huile     : {(check.OilLevelOk ? "✅ OK" : "❌ Niveau bas / Fuite")}");
            sb.AppendLine($"💧 Liquide Refroid. : {(check.CoolantLevelOk ? "✅ OK" : "❌ Niveau bas")}");
            sb.AppendLine($"🛞 Pression Pneus   : {(check.TiresOk ? "✅ Conforme" : "⚠️ À regonfler / Usé")}");
            sb.AppendLine($"🛑 Système Freins   : {(check.BrakesOk ? "✅ Opérationnel" : "❌ Anomalie")}");
            sb.AppendLine($"💡 Éclairage/Feux   : {(check.LightsOk ? "✅ Conforme" : "⚠️ Ampoule HS")}");
            sb.AppendLine($"📄 Documents à bord : {(check.DocumentsPresent ? "✅ Complets (CG, Assur, CT)" : "❌ Manquants")}");
            sb.AppendLine("────────────────────────────────────────");
            // The verdict shows the stored Passed flag as is; it is not derived from the
            // individual item flags above.
            sb.AppendLine($"VERDICT             : {(check.Passed ? "✅ APTE AU SERVICE" : "❌ NON CONFORME - DÉPART BLOQUÉ")}");
            if (!string.IsNullOrWhiteSpace(check.Notes))
            {
                sb.AppendLine($"📝 Remarques       : {check.Notes}");
            }

            MessageBox.Show(sb.ToString(), $"Détails Contrôle — {check.VehicleRegistration}", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnFleetCheckPrint_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is FleetVehicleCheck check)
        {
            try
            {
                // Renders the check as A4 HTML using the current company document settings, with
                // null for the builder's third parameter, and shows it in a modal preview owned by
                // this window. Errors from building or showing are reported in a message box.
                var settings = GetCurrentCompanyDocumentSettings();
                var html = A4DocumentBuilder.BuildVehicleCheckHtml(check, settings, null);
                var preview = new DocumentPreviewWindow(
                    html,
                    "Fiche Contrôle - " + check.VehicleRegistration,
                    check.Passed ? "VALIDE" : "NON CONFORME",
                    $"CHK-{check.CheckDate:yyyyMMdd}");
                preview.Owner = this;
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'impression de la fiche de contrôle : " + ex.Message, "Impression Check-list", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void BtnFleetCheckDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is FleetVehicleCheck check)
        {
            if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer la fiche de contrôle du {check.CheckDate:dd/MM/yyyy} pour {check.VehicleRegistration} ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Deletes by the check's Id. With no service the delete call is skipped, but the
                // grid is still refreshed.
                _fleetServiceInstance?.DeleteVehicleCheck(check.Id);
                RefreshFleetChecks();
            }
        }
    }

    /// <summary>
    /// Opens the new-check modal with the first vehicle pre-selected when any exist. The other
    /// fields of the modal are not reset here.
    /// </summary>
    private void BtnFleetNewCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;
        
        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
        if (CmbModalChkVehicle != null)
        {
            CmbModalChkVehicle.ItemsSource = vehicles;
            CmbModalChkVehicle.DisplayMemberPath = "DisplayTitle";
            CmbModalChkVehicle.SelectedValuePath = "Id";
            if (vehicles.Any()) CmbModalChkVehicle.SelectedIndex = 0;
        }
        
        if (ModalFleetCheck != null) ModalFleetCheck.Visibility = Visibility.Visible;
    }

    private void BtnCloseFleetCheckModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetCheck != null) ModalFleetCheck.Visibility = Visibility.Collapsed;
    }
}
