/*
 * Switches the tenant's active business sector profile and updates the main window to show it.
 * ActivateSectorProfile stores the profile through the business profile service, asks the dynamic
 * menu engine to reapply it, and redraws the switcher cards. It then copies the catalog entry's
 * emoji, name, subtitle, description and header photo into the header and settings controls. An
 * exception from any step is shown in a warning box instead of being thrown to the caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Hardware;
using BravoLia.Persistence;
using BravoLia.Sync;
using BravoLia.UI.Services;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    // ─────────────────────────────────────────────────────────────────
    // Logique Adaptative Multi-Secteurs
    // ─────────────────────────────────────────────────────────────────
    private void ActivateSectorProfile(string sectorCode)
    {
        try
        {
            // Without the profile service the method returns silently: nothing is updated and no
            // message appears.
            if (_businessProfileService == null)
            {
                return;
            }

            // 1. Mettre à jour le profil métier
            _businessProfileService.SetActiveProfile(_tenantId, sectorCode, null);

            // 2. Déclencher le moteur de menu dynamique
            _dynamicMenuEngine?.ApplyCurrentProfile();

            // 3. Rafraîchir les visuels dans le switcher et le header
            RenderSectorSwitcherCards();
            
            // The catalog entry is read after the profile is set, and its fields feed every text
            // and image below.
            var profile = BusinessProfileCatalog.GetSector(sectorCode);
            // Each control is null-checked, so a missing element is skipped instead of throwing
            // and aborting the remaining updates.
            if (TxtSettingsSectorEmoji != null) TxtSettingsSectorEmoji.Text = profile.Emoji;
            if (TxtSettingsSectorName != null) TxtSettingsSectorName.Text = profile.DisplayName;
            if (TxtSettingsSectorDesc != null) TxtSettingsSectorDesc.Text = profile.Description;
            if (TxtActiveSectorEmoji != null) TxtActiveSectorEmoji.Text = profile.Emoji;
            if (TxtActiveSectorTitle != null) TxtActiveSectorTitle.Text = profile.DisplayName;
            if (BorderActiveSectorPill != null) BorderActiveSectorPill.Visibility = Visibility.Visible;

            // 4. Rafraîchir les textes et la photo dans l'onglet Paramètres
            if (TxtSettingsActiveSectorTitle != null) TxtSettingsActiveSectorTitle.Text = $"{profile.Emoji} {profile.DisplayName}";
            if (TxtSettingsActiveSectorSubtitle != null) TxtSettingsActiveSectorSubtitle.Text = profile.Subtitle;
            if (TxtSettingsActiveSectorDescription != null) TxtSettingsActiveSectorDescription.Text = profile.Description;

            // 5. Changer la photo d'illustration de la pochette du secteur actif
            if (ImgSettingsActiveSector != null)
            {
                // The image is replaced only when the resolved path is non-empty and the file
                // exists; otherwise the previous picture stays.
                var photoPath = ResolveSectorPhotoPath(profile.HeaderPhotoPath);
                if (!string.IsNullOrEmpty(photoPath) && File.Exists(photoPath))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(photoPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Width 400 decodes a smaller bitmap, with height scaled to keep
                    // the aspect ratio. Freeze makes the bitmap read-only.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 400;
                    bmp.EndInit();
                    bmp.Freeze();
                    ImgSettingsActiveSector.Source = bmp;
                }
            }

            if (TxtSectorSwitcherStatus != null)
            {
                TxtSectorSwitcherStatus.Text = $"✓ Profil Métier '{profile.DisplayName}' activé avec succès ! Navigation et outils adaptés.";
            }

            // This confirmation appears only after every previous step finished without an
            // exception.
            MessageBox.Show(
                $"Le profil métier '{profile.DisplayName}' a été activé avec succès !\nLes menus de caisse, les flux de vente et les modules ont été automatiquement adaptés.",
                "Profil Métier Adaptatif",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failure partway through leaves earlier steps, such as the stored profile, in
            // place; they are not rolled back.
            MessageBox.Show($"Erreur lors de l'activation du profil : {ex.Message}", "Profil Métier", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
