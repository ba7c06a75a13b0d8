/*
 * Describes an application user with hashed credentials, role, status, lockout counters and
 * soft-delete flags, plus display helpers for name, status colour and last login. Role is an alias
 * of RoleId, so both names share one value.
 */
using System;

namespace BravoLia.Core.Models
{
    public class User
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string PinCodeHash { get; set; } = string.Empty;
        public string RoleId { get; set; } = "CASHIER";
        public string Role { get => RoleId; set => RoleId = value; }
        public string Status { get; set; } = "ACTIF";
        public bool AllowLogin { get; set; } = true;
        public bool MustChangePassword { get; set; }
        public string Language { get; set; } = "FR";
        public Guid? PrimaryStoreId { get; set; }
        public string? AllowedTerminalsJson { get; set; }
        public string? AvatarUrl { get; set; }
        public bool IsActive { get; set; } = true;
        public int FailedLoginAttempts { get; set; }
        public DateTime? LockedUntil { get; set; }
        public DateTime? LastLoginAt { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // V1.1 Dynamic Permission Configuration dependency joins
        public string? RoleName { get; set; }
        public string? CashierCode { get; set; }
        public string? RoleDescription { get; set; }

        // Dynamic UI UX Display Helpers
        public string DisplayName => string.IsNullOrWhiteSpace(FullName) ? $"{FirstName} {LastName}".Trim() : FullName;
        
        /// <summary>
        /// Matches Status exactly and case-sensitively. Any value outside the four listed,
        /// including lower-case spellings, gets the default blue.
        /// </summary>
        public string StatusBadgeColor => Status switch
        {
            "ACTIF" => "#10B981",        // Emerald Green
            "INACTIF" => "#EF4444",      // Red
            "BLOQUÉ" => "#F59E0B",       // Amber
            "SUSPENDU" => "#6B7280",     // Gray
            _ => "#3B82F6"               // Blue
        };

        /// <summary>
        /// ToLocalTime converts using the machine's time zone and treats a value of unspecified
        /// kind as UTC. The '/' and ':' in the format follow the current culture's separators.
        /// </summary>
        public string LastLoginDisplay => LastLoginAt.HasValue 
            ? LastLoginAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") 
            : "Jamais connecté";
    }
}
