/*
 * Implements the fleet screen's vehicle and driver handlers: listing with a status filter and
 * search, a shared create/edit modal for each, soft deletion, and a read-only vehicle "360" panel.
 * Every read and write goes through _fleetServiceInstance and is scoped to _tenantId. Handlers
 * bail out quietly when the service or a named control is null. _selectedVehicleId and
 * _selectedDriverId carry the edit target from the New/Edit/360 handlers to the Save handlers:
 * null means Save creates a record, a value means Save reloads and updates that record. After a
 * successful save or delete, the list and the dashboard are both re-queried.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Printing;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Drawing.Printing;
using QRCoder;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        #region Fleet / Logistics Module Methods

        private void RefreshFleetVehicles()
        {
            // Without the service there is nothing to query, so the grid and the counter keep
            // their last contents.
            if (_fleetServiceInstance == null) return;

            // The filter comes from the Tag of the selected ComboBoxItem. It falls back to "ALL"
            // when nothing is selected or the Tag is not a string. The search is the trimmed text,
            // or null when the textbox is missing.
            string? filter = (CmbFleetVehicleStatusFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "ALL";
            string? search = TxtFleetVehicleSearch?.Text?.Trim();

            var vehicles = _fleetServiceInstance.GetVehicles(_tenantId, filter, search);
            if (GridFleetVehicles != null) GridFleetVehicles.ItemsSource = vehicles;
            // The counter reflects the filtered, searched result set, not the whole fleet.
            if (TxtFleetVehiclesCount != null) TxtFleetVehiclesCount.Text = $"{vehicles.Count} véhicule(s) répertorié(s)";
        }

        private void CmbFleetVehicleStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the status filter re-runs the full query against the service.
            RefreshFleetVehicles();
        }

        private void TxtFleetVehicleSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fires on every keystroke, so each character typed triggers a new GetVehicles call.
            RefreshFleetVehicles();
        }

        private void BtnFleetNewVehicle_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection is what makes BtnSaveFleetVehicle_Click build a new
            // FleetVehicle instead of updating one.
            _selectedVehicleId = null;
            // Random.Next's upper bound is exclusive, so the suffix is 10–98 and codes look like
            // "V-042". Nothing here checks the code against existing vehicles.
            if (TxtModalVehicleInternalCode != null) TxtModalVehicleInternalCode.Text = $"V-0{new Random().Next(10, 99)}";
            if (TxtModalVehiclePlate != null) TxtModalVehiclePlate.Text = "";
            if (TxtModalVehicleBrand != null) TxtModalVehicleBrand.Text = "";
            if (TxtModalVehicleModel != null) TxtModalVehicleModel.Text = "";
            // These prefills equal the fallbacks the save handler applies when a field parses to
            // zero or less.
            if (TxtModalVehiclePayload != null) TxtModalVehiclePayload.Text = "1000";
            if (TxtModalVehicleVolume != null) TxtModalVehicleVolume.Text = "6.0";
            if (TxtModalVehicleMileage != null) TxtModalVehicleMileage.Text = "0";
            if (TxtModalVehicleConsumption != null) TxtModalVehicleConsumption.Text = "8.5";
            if (TxtModalVehicleTank != null) TxtModalVehicleTank.Text = "70";

            if (ModalFleetVehicleTitle != null) ModalFleetVehicleTitle.Text = "Nouveau Véhicule";
            if (ModalFleetVehicle != null) ModalFleetVehicle.Visibility = Visibility.Visible;
        }

        private void BtnCloseFleetVehicleModal_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the modal discards unsaved edits; the fields are refilled on the next New or
            // Edit.
            if (ModalFleetVehicle != null) ModalFleetVehicle.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveFleetVehicle_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            string internalCode = TxtModalVehicleInternalCode?.Text?.Trim() ?? "";
            string plate = TxtModalVehiclePlate?.Text?.Trim() ?? "";
            string brand = TxtModalVehicleBrand?.Text?.Trim() ?? "";
            string model = TxtModalVehicleModel?.Text?.Trim() ?? "";
            // The vehicle type is the ComboBoxItem's displayed Content, not its Tag, defaulting to
            // "Utilitaire".
            string type = (CmbModalVehicleType?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Utilitaire";

            // Parse results are ignored: text that fails to parse yields 0. For payload, volume,
            // consumption and tank, that 0 later becomes a default value. Mileage has no such
            // fallback.
            decimal.TryParse(TxtModalVehiclePayload?.Text ?? "0", out decimal payload);
            decimal.TryParse(TxtModalVehicleVolume?.Text ?? "0", out decimal volume);
            decimal.TryParse(TxtModalVehicleMileage?.Text ?? "0", out decimal mileage);
            decimal.TryParse(TxtModalVehicleConsumption?.Text ?? "0", out decimal consumption);
            decimal.TryParse(TxtModalVehicleTank?.Text ?? "0", out decimal tank);

            // Charger le véhicule existant ou en créer un nouveau
            var vehicle = _selectedVehicleId.HasValue
                ? _fleetServiceInstance.GetVehicleById(_selectedVehicleId.Value) ?? new FleetVehicle()
                : new FleetVehicle();

            // Tenant is reassigned on every save, so an edited record is always stored under the
            // current tenant.
            vehicle.TenantId = _tenantId;
            vehicle.InternalCode = internalCode;
            vehicle.RegistrationNumber = plate;
            vehicle.Brand = brand;
            vehicle.Model = model;
            vehicle.VehicleType = type;
            // Values of zero or below are replaced. For example, a payload of "abc" parses to 0
            // and is stored as 1000 kg.
            vehicle.MaxPayloadKg = payload > 0 ? payload : 1000m;
            vehicle.UsefulVolumeM3 = volume > 0 ? volume : 6.0m;

            // Captured before CurrentMileage is overwritten further down. The checks below compare
            // against the stored reading, not the form value.
            decimal previousMileage = vehicle.CurrentMileage;

            // Détection anti-régression kilométrique
            if (_selectedVehicleId.HasValue && vehicle.Id != Guid.Empty && mileage != previousMileage)
            {
                // A lower reading needs explicit confirmation and is recorded as an admin
                // correction with the correction flag set. Answering No aborts the whole save and
                // leaves the modal open.
                if (mileage < previousMileage)
                {
                    string warningMsg = $"Le kilométrage saisi ({mileage:N0} km) est inférieur au compteur actuel ({previousMileage:N0} km).\n\n" +
                                        "Pour des raisons d'inviolabilité et de traçabilité, confirmez-vous cette correction kilométrique exceptionnelle ?";
                    if (MessageBox.Show(warningMsg, "Correction Kilométrique (Anti-Régression)", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // The last argument names who authorised the correction. It falls back to
                        // "Admin" when no user is logged in.
                        var corrRes = _fleetServiceInstance.RecordMileage(
                            vehicle.Id, 
                            mileage, 
                            "CORRECTION_ADMIN", 
                            _currentUser?.Id, 
                            _currentUser?.FullName, 
                            true, 
                            "Correction administrative fiche véhicule", 
                            _currentUser?.FullName ?? "Admin");
                        // A rejected correction stops the save, so the vehicle record is not
                        // written with a reading the odometer log refused.
                        if (!corrRes.Success)
                        {
                            MessageBox.Show(corrRes.Message, "Erreur Odomètre", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // Only jumps strictly above 1500 km prompt. From 12,000 km, entering 13,600
                    // (+1,600) asks for confirmation, while 13,500 (+1,500) does not.
                    if (mileage - previousMileage > 1500)
                    {
                        string alertMsg = $"Attention : Vous saisissez une variation importante de +{(mileage - previousMileage):N0} km d'un coup.\n\nConfirmez-vous ce relevé ?";
                        if (MessageBox.Show(alertMsg, "Alerte Saut Kilométrique", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }

                    // Ordinary increases are logged as "SAISIE_FICHE"; this call's result is not
                    // inspected. The reading is logged before SaveVehicle runs, and nothing here
                    // reverses it if that save fails.
                    _fleetServiceInstance.RecordMileage(
                        vehicle.Id,
                        mileage,
                        "SAISIE_FICHE",
                        _currentUser?.Id,
                        _currentUser?.FullName);
                }
            }

            // New vehicles skip the checks above and take the entered mileage directly; a mileage
            // that failed to parse becomes 0 here.
            vehicle.CurrentMileage = mileage;
            vehicle.TheoreticalConsumption = consumption > 0 ? consumption : 8.5m;
            vehicle.TankCapacityLiters = tank > 0 ? tank : 70m;
            // An empty insurance picker defaults to one year from now (UTC), and an empty
            // inspection picker to six months.
            vehicle.InsuranceExpiryDate = DpModalVehicleInsurance?.SelectedDate ?? DateTime.UtcNow.AddYears(1);
            vehicle.TechnicalInspectionExpiryDate = DpModalVehicleTechnical?.SelectedDate ?? DateTime.UtcNow.AddMonths(6);

            var saveRes = _fleetServiceInstance.SaveVehicle(vehicle);
            if (saveRes.Success)
            {
                // Only on success is the modal closed and are both views refreshed. On failure the
                // form stays open with the user's input intact.
                if (ModalFleetVehicle != null) ModalFleetVehicle.Visibility = Visibility.Collapsed;
                RefreshFleetVehicles();
                RefreshFleetDashboard();
            }
            else
            {
                MessageBox.Show(saveRes.Message, "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnEditVehicle_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's id; a Tag that TryGetGuid cannot read makes the
            // click do nothing.
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid id))
            {
                var vehicle = _fleetServiceInstance?.GetVehicleById(id);
                if (vehicle == null) return;

                // Taking the id from the loaded entity rather than the Tag keeps the save path
                // tied to a record that was actually found.
                _selectedVehicleId = vehicle.Id;
                if (TxtModalVehicleInternalCode != null) TxtModalVehicleInternalCode.Text = vehicle.InternalCode;
                if (TxtModalVehiclePlate != null) TxtModalVehiclePlate.Text = vehicle.RegistrationNumber;
                if (TxtModalVehicleBrand != null) TxtModalVehicleBrand.Text = vehicle.Brand;
                if (TxtModalVehicleModel != null) TxtModalVehicleModel.Text = vehicle.Model;
                // Decimals are shown with ToString() in the current culture and read back by
                // decimal.TryParse in the same culture, so unchanged values round-trip on save.
                if (TxtModalVehiclePayload != null) TxtModalVehiclePayload.Text = vehicle.MaxPayloadKg.ToString();
                if (TxtModalVehicleVolume != null) TxtModalVehicleVolume.Text = vehicle.UsefulVolumeM3.ToString();
                if (TxtModalVehicleMileage != null) TxtModalVehicleMileage.Text = vehicle.CurrentMileage.ToString();
                if (TxtModalVehicleConsumption != null) TxtModalVehicleConsumption.Text = vehicle.TheoreticalConsumption.ToString();
                if (TxtModalVehicleTank != null) TxtModalVehicleTank.Text = vehicle.TankCapacityLiters.ToString();
                if (DpModalVehicleInsurance != null) DpModalVehicleInsurance.SelectedDate = vehicle.InsuranceExpiryDate;
                if (DpModalVehicleTechnical != null) DpModalVehicleTechnical.SelectedDate = vehicle.TechnicalInspectionExpiryDate;

                if (ModalFleetVehicleTitle != null) ModalFleetVehicleTitle.Text = "Modifier Véhicule " + vehicle.InternalCode;
                if (ModalFleetVehicle != null) ModalFleetVehicle.Visibility = Visibility.Visible;
            }
        }

        private void BtnDeleteVehicle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid id))
            {
                // The prompt speaks of deactivation; what DeleteVehicle does is up to the service,
                // and its result is not checked before refreshing.
                if (MessageBox.Show("Confirmez-vous la désactivation de ce véhicule ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _fleetServiceInstance?.DeleteVehicle(id);
                    RefreshFleetVehicles();
                    RefreshFleetDashboard();
                }
            }
        }

        private void BtnViewVehicle360_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid id))
            {
                // A null result, from a missing service or an unknown vehicle, leaves the panel
                // closed.
                var v360 = _fleetServiceInstance?.GetVehicle360(id);
                if (v360 == null) return;

                if (TxtV360Header != null) TxtV360Header.Text = $"{v360.Vehicle.InternalCode} - {v360.Vehicle.RegistrationNumber} ({v360.Vehicle.Brand} {v360.Vehicle.Model})";
                if (TxtV360Status != null) TxtV360Status.Text = v360.Vehicle.Status;
                if (TxtV360Mileage != null) TxtV360Mileage.Text = $"{v360.Vehicle.CurrentMileage:N0} km";
                if (TxtV360MissionsCount != null) TxtV360MissionsCount.Text = v360.MissionsCount.ToString();
                if (TxtV360DeliveriesCount != null) TxtV360DeliveriesCount.Text = v360.DeliveriesCount.ToString();
                if (TxtV360TotalDistance != null) TxtV360TotalDistance.Text = $"{v360.TotalDistanceKm:N0} km";
                // Money totals use two decimals with a "DT" suffix; cost per km uses three
                // decimals because its values are small.
                if (TxtV360TotalFuelCost != null) TxtV360TotalFuelCost.Text = $"{v360.TotalFuelCost:N2} DT";
                if (TxtV360TotalMaintCost != null) TxtV360TotalMaintCost.Text = $"{v360.TotalMaintenanceCost:N2} DT";
                if (TxtV360TotalRevenue != null) TxtV360TotalRevenue.Text = $"{v360.TotalRevenue:N2} DT";
                if (TxtV360NetMargin != null) TxtV360NetMargin.Text = $"{v360.NetMargin:N2} DT";
                if (TxtV360AvgConsumption != null) TxtV360AvgConsumption.Text = $"{v360.AverageConsumptionL100Km:N2} L/100km";
                if (TxtV360CostPerKm != null) TxtV360CostPerKm.Text = $"{v360.CostPerKm:N3} DT/km";

                // Opening the 360 panel also sets the edit target, so a later save that does not
                // go through New or Edit updates this vehicle.
                _selectedVehicleId = id;

                // Analyse de santé du véhicule (score, TCO, valeur estimée)
                var analysis = _fleetServiceInstance?.GetVehicleScoring(id);
                if (analysis != null)
                {
                    if (TxtV360HealthScore != null) TxtV360HealthScore.Text = $"Score: {analysis.GlobalScore}/100 ({analysis.ScoreCategory})";
                    if (TxtV360Tco != null) TxtV360Tco.Text = $"TCO: {analysis.TotalCostOfOwnership:N0} DT";
                    if (TxtV360MarketValue != null) TxtV360MarketValue.Text = $"Valeur: {v360.Vehicle.CurrentEstimatedValue:N0} DT";
                    if (analysis.KeyFindings.Count > 0)
                    {
                        // Findings are joined on one line; for example, two findings "A" and "B"
                        // display as "A | B".
                        if (TxtV360ComparativeNotice != null) TxtV360ComparativeNotice.Text = string.Join(" | ", analysis.KeyFindings);
                        if (BorderV360ComparativeNotice != null) BorderV360ComparativeNotice.Visibility = Visibility.Visible;
                    }
                    else { if (BorderV360ComparativeNotice != null) BorderV360ComparativeNotice.Visibility = Visibility.Collapsed; }
                }

                // The three lists are bound straight to the collections returned with the 360
                // view.
                if (ListV360Missions != null) ListV360Missions.ItemsSource = v360.RecentMissions;
                if (ListV360Maintenances != null) ListV360Maintenances.ItemsSource = v360.PendingMaintenances;
                if (ListV360Documents != null) ListV360Documents.ItemsSource = v360.Documents;

                if (ModalFleetVehicle360 != null) ModalFleetVehicle360.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseFleetVehicle360Modal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetVehicle360 != null) ModalFleetVehicle360.Visibility = Visibility.Collapsed;
        }

        private void ModalFleetVehicle360_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click whose OriginalSource is the overlay itself closes it. Clicks on the
            // panel's inner content come from child elements and leave it open.
            if (e.OriginalSource == ModalFleetVehicle360 && ModalFleetVehicle360 != null)
                ModalFleetVehicle360.Visibility = Visibility.Collapsed;
        }

        // -----------------------------------------------------
        // CHAUFFEURS (DRIVERS)
        // -----------------------------------------------------
        private void RefreshFleetDrivers()
        {
            // Mirrors RefreshFleetVehicles: Tag-based status filter defaulting to "ALL", trimmed
            // search text, tenant-scoped query.
            if (_fleetServiceInstance == null) return;

            string? filter = (CmbFleetDriverStatusFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "ALL";
            string? search = TxtFleetDriverSearch?.Text?.Trim();

            var drivers = _fleetServiceInstance.GetDrivers(_tenantId, filter, search);
            if (GridFleetDrivers != null) GridFleetDrivers.ItemsSource = drivers;
            // The label says "actif(s)" but counts whatever the current filter and search return.
            if (TxtFleetDriversCount != null) TxtFleetDriversCount.Text = $"{drivers.Count} chauffeur(s) actif(s)";
        }

        private void CmbFleetDriverStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshFleetDrivers();
        }

        private void TxtFleetDriverSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-queries on every keystroke, like the vehicle search.
            RefreshFleetDrivers();
        }

        private void BtnFleetNewDriver_Click(object sender, RoutedEventArgs e)
        {
            // A null driver id makes the next save create a new FleetDriver.
            _selectedDriverId = null;
            // The suffix is 1–98, so codes range from "CH-001" to "CH-0098" (e.g. 5 gives
            // "CH-005", 42 gives "CH-0042"). Uniqueness is not checked here.
            if (TxtModalDriverMatricule != null) TxtModalDriverMatricule.Text = $"CH-00{new Random().Next(1, 99)}";
            if (TxtModalDriverFirstName != null) TxtModalDriverFirstName.Text = "";
            if (TxtModalDriverLastName != null) TxtModalDriverLastName.Text = "";
            if (TxtModalDriverPhone != null) TxtModalDriverPhone.Text = "";
            if (TxtModalDriverLicense != null) TxtModalDriverLicense.Text = "";
            if (TxtModalDriverCategories != null) TxtModalDriverCategories.Text = "B";
            // Licence expiry is prefilled five years ahead, the same fallback the save handler
            // uses.
            if (DpModalDriverExpiry != null) DpModalDriverExpiry.SelectedDate = DateTime.UtcNow.AddYears(5);

            if (ModalFleetDriverTitle != null) ModalFleetDriverTitle.Text = "Nouveau Chauffeur";
            if (ModalFleetDriver != null) ModalFleetDriver.Visibility = Visibility.Visible;
        }

        private void BtnCloseFleetDriverModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing discards unsaved input; fields are refilled on the next New or Edit.
            if (ModalFleetDriver != null) ModalFleetDriver.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveFleetDriver_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            string mat = TxtModalDriverMatricule?.Text?.Trim() ?? "";
            string fname = TxtModalDriverFirstName?.Text?.Trim() ?? "";
            string lname = TxtModalDriverLastName?.Text?.Trim() ?? "";
            string phone = TxtModalDriverPhone?.Text?.Trim() ?? "";
            string license = TxtModalDriverLicense?.Text?.Trim() ?? "";
            // "B" is used only when the textbox itself is missing; an empty textbox stores an
            // empty category string.
            string cats = TxtModalDriverCategories?.Text?.Trim() ?? "B";
            // An empty date picker falls back to five years from now (UTC).
            DateTime expiry = DpModalDriverExpiry?.SelectedDate ?? DateTime.UtcNow.AddYears(5);

            // If the selected id no longer resolves, a new driver is built instead, so the save
            // inserts rather than fails.
            var driver = _selectedDriverId.HasValue
                ? _fleetServiceInstance.GetDriverById(_selectedDriverId.Value) ?? new FleetDriver()
                : new FleetDriver();

            // No field validation happens here; any rejection comes back through SaveDriver's
            // result.
            driver.TenantId = _tenantId;
            driver.Matricule = mat;
            driver.FirstName = fname;
            driver.LastName = lname;
            driver.Phone = phone;
            driver.LicenseNumber = license;
            driver.LicenseCategories = cats;
            driver.LicenseExpiryDate = expiry;

            var saveRes = _fleetServiceInstance.SaveDriver(driver);
            // On success the modal closes and both the driver list and the dashboard refresh; on
            // failure the form stays open with the service's message.
            if (saveRes.Success)
            {
                if (ModalFleetDriver != null) ModalFleetDriver.Visibility = Visibility.Collapsed;
                RefreshFleetDrivers();
                RefreshFleetDashboard();
            }
            else
            {
                MessageBox.Show(saveRes.Message, "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnEditDriver_Click(object sender, RoutedEventArgs e)
        {
            // A Tag that is not a readable Guid makes the button a no-op.
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid id))
            {
                var driver = _fleetServiceInstance?.GetDriverById(id);
                if (driver == null) return;

                // Storing the loaded driver's id routes the next save to an update of this driver.
                _selectedDriverId = driver.Id;
                if (TxtModalDriverMatricule != null) TxtModalDriverMatricule.Text = driver.Matricule;
                if (TxtModalDriverFirstName != null) TxtModalDriverFirstName.Text = driver.FirstName;
                if (TxtModalDriverLastName != null) TxtModalDriverLastName.Text = driver.LastName;
                if (TxtModalDriverPhone != null) TxtModalDriverPhone.Text = driver.Phone;
                if (TxtModalDriverLicense != null) TxtModalDriverLicense.Text = driver.LicenseNumber;
                if (TxtModalDriverCategories != null) TxtModalDriverCategories.Text = driver.LicenseCategories;
                if (DpModalDriverExpiry != null) DpModalDriverExpiry.SelectedDate = driver.LicenseExpiryDate;

                // The title uses FullName, unlike the vehicle modal, which uses the internal code.
                if (ModalFleetDriverTitle != null) ModalFleetDriverTitle.Text = "Modifier Chauffeur " + driver.FullName;
                if (ModalFleetDriver != null) ModalFleetDriver.Visibility = Visibility.Visible;
            }
        }

        private void BtnDeleteDriver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid id))
            {
                // The confirmation talks of deactivation; the outcome of DeleteDriver is not
                // checked before both views are refreshed.
                if (MessageBox.Show("Confirmez-vous la désactivation de ce chauffeur ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _fleetServiceInstance?.DeleteDriver(id);
                    RefreshFleetDrivers();
                    RefreshFleetDashboard();
                }
            }
        }

        #endregion
    }
}
