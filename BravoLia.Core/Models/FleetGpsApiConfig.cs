using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Per-tenant GPS provider settings.
    /// </summary>
    public class FleetGpsApiConfig
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string Provider { get; set; } = "TRACCAR"; // TRACCAR, ANYTRACK, CUSTOM_HTTP
        public bool UseHttps { get; set; }
        /// <summary>
        /// ProviderType is another name for Provider. Reading or writing either one changes the
        /// same value.
        /// </summary>
        public string ProviderType { get => Provider; set => Provider = value; }
        public string ServerUrl { get; set; } = "http://demo.traccar.org:8082";
        public string ApiKey { get; set; } = string.Empty;
        public int Port { get; set; } = 8082;
        public int RefreshIntervalSeconds { get; set; } = 15;
        public bool IsActive { get; set; } = true;

        // Health & Diagnostics Status Helpers
        public string ConnectionStatus { get; set; } = "CONNECTÉ (Simulation / Démo)";
        public DateTime? LastConnectionCheck { get; set; }
        /// <summary>
        /// The status text and the ping value start with fixed defaults, so they do not reflect a
        /// real check until the caller updates them.
        /// </summary>
        public int LastPingMs { get; set; } = 42;

        // Webhook & Hardware Devices Mapping
        public string DeviceMappings { get; set; } = string.Empty; // JSON mapping (DeviceID -> Registration)
        /// <summary>
        /// WebhookSecret has its own storage, separate from DeviceMappings.
        /// </summary>
        public string WebhookSecret { get; set; } = string.Empty;
    }
}
