/*
 * Reads and writes roles, their permission codes, and menu-level permission rows for roles and for
 * single users in SQLite through Dapper, with each method opening and disposing its own connection
 * from the shared context. Role lookups match the caller's tenant, a fixed tenant id, and in most
 * queries system roles too. GetEffectivePermissions merges the menu catalog with a role's menu
 * rows and a user's override rows, and HasMenuPermission answers one action check from that merged
 * list. Save methods delete a role's or user's existing rows before inserting the new set.
 */
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories;

public class RoleAndPermissionRepository
{
    private readonly SqliteDatabaseContext _context;

    public RoleAndPermissionRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns active roles visible to the tenant: its own, every system role, and rows of a fixed
    /// tenant id. System roles come first, then the rest by name. Ids are bound as strings,
    /// matching how the save methods store them.
    /// </summary>
    public IEnumerable<BravoLia.Core.Models.Role> GetRoles(Guid tenantId)
    {
        using var connection = _context.CreateConnection();
        var sql = @"
                SELECT id AS Id, tenant_id AS TenantId, code AS Code, name AS Name, description AS Description, 
                       is_system AS IsSystem, is_active AS IsActive, created_at AS CreatedAt 
                FROM roles 
                WHERE (tenant_id = @tId OR is_system = 1 OR @tId = '00000000-0000-0000-0000-000000000000' OR tenant_id = '11111111-1111-1111-1111-111111111111') 
                  AND is_active = 1 
                ORDER BY is_system DESC, name ASC;";
        return connection.Query<BravoLia.Core.Models.Role>(sql, new { tId = tenantId.ToString() });
    }

    public IEnumerable<BravoLia.Core.Models.Permission> GetPermissions()
    {
        using var connection = _context.CreateConnection();
        // SELECT * relies on Dapper matching column names to Permission properties. Rows are
        // ordered by module, then resource, then action.
        return connection.Query<BravoLia.Core.Models.Permission>("SELECT * FROM permissions ORDER BY module ASC, resource ASC, action ASC;");
    }

    /// <summary>
    /// A role with no links, or an unknown id, yields an empty sequence.
    /// </summary>
    public IEnumerable<string> GetRolePermissionCodes(Guid roleId)
    {
        using var connection = _context.CreateConnection();
        var sql = @"
                SELECT p.code FROM role_permissions rp
                JOIN permissions p ON rp.permission_id = p.id
                WHERE rp.role_id = @roleId;";
        return connection.Query<string>(sql, new { roleId = roleId.ToString() });
    }

    public IEnumerable<string> GetRolePermissionCodesByRoleCode(Guid tenantId, string roleCode)
    {
        using var connection = _context.CreateConnection();
        var sql = @"
                SELECT p.code FROM role_permissions rp
                JOIN permissions p ON rp.permission_id = p.id
                JOIN roles r ON rp.role_id = r.id
                WHERE (r.code = @roleCode OR r.id = @roleCode) AND (r.tenant_id = @tenantId OR r.tenant_id = '11111111-1111-1111-1111-111111111111');";
        return connection.Query<string>(sql, new { roleCode, tenantId = tenantId.ToString() });
    }

    /// <summary>
    /// Upserts the role and then rebuilds its permission links. An update changes only name and
    /// description, so tenant, code, system and active flags keep their stored values. A new role
    /// is always inserted active, with created_at set to the current UTC time in round-trip format.
    /// </summary>
    public void SaveRole(BravoLia.Core.Models.Role role, List<string> permissionCodes)
    {
        using var connection = _context.CreateConnection();
        var now = DateTime.UtcNow.ToString("o");

        // A count of 0 means no row has this id yet and leads to an insert; any other count leads
        // to an update.
        var id = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM roles WHERE id = @id;", new { id = role.Id.ToString() });
        if (id == 0)
        {
            connection.Execute(@"
                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@Id, @TenantId, @Code, @Name, @Description, @IsSystem, 1, @now);",
                new { Id = role.Id.ToString(), TenantId = role.TenantId.ToString(), role.Code, role.Name, role.Description, IsSystem = role.IsSystem ? 1 : 0, now });
        }
        else
        {
            connection.Execute(@"
                    UPDATE roles SET name = @Name, description = @Description
                    WHERE id = @Id;",
                new { Id = role.Id.ToString(), role.Name, role.Description });
        }

        // Existing links are deleted first, so an empty list leaves the role with no permissions.
        connection.Execute("DELETE FROM role_permissions WHERE role_id = @rId;", new { rId = role.Id.ToString() });
        foreach (var code in permissionCodes)
        {
            // Each code is resolved to a permission id; codes with no match return null and are
            // skipped, so fewer links than codes may be saved.
            var pId = connection.ExecuteScalar<string>("SELECT id FROM permissions WHERE code = @code;", new { code });
            if (!string.IsNullOrEmpty(pId))
            {
                connection.Execute("INSERT INTO role_permissions (role_id, permission_id) VALUES (@rId, @pId);",
                    new { rId = role.Id.ToString(), pId });
            }
        }
    }

    public System.Collections.Generic.IEnumerable<BravoLia.Core.Models.RoleMenuPermission> GetRoleMenuPermissions(string roleId)
    {
        using var connection = _context.CreateConnection();
        return connection.Query<BravoLia.Core.Models.RoleMenuPermission>(@"
                SELECT id AS Id, role_id AS RoleId, menu_code AS MenuCode, submenu_code AS SubMenuCode,
                       is_visible AS IsVisible, can_read AS CanRead, can_create AS CanCreate,
                       can_update AS CanUpdate, can_delete AS CanDelete
                FROM role_menu_permissions WHERE role_id = @roleId
                ORDER BY menu_code, submenu_code;", new { roleId }).ToList();
    }

    public System.Collections.Generic.IEnumerable<BravoLia.Core.Models.RoleMenuPermission> GetRoleMenuPermissionsByCode(Guid tenantId, string roleCode)
    {
        using var connection = _context.CreateConnection();
        // Matches by code only, not by id. With no ORDER BY, LIMIT 1 leaves unspecified which row
        // is returned when several roles share the code.
        var roleId = connection.ExecuteScalar<string>(@"
                SELECT id FROM roles WHERE code = @roleCode
                AND (tenant_id = @tId OR tenant_id = '11111111-1111-1111-1111-111111111111' OR is_system = 1)
                LIMIT 1;", new { roleCode, tId = tenantId.ToString() });
        // An unknown code returns an empty sequence without running the second query.
        if (string.IsNullOrEmpty(roleId)) return Enumerable.Empty<BravoLia.Core.Models.RoleMenuPermission>();
        return GetRoleMenuPermissions(roleId);
    }

    /// <summary>
    /// Replaces all menu rows of the role. A row without an Id gets a new Guid, an empty
    /// SubMenuCode is stored as "*" (the whole-menu row), and the roleId argument is written
    /// regardless of each item's RoleId. Flags are written as 1 or 0.
    /// </summary>
    public void SaveRoleMenuPermissions(string roleId, System.Collections.Generic.List<BravoLia.Core.Models.RoleMenuPermission> permissions)
    {
        using var connection = _context.CreateConnection();
        connection.Execute("DELETE FROM role_menu_permissions WHERE role_id = @roleId;", new { roleId });

        foreach (var p in permissions)
        {
            connection.Execute(@"
                    INSERT OR REPLACE INTO role_menu_permissions (id, role_id, menu_code, submenu_code, is_visible, can_read, can_create, can_update, can_delete)
                    VALUES (@Id, @RoleId, @MenuCode, @SubMenuCode, @IsVisible, @CanRead, @CanCreate, @CanUpdate, @CanDelete);",
                new
                {
                    Id = string.IsNullOrEmpty(p.Id) ? Guid.NewGuid().ToString() : p.Id,
                    RoleId = roleId,
                    p.MenuCode,
                    SubMenuCode = string.IsNullOrEmpty(p.SubMenuCode) ? "*" : p.SubMenuCode,
                    IsVisible = p.IsVisible ? 1 : 0,
                    CanRead = p.CanRead ? 1 : 0,
                    CanCreate = p.CanCreate ? 1 : 0,
                    CanUpdate = p.CanUpdate ? 1 : 0,
                    CanDelete = p.CanDelete ? 1 : 0,
                });
        }
    }

    /// <summary>
    /// Updates only rows that already exist, so a role with no menu rows is left unchanged.
    /// </summary>
    public void SetAllRoleMenuPermissions(string roleId, bool visible, bool read, bool create, bool update, bool delete)
    {
        using var connection = _context.CreateConnection();
        connection.Execute(@"
                UPDATE role_menu_permissions SET
                    is_visible = @vis, can_read = @r, can_create = @c, can_update = @u, can_delete = @d
                WHERE role_id = @roleId;",
            new { roleId, vis = visible ? 1 : 0, r = read ? 1 : 0, c = create ? 1 : 0, u = update ? 1 : 0, d = delete ? 1 : 0 });
    }

    public System.Collections.Generic.IEnumerable<BravoLia.Core.Models.UserMenuPermission> GetUserMenuPermissions(string userId)
    {
        using var connection = _context.CreateConnection();
        return connection.Query<BravoLia.Core.Models.UserMenuPermission>(@"
                SELECT id AS Id, user_id AS UserId, menu_code AS MenuCode, submenu_code AS SubMenuCode,
                       is_visible AS IsVisible, can_read AS CanRead, can_create AS CanCreate,
                       can_update AS CanUpdate, can_delete AS CanDelete
                FROM user_menu_permissions WHERE user_id = @userId
                ORDER BY menu_code, submenu_code;", new { userId }).ToList();
    }

    /// <summary>
    /// Replaces the user's overrides, using the same Id and "*" defaults as
    /// SaveRoleMenuPermissions.
    /// </summary>
    public void SaveUserMenuPermissions(string userId, System.Collections.Generic.List<BravoLia.Core.Models.UserMenuPermission> overrides)
    {
        using var connection = _context.CreateConnection();
        connection.Execute("DELETE FROM user_menu_permissions WHERE user_id = @userId;", new { userId });

        foreach (var o in overrides)
        {
            connection.Execute(@"
                    INSERT OR REPLACE INTO user_menu_permissions (id, user_id, menu_code, submenu_code, is_visible, can_read, can_create, can_update, can_delete)
                    VALUES (@Id, @UserId, @MenuCode, @SubMenuCode, @IsVisible, @CanRead, @CanCreate, @CanUpdate, @CanDelete);",
                new
                {
                    Id = string.IsNullOrEmpty(o.Id) ? Guid.NewGuid().ToString() : o.Id,
                    UserId = userId,
                    o.MenuCode,
                    SubMenuCode = string.IsNullOrEmpty(o.SubMenuCode) ? "*" : o.SubMenuCode,
                    IsVisible = o.IsVisible,
                    CanRead = o.CanRead,
                    CanCreate = o.CanCreate,
                    CanUpdate = o.CanUpdate,
                    CanDelete = o.CanDelete,
                });
        }
    }

    /// <summary>
    /// With no override rows left, GetEffectivePermissions resolves this user from role rows and
    /// the admin default alone.
    /// </summary>
    public void ClearUserMenuPermissions(string userId)
    {
        using var connection = _context.CreateConnection();
        connection.Execute("DELETE FROM user_menu_permissions WHERE user_id = @userId;", new { userId });
    }

    /// <summary>
    /// Builds one entry per menu catalog item. For the role rows and the override rows separately,
    /// the exact submenu row is tried first and then the menu's "*" row. Each flag is taken from
    /// the override if one matched, otherwise from the role row, otherwise from the admin default.
    /// </summary>
    public System.Collections.Generic.List<BravoLia.Core.Models.EffectiveMenuPermission> GetEffectivePermissions(string userId, string roleCode, Guid tenantId)
    {
        using var connection = _context.CreateConnection();
        // Resolves the role by code or id; no match becomes an empty string, so the role rows are
        // then not queried.
        var roleId = connection.ExecuteScalar<string>(@"
                SELECT id FROM roles WHERE (code = @roleCode OR id = @roleCode)
                AND (tenant_id = @tId OR tenant_id = '11111111-1111-1111-1111-111111111111' OR is_system = 1)
                LIMIT 1;", new { roleCode, tId = tenantId.ToString() }) ?? "";

        var rolePerms = string.IsNullOrEmpty(roleId)
            ? new System.Collections.Generic.List<BravoLia.Core.Models.RoleMenuPermission>()
            : GetRoleMenuPermissions(roleId).ToList();

        // An empty userId means no overrides are read.
        var userOverrides = string.IsNullOrEmpty(userId)
            ? new System.Collections.Generic.List<BravoLia.Core.Models.UserMenuPermission>()
            : GetUserMenuPermissions(userId).ToList();

        var allMenus = BravoLia.Core.Models.MenuCatalog.GetAllMenus();
        var result = new System.Collections.Generic.List<BravoLia.Core.Models.EffectiveMenuPermission>();

        foreach (var menu in allMenus)
        {
            // Example: an item "A1" with parent "A" gives menuCode "A" and subCode "A1"; a
            // top-level item "A" gives "A" and "*".
            var menuCode = menu.ParentMenuCode ?? menu.MenuCode;
            var subCode = menu.ParentMenuCode != null ? menu.MenuCode : "*";

            var rp = rolePerms.FirstOrDefault(p => p.MenuCode == menuCode && p.SubMenuCode == subCode)
                     ?? rolePerms.FirstOrDefault(p => p.MenuCode == menuCode && p.SubMenuCode == "*");

            var uo = userOverrides.FirstOrDefault(o => o.MenuCode == menuCode && o.SubMenuCode == subCode)
                     ?? userOverrides.FirstOrDefault(o => o.MenuCode == menuCode && o.SubMenuCode == "*");

            // Applies only when neither an override nor a role row matched: SUPER_ADMIN and ADMIN
            // then get every flag true, and other roles get false.
            var isAdmin = roleCode == "SUPER_ADMIN" || roleCode == "ADMIN";

            var effective = new BravoLia.Core.Models.EffectiveMenuPermission
            {
                MenuCode = menuCode,
                MenuLabel = menu.ParentMenuCode != null
                    ? allMenus.FirstOrDefault(c => c.MenuCode == menuCode)?.MenuLabel ?? menuCode
                    : menu.MenuLabel,
                SubMenuCode = subCode,
                SubMenuLabel = menu.MenuLabel,
                ParentMenuCode = menu.ParentMenuCode,
                SortOrder = menu.SortOrder,
                IsVisible = uo?.IsVisible ?? rp?.IsVisible ?? isAdmin,
                CanRead = uo?.CanRead ?? rp?.CanRead ?? isAdmin,
                CanCreate = uo?.CanCreate ?? rp?.CanCreate ?? isAdmin,
                CanUpdate = uo?.CanUpdate ?? rp?.CanUpdate ?? isAdmin,
                CanDelete = uo?.CanDelete ?? rp?.CanDelete ?? isAdmin,
                IsOverridden = uo != null,
            };

            result.Add(effective);
        }

        return result;
    }

    /// <summary>
    /// Checks one action against the freshly built effective list, using the exact submenu entry
    /// first and the "*" entry second. The action is compared case-insensitively. Every action
    /// except VISIBLE also requires IsVisible, and unknown actions are treated as READ. When no
    /// entry matches, only SUPER_ADMIN and ADMIN are allowed.
    /// </summary>
    public bool HasMenuPermission(string userId, string roleCode, Guid tenantId, string menuCode, string subMenuCode, string action)
    {
        var perms = GetEffectivePermissions(userId, roleCode, tenantId);
        var perm = perms.FirstOrDefault(p => p.MenuCode == menuCode && p.SubMenuCode == subMenuCode)
                    ?? perms.FirstOrDefault(p => p.MenuCode == menuCode && p.SubMenuCode == "*");

        if (perm == null) return roleCode == "SUPER_ADMIN" || roleCode == "ADMIN";

        return action.ToUpperInvariant() switch
        {
            "READ" => perm.IsVisible && perm.CanRead,
            "CREATE" => perm.IsVisible && perm.CanCreate,
            "UPDATE" => perm.IsVisible && perm.CanUpdate,
            "DELETE" => perm.IsVisible && perm.CanDelete,
            "VISIBLE" => perm.IsVisible,
            _ => perm.IsVisible && perm.CanRead
        };
    }

    /// <summary>
    /// Uses the same role resolution as GetEffectivePermissions, returning null when nothing
    /// matches.
    /// </summary>
    public string? GetRoleIdByCode(Guid tenantId, string roleCode)
    {
        using var connection = _context.CreateConnection();
        return connection.ExecuteScalar<string>(@"
                SELECT id FROM roles WHERE (code = @roleCode OR id = @roleCode)
                AND (tenant_id = @tId OR tenant_id = '11111111-1111-1111-1111-111111111111' OR is_system = 1)
                LIMIT 1;", new { roleCode, tId = tenantId.ToString() });
    }
}
