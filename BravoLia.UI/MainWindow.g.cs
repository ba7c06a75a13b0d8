#pragma warning disable 1591

namespace BravoLia.UI {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Shell;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.30.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 164:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewSaleDetail_Click);
            break;
            case 165:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintSaleTicket_Click);
            break;
            case 166:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCancelSale_Click);
            break;
            case 167:
            break;
            case 168:
            break;
            case 169:
            break;
            case 170:
            break;
            case 171:
            break;
            case 172:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnConvertQuoteToBL_Click);
            break;
            case 173:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnConvertQuoteToInvoice_Click);
            break;
            case 174:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewQuoteDetail_Click);
            break;
            case 175:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintQuote_Click);
            break;
            case 181:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnConvertBLToInvoice_Click);
            break;
            case 182:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewBLDetail_Click);
            break;
            case 183:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintBL_Click);
            break;
            case 184:
            break;
            case 185:
            break;
            case 186:
            break;
            case 187:
            break;
            case 188:
            break;
            case 189:
            break;
            case 190:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEInvoiceAction_Click);
            break;
            case 191:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPayInvoice_Click);
            break;
            case 192:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCreateCreditNote_Click);
            break;
            case 193:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewInvoiceDetail_Click);
            break;
            case 194:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintInvoice_Click);
            break;
            case 199:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewCreditNoteDetail_Click);
            break;
            case 200:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintCreditNote_Click);
            break;
            case 205:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintStockOut_Click);
            break;
            case 210:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintReturn_Click);
            break;
            case 221:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenCustomerDossier_Click);
            break;
            case 222:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditCustomer_Click);
            break;
            case 269:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRemoveCartItem_Click);
            break;
            case 358:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenOrderDetail_Click);
            break;
            case 359:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAdvanceOrderStatus_Click);
            break;
            case 360:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenOrderPayment_Click);
            break;
            case 361:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCreateInvoiceFromGrid_Click);
            break;
            case 362:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCreateBLFromGrid_Click);
            break;
            case 363:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenCancelOrderModal_Click);
            break;
            case 417:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditProduct_Click);
            break;
            case 418:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintProductLabel_Click);
            break;
            case 419:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenRecipeFromProduct_Click);
            break;
            case 420:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteProduct_Click);
            break;
            case 434:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditCategory_Click);
            break;
            case 435:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddSubCategoryFromRow_Click);
            break;
            case 436:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteCategory_Click);
            break;
            case 437:
            break;
            case 438:
            break;
            case 439:
            break;
            case 440:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditBrand_Click);
            break;
            case 441:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteBrand_Click);
            break;
            case 442:
            break;
            case 443:
            break;
            case 444:
            break;
            case 445:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditUnit_Click);
            break;
            case 446:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteUnit_Click);
            break;
            case 451:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditProduct_Click);
            break;
            case 452:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnStockMovement_Click);
            break;
            case 457:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenRecipeFromProduct_Click);
            break;
            case 458:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnLaunchFabFromProduct_Click);
            break;
            case 472:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditPack_Click);
            break;
            case 473:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteProduct_Click);
            break;
            case 486:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnQuickReorderAlert_Click);
            break;
            case 490:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditSupplier_Click);
            break;
            case 505:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewPromotionDetail_Click);
            break;
            case 506:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditPromotion_Click);
            break;
            case 507:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTogglePromotionStatus_Click);
            break;
            case 508:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDuplicatePromotion_Click);
            break;
            case 509:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeletePromotion_Click);
            break;
            case 534:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteTier_Click);
            break;
            case 540:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPreviewLoyaltyCard_Click);
            break;
            case 541:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAdjustCardPoints_Click);
            break;
            case 542:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnToggleCardStatus_Click);
            break;
            case 543:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteCard_Click);
            break;
            case 544:
            break;
            case 545:
            break;
            case 546:
            break;
            case 547:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteReward_Click);
            break;
            case 551:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteRule_Click);
            break;
            case 613:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPurchaseRemoveLine_Click);
            break;
            case 627:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnReceivePurchaseOrder_Click);
            break;
            case 637:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPayPurchaseInvoice_Click);
            break;
            case 648:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditSupplier_Click);
            break;
            case 649:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnSupplierQuickPay_Click);
            break;
            case 650:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteSupplier_Click);
            break;
            case 688:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnReportSaleDetail_Click);
            break;
            case 689:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnReportReprintTicket_Click);
            break;
            case 777:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintExpenseSlip_Click);
            break;
            case 788:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintBankDepositSlip_Click);
            break;
            case 865:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewUser_Click);
            break;
            case 866:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditUser_Click);
            break;
            case 867:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnUserConfigurePermissions_Click);
            break;
            case 868:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnQuickAssignRole_Click);
            break;
            case 869:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnResetUserPassword_Click);
            break;
            case 870:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnToggleUserStatus_Click);
            break;
            case 871:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteUser_Click);
            break;
            case 895:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditTax_Click);
            break;
            case 904:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditPaymentMethod_Click);
            break;
            case 919:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTestTpeFromGrid_Click);
            break;
            case 920:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditTpeFromGrid_Click);
            break;
            case 921:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteTpeFromGrid_Click);
            break;
            case 933:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddDetectedDevice_Click);
            break;
            case 936:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnApplyProfile_Click);
            break;
            case 939:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTestDriverService_Click);
            break;
            case 953:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTestMealOperator_Click);
            break;
            case 954:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditMealOperator_Click);
            break;
            case 955:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditMealOperator_Click);
            break;
            case 956:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteMealOperator_Click);
            break;
            case 957:
            break;
            case 958:
            break;
            case 959:
            break;
            case 960:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCancelMealTxFromGrid_Click);
            break;
            case 961:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRefundMealTxFromGrid_Click);
            break;
            case 1037:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditOrgStore_Click);
            break;
            case 1038:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteOrgStore_Click);
            break;
            case 1039:
            break;
            case 1040:
            break;
            case 1041:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditOrgWarehouse_Click);
            break;
            case 1042:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteOrgWarehouse_Click);
            break;
            case 1125:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnNormalSaleRemoveLine_Click);
            break;
            case 1168:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnVerifyBackupRow_Click);
            break;
            case 1169:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRestoreBackupRow_Click);
            break;
            case 1170:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteBackupRow_Click);
            break;
            case 1231:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDocRemoveLine_Click);
            break;
            case 1391:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRemoveOrderFormItem_Click);
            break;
            case 1501:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnResumeSpecificSale_Click);
            break;
            case 1502:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteSuspendedSale_Click);
            break;
            case 1636:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnSelectCustomerForPos_Click);
            break;
            case 1667:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddPackToCart_Click);
            break;
            case 1751:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRecipeRemoveItem_Click);
            break;
            case 1765:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPackRemoveItem_Click);
            break;
            case 2130:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPayCreditEntry_Click);
            break;
            case 2131:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnPrintSingleCredit_Click);
            break;
            case 2139:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEncaisserCommandeServeur_Click);
            break;
            case 2140:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAnnulerCommandeServeur_Click);
            break;
            case 2151:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnKioskCategory_Click);
            break;
            case 2155:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnKioskRemoveItem_Click);
            break;
            case 2194:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRsGridPrint_Click);
            break;
            case 2206:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTejEditEmployee_Click);
            break;
            case 2207:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnTejDeleteEmployee_Click);
            break;
            case 2229:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnManuelRemoveProduit_Click);
            break;
            case 2356:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCentralDocView_Click);
            break;
            case 2357:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCentralDocPrint_Click);
            break;
            case 2405:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDashboardVehicleQuickKm_Click);
            break;
            case 2408:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAcknowledgeAlert_Click);
            break;
            case 2414:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnViewVehicle360_Click);
            break;
            case 2415:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditVehicle_Click);
            break;
            case 2416:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteVehicle_Click);
            break;
            case 2422:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditDriver_Click);
            break;
            case 2423:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDeleteDriver_Click);
            break;
            case 2424:
            break;
            case 2425:
            break;
            case 2426:
            break;
            case 2427:
            break;
            case 2428:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnMissionWorkflowNext_Click);
            break;
            case 2429:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnMissionPod_Click);
            break;
            case 2430:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnMissionClose_Click);
            break;
            case 2431:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetMissionPrint_Click);
            break;
            case 2432:
            break;
            case 2433:
            break;
            case 2434:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAssignDeliveryToFleet_Click);
            break;
            case 2445:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetPlanningDetails_Click);
            break;
            case 2446:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetPlanningMap_Click);
            break;
            case 2457:
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetGpsOpenPin_Click);
            break;
            case 2465:
            
            #line 39390 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetFuelAudit_Click);
            
            #line default
            #line hidden
            return;
            case 2466:
            
            #line 39406 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetFuelEdit_Click);
            
            #line default
            #line hidden
            return;
            case 2467:
            
            #line 39416 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetFuelDelete_Click);
            
            #line default
            #line hidden
            return;
            case 2468:
            break;
            case 2469:
            break;
            case 2470:
            
            #line 39478 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCompleteMaintAndSchedule_Click);
            
            #line default
            #line hidden
            return;
            case 2480:
            
            #line 39583 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnEditFleetTire_Click);
            
            #line default
            #line hidden
            return;
            case 2481:
            
            #line 39597 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDismountFleetTire_Click);
            
            #line default
            #line hidden
            return;
            case 2482:
            
            #line 39609 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnArchiveFleetTire_Click);
            
            #line default
            #line hidden
            return;
            case 2494:
            
            #line 39659 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetCheckDetails_Click);
            
            #line default
            #line hidden
            return;
            case 2495:
            
            #line 39669 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetCheckPrint_Click);
            
            #line default
            #line hidden
            return;
            case 2496:
            
            #line 39679 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFleetCheckDelete_Click);
            
            #line default
            #line hidden
            return;
            case 2501:
            
            #line 39770 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAcknowledgeAlert_Click);
            
            #line default
            #line hidden
            return;
            case 2779:
            
            #line 41547 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOpenOrderCardInPos_Click);
            
            #line default
            #line hidden
            return;
            case 2780:
            
            #line 41574 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnDirectPayOrder_Click);
            
            #line default
            #line hidden
            return;
            case 2781:
            
            #line 41583 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOrderCardAudit_Click);
            
            #line default
            #line hidden
            return;
            case 2782:
            
            #line 41613 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnOrderCardPrint_Click);
            
            #line default
            #line hidden
            return;
            }
        }
    }
}

#pragma warning restore 1591
