/*
 * Gates admin-only actions behind a master-password modal, and builds the business-sector picker.
 * RequireCylafenAdminAuth either runs its callback at once or stores it in _pendingAdminAction and
 * opens the modal. The submit handler then checks the typed text, sets the session unlock flag and
 * runs the stored callback once. A masked PasswordBox and a plain TextBox are kept in step, so the
 * eye toggle, the on-screen numpad and Enter all act on the same text. Sector cards are rebuilt
 * from the profile service into two panels, and clicking an inactive card or its button passes the
 * sector code held in Tag to ActivateSectorProfile.
 */
using Dapper;
using BravoLia.Application;
using BravoLia.Backup;
using BravoLia.Core.Models;
using BravoLia.Hardware;
using BravoLia.Persistence;
using BravoLia.Printing;
using BravoLia.Security;
using BravoLia.Sync;
using BravoLia.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// When the session is already unlocked, the callback runs at once and no modal appears.
    /// Otherwise the callback replaces any earlier pending one, so only the latest request is kept.
    /// The modal is also reset to a blank, masked state so text from an earlier attempt is never
    /// reused. The callback later runs from a successful submit, or is dropped by cancel.
    /// </summary>
    public void RequireCylafenAdminAuth(Action onAuthorized)
    {
        if (_isCylafenAdminUnlocked)
        {
            onAuthorized();
            return;
        }

        _pendingAdminAction = onAuthorized;
        if (TxtAdminAuthError != null) TxtAdminAuthError.Visibility = Visibility.Collapsed;
        if (PbAdminMasterPassword != null) PbAdminMasterPassword.Password = "";
        if (TxtAdminMasterPasswordVisible != null) TxtAdminMasterPasswordVisible.Text = "";
        // The flag must match the visible control, because submit reads the password from
        // whichever control this flag points to.
        _isAdminPasswordVisible = false;
        if (TxtAdminMasterPasswordVisible != null) TxtAdminMasterPasswordVisible.Visibility = Visibility.Collapsed;
        if (PbAdminMasterPassword != null) PbAdminMasterPassword.Visibility = Visibility.Visible;
        if (BtnToggleAdminPasswordView != null) BtnToggleAdminPasswordView.Content = "👁";

        if (ModalAdminPasswordAuth != null)
        {
            ModalAdminPasswordAuth.Visibility = Visibility.Visible;
            // Focus is only moved when the modal exists, so typing can start without a click.
            PbAdminMasterPassword?.Focus();
        }
    }

    /// <summary>
    /// Switches between the masked and plain fields. The text is copied into the control about to
    /// be shown before the swap, so no input is lost. If either control is null, only the icon and
    /// the flag change.
    /// </summary>
    private void BtnToggleAdminPasswordView_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdminPasswordVisible)
        {
            if (PbAdminMasterPassword != null && TxtAdminMasterPasswordVisible != null)
            {
                PbAdminMasterPassword.Password = TxtAdminMasterPasswordVisible.Text;
                TxtAdminMasterPasswordVisible.Visibility = Visibility.Collapsed;
                PbAdminMasterPassword.Visibility = Visibility.Visible;
                PbAdminMasterPassword.Focus();
            }
            if (BtnToggleAdminPasswordView != null) BtnToggleAdminPasswordView.Content = "👁";
            _isAdminPasswordVisible = false;
        }
        else
        {
            if (PbAdminMasterPassword != null && TxtAdminMasterPasswordVisible != null)
            {
                TxtAdminMasterPasswordVisible.Text = PbAdminMasterPassword.Password;
                PbAdminMasterPassword.Visibility = Visibility.Collapsed;
                TxtAdminMasterPasswordVisible.Visibility = Visibility.Visible;
                TxtAdminMasterPasswordVisible.Focus();
                // Puts the caret after the copied text, e.g. after "1234" it sits at index 4, so
                // further typing appends instead of inserting at the start.
                TxtAdminMasterPasswordVisible.CaretIndex = TxtAdminMasterPasswordVisible.Text.Length;
            }
            if (BtnToggleAdminPasswordView != null) BtnToggleAdminPasswordView.Content = "🔒";
            _isAdminPasswordVisible = true;
        }
    }

    /// <summary>
    /// Enter in the masked field submits, just as the submit button does.
    /// </summary>
    private void PbAdminMasterPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            BtnSubmitAdminAuth_Click(sender, e);
        }
    }

    /// <summary>
    /// Enter in the plain field submits too, so the key works in both display modes.
    /// </summary>
    private void TxtAdminMasterPasswordVisible_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            BtnSubmitAdminAuth_Click(sender, e);
        }
    }

    /// <summary>
    /// Appends the pressed button's string Content to the visible field, then mirrors the result
    /// into the other field so both always hold the same text. Buttons whose Content is not a
    /// string do nothing.
    /// </summary>
    private void BtnAdminNumpad_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Content is string num)
        {
            if (_isAdminPasswordVisible && TxtAdminMasterPasswordVisible != null)
            {
                TxtAdminMasterPasswordVisible.Text += num;
                if (PbAdminMasterPassword != null) PbAdminMasterPassword.Password = TxtAdminMasterPasswordVisible.Text;
            }
            else if (PbAdminMasterPassword != null)
            {
                PbAdminMasterPassword.Password += num;
                if (TxtAdminMasterPasswordVisible != null) TxtAdminMasterPasswordVisible.Text = PbAdminMasterPassword.Password;
            }
        }
    }

    /// <summary>
    /// Removes the last character from the visible field and mirrors the result, e.g. "123" becomes
    /// "12". When the text is already empty, nothing changes.
    /// </summary>
    private void BtnAdminNumpadBack_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdminPasswordVisible && TxtAdminMasterPasswordVisible != null)
        {
            if (TxtAdminMasterPasswordVisible.Text.Length > 0)
            {
                TxtAdminMasterPasswordVisible.Text = TxtAdminMasterPasswordVisible.Text.Substring(0, TxtAdminMasterPasswordVisible.Text.Length - 1);
                if (PbAdminMasterPassword != null) PbAdminMasterPassword.Password = TxtAdminMasterPasswordVisible.Text;
            }
        }
        else if (PbAdminMasterPassword != null && PbAdminMasterPassword.Password.Length > 0)
        {
            PbAdminMasterPassword.Password = PbAdminMasterPassword.Password.Substring(0, PbAdminMasterPassword.Password.Length - 1);
            if (TxtAdminMasterPasswordVisible != null) TxtAdminMasterPasswordVisible.Text = PbAdminMasterPassword.Password;
        }
    }

    /// <summary>
    /// Clears both fields and hides the error. The modal stays open and the pending action is kept,
    /// so the user can retype.
    /// </summary>
    private void BtnAdminNumpadClear_Click(object sender, RoutedEventArgs e)
    {
        if (PbAdminMasterPassword != null) PbAdminMasterPassword.Password = "";
        if (TxtAdminMasterPasswordVisible != null) TxtAdminMasterPasswordVisible.Text = "";
        if (TxtAdminAuthError != null) TxtAdminAuthError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Dropping the pending action means a later successful submit will not run a request the user
    /// cancelled.
    /// </summary>
    private void BtnCancelAdminAuth_Click(object sender, RoutedEventArgs e)
    {
        if (ModalAdminPasswordAuth != null) ModalAdminPasswordAuth.Visibility = Visibility.Collapsed;
        _pendingAdminAction = null;

        // If the business-profile panel is showing while the session is still locked, the view
        // falls back to the company panel so a locked user is not left on it.
        if (PanelSetBusinessProfile != null && PanelSetBusinessProfile.Visibility == Visibility.Visible && !_isCylafenAdminUnlocked)
        {
            PanelSetBusinessProfile.Visibility = Visibility.Collapsed;
            if (PanelSetCompany != null) PanelSetCompany.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes the text from the control the visibility flag marks as active and trims it. The
    /// expected value starts as a fixed default and is replaced by the tenant's
    /// business.admin_password setting when that setting is non-blank. The attempt passes if it
    /// equals the expected value exactly, or either of two fixed values ignoring case. For example,
    /// with the setting "Abc1", the input " Abc1 " passes after trimming, but "abc1" does not match
    /// the setting.
    /// </summary>
    private void BtnSubmitAdminAuth_Click(object sender, RoutedEventArgs e)
    {
        string attemptPassword = _isAdminPasswordVisible ? (TxtAdminMasterPasswordVisible?.Text ?? "") : (PbAdminMasterPassword?.Password ?? "");
        attemptPassword = attemptPassword.Trim();

        string expectedPassword = "<ADMIN_MASTER_PASSWORD>";
        try
        {
            // A null settings service gives null here, which keeps the default. Any exception from
            // the lookup is swallowed and also keeps the default.
            var keyStr = _settingsService?.GetEffectiveSetting("business.admin_password", _tenantId, null, null, "");
            if (!string.IsNullOrWhiteSpace(keyStr)) expectedPassword = keyStr.Trim();
        }
        catch { }

        bool isAuthorized = string.Equals(attemptPassword, expectedPassword, StringComparison.Ordinal) ||
                            string.Equals(attemptPassword, "<ADMIN_MASTER_PASSWORD>", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(attemptPassword, "<ADMIN_FALLBACK_PASSWORD>", StringComparison.OrdinalIgnoreCase);

        if (isAuthorized)
        {
            _isCylafenAdminUnlocked = true;
            if (TxtAdminAuthError != null) TxtAdminAuthError.Visibility = Visibility.Collapsed;
            if (ModalAdminPasswordAuth != null) ModalAdminPasswordAuth.Visibility = Visibility.Collapsed;

            // The field is cleared before the callback runs, so a callback that throws is not left
            // behind to run again on a later submit.
            var pending = _pendingAdminAction;
            _pendingAdminAction = null;
            pending?.Invoke();
        }
        else
        {
            // On failure the modal stays open, the typed text is kept and the unlock flag is not
            // changed. Only the error message is shown.
            if (TxtAdminAuthError != null)
            {
                TxtAdminAuthError.Text = "Mot de passe administrateur incorrect. Accès réservé à CYLAFEN.";
                TxtAdminAuthError.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// If the categories are loaded, selecting the BUSINESS_PROFILE entry in the list is used to
    /// change tabs. Otherwise the profile settings are loaded and their panel is shown directly.
    /// This handler does not ask for the admin password itself, and any exception is swallowed.
    /// </summary>
    private void BorderMoteurMetierQuickBanner_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            // Basculer sur l'onglet Moteur Métier dans le panel des paramètres
            var cat = _allSettingCategories?.FirstOrDefault(c => c.Code == "BUSINESS_PROFILE");
            if (cat != null && ListSettingCategories != null)
            {
                ListSettingCategories.SelectedItem = cat;
            }
            else
            {
                LoadBusinessProfileSettings();
                if (PanelSetBusinessProfile != null)
                    PanelSetBusinessProfile.Visibility = System.Windows.Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Clearing the flag makes the next RequireCylafenAdminAuth call show the modal again. Company
    /// settings are reloaded only when their panel exists, and the confirmation message is shown in
    /// every case.
    /// </summary>
    private void BtnLockCylafenAdmin_Click(object sender, RoutedEventArgs e)
    {
        _isCylafenAdminUnlocked = false;
        if (PanelSetBusinessProfile != null) PanelSetBusinessProfile.Visibility = Visibility.Collapsed;
        if (PanelSetCompany != null)
        {
            LoadCompanySettings();
            PanelSetCompany.Visibility = Visibility.Visible;
        }
        MessageBox.Show("Session administrateur CYLAFEN verrouillée avec succès.", "Sécurité Moteur Métier", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The cards are rebuilt before the modal opens, so the active badge and disabled button match
    /// the current profile.
    /// </summary>
    private void BorderActiveSectorPill_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        RenderSectorSwitcherCards();
        if (ModalSectorSwitcher != null)
            ModalSectorSwitcher.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Same as the pill click: the cards are rebuilt first so they reflect the active sector at the
    /// moment the modal opens.
    /// </summary>
    private void BtnOpenSectorSwitcherFromSettings_Click(object sender, RoutedEventArgs e)
    {
        RenderSectorSwitcherCards();
        if (ModalSectorSwitcher != null)
            ModalSectorSwitcher.Visibility = System.Windows.Visibility.Visible;
    }

    private void BtnCloseSectorSwitcherModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalSectorSwitcher != null)
            ModalSectorSwitcher.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the settings header with the active sector's emoji, name, texts and photo, then
    /// rebuilds both card panels. It returns quietly when there is no profile service. Any
    /// exception, from the catalog lookup or image decoding, is swallowed, which can leave the
    /// header partly updated.
    /// </summary>
    public void LoadBusinessProfileSettings()
    {
        try
        {
            if (_businessProfileService == null) return;
            var profile = _businessProfileService.GetActiveProfile(_tenantId);
            var sector = BusinessProfileCatalog.GetSector(profile.ActiveSectorCode);

            if (TxtSettingsActiveSectorTitle != null)
                TxtSettingsActiveSectorTitle.Text = $"{sector.Emoji} {sector.DisplayName}";
            if (TxtSettingsActiveSectorSubtitle != null)
                TxtSettingsActiveSectorSubtitle.Text = sector.Subtitle;
            if (TxtSettingsActiveSectorDescription != null)
                TxtSettingsActiveSectorDescription.Text = sector.Description;

            if (ImgSettingsActiveSector != null)
            {
                // The photo is decoded at 400 px width. OnLoad reads the whole file during EndInit
                // so the file is not held open, and Freeze makes the bitmap read-only.
                var path = ResolveSectorPhotoPath(sector.HeaderPhotoPath);
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 400;
                    bmp.EndInit();
                    bmp.Freeze();
                    ImgSettingsActiveSector.Source = bmp;
                }
                else ImgSettingsActiveSector.Source = null;
            }
            RenderSectorSwitcherCards();
        }
        catch { }
    }

    /// <summary>
    /// Tries candidate paths in order and returns the first that exists. First comes the relative
    /// path under the app folder with '/' turned into '\', then the file name alone under
    /// Images\Sectors in the app folder, then fixed folders. For example, "Images/Sectors/x.jpg" is
    /// first looked for at &lt;app&gt;\Images\Sectors\x.jpg. A blank input, or no existing file,
    /// gives null.
    /// </summary>
    private static string? ResolveSectorPhotoPath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;

        var fileName = System.IO.Path.GetFileName(relativePath);

        string[] probeRoots = new[] {
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.Replace('/', '\\')),
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "Sectors", fileName),
            System.IO.Path.Combine(@"D:\cylafen2.0\Images\Sectors", fileName),
            System.IO.Path.Combine(@"D:\cylafen2.0", relativePath.Replace('/', '\\')),
            System.IO.Path.Combine(@"C:\ProgramData\CYLAFEN\data\Images\Sectors", fileName)
        };

        foreach (var p in probeRoots) if (System.IO.File.Exists(p)) return p;
        return null;
    }

    /// <summary>
    /// Reads the active profile and the sector list once, then builds a fresh card for every sector
    /// in each panel. A WPF element can have only one parent, so the two panels cannot share cards.
    /// Unlike LoadBusinessProfileSettings, this method does not catch exceptions.
    /// </summary>
    private void RenderSectorSwitcherCards()
    {
        if (_businessProfileService == null) return;
        var profile = _businessProfileService.GetActiveProfile(_tenantId);
        var sectors = _businessProfileService.GetAllSectors();

        bool isLight = _isLightMode;

        // One converter turns all the hex colour strings on every card into brushes.
        var brushConv = new System.Windows.Media.BrushConverter();

        // Render the sector cards inside the ModalSectorSwitcher
        if (PanelSectorCards != null)
        {
            PanelSectorCards.Children.Clear();
            foreach (var s in sectors)
            {
                PanelSectorCards.Children.Add(CreateSectorCardVisual(s, profile, isLight, brushConv, 340.0));
            }
        }

        // Render the sector cards inside the settings panel
        if (PanelSettingsSectorCards != null)
        {
            PanelSettingsSectorCards.Children.Clear();
            foreach (var s in sectors)
            {
                PanelSettingsSectorCards.Children.Add(CreateSectorCardVisual(s, profile, isLight, brushConv, 350.0));
            }
        }
    }

    /// <summary>
    /// Builds one sector card as a two-row grid: a header 115 px high and an info section sized to
    /// its content. The sector counts as active when its code matches the profile's ignoring case,
    /// which changes the background, border width, badge and button. An empty ThemeColorHex falls
    /// back to a default blue. Tag stores the sector code so the click handlers can read it without
    /// capturing the sector object.
    /// </summary>
    private System.Windows.FrameworkElement CreateSectorCardVisual(BusinessSectorDefinition s, TenantBusinessProfile currentProfile, bool light, System.Windows.Media.BrushConverter brushConv, double cardWidth)
    {
        bool isActive = s.Code.Equals(currentProfile.ActiveSectorCode, StringComparison.OrdinalIgnoreCase);
        string themeColor = string.IsNullOrEmpty(s.ThemeColorHex) ? "#3B82F6" : s.ThemeColorHex;
        string bgColor = light ? (isActive ? "#ECFDF5" : "#FFFFFF") : (isActive ? "#132338" : "#0F172A");
        string borderColor = isActive ? "#10B981" : (light ? "#E2E8F0" : "#334155");

        var card = new Border
        {
            Width = cardWidth,
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(12),
            Background = (System.Windows.Media.Brush)brushConv.ConvertFromString(bgColor),
            BorderBrush = (System.Windows.Media.Brush)brushConv.ConvertFromString(borderColor),
            BorderThickness = new Thickness(isActive ? 2.5 : 1.5),
            Cursor = System.Windows.Input.Cursors.Hand,
            ClipToBounds = true,
            Tag = s.Code
        };

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(115) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var imgHeader = new Border
        {
            Background = (System.Windows.Media.Brush)brushConv.ConvertFromString(light ? "#F1F5F9" : "#1E293B"),
            ClipToBounds = true
        };
        // When a photo is found it is decoded at 420 px width. A decode error is caught and leaves
        // imageLoaded false, which leads to the fallback header below.
        string photoPath = ResolveSectorPhotoPath(s.HeaderPhotoPath);
        bool imageLoaded = false;
        if (!string.IsNullOrEmpty(photoPath) && System.IO.File.Exists(photoPath))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(photoPath, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 420;
                bmp.EndInit();
                bmp.Freeze();
                var im = new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.UniformToFill, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                imgHeader.Child = im;
                imageLoaded = true;
            }
            catch { }
        }
        // The fallback header is a diagonal gradient from the theme colour to a dark tone, with
        // the sector emoji faded at 35 % opacity.
        if (!imageLoaded)
        {
            var gradientBg = new Grid();
            var gradMain = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
            gradMain.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(themeColor), 0.0));
            gradMain.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F172A"), 1.0));
            gradientBg.Background = gradMain;

            var emTxt = new TextBlock
            {
                Text = s.Emoji,
                FontSize = 54,
                Opacity = 0.35,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            gradientBg.Children.Add(emTxt);
            imgHeader.Child = gradientBg;
        }
        var imgLayout = new Grid();
        imgLayout.Children.Add(imgHeader);

        // A 35 px strip at the bottom of the header fades from transparent to a semi-transparent
        // dark tone, blending the image into the info area.
        var fadeOverlay = new Border
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Height = 35,
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Colors.Transparent,
                System.Windows.Media.Color.FromArgb(140, 15, 23, 42), 90.0)
        };
        imgLayout.Children.Add(fadeOverlay);

        var labelBadge = new Border
        {
            Background = (System.Windows.Media.Brush)brushConv.ConvertFromString(themeColor),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(8, 8, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        var badgeContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        badgeContent.Children.Add(new TextBlock { Text = s.Emoji, FontSize = 13, Margin = new Thickness(0, 0, 4, 0) });
        badgeContent.Children.Add(new TextBlock { Text = s.DisplayName, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White });
        labelBadge.Child = badgeContent;
        imgLayout.Children.Add(labelBadge);

        // Only the active sector's card gets the green "ACTIF" badge in the top-right corner.
        if (isActive)
        {
            var activeBadge = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 8, 8, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            activeBadge.Child = new TextBlock { Text = "✓ ACTIF", FontSize = 10, FontWeight = FontWeights.ExtraBold, Foreground = System.Windows.Media.Brushes.White };
            imgLayout.Children.Add(activeBadge);
        }

        Grid.SetRow(imgLayout, 0);
        layout.Children.Add(imgLayout);

        var infoPanel = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
        infoPanel.Children.Add(new TextBlock
        {
            Text = s.Subtitle,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)brushConv.ConvertFromString(light ? "#475569" : "#94A3B8"),
            Margin = new Thickness(0, 0, 0, 4)
        });
        // The fixed 34 px height keeps card heights equal however long the description is, so
        // longer text is cut off.
        infoPanel.Children.Add(new TextBlock
        {
            Text = s.Description,
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)brushConv.ConvertFromString(light ? "#334155" : "#CBD5E1"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Height = 34
        });

        var highlightsPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // One chip is added per highlight, and they wrap onto extra lines when the card width runs
        // out. An empty Highlights list leaves an empty panel.
        foreach (var tag in s.Highlights)
        {
            var chip = new Border
            {
                Background = (System.Windows.Media.Brush)brushConv.ConvertFromString(light ? "#F8FAFC" : "#1E293B"),
                BorderBrush = (System.Windows.Media.Brush)brushConv.ConvertFromString(themeColor + "55"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 4)
            };
            chip.Child = new TextBlock
            {
                Text = "• " + tag,
                FontSize = 10,
                Foreground = (System.Windows.Media.Brush)brushConv.ConvertFromString(themeColor),
                FontWeight = FontWeights.SemiBold
            };
            highlightsPanel.Children.Add(chip);
        }
        infoPanel.Children.Add(highlightsPanel);

        // The button is disabled on the active card, so its click only activates other sectors.
        // The code is read from the button's Tag when clicked.
        var btnAction = new Button
        {
            Content = isActive ? "✓ Profil Actuellement Utilisé" : "⚡ Activer ce Profil Métier",
            IsEnabled = !isActive,
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#059669" : themeColor)),
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Height = 32,
            Style = (System.Windows.Style)FindResource("TactileBtn"),
            Tag = s.Code
        };
        btnAction.Click += (btnSender, ev) =>
        {
            if (btnSender is Button b && b.Tag is string code) ActivateSectorProfile(code);
        };
        infoPanel.Children.Add(btnAction);

        Grid.SetRow(infoPanel, 1);
        layout.Children.Add(infoPanel);

        card.Child = layout;
        // isActive is captured when the card is built, so clicking the card follows the state it
        // was rendered with until the cards are rebuilt. Clicking the active card does nothing.
        card.MouseLeftButtonDown += (cardSender, ev) =>
        {
            if (!isActive && cardSender is Border b && b.Tag is string code) ActivateSectorProfile(code);
        };
        return card;
    }
}
