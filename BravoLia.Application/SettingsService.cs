/*
 * Gives the presentation layer a single entry point to the configuration repositories. It receives
 * twelve repositories through its constructor and forwards each call to exactly one of them,
 * grouped by area: settings, tenant, roles, taxes, payments, document sequences, printers,
 * security, feature flags, stores and warehouses, and audit. It adds no validation, caching or
 * error handling of its own, so whatever a repository returns or throws reaches the caller
 * unchanged.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    /// <summary>
    /// Service métier (Application layer) du module de Paramétrage & Configuration POSVEEP.
    /// Donne accès aux dépôts de persistance et expose leurs fonctionnalités à la couche présentation.
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// All repositories are kept for the service's lifetime and none is null-checked in the
        /// constructor. A null dependency only surfaces as a `NullReferenceException` when a method
        /// that uses it is called.
        /// </summary>
        private readonly SettingsRepository _settingsRepo;
        private readonly TenantSettingsRepository _tenantRepo;
        private readonly RoleAndPermissionRepository _roleRepo;
        private readonly TaxRepository _taxRepo;
        private readonly PaymentMethodRepository _paymentRepo;
        private readonly DocumentSequenceRepository _sequenceRepo;
        private readonly PrinterRepository _printerRepo;
        private readonly SecurityPolicyRepository _securityRepo;
        private readonly FeatureFlagRepository _flagRepo;
        private readonly WarehouseRepository _warehouseRepo;
        private readonly StoreRepository _storeRepo;
        private readonly AuditRepository _auditRepo;

        public SettingsService(
            SettingsRepository settingsRepo,
            TenantSettingsRepository tenantRepo,
            RoleAndPermissionRepository roleRepo,
            TaxRepository taxRepo,
            PaymentMethodRepository paymentRepo,
            DocumentSequenceRepository sequenceRepo,
            PrinterRepository printerRepo,
            SecurityPolicyRepository securityRepo,
            FeatureFlagRepository flagRepo,
            WarehouseRepository warehouseRepo,
            StoreRepository storeRepo,
            AuditRepository auditRepo)
        {
            _settingsRepo = settingsRepo;
            _tenantRepo = tenantRepo;
            _roleRepo = roleRepo;
            _taxRepo = taxRepo;
            _paymentRepo = paymentRepo;
            _sequenceRepo = sequenceRepo;
            _printerRepo = printerRepo;
            _securityRepo = securityRepo;
            _flagRepo = flagRepo;
            _warehouseRepo = warehouseRepo;
            _storeRepo = storeRepo;
            _auditRepo = auditRepo;
        }

        // ---- CATEGORIES & PARAMS ----
        public IEnumerable<SettingCategory> GetCategories() => _settingsRepo.GetCategories();
        public IEnumerable<SettingDefinition> GetCategoryDefinitions(string categoryCode) => _settingsRepo.GetDefinitionsByCategory(categoryCode);
        /// <summary>
        /// The optional store and terminal ids and the fallback value are passed through as given.
        /// Any choice between scopes happens in the repository, not here.
        /// </summary>
        public string GetEffectiveSetting(string key, Guid tenantId, Guid? storeId = null, Guid? terminalId = null, string defaultValue = "")
            => _settingsRepo.GetEffectiveValue(key, tenantId, storeId, terminalId, defaultValue);

        /// <summary>
        /// `scope` and `scopeId` are forwarded untouched alongside the user and terminal identity
        /// and an optional reason. The service does not check that they agree.
        /// </summary>
        public void SaveSetting(string key, string value, string scope, Guid? scopeId, string updatedBy, Guid userId, string userName, Guid terminalId, string reason = null)
            => _settingsRepo.SaveSettingValue(key, value, scope, scopeId, updatedBy, userId, userName, terminalId, reason);

        /// <summary>
        /// A null key and the default limit of 100 reach the repository exactly as received.
        /// </summary>
        public IEnumerable<SettingHistoryItem> GetSettingHistory(string key = null, int limit = 100) => _settingsRepo.GetHistory(key, limit);

        // ---- TENANT ----
        public Tenant GetTenant(Guid tenantId) => _tenantRepo.GetTenant(tenantId);
        public void SaveTenant(Tenant tenant) => _tenantRepo.SaveTenant(tenant);

        // ---- ROLES / PERMISSIONS ----
        public IEnumerable<Role> GetRoles(Guid tenantId) => _roleRepo.GetRoles(tenantId);
        public IEnumerable<Permission> GetPermissions() => _roleRepo.GetPermissions();
        public IEnumerable<string> GetRolePermissions(Guid roleId) => _roleRepo.GetRolePermissionCodes(roleId);
        /// <summary>
        /// The role and its full list of permission codes are handed over in a single repository
        /// call.
        /// </summary>
        public void SaveRole(Role role, List<string> permissionCodes) => _roleRepo.SaveRole(role, permissionCodes);

        // ---- TAXES ----
        public IEnumerable<TaxRateItem> GetTaxes(Guid tenantId) => _taxRepo.GetTaxes(tenantId);
        public void SaveTax(TaxRateItem tax) => _taxRepo.SaveTax(tax);

        // ---- PAYMENT METHODS ----
        public IEnumerable<PaymentMethodItem> GetPaymentMethods(Guid tenantId) => _paymentRepo.GetPaymentMethods(tenantId);
        public void SavePaymentMethod(PaymentMethodItem method) => _paymentRepo.SavePaymentMethod(method);

        // ---- DOCUMENT SEQUENCES ----
        public IEnumerable<DocumentSequenceItem> GetSequences(Guid tenantId) => _sequenceRepo.GetSequences(tenantId);
        public void SaveSequence(DocumentSequenceItem seq) => _sequenceRepo.SaveSequence(seq);
        /// <summary>
        /// Forwards to the repository's `GetNextDocumentNumber`. The optional store and terminal
        /// ids are passed as received.
        /// </summary>
        public string GenerateNextDocumentNumber(Guid tenantId, string documentType, Guid? storeId = null, Guid? terminalId = null)
            => _sequenceRepo.GetNextDocumentNumber(tenantId, documentType, storeId, terminalId);

        // ---- PRINTERS ----
        public IEnumerable<PrinterItem> GetPrinters(Guid tenantId) => _printerRepo.GetPrinters(tenantId);
        public void SavePrinter(PrinterItem printer) => _printerRepo.SavePrinter(printer);

        // ---- SECURITY POLICIES ----
        public SecurityPolicy GetSecurityPolicy(Guid tenantId) => _securityRepo.GetPolicy(tenantId);
        public void SaveSecurityPolicy(SecurityPolicy policy) => _securityRepo.SavePolicy(policy);

        // ---- FEATURE FLAGS ----
        public IEnumerable<FeatureFlagItem> GetFeatureFlags(Guid tenantId) => _flagRepo.GetFlags(tenantId);
        /// <summary>
        /// Sets the flag to the given value rather than inverting its current state, so calling it
        /// twice with the same value is harmless.
        /// </summary>
        public void ToggleFeatureFlag(Guid tenantId, string key, bool isEnabled) => _flagRepo.SetFlagEnabled(tenantId, key, isEnabled);
        /// <summary>
        /// Always passes a literal true as the repository's third argument; callers cannot supply
        /// their own.
        /// </summary>
        public bool IsFeatureEnabled(Guid tenantId, string key) => _flagRepo.IsFeatureEnabled(tenantId, key, true);

        // ---- STORES & WAREHOUSES ----
        public IEnumerable<Store> GetStores(Guid tenantId) => _storeRepo.GetStores(tenantId);
        public Store GetStoreById(Guid id) => _storeRepo.GetStoreById(id);
        public void SaveStore(Store store) => _storeRepo.SaveStore(store);
        /// <summary>
        /// Deletion takes only an id, with no tenant id, so the caller decides which tenant's store
        /// is removed.
        /// </summary>
        public void DeleteStore(Guid id) => _storeRepo.DeleteStore(id);

        public IEnumerable<Warehouse> GetWarehouses(Guid tenantId) => _warehouseRepo.GetWarehouses(tenantId);
        public Warehouse GetWarehouseById(Guid id) => _warehouseRepo.GetWarehouseById(id);
        public void SaveWarehouse(Warehouse warehouse) => _warehouseRepo.SaveWarehouse(warehouse);
        /// <summary>
        /// Like `DeleteStore`, this deletes by id alone, with no tenant parameter.
        /// </summary>
        public void DeleteWarehouse(Guid id) => _warehouseRepo.DeleteWarehouse(id);

        // ---- AUDIT LOGS ----
        public IEnumerable<AuditLog> GetAuditLogs(int limit = 100) => _auditRepo.GetAuditLogs(limit);
    }
}
