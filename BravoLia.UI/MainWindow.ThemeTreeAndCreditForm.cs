/*
 * Re-colours a WPF window for light or dark mode, saves and loads a list of credit sales as a JSON
 * file, and runs the credit modal's customer list and debt figures. ApplyThemeToLogicalTree walks
 * the logical tree from the element it is given. At each node it swaps solid brushes whose current
 * colour is in one of its hard-coded hex lists, or forces fixed brushes on input controls. It then
 * recurses into the children. LoadCreditSales fills the shared _creditSales list from disk, seeds
 * three sample entries when nothing usable was read, and calls SaveCreditSales to write them.
 * InitModalCreditForm fills the modal's controls from _modalTotalToPay and _posSelectedCustomer,
 * then calls UpdateModalCreditCalculations, which the two event handlers also call on later edits.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        #region Global Theme Engine (Charte Premium V2 - Light/Dark modes)
        /// <summary>
        /// Recolours one element by its type and current brush colours, then recurses into its
        /// logical children. Colours are compared as text: Color.ToString gives the eight-digit
        /// #AARRGGBB form, so #FF0F172A contains 0F172A. A brush whose colour is in no list is left
        /// as it is. Running the same mode twice therefore changes nothing further, because the
        /// replacement colours are not in that mode's source lists.
        /// </summary>
        private void ApplyThemeToLogicalTree(System.Windows.DependencyObject element, bool isLightMode)
        {
            // Ends the recursion for a null child as well as a null root.
            if (element == null) return;

            // The palette is rebuilt for every node visited. The brush names do not follow the
            // mode: in light mode darkCardBrush is white, and in dark mode lightTextBrush is
            // near-white #F8FAFC.
            var converter = new System.Windows.Media.BrushConverter();
            var darkPageBgBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F1F5F9" : "#0F172A")!;
            var darkCardBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
            var lightBgBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F8FAFC" : "#0F172A")!;
            var lightBorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#334155")!;
            var lightTextBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
            var lightMutedTextBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#334155" : "#94A3B8")!;
            var lightPrimaryTextBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0284C7" : "#38BDF8")!;
            var lightAmberTextBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#D97706" : "#F59E0B")!;
            var lightEmeraldTextBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#059669" : "#10B981")!;

            // BdTopNav matches none of the branches below, so it keeps its colours. Its children
            // are still visited by the recursion at the end.
            if (element is System.Windows.Controls.Border border && border != BdTopNav)
            {
                // Only SolidColorBrush backgrounds are remapped; gradient, image or null
                // backgrounds are skipped.
                if (border.Background is System.Windows.Media.SolidColorBrush bgBrush)
                {
                    var colorStr = bgBrush.Color.ToString().ToUpperInvariant();
                    if (isLightMode)
                    {
                        // Dark page shades become the pale background, and dark card shades become
                        // white. For example, #FF1E293B becomes #FFFFFF.
                        if (colorStr.Contains("0F172A") || colorStr.Contains("0B0F19") || colorStr.Contains("0B132B") || colorStr.Contains("0A0F1E") || colorStr.Contains("020617") || colorStr.Contains("111827") || colorStr.Contains("0B1329"))
                            border.Background = lightBgBrush;
                        else if (colorStr.Contains("1E293B") || colorStr.Contains("1E3A5F") || colorStr.Contains("1F2937") || colorStr.Contains("334155"))
                            border.Background = darkCardBrush;
                    }
                    else
                    {
                        // The exact #FFFFFFFF test is already covered by the Contains check. White
                        // becomes the dark card colour, and pale greys become the page colour
                        // #0F172A.
                        if (colorStr == "#FFFFFFFF" || colorStr.Contains("FFFFFF"))
                            border.Background = darkCardBrush;
                        else if (colorStr.Contains("F8FAFC") || colorStr.Contains("F1F5F9") || colorStr.Contains("F3F4F6"))
                            border.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                    }
                }

                // Border outlines are remapped separately from fills, so a border can change its
                // outline but keep its background.
                if (border.BorderBrush is System.Windows.Media.SolidColorBrush borderBrush)
                {
                    var colorStr = borderBrush.Color.ToString().ToUpperInvariant();
                    if (isLightMode)
                    {
                        // In light mode every dark outline in this list becomes #CBD5E1.
                        if (colorStr.Contains("334155") || colorStr.Contains("1E293B") || colorStr.Contains("1E3A5F") || colorStr.Contains("475569"))
                            border.BorderBrush = lightBorderBrush;
                    }
                    else
                    {
                        // In dark mode, only these two light outline colours become #334155.
                        if (colorStr.Contains("CBD5E1") || colorStr.Contains("E2E8F0"))
                            border.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#334155")!;
                    }
                }
            }
            else if (element is System.Windows.Controls.Panel panel)
            {
                // Panels use darkPageBgBrush (#F1F5F9 in light mode), not the #F8FAFC that Borders
                // get. Panels and Borders that started with the same dark colour therefore end up
                // slightly different greys.
                if (panel.Background is System.Windows.Media.SolidColorBrush bgBrush)
                {
                    var colorStr = bgBrush.Color.ToString().ToUpperInvariant();
                    if (isLightMode)
                    {
                        if (colorStr.Contains("0F172A") || colorStr.Contains("0B0F19") || colorStr.Contains("0B132B") || colorStr.Contains("0A0F1E") || colorStr.Contains("111827"))
                            panel.Background = darkPageBgBrush;
                        else if (colorStr.Contains("1E293B") || colorStr.Contains("334155"))
                            panel.Background = darkCardBrush;
                    }
                    else
                    {
                        if (colorStr.Contains("F1F5F9") || colorStr.Contains("F8FAFC"))
                            panel.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                        else if (colorStr == "#FFFFFFFF" || colorStr.Contains("FFFFFF"))
                            panel.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#1E293B")!;
                    }
                }
            }
            else if (element is System.Windows.Controls.Primitives.TextBoxBase textBox)
            {
                // Text inputs are overwritten whatever their current colours are. TextBoxBase
                // covers both TextBox and RichTextBox.
                textBox.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                textBox.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                textBox.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#94A3B8" : "#334155")!;
                textBox.CaretBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#38BDF8")!;
            }
            else if (element is System.Windows.Controls.PasswordBox passwordBox)
            {
                // PasswordBox does not derive from TextBoxBase, so it needs its own branch with
                // the same four colours.
                passwordBox.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                passwordBox.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                passwordBox.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#94A3B8" : "#334155")!;
                passwordBox.CaretBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#38BDF8")!;
            }
            else if (element is System.Windows.Controls.ComboBox combo)
            {
                // Only the ComboBox itself is set; its drop-down items are not logical children
                // here unless added directly.
                combo.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                combo.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                combo.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(isLightMode ? "#94A3B8" : "#334155")!;
            }
            else if (element is System.Windows.Controls.CheckBox checkBox)
            {
                // This test must stay ahead of the ToggleButton branch. CheckBox derives from
                // ToggleButton, and would otherwise get a button fill.
                checkBox.Foreground = isLightMode ? lightTextBrush : (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#F8FAFC")!;
            }
            else if (element is System.Windows.Controls.Primitives.ToggleButton toggleButton)
            {
                // Colours are chosen from IsChecked at the time of this call and are not updated
                // when the button is toggled later. A null (indeterminate) state is treated as
                // unchecked.
                if (isLightMode)
                {
                    // A checked toggle gets the same blue fill and white text in both modes; only
                    // the unchecked look differs.
                    if (toggleButton.IsChecked == true)
                    {
                        toggleButton.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0284C7")!;
                        toggleButton.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#38BDF8")!;
                        toggleButton.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        toggleButton.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#E2E8F0")!;
                        toggleButton.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#CBD5E1")!;
                        toggleButton.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                    }
                }
                else
                {
                    if (toggleButton.IsChecked == true)
                    {
                        toggleButton.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0284C7")!;
                        toggleButton.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#38BDF8")!;
                        toggleButton.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        toggleButton.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#1E293B")!;
                        toggleButton.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#334155")!;
                        toggleButton.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#94A3B8")!;
                    }
                }
            }
            else if (element is System.Windows.Controls.DataGrid dataGrid)
            {
                // In light mode, rows alternate between #F8FAFC and white on a white grid. In dark
                // mode they alternate between #1E293B and #0F172A.
                if (isLightMode)
                {
                    dataGrid.Background = darkCardBrush;
                    dataGrid.RowBackground = lightBgBrush;
                    dataGrid.AlternatingRowBackground = darkCardBrush;
                    dataGrid.Foreground = lightTextBrush;
                    dataGrid.BorderBrush = lightBorderBrush;
                }
                else
                {
                    dataGrid.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                    dataGrid.RowBackground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#1E293B")!;
                    dataGrid.AlternatingRowBackground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                    dataGrid.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#FFFFFF")!;
                    dataGrid.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#334155")!;
                }
            }
            else if (element is System.Windows.Controls.Button btn)
            {
                // A button counts as coloured when its background is one of the listed accent
                // colours. Such buttons keep their fill and only get white text.
                bool isPrimaryColoredBtn = false;
                if (btn.Background is System.Windows.Media.SolidColorBrush bgBrushBtn)
                {
                    var colorStr = bgBrushBtn.Color.ToString().ToUpperInvariant();
                    if (colorStr.Contains("2563EB") || colorStr.Contains("3B82F6") || colorStr.Contains("10B981") || colorStr.Contains("059669") ||
                        colorStr.Contains("D97706") || colorStr.Contains("F59E0B") ||
                        colorStr.Contains("EF4444") || colorStr.Contains("DC2626") || colorStr.Contains("B91C1C") ||
                        colorStr.Contains("7C3AED") || colorStr.Contains("8B5CF6") || colorStr.Contains("0284C7") || colorStr.Contains("0EA5E9") ||
                        colorStr.Contains("EC4899") || colorStr.Contains("DB2777") || colorStr.Contains("BE185D") ||
                        colorStr.Contains("6366F1") || colorStr.Contains("0D9488") || colorStr.Contains("14B8A6"))
                    {
                        isPrimaryColoredBtn = true;
                    }
                }

                // Non-coloured buttons get a neutral fill, outline and text colour for the mode,
                // plus a forced 1px border.
                if (isLightMode)
                {
                    if (isPrimaryColoredBtn)
                    {
                        btn.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        btn.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#E2E8F0")!;
                        btn.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#CBD5E1")!;
                        btn.BorderThickness = new Thickness(1);
                        btn.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                    }
                }
                else
                {
                    if (isPrimaryColoredBtn)
                    {
                        btn.Foreground = System.Windows.Media.Brushes.White;
                    }
                    else
                    {
                        btn.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#334155")!;
                        btn.BorderBrush = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#475569")!;
                        btn.BorderThickness = new Thickness(1);
                        btn.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#F8FAFC")!;
                    }
                }
            }

            // This is a separate if rather than another else-if, but TextBlock matches none of the
            // types above, so only this block handles it.
            if (element is System.Windows.Controls.TextBlock tb)
            {
                if (tb.Foreground is System.Windows.Media.SolidColorBrush fgBrush)
                {
                    var colorStr = fgBrush.Color.ToString().ToUpperInvariant();
                    if (isLightMode)
                    {
                        // The flag means the text colour has been settled by an ancestor, so the
                        // palette remap below is skipped. It is set both for coloured and for
                        // plain buttons.
                        bool parentIsPrimaryColoredBtn = false;
                        // Climbs logical parents until it reaches the first Button or
                        // accent-coloured Border. Ancestors were recoloured before their children,
                        // so the walk sees their updated brushes.
                        var ancestor = tb.Parent as System.Windows.FrameworkElement;
                        while (ancestor != null)
                        {
                            if (ancestor is System.Windows.Controls.Button parentBtn)
                            {
                                bool isParentPrimaryBtn = false;
                                if (parentBtn.Background is System.Windows.Media.SolidColorBrush pBgBrush)
                                {
                                    var pColorStr = pBgBrush.Color.ToString().ToUpperInvariant();
                                    if (pColorStr.Contains("2563EB") || pColorStr.Contains("3B82F6") || pColorStr.Contains("10B981") || pColorStr.Contains("059669") ||
                                        pColorStr.Contains("D97706") || pColorStr.Contains("F59E0B") || pColorStr.Contains("EF4444") || pColorStr.Contains("DC2626") ||
                                        pColorStr.Contains("B91C1C") || pColorStr.Contains("7C3AED") || pColorStr.Contains("8B5CF6") || pColorStr.Contains("0284C7") ||
                                        pColorStr.Contains("0EA5E9") || pColorStr.Contains("EC4899") || pColorStr.Contains("DB2777") || pColorStr.Contains("BE185D") ||
                                        pColorStr.Contains("6366F1") || pColorStr.Contains("0D9488") || pColorStr.Contains("14B8A6"))
                                    {
                                        isParentPrimaryBtn = true;
                                    }
                                }
                                if (isParentPrimaryBtn)
                                {
                                    tb.Foreground = System.Windows.Media.Brushes.White;
                                    parentIsPrimaryColoredBtn = true;
                                    break;
                                }
                                else
                                {
                                    // Text inside a plain button gets dark text to match the
                                    // #E2E8F0 fill given to such buttons above. The walk stops at
                                    // the nearest Button either way.
                                    tb.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#0F172A")!;
                                    parentIsPrimaryColoredBtn = true;
                                    break;
                                }
                            }
                            else if (ancestor is System.Windows.Controls.Border parentBorder)
                            {
                                // A Border with an accent fill stops the walk and leaves the text
                                // colour unchanged. This list differs in a few entries from the
                                // button list.
                                if (parentBorder.Background is System.Windows.Media.SolidColorBrush pBgBrush)
                                {
                                    var pColorStr = pBgBrush.Color.ToString().ToUpperInvariant();
                                    if (pColorStr.Contains("2563EB") || pColorStr.Contains("10894B") || pColorStr.Contains("10B981") || pColorStr.Contains("059669") ||
                                        pColorStr.Contains("D97706") || pColorStr.Contains("EA580C") || pColorStr.Contains("EF4444") || pColorStr.Contains("DC2626") ||
                                        pColorStr.Contains("3B82F6") || pColorStr.Contains("6366F1") || pColorStr.Contains("7C3AED") || pColorStr.Contains("8B5CF6") ||
                                        pColorStr.Contains("D946EF") || pColorStr.Contains("E11D48") || pColorStr.Contains("0D9488") || pColorStr.Contains("0284C7") ||
                                        pColorStr.Contains("F97316") || pColorStr.Contains("EAB308"))
                                    {
                                        parentIsPrimaryColoredBtn = true;
                                        break;
                                    }
                                }
                            }
                            // Non-Button, non-matching ancestors are passed through; the walk ends
                            // when Parent is not a FrameworkElement or is null.
                            ancestor = ancestor.Parent as System.Windows.FrameworkElement;
                        }

                        // Maps dark-theme text colours to light-theme ones by family. For example,
                        // #FF94A3B8 (muted grey) becomes #334155, and #FF38BDF8 becomes #0284C7.
                        if (!parentIsPrimaryColoredBtn)
                        {
                            if (colorStr == "#FFFFFFFF" || colorStr.Contains("FFFFFF") || colorStr.Contains("F8FAFC") ||
                                colorStr.Contains("F1F5F9") || colorStr.Contains("E2E8F0") || colorStr.Contains("CBD5E1") ||
                                colorStr.Contains("D1D5DB") || colorStr.Contains("E0E7FF") || colorStr.Contains("E5E7EB") ||
                                colorStr.Contains("9CA3AF") || colorStr.Contains("A1A1AA"))
                                tb.Foreground = lightTextBrush;
                            else if (colorStr.Contains("94A3B8") || colorStr.Contains("64748B") || colorStr.Contains("6B7280"))
                                tb.Foreground = lightMutedTextBrush;
                            else if (colorStr.Contains("38BDF8") || colorStr.Contains("60A5FA") || colorStr.Contains("93C5FD") ||
                                     colorStr.Contains("67E8F9") || colorStr.Contains("7DD3FC") || colorStr.Contains("BAE6FD"))
                                tb.Foreground = lightPrimaryTextBrush;
                            else if (colorStr.Contains("FDE047") || colorStr.Contains("FCD34D") || colorStr.Contains("FEF08A") || colorStr.Contains("FBBF24"))
                                tb.Foreground = lightAmberTextBrush;
                            else if (colorStr.Contains("86EFAC") || colorStr.Contains("A7F3D0") || colorStr.Contains("6EE7B7"))
                                tb.Foreground = lightEmeraldTextBrush;
                        }
                    }
                    else
                    {
                        // In dark mode, any Button ancestor gives white text, with no
                        // accent-colour check. No Border check is made.
                        var ancestor = tb.Parent as System.Windows.FrameworkElement;
                        bool parentIsPrimaryColoredBtn = false;
                        while (ancestor != null)
                        {
                            if (ancestor is System.Windows.Controls.Button parentBtn)
                            {
                                tb.Foreground = System.Windows.Media.Brushes.White;
                                parentIsPrimaryColoredBtn = true;
                                break;
                            }
                            ancestor = ancestor.Parent as System.Windows.FrameworkElement;
                        }

                        if (!parentIsPrimaryColoredBtn)
                        {
                            // Reverse mapping for dark mode: dark text becomes #F8FAFC, slate
                            // #475569 becomes #94A3B8, and deep blues become #38BDF8.
                            if (colorStr.Contains("0F172A") || colorStr.Contains("1E293B") || colorStr.Contains("172033"))
                                tb.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#F8FAFC")!;
                            else if (colorStr.Contains("475569"))
                                tb.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#94A3B8")!;
                            else if (colorStr.Contains("0284C7") || colorStr.Contains("1E40AF") || colorStr.Contains("0369A1"))
                                tb.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString("#38BDF8")!;
                        }
                    }
                }
            }

            // The logical tree is walked, not the visual tree, so parts created by control
            // templates are not reached. Parents are handled before children, which the TextBlock
            // ancestor checks rely on.
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(element))
            {
                // GetChildren can yield plain content such as strings; those are skipped.
                if (child is System.Windows.DependencyObject dependencyObject)
                {
                    ApplyThemeToLogicalTree(dependencyObject, isLightMode);
                }
            }
        }
        #endregion

        #region Persistence JSON local pour les crédits
        /// <summary>
        /// Resolved on every access, under the machine-wide common application data folder rather
        /// than the user profile.
        /// </summary>
        private static string CreditStorageFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cylafen", "data", "credit_dossiers.json");

        /// <summary>
        /// Writes the whole _creditSales list over the file. A null list writes nothing. Errors are
        /// shown to the user and not rethrown, so callers continue as if the save succeeded.
        /// </summary>
        private void SaveCreditSales()
        {
            try
            {
                if (_creditSales == null) return;

                // Creates the folder chain on first save; File.WriteAllText would fail if the
                // folder were missing.
                var dir = Path.GetDirectoryName(CreditStorageFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Default serializer options keep C# property names. LoadCreditSales also uses
                // defaults, so names round-trip as written.
                var json = JsonSerializer.Serialize(_creditSales, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CreditStorageFilePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Erreur d'écriture disque : l'utilisateur est prévenu
                MessageBox.Show($"Impossible d'enregistrer les crédits : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Replaces _creditSales with the file contents when the file parses to a non-null list.
        /// Otherwise it may seed sample data, as described below.
        /// </summary>
        private void LoadCreditSales()
        {
            try
            {
                if (File.Exists(CreditStorageFilePath))
                {
                    string json = File.ReadAllText(CreditStorageFilePath, Encoding.UTF8);
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to the seeding check.
                    var loaded = JsonSerializer.Deserialize<List<CreditSaleEntry>>(json);
                    // An empty array in the file is kept as an empty list.
                    if (loaded != null)
                    {
                        _creditSales = loaded;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fichier JSON illisible ou corrompu : le fichier existant n'est pas remplacé
                MessageBox.Show($"Impossible de lire les crédits : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                // _creditSales keeps whatever it held before the failed read.
                return;
            }

            // This point is reached on a missing file or one holding null. If the list is already
            // filled from earlier, it is kept and nothing is written.
            if (_creditSales == null || !_creditSales.Any())
            {
                // Three sample entries: one partly paid, one unpaid and one fully paid. Their due
                // dates are 25 to 29 days from now. The immediate save means later loads read them
                // back from the file rather than regenerating them.
                _creditSales = new List<CreditSaleEntry>
                {
                    new CreditSaleEntry { Id = Guid.NewGuid(), CustomerName = "Société Alpha Distribution", DocumentNumber = "CR-2026-001", DueDate = DateTime.Now.AddDays(25), TotalAmount = 450.000m, AmountPaid = 150.000m, Details = "Facture #F-1049" },
                    new CreditSaleEntry { Id = Guid.NewGuid(), CustomerName = "Hôtel Les Palmiers", DocumentNumber = "CR-2026-002", DueDate = DateTime.Now.AddDays(28), TotalAmount = 1250.000m, AmountPaid = 0.000m, Details = "Livraison buffet séminaire" },
                    new CreditSaleEntry { Id = Guid.NewGuid(), CustomerName = "Restaurant Le Gourmet", DocumentNumber = "CR-2026-003", DueDate = DateTime.Now.AddDays(29), TotalAmount = 320.000m, AmountPaid = 320.000m, Details = "Règlement par chèque" }
                };
                SaveCreditSales();
            }
        }
        #endregion

        #region Modal Crédit Controller Methods
        /// <summary>
        /// Prepares the credit modal each time it is shown. Each control is null-checked. The empty
        /// catch means a failure, for example in the customer service, stops the remaining steps,
        /// including the final calculation, without any message.
        /// </summary>
        private void InitModalCreditForm()
        {
            try
            {
                if (TxtModalCreditTotal != null)
                {
                    // N3 formats with the current culture, so 1250 shows as 1,250.000 DT under an
                    // English culture.
                    TxtModalCreditTotal.Text = $"{_modalTotalToPay:N3} DT";
                }

                if (TxtModalCreditAcompte != null)
                {
                    // Only a blank down payment is reset to 0.000; a value typed on an earlier
                    // opening is kept.
                    if (string.IsNullOrWhiteSpace(TxtModalCreditAcompte.Text) || TxtModalCreditAcompte.Text == "0.000")
                    {
                        TxtModalCreditAcompte.Text = "0.000";
                    }
                }

                if (DpModalCreditDueDate != null)
                {
                    if (DpModalCreditDueDate.SelectedDate == null)
                    {
                        // The 30-day default is applied only when no date is chosen, so an earlier
                        // pick survives reopening.
                        DpModalCreditDueDate.SelectedDate = DateTime.Now.AddDays(30);
                    }
                }

                // Chargement des clients depuis le service clients
                if (CmbModalCreditCustomer != null)
                {
                    // A null service or null result gives an empty list, so the combo still holds
                    // the walk-in entry.
                    var allCustomers = _customerService?.GetCustomers(null, false)?.ToList() ?? new List<BravoLia.Core.Models.Customer>();
                    var customers = new List<CustomerLookupItem>();
                    
                    // The walk-in entry has Guid.Empty and no Customer object.
                    // UpdateModalCreditCalculations then falls back to _posSelectedCustomer's
                    // debt.
                    customers.Add(new CustomerLookupItem
                    {
                        Id = Guid.Empty,
                        Name = "Client Passager",
                        Code = "CLT-000",
                        Phone = "",
                        CurrentDebt = 0,
                        DisplayName = "Client Passager (Comptoir)"
                    });

                    foreach (var c in allCustomers)
                    {
                        customers.Add(new CustomerLookupItem
                        {
                            Id = c.Id,
                            Name = c.Name,
                            Code = c.Code,
                            Phone = c.Phone,
                            CurrentDebt = c.DebtBalance,
                            Customer = c,
                            DisplayName = $"{c.Name} ({c.Code}) - Tel: {c.Phone}"
                        });
                    }

                    // Items must be set before a selection can be made below.
                    CmbModalCreditCustomer.ItemsSource = customers;
                    
                    // Présélectionner le client sélectionné dans la vente caissier actuelle
                    if (_posSelectedCustomer != null)
                    {
                        // The current till customer is matched by Id. When it is not in the list,
                        // for example because the service returned nothing, index 0 (the walk-in
                        // entry) is selected.
                        var preSelected = customers.FirstOrDefault(x => x.Id == _posSelectedCustomer.Id);
                        if (preSelected != null)
                        {
                            CmbModalCreditCustomer.SelectedItem = preSelected;
                        }
                        else
                        {
                            CmbModalCreditCustomer.SelectedIndex = 0;
                        }
                    }
                    else
                    {
                        CmbModalCreditCustomer.SelectedIndex = 0;
                    }
                }

                // Runs last so the figures reflect the total, down payment and customer selection
                // set above.
                UpdateModalCreditCalculations();
            }
            catch
            {
                // Ignorer silencieusement
            }
        }

        /// <summary>
        /// Derives the remaining amount and the customer's projected debt from _modalTotalToPay and
        /// the down-payment text, and shows them. Exceptions are swallowed, leaving the previous
        /// texts in place.
        /// </summary>
        private void UpdateModalCreditCalculations()
        {
            try
            {
                decimal acompte = 0;
                
                // A comma becomes a dot and the DT suffix is removed before parsing with the
                // invariant culture. For example, 150,5 DT is parsed as 150.5. Unparsable text
                // makes TryParse output 0, so the full total counts as remaining.
                decimal.TryParse(TxtModalCreditAcompte?.Text?.Replace(',', '.').Replace("DT", "").Trim(),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out acompte);
                
                // Clamped at zero: a down payment above the total gives 0.000 remaining, never a
                // negative amount.
                decimal remaining = Math.Max(0, _modalTotalToPay - acompte);
                if (TxtModalCreditRemaining != null)
                {
                    TxtModalCreditRemaining.Text = $"{remaining:N3} DT";
                }

                decimal currentBalance = 0;
                // A selected registered customer supplies the current debt. The walk-in entry has
                // no Customer, so the till customer's debt is used when one is set, and 0
                // otherwise.
                if (CmbModalCreditCustomer?.SelectedItem is CustomerLookupItem item && item.Customer != null)
                {
                    currentBalance = item.Customer.DebtBalance;
                }
                else if (_posSelectedCustomer != null)
                {
                    currentBalance = _posSelectedCustomer.DebtBalance;
                }

                if (TxtModalCreditCustCurrentDebt != null)
                {
                    TxtModalCreditCustCurrentDebt.Text = $"{currentBalance:N3} DT";
                }
                
                if (TxtModalCreditCustNewDebt != null)
                {
                    // Projected debt is current debt plus remaining. For example, 200.000 debt
                    // with 450.000 total and 150.500 paid gives 200 + 299.5 = 499.500 DT.
                    TxtModalCreditCustNewDebt.Text = $"{currentBalance + remaining:N3} DT";
                }
            }
            catch
            {
            }
        }
        #endregion

        private void TxtModalCreditAcompte_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Figures are recomputed before the receipt preview is refreshed.
            UpdateModalCreditCalculations();
            UpdateModalReceiptPreview();
        }

        private void CmbModalCreditCustomer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A customer change recomputes the debt figures only; the receipt preview is not
            // refreshed here.
            UpdateModalCreditCalculations();
        }
    }
}
