/*
 * Turns each kind of sales, purchase, stock and payment record into the single UnifiedDocument
 * shape, so one printing path can render any of them. Most From… methods fill the header in an
 * object initializer. They then append lines numbered from 1 in source order, add linked-document
 * entries and a tax summary where the record calls for them, set the signature captions, and
 * return the new document. The methods only read their inputs. The company block comes from the
 * optional argument or, when that is null, from one process-wide settings object, which
 * SetGlobalCompanySettings must replace before any conversion that should carry the new
 * identifiers.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Printing
{
    public static class DocumentConversionService
    {
        /// <summary>
        /// Process-wide company settings read by every conversion that gets no company argument. It
        /// starts as a freshly constructed settings object, so documents built before any setter
        /// call carry that object's defaults.
        /// </summary>
        private static CompanyDocumentSettings _currentCompany = new CompanyDocumentSettings();

        /// <summary>
        /// Assigne les identifiants légaux et fiscaux de l'entreprise courante à la volée.
        /// </summary>
        public static void SetGlobalCompanySettings(CompanyDocumentSettings company) {
            // A null argument is ignored and the previous settings stay in place. Documents
            // converted earlier keep what they were given, because each conversion reads this
            // field at call time.
            if (company != null) _currentCompany = company;
        }

        /// <summary>
        /// Returns the settings object held now, which is the same one conversions fall back to
        /// when no company is passed.
        /// </summary>
        public static CompanyDocumentSettings GetCurrentCompanySettings() => _currentCompany;

        /// <summary>
        /// Expression-bodied alias evaluated on each read, so it always gives the latest value set
        /// through SetGlobalCompanySettings rather than the value at startup.
        /// </summary>
        private static CompanyDocumentSettings _defaultCompany => _currentCompany;

        // 1. Conversion du Devis en Document Unifié
        public static UnifiedDocument FromQuote(Quote quote, CompanyDocumentSettings? company = null)
        {
            // Mixes quote values with fixed captions: customer type is always PROFESSIONNEL and
            // payment terms are fixed text. The notes default applies only when quote.Notes is
            // null, so an empty string prints as empty.
            var doc = new UnifiedDocument
            {
                DocumentType = "DEVIS",
                DocumentTitle = "DEVIS COMMERCIAL",
                DocumentNumber = quote.DocumentNumber,
                DocumentDate = quote.CreatedAt,
                ValidityDate = quote.ValidUntil,
                CommercialName = "Service Commercial",
                Status = quote.Status,
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = quote.CustomerId,
                    Name = quote.CustomerName,
                    CustomerType = "PROFESSIONNEL"
                },
                SubTotalHT = quote.SubTotal,
                DiscountTotal = quote.DiscountTotal,
                TaxTotal = quote.TaxTotal,
                TotalTTC = quote.TotalAmount,
                Notes = quote.Notes ?? "Proposition commerciale valable 30 jours.",
                PaymentTerms = "30 jours date d'émission"
            };

            // Numbering starts at 1 and follows the order of quote.Items. An empty item list gives
            // a document with no lines, while the header totals still come from the quote.
            int index = 1;
            foreach (var item in quote.Items)
            {
                // Reference is ART- followed by the first six characters of the product id's text,
                // upper-cased. TotalTTC treats TaxRate as a percentage: a line total of 200 at
                // rate 19 gives 200 × (1 + 19/100) = 238.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    DiscountAmount = item.DiscountAmount,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine * (1 + item.TaxRate / 100)
                });
            }

            // One summary row at rate 19, whatever the item rates are. Its base and amount are the
            // quote-level subtotal and tax total, not sums of the lines.
            doc.TaxSummaries.Add(new DocumentTaxSummary
            {
                TaxRate = 19,
                BaseHT = quote.SubTotal,
                TaxAmount = quote.TaxTotal
            });

            // Captions are written into the Signatures object the new document already holds.
            doc.Signatures.PreparedByTitle = "Établi par :";
            doc.Signatures.PreparedByName = "Service Commercial";
            doc.Signatures.ClientSignatureTitle = "Bon pour accord / Cachet & Signature Client :";

            return doc;
        }

        // 2. Conversion du Bon de Livraison en Document Unifié
        public static UnifiedDocument FromDeliveryNote(DeliveryNote bl, CompanyDocumentSettings? company = null)
        {
            // No discount total, payment terms or validity date are set here, so those fields keep
            // UnifiedDocument's initial values. DriverName feeds both the header and, with a
            // fallback, the signature.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_LIVRAISON",
                DocumentTitle = "BON DE LIVRAISON",
                DocumentNumber = bl.DocumentNumber,
                DocumentDate = bl.CreatedAt,
                Status = bl.Status,
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = bl.CustomerId,
                    Name = bl.CustomerName
                },
                DeliveryAddress = bl.DeliveryAddress,
                DriverName = bl.DriverName,
                SubTotalHT = bl.SubTotal,
                TaxTotal = bl.TaxTotal,
                TotalTTC = bl.TotalAmount,
                Notes = bl.Notes
            };

            // The source quote is linked only when the note carries its id. Only the id comes from
            // the record; number and status are fixed labels, and the date is the delivery note's
            // own creation date.
            if (bl.QuoteId.HasValue)
            {
                doc.LinkedDocuments.Add(new LinkedDocumentItem
                {
                    DocumentType = "DEVIS",
                    DocumentNumber = $"DEV-SOURCE",
                    DocumentId = bl.QuoteId.Value,
                    Status = "TRANSFORMÉ_BL",
                    Date = bl.CreatedAt
                });
            }

            // Delivery lines carry no discount, tax amount or TTC total; only the HT line total is
            // copied.
            int index = 1;
            foreach (var item in bl.Items)
            {
                // The item has a single quantity, so the ordered and delivered columns are both
                // filled from it.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    OrderedQuantity = item.Quantity, // Souvent identique au BL
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine
                });
            }

            doc.Signatures.PreparedByTitle = "Expédié / Chauffeur :";
            // The carrier label is used only when DriverName is null; an empty string is kept as
            // is, because ?? tests for null alone.
            doc.Signatures.PreparedByName = bl.DriverName ?? "Transporteur";
            doc.Signatures.ClientSignatureTitle = "Émargement & Réception Client :";

            return doc;
        }

        // 3. Conversion de la Facture en Document Unifié
        public static UnifiedDocument FromInvoice(Invoice inv, CompanyDocumentSettings? company = null)
        {
            // Copies the due date, customer tax number, stamp tax and paid amount, which the quote
            // and delivery-note conversions do not set. Payment terms are fixed text.
            var doc = new UnifiedDocument
            {
                DocumentType = "FACTURE",
                DocumentTitle = "FACTURE DE VENTE",
                DocumentNumber = inv.DocumentNumber,
                DocumentDate = inv.CreatedAt,
                DueDate = inv.DueDate,
                Status = inv.Status,
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = inv.CustomerId,
                    Name = inv.CustomerName,
                    TaxId = inv.CustomerTaxNumber
                },
                SubTotalHT = inv.SubTotal,
                DiscountTotal = inv.DiscountTotal,
                TaxTotal = inv.TaxTotal,
                StampTax = inv.StampTax,
                TotalTTC = inv.TotalAmount,
                PaidAmount = inv.PaidAmount,
                Notes = inv.Notes,
                PaymentTerms = "Paiement à échéance par Chèque ou Virement Bancaire"
            };

            // An invoice can link up to two sources, each added only when its id has a value. When
            // both are present, the quote entry comes first and the delivery note second.
            if (inv.QuoteId.HasValue)
            {
                doc.LinkedDocuments.Add(new LinkedDocumentItem
                {
                    DocumentType = "DEVIS",
                    DocumentNumber = "DEV-SOURCE",
                    DocumentId = inv.QuoteId.Value,
                    Status = "FACTURÉ"
                });
            }

            if (inv.DeliveryNoteId.HasValue)
            {
                doc.LinkedDocuments.Add(new LinkedDocumentItem
                {
                    DocumentType = "BON_LIVRAISON",
                    DocumentNumber = "BL-SOURCE",
                    DocumentId = inv.DeliveryNoteId.Value,
                    Status = "FACTURÉ"
                });
            }

            // Lines are numbered from 1 in the order of inv.Items.
            int index = 1;
            foreach (var item in inv.Items)
            {
                // Unlike quote lines, TTC adds the stored per-line tax amount instead of
                // recomputing it from the rate: a line total of 200 with TaxAmount 38 gives 238.
                // Any rounding already in TaxAmount therefore carries through unchanged.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    DiscountAmount = item.DiscountAmount,
                    TaxRate = item.TaxRate,
                    TaxAmount = item.TaxAmount,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine + item.TaxAmount
                });
            }

            // Rate fixed at 19, with the invoice-level subtotal as base and the invoice tax total
            // as amount.
            doc.TaxSummaries.Add(new DocumentTaxSummary
            {
                TaxRate = 19,
                BaseHT = inv.SubTotal,
                TaxAmount = inv.TaxTotal
            });

            // Signer captions name the accounting service rather than a person.
            doc.Signatures.PreparedByTitle = "La Direction :";
            doc.Signatures.PreparedByName = "Service Comptabilité";
            doc.Signatures.ClientSignatureTitle = "Cachet & Signature Client :";

            return doc;
        }

        // 4. Conversion d'une Facture d'Avoir en Document Unifié
        public static UnifiedDocument FromCreditNote(CreditNote cn, CompanyDocumentSettings? company = null)
        {
            // Reason falls back to a fixed return text when null. Notes are always generated from
            // RestockArticles and print OUI when true, NON when false.
            var doc = new UnifiedDocument
            {
                DocumentType = "FACTURE_AVOIR",
                DocumentTitle = "FACTURE D'AVOIR",
                DocumentNumber = cn.DocumentNumber,
                DocumentDate = cn.CreatedAt,
                Status = cn.Status,
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = cn.CustomerId,
                    Name = cn.CustomerName
                },
                Reason = cn.Reason ?? "Retour de marchandise / Avoir commercial",
                SubTotalHT = cn.SubTotal,
                TaxTotal = cn.TaxTotal,
                TotalTTC = cn.TotalAmount,
                Notes = $"Avoir rattaché. Articles réintégrés au stock : {(cn.RestockArticles ? "OUI" : "NON")}"
            };

            // The original invoice is linked by its id only when that id is known; number and
            // status are fixed labels.
            if (cn.OriginalInvoiceId.HasValue)
            {
                doc.LinkedDocuments.Add(new LinkedDocumentItem
                {
                    DocumentType = "FACTURE",
                    DocumentNumber = "FAC-ORIGINALE",
                    DocumentId = cn.OriginalInvoiceId.Value,
                    Status = "AVOIRISÉE"
                });
            }

            int index = 1;
            foreach (var item in cn.Items)
            {
                // Credit lines copy unit price, rate and HT total; no discount, tax amount or TTC
                // is set per line.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine
                });
            }

            // Same fixed-rate summary as quotes and invoices, built from the credit note's own
            // subtotal and tax total.
            doc.TaxSummaries.Add(new DocumentTaxSummary
            {
                TaxRate = 19,
                BaseHT = cn.SubTotal,
                TaxAmount = cn.TaxTotal
            });

            // No signature captions are set for credit notes, so Signatures keeps the values the
            // new document started with.
            return doc;
        }

        // 5. Conversion d'un Bon de Sortie de Stock en Document Unifié
        public static UnifiedDocument FromStockOutNote(StockOutNote bs, CompanyDocumentSettings? company = null)
        {
            // A stock exit has no customer, supplier or tax. SubTotalHT and TotalTTC both take
            // TotalCostPmp, status is fixed at VALIDÉ whatever the record holds, and the period
            // comes from the note's start and end dates.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_SORTIE_STOCK",
                DocumentTitle = "BON DE SORTIE DE STOCK",
                DocumentNumber = bs.DocumentNumber,
                DocumentDate = bs.CreatedAt,
                PeriodStartDate = bs.StartDate,
                PeriodEndDate = bs.EndDate,
                Status = "VALIDÉ",
                Company = company ?? _defaultCompany,
                Reason = bs.Reason,
                Notes = bs.Notes,
                SubTotalHT = bs.TotalCostPmp,
                TotalTTC = bs.TotalCostPmp
            };

            int index = 1;
            foreach (var item in bs.Items)
            {
                // Lines are valued at cost: unit price is UnitCostPmp and the line total is
                // TotalCost, with no rate and no TTC.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitCostPmp,
                    TotalHT = item.TotalCost
                });
            }

            doc.Signatures.PreparedByTitle = "Demandeur / Responsable :";
            // Beneficiary is used when it has at least one non-whitespace character; null, empty
            // or blank values fall back to the stock manager label.
            doc.Signatures.PreparedByName = !string.IsNullOrWhiteSpace(bs.Beneficiary) ? bs.Beneficiary : "Responsable Stock";
            doc.Signatures.ClientSignatureTitle = "Visa Responsable Magasin :";

            return doc;
        }

        // 6. Conversion de la Facture d'Achat en Document Unifié
        public static UnifiedDocument FromPurchaseInvoice(PurchaseInvoice inv, CompanyDocumentSettings? company = null)
        {
            // The counterpart goes in Supplier instead of Customer, so Customer keeps its initial
            // value. Notes fall back to fixed accounting text when null, and payment terms are
            // always fixed.
            var doc = new UnifiedDocument
            {
                DocumentType = "FACTURE_ACHAT",
                DocumentTitle = "FACTURE D'ACHAT FOURNISSEUR",
                DocumentNumber = inv.DocumentNumber,
                DocumentDate = inv.CreatedAt,
                DueDate = inv.DueDate,
                Status = inv.Status,
                Company = company ?? _defaultCompany,
                Supplier = new DocumentParty
                {
                    Id = inv.SupplierId,
                    Name = inv.SupplierName,
                    TaxId = inv.SupplierTaxNumber
                },
                SubTotalHT = inv.SubTotal,
                DiscountTotal = inv.DiscountTotal,
                TaxTotal = inv.TaxTotal,
                StampTax = inv.StampTax,
                TotalTTC = inv.TotalAmount,
                PaidAmount = inv.PaidAmount,
                Notes = inv.Notes ?? "Facture d'achat marchandise enregistrée en comptabilité.",
                PaymentTerms = "Paiement fournisseur à échéance"
            };

            int index = 1;
            foreach (var item in inv.Items)
            {
                // The reference takes at most six characters of the id's text, so a shorter id is
                // used whole: id 42 gives ART-42. TTC adds the item's stored tax amount to its
                // line total.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, Math.Min(6, item.ProductId.ToString().Length)).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine + item.TaxAmount
                });
            }

            // A summary row is added only when the total tax is above zero; a purchase invoice
            // with zero or negative tax gets none.
            if (inv.TaxTotal > 0)
            {
                doc.TaxSummaries.Add(new DocumentTaxSummary
                {
                    TaxRate = 19,
                    BaseHT = inv.SubTotal,
                    TaxAmount = inv.TaxTotal
                });
            }

            doc.Signatures.PreparedByTitle = "Réceptionnaire / Comptable :";
            doc.Signatures.PreparedByName = "Service Achats & Comptabilité";
            doc.Signatures.ClientSignatureTitle = "Visa & Cachet Fournisseur :";

            return doc;
        }

        // 7. Conversion du Bon de Réception Achat en Document Unifié
        public static UnifiedDocument FromPurchaseReceipt(PurchaseReceipt br, CompanyDocumentSettings? company = null)
        {
            // Copies totals and falls back to a conformity note when Notes is null; no due date,
            // discount or payment terms are set.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_RECEPTION",
                DocumentTitle = "BON DE RÉCEPTION FOURNISSEUR",
                DocumentNumber = br.DocumentNumber,
                DocumentDate = br.CreatedAt,
                Status = br.Status,
                Company = company ?? _defaultCompany,
                Supplier = new DocumentParty
                {
                    Id = br.SupplierId,
                    Name = br.SupplierName
                },
                SubTotalHT = br.SubTotal,
                TaxTotal = br.TaxTotal,
                TotalTTC = br.TotalAmount,
                Notes = br.Notes ?? "Réception conforme des marchandises en stock."
            };

            int index = 1;
            foreach (var item in br.Items)
            {
                // TTC is recomputed from the rate as a percentage: a line total of 50 at rate 7
                // gives 50 × 1.07 = 53.5.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, Math.Min(6, item.ProductId.ToString().Length)).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine * (1 + item.TaxRate / 100)
                });
            }

            // Receipts get no tax summary, unlike purchase invoices, so only header and line
            // totals show tax.
            doc.Signatures.PreparedByTitle = "Magasinier Réceptionnaire :";
            doc.Signatures.PreparedByName = "Responsable Réception & Stock";
            doc.Signatures.ClientSignatureTitle = "Livreur / Fournisseur :";

            return doc;
        }

        // 8. Conversion du Bon de Commande Achat en Document Unifié
        public static UnifiedDocument FromPurchaseOrder(PurchaseOrder po, CompanyDocumentSettings? company = null)
        {
            // ExpectedDelivery is stored in DueDate, which is the only date set here besides the
            // creation date.
            var doc = new UnifiedDocument
            {
                DocumentType = "COMMANDE_FOURNISSEUR",
                DocumentTitle = "BON DE COMMANDE FOURNISSEUR",
                DocumentNumber = po.DocumentNumber,
                DocumentDate = po.CreatedAt,
                DueDate = po.ExpectedDelivery,
                Status = po.Status,
                Company = company ?? _defaultCompany,
                Supplier = new DocumentParty
                {
                    Id = po.SupplierId,
                    Name = po.SupplierName
                },
                SubTotalHT = po.SubTotal,
                TaxTotal = po.TaxTotal,
                TotalTTC = po.TotalAmount,
                Notes = po.Notes ?? "Bon de commande d'achat officiel."
            };

            int index = 1;
            foreach (var item in po.Items)
            {
                // Same line shape as receipts: TTC derived from TotalLine and the percentage rate,
                // with at most six id characters in the reference.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, Math.Min(6, item.ProductId.ToString().Length)).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine * (1 + item.TaxRate / 100)
                });
            }

            // Purchase orders also get no tax summary row.
            doc.Signatures.PreparedByTitle = "Acheteur / Direction :";
            doc.Signatures.PreparedByName = "Responsable des Achats";
            doc.Signatures.ClientSignatureTitle = "Accusé de Réception Fournisseur :";

            return doc;
        }

        // 9. Conversion du Retour Fournisseur en Document Unifié
        public static UnifiedDocument FromSupplierReturn(SupplierReturn rf, CompanyDocumentSettings? company = null)
        {
            // Among the totals only TotalTTC is set, from TotalRefunded, so SubTotalHT and
            // TaxTotal keep their initial values. Reason appears both in its own field and inside
            // Notes; a null reason interpolates as empty text.
            var doc = new UnifiedDocument
            {
                DocumentType = "RETOUR_FOURNISSEUR",
                DocumentTitle = "BON DE RETOUR / AVOIR FOURNISSEUR",
                DocumentNumber = rf.DocumentNumber,
                DocumentDate = rf.CreatedAt,
                Status = "VALIDÉ",
                Company = company ?? _defaultCompany,
                Supplier = new DocumentParty
                {
                    Id = rf.SupplierId,
                    Name = rf.SupplierName
                },
                Reason = rf.Reason,
                Notes = $"Motif : {rf.Reason}. Action comptable : {rf.ActionTaken}",
                TotalTTC = rf.TotalRefunded
            };

            int index = 1;
            foreach (var item in rf.Items)
            {
                // HT is recomputed as quantity × unit price, while TTC takes the item's TotalLine,
                // so the two come from different sources: 4 × 12.5 gives HT 50 whatever TotalLine
                // holds.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, Math.Min(6, item.ProductId.ToString().Length)).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TotalHT = item.Quantity * item.UnitPrice,
                    TotalTTC = item.TotalLine
                });
            }

            doc.Signatures.PreparedByTitle = "Responsable Stock / SAV :";
            doc.Signatures.PreparedByName = "Service des Retours";
            doc.Signatures.ClientSignatureTitle = "Visa & Décharge Fournisseur :";

            return doc;
        }

        // 10. Conversion du Retour Client en Document Unifié
        public static UnifiedDocument FromCustomerReturn(ReturnRecord ret, CompanyDocumentSettings? company = null)
        {
            // Status is fixed at TRAITÉ. The refunded amount uses the 0.000 format, so 12.5 prints
            // as 12.500, with the decimal separator of the current culture.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_RETOUR_CLIENT",
                DocumentTitle = "BON DE RETOUR CLIENT",
                DocumentNumber = ret.DocumentNumber,
                DocumentDate = ret.CreatedAt,
                Status = "TRAITÉ",
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = ret.CustomerId,
                    Name = ret.CustomerName
                },
                Reason = ret.Reason,
                Notes = $"Action réalisée : {ret.ActionTaken}. Montant crédité/remboursé : {ret.TotalRefunded:0.000} DT",
                TotalTTC = ret.TotalRefunded
            };

            int index = 1;
            foreach (var item in ret.Items)
            {
                // Each line carries the item's restock action in its own Notes. HT is quantity ×
                // unit price, and no rate or TTC is set.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TotalHT = item.Quantity * item.UnitPrice,
                    Notes = $"État : {item.RestockAction}"
                });
            }

            doc.Signatures.PreparedByTitle = "Réceptionnaire Magasin :";
            doc.Signatures.PreparedByName = "Service SAV / Caisse";
            doc.Signatures.ClientSignatureTitle = "Signature Client Déposant :";

            return doc;
        }

        // 11. Conversion de la Commande Client en Document Unifié
        public static UnifiedDocument FromSalesOrder(SalesOrder so, CompanyDocumentSettings? company = null)
        {
            // Payment terms are fixed text, and Notes fall back to a fixed sentence only when
            // null.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_COMMANDE",
                DocumentTitle = "BON DE COMMANDE CLIENT",
                DocumentNumber = so.DocumentNumber,
                DocumentDate = so.CreatedAt,
                Status = so.Status,
                Company = company ?? _defaultCompany,
                Customer = new DocumentParty
                {
                    Id = so.CustomerId,
                    Name = so.CustomerName
                },
                SubTotalHT = so.SubTotal,
                TaxTotal = so.TaxTotal,
                TotalTTC = so.TotalAmount,
                Notes = so.Notes ?? "Commande client enregistrée.",
                PaymentTerms = "Paiement à la livraison"
            };

            int index = 1;
            foreach (var item in so.Items)
            {
                // TTC is derived from TotalLine and the percentage rate; the reference takes at
                // most six id characters.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = $"ART-{item.ProductId.ToString().Substring(0, Math.Min(6, item.ProductId.ToString().Length)).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine * (1 + item.TaxRate / 100)
                });
            }

            // Rate fixed at 19, with the order-level subtotal and tax total.
            doc.TaxSummaries.Add(new DocumentTaxSummary
            {
                TaxRate = 19,
                BaseHT = so.SubTotal,
                TaxAmount = so.TaxTotal
            });

            doc.Signatures.PreparedByTitle = "Établi par :";
            doc.Signatures.PreparedByName = "Service Commercial";
            doc.Signatures.ClientSignatureTitle = "Bon pour Accord / Signature Client :";

            return doc;
        }

        // 12. Conversion du Reçu de Paiement en Document Unifié
        public static UnifiedDocument FromPaymentReceipt(string receiptNumber, Customer customer, decimal amountPaid, string method, string transactionRef, decimal remainingDebt, CompanyDocumentSettings? company = null)
        {
            // The receipt date is the current UTC time, not a date from the caller. customer must
            // not be null, since its fields are read directly just below.
            var doc = new UnifiedDocument
            {
                DocumentType = "RECU_PAIEMENT",
                DocumentTitle = "REÇU & JUSTIFICATIF DE PAIEMENT",
                DocumentNumber = receiptNumber,
                DocumentDate = DateTime.UtcNow,
                Status = "ENCAISSÉ"
            };
            // Company and the remaining fields are assigned after construction rather than inside
            // the initializer.
            doc.Company = company ?? _defaultCompany;
            doc.Customer = new DocumentParty
            {
                Id = customer.Id,
                Name = customer.Name,
                TaxId = customer.TaxId,
                Phone = customer.Phone,
                CurrentDebtBalance = remainingDebt
            };
            // The paid amount fills subtotal, total and paid amount alike. The remaining debt is
            // written in three places: the party's balance, RemainingAmount and the payment info.
            doc.SubTotalHT = amountPaid;
            doc.TotalTTC = amountPaid;
            doc.PaidAmount = amountPaid;
            doc.RemainingAmount = remainingDebt;
            doc.PaymentInfo = new DocumentPaymentInfo
            {
                Method = method,
                AmountPaid = amountPaid,
                TransactionReference = transactionRef,
                BalanceRemaining = remainingDebt
            };
            // A null transaction reference prints as Règlement Comptoir here, and the debt is
            // shown with three decimals, 40 becoming 40.000.
            doc.Notes = $"Paiement reçu en {method}. Référence : {transactionRef ?? "Règlement Comptoir"}. Solde restant dû : {remainingDebt:0.000} DT";
            // A single line of quantity 1 carries the whole payment. Its designation interpolates
            // transactionRef directly, so a null reference leaves that part blank instead of using
            // the notes fallback.
            doc.Lines.Add(new DocumentLineItem
            {
                LineIndex = 1,
                Reference = "REGLEMENT",
                Designation = $"Règlement de compte client ({method}) - Réf: {transactionRef}",
                Quantity = 1,
                Unit = "Paiement",
                UnitPriceHT = amountPaid,
                TotalHT = amountPaid,
                TotalTTC = amountPaid
            });

            doc.Signatures.PreparedByTitle = "Caissier / Encaisseur :";
            doc.Signatures.PreparedByName = "Caisse Centrale";
            doc.Signatures.ClientSignatureTitle = "Signature Payeur / Client :";

            return doc;
        }

        // 13. Conversion de la Fiche d'Inventaire en Document Unifié
        public static UnifiedDocument FromInventorySheet(string inventoryNumber, List<Product> products, CompanyDocumentSettings? company = null)
        {
            // The warehouse label and notes are fixed text and the date is the current UTC time;
            // there is no customer or supplier.
            var doc = new UnifiedDocument
            {
                DocumentType = "FICHE_INVENTAIRE",
                DocumentTitle = "FICHE D'INVENTAIRE PHYSIQUE DE STOCK",
                DocumentNumber = inventoryNumber,
                DocumentDate = DateTime.UtcNow,
                Status = "CLÔTURÉ",
                Company = company ?? _defaultCompany,
                SourceWarehouse = "Magasin Principal / Entrepôt Central",
                Notes = "Comptage contradictoire des stocks physiques"
            };

            // Products appear in list order, numbered from 1.
            int index = 1;
            foreach (var p in products)
            {
                // ActualStock starts equal to TheoreticalStock, so the sheet as built shows no gap
                // between counted and recorded stock. Unit falls back to Pièce when UnitCode is
                // null.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = p.Sku,
                    Designation = p.Name,
                    TheoreticalStock = p.CurrentStock,
                    ActualStock = p.CurrentStock,
                    Unit = p.UnitCode ?? "Pièce"
                });
            }

            doc.Signatures.PreparedByTitle = "Inventorié par :";
            doc.Signatures.PreparedByName = "Chef de Rayon";
            doc.Signatures.ClientSignatureTitle = "Visa Directeur de Magasin :";

            return doc;
        }

        // 14. Conversion d'un Transfert de Stock Inter-Magasins en Document Unifié
        public static UnifiedDocument FromStockTransfer(string transferNumber, string fromWarehouse, string toWarehouse, List<CartItem> items, CompanyDocumentSettings? company = null)
        {
            // Both warehouse names come from the caller and are copied into the source and
            // destination fields and into the notes text.
            var doc = new UnifiedDocument
            {
                DocumentType = "BON_TRANSFERT_STOCK",
                DocumentTitle = "BON DE TRANSFERT DE STOCK INTER-MAGASINS",
                DocumentNumber = transferNumber,
                DocumentDate = DateTime.UtcNow,
                Status = "EXPÉDIÉ",
                Company = company ?? _defaultCompany,
                SourceWarehouse = fromWarehouse,
                DestinationWarehouse = toWarehouse,
                Notes = $"Transfert de stock entre {fromWarehouse} et {toWarehouse}."
            };

            int index = 1;
            foreach (var item in items)
            {
                // Reference and designation are read through item.Product, so every cart item
                // needs its Product set. Quantity, unit price and total come from the cart item
                // itself.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = index++,
                    Reference = item.Product.Sku,
                    Designation = item.Product.Name,
                    Quantity = item.Quantity,
                    Unit = "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    TotalHT = item.TotalLine
                });
            }

            doc.Signatures.PreparedByTitle = "Préparé par (Départ) :";
            doc.Signatures.PreparedByName = "Magasin Source";
            doc.Signatures.ClientSignatureTitle = "Réceptionné par (Arrivée) :";

            return doc;
        }

        // 15. Conversion Fiche Produit Technique en Document Unifié
        public static UnifiedDocument FromProductDataSheet(Product p, CompanyDocumentSettings? company = null)
        {
            // Built in one expression. Lines = { … } is a collection initializer that calls Add on
            // the Lines collection the new document already has. No signature captions are set.
            return new UnifiedDocument
            {
                DocumentType = "FICHE_PRODUIT",
                DocumentTitle = "FICHE TECHNIQUE PRODUIT",
                DocumentNumber = p.Sku,
                DocumentDate = DateTime.UtcNow,
                Status = "ACTIF",
                Company = company ?? _defaultCompany,
                Notes = $"Désignation : {p.Name} | Code-barres : {p.Barcode} | Catégorie : {p.CategoryName} | Type : {p.ProductType} | Stock Actuel : {p.CurrentStock} | Seuil Min : {p.MinStock} | Prix Vente : {p.SellingPrice:0.000} DT",
                Lines =
                {
                    new DocumentLineItem
                    {
                        // The single line prices one unit: TotalHT is the selling price, not price
                        // × stock, so a price of 10 at rate 19 gives TotalTTC 11.9 whatever the
                        // stock quantity.
                        LineIndex = 1,
                        Reference = p.Sku,
                        Barcode = p.Barcode,
                        Designation = p.Name,
                        Quantity = p.CurrentStock,
                        Unit = p.UnitCode ?? "Pièce",
                        UnitPriceHT = p.SellingPrice,
                        TaxRate = p.TaxRate,
                        TotalHT = p.SellingPrice,
                        TotalTTC = p.SellingPrice * (1 + p.TaxRate / 100)
                    }
                }
            };
        }

        /// <summary>
        /// Overload chosen by argument type: an Order yields DocumentType COMMANDE, while a
        /// SalesOrder yields BON_COMMANDE under the same title. It reads _currentCompany directly,
        /// which holds the same value as _defaultCompany.
        /// </summary>
        public static UnifiedDocument FromSalesOrder(Order order, CompanyDocumentSettings? company = null)
        {
            // Fills more customer contact data than the other conversions: phone, email, address
            // and tax number, plus acquisition source and driver. The commercial name tries
            // CommercialName, then UserName, then a generic label. Payment terms join method and
            // status, for example Mode : Espèces | Règlement : Payé.
            var doc = new UnifiedDocument
            {
                DocumentType = "COMMANDE",
                DocumentTitle = "BON DE COMMANDE CLIENT",
                DocumentNumber = order.OrderNumber,
                DocumentDate = order.CreatedAt,
                Status = order.Status,
                CommercialName = order.CommercialName ?? order.UserName ?? "Service Commercial",
                AcquisitionSource = order.AcquisitionSource,
                Company = company ?? _currentCompany,
                Customer = new DocumentParty
                {
                    Id = order.CustomerId,
                    Name = order.CustomerName,
                    Phone = order.CustomerPhone,
                    Email = order.CustomerEmail,
                    Address = order.CustomerAddress,
                    TaxId = order.CustomerTaxNumber
                },
                DeliveryAddress = order.DeliveryAddress,
                DriverName = order.DeliveryDriverName,
                SubTotalHT = order.SubTotal,
                DiscountTotal = order.DiscountTotal,
                TaxTotal = order.TaxAmount,
                TotalTTC = order.TotalAmount,
                PaidAmount = order.PaidAmount,
                Notes = order.Notes,
                PaymentTerms = $"Mode : {order.PaymentMethod} | Règlement : {order.PaymentStatus}"
            };

            // Lines are numbered from 1 in the order of order.Items.
            int lineIndex = 1;
            foreach (var item in order.Items)
            {
                // The item's SKU is preferred as reference; only a null or empty SKU falls back to
                // ART- plus six characters of the product id. TTC adds the stored line tax to the
                // line total.
                doc.Lines.Add(new DocumentLineItem
                {
                    LineIndex = lineIndex++,
                    Reference = !string.IsNullOrEmpty(item.Sku) ? item.Sku : $"ART-{item.ProductId.ToString().Substring(0, 6).ToUpper()}",
                    Designation = item.ProductName,
                    Quantity = item.Quantity,
                    Unit = item.UnitCode ?? "Pièce",
                    UnitPriceHT = item.UnitPrice,
                    DiscountAmount = item.DiscountAmount,
                    TaxRate = item.TaxRate,
                    TotalHT = item.TotalLine,
                    TotalTTC = item.TotalLine + item.TaxAmount
                });
            }

            // Rate fixed at 19, with the order's subtotal as base and its TaxAmount as amount.
            doc.TaxSummaries.Add(new DocumentTaxSummary
            {
                TaxRate = 19,
                BaseHT = order.SubTotal,
                TaxAmount = order.TaxAmount
            });

            doc.Signatures.PreparedByTitle = "Établi par :";
            // Same fallback chain as the header's commercial name, so the signer and the
            // commercial always match.
            doc.Signatures.PreparedByName = order.CommercialName ?? order.UserName ?? "Service Commercial";
            doc.Signatures.ClientSignatureTitle = "Bon pour Accord / Signature Client :";

            return doc;
        }
    }
}
