using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using BravoLia.Core.Models;
using BravoLia.Printing;

namespace BravoLia.UI;

public partial class DocumentPreviewWindow : Window
{
    private readonly UnifiedDocument _doc;
    private readonly string _htmlContent;
    /// <summary>
    /// Null until a constructor writes the temp file; stays null or empty when File.WriteAllText or
    /// Path.Combine throws, which is why OnClosed checks before deleting.
    /// </summary>
    private string _tempHtmlPath = null!;

    /// <summary>
    /// Constructor supporting synthesized HTML reports.
    /// </summary>
    public DocumentPreviewWindow(string htmlContent, string title, string status = "OFFICIEL", string docNumber = "")
    {
        InitializeComponent();
        _doc = new UnifiedDocument
        {
            DocumentTitle = title,
            DocumentNumber = string.IsNullOrEmpty(docNumber) ? DateTime.Now.ToString("yyyyMMdd-HHmm") : docNumber,
            DocumentType = "RAPPORT",
            Status = status
        };
        _htmlContent = htmlContent;

        TxtDocHeaderTitle.Text = title + " : " + _doc.DocumentNumber;
        TxtDocStatus.Text = status;

        try
        {
            // Write to local temp file and navigate to bypass WebBrowser.NavigateToString string length limits
            _tempHtmlPath = Path.Combine(Path.GetTempPath(), $"report_{_doc.DocumentNumber}_{Guid.NewGuid()}.html");
            // UTF8Encoding(true) writes a byte order mark so the embedded browser reads accented
            // French text as UTF-8 when it loads the file.
            File.WriteAllText(_tempHtmlPath, _htmlContent, new UTF8Encoding(true));
            DocWebBrowser.Navigate(_tempHtmlPath);
        }
        catch
        {
            // Fallback when the temp file cannot be written; the page then renders from memory and
            // OnClosed has no file to delete.
            DocWebBrowser.NavigateToString(_htmlContent);
        }
    }

    public DocumentPreviewWindow(UnifiedDocument doc)
    {
        InitializeComponent();
        _doc = doc;
        // The HTML is built once here and reused by both the preview and the export, so export
        // always saves what was built at open time, not a re-render.
        _htmlContent = A4DocumentBuilder.BuildHtml(doc, null);

        TxtDocHeaderTitle.Text = doc.DocumentTitle + " : " + doc.DocumentNumber;
        TxtDocStatus.Text = doc.Status;

        // Render linked documents trace
        if (doc.LinkedDocuments != null && doc.LinkedDocuments.Count > 0)
        {
            PanelLinkedDocs.Children.Add(new TextBlock
            {
                Text = "Lié à :",
                Foreground = Brushes.LightGray,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });

            foreach (var linked in doc.LinkedDocuments)
            {
                var btn = new Button
                {
                    Content = $"{linked.DocumentType} {linked.DocumentNumber}",
                    Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    Foreground = Brushes.LightBlue,
                    BorderBrush = Brushes.CornflowerBlue,
                    BorderThickness = new Thickness(1),
                    FontSize = 10,
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(2, 0, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The lambda captures the loop variable; in C# foreach each iteration has its own
                // variable, so each button shows its own linked document.
                btn.Click += (s, e) =>
                {
                    // The date is formatted dd/MM/yyyy regardless of the user's culture.
                    MessageBox.Show($"Document rattaché : {linked.DocumentType} N° {linked.DocumentNumber}\nStatut : {linked.Status}\nDate : {linked.Date:dd/MM/yyyy}", "Document Lié", MessageBoxButton.OK, MessageBoxImage.Information);
                };
                PanelLinkedDocs.Children.Add(btn);
            }
        }

        try
        {
            // Write to local temp file and navigate to bypass WebBrowser.NavigateToString string length limits
            _tempHtmlPath = Path.Combine(Path.GetTempPath(), $"doc_{doc.DocumentNumber}_{Guid.NewGuid()}.html");
            File.WriteAllText(_tempHtmlPath, _htmlContent, new UTF8Encoding(true));
            DocWebBrowser.Navigate(_tempHtmlPath);
        }
        catch
        {
            DocWebBrowser.NavigateToString(_htmlContent);
        }
    }

    private void BtnDirectPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 1. Use the loaded HTML document's own print() when available
            dynamic? htmlDocument = DocWebBrowser.Document;
            if (htmlDocument != null)
            {
                // Uses the page's own print so the HTML layout is printed rather than a screenshot
                // of the control.
                htmlDocument.parentWindow.print();
            }
            else
            {
                // 2. Fallback to system Print Dialog
                var printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    // PrintVisual prints the control as it appears on screen, so only the visible
                    // part of the page is output.
                    printDialog.PrintVisual(this.DocWebBrowser, _doc.DocumentTitle);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'impression : {ex.Message}", "Impression", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Exporter le document (Format Web / PDF)",
                FileName = $"{_doc.DocumentType}_{_doc.DocumentNumber.Replace("/", "-")}_{DateTime.Now:yyyyMMdd}.html",
                Filter = "Document HTML Imprimable (*.html)|*.html|Document PDF (*.pdf)|*.pdf"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // The content is always written as HTML with a byte order mark; a .pdf name is
                // saved with the .html extension so the file opens in the browser for PDF printing.
                var exportPath = string.Equals(Path.GetExtension(saveFileDialog.FileName), ".pdf", StringComparison.OrdinalIgnoreCase)
                    ? Path.ChangeExtension(saveFileDialog.FileName, ".html")
                    : saveFileDialog.FileName;
                File.WriteAllText(exportPath, _htmlContent, new System.Text.UTF8Encoding(true));
                
                var res = MessageBox.Show($"Document exporté avec succès :\n{exportPath}\n\nSouhaitez-vous l'ouvrir immédiatement dans votre navigateur pour l'imprimer en PDF ?", "Export Réussi", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (res == MessageBoxResult.Yes)
                {
                    // UseShellExecute must be true on .NET 8 to open a document file with its
                    // associated program; the default false would try to run the file as an
                    // executable.
                    var psi = new System.Diagnostics.ProcessStartInfo(exportPath) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'export : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The temp file is removed only after the window, and with it the browser that may hold
        // the file, has closed.
        base.OnClosed(e);
        if (!string.IsNullOrEmpty(_tempHtmlPath) && File.Exists(_tempHtmlPath))
        {
            // Deletion failures are ignored; a locked file is left in the temp folder rather than
            // interrupting closing.
            try { File.Delete(_tempHtmlPath); } catch { }
        }
    }
}

/// <summary>
/// Data model for a single item line displayed on the Kitchen Display System (KDS) card.
/// </summary>
public class KdsOrderItemDisplay
{
    /// <summary>Unique identifier string for the order line.</summary>
    public string Id { get; set; } = "";

    /// <summary>Name of the culinary item/menu to prepare.</summary>
    public string ProductName { get; set; } = "";

    /// <summary>Ordered quantity count.</summary>
    public decimal Quantity { get; set; } = 1m;

    /// <summary>Targeted destination preparation station code (e.g., CUISINE, BAR).</summary>
    public string StationCode { get; set; } = "CUISINE";

    /// <summary>Preparation status (PENDING, PREPARING, READY, SERVED).</summary>
    public string ItemStatus { get; set; } = "PENDING";

    /// <summary>Indicates if physical kitchen preparation is required.</summary>
    public bool RequiresPreparation { get; set; } = true;
}

/// <summary>
/// Data model for a customer order card displayed on the kitchen Kanban board.
/// </summary>
public class KdsOrderCard
{
    /// <summary>Internal database identifier of the order.</summary>
    public string OrderId { get; set; } = "";

    /// <summary>Formatted order number display.</summary>
    public string OrderNumber { get; set; } = "";

    /// <summary>Numeric sequential sequence number for display alignment.</summary>
    public int SequenceNumber { get; set; } = 1;

    /// <summary>Source origin (POS, WebApp, QR Code).</summary>
    public string OrderSource { get; set; } = "POS";

    /// <summary>Origin terminal/device code.</summary>
    public string TerminalCode { get; set; } = "POS-01";

    /// <summary>Customer name or assigned reference.</summary>
    public string CustomerName { get; set; } = "";

    /// <summary>Order type (SUR_PLACE, A_EMPORTER, LIVRAISON).</summary>
    public string OrderType { get; set; } = "SUR_PLACE";

    /// <summary>Current processing status (CONFIRMED, PREPARING, READY, SERVED).</summary>
    public string Status { get; set; } = "CONFIRMED";

    /// <summary>Timestamp when the order was placed (UTC).</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Elapsed time since creation (UTC) calculated on demand.</summary>
    public TimeSpan ElapsedTime => DateTime.UtcNow - CreatedAt;

    /// <summary>Formats the elapsed time as MM:ss for display (e.g., 04:32).</summary>
    public string ElapsedFormatted => $"{(int)ElapsedTime.TotalMinutes:D2}:{ElapsedTime.Seconds:D2}";

    /// <summary>Collection of preparation items assigned to this order card.</summary>
    public List<KdsOrderItemDisplay> Items { get; set; } = new();
}
