using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    /// <summary>
    /// Sektör profili yönetimi: aktif sektör ataması + modül durumu sorgulama.
    /// </summary>
    public interface IBusinessProfileService
    {
        TenantBusinessProfile GetActiveProfile(Guid tenantId);
        /// <summary>
        /// When customModules is null, only the defaults of the sector apply.
        /// </summary>
        void SetActiveProfile(Guid tenantId, string sectorCode, List<string> customModules = null);

        /// <summary>
        /// Bir modülün aktif olup olmadığını döner.
        /// </summary>
        bool IsModuleActive(Guid tenantId, string moduleCode);

        List<string> GetActiveModules(Guid tenantId);
        BusinessSectorDefinition GetActiveSector(Guid tenantId);

        IReadOnlyList<BusinessSectorDefinition> GetAllSectors();

        /// <summary>
        /// Raised with the profile that results from a change, so listeners need not query it
        /// again.
        /// </summary>
        event Action<TenantBusinessProfile> ProfileChanged;
    }
}
