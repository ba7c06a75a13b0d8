/*
 * Code-behind handlers for the fleet window's maintenance and tire screens, turning modal inputs
 * into model objects passed to `_fleetServiceInstance`. Maintenance entry saves a record and then
 * closes it with `CompleteMaintenanceAndScheduleNext`, and row buttons close existing records the
 * same way after a confirmation. Tire handlers fill one shared modal for create or edit, and the
 * `_selectedTireId` field decides which it is when saved. Dismounting works in two steps: the row
 * button stores `_dismountingTireId` and opens a modal, and the confirm button later reads that
 * id. After each successful write, the affected grid and the fleet dashboard are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using BravoLia.Core.Models;
using BravoLia.Security;
using BravoLia.Licensing;
using BravoLia.Sync;
using Microsoft.Win32;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        #region 🚜 Flotte & Chauffeurs : Enregistrement Simple et Direct

        /// <summary>
        /// Saves a maintenance typed into the modal and closes it in the same step. Nothing happens
        /// without the service or a vehicle whose selected value is a Guid.
        /// </summary>
        private void BtnSaveFleetMaintenance_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            if (CmbModalMaintVehicle?.SelectedValue is not Guid vehicleId) return;

            // The "Maintenance" fallback applies only when the control or its text is null. A
            // blank box gives an empty description.
            string description = TxtModalMaintDesc?.Text?.Trim() ?? "Maintenance";
            // Each failed parse leaves the amount at 0, so an empty or non-numeric field counts as
            // no cost rather than blocking the save.
            decimal.TryParse(TxtModalMaintParts?.Text, out decimal parts);
            decimal.TryParse(TxtModalMaintLabor?.Text, out decimal labor);
            decimal.TryParse(TxtModalMaintMileage?.Text, out decimal odometer);

            var vehicle = _fleetServiceInstance.GetVehicleById(vehicleId);
            // A typed odometer wins only if it is positive. Otherwise the vehicle's stored mileage
            // is used, then 0 if the vehicle is not found. For example, an empty field and a
            // stored 45000 give 45000.
            decimal currentMileage = odometer > 0 ? odometer : vehicle?.CurrentMileage ?? 0;

            var maintenance = new FleetMaintenance
            {
                TenantId = _tenantId,
                VehicleId = vehicleId,
                VehicleRegistration = vehicle?.RegistrationNumber,
                Description = description,
                PartsCost = parts,
                LaborCost = labor,
                CompletedMileage = currentMileage,
                CompletedDate = DateTime.UtcNow,
                // Saved open: CompleteMaintenanceAndScheduleNext below closes it and posts its one expense.
            };
            // The id is set before saving so the same id can be passed to
            // `CompleteMaintenanceAndScheduleNext` afterwards.
            maintenance.Id = Guid.NewGuid();

            // Enregistrement de la maintenance
            bool success = _fleetServiceInstance.SaveMaintenance(maintenance).Success;
            // Closing and scheduling run only after a successful save. On failure an error is
            // shown and the modal stays open.
            if (success)
            {
                // Mise à jour du véhicule et déclenchement automatique de la prochaine échéance
                _fleetServiceInstance.CompleteMaintenanceAndScheduleNext(maintenance.Id, currentMileage, DateTime.UtcNow, parts, labor, $"Clôturé via saisie de maintenance : {description}");
            }
            else
            {
                MessageBox.Show("L'enregistrement de la maintenance a échoué.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Success path only: hide the modal, then reload the maintenance list and the
            // dashboard so the new record and mileage appear.
            if (ModalFleetMaintenance != null) ModalFleetMaintenance.Visibility = Visibility.Collapsed;
            RefreshFleetMaintenance();
            RefreshFleetDashboard();
            MessageBox.Show($"Maintenance enregistrée avec succès !\nOdomètre mis à jour ({currentMileage:N0} km), dépense liée créée et prochaine échéance planifiée automatiquement.", "Maintenance Préventive CYLAFEN", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes an existing maintenance from a row button and shows the next scheduled one. The
        /// record comes from the button's `DataContext`, or from a Guid `Tag` looked up among the
        /// tenant's maintenances.
        /// </summary>
        private void BtnCompleteMaintAndSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            var maint = (sender as FrameworkElement)?.DataContext as FleetMaintenance;
            if (maint == null && (sender as FrameworkElement)?.Tag is Guid tagId)
            {
                maint = _fleetServiceInstance.GetMaintenances(_tenantId).FirstOrDefault(x => x.Id == tagId);
            }

            if (maint == null)
            {
                MessageBox.Show("Sélectionnez une maintenance valide.", "Flotte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The status is compared as an exact string, so only "TERMINEE" counts as already
            // closed.
            if (maint.Status == "TERMINEE")
            {
                MessageBox.Show("Cette maintenance est déjà clôturée.", "Flotte", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Récupération automatique du kilométrage actuel du véhicule pour pré-remplir sans blocage
            var vehicle = _fleetServiceInstance.GetVehicleById(maint.VehicleId);
            // The vehicle's mileage is read only to supply a completion mileage. A missing vehicle
            // gives 0.
            decimal currentOdometer = vehicle?.CurrentMileage ?? 0;

            // The stored target mileage is used when present. Otherwise the current odometer is
            // used, or 0.
            decimal targetKm = maint.TargetDueMileage ?? (currentOdometer > 0 ? currentOdometer : 0);
            // A target stored as 0 or less is also replaced by a positive odometer. For example,
            // target 0 with odometer 82000 gives 82000, while target 90000 stays 90000 even at
            // 82000.
            if (targetKm <= 0 && currentOdometer > 0) targetKm = currentOdometer;

            var result = MessageBox.Show(
                $"Confirmer la réalisation de la maintenance suivante :\n\n" +
                $"• Véhicule : {maint.VehicleRegistration ?? vehicle?.RegistrationNumber}\n" +
                $"• Catégorie : {maint.Category}\n" +
                $"• Kilométrage d'exécution : {targetKm:N0} km\n" +
                $"• Coût total : {maint.TotalCost:N2} DT\n\n" +
                $"Ceci va clôturer cet entretien, mettre à jour l'odomètre, générer la dépense financière liée et calculer la PROCHAINE ÉCHÉANCE BI-CRITÈRE automatiquement.",
                "Validation & Planification Échéance Suivante",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer but Yes leaves the record untouched.
            if (result != MessageBoxResult.Yes) return;

            // Clôture + Planification automatique de la prochaine échéance
            var nextMaint = _fleetServiceInstance.CompleteMaintenanceAndScheduleNext(
                maint.Id,
                targetKm,
                DateTime.UtcNow,
                maint.PartsCost,
                maint.LaborCost,
                "Clôturé via bouton de validation automatique");

            // Both views reload whether or not a next maintenance was returned.
            RefreshFleetMaintenance();
            RefreshFleetDashboard();

            // A null result still means the close went through. Only the next-deadline details are
            // missing, so a shorter message is shown.
            if (nextMaint != null)
            {
                MessageBox.Show(
                    $"Maintenance clôturée avec succès !\n\n" +
                    $"➡️ Prochaine échéance calculée automatiquement :\n" +
                    $"• Kilométrage cible : {nextMaint.TargetDueMileage:N0} km\n" +
                    $"• Date limite : {nextMaint.TargetDueDate:dd/MM/yyyy}\n" +
                    $"• Dépense associée générée dans l'historique financier flotte.",
                    "Entretien & Échéance Suivante",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Maintenance validée.", "Flotte", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion

        #region 🛞 Pneumatiques & Cycle de Vie

        /// <summary>
        /// Reloads the tire grid from the service using the three filter combos. The vehicle list
        /// is built on the first call.
        /// </summary>
        private void RefreshFleetTires()
        {
            if (_fleetServiceInstance == null) return;

            // Any exception from the service or the controls is caught and ignored, so the grid
            // keeps what it showed before.
            try
            {
                // Remplir la liste déroulante des véhicules si nécessaire
                if (CmbFleetTireVehicleFilter != null && CmbFleetTireVehicleFilter.Items.Count <= 1)
                {
                    // The load only runs while the combo holds at most one item. With no vehicles
                    // it stays at one item and reloads on every refresh.
                    var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
                    // A placeholder with `Guid.Empty` heads the list as the "all vehicles" choice.
                    var activeVehicles = new List<FleetVehicle> { new FleetVehicle { Id = Guid.Empty, InternalCode = "TOUS", RegistrationNumber = "Tous les véhicules" } };
                    activeVehicles.AddRange(vehicles);

                    CmbFleetTireVehicleFilter.ItemsSource = activeVehicles;
                    CmbFleetTireVehicleFilter.DisplayMemberPath = "DisplayTitle";
                    CmbFleetTireVehicleFilter.SelectedValuePath = "Id";
                    CmbFleetTireVehicleFilter.SelectedIndex = 0;
                }

                Guid? vehId = null;
                // The placeholder's `Guid.Empty` becomes null, which means no vehicle filter.
                if (CmbFleetTireVehicleFilter?.SelectedValue is Guid vId && vId != Guid.Empty) vehId = vId;

                string pos = (CmbFleetTirePositionFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // The "TOUTES" item becomes null, so positions are not filtered.
                if (pos == "TOUTES") pos = null;

                string stat = (CmbFleetTireStatusFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // The "TOUS" item becomes null, so statuses are not filtered.
                if (stat == "TOUS") stat = null;

                var dt = _fleetServiceInstance.GetTires(_tenantId, vehId, stat, pos);
                if (GridFleetTires != null)
                {
                    GridFleetTires.ItemsSource = dt;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Any filter change re-queries at once.
        /// </summary>
        private void CmbFleetTireFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            RefreshFleetTires();
        }

        private void BtnRefreshFleetTires_Click(object sender, RoutedEventArgs e)
        {
            RefreshFleetTires();
        }

        /// <summary>
        /// Opens the tire modal for a new tire with default values.
        /// </summary>
        private void BtnAddFleetTire_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;
            // Clearing the id makes the later save generate a new Guid.
            _selectedTireId = null;

            var vehicles = _fleetServiceInstance.GetVehicles(_tenantId);
            if (CmbModalTireVehicle != null)
            {
                CmbModalTireVehicle.ItemsSource = vehicles;
                CmbModalTireVehicle.DisplayMemberPath = "DisplayTitle";
                CmbModalTireVehicle.SelectedValuePath = "Id";
                // The first vehicle is preselected only when there is one.
                if (vehicles.Any()) CmbModalTireVehicle.SelectedIndex = 0;
            }

            if (TxtModalTireBrand != null) TxtModalTireBrand.Text = "Michelin";
            if (TxtModalTireDimension != null) TxtModalTireDimension.Text = "225/65 R16C";
            // The reference combines today's UTC date with `Random.Next(10, 99)`, which gives 10
            // to 98.
            if (TxtModalTireReference != null) TxtModalTireReference.Text = $"REF-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(10, 99)}";
            if (TxtModalTireSupplier != null) TxtModalTireSupplier.Text = "Comptoir du Pneu";
            if (TxtModalTireMountMileage != null) TxtModalTireMountMileage.Text = "0";
            if (TxtModalTireLifespan != null) TxtModalTireLifespan.Text = "60000";
            // "F3" writes three decimals, for example 220 with three zeros after the culture's
            // separator.
            if (TxtModalTireCost != null) TxtModalTireCost.Text = 220m.ToString("F3");
            if (TxtModalTireNotes != null) TxtModalTireNotes.Text = "";
            if (DpModalTireMountDate != null) DpModalTireMountDate.SelectedDate = DateTime.UtcNow;

            // The position and status combos are not reset here and keep their last selection.
            if (ModalFleetTireTitle != null) ModalFleetTireTitle.Text = "🛞 Nouveau Pneumatique / Montage";
            if (ModalFleetTire != null) ModalFleetTire.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the same modal filled from a stored tire. Nothing opens if `TryGetGuid` cannot get
        /// an id from the button's `Tag` or the tire is not found.
        /// </summary>
        private void BtnEditFleetTire_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid tiId))
            {
                var tire = _fleetServiceInstance?.GetTireById(tiId);
                if (tire == null) return;

                // Keeping the id makes the save update this tire instead of creating one.
                _selectedTireId = tire.Id;

                var vehicles = _fleetServiceInstance?.GetVehicles(_tenantId) ?? new List<FleetVehicle>();
                if (CmbModalTireVehicle != null)
                {
                    CmbModalTireVehicle.ItemsSource = vehicles;
                    CmbModalTireVehicle.DisplayMemberPath = "DisplayTitle";
                    CmbModalTireVehicle.SelectedValuePath = "Id";
                    // Selection is by `Id` through `SelectedValuePath`. A vehicle missing from the
                    // list leaves no selection, and saving then stops on the vehicle check.
                    CmbModalTireVehicle.SelectedValue = tire.VehicleId;
                }

                if (CmbModalTirePosition != null)
                {
                    // Items are matched on their displayed text. If nothing matches, the previous
                    // selection stays.
                    foreach (ComboBoxItem item in CmbModalTirePosition.Items)
                    {
                        if (item.Content?.ToString() == tire.Position)
                        {
                            CmbModalTirePosition.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (TxtModalTireBrand != null) TxtModalTireBrand.Text = tire.Brand;
                if (TxtModalTireDimension != null) TxtModalTireDimension.Text = tire.Dimension;
                if (TxtModalTireReference != null) TxtModalTireReference.Text = tire.Reference;
                if (TxtModalTireSupplier != null) TxtModalTireSupplier.Text = tire.SupplierName ?? "";
                // The "0" format rounds to a whole number, so a fractional mileage is shown
                // rounded.
                if (TxtModalTireMountMileage != null) TxtModalTireMountMileage.Text = tire.MountMileage.ToString("0");
                if (TxtModalTireLifespan != null) TxtModalTireLifespan.Text = tire.ExpectedLifespanKm.ToString("0");
                if (TxtModalTireCost != null) TxtModalTireCost.Text = tire.Cost.ToString("F3");
                if (TxtModalTireNotes != null) TxtModalTireNotes.Text = tire.Notes ?? "";
                // A tire with no mount date shows today's UTC date.
                if (DpModalTireMountDate != null) DpModalTireMountDate.SelectedDate = tire.MountDate ?? DateTime.UtcNow;

                if (CmbModalTireStatus != null)
                {
                    foreach (ComboBoxItem item in CmbModalTireStatus.Items)
                    {
                        if (item.Content?.ToString() == tire.Status)
                        {
                            CmbModalTireStatus.SelectedItem = item;
                            break;
                        }
                    }
                }

                if (ModalFleetTireTitle != null) ModalFleetTireTitle.Text = $"Modifier Pneu {tire.Brand} {tire.Dimension} ({tire.Position})";
                if (ModalFleetTire != null) ModalFleetTire.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseModalTire_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetTire != null) ModalFleetTire.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks the modal and builds a `FleetTire` to save. Both a new tire and an edit go
        /// through here, depending on `_selectedTireId`.
        /// </summary>
        private void BtnSaveModalTire_Click(object sender, RoutedEventArgs e)
        {
            if (_fleetServiceInstance == null) return;

            // With no selection the cast gives null. Both null and `Guid.Empty` are refused below.
            Guid? vehId = CmbModalTireVehicle?.SelectedValue as Guid?;
            if (vehId == null || vehId == Guid.Empty)
            {
                MessageBox.Show("Veuillez sélectionner le véhicule affecté.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string brand = TxtModalTireBrand?.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(brand))
            {
                MessageBox.Show("Veuillez indiquer la marque du pneu.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If nothing is selected, the position falls back to "Avant gauche" and the status to
            // "EN_SERVICE".
            string position = (CmbModalTirePosition?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Avant gauche";
            string dim = TxtModalTireDimension?.Text?.Trim() ?? "";
            string reference = TxtModalTireReference?.Text?.Trim() ?? "";
            string supplier = TxtModalTireSupplier?.Text?.Trim() ?? "";
            string status = (CmbModalTireStatus?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "EN_SERVICE";
            string notes = TxtModalTireNotes?.Text?.Trim() ?? "";

            // A mount mileage that cannot be parsed becomes 0.
            decimal.TryParse(TxtModalTireMountMileage?.Text, out decimal mountKm);
            decimal.TryParse(TxtModalTireLifespan?.Text, out decimal lifespan);
            // Lifespan of 0, negative or unparsable becomes 60000.
            if (lifespan <= 0) lifespan = 60000; // Protection divisions par zéro

            // A cost that cannot be parsed becomes 0.
            decimal.TryParse(TxtModalTireCost?.Text, out decimal cost);

            var vehicle = _fleetServiceInstance.GetVehicleById(vehId.Value);
            // The vehicle registration is copied in when the tire is built. An unknown vehicle
            // gives an empty string.
            var tire = new FleetTire
            {
                Id = _selectedTireId ?? Guid.NewGuid(),
                TenantId = _tenantId,
                VehicleId = vehId.Value,
                VehicleRegistration = vehicle?.RegistrationNumber ?? "",
                Position = position,
                Brand = brand,
                Dimension = dim,
                Reference = reference,
                SupplierName = supplier,
                MountDate = DpModalTireMountDate?.SelectedDate ?? DateTime.UtcNow,
                MountMileage = mountKm,
                ExpectedLifespanKm = lifespan,
                Cost = cost,
                Status = status,
                Notes = notes
            };

            // The service's message is shown either way. The modal closes and the views refresh
            // only on success.
            var result = _fleetServiceInstance.SaveTire(tire);
            if (result.Success)
            {
                if (ModalFleetTire != null) ModalFleetTire.Visibility = Visibility.Collapsed;
                RefreshFleetTires();
                RefreshFleetDashboard();
                MessageBox.Show(result.Message, "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(result.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Archives the tire named in the button's `Tag` after a Yes confirmation.
        /// </summary>
        private void BtnArchiveFleetTire_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid tiId))
            {
                if (MessageBox.Show("Êtes-vous sûr de vouloir archiver ce pneumatique ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The call's result is not checked, so both views refresh even if it failed.
                    _fleetServiceInstance?.DeleteTire(tiId, false);
                    RefreshFleetTires();
                    RefreshFleetDashboard();
                }
            }
        }

        /// <summary>
        /// First step of a dismount: stores the tire id in `_dismountingTireId` and opens the
        /// dismount modal filled in.
        /// </summary>
        private void BtnDismountFleetTire_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && TryGetGuid(btn.Tag, out Guid tiId))
            {
                var tire = _fleetServiceInstance?.GetTireById(tiId);
                if (tire == null) return;

                _dismountingTireId = tire.Id;

                if (TxtModalDismountTitle != null) TxtModalDismountTitle.Text = $"{tire.Brand} {tire.Dimension} - {tire.Position} ({tire.VehicleRegistration})";
                // The current odometer is shown when positive. Otherwise the mount mileage is
                // shown, for example 40000 when the odometer is 0.
                if (TxtModalDismountMileage != null) TxtModalDismountMileage.Text = tire.CurrentOdometer > 0 ? tire.CurrentOdometer.ToString("0") : tire.MountMileage.ToString("0");
                if (DpModalDismountDate != null) DpModalDismountDate.SelectedDate = DateTime.UtcNow;
                if (TxtModalDismountNotes != null) TxtModalDismountNotes.Text = "Remplacement train de roues";

                if (ModalFleetTireDismount != null) ModalFleetTireDismount.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseModalDismountTire_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetTireDismount != null) ModalFleetTireDismount.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Second step: sends the stored id with the modal's values. Nothing happens if no dismount
        /// was started.
        /// </summary>
        private void BtnConfirmDismountTire_Click(object sender, RoutedEventArgs e)
        {
            if (_dismountingTireId == null || _fleetServiceInstance == null) return;

            // A mileage that cannot be parsed is sent as 0.
            decimal.TryParse(TxtModalDismountMileage?.Text, out decimal disKm);
            DateTime disDate = DpModalDismountDate?.SelectedDate ?? DateTime.UtcNow;
            // The reason is the selected status item's text, or "RECHANGE" if nothing is selected.
            string reason = (CmbModalDismountStatus?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "RECHANGE";
            string notes = TxtModalDismountNotes?.Text?.Trim() ?? "";

            var result = _fleetServiceInstance.DismountTire(_dismountingTireId.Value, disKm, disDate, reason, notes);
            // On failure the modal stays open with its values, so the user can correct and confirm
            // again.
            if (result.Success)
            {
                if (ModalFleetTireDismount != null) ModalFleetTireDismount.Visibility = Visibility.Collapsed;
                RefreshFleetTires();
                RefreshFleetDashboard();
                MessageBox.Show(result.Message, "Démontage Effectué", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(result.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
