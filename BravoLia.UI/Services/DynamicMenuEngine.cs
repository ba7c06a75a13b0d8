/*
 * Keeps the main window's sector branding and navigation in step with a tenant's business profile.
 * The constructor subscribes to the profile service's ProfileChanged event, and the handler moves
 * onto the window's dispatcher before calling ApplyProfile; ApplyCurrentProfile instead fetches
 * the active profile for the stored tenant and applies it directly. ApplyProfile resolves the
 * sector from the profile's code and passes it to the printing generators. It then writes the
 * sector's text and colours into named window elements, reapplies session permissions and
 * collapses navigation entries. Every window element is null-checked, so absent ones are skipped
 * rather than failing.
 */
using System;
using System.Windows;
using BravoLia.Application;
using BravoLia.Core.Models;

namespace BravoLia.UI.Services
{
    /// <summary>
    /// DynamicMenuEngine — Moteur assurant l'adaptation réactive, en temps réel et sans friction,
    /// de l'interface BravoLia au profil métier actif du restaurateur.
    /// </summary>
    public class DynamicMenuEngine
    {
        private readonly MainWindow _mainWindow;
        private readonly IBusinessProfileService _profileService;
        /// <summary>
        /// Fixed at construction and read only by ApplyCurrentProfile; profiles arriving through
        /// the event carry their own data.
        /// </summary>
        private readonly Guid _tenantId;

        public DynamicMenuEngine(MainWindow mainWindow, IBusinessProfileService profileService, Guid tenantId)
        {
            _mainWindow = mainWindow;
            _profileService = profileService;
            _tenantId = tenantId;

            // From here on, profile changes can reach ApplyProfile even before ApplyCurrentProfile
            // has ever been called.
            _profileService.ProfileChanged += OnProfileChanged;
        }

        private void OnProfileChanged(TenantBusinessProfile profile)
        {
            // Forcer l'exécution sur le thread graphique UI principal (WPF Dispatcher)
            _mainWindow.Dispatcher.Invoke(() =>
            {
                ApplyProfile(profile);
            });
        }

        /// <summary>
        /// Applique instantanément le profil métier actif sur tous les composants visuels de l'IHM.
        /// </summary>
        public void ApplyCurrentProfile()
        {
            // Meant for a first or forced refresh without waiting for ProfileChanged.
            var profile = _profileService.GetActiveProfile(_tenantId);
            ApplyProfile(profile);
        }

        public void ApplyProfile(TenantBusinessProfile profile)
        {
            if (_mainWindow == null) return;

            // Every later step reads from this sector object: emoji, names, description, colours
            // and highlights.
            var sector = BusinessProfileCatalog.GetSector(profile.ActiveSectorCode);

            // 0. Configurer les moteurs de génération de documents imprimés avec le secteur actif
            BravoLia.Printing.TicketGenerator.SetActiveSector(sector);
            // These are calls on the printing types themselves, so the sector they receive is not
            // tied to this window; they run before any window element is touched.
            BravoLia.Printing.A4DocumentBuilder.SetActiveSector(sector);
            BravoLia.Printing.ProductLabelGenerator.SetActiveSector(sector);

            // 1. Titre de la barre de brand Top + Chip de secteur
            if (_mainWindow.TxtTopBrandSectorEmoji != null)
                _mainWindow.TxtTopBrandSectorEmoji.Text = sector.Emoji;
            if (_mainWindow.TxtTopBrandSectorName != null)
                _mainWindow.TxtTopBrandSectorName.Text = sector.DisplayName;

            // Mise à jour de la couleur du bandeau supérieur avec la couleur signature du secteur
            if (_mainWindow.BdTopBrand != null)
            {
                // ConvertFromString throws on a malformed or null colour string; the empty catch
                // then leaves the band's previous background in place.
                try
                {
                    var brush = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(sector.ThemeColorHex);
                    _mainWindow.BdTopBrand.Background = new System.Windows.Media.SolidColorBrush(brush);
                }
                catch { }
            }

            // 2. Bannière supérieure de l'Écran Paramètres (onglet fermé par défaut)
            if (_mainWindow.TxtActiveSectorEmoji != null)
                _mainWindow.TxtActiveSectorEmoji.Text = sector.Emoji;
            if (_mainWindow.TxtActiveSectorTitle != null)
                _mainWindow.TxtActiveSectorTitle.Text = sector.DisplayName;

            // 3. Encart récapitulatif dans l'Écran Paramètres
            if (_mainWindow.TxtSettingsSectorEmoji != null)
                _mainWindow.TxtSettingsSectorEmoji.Text = sector.Emoji;
            if (_mainWindow.TxtSettingsSectorName != null)
                _mainWindow.TxtSettingsSectorName.Text = sector.DisplayName;
            if (_mainWindow.TxtSettingsSectorDesc != null)
                _mainWindow.TxtSettingsSectorDesc.Text = sector.Description;

            // 4. Encart de statut de secteur sur l'Écran d'Accueil (Dashboard)
            if (_mainWindow.BorderActiveSectorPill != null)
            {
                try
                {
                    // Visibility is set before parsing, so the pill is shown even when the badge
                    // colour fails to parse and its brushes stay unchanged.
                    _mainWindow.BorderActiveSectorPill.Visibility = Visibility.Visible;
                    var badgeBrush = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(sector.BadgeColor);
                    // The tint keeps the badge hue at alpha 45 of 255, roughly 18% opacity; for
                    // example, badge #FF8800 yields background ARGB(45, 255, 136, 0), while the
                    // border keeps full opacity.
                    var bgBrush = System.Windows.Media.Color.FromArgb(45, badgeBrush.R, badgeBrush.G, badgeBrush.B);
                    _mainWindow.BorderActiveSectorPill.Background = new System.Windows.Media.SolidColorBrush(bgBrush);
                    _mainWindow.BorderActiveSectorPill.BorderBrush = new System.Windows.Media.SolidColorBrush(badgeBrush);
                }
                catch { }
            }

            // 5. Bannière dynamique du tableau de bord d'accueil premium
            if (_mainWindow.BorderDashSectorBanner != null)
            {
                try
                {
                    // Both colours are parsed up front, so if either string is invalid the catch
                    // skips the whole banner step, including its texts, chips and KPI borders.
                    var themeBrush = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(sector.ThemeColorHex);
                    var badgeBrush = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(sector.BadgeColor);

                    // Accent border
                    _mainWindow.BorderDashSectorBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(themeBrush);

                    // Emoji & Texte
                    if (_mainWindow.TxtDashSectorEmoji != null)
                        _mainWindow.TxtDashSectorEmoji.Text = sector.Emoji;
                    if (_mainWindow.TxtDashSectorTitle != null)
                        _mainWindow.TxtDashSectorTitle.Text = sector.Emoji + " " + sector.DisplayName;
                    if (_mainWindow.TxtDashSectorSubtitle != null)
                        _mainWindow.TxtDashSectorSubtitle.Text = sector.Subtitle;

                    // Chips d'atouts métiers
                    if (_mainWindow.PanelDashSectorHighlights != null)
                    {
                        // Clearing first keeps repeated applications from piling up duplicate
                        // chips.
                        _mainWindow.PanelDashSectorHighlights.Children.Clear();
                        if (sector.Highlights != null)
                        {
                            foreach (var hl in sector.Highlights)
                            {
                                // Chip shades come from the theme colour at alpha 40 for the fill
                                // and 120 for the outline, so they stay lighter than the banner
                                // border, which is fully opaque.
                                var border = new System.Windows.Controls.Border
                                {
                                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, themeBrush.R, themeBrush.G, themeBrush.B)),
                                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, themeBrush.R, themeBrush.G, themeBrush.B)),
                                    BorderThickness = new Thickness(1),
                                    CornerRadius = new CornerRadius(4),
                                    Padding = new Thickness(7, 3, 7, 3),
                                    Margin = new Thickness(0, 0, 6, 4)
                                };
                                // The text colour is a fixed light tone and does not depend on the
                                // sector.
                                var txt = new System.Windows.Controls.TextBlock
                                {
                                    Text = "✓ " + hl,
                                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                                    FontSize = 10,
                                    FontWeight = FontWeights.SemiBold
                                };
                                border.Child = txt;
                                _mainWindow.PanelDashSectorHighlights.Children.Add(border);
                            }
                        }
                    }

                    // Cartes KPI thématisées
                    if (_mainWindow.BorderKpiTurnover != null)
                        _mainWindow.BorderKpiTurnover.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(140, themeBrush.R, themeBrush.G, themeBrush.B));
                    // The two KPI cards use different sources at the same alpha 140: turnover
                    // takes the theme colour, the sales count takes the badge colour.
                    if (_mainWindow.BorderKpiSalesCount != null)
                        _mainWindow.BorderKpiSalesCount.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(140, badgeBrush.R, badgeBrush.G, badgeBrush.B));
                }
                catch { }
            }

            // 6. Application réactive des visibilités RBAC selon la licence logicielle du secteur métier sélectionné
            _mainWindow.ApplySessionPermissions();
            // The top brand band is collapsed on every application, after its text and background
            // were updated above.
            SetVisibility(_mainWindow.BdTopBrand, false);

            // 7. Masquage des entrées de navigation non exposées
            SetVisibility(_mainWindow.BtnNavBackup, false);
            SetVisibility(_mainWindow.BtnNavParametres, false);
            SetVisibility(_mainWindow.BtnHeaderDocumentation, false);

            // Masquage basé sur le catalogue des modules activés
            if (!profile.HasModule("KDS_KITCHEN_DISPLAY"))
                SetVisibility(_mainWindow.BtnNavKDS, false);
            if (!profile.HasModule("POS_KIOSK_BORNE"))
                SetVisibility(_mainWindow.BtnNavBorneKiosk, false);
            if (!profile.HasModule("LOYALTY_PROGRAM"))
                SetVisibility(_mainWindow.BtnNavFidelite, false);
            if (!profile.HasModule("COMMERCIAL_DOCUMENTS"))
                SetVisibility(_mainWindow.BtnNavLivraisons, false);
        }

        /// <summary>
        /// Collapsed rather than Hidden, so a hidden element also gives up its layout space; a null
        /// element is ignored.
        /// </summary>
        private static void SetVisibility(UIElement? element, bool isVisible)
        {
            if (element != null)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
