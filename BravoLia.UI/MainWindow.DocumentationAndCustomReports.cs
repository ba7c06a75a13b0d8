/*
 * Part of the main window. It builds a self-contained French HTML user guide as one string,
 * switches the window to the kitchen display view, reveals panels by name, and drives the custom
 * report print dialog. The guide builder only appends fixed markup and returns it. It touches no
 * window state. The navigation handlers first call HideAllViews, then make ViewKDS visible and
 * call LoadKdsOrders with an empty string. The report handlers share the ModalCustomReportPrint
 * overlay and its checkboxes. Both preview and print first call BuildCustomReportString and then
 * pass the result to ShowReportPreview.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dapper;

using BravoLia.Application.Services;
using BravoLia.Persistence.Repositories;
using BravoLia.Backup.Services;


namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a complete HTML document: head with embedded CSS, hero banner, table of
        /// contents, seven module cards and a footer. It reads no data, so every call returns
        /// identical text. Accented letters are mostly written as named entities such as
        /// &amp;eacute;, which keeps those lines pure ASCII. A few lines contain raw characters
        /// such as "è" and "➔", which rely on the UTF-8 declaration in the head.
        /// </summary>
        private string BuildEmbeddedSoftwareDocumentationHtml()
        {
            // AppendLine adds Environment.NewLine after each fragment, so the output has one
            // markup line per call. Line breaks inside HTML text do not affect rendering.
            StringBuilder b = new StringBuilder();
            b.AppendLine("<!DOCTYPE html>");
            b.AppendLine("<html lang=\"fr\">");
            b.AppendLine("<head>");
            // X-UA-Compatible with IE=edge asks an Internet Explorer-based renderer to use its
            // newest document mode instead of a legacy compatibility mode.
            b.AppendLine("  <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />");
            // The charset is declared twice: as an http-equiv Content-Type for older engines and
            // as the HTML5 meta charset. Either one makes the raw non-ASCII characters further
            // down decode as UTF-8.
            b.AppendLine("  <meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            b.AppendLine("  <meta charset=\"UTF-8\" />");
            // A bare "&" in HTML text starts an entity reference, so ampersands are written as
            // "&amp;" here and throughout the page.
            b.AppendLine("  <title>Guide d'Utilisation &amp; Documentation Officielle - POSVEEP 2.0</title>");
            // All styling is inline in this style block, so the page needs no external stylesheet
            // or fonts. The font list falls back to generic sans-serif when Segoe UI is absent.
            b.AppendLine("  <style>");
            // The universal rule zeroes every margin and padding and switches to border-box
            // sizing. Each spacing value used on the page is therefore set explicitly by the rules
            // below.
            b.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; }");
            b.AppendLine("    body { background: #0F172A; color: #E2E8F0; padding: 24px; line-height: 1.6; font-size: 13px; }");
            b.AppendLine("    .container { max-width: 1000px; margin: 0 auto; background: #1E293B; border-radius: 12px; border: 1px solid #334155; padding: 30px 40px; box-shadow: 0 10px 25px rgba(0,0,0,0.5); }");
            b.AppendLine("    .hero-banner { background: #0369A1; border-radius: 10px; padding: 25px; margin-bottom: 25px; color: white; }");
            b.AppendLine("    .hero-title { font-size: 24px; font-weight: 800; margin-bottom: 8px; }");
            b.AppendLine("    .hero-sub { font-size: 13px; opacity: 0.9; }");
            b.AppendLine("    .badge { display: inline-block; background: rgba(255,255,255,0.2); padding: 3px 10px; border-radius: 20px; font-size: 11px; font-weight: bold; margin-bottom: 12px; }");
            b.AppendLine("    .nav-toc { background: #0F172A; border: 1px solid #334155; border-radius: 8px; padding: 15px 20px; margin-bottom: 30px; }");
            b.AppendLine("    .nav-toc-title { font-weight: bold; color: #38BDF8; font-size: 14px; margin-bottom: 10px; text-transform: uppercase; letter-spacing: 0.5px; }");
            // Bullets are removed and the list stays block-level, so table-of-contents links stack
            // one per line with 6px spacing from the li rule.
            b.AppendLine("    .nav-toc ul { list-style: none; display: block; }");
            b.AppendLine("    .nav-toc li { margin-bottom: 6px; }");
            b.AppendLine("    .nav-toc a { color: #94A3B8; text-decoration: none; font-size: 12px; }");
            b.AppendLine("    .nav-toc a:hover { color: #38BDF8; font-weight: bold; }");
            b.AppendLine("    .module-card { background: #0F172A; border: 1px solid #334155; border-radius: 10px; padding: 22px; margin-bottom: 24px; }");
            // Headers and step rows use display: table and table-cell instead of flexbox. The icon
            // column keeps a fixed width (45px here, 32px for steps) while the text cell takes the
            // rest.
            b.AppendLine("    .module-header { display: table; width: 100%; margin-bottom: 14px; border-bottom: 1px solid #334155; padding-bottom: 10px; }");
            b.AppendLine("    .module-icon-cell { display: table-cell; width: 45px; vertical-align: middle; }");
            b.AppendLine("    .module-info-cell { display: table-cell; vertical-align: middle; }");
            // line-height equals height (32px), so the single-character icon sits vertically
            // centred in its square badge.
            b.AppendLine("    .module-icon { font-size: 16px; background: #0284C7; color: white; width: 32px; height: 32px; border-radius: 6px; text-align: center; line-height: 32px; font-weight: bold; display: inline-block; }");
            b.AppendLine("    .module-title { font-size: 17px; font-weight: bold; color: #F8FAFC; }");
            b.AppendLine("    .module-badge { font-size: 10px; background: #0284C7; color: white; padding: 2px 8px; border-radius: 4px; font-weight: bold; display: inline-block; margin-top: 3px; }");
            b.AppendLine("    .step-list { margin: 12px 0; }");
            b.AppendLine("    .step-item { display: table; width: 100%; margin-bottom: 10px; background: #1E293B; border: 1px solid #334155; border-radius: 6px; padding: 10px 14px; }");
            b.AppendLine("    .step-num-cell { display: table-cell; width: 32px; vertical-align: top; padding-top: 2px; }");
            // A border-radius of 11px is half the 22px width and height, which turns the step
            // number into a circle. The matching 22px line-height centres the digit.
            b.AppendLine("    .step-num { background: #0284C7; color: white; width: 22px; height: 22px; border-radius: 11px; text-align: center; line-height: 22px; font-weight: bold; font-size: 11px; display: inline-block; }");
            b.AppendLine("    .step-content { display: table-cell; vertical-align: top; }");
            b.AppendLine("    .step-content strong { color: #38BDF8; font-size: 12.5px; display: block; margin-bottom: 2px; }");
            b.AppendLine("    .step-content p { color: #CBD5E1; font-size: 12px; margin: 0; }");
            // The tip, warning and fiscal boxes share the same padding, 4px left border and font
            // size. They differ only in background, border and text colours.
            b.AppendLine("    .tip-box { background: #064E3B; border-left: 4px solid #10B981; padding: 10px 14px; border-radius: 4px; margin: 10px 0; font-size: 12px; color: #A7F3D0; }");
            b.AppendLine("    .warn-box { background: #78350F; border-left: 4px solid #F59E0B; padding: 10px 14px; border-radius: 4px; margin: 10px 0; font-size: 12px; color: #FDE68A; }");
            b.AppendLine("    .fiscal-box { background: #312E81; border-left: 4px solid #6366F1; padding: 10px 14px; border-radius: 4px; margin: 10px 0; font-size: 12px; color: #C7D2FE; }");
            b.AppendLine("    .back-to-top { display: inline-block; font-size: 11px; color: #64748B; margin-top: 10px; text-decoration: none; }");
            b.AppendLine("    .back-to-top:hover { color: #38BDF8; }");
            b.AppendLine("  </style>");
            b.AppendLine("</head>");
            b.AppendLine("<body>");
            // Everything visible is wrapped in one container, capped at 1000px wide and centred by
            // auto side margins.
            b.AppendLine("<div class=\"container\">");
            b.AppendLine("  <div class=\"hero-banner\">");
            b.AppendLine("    <span class=\"badge\">DOCUMENTATION OFFICIELLE EMBARQU&Eacute;E 2.0</span>");
            b.AppendLine("    <div class=\"hero-title\">Manuel d'Utilisation &amp; Guide Pratique POSVEEP</div>");
            b.AppendLine("    <div class=\"hero-sub\">Syst&egrave;me ERP de Caisse, Gestion Commerciale, Stocks, Retenue &agrave; la source, Fiscalit&eacute; &amp; Restauration Tunisie. Consultable 100% hors-ligne.</div>");
            b.AppendLine("  </div>");
            // Each table-of-contents link uses a fragment href. It jumps only to an element whose
            // id matches. The cards below carry the ids mod-start, mod-pos, mod-restau,
            // mod-products, mod-rs, mod-zakat and mod-security.
            b.AppendLine("  <div class=\"nav-toc\">");
            b.AppendLine("    <div class=\"nav-toc-title\">Sommaire des Modules &amp; Guides Pratiques</div>");
            b.AppendLine("    <ul>");
            b.AppendLine("      <li><a href=\"#mod-start\">[1] Bien D&eacute;marrer &amp; Configuration Initiale</a></li>");
            b.AppendLine("      <li><a href=\"#mod-pos\">[2] Caisse &amp; Vente Tactile (POS)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-restau\">[3] Restauration, Bar &amp; Tables (KDS)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-products\">[4] Produits, Catalogue &amp; Stocks Multi-D&eacute;p&ocirc;ts</a></li>");
            b.AppendLine("      <li><a href=\"#mod-stock\">[5] Gestion des Stocks &amp; Valorisation au PMP</a></li>");
            b.AppendLine("      <li><a href=\"#mod-purchases\">[6] Achats &amp; Fournisseurs</a></li>");
            b.AppendLine("      <li><a href=\"#mod-sales\">[7] Ventes &amp; Facturation Normalis&eacute;e</a></li>");
            b.AppendLine("      <li><a href=\"#mod-credits\">[8] Cr&eacute;dits Clients &amp; Recouvrement</a></li>");
            b.AppendLine("      <li><a href=\"#mod-rs\">[9] Retenue &agrave; la Source (Mod&egrave;le Officiel DGI Tunisie)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-zakat\">[10] Moteur de Zak&acirc;t Commerciale</a></li>");
            b.AppendLine("      <li><a href=\"#mod-fleet\">[11] Gestion de Flotte Automobile (WEFLOT)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-payroll\">[12] RH &amp; Paie Tunisienne (PAYNOV)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-accounting\">[13] Comptabilit&eacute; G&eacute;n&eacute;rale (COMPTINOV)</a></li>");
            b.AppendLine("      <li><a href=\"#mod-security\">[14] Sauvegarde, S&eacute;curit&eacute; &amp; Droits (RBAC)</a></li>");
            b.AppendLine("    </ul>");
            b.AppendLine("  </div>");

            // Module 1
            b.AppendLine("  <div class=\"module-card\" id=\"mod-start\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">1</span></div><div class=\"module-info-cell\"><div class=\"module-title\">1. Bien D&eacute;marrer &amp; Configuration Initiale</div><span class=\"module-badge\">D&eacute;marrage Express</span></div></div>");
            b.AppendLine("    <p>Lors du premier lancement de POSVEEP, l'assistant d'int&eacute;gration vous guide pour configurer l'ensemble des param&egrave;tres fondamentaux :</p>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Profil de la Soci&eacute;t&eacute;</strong><p>Renseignez la Raison Sociale, l'Adresse compl&egrave;te, le Matricule Fiscal (ex: 1234567/A/M/000), le RCS et les coordonn&eacute;es t&eacute;l&eacute;phoniques qui figureront sur les tickets et factures.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Compte Administrateur</strong><p>Cr&eacute;ez le compte Admin principal avec un mot de passe s&eacute;curis&eacute; pour superviser l'ensemble des caisses et utilisateurs.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">3</span></div><div class=\"step-content\"><strong>Activation de la Licence</strong><p>Saisissez votre cl&eacute; de licence professionnelle ou connectez votre poste au serveur central CYVARIA.</p></div></div>");
            b.AppendLine("    </div>");
            // This tip mixes an entity (&agrave;) with raw "è" and "➔" characters. Those raw
            // characters display correctly only because the head declares UTF-8.
            b.AppendLine("    <div class=\"tip-box\">[Astuce] : Vous pouvez modifier &agrave; tout moment le profil et le logo de l'entreprise dans <em>Paramètres ➔ Profil Entreprise</em>.</div>");
            // An href of "#" scrolls to the top of the page, where the table of contents sits.
            // This is repeated at the end of each card.
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 2
            b.AppendLine("  <div class=\"module-card\" id=\"mod-pos\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">2</span></div><div class=\"module-info-cell\"><div class=\"module-title\">2. Caisse &amp; Vente Tactile</div><span class=\"module-badge\">Op&eacute;rations Quotidiennes</span></div></div>");
            b.AppendLine("    <p>Le module Caisse est con&ccedil;u pour une rapidit&eacute; maximale avec &eacute;cran tactile, lecteur code-barres et clavier :</p>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Ajout d'articles au panier</strong><p>Scannez le code-barres de l'article, tapez son nom dans la recherche rapide ou touchez les tuiles de cat&eacute;gories sur l'&eacute;cran tactile.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Modification des quantit&eacute;s &amp; remises</strong><p>Touchez un article dans le panier pour ajuster la quantit&eacute; ou appliquer une remise commerciale conforme aux droits de l'op&eacute;rateur.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">3</span></div><div class=\"step-content\"><strong>Multi-R&egrave;glements &amp; TPE</strong><p>Encaissez en Esp&egrave;ces (rendu automatique), Carte Bancaire via TPE connect&eacute;, Ch&egrave;que ou Bon d'achat. Possibilit&eacute; de scinder le paiement sur plusieurs modes.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">4</span></div><div class=\"step-content\"><strong>Cl&ocirc;ture de Caisse (Ticket Z)</strong><p>En fin de journ&eacute;e, lancez la cl&ocirc;ture de caisse (F5). Comptez les esp&egrave;ces r&eacute;elles : le logiciel calcule automatiquement les &eacute;carts et archive le rapport Z.</p></div></div>");
            b.AppendLine("    </div>");
            // The warning box only states text. Nothing in this method enforces or computes the Z
            // closing it describes.
            b.AppendLine("    <div class=\"warn-box\">[R&egrave;gle Fiscale] : Le Ticket Z cl&ocirc;ture d&eacute;finitivement la session de vente et fige les totaux de TVA de la journ&eacute;e.</div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 3
            b.AppendLine("  <div class=\"module-card\" id=\"mod-restau\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">3</span></div><div class=\"module-info-cell\"><div class=\"module-title\">3. Restauration, Bar &amp; Tables (KDS)</div><span class=\"module-badge\">Food &amp; Beverage</span></div></div>");
            b.AppendLine("    <p>Sp&eacute;cialement adapt&eacute; pour les restaurants, caf&eacute;s, salons de th&eacute; et snacks :</p>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Plan de Salle Interactif</strong><p>Visualisez les tables libres, occup&eacute;es et r&eacute;serv&eacute;es. Ouvrez une table en un clic pour y rattacher les consommations.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>&Eacute;cran Cuisine KDS &amp; Bons de Commande</strong><p>Les commandes partent instantan&eacute;ment sur l'&eacute;cran cuisine (KDS) ou imprimante ticket cuisine avec distinction des entr&eacute;es, plats et boissons.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">3</span></div><div class=\"step-content\"><strong>Division d'Addition &amp; Transferts</strong><p>Divisez l'addition &agrave; parts &eacute;gales ou par article consomm&eacute; pour les groupes. Transf&eacute;rez facilement une table vers une autre.</p></div></div>");
            b.AppendLine("    </div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 4
            b.AppendLine("  <div class=\"module-card\" id=\"mod-products\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">4</span></div><div class=\"module-info-cell\"><div class=\"module-title\">4. Produits, Catalogue &amp; Stocks Multi-D&eacute;p&ocirc;ts</div><span class=\"module-badge\">Gestion du Stock</span></div></div>");
            b.AppendLine("    <p>Suivez pr&eacute;cis&eacute;ment vos articles et la valorisation de votre inventaire :</p>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Fiche Article &amp; TVA Tunisienne</strong><p>Cr&eacute;ez vos articles avec prix d'achat HT, taux de TVA (19%, 7%, 0%), prix de vente TTC, code-barres et seuil de r&eacute;approvisionnement.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Valorisation au PMP (Co&ucirc;t Moyen Pond&eacute;r&eacute;)</strong><p>POSVEEP calcule automatiquement le PMP &agrave; chaque entr&eacute;e de marchandise, assurant un calcul exact de la marge brute et de la valeur nette du stock.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">3</span></div><div class=\"step-content\"><strong>Transferts &amp; Inventaires Physiques</strong><p>Enregistrez les transferts entre d&eacute;p&ocirc;ts, les fiches de rebut/perte et effectuez vos inventaires p&eacute;riodiques avec ajustement trac&eacute;.</p></div></div>");
            b.AppendLine("    </div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 9
            b.AppendLine("  <div class=\"module-card\" id=\"mod-rs\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">5</span></div><div class=\"module-info-cell\"><div class=\"module-title\">5. Retenue &agrave; la Source (Mod&egrave;le Officiel DGI Tunisie)</div><span class=\"module-badge\">Fiscalit&eacute; R&eacute;glementaire</span></div></div>");
            b.AppendLine("    <p>&Eacute;mettez des <strong>Certificats de Retenue d'Imp&ocirc;t</strong> 100% conformes au formulaire officiel du Minist&egrave;re des Finances de Tunisie :</p>");
            // The rate list is laid out with <br> and &bull; inside a single box, and &ge; renders
            // as the "greater than or equal" sign. These percentages are display text only and are
            // not used in any calculation here.
            b.AppendLine("    <div class=\"fiscal-box\">[Bar&egrave;me DGI Tunisie] :<br>&bull; Honoraires, commissions, loyers, vacations : 3% (personne au r&eacute;el) ou 10% (forfait)<br>&bull; Achats de marchandises &amp; &eacute;quipements &ge; 1 000 DT TTC : 1% sur le TTC<br>&bull; March&eacute;s publics et commandes publiques : 1,5% sur le TTC<br>&bull; R&eacute;mun&eacute;rations vers&eacute;es aux non-r&eacute;sidents : 15%</div>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Saisie de la retenue</strong><p>Renseignez le tiers b&eacute;n&eacute;ficiaire, son Matricule Fiscal ou CIN, la r&eacute;f&eacute;rence facture et la cat&eacute;gorie de retenue.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Calcul automatique</strong><p>Le logiciel applique automatiquement le taux officiel, d&eacute;duit la retenue et affiche le montant net &agrave; payer.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">3</span></div><div class=\"step-content\"><strong>Impression du Certificat Officiel A4</strong><p>Cliquez sur Imprimer pour obtenir le document officiel comprenant les cases individuelles du Matricule Fiscal, la Section B d&eacute;taill&eacute;e, la Section C b&eacute;n&eacute;ficiaire et l'engagement l&eacute;gal sign&eacute;.</p></div></div>");
            b.AppendLine("    </div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 10
            b.AppendLine("  <div class=\"module-card\" id=\"mod-zakat\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">6</span></div><div class=\"module-info-cell\"><div class=\"module-title\">6. Moteur de Zak&acirc;t Commerciale</div><span class=\"module-badge\">Conformit&eacute; Islamique</span></div></div>");
            b.AppendLine("    <p>Calcul automatique de la Zak&acirc;t sur le stock marchand selon les r&egrave;gles de la jurisprudence islamique :</p>");
            // &minus; renders a typographic minus sign in the displayed formula. The formula and
            // the 2.5% rate are text only; this method performs no calculation.
            b.AppendLine("    <div class=\"tip-box\">[Formule de l'Assiette] : Assiette Zak&acirc;t = Stock valoris&eacute; au Prix d'Achat (PA) + Cr&eacute;ances clients exigibles &minus; Dettes fournisseurs &agrave; court terme. Taux applicable : <strong>2,5%</strong> si l'assiette d&eacute;passe le Nis&acirc;b (85g d'or).</div>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Mise &agrave; jour du cours de l'or</strong><p>Saisissez le cours actuel du gramme d'or en Dinars Tunisiens pour actualiser le seuil de Nis&acirc;b.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Calcul &amp; Attestation</strong><p>Lancez le calcul : si le Hawl (ann&eacute;e lunaire) est r&eacute;volu, POSVEEP g&eacute;n&egrave;re et imprime l'Attestation Officielle de Zak&acirc;t Commerciale.</p></div></div>");
            b.AppendLine("    </div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // Module 14
            b.AppendLine("  <div class=\"module-card\" id=\"mod-security\">");
            b.AppendLine("    <div class=\"module-header\"><div class=\"module-icon-cell\"><span class=\"module-icon\">7</span></div><div class=\"module-info-cell\"><div class=\"module-title\">7. Sauvegarde, Restauration &amp; S&eacute;curit&eacute;</div><span class=\"module-badge\">Continuit&eacute; d'Activit&eacute;</span></div></div>");
            b.AppendLine("    <p>Prot&eacute;gez vos donn&eacute;es contre toute perte mat&eacute;rielle :</p>");
            b.AppendLine("    <div class=\"step-list\">");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">1</span></div><div class=\"step-content\"><strong>Sauvegarde Automatique</strong><p>Activez la sauvegarde quotidienne dans <em>Paramètres ➔ Sauvegarde</em> vers un dossier local, cl&eacute; USB ou cloud s&eacute;curis&eacute;.</p></div></div>");
            b.AppendLine("      <div class=\"step-item\"><div class=\"step-num-cell\"><span class=\"step-num\">2</span></div><div class=\"step-content\"><strong>Restauration en 1 Clic</strong><p>En cas de changement de poste ou incident, restaurez instantan&eacute;ment l'int&eacute;gralit&eacute; de vos ventes, clients et stocks.</p></div></div>");
            b.AppendLine("    </div>");
            b.AppendLine("    <a class=\"back-to-top\" href=\"#\">[Retour au sommaire]</a>");
            b.AppendLine("  </div>");

            // The footer is styled inline rather than by a class. A top border and padding
            // separate it from the last card.
            b.AppendLine("  <div style=\"text-align: center; color: #64748B; font-size: 11px; margin-top: 30px; border-top: 1px solid #334155; padding-top: 15px;\">");
            b.AppendLine("    POSVEEP 2.0 &mdash; Solution Professionnelle ERP &amp; Point de Vente &mdash; Documentation Logicielle Embarqu&eacute;e");
            b.AppendLine("  </div>");
            b.AppendLine("</div>");
            b.AppendLine("</body>");
            b.AppendLine("</html>");
            // ToString materialises the whole builder into one string. Callers receive the entire
            // page at once rather than a stream.
            return b.ToString();
        }

        /// <summary>
        /// Shows the kitchen display view. HideAllViews runs first so that only ViewKDS ends up
        /// visible. If ViewKDS is null, every view stays hidden and no orders load. Any exception
        /// from hiding, showing or LoadKdsOrders is swallowed, leaving whatever visibility state
        /// had been reached at that point.
        /// </summary>
        private void NavKDS_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HideAllViews();
                if (ViewKDS != null)
                {
                    ViewKDS.Visibility = Visibility.Visible;
                    // LoadKdsOrders runs only after the view is made visible, and it receives an
                    // empty string as its argument.
                    LoadKdsOrders("");
                }
            }
            catch { }
        }

        /// <summary>
        /// String-based navigation that acts only on "kds". Any other value does nothing. The body
        /// repeats NavKDS_Click, including the swallowed exceptions. section must not be null,
        /// because ToLowerInvariant is called outside the try and would throw
        /// NullReferenceException to the caller.
        /// </summary>
        private void NavigateToSection(string section)
        {
            // ToLowerInvariant lowercases without the current culture's rules, so "KDS", "Kds" and
            // "kds" all match regardless of the machine locale.
            if (section.ToLowerInvariant() == "kds")
            {
                try
                {
                    HideAllViews();
                    if (ViewKDS != null)
                    {
                        ViewKDS.Visibility = Visibility.Visible;
                        LoadKdsOrders("");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Makes one element visible by its XAML name and does not hide anything else, so it can
        /// stack on top of views already shown. FindName searches the window's name scope. The "as"
        /// cast yields null when the name is unknown or the object is not a FrameworkElement, and
        /// in both cases the call does nothing.
        /// </summary>
        private void ShowPanel(string panelName)
        {
            FrameworkElement panel = FindName(panelName) as FrameworkElement;
            if (panel != null)
            {
                panel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Collapsed, unlike Hidden, also removes the modal from layout, so it takes no space once
        /// closed. If ModalCustomReportPrint is null, the click does nothing.
        /// </summary>
        private void BtnCloseCustomReportPrintModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalCustomReportPrint != null)
            {
                ModalCustomReportPrint.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the select-all box's state to the six section checkboxes; each is skipped if
        /// null. IsChecked is a nullable bool, so comparing with true maps both unchecked and
        /// indeterminate to false. If ChkRepSelectAll is null, the null-conditional yields null,
        /// which also gives false, so every section is cleared. Example: ticked gives all six true;
        /// unticked gives all six false.
        /// </summary>
        private void ChkRepSelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool isAll = ChkRepSelectAll?.IsChecked == true;
            if (ChkRepHeader != null) ChkRepHeader.IsChecked = isAll;
            if (ChkRepTotals != null) ChkRepTotals.IsChecked = isAll;
            if (ChkRepPayments != null) ChkRepPayments.IsChecked = isAll;
            if (ChkRepCashiers != null) ChkRepCashiers.IsChecked = isAll;
            if (ChkRepDetails != null) ChkRepDetails.IsChecked = isAll;
            if (ChkRepFooter != null) ChkRepFooter.IsChecked = isAll;
        }

        /// <summary>
        /// Preview path. The report is built from the current checkbox selection and handed to
        /// ShowReportPreview with a fixed title. An exception from either call is reported in a
        /// warning box, and the dialog stays as it was.
        /// </summary>
        private void BtnPreviewCustomReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string reportStr = BuildCustomReportString();
                ShowReportPreview("Apercu Avant Impression du Rapport", reportStr);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur apercu : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Print path. The report text is built, previewed under a format-specific title, then
        /// confirmed with a message, and only then is the modal closed. If building or previewing
        /// throws, the catch shows a warning and the modal stays open, so the user can retry.
        /// </summary>
        private void BtnExecuteCustomPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string reportStr = BuildCustomReportString();
                // A null or unchecked RbReportFormatThermal counts as not thermal. The A4 title is
                // used in that case.
                bool isThermal = RbReportFormatThermal?.IsChecked == true;
                 
                // The format affects only the title passed here. The same reportStr is passed for
                // both the 80mm and the A4 choice.
                ShowReportPreview(isThermal ? "Impression Ticket 80mm" : "Impression Document A4", reportStr);
                 
                // MessageBox.Show blocks until the user dismisses it, so the modal is collapsed
                // only after the confirmation is closed.
                MessageBox.Show("Le rapport personnalise a ete genere avec les sections selectionnees et envoye vers l'imprimante.", "Impression Reussie", MessageBoxButton.OK, MessageBoxImage.Information);
                 
                // The null check lets this handler finish even when the modal element is absent;
                // in that case nothing is hidden.
                if (ModalCustomReportPrint != null)
                {
                    ModalCustomReportPrint.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix. Only ex.Message is shown,
                // not the stack trace or inner exceptions.
                MessageBox.Show("Erreur lors de l'impression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
