/*
 * Drives the fleet screens of the main window. A driver quick-entry form checks an odometer
 * reading and records it through the fleet service. A mission form matches a typed destination
 * against TunisianDestinations to fill in the distance and a suggested revenue, and draws a
 * Leaflet map in BrowserMissionMap. A planning list is filtered by period and status and has KPI
 * counters and a details modal. ResolveDestination is shared by the text handlers, the
 * auto-calculate button and the map renderer, so they all agree on which destination a text names.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Application.Fleet;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // =========================================================================================
        // DRIVER QUICK-ENTRY MOBILE MODAL (Enhanced with Correction & Audit Trails)
        // =========================================================================================
        private void BtnSaveDriverQuickEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without the fleet service nothing can be recorded, so the click does nothing and
                // shows no message.
                if (_fleetServiceInstance == null) return;

                var selectedVehicle = CmbDriverQuickVehicle?.SelectedItem as FleetVehicle;
                if (selectedVehicle == null)
                {
                    MessageBox.Show("Veuillez sélectionner un véhicule.", "Saisie Chauffeur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string kmText = TxtDriverQuickNewKm?.Text?.Trim() ?? "";
                // The reading is parsed with the current culture; empty text, non-numeric text,
                // zero and negatives are all rejected here, before any odometer comparison.
                if (!decimal.TryParse(kmText, out decimal newReading) || newReading <= 0)
                {
                    MessageBox.Show("Veuillez saisir un relevé kilométrique valide supérieur à 0.", "Saisie Chauffeur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtDriverQuickNewKm?.Focus();
                    return;
                }

                // The odometer is read from the selected item before RecordMileage runs, so it
                // still holds the previous value when the toast later computes the difference.
                decimal currentOdometer = selectedVehicle.CurrentMileage;
                bool isCorrection = ChkDriverQuickIsCorrection?.IsChecked == true;
                string correctionReason = TxtDriverQuickCorrectionReason?.Text?.Trim();

                // A lower reading is only accepted as a flagged correction with a justification
                if (newReading < currentOdometer && !isCorrection)
                {
                    MessageBox.Show($"Impossible d'enregistrer un kilométrage ({newReading:N0} km) inférieur au kilométrage actuel du véhicule ({currentOdometer:N0} km).\n\nEn cas d'erreur de saisie antérieure, cochez 'Correction d'erreur' et indiquez le motif administratif.", "Règle Anti-régression Kilométrique", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The reason check applies whenever the correction box is ticked, even when the
                // new reading is higher than the current one.
                if (isCorrection && string.IsNullOrWhiteSpace(correctionReason))
                {
                    MessageBox.Show("Le motif de correction administrative est obligatoire lors d'un ajustement régressif de l'odomètre.", "Motif Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtDriverQuickCorrectionReason?.Focus();
                    return;
                }

                // The item's Tag carries the action code used for the source label and the
                // oil-change branch below, while its Content is only for display; with no
                // selection they fall back to ROUTINE and a generic label.
                string action = (CmbDriverQuickAction?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ROUTINE";
                string selectedActionName = (CmbDriverQuickAction?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Relevé odomètre";
                string driverName = TxtDriverQuickDriverName?.Text?.Trim();
                if (string.IsNullOrWhiteSpace(driverName))
                {
                    // An empty driver field falls back to the logged-in user's name, which is then
                    // passed to the service and shown in the toast.
                    driverName = GetCurrentUserName();
                }
                string notes = TxtDriverQuickNotes?.Text?.Trim();

                // The source is recorded as CHAUFFEUR plus the action code, e.g. CHAUFFEUR
                // (OIL_CHANGE); the last argument names the current user only when the entry is
                // flagged as a correction and is null otherwise.
                var (success, error, delta) = _fleetServiceInstance.RecordMileage(
                    selectedVehicle.Id,
                    newReading,
                    "CHAUFFEUR (" + action + ")",
                    _currentUser?.Id,
                    driverName,
                    isCorrection,
                    correctionReason,
                    isCorrection ? GetCurrentUserName() : null
                );

                // On failure the service's error text is shown as is, and no maintenance record,
                // refresh or modal close happens.
                if (!success)
                {
                    MessageBox.Show(error, "Erreur Enregistrement", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Automatically generate a maintenance record for an oil change (Vidange)
                if (action == "OIL_CHANGE")
                {
                    // The record is created already completed and also carries the next due point
                    // at 10,000 km and six months later: a change at 45,000 km schedules the next
                    // one at 55,000 km. The scheduled and target fields get the same values.
                    var m = new FleetMaintenance
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        VehicleId = selectedVehicle.Id,
                        VehicleRegistration = selectedVehicle.RegistrationNumber,
                        MaintenanceType = "PREVENTIVE",
                        Category = "Vidange",
                        CompletedDate = DateTime.UtcNow,
                        CompletedMileage = newReading,
                        ScheduledDate = DateTime.UtcNow.AddMonths(6),
                        ScheduledMileage = newReading + 10000,
                        TargetDueDate = DateTime.UtcNow.AddMonths(6),
                        TargetDueMileage = newReading + 10000,
                        Description = $"Vidange moteur réalisée à {newReading:N0} km par {driverName}. Prochaine échéance: {(newReading + 10000):N0} km ou +6 mois.",
                        Status = "TERMINEE",
                        Notes = notes
                    };
                    // If the repository is absent, the insert is skipped without notice even
                    // though the mileage has already been saved.
                    _fleetRepoInstance?.InsertMaintenance(m);
                }

                // Refresh UI
                RefreshFleetDashboard();
                // Refreshing after the save lets the lists show the new mileage; the modal is
                // closed only after this point, so an exception raised earlier leaves it open.
                RefreshFleetVehicles();

                // Close modal
                if (ModalFleetDriverQuickEntry != null) ModalFleetDriverQuickEntry.Visibility = Visibility.Collapsed;

                // Success Toast Display
                decimal kmDiff = newReading - currentOdometer;
                // A negative difference can only get here through a flagged correction, so it
                // switches to correction wording; otherwise the gain is shown, e.g. going from
                // 50,000 to 50,350 km shows +350 km.
                string msg = kmDiff < 0 
                    ? $"⚠️ Odomètre corrigé pour {selectedVehicle.InternalCode} ({selectedVehicle.RegistrationNumber}) :\n• Compteur rectifié : {newReading:N0} km (Correction: {correctionReason})\n• Opérateur : {driverName}"
                    : $"✅ Odomètre mis à jour pour {selectedVehicle.InternalCode} ({selectedVehicle.RegistrationNumber}) :\n• Nouveau compteur : {newReading:N0} km (+{kmDiff:N0} km)\n• Opération : {selectedActionName}\n• Déclarant : {driverName}";

                MessageBox.Show(msg, "Relevé Enregistré avec Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from the service, the repository or the refresh calls all end up here
                // and are reported with their message.
                MessageBox.Show("Erreur lors de l'enregistrement du kilométrage : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =========================================================================================
        // GOOGLE MAPS INTEGRATION (Auto-Distance & Leaflet WebBrowser Render)
        // =========================================================================================
        private static (string Name, decimal Km, double Lat, double Lon)? ResolveDestination(string text)
        {
            // Blank text resolves to nothing, which callers treat as an unknown destination.
            if (string.IsNullOrWhiteSpace(text)) return null;
            foreach (var kvp in TunisianDestinations)
            {
                // Matching is a case-insensitive substring test, so text such as 'Livraison Sfax
                // centre' would match a key Sfax; when several keys appear, the first one in the
                // dictionary's enumeration order wins.
                if (text.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The tuple items are taken in the order distance, latitude, longitude.
                    return (kvp.Key, kvp.Value.Item1, kvp.Value.Item2, kvp.Value.Item3);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on every keystroke in the destination box, so the map is rebuilt as the user types.
        /// </summary>
        private void TxtModalMissionDestination_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = TxtModalMissionDestination?.Text?.Trim() ?? "";
            // A blank or unparsable distance parses to 0, which counts as no distance entered yet.
            decimal.TryParse(TxtModalMissionDistance?.Text, out decimal currentDist);

            var resolved = ResolveDestination(text);
            // Auto-fill only happens while the distance is 0 or less, so later destination edits
            // never overwrite a distance the user typed.
            if (resolved != null && currentDist <= 0)
            {
                // Auto-populate distance and suggested revenue
                currentDist = resolved.Value.Km;
                // Assigning Text also raises the distance box's TextChanged, which renders the map
                // one more time.
                if (TxtModalMissionDistance != null) TxtModalMissionDistance.Text = currentDist.ToString("0");

                // Suggested revenue is a fixed 40 plus 0.85 per km: 270 km gives 40 + 229.50 =
                // 269.50.
                decimal suggestedRevenue = Math.Round(40m + (currentDist * 0.85m), 2);
                // Revenue is replaced only when it is empty or still at 50, so a figure the user
                // entered stays.
                if (TxtModalMissionRevenue != null && (string.IsNullOrWhiteSpace(TxtModalMissionRevenue.Text) || TxtModalMissionRevenue.Text == "50"))
                {
                    TxtModalMissionRevenue.Text = suggestedRevenue.ToString("0.00");
                }
            }

            // Update map preview live
            UpdateMissionMapHtml(text, currentDist);

            // Update text details
            if (TxtMissionMapDetails != null)
            {
                // Unknown destinations show the raw text without a distance.
                TxtMissionMapDetails.Text = resolved != null 
                    ? $"🚩 Départ : Dépôt Central (Tunis)  ➔  📍 Arrivée : {resolved.Value.Name} ({resolved.Value.Km} km)" 
                    : $"🚩 Départ : Dépôt Central (Tunis)  ➔  📍 Arrivée : {text}";
            }
        }

        /// <summary>
        /// Renders the map again when the distance is edited, so the popup shows the new
        /// kilometres; unparsable text shows 0.
        /// </summary>
        private void TxtModalMissionDistance_TextChanged(object sender, TextChangedEventArgs e)
        {
            decimal.TryParse(TxtModalMissionDistance?.Text, out decimal dist);
            string text = TxtModalMissionDestination?.Text?.Trim() ?? "";
            UpdateMissionMapHtml(text, dist);
        }

        /// <summary>
        /// Unlike the text handler, this button overwrites both distance and revenue for a
        /// recognised destination, whatever they held.
        /// </summary>
        private void BtnAutoCalculateMissionDistance_Click(object sender, RoutedEventArgs e)
        {
            string text = TxtModalMissionDestination?.Text?.Trim() ?? "";
            var resolved = ResolveDestination(text);

            if (resolved != null)
            {
                if (TxtModalMissionDistance != null) TxtModalMissionDistance.Text = resolved.Value.Km.ToString("0");
                decimal suggestedRevenue = Math.Round(40m + (resolved.Value.Km * 0.85m), 2);
                if (TxtModalMissionRevenue != null) TxtModalMissionRevenue.Text = suggestedRevenue.ToString("0.00");

                // The resolved name is passed, so the map popup shows the matched destination name
                // rather than the typed text.
                UpdateMissionMapHtml(resolved.Value.Name, resolved.Value.Km);

                if (TxtMissionMapDetails != null)
                    TxtMissionMapDetails.Text = $"🚩 Départ : Dépôt Central (Tunis)  ➔  📍 Arrivée : {resolved.Value.Name} ({resolved.Value.Km} km)";

                MessageBox.Show($"Destination détectée : {resolved.Value.Name}\nDistance : {resolved.Value.Km} km\nCA Estimé suggéré : {suggestedRevenue:N2} DT", "Calcul Automatique CYLAFEN", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Nothing in the form changes when the destination is not recognised.
                MessageBox.Show("Destination non reconnue automatiquement dans la base Tunisie. Veuillez saisir les kilomètres manuellement (ex: Medenine = 480 km, Sfax = 270 km, Sousse = 140 km).", "Calcul Automatique", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens a route from Tunis to the typed destination, or just Tunis when the box is empty.
        /// </summary>
        private void BtnOpenMissionInGoogleMaps_Click(object sender, RoutedEventArgs e)
        {
            string text = TxtModalMissionDestination?.Text?.Trim() ?? "";
            // EscapeDataString encodes spaces, slashes and accented letters, so the text stays a
            // single path segment of the directions URL.
            string url = string.IsNullOrWhiteSpace(text) 
                ? "https://www.google.com/maps/dir/Tunis" 
                : "https://www.google.com/maps/dir/Tunis/" + Uri.EscapeDataString(text);

            try
            {
                // UseShellExecute lets the OS hand the URL to the default browser; without it
                // Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'ouvrir le navigateur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds a self-contained Leaflet page and loads it into BrowserMissionMap; called from
        /// both text handlers and the auto-calculate button.
        /// </summary>
        private void UpdateMissionMapHtml(string destination, decimal distanceKm)
        {
            try
            {
                var resolved = ResolveDestination(destination);
                // Unresolved destinations still get a marker at fixed fallback coordinates, so the
                // page always has two points to join with the line.
                double lat = resolved?.Lat ?? 34.7406; // Default Sfax if unknown
                double lon = resolved?.Lon ?? 10.7603;
                // The popup title uses the matched name first, then the raw text, then a generic
                // label.
                string displayName = resolved?.Name ?? (string.IsNullOrWhiteSpace(destination) ? "Destination" : destination);
                // The name is HTML-encoded before it is placed in the popup markup.
                string safeName = WebUtility.HtmlEncode(displayName);
                // Invariant culture forces a dot as decimal separator; a comma from a French
                // culture would split each coordinate into two array elements in the JavaScript.
                string latText = lat.ToString("F4", CultureInfo.InvariantCulture);
                // In the page template that follows, doubled braces produce single literal braces,
                // and only the single-brace values are substituted.
                string lonText = lon.ToString("F4", CultureInfo.InvariantCulture);

                // Leaflet.js HTML map code - draws a clean line from Tunis to Destination
                string html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8' />
    <meta http-equiv='X-UA-Compatible' content='IE=edge' />
    <script>
        window.onerror = function(msg, url, line, col, error) {{ return true; }};
    </script>
    <link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' />
    <script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
    <style>
        html, body, #map {{ height: 100%; margin: 0; padding: 0; background: #0f172a; font-family: Segoe UI, sans-serif; }}
        .leaflet-popup-content {{ font-size: 12px; color: #1e293b; }}
    </style>
</head>
<body>
    <div id='map'></div>
    <script>
        var map = L.map('map').setView([35.2, 10.0], 7);
        L.tileLayer('https://{{s}}.tile.openstreetmap.org/{{z}}/{{x}}/{{y}}.png', {{
            maxZoom: 18,
            attribution: 'CYLAFEN Fleet Logistics'
        }}).addTo(map);

        var startMarker = L.marker([36.8065, 10.1815]).addTo(map)
            .bindPopup('<b>D&eacute;p&ocirc;t Central Tunis</b><br>D&eacute;part logistique').openPopup();

        var destMarker = L.marker([{latText}, {lonText}]).addTo(map)
            .bindPopup('<b>{safeName}</b><br>Distance estim&eacute;e: {distanceKm:N0} km');

        var latlngs = [[36.8065, 10.1815], [{latText}, {lonText}]];
        var polyline = L.polyline(latlngs, {{color: '#0284c7', weight: 4, opacity: 0.85, dashArray: '6, 8'}}).addTo(map);
        map.fitBounds(polyline.getBounds(), {{padding: [30, 30]}});
    </script>
</body>
</html>";
                // SuppressWebBrowserScriptErrors is called on the control before each navigation;
                // inside the page, the onerror handler returning true stops the browser's own
                // error reporting.
                SuppressWebBrowserScriptErrors(BrowserMissionMap);
                // NavigateToString replaces the whole document, so each call rebuilds the map from
                // scratch.
                BrowserMissionMap?.NavigateToString(html);
            }
            catch (Exception)
            {
                // Silently ignore errors inside sandboxed map browser
            }
        }

        // =========================================================================================
        // LOGISTICS PLANNING EXCEL-LIKE LIST (Filters & Details)
        // =========================================================================================
        private void RefreshFleetPlanningRich()
        {
            try
            {
                // Without the service, the grid and KPI cards keep their current contents.
                if (_fleetServiceInstance == null) return;

                DateTime? from = null;
                DateTime? to = null;

                // The period is detected by substring in the item's displayed text; when nothing
                // matches, including the default, both bounds stay null and missions of every date
                // are requested.
                string timeSelection = (CmbPlanningPeriodFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toutes les tournées";
                if (timeSelection.Contains("Aujourd'hui"))
                {
                    from = DateTime.UtcNow.Date;
                    // Day ranges end one tick before the next midnight, so Today covers 00:00 to
                    // 23:59:59.9999999 in UTC.
                    to = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1);
                }
                else if (timeSelection.Contains("Demain"))
                {
                    from = DateTime.UtcNow.Date.AddDays(1);
                    to = DateTime.UtcNow.Date.AddDays(2).AddTicks(-1);
                }
                else if (timeSelection.Contains("Semaine"))
                {
                    // The week range runs from yesterday's UTC midnight to midnight seven days
                    // ahead.
                    from = DateTime.UtcNow.Date.AddDays(-1);
                    to = DateTime.UtcNow.Date.AddDays(7);
                }

                string statusSelection = (CmbPlanningStatusFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // The status text is passed to the service as is, unless it is the catch-all item
                // or empty, which becomes null for no status filter.
                if (statusSelection == "Tous les statuts" || string.IsNullOrWhiteSpace(statusSelection))
                {
                    statusSelection = null;
                }

                // Fetch missions filtered
                var missionsList = _fleetServiceInstance.GetMissions(_tenantId, from, to, statusSelection);

                // The KPIs are computed from the same filtered list the grid shows, so they follow
                // the active filters.
                if (GridFleetPlanning != null) GridFleetPlanning.ItemsSource = missionsList;

                // KPI Cards Stats update
                int scheduled = missionsList.Count(m => m.Status == "PLANIFIEE");
                // Confirmed missions are counted as in progress together with EN_COURS.
                int inProgress = missionsList.Count(m => m.Status == "EN_COURS" || m.Status == "CONFIRME");
                int completed = missionsList.Count(m => m.Status == "TERMINEE");
                // Total km adds up the estimated distances, not recorded odometer readings.
                decimal totalKm = missionsList.Sum(m => m.EstimatedDistanceKm);

                if (TxtKpiPlanningScheduled != null) TxtKpiPlanningScheduled.Text = scheduled.ToString();
                if (TxtKpiPlanningInProgress != null) TxtKpiPlanningInProgress.Text = inProgress.ToString();
                if (TxtKpiPlanningCompleted != null) TxtKpiPlanningCompleted.Text = completed.ToString();
                if (TxtKpiPlanningTotalKm != null) TxtKpiPlanningTotalKm.Text = $"{totalKm:N0} km";
            }
            catch (Exception)
            {
                // Fallback silently
            }
        }

        /// <summary>
        /// Each filter change reloads the list from the service instead of filtering the rows
        /// already in the grid.
        /// </summary>
        private void CmbPlanningPeriodFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshFleetPlanningRich();
        }

        private void CmbPlanningStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshFleetPlanningRich();
        }

        /// <summary>
        /// Manual reload with the current filter selections.
        /// </summary>
        private void BtnRefreshFleetPlanning_Click(object sender, RoutedEventArgs e)
        {
            RefreshFleetPlanningRich();
        }

        private void BtnFleetPlanningDetails_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the mission id; if TryGetGuid cannot read it or the
            // mission is not found, the click does nothing.
            if (sender is Button b && TryGetGuid(b.Tag, out Guid missionId))
            {
                var mission = _fleetServiceInstance?.GetMissionById(missionId);
                if (mission == null) return;

                // Populate details
                if (TxtPlanningDetailsSubtitle != null) TxtPlanningDetailsSubtitle.Text = $"Mission {mission.MissionNumber} | Statut : {mission.Status}";
                // Date and departure time come from two separate fields, MissionDate and
                // ScheduledDeparture.
                if (TxtPlanningDetailDate != null) TxtPlanningDetailDate.Text = $"{mission.MissionDate:dd/MM/yyyy} à {mission.ScheduledDeparture:HH:mm}";
                // A missing vehicle or driver is shown as not assigned instead of blank.
                if (TxtPlanningDetailVehicle != null) TxtPlanningDetailVehicle.Text = mission.VehicleRegistration ?? "Non affecté";
                if (TxtPlanningDetailDriver != null) TxtPlanningDetailDriver.Text = mission.DriverName ?? "Non affecté";
                if (TxtPlanningDetailDest != null) TxtPlanningDetailDest.Text = mission.Destination;
                if (TxtPlanningDetailDistance != null) TxtPlanningDetailDistance.Text = $"{mission.EstimatedDistanceKm:N0} km";
                if (TxtPlanningDetailRevenue != null) TxtPlanningDetailRevenue.Text = $"{mission.TransportRevenue:N2} DT";

                // All fields are filled before the modal is made visible.
                if (ModalFleetPlanningDetails != null) ModalFleetPlanningDetails.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseFleetPlanningDetails_Click(object sender, RoutedEventArgs e)
        {
            if (ModalFleetPlanningDetails != null) ModalFleetPlanningDetails.Visibility = Visibility.Collapsed;
        }

        private void BtnFleetPlanningMap_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b)
            {
                // Here the Tag holds the destination text, not an id as in the details button.
                string dest = b.Tag?.ToString() ?? "";
                // The query adds ', Tunisie' to keep the search in the country; an empty
                // destination opens a plain search for Tunisie.
                string url = string.IsNullOrWhiteSpace(dest) 
                    ? "https://www.google.com/maps/search/Tunisie" 
                    : "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(dest + ", Tunisie");

                // Failures to start the browser are caught and ignored, so the click then has no
                // visible effect.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }
    }
}
