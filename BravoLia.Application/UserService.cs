/*
 * Manages user accounts, login and menu permissions by checking input and then calling the user,
 * role, audit and security-policy repositories. Creating, updating, changing the password,
 * toggling status and deleting each follow the same order: validate, normalize the caller's User
 * object, persist it, then write one audit entry. Role codes are resolved against the tenant's
 * stored roles first and the built-in StandardRoles table second. Password rules come from the
 * tenant policy when a policy repository and policy exist, and otherwise default to length 4 with
 * no complexity. The permission-tree methods turn effective menu permissions into a
 * module/menu/action tree and flatten the edited tree back into role or user rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Security;

namespace BravoLia.Application
{
    public class UserService
    {
        /// <summary>
        /// Each repository is set once in the constructor and shared by every method, so an
        /// instance carries no per-call state of its own.
        /// </summary>
        private readonly UserRepository _userRepo;
        private readonly RoleAndPermissionRepository _roleRepo;
        private readonly AuditRepository _auditRepo;
        /// <summary>
        /// May be null; every password check then uses the defaults of length 4 with no complexity.
        /// </summary>
        private readonly SecurityPolicyRepository _securityPolicyRepo;

        /// <summary>
        /// Built-in role codes mapped to display labels. Keys compare case-insensitively, so
        /// "cashier" finds the CASHIER entry. The table is used when the tenant has no stored
        /// roles, and as the second lookup when a user's RoleId matches no stored role.
        /// </summary>
        private static readonly Dictionary<string, string> StandardRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SUPER_ADMIN", "Super Administrateur" },
            { "ADMIN", "Administrateur" },
            { "MANAGER", "Gérant / Superviseur" },
            { "CASHIER", "Caissier / Opérateur Vente" },
            { "STOCK", "Gestionnaire de Stock" },
            { "ACCOUNTANT", "Comptable" },
            { "SELLER", "Vendeur / Commercial" },
            { "SERVER", "Serveur Restaurant" },
            { "DELIVERY", "Livreur / Chauffeur" },
            { "FLEET", "Gestionnaire de Flotte" }
        };

        /// <summary>
        /// The security policy repository is optional, so callers that pass only three repositories
        /// get the default password rules.
        /// </summary>
        public UserService(
            UserRepository userRepo, 
            RoleAndPermissionRepository roleRepo, 
            AuditRepository auditRepo,
            SecurityPolicyRepository securityPolicyRepo = null)
        {
            _userRepo = userRepo;
            _roleRepo = roleRepo;
            _auditRepo = auditRepo;
            _securityPolicyRepo = securityPolicyRepo;
        }

        // ==========================================
        // GESTION DES UTILISATEURS
        // ==========================================

        public IEnumerable<User> GetUsers(Guid tenantId)
        {
            // Passes only the tenant and null for the three remaining repository arguments.
            return _userRepo.GetAll(tenantId, null, null, null);
        }

        public User GetUserById(Guid id)
        {
            return _userRepo.GetById(id);
        }

        /// <summary>
        /// Returns the tenant's stored roles, or, when the tenant has none, the ten StandardRoles
        /// entries marked as system and active.
        /// </summary>
        public IEnumerable<Role> GetAvailableRoles(Guid tenantId)
        {
            var roles = _roleRepo.GetRoles(tenantId).ToList();
            if (!roles.Any())
            {
                // Fallback immédiat si aucun rôle n'est seedé par défaut en base de données
                return StandardRoles.Select(kv => new Role
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    Code = kv.Key,
                    Name = kv.Value,
                    Description = kv.Value,
                    IsSystem = true,
                    IsActive = true
                });
            }
            return roles;
        }

        public (bool Success, string Message, User CreatedUser) CreateUser(
            User user, 
            string password, 
            string confirmPassword, 
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId)
        {
            // Rejects an empty tenant only when a user is given. A null user passes Guid.Empty
            // through, and the main overload then returns the invalid-data message.
            if (user != null && user.TenantId == Guid.Empty) return (false, "Le tenant de l'utilisateur est obligatoire.", null);
            // The tenant is taken from the user, which the check above has just confirmed is set.
            return CreateUser(user?.TenantId ?? Guid.Empty, user, password, confirmPassword, actorUserId, actorUserName, terminalId);
        }

        public (bool Success, string Message, User CreatedUser) CreateUser(
            Guid tenantId,
            User user, 
            string password, 
            string confirmPassword, 
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId)
        {
            // Every failure below returns a null CreatedUser. Steps that ran before the failure
            // may already have changed the passed-in object, such as TenantId, RoleId and
            // RoleName, but nothing is persisted until Create.
            if (user == null) return (false, "Données utilisateur invalides.", null);
            if (string.IsNullOrWhiteSpace(user.Username)) return (false, "Le nom d'utilisateur est obligatoire.", null);

            var username = user.Username.Trim();
            // A non-empty tenantId argument overrides the user's own TenantId. When the argument
            // is Guid.Empty, the user's value is kept.
            user.TenantId = tenantId != Guid.Empty ? tenantId : user.TenantId;

            // 1. Check username
            if (_userRepo.ExistsUsername(username, user.TenantId, null))
                return (false, $"Le nom d'utilisateur « {username} » est déjà utilisé.", null);

            // 2. Role validation from the new dynamic RoleAndPermissionRepository
            var roles = _roleRepo.GetRoles(user.TenantId).ToList();
            // RoleId may hold a role's code, its Id as a string, or its name, and each is compared
            // case-insensitively. For example, "manager" matches a stored role whose Code is
            // "MANAGER".
            var selectedRole = roles.FirstOrDefault(r => r.Code.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Id.ToString().Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Name.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase));
            
            // After the match, RoleId always holds the role's canonical Code, whatever form the
            // caller supplied.
            if (selectedRole != null)
            {
                user.RoleId = selectedRole.Code;
                user.RoleName = selectedRole.Name;
            }
            else if (StandardRoles.TryGetValue(user.RoleId ?? "", out string sysRoleLabel))
            {
                // This branch runs only after a key match, so RoleId is non-null here and is
                // upper-cased. For example, "stock" is stored as "STOCK" with the label
                // "Gestionnaire de Stock".
                user.RoleId = (user.RoleId ?? "ADMIN").ToUpperInvariant();
                user.RoleName = sysRoleLabel;
            }
            else
            {
                return (false, $"Le rôle sélectionné « {user.RoleId} » n'existe pas dans le système.", null);
            }

            // 3. Password validation
            if (string.IsNullOrWhiteSpace(password))
                return (false, "Le mot de passe est obligatoire pour la création d'un utilisateur.", null);
            
            // An ordinal string comparison. It runs before the policy rules are loaded, so a
            // mismatch is reported even when both values would fail the policy.
            if (password != confirmPassword)
                return (false, "Les mots de passe ne correspondent pas.", null);

            // Default rules apply when there is no policy repository or when it returns no policy
            // for the tenant.
            int minPwd = 4;
            bool requireComplex = false;
            if (_securityPolicyRepo != null)
            {
                var policy = _securityPolicyRepo.GetPolicy(user.TenantId);
                if (policy != null)
                {
                    minPwd = policy.MinPasswordLength;
                    requireComplex = policy.RequireComplexPassword;
                }
            }

            // The policy check comes last among the password checks, and its message is passed on
            // as the failure text.
            if (!SecurityService.ValidatePassword(password, minPwd, requireComplex, out string validationError))
                return (false, validationError, null);

            // 4. Set properties
            user.PasswordHash = SecurityService.HashPassword(password);
            // The trimmed username is stored, matching the value that was checked for duplicates.
            user.Username = username;
            user.FirstName = user.FirstName?.Trim() ?? string.Empty;
            user.LastName = user.LastName?.Trim() ?? string.Empty;
            // For example, FirstName " Ana " and a null LastName give "Ana". When both are empty,
            // the fallback below uses the username.
            user.FullName = (user.FirstName + " " + user.LastName).Trim();
            if (string.IsNullOrWhiteSpace(user.FullName)) user.FullName = username;
            user.Email = user.Email?.Trim() ?? string.Empty;
            user.Phone = user.Phone?.Trim() ?? string.Empty;
            
            // An empty Status defaults to "ACTIF". IsActive is then derived from it by an exact,
            // case-sensitive comparison, so "actif" would yield IsActive false.
            user.Status = string.IsNullOrWhiteSpace(user.Status) ? "ACTIF" : user.Status;
            user.IsActive = user.Status == "ACTIF";
            // Both timestamps take separate UtcNow reads, so they can differ by a few ticks.
            user.CreatedAt = DateTime.UtcNow;
            user.UpdatedAt = DateTime.UtcNow;

            // 5. Persist
            _userRepo.Create(user);

            // 6. Log Audit
            _auditRepo.Log(new AuditLog
            {
                UserId = actorUserId,
                UserName = actorUserName,
                TerminalId = terminalId,
                Action = "USER_CREATED",
                EntityType = "User",
                EntityId = user.Id,
                NewValue = $"Création de l'utilisateur '{user.Username}' ({user.DisplayName}) - Rôle: {user.RoleName}",
                CreatedAt = DateTime.UtcNow
            });

            // Returns the same User instance that was passed in, now holding its hash, normalized
            // fields and any Id set by Create.
            return (true, "Utilisateur créé avec succès.", user);
        }

        public (bool Success, string Message) UpdateUser(
            User user, 
            string newPassword,
            string confirmPassword,
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId)
        {
            // Unlike CreateUser, this method requires FirstName, LastName and RoleId, and it never
            // defaults Status.
            if (user == null) return (false, "Données utilisateur invalides.");
            if (string.IsNullOrWhiteSpace(user.Username)) return (false, "Le nom d'utilisateur est obligatoire.");

            // The trimmed username is checked with the user's own Id excluded, so a user that
            // keeps its current name is not reported as a duplicate.
            var username = user.Username.Trim();

            // 1. Check username duplicate (excluding self)
            if (_userRepo.ExistsUsername(username, user.TenantId, user.Id))
                return (false, $"Le nom d'utilisateur « {username} » est déjà utilisé par un autre compte.");

            // 2. Validation
            if (string.IsNullOrWhiteSpace(user.FirstName)) return (false, "Le prénom est obligatoire.");
            // The name checks run before the role lookup, so a blank name is reported even if the
            // role is also invalid.
            if (string.IsNullOrWhiteSpace(user.LastName)) return (false, "Le nom est obligatoire.");

            // 2b. Role validation from the new dynamic RoleAndPermissionRepository
            if (string.IsNullOrWhiteSpace(user.RoleId))
            {
                return (false, "Le rôle est obligatoire.");
            }

            // Uses the same resolution as CreateUser: stored roles by code, Id or name first, then
            // StandardRoles, else rejection.
            var roles = _roleRepo.GetRoles(user.TenantId).ToList();
            var selectedRole = roles.FirstOrDefault(r => r.Code.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Id.ToString().Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Name.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase));
            
            if (selectedRole != null)
            {
                user.RoleId = selectedRole.Code;
                user.RoleName = selectedRole.Name;
            }
            else if (StandardRoles.TryGetValue(user.RoleId ?? "", out string sysRoleLabel))
            {
                user.RoleId = (user.RoleId ?? "ADMIN").ToUpperInvariant();
                user.RoleName = sysRoleLabel;
            }
            else
            {
                return (false, $"Le rôle sélectionné « {user.RoleId} » n'existe pas dans le système.");
            }

            // 3. Apply updates
            user.Username = username;
            // The name null checks above make direct Trim calls safe here. Unlike CreateUser,
            // FullName is not replaced by the username, although it cannot be empty because both
            // names are non-blank.
            user.FirstName = user.FirstName.Trim();
            user.LastName = user.LastName.Trim();
            user.FullName = (user.FirstName + " " + user.LastName).Trim();
            user.Email = user.Email?.Trim() ?? string.Empty;
            user.Phone = user.Phone?.Trim() ?? string.Empty;

            // A null or unrecognized Status leaves IsActive false, since only the exact "ACTIF"
            // counts as active.
            user.IsActive = user.Status == "ACTIF";
            user.UpdatedAt = DateTime.UtcNow;

            // 4. Handle password change if provided
            if (!string.IsNullOrWhiteSpace(newPassword))
            {
                // The fields above are already trimmed on the caller's object when a password
                // mismatch or policy failure returns here, but Update is never reached.
                if (newPassword != confirmPassword)
                    return (false, "Les mots de passe ne correspondent pas.");

                // A blank newPassword skips this block, so the stored PasswordHash is left as it
                // was on the passed-in object.
                int minPwd = 4;
                bool requireComplex = false;
                if (_securityPolicyRepo != null)
                {
                    var policy = _securityPolicyRepo.GetPolicy(user.TenantId);
                    if (policy != null)
                    {
                        minPwd = policy.MinPasswordLength;
                        requireComplex = policy.RequireComplexPassword;
                    }
                }

                if (!SecurityService.ValidatePassword(newPassword, minPwd, requireComplex, out string vErr))
                    return (false, vErr);

                // The hash is replaced only after the password passes validation, so it is
                // persisted in the same Update call as the other fields.
                user.PasswordHash = SecurityService.HashPassword(newPassword);
            }

            // 5. Persist
            _userRepo.Update(user);

            // 6. Log Audit
            _auditRepo.Log(new AuditLog
            {
                UserId = actorUserId,
                UserName = actorUserName,
                TerminalId = terminalId,
                Action = "USER_UPDATED",
                EntityType = "User",
                EntityId = user.Id,
                NewValue = $"Mise à jour des informations pour l'utilisateur '{user.Username}'",
                CreatedAt = DateTime.UtcNow
            });

            return (true, "Utilisateur mis à jour avec succès.");
        }

        public (bool Success, string Message) ChangePassword(
            Guid userId, 
            string newPassword, 
            string confirmPassword, 
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId,
            string oldPassword = null,
            string currentPassword = null)
        {
            // oldPassword takes precedence, and currentPassword is used only when oldPassword is
            // blank.
            string effectiveOldPassword = !string.IsNullOrWhiteSpace(oldPassword) ? oldPassword : currentPassword;
            // The user is loaded by Id so its stored hash and tenant policy can be used.
            var user = _userRepo.GetById(userId);
            if (user == null) return (false, "Utilisateur introuvable.");

            // Verify current password if provided
            if (!string.IsNullOrWhiteSpace(effectiveOldPassword))
            {
                // The current password is verified only when one was supplied. When both are
                // blank, the method goes on to the new-password checks.
                if (!SecurityService.VerifyPassword(effectiveOldPassword, user.PasswordHash))
                    return (false, "Le mot de passe actuel est incorrect.");
            }

            // An ordinal comparison, so two null values count as matching and are left to
            // ValidatePassword.
            if (newPassword != confirmPassword)
                return (false, "La confirmation ne correspond pas au nouveau mot de passe.");

            // Same policy defaults as the create and update paths: length 4 and no complexity
            // unless the tenant's policy says otherwise.
            int minPwd = 4;
            bool requireComplex = false;
            if (_securityPolicyRepo != null)
            {
                var policy = _securityPolicyRepo.GetPolicy(user.TenantId);
                if (policy != null)
                {
                    minPwd = policy.MinPasswordLength;
                    requireComplex = policy.RequireComplexPassword;
                }
            }

            if (!SecurityService.ValidatePassword(newPassword, minPwd, requireComplex, out string validationError))
                return (false, validationError);

            string hash = SecurityService.HashPassword(newPassword);
            // Writes only the hash through a dedicated repository call, not the whole user, and
            // passes forceChange false.
            _userRepo.UpdatePassword(userId, hash, forceChange: false);

            _auditRepo.Log(new AuditLog
            {
                UserId = actorUserId,
                UserName = actorUserName,
                TerminalId = terminalId,
                Action = "USER_PASSWORD_CHANGED",
                EntityType = "User",
                EntityId = userId,
                NewValue = $"Changement de mot de passe pour l'utilisateur '{user.Username}'",
                CreatedAt = DateTime.UtcNow
            });

            return (true, "Mot de passe modifié avec succès.");
        }

        /// <summary>
        /// The same method both enables and disables a user; activate chooses the status string,
        /// the IsActive flag and the audit action.
        /// </summary>
        public (bool Success, string Message) ToggleUserStatus(
            Guid userId, 
            bool activate, 
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId)
        {
            var user = _userRepo.GetById(userId);
            if (user == null) return (false, "Utilisateur introuvable.");

            // Only the actor disabling its own account is blocked. An actor re-enabling itself is
            // allowed.
            if (userId == actorUserId && !activate)
            {
                return (false, "Vous ne pouvez pas désactiver votre propre compte administrateur.");
            }

            string newStatus = activate ? "ACTIF" : "INACTIF";
            // Status and the active flag are written together, "ACTIF" with true or "INACTIF" with
            // false, which keeps them consistent with the check that Authenticate makes.
            _userRepo.SetStatus(userId, newStatus, activate);

            // OldValue below comes from the user loaded before SetStatus, so the audit entry
            // records the status as it was before the change.
            string logAction = activate ? "USER_ENABLED" : "USER_DISABLED";
            _auditRepo.Log(new AuditLog
            {
                UserId = actorUserId,
                UserName = actorUserName,
                TerminalId = terminalId,
                Action = logAction,
                EntityType = "User",
                EntityId = userId,
                OldValue = user.Status,
                NewValue = newStatus,
                CreatedAt = DateTime.UtcNow
            });

            return (true, activate ? $"Utilisateur '{user.Username}' activé avec succès." : $"Utilisateur '{user.Username}' désactivé avec succès.");
        }

        public (bool Success, string Message) DeleteUser(
            Guid userId, 
            Guid actorUserId, 
            string actorUserName, 
            Guid terminalId)
        {
            var user = _userRepo.GetById(userId);
            if (user == null) return (false, "Utilisateur introuvable.");

            // The self-check runs after the lookup, so a missing user is reported as not found
            // even when it is the actor's own Id.
            if (userId == actorUserId)
            {
                return (false, "Vous ne pouvez pas supprimer votre propre compte.");
            }

            // Check if user can be deleted physically
            bool canPhysical = _userRepo.CanDeletePhysically(userId, out string blockReason);

            // The repository decides between removing the row and a soft delete. Either way the
            // method reports success.
            if (canPhysical)
            {
                _userRepo.DeletePhysically(userId);
            }
            else
            {
                _userRepo.SoftDelete(userId);
            }

            // Both kinds of deletion are logged as USER_DELETED, and NewValue records which one
            // was applied.
            _auditRepo.Log(new AuditLog
            {
                UserId = actorUserId,
                UserName = actorUserName,
                TerminalId = terminalId,
                Action = "USER_DELETED",
                EntityType = "User",
                EntityId = userId,
                OldValue = user.Username,
                NewValue = canPhysical ? "Suppression physique" : "Suppression logique (Désactivation avec conservation historique)",
                CreatedAt = DateTime.UtcNow
            });

            // The returned message tells the caller whether the account was removed or kept as
            // disabled with its history.
            string responseMsg = canPhysical 
                ? $"Utilisateur '{user.Username}' supprimé avec succès." 
                : $"Utilisateur '{user.Username}' désactivé et archivé (historique métier conservé).";

            return (true, responseMsg);
        }

        // ==========================================
        // AUTHENTIFICATION & LOGS ACCÈS
        // ==========================================

        public (bool Success, string Message, User LoggedUser) Authenticate(
            string username, 
            string password, 
            Guid tenantId, 
            Guid terminalId)
        {
            // Checks run in this order: blank input, unknown user, inactive or blocked account,
            // lockout, then password. Each failure returns a null user.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return (false, "Veuillez saisir un nom d'utilisateur et un mot de passe.", null);

            // The username is trimmed for the lookup, but the untrimmed value is the one written
            // to the audit entries below.
            var user = _userRepo.GetByUsername(username.Trim(), tenantId);
            if (user == null)
            {
                _auditRepo.Log(new AuditLog
                {
                    UserId = Guid.Empty,
                    UserName = username,
                    TerminalId = terminalId,
                    Action = "LOGIN_FAILED",
                    EntityType = "User",
                    NewValue = $"Tentative de connexion avec utilisateur inconnu : '{username}'",
                    CreatedAt = DateTime.UtcNow
                });
                // An unknown user and a wrong password return the same message, so the reply does
                // not tell the caller which one failed.
                return (false, "Nom d'utilisateur ou mot de passe incorrect.", null);
            }

            // All three conditions must hold to log in: IsActive true, Status exactly "ACTIF" and
            // AllowLogin true.
            if (!user.IsActive || user.Status != "ACTIF" || !user.AllowLogin)
            {
                _auditRepo.Log(new AuditLog
                {
                    UserId = user.Id,
                    UserName = user.Username,
                    TerminalId = terminalId,
                    Action = "LOGIN_FAILED",
                    EntityType = "User",
                    EntityId = user.Id,
                    NewValue = $"Tentative de connexion sur compte inactif/bloqué : '{username}' (Statut: {user.Status})",
                    CreatedAt = DateTime.UtcNow
                });
                return (false, "Votre compte est désactivé ou suspendu. Contactez un administrateur.", null);
            }

            // Check lockout
            bool isLocked = user.LockedUntil.HasValue && user.LockedUntil.Value > DateTime.UtcNow;
            // LockedUntil is only read here and is not set anywhere in this class. A locked
            // account returns without writing an audit entry.
            if (isLocked)
            {
                // The stored UTC time is shown in the machine's local time as hours and minutes
                // only.
                return (false, $"Compte temporairement verrouillé jusqu'à {user.LockedUntil.Value.ToLocalTime():HH:mm}. Contactez un administrateur.", null);
            }

            // Verify password
            if (!SecurityService.VerifyPassword(password, user.PasswordHash))
            {
                _auditRepo.Log(new AuditLog
                {
                    UserId = user.Id,
                    UserName = user.Username,
                    TerminalId = terminalId,
                    Action = "LOGIN_FAILED",
                    EntityType = "User",
                    EntityId = user.Id,
                    NewValue = $"Mot de passe invalide pour l'utilisateur '{username}'",
                    CreatedAt = DateTime.UtcNow
                });

                // A wrong password writes LOGIN_FAILED and returns, and it does not change any
                // counter or the lockout in this method.
                return (false, "Nom d'utilisateur ou mot de passe incorrect.", null);
            }

            // Password correct: log success and update login stats
            _userRepo.UpdateLastLogin(user.Id, DateTime.UtcNow);
            // The returned object is updated in memory to match the repository write, although the
            // two UtcNow reads can differ slightly.
            user.LastLoginAt = DateTime.UtcNow;

            _auditRepo.Log(new AuditLog
            {
                UserId = user.Id,
                UserName = user.Username,
                TerminalId = terminalId,
                Action = "LOGIN_SUCCESS",
                EntityType = "User",
                EntityId = user.Id,
                NewValue = $"Connexion réussie de l'utilisateur '{user.Username}' ({user.DisplayName}) - Rôle: {user.RoleName}",
                CreatedAt = DateTime.UtcNow
            });

            return (true, "Connexion réussie.", user);
        }

        /// <summary>
        /// Only writes a LOGOUT audit entry. No session or user state is changed here.
        /// </summary>
        public void LogLogout(Guid userId, string username, Guid terminalId)
        {
            _auditRepo.Log(new AuditLog
            {
                UserId = userId,
                UserName = username,
                TerminalId = terminalId,
                Action = "LOGOUT",
                EntityType = "User",
                EntityId = userId,
                NewValue = $"Déconnexion de l'utilisateur '{username}'",
                CreatedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Reads from the audit repository, so the entries come from what Authenticate and
        /// LogLogout logged. The limit defaults to 100.
        /// </summary>
        public IEnumerable<AuditLog> GetLoginHistory(int limit = 100)
        {
            return _auditRepo.GetLoginHistory(limit);
        }

        public IEnumerable<string> GetUserPermissions(Guid tenantId, string roleId)
        {
            // The roleId argument is passed to the repository as a role code.
            return _roleRepo.GetRolePermissionCodesByRoleCode(tenantId, roleId);
        }

        public void EnsureDefaultUsers(Guid tenantId)
        {
            _userRepo.EnsureDefaultUsersSeeded(tenantId);
        }

        // ==========================================
        // GESTION AVANCÉE DES DROITS PAR MODULE ET ACTION
        // ==========================================

        public IEnumerable<RoleMenuPermission> GetRoleMenuPermissions(Guid tenantId, string roleCode)
        {
            // The role is addressed by its code, the same form that CreateUser and UpdateUser
            // store in User.RoleId.
            return _roleRepo.GetRoleMenuPermissionsByCode(tenantId, roleCode);
        }

        public void SaveRoleMenuPermissions(Guid tenantId, string roleCode, System.Collections.Generic.List<RoleMenuPermission> permissions)
        {
            // The code is resolved to the repository's role id first. When it resolves to null or
            // empty, the method returns without saving or reporting anything.
            string roleId = _roleRepo.GetRoleIdByCode(tenantId, roleCode);
            if (!string.IsNullOrEmpty(roleId))
            {
                _roleRepo.SaveRoleMenuPermissions(roleId, permissions);
            }
        }

        public void SetAllRoleMenuPermissions(Guid tenantId, string roleCode, bool visible, bool read, bool create, bool update, bool delete)
        {
            // Uses the same code-to-id resolution as SaveRoleMenuPermissions, and also does
            // nothing silently for an unknown code.
            string roleId = _roleRepo.GetRoleIdByCode(tenantId, roleCode);
            if (!string.IsNullOrEmpty(roleId))
            {
                _roleRepo.SetAllRoleMenuPermissions(roleId, visible, read, create, update, delete);
            }
        }

        public IEnumerable<UserMenuPermission> GetUserMenuPermissions(Guid userId)
        {
            // The per-user methods below pass the user Guid to the repository as a string.
            return _roleRepo.GetUserMenuPermissions(userId.ToString());
        }

        public void SaveUserMenuPermissions(Guid userId, System.Collections.Generic.List<UserMenuPermission> overrides)
        {
            _roleRepo.SaveUserMenuPermissions(userId.ToString(), overrides);
        }

        public void ClearUserMenuPermissions(Guid userId)
        {
            _roleRepo.ClearUserMenuPermissions(userId.ToString());
        }

        /// <summary>
        /// The repository combines the role's and the user's permissions. GetPermissionTree uses
        /// this to set its checkboxes.
        /// </summary>
        public System.Collections.Generic.List<EffectiveMenuPermission> GetEffectivePermissions(Guid userId, string roleCode, Guid tenantId)
        {
            return _roleRepo.GetEffectivePermissions(userId.ToString(), roleCode, tenantId);
        }

        public bool HasMenuPermission(Guid userId, string roleCode, Guid tenantId, string menuCode, string subMenuCode, string action)
        {
            return _roleRepo.HasMenuPermission(userId.ToString(), roleCode, tenantId, menuCode, subMenuCode, action);
        }

        public System.Collections.Generic.List<MenuDefinition> GetAllMenuDefinitions()
        {
            // Reads the static menu catalog, which does not depend on the tenant.
            return MenuCatalog.GetAllMenus();
        }

        public System.Collections.Generic.List<PermissionTreeNodeViewModel> GetPermissionTree(Guid tenantId, string roleCode, Guid? userId)
        {
            // A null or empty userId becomes Guid.Empty, so the role's permissions are used alone.
            // A null roleCode becomes "ADMIN".
            var effective = userId.HasValue && userId.Value != Guid.Empty
                ? GetEffectivePermissions(userId.Value, roleCode ?? "ADMIN", tenantId)
                : GetEffectivePermissions(Guid.Empty, roleCode ?? "ADMIN", tenantId);

            // Each top-level menu becomes a MODULE node with one MENU node per submenu, and each
            // MENU node has four ACTION children.
            var mainMenus = MenuCatalog.GetMainMenus();
            var tree = new System.Collections.Generic.List<PermissionTreeNodeViewModel>();

            foreach (var main in mainMenus)
            {
                var mainNode = new PermissionTreeNodeViewModel
                {
                    Code = main.MenuCode,
                    Title = main.MenuLabel,
                    Icon = main.Icon ?? "📁",
                    NodeType = "MODULE",
                    ActionKey = "MODULE",
                    IsExpanded = false
                };

                var subMenus = MenuCatalog.GetSubMenus(main.MenuCode);
                // A module without submenus gets one MENU node that stands for the module itself,
                // so its actions can still be edited.
                if (!subMenus.Any())
                {
                    subMenus = new System.Collections.Generic.List<MenuDefinition> { main };
                }

                foreach (var sub in subMenus)
                {
                    // An exact submenu row wins over the module's "*" wildcard row. For example,
                    // with only a "*" row granting read, every submenu of that module shows READ
                    // checked.
                    var perm = effective.FirstOrDefault(p => p.MenuCode == main.MenuCode && p.SubMenuCode == sub.MenuCode) 
                               ?? effective.FirstOrDefault(p => p.MenuCode == main.MenuCode && p.SubMenuCode == "*");

                    var menuNode = new PermissionTreeNodeViewModel
                    {
                        Code = sub.MenuCode,
                        ParentCode = main.MenuCode,
                        Title = sub.MenuLabel,
                        Icon = sub.Icon ?? "📄",
                        NodeType = "MENU",
                        ParentNode = mainNode,
                        IsExpanded = false
                    };

                    // CRUD child actions
                    var readNode = new PermissionTreeNodeViewModel
                    {
                        Code = sub.MenuCode + ".READ",
                        ParentCode = sub.MenuCode,
                        Title = "Afficher & Consulter",
                        Icon = "👁️",
                        NodeType = "ACTION",
                        ActionKey = "READ",
                        ParentNode = menuNode,
                        IsChecked = perm?.CanRead ?? false
                    };
                    // When neither the exact row nor the wildcard row exists, perm is null and
                    // every action starts unchecked.
                    menuNode.Children.Add(readNode);

                    var createNode = new PermissionTreeNodeViewModel
                    {
                        Code = sub.MenuCode + ".CREATE",
                        ParentCode = sub.MenuCode,
                        Title = "Créer & Ajouter",
                        Icon = "➕",
                        NodeType = "ACTION",
                        ActionKey = "CREATE",
                        ParentNode = menuNode,
                        IsChecked = perm?.CanCreate ?? false
                    };
                    menuNode.Children.Add(createNode);

                    var updateNode = new PermissionTreeNodeViewModel
                    {
                        Code = sub.MenuCode + ".UPDATE",
                        ParentCode = sub.MenuCode,
                        Title = "Modifier & Éditer",
                        Icon = "✏️",
                        NodeType = "ACTION",
                        ActionKey = "UPDATE",
                        ParentNode = menuNode,
                        IsChecked = perm?.CanUpdate ?? false
                    };
                    menuNode.Children.Add(updateNode);

                    var deleteNode = new PermissionTreeNodeViewModel
                    {
                        Code = sub.MenuCode + ".DELETE",
                        ParentCode = sub.MenuCode,
                        Title = "Supprimer & Annuler",
                        Icon = "🗑️",
                        NodeType = "ACTION",
                        ActionKey = "DELETE",
                        IsSensitive = true,
                        ParentNode = menuNode,
                        IsChecked = perm?.CanDelete ?? false
                    };
                    // DELETE is the only action node marked sensitive.
                    menuNode.Children.Add(deleteNode);

                    // Menu node check status depends on child actions
                    menuNode.UpdateFromChildren();

                    // Each menu node is added only after its own state has been derived from its
                    // four actions.
                    mainNode.Children.Add(menuNode);
                }

                // Compute main node status from subs
                mainNode.UpdateFromChildren();

                // The main node is updated only after all its menu nodes are attached, so its
                // state reflects every child.
                tree.Add(mainNode);
            }

            return tree;
        }

        public void SavePermissionTree(Guid tenantId, string roleCode, Guid? userId, System.Collections.Generic.List<PermissionTreeNodeViewModel> tree)
        {
            // A null tree saves nothing. An empty list still reaches the save calls below with an
            // empty permission list.
            if (tree == null) return;

            // Only one of these lists is filled, chosen by the same userId and roleCode test that
            // picks the save call at the end.
            var rolePerms = new System.Collections.Generic.List<RoleMenuPermission>();
            var userPerms = new System.Collections.Generic.List<UserMenuPermission>();

            foreach (var main in tree)
            {
                foreach (var menu in main.Children)
                {
                    // check child actions
                    bool read = menu.Children.FirstOrDefault(c => c.ActionKey == "READ")?.IsChecked == true;
                    bool create = menu.Children.FirstOrDefault(c => c.ActionKey == "CREATE")?.IsChecked == true;
                    bool update = menu.Children.FirstOrDefault(c => c.ActionKey == "UPDATE")?.IsChecked == true;
                    bool delete = menu.Children.FirstOrDefault(c => c.ActionKey == "DELETE")?.IsChecked == true;

                    // Visibility is true if any action is checked, OR unless the menu node itself is unchecked
                    bool visible = menu.IsChecked != false || read || create || update || delete;

                    // A non-empty userId makes every row a user override. The role is used only
                    // when no user is given.
                    if (userId.HasValue && userId.Value != Guid.Empty)
                    {
                        userPerms.Add(new UserMenuPermission
                        {
                            UserId = userId.Value.ToString(),
                            MenuCode = main.Code,
                            SubMenuCode = menu.Code,
                            IsVisible = visible,
                            CanRead = read,
                            CanCreate = create,
                            CanUpdate = update,
                            CanDelete = delete
                        });
                    }
                    else if (!string.IsNullOrEmpty(roleCode))
                    {
                        // Role rows carry no role id. SaveRoleMenuPermissions resolves the code to
                        // an id when saving.
                        rolePerms.Add(new RoleMenuPermission
                        {
                            MenuCode = main.Code,
                            SubMenuCode = menu.Code,
                            IsVisible = visible,
                            CanRead = read,
                            CanCreate = create,
                            CanUpdate = update,
                            CanDelete = delete
                        });
                    }
                }
            }

            // When there is no user and roleCode is null or empty, the loop has built no rows and
            // nothing is saved.
            if (userId.HasValue && userId.Value != Guid.Empty)
            {
                SaveUserMenuPermissions(userId.Value, userPerms);
            }
            else if (!string.IsNullOrEmpty(roleCode))
            {
                SaveRoleMenuPermissions(tenantId, roleCode, rolePerms);
            }
        }
    }
}
