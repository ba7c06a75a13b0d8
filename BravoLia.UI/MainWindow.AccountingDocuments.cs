/*
 * Builds one merged, newest-first list of documents for the central accounting view. It pulls
 * invoices, delivery notes, stock-out notes, quotes, sales orders and credit notes from the
 * commercial service, and purchase invoices, receipts, orders and supplier returns from the
 * purchase service. It also pulls missions from the fleet service. Each record becomes a
 * CentralAccountingDocumentItem with a flow direction, type and origin labels, badge colours, a
 * third-party name and the source object kept in OriginalEntity. The merged list replaces
 * _allCentralAccountingDocuments, and only then does ApplyCentralDocumentFilters run, so filtering
 * always works on the freshly built list.
 */
using BravoLia.Application;
using BravoLia.Application.Fleet;
using BravoLia.Backup;
using BravoLia.Core.Constants;
using BravoLia.Core.Models;
using BravoLia.Licensing;
using BravoLia.Persistence.Repositories;
using BravoLia.Printing;
using BravoLia.Security;
using BravoLia.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the full document list from scratch on each call, so nothing from a previous
    /// refresh survives. A null service skips all of its sources, and the view then shows only what
    /// the other services returned.
    /// </summary>
    private void RefreshAccountingDocuments()
    {
        // Outer guard: if sorting or filtering throws, the error is swallowed and the view keeps
        // whatever state it reached, with no message shown.
        try
        {
            // Shared accumulator for every source. Its insertion order matters later, because it
            // decides the order of documents that share a date after sorting.
            var items = new List<CentralAccountingDocumentItem>();

            // 1. Factures de Vente (Commercial)
            if (_commercialService != null)
            {
                // Each source has its own try so one failing query does not block the rest. If a
                // source throws partway through its loop, the items it already added stay in the
                // list.
                try
                {
                    // Commercial and purchase queries are scoped by _storeId. The fleet query
                    // further down is scoped by _tenantId instead.
                    var invoices = _commercialService.GetInvoices(_storeId);
                    // A null result is treated like an empty one, so it adds nothing.
                    if (invoices != null)
                    {
                        foreach (var inv in invoices)
                        {
                            // A null or blank customer shows as "Client Passager". The status text
                            // falls back to "VALIDE", but the badge colour is tested against the
                            // raw status. "PAYEE" or "PAYÉE" gives green, "ANNULEE" or "ANNULÉE"
                            // gives red, and anything else, including null, gives blue. For
                            // example, a null status displays "VALIDE" on a blue badge.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = inv.Id,
                                FlowDirection = "VENTE",
                                DocumentType = "FACTURE",
                                DocumentTypeLabel = "Facture Vente",
                                DocumentTypeBadgeBg = "#2563EB",
                                DocumentNumber = inv.DocumentNumber,
                                DocumentDate = inv.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(inv.CustomerName) ? inv.CustomerName! : "Client Passager",
                                ThirdPartyRole = "Client",
                                OriginModule = "Ventes",
                                OriginBadgeBg = "#1E293B",
                                AmountTtc = inv.TotalAmount,
                                Status = inv.Status ?? "VALIDE",
                                StatusBadgeBg = (inv.Status == "PAYEE" || inv.Status == "PAYÉE") ? "#059669" : (inv.Status == "ANNULEE" || inv.Status == "ANNULÉE") ? "#DC2626" : "#2563EB",
                                Notes = inv.Notes,
                                OriginalEntity = inv
                            });
                        }
                    }
                }
                catch { }

                // Bons de Livraison (BL)
                try
                {
                    // Delivery notes are classed as LOGISTIQUE rather than VENTE, so a flow filter
                    // on sales will not include them.
                    var notes = _commercialService.GetDeliveryNotes(_storeId);
                    if (notes != null)
                    {
                        foreach (var don in notes)
                        {
                            // The status badge colour here is fixed whatever the status value is.
                            // Only the label text follows the note's status.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = don.Id,
                                FlowDirection = "LOGISTIQUE",
                                DocumentType = "BL",
                                DocumentTypeLabel = "Bon Livraison (BL)",
                                DocumentTypeBadgeBg = "#059669",
                                DocumentNumber = don.DocumentNumber,
                                DocumentDate = don.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(don.CustomerName) ? don.CustomerName! : "Client",
                                ThirdPartyRole = "Client",
                                OriginModule = "Livraisons",
                                OriginBadgeBg = "#064E3B",
                                AmountTtc = don.TotalAmount,
                                Status = don.Status ?? "VALIDE",
                                StatusBadgeBg = "#10B981",
                                Notes = don.Notes,
                                OriginalEntity = don
                            });
                        }
                    }
                }
                catch { }
            }

            // 2. Bons de Sortie (BS) Stock
            if (_commercialService != null)
            {
                // This is a second block guarded by the same _commercialService check. When that
                // service is null, both commercial blocks are skipped together.
                try
                {
                    // These stock-out notes carry optional period dates, which are copied into the
                    // item's period fields as they are.
                    var outNotes = _commercialService.GetStockOutNotes(_storeId);
                    if (outNotes != null)
                    {
                        foreach (var bs in outNotes)
                        {
                            // The third party falls back in order: beneficiary, then reason, then
                            // "Interne / Flotte". The amount is the note's TotalCostPmp, not a
                            // sale total. The status is always "VALIDE", whatever the entity
                            // holds.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = bs.Id,
                                FlowDirection = "LOGISTIQUE",
                                DocumentType = "BS",
                                DocumentTypeLabel = "Bon Sortie (BS)",
                                DocumentTypeBadgeBg = "#D97706",
                                DocumentNumber = bs.DocumentNumber,
                                DocumentDate = bs.CreatedAt,
                                PeriodStartDate = bs.StartDate ?? null,
                                PeriodEndDate = bs.EndDate ?? null,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(bs.Beneficiary) ? bs.Beneficiary! : (!string.IsNullOrWhiteSpace(bs.Reason) ? bs.Reason! : "Interne / Flotte"),
                                ThirdPartyRole = "Bénéficiaire",
                                OriginModule = "Stock",
                                OriginBadgeBg = "#78350F",
                                AmountTtc = bs.TotalCostPmp,
                                Status = "VALIDE",
                                StatusBadgeBg = "#F59E0B",
                                Notes = bs.Notes,
                                OriginalEntity = bs
                            });
                        }
                    }
                }
                catch { }

                // Bons de Commande Clients (DCC) & Devis (DEV)
                try
                {
                    // Quotes come from the same commercial service and share the VENTE direction
                    // with invoices. They are told apart by the DEVIS document type.
                    var quotes = _commercialService.GetQuotes(_storeId);
                    if (quotes != null)
                    {
                        foreach (var q in quotes)
                        {
                            // Unlike invoices, a missing customer here falls back to plain
                            // "Client". The status badge uses one fixed violet shade for every
                            // status.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = q.Id,
                                FlowDirection = "VENTE",
                                DocumentType = "DEVIS",
                                DocumentTypeLabel = "Devis Client",
                                DocumentTypeBadgeBg = "#7C3AED",
                                DocumentNumber = q.DocumentNumber,
                                DocumentDate = q.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(q.CustomerName) ? q.CustomerName! : "Client",
                                ThirdPartyRole = "Client",
                                OriginModule = "Commercial",
                                OriginBadgeBg = "#4C1D95",
                                AmountTtc = q.TotalAmount,
                                Status = q.Status ?? "VALIDE",
                                StatusBadgeBg = "#8B5CF6",
                                Notes = q.Notes,
                                OriginalEntity = q
                            });
                        }
                    }
                }
                catch { }

                // Sales orders have their own try, so a failing quote query does not stop orders
                // from loading, and the reverse also holds.
                try
                {
                    var salesOrders = _commercialService.GetSalesOrders(_storeId);
                    if (salesOrders != null)
                    {
                        foreach (var so in salesOrders)
                        {
                            // Mapped as type COMMANDE under the VENTE flow. The status falls back
                            // to "VALIDE" and the badge colour is fixed.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = so.Id,
                                FlowDirection = "VENTE",
                                DocumentType = "COMMANDE",
                                DocumentTypeLabel = "Bon Commande",
                                DocumentTypeBadgeBg = "#0284C7",
                                DocumentNumber = so.DocumentNumber,
                                DocumentDate = so.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(so.CustomerName) ? so.CustomerName! : "Client",
                                ThirdPartyRole = "Client",
                                OriginModule = "Commercial",
                                OriginBadgeBg = "#0C4A6E",
                                AmountTtc = so.TotalAmount,
                                Status = so.Status ?? "VALIDE",
                                StatusBadgeBg = "#38BDF8",
                                Notes = so.Notes,
                                OriginalEntity = so
                            });
                        }
                    }
                }
                catch { }

                // Factures d'Avoir Clients (AVO)
                try
                {
                    // Credit notes are listed under the "Comptabilité" origin even though they are
                    // fetched from the commercial service.
                    var creditNotes = _commercialService.GetCreditNotes(_storeId);
                    if (creditNotes != null)
                    {
                        foreach (var cn in creditNotes)
                        {
                            // The notes column shows the credit note's reason, or "Facture
                            // d'Avoir" when the reason is null. The entity's own notes are not
                            // used here.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = cn.Id,
                                FlowDirection = "VENTE",
                                DocumentType = "AVOIR",
                                DocumentTypeLabel = "Avoir Client",
                                DocumentTypeBadgeBg = "#DC2626",
                                DocumentNumber = cn.DocumentNumber,
                                DocumentDate = cn.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(cn.CustomerName) ? cn.CustomerName! : "Client",
                                ThirdPartyRole = "Client",
                                OriginModule = "Comptabilité",
                                OriginBadgeBg = "#7F1D1D",
                                AmountTtc = cn.TotalAmount,
                                Status = cn.Status ?? "VALIDE",
                                StatusBadgeBg = "#EF4444",
                                Notes = cn.Reason ?? "Facture d'Avoir",
                                OriginalEntity = cn
                            });
                        }
                    }
                }
                catch { }
            }

            // 3. Documents Achat (FA, BC, BR, RA, RET)
            if (_purchaseService != null)
            {
                // Factures d'Achat (FA)
                try
                {
                    // The purchase block mirrors the commercial one: each purchase document kind
                    // is queried by _storeId inside its own try.
                    var pis = _purchaseService.GetPurchaseInvoices(_storeId);
                    if (pis != null)
                    {
                        foreach (var pi in pis)
                        {
                            // Uses the same paid/cancelled colour rule as sales invoices, but the
                            // default badge is amber instead of blue. A missing supplier name
                            // shows as "Fournisseur".
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = pi.Id,
                                FlowDirection = "ACHAT",
                                DocumentType = "FACTURE_ACHAT",
                                DocumentTypeLabel = "Facture Achat",
                                DocumentTypeBadgeBg = "#D97706",
                                DocumentNumber = pi.DocumentNumber,
                                DocumentDate = pi.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(pi.SupplierName) ? pi.SupplierName! : "Fournisseur",
                                ThirdPartyRole = "Fournisseur",
                                OriginModule = "Achats",
                                OriginBadgeBg = "#78350F",
                                AmountTtc = pi.TotalAmount,
                                Status = pi.Status ?? "VALIDE",
                                StatusBadgeBg = (pi.Status == "PAYEE" || pi.Status == "PAYÉE") ? "#059669" : (pi.Status == "ANNULEE" || pi.Status == "ANNULÉE") ? "#DC2626" : "#D97706",
                                Notes = pi.Notes,
                                OriginalEntity = pi
                            });
                        }
                    }
                }
                catch { }

                // Bons de Réception (BR)
                try
                {
                    // Receipts are classed under the ACHAT flow with type BR. Sales-side delivery
                    // notes, by contrast, are LOGISTIQUE with type BL.
                    var prs = _purchaseService.GetPurchaseReceipts(_storeId);
                    if (prs != null)
                    {
                        foreach (var pr in prs)
                        {
                            // The badge colour is fixed and the status falls back to "VALIDE" when
                            // it is null.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = pr.Id,
                                FlowDirection = "ACHAT",
                                DocumentType = "BR",
                                DocumentTypeLabel = "Bon Réception (BR)",
                                DocumentTypeBadgeBg = "#0D9488",
                                DocumentNumber = pr.DocumentNumber,
                                DocumentDate = pr.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(pr.SupplierName) ? pr.SupplierName! : "Fournisseur",
                                ThirdPartyRole = "Fournisseur",
                                OriginModule = "Achats",
                                OriginBadgeBg = "#115E59",
                                AmountTtc = pr.TotalAmount,
                                Status = pr.Status ?? "VALIDE",
                                StatusBadgeBg = "#14B8A6",
                                Notes = pr.Notes,
                                OriginalEntity = pr
                            });
                        }
                    }
                }
                catch { }

                // Bons de Commande Fournisseurs (DCF)
                try
                {
                    // Supplier orders use the COMMANDE_ACHAT type so they stay separate from the
                    // sales orders typed COMMANDE.
                    var pos = _purchaseService.GetPurchaseOrders(_storeId);
                    if (pos != null)
                    {
                        foreach (var po in pos)
                        {
                            // The mapping follows the other purchase documents: supplier name with
                            // a fallback, the total amount, and the status with a "VALIDE"
                            // default.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = po.Id,
                                FlowDirection = "ACHAT",
                                DocumentType = "COMMANDE_ACHAT",
                                DocumentTypeLabel = "Cde Fournisseur",
                                DocumentTypeBadgeBg = "#B45309",
                                DocumentNumber = po.DocumentNumber,
                                DocumentDate = po.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(po.SupplierName) ? po.SupplierName! : "Fournisseur",
                                ThirdPartyRole = "Fournisseur",
                                OriginModule = "Achats",
                                OriginBadgeBg = "#78350F",
                                AmountTtc = po.TotalAmount,
                                Status = po.Status ?? "VALIDE",
                                StatusBadgeBg = "#F59E0B",
                                Notes = po.Notes,
                                OriginalEntity = po
                            });
                        }
                    }
                }
                catch { }

                // Retours Fournisseurs (RET)
                try
                {
                    // Supplier returns contribute their refunded total rather than an invoice
                    // total.
                    var srs = _purchaseService.GetSupplierReturns(_storeId);
                    if (srs != null)
                    {
                        foreach (var sr in srs)
                        {
                            // The status is always "VALIDE". The notes show the return reason, or
                            // a fixed description when the reason is null.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = sr.Id,
                                FlowDirection = "ACHAT",
                                DocumentType = "RETOUR_FOURNISSEUR",
                                DocumentTypeLabel = "Retour Fournisseur",
                                DocumentTypeBadgeBg = "#E11D48",
                                DocumentNumber = sr.DocumentNumber,
                                DocumentDate = sr.CreatedAt,
                                ThirdPartyName = !string.IsNullOrWhiteSpace(sr.SupplierName) ? sr.SupplierName! : "Fournisseur",
                                ThirdPartyRole = "Fournisseur",
                                OriginModule = "Achats",
                                OriginBadgeBg = "#881337",
                                AmountTtc = sr.TotalRefunded,
                                Status = "VALIDE",
                                StatusBadgeBg = "#F43F5E",
                                Notes = sr.Reason ?? "Retour marchandise fournisseur",
                                OriginalEntity = sr
                            });
                        }
                    }
                }
                catch { }
            }

            // 4. Ordres de Mission - Flotte (BL, BS)
            if (_fleetServiceInstance != null)
            {
                // Missions are turned into logistics documents so they sit alongside the stock and
                // delivery paperwork.
                try
                {
                    // This is the only query scoped by _tenantId instead of _storeId.
                    var missions = _fleetServiceInstance.GetMissions(_tenantId);
                    if (missions != null)
                    {
                        foreach (var m in missions)
                        {
                            // Only the category "NON_PROGRAMMEE" maps to BS. Every other value,
                            // including null, maps to BL, and this choice sets the type, label and
                            // badge colour together.
                            var isBS = m.MissionCategory == "NON_PROGRAMMEE";
                            var typeLabel = isBS ? "Mission (BS)" : "Mission (BL)";
                            var typeColor = isBS ? "#EA580C" : "#16A34A";
                            // Produces an empty string when there is no linked document number, so
                            // the name below gets nothing extra appended. With a linked type
                            // "FACTURE" and number "F-12", it yields "[FACTURE: F-12]".
                            var linkedDocInfo = string.IsNullOrWhiteSpace(m.LinkedDocumentNumber) ? "" : $"[{m.LinkedDocumentType}: {m.LinkedDocumentNumber}]";

                            // The document date and period start are both the scheduled departure.
                            // A missing scheduled return makes the period end equal to the
                            // departure, giving a one-point period. Trim removes the trailing
                            // space left when linkedDocInfo is empty. For example, a null driver
                            // and a vehicle "AB-123" gives "Chauffeur (AB-123)". The status is the
                            // text form of m.Status.
                            items.Add(new CentralAccountingDocumentItem
                            {
                                Id = m.Id,
                                FlowDirection = "LOGISTIQUE",
                                DocumentType = isBS ? "BS" : "BL",
                                DocumentTypeLabel = typeLabel,
                                DocumentTypeBadgeBg = typeColor,
                                DocumentNumber = m.MissionNumber,
                                DocumentDate = m.ScheduledDeparture,
                                PeriodStartDate = m.ScheduledDeparture,
                                PeriodEndDate = m.ScheduledReturn ?? m.ScheduledDeparture,
                                ThirdPartyName = $"{m.DriverName ?? "Chauffeur"} ({m.VehicleRegistration ?? "Véhicule"}) {linkedDocInfo}".Trim(),
                                ThirdPartyRole = "Chauffeur / Flotte",
                                OriginModule = "Gestion de Flotte",
                                OriginBadgeBg = "#1F2937",
                                AmountTtc = m.TransportRevenue,
                                Status = m.Status.ToString(),
                                StatusBadgeBg = "#10B981",
                                Notes = $"Destination: {m.Destination} | Période: {m.DisplayPeriod}",
                                OriginalEntity = m
                            });
                        }
                    }
                }
                catch { }
            }

            // LINQ OrderByDescending is a stable sort, so documents with equal dates keep the
            // insertion order above. For example, an invoice and a delivery note created at the
            // same instant list the invoice first.
            _allCentralAccountingDocuments = items.OrderByDescending(d => d.DocumentDate).ToList();
            // Filtering runs only after the field holds the new list. If this call throws, the
            // outer catch swallows the error, but the field has already been replaced.
            ApplyCentralDocumentFilters();
        }
        catch (Exception)
        {
        }
    }
}
