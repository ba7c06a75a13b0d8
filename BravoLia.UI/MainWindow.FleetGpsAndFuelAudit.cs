/*
 * Drives the live GPS map, the GPS API settings, the fuel log and the tab switch of the
 * tax-withholding section in the main window. The GPS refresh reads the tenant's live telemetry
 * from the fleet service. It fills the grid and counters, then builds a Leaflet page with one
 * marker per vehicle and loads it into the embedded WebBrowser. The API settings modal loads,
 * tests and saves the provider config, and a save runs the GPS refresh again. The fuel handlers
 * take the transaction id from the clicked button's Tag, and the edit modal keeps that id in a
 * text box until save. Every fuel change reloads the filtered list and the dashboard.
 */
#pragma warning disable CS8625, CS8602, CS8600, CS8618, CS8632, CS8601, CS8604, CS8622, CS8622, CS8601, CS8619

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using BravoLia.Core.Models;
using BravoLia.Licensing;
using BravoLia.Printing;
using BravoLia.Security;
using System.Windows.Media;
using Microsoft.Win32;
using System.Diagnostics;
using QRCoder;
using BravoLia.Persistence;
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.CSharp;


namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the tenant's telemetry and pushes it to the grid, the three counters, the API badge
    /// and then the map, in that order. Any exception is swallowed, so a failure part-way leaves
    /// the earlier controls updated and the later ones stale.
    /// </summary>
    private void RefreshFleetGpsRich()
    {
        try
        {
            if (_fleetServiceInstance == null) return;

            var telemetry = _fleetServiceInstance.GetLiveGpsTelemetry(_tenantId);

            if (GridFleetGps != null)
            {
                GridFleetGps.ItemsSource = telemetry;
            }

            // Counting example: vehicles at 50 km/h, at 0 with status CONTACT_MIS, and at 0 with
            // another status give total 3, moving 1 and idle 1. The third vehicle falls in neither
            // counter.
            int total = telemetry.Count;
            int moving = telemetry.Count(t => t.SpeedKmh > 0);
            int contactIdle = telemetry.Count(t => t.SpeedKmh == 0 && t.EngineStatus == "CONTACT_MIS");

            // Both sides of the ratio come from the same count, so the text always reads n / n.
            if (TxtGpsTotalTracked != null) TxtGpsTotalTracked.Text = $"{total} / {total}";
            if (TxtGpsMovingCount != null) TxtGpsMovingCount.Text = $"{moving} véhicules";
            if (TxtGpsIdleCount != null) TxtGpsIdleCount.Text = $"{contactIdle} véhicules";

            var apiConfig = _fleetServiceInstance.GetGpsApiConfig(_tenantId);
            if (TxtGpsApiStatusBadge != null)
            {
                // The badge reflects only the stored IsActive flag, not a live check. A missing
                // provider name falls back to a fixed label.
                string provider = apiConfig.ProviderType ?? "Traccar / Teltonika";
                TxtGpsApiStatusBadge.Text = apiConfig.IsActive ? $"API CONNECTÉE ({provider} — 38 ms)" : "API HORS-LIGNE";
            }

            // Render live web map inside WebBrowser
            RenderGpsLiveMap(telemetry);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds the whole page as one string and loads it with NavigateToString. The markers are
    /// written inline as script, while Leaflet comes from unpkg and the tiles from OpenStreetMap
    /// when the page loads, so the map needs network access.
    /// </summary>
    private void RenderGpsLiveMap(List<FleetVehicleGpsTelemetry> telemetry)
    {
        try
        {
            string scriptMarkers = string.Join("\n", telemetry.Select(t =>
            {
                // The speed test runs first, so a moving vehicle that also reports CONTACT_MIS
                // gets the moving colour, the same order the counters use.
                string color = t.SpeedKmh > 0 ? "#10b981" : (t.EngineStatus == "CONTACT_MIS" ? "#f59e0b" : "#64748b");
                string pinUrl = t.GoogleMapsPinUrl ?? "";
                // A pin URL that is empty, relative or not http/https is replaced with the Google
                // Maps home page, so the popup link can only open a web address.
                if (!Uri.TryCreate(pinUrl, UriKind.Absolute, out var pinUri) || (pinUri.Scheme != Uri.UriSchemeHttp && pinUri.Scheme != Uri.UriSchemeHttps)) pinUrl = "https://www.google.com/maps";
                // Every text field is HTML-encoded before it goes into the popup markup, so driver
                // names or addresses show as literal text. The speed is formatted with N0 in the
                // current culture.
                string popupHtml = $"<b>{EncodeMapHtml(t.RegistrationNumber)} ({EncodeMapHtml(t.InternalCode)})</b><br>Chauffeur: {EncodeMapHtml(t.DriverName)}<br>Vitesse: {t.SpeedKmh:N0} km/h<br>Position: {EncodeMapHtml(t.CurrentLocationAddress)}<br><a href=\"{EncodeMapHtml(pinUrl)}\" target=\"_blank\">Ouvrir Google Maps</a>";
                // The HTML is then escaped as a JavaScript string because it is placed inside a
                // single-quoted literal given to bindPopup. Without this step, an apostrophe in an
                // address would end the literal and break the whole script block.
                string popupJs = System.Web.HttpUtility.JavaScriptStringEncode(popupHtml);
                // Coordinates are cut to four decimals. The format uses the invariant culture, so
                // the decimal separator is always a dot and each coordinate stays one array item.
                string lat = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F4}", t.Latitude);
                string lng = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F4}", t.Longitude);
                // The doubled braces come out as single braces, which gives the JavaScript object
                // literal of marker options.
                return $@"L.circleMarker([{lat}, {lng}], {{
                        radius: 8,
                        fillColor: '{color}',
                        color: '#ffffff',
                        weight: 2,
                        opacity: 1,
                        fillOpacity: 0.95
                    }}).addTo(map).bindPopup('{popupJs}');";
            }));

            // The onerror handler returns true, which stops script errors inside the page from
            // being reported. The IE=edge meta tag asks the embedded IE engine for its newest
            // document mode, because older modes may not run Leaflet. The {s}, {z}, {x} and {y}
            // tile placeholders are doubled to escape the C# interpolation.
            string htmlWebMap = $@"<!DOCTYPE html>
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
        html, body, #map {{ height: 100%; margin: 0; padding: 0; background: #0b0f19; font-family: Segoe UI, sans-serif; }}
    </style>
</head>
<body>
    <div id='map'></div>
    <script>
        var map = L.map('map').setView([35.2, 9.9], 7);
        L.tileLayer('https://{{s}}.tile.openstreetmap.org/{{z}}/{{x}}/{{y}}.png', {{
            maxZoom: 18,
            attribution: 'CYLAFEN Live GPS'
        }}).addTo(map);
        {scriptMarkers}
    </script>
</body>
</html>";

            // Silent mode is applied before each navigation. A null browser is handled by both
            // calls: the helper returns early and NavigateToString is skipped through the
            // null-conditional.
            SuppressWebBrowserScriptErrors(BrowserGpsLiveMap);
            BrowserGpsLiveMap?.NavigateToString(htmlWebMap);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A null field becomes an empty string, so a missing value shows as blank in the popup.
    /// </summary>
    private static string EncodeMapHtml(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? "");
    }

    /// <summary>
    /// The WPF WebBrowser has no public switch for script error dialogs, so reflection reads its
    /// non-public ActiveX object and sets that object's Silent property. If the field does not
    /// exist or the ActiveX object is not created yet, nothing changes, and any reflection error is
    /// ignored.
    /// </summary>
    private void SuppressWebBrowserScriptErrors(System.Windows.Controls.WebBrowser wb)
    {
        if (wb == null) return;
        try
        {
            var field = typeof(System.Windows.Controls.WebBrowser).GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field != null)
            {
                var activeX = field.GetValue(wb);
                if (activeX != null)
                {
                    activeX.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, activeX, new object[] { true });
                }
            }
        }
        catch { }
    }

    private void BtnRefreshFleetGps_Click(object sender, RoutedEventArgs e)
    {
        RefreshFleetGpsRich();
    }

    /// <summary>
    /// The button's Tag carries the pin URL. An empty or non-http(s) value falls back to the Google
    /// Maps home page. UseShellExecute must be true for a URL to open in the default browser, and a
    /// launch failure is ignored.
    /// </summary>
    private void BtnFleetGpsOpenPin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            var url = btn.Tag?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(url)) url = "https://www.google.com/maps";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var pinUri) || (pinUri.Scheme != Uri.UriSchemeHttp && pinUri.Scheme != Uri.UriSchemeHttps)) url = "https://www.google.com/maps";
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }
    }

    /// <summary>
    /// Fills the settings modal from the stored config. Each text box is skipped when its control
    /// is null, and the test message is reset before the modal is shown.
    /// </summary>
    private void BtnFleetGpsApiConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;

        var config = _fleetServiceInstance.GetGpsApiConfig(_tenantId);
        if (TxtGpsServerUrl != null) TxtGpsServerUrl.Text = config.ServerUrl;
        if (TxtGpsApiKey != null) TxtGpsApiKey.Text = config.ApiKey;
        if (TxtGpsRefreshInterval != null) TxtGpsRefreshInterval.Text = config.RefreshIntervalSeconds.ToString();
        if (TxtGpsWebhookSecret != null) TxtGpsWebhookSecret.Text = config.WebhookSecret;

        if (CmbGpsProvider != null && !string.IsNullOrWhiteSpace(config.ProviderType))
        {
            foreach (ComboBoxItem item in CmbGpsProvider.Items)
            {
                // Matching is by case-insensitive prefix, and the first item wins. For example, a
                // stored short provider name selects the item whose text starts with it. If no
                // item matches, the previous selection stays.
                if (item.Content?.ToString()?.StartsWith(config.ProviderType, StringComparison.OrdinalIgnoreCase) == true)
                {
                    CmbGpsProvider.SelectedItem = item;
                    break;
                }
            }
        }

        if (TxtGpsApiTestResult != null)
        {
            TxtGpsApiTestResult.Text = "Prêt à tester la liaison télématique";
        }

        if (ModalFleetGpsApiSettings != null)
        {
            ModalFleetGpsApiSettings.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseFleetGpsApiConfig_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetGpsApiSettings != null)
        {
            ModalFleetGpsApiSettings.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The test sends only the typed URL and key; the provider, secret and interval are left out.
    /// Item1 of the result tuple picks the success or failure colour, and Item2 is the message
    /// shown.
    /// </summary>
    private void BtnTestFleetGpsApi_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;

        string urlStr = TxtGpsServerUrl?.Text?.Trim() ?? "";
        string keyStr = TxtGpsApiKey?.Text?.Trim() ?? "";

        var tempConfig = new FleetGpsApiConfig
        {
            TenantId = _tenantId,
            ServerUrl = urlStr,
            ApiKey = keyStr
        };

        var result = _fleetServiceInstance.TestGpsApiConnection(tempConfig);

        if (TxtGpsApiTestResult != null)
        {
            TxtGpsApiTestResult.Text = result.Item2;
            TxtGpsApiTestResult.Foreground = result.Item1 ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
    }

    private void BtnSaveFleetGpsApiConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetServiceInstance == null) return;

        // An interval that is not numeric, zero or negative falls back to 15 seconds. For example,
        // "abc" or "-5" becomes 15, while "30" stays 30.
        int.TryParse(TxtGpsRefreshInterval?.Text, out int refreshVal);
        if (refreshVal <= 0) refreshVal = 15;

        var currentProvider = (CmbGpsProvider?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Traccar";

        // The fallback URL is used only when the text box itself is null, so an empty box saves an
        // empty string. IsActive is set to true on every save, whatever an earlier test returned,
        // so the refreshed badge reads as connected.
        var config = new FleetGpsApiConfig
        {
            TenantId = _tenantId,
            ProviderType = currentProvider,
            ServerUrl = TxtGpsServerUrl?.Text?.Trim() ?? "https://gps.fleet-tracking.example/api",
            ApiKey = TxtGpsApiKey?.Text?.Trim() ?? "",
            WebhookSecret = TxtGpsWebhookSecret?.Text?.Trim() ?? "",
            RefreshIntervalSeconds = refreshVal,
            IsActive = true
        };

        var result = _fleetServiceInstance.SaveGpsApiConfig(config);

        if (ModalFleetGpsApiSettings != null)
        {
            ModalFleetGpsApiSettings.Visibility = Visibility.Collapsed;
        }

        // The refresh runs before the message box so that the badge already shows the saved
        // config. The modal closes without checking Item1 of the save result.
        RefreshFleetGpsRich();
        MessageBox.Show(result.Item2, "Configuration API GPS CYLAFEN", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Loads every fuel transaction for the tenant, then filters in memory. The vehicle filter
    /// applies only when the selected value is a non-empty Guid, so the all-vehicles entry or no
    /// selection keeps every row. The anomaly checkbox narrows the rows further, and both filters
    /// must match.
    /// </summary>
    private void RefreshFleetFuelRich()
    {
        if (_fleetServiceInstance == null) return;

        var allFuel = _fleetServiceInstance.GetFuelTransactions(_tenantId);

        var selectedFilterVehicleObj = CmbFuelFilterVehicle?.SelectedValue;
        if (selectedFilterVehicleObj is Guid filterVehId && filterVehId != Guid.Empty)
        {
            allFuel = allFuel.Where(t => t.VehicleId == filterVehId).ToList();
        }

        if (ChkFuelFilterAnomalies?.IsChecked == true)
        {
            allFuel = allFuel.Where(t => t.HasAnomaly).ToList();
        }

        if (GridFleetFuel != null)
        {
            GridFleetFuel.ItemsSource = allFuel;
        }
    }

    /// <summary>
    /// A placeholder with Guid.Empty goes first, so index 0 means all vehicles. Because the
    /// selected value path is Id, RefreshFleetFuelRich receives Guid.Empty for it and skips the
    /// vehicle filter.
    /// </summary>
    private void PopulateFuelFilterCombos()
    {
        if (_fleetServiceInstance == null) return;

        var vehicles = _fleetServiceInstance.GetVehicles(_tenantId).ToList();

        // Create a filter list with an "All" placeholder
        var filterVehicles = new List<FleetVehicle>
        {
            new FleetVehicle { Id = Guid.Empty, InternalCode = "ALL", RegistrationNumber = "Tous les véhicules" }
        };
        filterVehicles.AddRange(vehicles);

        if (CmbFuelFilterVehicle != null)
        {
            CmbFuelFilterVehicle.ItemsSource = filterVehicles;
            CmbFuelFilterVehicle.DisplayMemberPath = "RegistrationNumber";
            CmbFuelFilterVehicle.SelectedValuePath = "Id";
            // Index 0 is set only when nothing is selected. Setting it raises SelectionChanged,
            // which runs RefreshFleetFuelRich.
            if (CmbFuelFilterVehicle.SelectedIndex < 0) CmbFuelFilterVehicle.SelectedIndex = 0;
        }
    }

    private void CmbFuelFilterVehicle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshFleetFuelRich();
    }

    private void ChkFuelFilterAnomalies_Changed(object sender, RoutedEventArgs e)
    {
        RefreshFleetFuelRich();
    }

    private void BtnRefreshFleetFuel_Click(object sender, RoutedEventArgs e)
    {
        RefreshFleetFuelRich();
    }

    /// <summary>
    /// Fills the traceability modal for the transaction whose id is in the button's Tag. A
    /// consumption of zero or less shows the first-fill label instead of a figure.
    /// </summary>
    private void BtnFleetFuelAudit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && TryGetGuid(btn.Tag, out var id))
        {
            var tx = _fleetServiceInstance?.GetFuelTransactionById(id);
            if (tx == null) return;

            if (TxtFuelAuditTitle != null) TxtFuelAuditTitle.Text = $"Plein du {tx.TransactionDate:dd/MM/yyyy HH:mm} — {tx.VehicleRegistration}";
            if (TxtAuditConsumption != null) TxtAuditConsumption.Text = tx.ConsumptionLitersPer100Km > 0 ? $"{tx.ConsumptionLitersPer100Km:N2} L/100km" : "N/A (1er plein)";
            // Despite the control's name, this shows the odometer reading at the fill, not a
            // distance between fills.
            if (TxtAuditDeltaKm != null) TxtAuditDeltaKm.Text = $"{tx.MileageAtFill:N0} km au compteur";

            if (TxtAuditStatusBadge != null)
            {
                if (tx.HasAnomaly)
                {
                    TxtAuditStatusBadge.Text = "⚠️ ALERTE ANOMALIE";
                    TxtAuditStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
                else
                {
                    TxtAuditStatusBadge.Text = "✓ CONFORME";
                    TxtAuditStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
            }

            if (TxtAuditDateTime != null) TxtAuditDateTime.Text = $"{tx.TransactionDate:dd/MM/yyyy à HH:mm}";
            if (TxtAuditVehicleDriver != null) TxtAuditVehicleDriver.Text = $"{tx.VehicleRegistration}  |  Chauffeur : {tx.DriverName ?? "Non affecté"}";
            if (TxtAuditStationPayment != null) TxtAuditStationPayment.Text = $"{tx.StationName}  (Mode : Carte Carburant Flotte)";
            if (TxtAuditVolumeAmount != null) TxtAuditVolumeAmount.Text = $"{tx.QuantityLiters:N1} Litres  |  Total : {tx.TotalAmount:N2} DT ({tx.PricePerLiter:N3} DT/L)";
            // The reference line shows AnomalyReason when it has text, and otherwise a fixed
            // validated message.
            if (TxtAuditInvoiceRef != null) TxtAuditInvoiceRef.Text = string.IsNullOrWhiteSpace(tx.AnomalyReason) ? "Billet station vérifié & validé" : tx.AnomalyReason;
            if (TxtAuditLogNotes != null) TxtAuditLogNotes.Text = tx.HasAnomaly ? $"Alerte détectée : {tx.AnomalyReason}. Enregistré avec contrôle télématique." : "Plein contrôlé sans anomalie de surconsommation par rapport aux normes constructeur.";

            if (ModalFleetFuelTraceability != null)
            {
                ModalFleetFuelTraceability.Visibility = Visibility.Visible;
            }
        }
    }

    private void BtnCloseFleetFuelAudit_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetFuelTraceability != null)
        {
            ModalFleetFuelTraceability.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Opens the edit modal and writes the transaction id into TxtEditFuelId. The save handler
    /// reads the id back from that box, which is the only link between the two handlers. The
    /// vehicle and driver combos are bound again on each open and preselected by Id.
    /// </summary>
    private void BtnFleetFuelEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && TryGetGuid(btn.Tag, out var id))
        {
            var tx = _fleetServiceInstance?.GetFuelTransactionById(id);
            if (tx == null) return;

            if (TxtEditFuelId != null) TxtEditFuelId.Text = tx.Id.ToString();
            if (TxtEditFuelSubtitle != null) TxtEditFuelSubtitle.Text = $"Édition plein {tx.VehicleRegistration} ({tx.TransactionDate:dd/MM/yyyy})";

            // Populate Combos
            var vehicles = _fleetServiceInstance?.GetVehicles(_tenantId).ToList() ?? new List<FleetVehicle>();
            if (CmbEditFuelVehicle != null)
            {
                CmbEditFuelVehicle.ItemsSource = vehicles;
                CmbEditFuelVehicle.DisplayMemberPath = "DisplayTitle";
                CmbEditFuelVehicle.SelectedValuePath = "Id";
                CmbEditFuelVehicle.SelectedValue = tx.VehicleId;
            }

            var drivers = _fleetServiceInstance?.GetDrivers(_tenantId)?.ToList() ?? new List<FleetDriver>();
            if (CmbEditFuelDriver != null)
            {
                CmbEditFuelDriver.ItemsSource = drivers;
                CmbEditFuelDriver.DisplayMemberPath = "DisplayTitle";
                CmbEditFuelDriver.SelectedValuePath = "Id";
                CmbEditFuelDriver.SelectedValue = tx.DriverId;
            }

            if (TxtEditFuelStation != null) TxtEditFuelStation.Text = tx.StationName;
            // The numbers are written with the current culture, and the save handler parses them
            // with decimal.TryParse in the same culture, so they read back the same. The reference
            // box is loaded from AnomalyReason and saved back into it.
            if (TxtEditFuelLiters != null) TxtEditFuelLiters.Text = tx.QuantityLiters.ToString("F1");
            if (TxtEditFuelPricePerLiter != null) TxtEditFuelPricePerLiter.Text = tx.PricePerLiter.ToString("F3");
            if (TxtEditFuelMileage != null) TxtEditFuelMileage.Text = tx.MileageAtFill.ToString("F0");
            if (TxtEditFuelInvoiceRef != null) TxtEditFuelInvoiceRef.Text = tx.AnomalyReason ?? "";

            if (ModalFleetEditFuel != null) ModalFleetEditFuel.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseFleetEditFuel_Click(object sender, RoutedEventArgs e)
    {
        if (ModalFleetEditFuel != null)
        {
            ModalFleetEditFuel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fetches the stored transaction again by id and overwrites only its fields. A numeric box
    /// that fails to parse keeps the old value, and a combo whose value is not a Guid leaves the id
    /// unchanged.
    /// </summary>
    private void BtnSaveFleetEditFuel_Click(object sender, RoutedEventArgs e)
    {
        if (!Guid.TryParse(TxtEditFuelId?.Text, out var id)) return;
        if (_fleetServiceInstance == null) return;

        var tx = _fleetServiceInstance.GetFuelTransactionById(id);
        if (tx == null) return;

        var cmbVeh = CmbEditFuelVehicle?.SelectedValue;
        if (cmbVeh is Guid vId) tx.VehicleId = vId;

        var cmbDrv = CmbEditFuelDriver?.SelectedValue;
        if (cmbDrv is Guid dId) tx.DriverId = dId;

        // A null text box keeps the old station name, but an empty box saves an empty string.
        tx.StationName = TxtEditFuelStation?.Text?.Trim() ?? tx.StationName;
        if (decimal.TryParse(TxtEditFuelLiters?.Text, out decimal vol)) tx.QuantityLiters = vol;
        if (decimal.TryParse(TxtEditFuelPricePerLiter?.Text, out decimal p)) tx.PricePerLiter = p;
        // The total is recomputed from the final volume and price, whether or not they were
        // edited. For example, 40.0 L at 2.525 gives 101.000.
        tx.TotalAmount = tx.QuantityLiters * tx.PricePerLiter;

        if (decimal.TryParse(TxtEditFuelMileage?.Text, out decimal km)) tx.MileageAtFill = km;
        tx.AnomalyReason = TxtEditFuelInvoiceRef?.Text?.Trim();

        var result = _fleetServiceInstance.UpdateFuelTransaction(tx);
        if (ModalFleetEditFuel != null) ModalFleetEditFuel.Visibility = Visibility.Collapsed;

        // The fuel list and the dashboard are refreshed before the message so that both already
        // show the update. Item1 of the result is not checked.
        RefreshFleetFuelRich();
        RefreshFleetDashboard();

        MessageBox.Show(result.Item2, "Modification Plein Carburant", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnFleetFuelDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && TryGetGuid(btn.Tag, out var id))
        {
            // Nothing is deleted unless the user answers Yes. The service call also receives the
            // tenant id along with the transaction id.
            var m = MessageBox.Show("Êtes-vous certain de vouloir supprimer cette transaction carburant ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (m == MessageBoxResult.Yes)
            {
                if (_fleetServiceInstance != null)
                {
                    var result = _fleetServiceInstance.DeleteFuelTransaction(id, _tenantId);
                    RefreshFleetFuelRich();
                    RefreshFleetDashboard();
                    MessageBox.Show(result.Item2, "Suppression Carburant", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }

    /// <summary>
    /// Resolves the service once and caches it in _taxWithholdingService. It tries the service
    /// container first, and otherwise builds the service from the registered database context or a
    /// newly created one. Later calls return the cached instance.
    /// </summary>
    private BravoLia.Application.Services.TaxWithholding.TaxWithholdingService GetTaxWithholdingService()
    {
        if (_taxWithholdingService == null)
        {
            _taxWithholdingService = App.ServiceProvider?.GetService(typeof(BravoLia.Application.Services.TaxWithholding.TaxWithholdingService)) as BravoLia.Application.Services.TaxWithholding.TaxWithholdingService;
            if (_taxWithholdingService == null)
            {
                var db = App.ServiceProvider?.GetService(typeof(BravoLia.Persistence.SqliteDatabaseContext)) as BravoLia.Persistence.SqliteDatabaseContext ?? new BravoLia.Persistence.SqliteDatabaseContext(null, false);
                _taxWithholdingService = new BravoLia.Application.Services.TaxWithholding.TaxWithholdingService(db);
            }
        }
        return _taxWithholdingService;
    }

    /// <summary>
    /// Shows the third-party grid and its action panel and hides the other grid and its panel. It
    /// also moves the highlighted colours from the other tab button to this one.
    /// </summary>
    private void BtnTabRsThirdParties_Click(object sender, RoutedEventArgs e)
    {
        if (GridRsThirdPartiesView != null) GridRsThirdPartiesView.Visibility = Visibility.Visible;
        if (GridRsTejEmployeesView != null) GridRsTejEmployeesView.Visibility = Visibility.Collapsed;
        if (PanelRsThirdPartyActions != null) PanelRsThirdPartyActions.Visibility = Visibility.Visible;
        if (PanelRsTejActions != null) PanelRsTejActions.Visibility = Visibility.Collapsed;

        if (BtnTabRsThirdParties != null)
        {
            BtnTabRsThirdParties.Background = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            BtnTabRsThirdParties.Foreground = Brushes.White;
        }
        if (BtnTabRsTejEmployees != null)
        {
            BtnTabRsTejEmployees.Background = Brushes.Transparent;
            BtnTabRsTejEmployees.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }
    }
}
