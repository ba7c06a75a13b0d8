using System;

namespace BravoLia.Core.Models
{
    /// <summary>Rôle utilisateur (table roles).</summary>
    public class Role
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Permission élémentaire module/ressource/action (table permissions).</summary>
    public class Permission
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Module { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public bool IsSensitive { get; set; }
    }

    /// <summary>
    /// Droits d'un rôle sur un menu/sous-menu (table role_menu_permissions). Id est stocké en
    /// texte, comme UserMenuPermission.
    /// </summary>
    public class RoleMenuPermission
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string RoleId { get; set; } = string.Empty;
        public string MenuCode { get; set; } = string.Empty;

        /// <summary>Sous-menu ("*" = tous les sous-menus de ce menu)</summary>
        public string SubMenuCode { get; set; } = "*";
        public bool IsVisible { get; set; }
        public bool CanRead { get; set; }
        public bool CanCreate { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
    }

    /// <summary>Visibilité d'un menu pour un rôle (table menu_role_visibility).</summary>
    public class MenuRoleVisibility
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string RoleCode { get; set; } = string.Empty;
        public string MenuKey { get; set; } = string.Empty;
        public bool IsVisible { get; set; } = true;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Entrée du journal d'audit (table audit_logs). TenantId, Module et Details ne sont pas des
    /// colonnes : le repository écrit Module et Details dans entity_type et new_value quand
    /// ceux-ci sont vides.
    /// </summary>
    public class AuditLog
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid UserId { get; set; }
        public Guid TerminalId { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? EntityType { get; set; }
        public Guid? EntityId { get; set; }
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public string? DeviceId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string? Module { get; set; }
        public string? Details { get; set; }

        /// <summary>Nom de l'utilisateur (jointure users).</summary>
        public string? UserName { get; set; }
    }
}
