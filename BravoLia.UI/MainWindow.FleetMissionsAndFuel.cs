/*
 * Runs the fleet section of the main window: the mission list and its status filter, the
 * new-mission modal, mission printing and status steps, the proof-of-delivery modal, the
 * pending-deliveries pane with quick assignment, and the fuel and maintenance modals. Each modal
 * is a panel that is shown or hidden through its Visibility. Its Save handler reads the form
 * fields into a model, passes it to the fleet service, then hides the panel and reloads the
 * mission, fuel or delivery lists along with the dashboard. The handlers share
 * _fleetServiceInstance and _tenantId, and the POD modal passes its chosen stop from its open
 * handler to its save handler through _selectedStopIdForPod. Most handlers stop early when the
 * service is null, and every named control is null-checked before use.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Printing;
using BravoLia.Hardware;
using BravoLia.Persistence.Repositories;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        private void RefreshFleetMissions()
        {
            if (_fleetServiceInstance == null) return;
            // The filter falls back to "ALL" when no item is selected, when the selection is not a
            // ComboBoxItem, or when the item has no Tag.
            string statusFilter = (CmbFleetMissionStatusFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";

            // The result is shown in the grid and also counted below, so the grid and the count
            // always come from the same fetch.
            var missions = _fleetServiceInstance.GetMissions(_tenantId, null, null, statusFilter);
            if (GridFleetMissions != null) GridFleetMissions.ItemsSource = missions;

            if (TxtFleetMissionsCount != null)
                TxtFleetMissionsCount.Text = $"{missions.Count} mission(s)";
        }

        /// <summary>
        /// Every change of the status filter reloads the list from the service; nothing is filtered
        /// locally.
        /// </summary>
        private void CmbFleetMissionStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshFleetMissions();
        }

        private void BtnFleetNewMission_Click(object sender, RoutedEventArgs e)
        {
            // Clears the selected mission before the service check, so the value is reset even
            // when the modal cannot open.
            _selectedMissionId = null;
            if (_fleetServiceInstance == null) return;

            if (TxtModalMissionNumber != null) TxtModalMissionNumber.Text = _fleetServiceInstance.GenerateNextMissionNumber(_tenantId);
            if (TxtModalMissionDestination != null) TxtModalMissionDestination.Text = "";
            // Form defaults are a revenue of 50, a distance of 25 and a departure of today, with a
            // period running from today to five days later.
            if (TxtModalMissionRevenue != null) TxtModalMissionRevenue.Text = "50";
            if (TxtModalMissionDistance != null) TxtModalMissionDistance.Text = "25";
            if (DpModalMissionDeparture != null) DpModalMissionDeparture.SelectedDate = DateTime.Today;

            // Reset Mission Type Radios
            if (RadioMissionProgrammed != null) RadioMissionProgrammed.IsChecked = true;
            // The panels are set here as well as in RadioMissionType_Checked, so the form matches
            // the Programmed choice even if setting IsChecked raises no Checked event.
            if (PanelMissionProgrammedDate != null) PanelMissionProgrammedDate.Visibility = Visibility.Visible;
            if (PanelMissionPeriod != null) PanelMissionPeriod.Visibility = Visibility.Collapsed;
            if (DpModalMissionPeriodStart != null) DpModalMissionPeriodStart.SelectedDate = DateTime.Today;
            if (DpModalMissionPeriodEnd != null) DpModalMissionPeriodEnd.SelectedDate = DateTime.Today.AddDays(5);

            if (TxtModalMissionLinkedDocType != null)
            {
                TxtModalMissionLinkedDocType.Text = "BL (Bon de Livraison)";
                // The BL label and its green colour repeat the Programmed branch of
                // RadioMissionType_Checked, so the two must be changed together.
                TxtModalMissionLinkedDocType.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
            }
            if (TxtModalMissionLinkedDocNumber != null) TxtModalMissionLinkedDocNumber.Text = "";

            // Load available fleet vehicles
            var availableVehicles = _fleetServiceInstance.GetVehicles(_tenantId).Where(v => v.Status == "DISPONIBLE").ToList();
            // Only vehicles with status DISPONIBLE are offered. The first one is preselected so
            // that Save has a vehicle id whenever the list is not empty; with an empty list,
            // SelectedValue stays null and the mission is saved with no vehicle.
            if (CmbModalMissionVehicle != null)
            {
                CmbModalMissionVehicle.ItemsSource = availableVehicles;
                CmbModalMissionVehicle.DisplayMemberPath = "DisplayTitle";
                CmbModalMissionVehicle.SelectedValuePath = "Id";
                if (availableVehicles.Any()) CmbModalMissionVehicle.SelectedIndex = 0;
            }

            // Load available active drivers with valid licenses
            var availableDrivers = _fleetServiceInstance.GetDrivers(_tenantId).Where(d => d.Status == "ACTIF" && !d.IsLicenseExpired).ToList();
            // Drivers are limited to status ACTIF with a licence that has not expired, and the
            // first is preselected on the same terms as the vehicle list.
            if (CmbModalMissionDriver != null)
            {
                CmbModalMissionDriver.ItemsSource = availableDrivers;
                CmbModalMissionDriver.DisplayMemberPath = "DisplayTitle";
                CmbModalMissionDriver.SelectedValuePath = "Id";
                if (availableDrivers.Any()) CmbModalMissionDriver.SelectedIndex = 0;
            }

            if (ModalFleetMission != null)
            {
                ModalFleetMission.Visibility = Visibility.Visible;
                // The map starts from the destination text, which was just cleared, and from 25m,
                // which matches the default distance written into the form above.
                UpdateMissionMapHtml(TxtModalMissionDestination?.Text ?? "", 25m);
            }
        }

        private void RadioMissionType_Checked(object sender, RoutedEventArgs e)
        {
            // This handler serves both radio buttons. If RadioMissionProgrammed is missing,
            // isProgrammed is false and the form shows the period layout.
            bool isProgrammed = RadioMissionProgrammed?.IsChecked == true;
            if (PanelMissionProgrammedDate != null) PanelMissionProgrammedDate.Visibility = isProgrammed ? Visibility.Visible : Visibility.Collapsed;
            if (PanelMissionPeriod != null) PanelMissionPeriod.Visibility = isProgrammed ? Visibility.Collapsed : Visibility.Visible;

            if (TxtModalMissionLinkedDocType != null)
            {
                // Programmed missions are tied to a BL shown in green, and period missions to a BS
                // shown in amber. BtnSaveFleetMission_Click stores the same pairing as "BL" or
                // "BS".
                TxtModalMissionLinkedDocType.Text = isProgrammed ? "BL (Bon de Livraison)" : "BS (Bon de Sortie)";
                TxtModalMissionLinkedDocType.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(isProgrammed ? "#34D399" : "#FBBF24");
            }
        }

        private void BtnCloseFleetMissionModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetMission != null) ModalFleetMission.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveFleetMission_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            string missionNumber = TxtModalMissionNumber?.Text?.Trim() ?? "";
            string destination = TxtModalMissionDestination?.Text?.Trim() ?? "";
            // A failed parse leaves 0, so a blank or unreadable revenue or distance is saved as
            // zero without any warning.
            decimal.TryParse(TxtModalMissionRevenue?.Text, out decimal revenue);
            decimal.TryParse(TxtModalMissionDistance?.Text, out decimal distanceKm);

            // The "as Guid?" cast gives null when nothing is selected, and the mission then goes
            // to the service with no vehicle or driver.
            Guid? vehicleId = CmbModalMissionVehicle?.SelectedValue as Guid?;
            Guid? driverId = CmbModalMissionDriver?.SelectedValue as Guid?;

            // Resolve Mission Period type
            bool isProgrammed = RadioMissionProgrammed?.IsChecked == true;
            // The category and the linked document type both follow the same radio button, so
            // PROGRAMMEE always goes with BL and NON_PROGRAMMEE with BS.
            string missionCategory = isProgrammed ? "PROGRAMMEE" : "NON_PROGRAMMEE";
            string linkedDocumentType = isProgrammed ? "BL" : "BS";
            string linkedDocumentNumber = TxtModalMissionLinkedDocNumber?.Text?.Trim() ?? "";
            
            DateTime? periodStart = null;
            DateTime? periodEnd = null;
            DateTime departureDt;
            DateTime? returnDt;

            if (isProgrammed)
            {
                // A DatePicker date carries no time of day, so a chosen day gives a departure at
                // midnight and a return four hours later, at 04:00 the same day. With no date
                // chosen, the current UTC time is used.
                departureDt = DpModalMissionDeparture?.SelectedDate ?? DateTime.UtcNow;
                returnDt = departureDt.AddHours(4);
            }
            else
            {
                // With no start picked the period begins at the current UTC time, and with no end
                // it lasts three days. For a period mission the departure and return are simply
                // the period bounds.
                periodStart = DpModalMissionPeriodStart?.SelectedDate ?? DateTime.UtcNow;
                periodEnd = DpModalMissionPeriodEnd?.SelectedDate ?? periodStart.Value.AddDays(3);
                departureDt = periodStart.Value;
                returnDt = periodEnd.Value;
            }

            // Every mission built here starts in status PLANIFIEE, which is the first state
            // handled by BtnMissionWorkflowNext_Click.
            var mission = new FleetMission
            {
                TenantId = _tenantId,
                MissionNumber = missionNumber,
                Destination = destination,
                ScheduledDeparture = departureDt,
                ScheduledReturn = returnDt,
                TransportRevenue = revenue,
                EstimatedDistanceKm = distanceKm,
                VehicleId = vehicleId,
                DriverId = driverId,
                Status = "PLANIFIEE",
                MissionCategory = missionCategory,
                PeriodStartDate = periodStart,
                PeriodEndDate = periodEnd,
                LinkedDocumentType = linkedDocumentType,
                LinkedDocumentNumber = linkedDocumentNumber
            };

            // On failure the service message is shown as a warning and the handler returns,
            // leaving the modal open with its fields intact so the user can correct them and save
            // again.
            var (success, msg) = _fleetServiceInstance.CreateOrUpdateMission(mission);
            if (!success)
            {
                MessageBox.Show(msg, "Contrôle Anti-Conflit POSVEEP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The modal is hidden and both lists reloaded before the confirmation box, so the new
            // mission is already visible behind it.
            if (ModalFleetMission != null) ModalFleetMission.Visibility = Visibility.Collapsed;
            RefreshFleetMissions();
            RefreshFleetDashboard();
            MessageBox.Show($"Mission {mission.MissionNumber} ({(isProgrammed ? "Programmée avec BL" : "Période avec BS")}) enregistrée avec succès !", "Gestion de Flotte", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnFleetMissionPrint_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the FleetMission object itself rather than an id; any
            // other Tag makes the click do nothing.
            if (sender is Button btn && btn.Tag is FleetMission mission)
            {
                try
                {
                    var companySettings = GetCurrentCompanyDocumentSettings();
                    string html = A4DocumentBuilder.BuildFleetMissionHtml(mission, companySettings);
                    // The preview opens as a modal dialog owned by this window. Any exception from
                    // the settings, the HTML builder or the preview is shown as an error message
                    // instead of being propagated.
                    var previewWindow = new DocumentPreviewWindow(html, $"Ordre de Mission - {mission.MissionNumber}", mission.Status.ToString(), mission.MissionNumber)
                    {
                        Owner = this
                    };
                    previewWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de l'impression de l'ordre de mission : " + ex.Message, "Impression Mission", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnMissionWorkflowNext_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out var missionId))
            {
                // The mission is reloaded by id so that the next step is based on the stored
                // status rather than on the row shown in the grid.
                var mission = _fleetServiceInstance?.GetMissionById(missionId);
                if (mission == null) return;

                // PLANIFIEE and AFFECTEE both go to EN_ROUTE, then LIVRAISON_EN_COURS, then
                // TERMINEE. For example, three clicks on a PLANIFIEE mission end at TERMINEE, and
                // any other status, TERMINEE included, gives null.
                string? nextStatus = mission.Status switch
                {
                    "PLANIFIEE" => "EN_ROUTE",
                    "AFFECTEE" => "EN_ROUTE",
                    "EN_ROUTE" => "LIVRAISON_EN_COURS",
                    "LIVRAISON_EN_COURS" => "TERMINEE",
                    _ => null
                };

                // When no next status exists, nothing is written and nothing is refreshed.
                if (nextStatus != null)
                {
                    _fleetServiceInstance?.UpdateMissionStatus(missionId, nextStatus);
                    RefreshFleetMissions();
                    RefreshFleetDashboard();
                }
            }
        }

        // ================== POD MODAL ==================

        private void BtnMissionPod_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out var missionId))
            {
                var mission = _fleetServiceInstance?.GetMissionById(missionId);
                if (mission == null) return;

                // The proof is always recorded against the first stop. A mission without stops
                // gets a newly generated Guid instead, so _selectedStopIdForPod always has a value
                // once the modal opens.
                var firstStop = mission.Stops.FirstOrDefault();
                _selectedStopIdForPod = firstStop?.Id ?? Guid.NewGuid();

                if (TxtModalPodMission != null) TxtModalPodMission.Text = $"Preuve pour Mission {mission.MissionNumber}";
                if (TxtModalPodRecipient != null) TxtModalPodRecipient.Text = "";
                // The quantities default to one delivered and zero rejected.
                if (TxtModalPodDeliveredQty != null) TxtModalPodDeliveredQty.Text = "1";
                if (TxtModalPodRejectedQty != null) TxtModalPodRejectedQty.Text = "0";
                if (TxtModalPodReserve != null) TxtModalPodReserve.Text = "";

                if (ModalFleetPod != null) ModalFleetPod.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseFleetPodModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetPod != null) ModalFleetPod.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveFleetPod_Click(object sender, RoutedEventArgs e)
        {
            // The handler needs a stop id set by BtnMissionPod_Click; without one, the click does
            // nothing.
            if (_selectedStopIdForPod.HasValue && _fleetServiceInstance != null)
            {
                // "Client" is used only when the text box is missing. An empty box gives an empty
                // recipient, and a missing reserve box gives a null reserve.
                string recipient = TxtModalPodRecipient?.Text?.Trim() ?? "Client";
                decimal.TryParse(TxtModalPodDeliveredQty?.Text, out decimal delQty);
                decimal.TryParse(TxtModalPodRejectedQty?.Text, out decimal rejQty);
                string reserve = TxtModalPodReserve?.Text?.Trim();

                // The signature state is always passed as "SIGNATURE_VALIDEE", and two arguments
                // are left null. Quantities that fail to parse are sent as 0.
                _fleetServiceInstance.RecordProofOfDelivery(_selectedStopIdForPod.Value, recipient, "SIGNATURE_VALIDEE", null, delQty, rejQty, null, reserve);

                if (ModalFleetPod != null) ModalFleetPod.Visibility = Visibility.Collapsed;
                RefreshFleetMissions();
                RefreshFleetDashboard();
                MessageBox.Show("Preuve de livraison (POD) enregistrée avec succès !", "Preuve de Livraison", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ================== DELIVERIES CONNECTION PANE ==================

        private void RefreshFleetDeliveries()
        {
            try
            {
                // Deliveries are read straight from SQLite through Dapper rather than through the
                // fleet service. When the context or connection is missing, the grid is left as it
                // was.
                var connection = _sqliteContext?.CreateConnection();
                if (connection == null) return;

                // Column aliases map snake_case columns to Delivery properties. The query skips
                // LIVRÉE and ANNULÉE, sorts newest first and returns at most 20 rows; any error is
                // swallowed and the grid keeps its earlier rows.
                var pendingDeliveries = connection.Query<Delivery>(@"
                    SELECT id as Id, delivery_number as DeliveryNumber, order_number as OrderNumber,
                           customer_name as CustomerName, customer_phone as CustomerPhone,
                           delivery_address as DeliveryAddress, total_amount as TotalAmount,
                           status as Status, created_at as CreatedAt
                    FROM deliveries
                    WHERE status NOT IN ('LIVRÉE', 'ANNULÉE')
                    ORDER BY created_at DESC LIMIT 20;").ToList();

                if (GridFleetDeliveries != null) GridFleetDeliveries.ItemsSource = pendingDeliveries;
            }
            catch { }
        }

        private void BtnAssignDeliveryToFleet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out var deliveryId))
            {
                // Unlike the mission modal, drivers here are filtered only on ACTIF and not on
                // licence expiry. If the service is null, both lists are null and the "no vehicle"
                // message is shown.
                var vehicles = _fleetServiceInstance?.GetVehicles(_tenantId).Where(v => v.Status == "DISPONIBLE").ToList();
                var drivers = _fleetServiceInstance?.GetDrivers(_tenantId).Where(d => d.Status == "ACTIF").ToList();

                if (vehicles == null || !vehicles.Any())
                {
                    MessageBox.Show("Aucun véhicule disponible pour l'affectation immédiate.", "Gestion de Flotte", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (drivers == null || !drivers.Any())
                {
                    MessageBox.Show("Aucun chauffeur disponible pour l'affectation immédiate.", "Gestion de Flotte", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The first available vehicle and the first available driver are assigned, with
                // the current UTC time as the start. The result is a nullable tuple because of the
                // null-conditional call.
                var res = _fleetServiceInstance?.AssignDeliveryToFleet(_tenantId, deliveryId, vehicles.First().Id, drivers.First().Id, DateTime.UtcNow);
                // A refusal from the service shows no message; only on success is Item2 shown and
                // the delivery, mission and dashboard views reloaded.
                if (res?.Item1 == true)
                {
                    MessageBox.Show(res.Value.Item2, "Affectation Flotte Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshFleetDeliveries();
                    RefreshFleetMissions();
                    RefreshFleetDashboard();
                }
            }
        }

        // ================== FUEL LIST & TRANSACTION CREATION ==================

        private void RefreshFleetFuel()
        {
            // The fuel list is built by RefreshFleetFuelRich, so every refresh of fuel data in
            // this file goes through that method.
            RefreshFleetFuelRich();
        }

        private void BtnFleetNewFuel_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            // The fuel modal offers every vehicle and driver, whatever their status.
            var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
            if (CmbModalFuelVehicle != null)
            {
                CmbModalFuelVehicle.ItemsSource = vehicles;
                CmbModalFuelVehicle.DisplayMemberPath = "DisplayTitle";
                CmbModalFuelVehicle.SelectedValuePath = "Id";
                if (vehicles.Any()) CmbModalFuelVehicle.SelectedIndex = 0;
            }

            var drivers = _fleetServiceInstance.GetDrivers(_tenantId);
            if (CmbModalFuelDriver != null)
            {
                CmbModalFuelDriver.ItemsSource = drivers;
                CmbModalFuelDriver.DisplayMemberPath = "DisplayTitle";
                CmbModalFuelDriver.SelectedValuePath = "Id";
                if (drivers.Any()) CmbModalFuelDriver.SelectedIndex = 0;
            }

            if (TxtModalFuelStation != null) TxtModalFuelStation.Text = "Station Total";
            // Form defaults are 40 litres at 2.150 per litre, with an empty mileage.
            if (TxtModalFuelLiters != null) TxtModalFuelLiters.Text = "40";
            if (TxtModalFuelPricePerLiter != null) TxtModalFuelPricePerLiter.Text = "2.150";
            if (TxtModalFuelMileage != null) TxtModalFuelMileage.Text = "";

            if (ModalFleetFuel != null) ModalFleetFuel.Visibility = Visibility.Visible;
        }

        private void BtnCloseFleetFuelModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetFuel != null) ModalFleetFuel.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveFleetFuel_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            var vehicleId = CmbModalFuelVehicle?.SelectedValue as Guid?;
            // A vehicle is the only required field; the driver may be null.
            if (vehicleId == null)
            {
                MessageBox.Show("Veuillez sélectionner un véhicule.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var driverId = CmbModalFuelDriver?.SelectedValue as Guid?;
            string station = TxtModalFuelStation?.Text?.Trim() ?? "Station";
            decimal.TryParse(TxtModalFuelLiters?.Text, out decimal liters);
            decimal.TryParse(TxtModalFuelPricePerLiter?.Text, out decimal price);
            decimal.TryParse(TxtModalFuelMileage?.Text, out decimal mileage);

            // The total is computed here as litres times price, so the defaults give 40 × 2.150 =
            // 86.000. An empty mileage parses to 0.
            var tx = new FleetFuelTransaction
            {
                TenantId = _tenantId,
                VehicleId = vehicleId.Value,
                DriverId = driverId,
                StationName = station,
                QuantityLiters = liters,
                PricePerLiter = price,
                TotalAmount = liters * price,
                MileageAtFill = mileage,
                TransactionDate = DateTime.UtcNow
            };

            // The success flag is not examined: the modal closes, the lists reload and the service
            // message is shown with an information icon whether or not the service accepted the
            // entry.
            var (success, msg) = _fleetServiceInstance.RecordFuelTransaction(tx);

            if (ModalFleetFuel != null) ModalFleetFuel.Visibility = Visibility.Collapsed;
            RefreshFleetFuel();
            RefreshFleetDashboard();
            MessageBox.Show(msg, "Plein Carburant", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================== MAINTENANCE LIST & ADD ==================

        private void RefreshFleetMaintenance()
        {
            if (_fleetServiceInstance == null) return;

            // Maintenance records are loaded for the current tenant and bound to the grid
            // unchanged.
            var maints = _fleetServiceInstance.GetMaintenances(_tenantId);
            if (GridFleetMaintenance != null) GridFleetMaintenance.ItemsSource = maints;
        }

        private void BtnFleetNewMaintenance_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            // Every vehicle is offered whatever its status, and the first is preselected when the
            // list is not empty.
            var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
            if (CmbModalMaintVehicle != null)
            {
                CmbModalMaintVehicle.ItemsSource = vehicles;
                CmbModalMaintVehicle.DisplayMemberPath = "DisplayTitle";
                CmbModalMaintVehicle.SelectedValuePath = "Id";
                if (vehicles.Any()) CmbModalMaintVehicle.SelectedIndex = 0;
            }

            // Form defaults are an oil-change description, parts at 120, labour at 40 and an empty
            // mileage.
            if (TxtModalMaintDesc != null) TxtModalMaintDesc.Text = "Vidange moteur + filtres";
            if (TxtModalMaintParts != null) TxtModalMaintParts.Text = "120";
            if (TxtModalMaintLabor != null) TxtModalMaintLabor.Text = "40";
            if (TxtModalMaintMileage != null) TxtModalMaintMileage.Text = "";

            if (ModalFleetMaintenance != null) ModalFleetMaintenance.Visibility = Visibility.Visible;
        }

        private void BtnCloseFleetMaintenanceModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the panel; its field values stay until
            // BtnFleetNewMaintenance_Click writes the defaults again.
            if (ModalFleetMaintenance != null) ModalFleetMaintenance.Visibility = Visibility.Collapsed;
        }
    }
}
