/*
 * Holds a saved custom report: its name, its category (SALES by default), and its filters and
 * columns as JSON text that this class never parses.
 */
using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// A saved custom report (table custom_reports).
    /// </summary>
    public class CustomReportConfig
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = "SALES";
        public string? Description { get; set; }
        public string? FiltersJson { get; set; }
        public string? ColumnsJson { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
