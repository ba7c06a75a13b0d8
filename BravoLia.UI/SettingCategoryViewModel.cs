/*
 * Presents one settings category for display. It maps the stored icon name to an emoji, and maps
 * the level to a label and two colours. The three level mappings use the same keys, 1 to 4. A
 * level outside that range gets an empty label and slate colours, and an unknown or empty icon
 * name falls back to a gear. Only IconBadgeBackground can be changed after construction; every
 * other display value is computed on each read.
 */
using System;

namespace BravoLia.UI
{
    public class SettingCategoryViewModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public int Level { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Names match exactly and case-sensitively, so "box" gets the gear fallback. Several emoji
        /// carry a variation selector so they render in emoji style rather than as text.
        /// </summary>
        public string IconDisplay => Icon switch
        {
            "Building" => "🏢",
            "Layers" => "🗂\uFE0F",
            "Users" => "👥",
            "Shield" => "🛡\uFE0F",
            "Key" => "🔑",
            "Store" => "🏪",
            "Monitor" => "🖥\uFE0F",
            "FileText" => "📄",
            "Percent" => "🏷\uFE0F",
            "CreditCard" => "💳",
            "Hash" => "🔢",
            "Box" => "📦",
            "ShoppingCart" => "🛒",
            "Truck" => "🚚",
            "UserCheck" => "🤝",
            "Briefcase" => "💼",
            "Printer" => "🖨\uFE0F",
            "Bell" => "🔔",
            "RefreshCw" => "🔄",
            "Lock" => "🔒",
            "Activity" => "📈",
            "Save" => "💾",
            "Layout" => "📐",
            "Globe" => "🌐",
            "BarChart2" => "📊",
            "Cpu" => "⚡",
            "Cloud" => "☁\uFE0F",
            "Wrench" => "🔧",
            "Sliders" => "🎛\uFE0F",
            _ => "⚙\uFE0F"
        };

        /// <summary>
        /// The label text embeds the level number, so renumbering levels means editing these
        /// strings as well as both colour maps below.
        /// </summary>
        public string LevelLabel => Level switch
        {
            1 => "1. ESSENTIEL",
            2 => "2. OPÉRATIONNEL",
            3 => "3. SYSTÈME",
            4 => "4. AVANCÉ",
            _ => ""
        };

        public string LevelColor => Level switch
        {
            1 => "#2563EB",
            2 => "#059669",
            3 => "#D97706",
            4 => "#7C3AED",
            _ => "#475569"
        };

        /// <summary>
        /// Lighter tones of the matching LevelColor entries, used for the icon glyph; when adding a
        /// level, keep the keys of all three switches aligned.
        /// </summary>
        public string IconColor => Level switch
        {
            1 => "#38BDF8",
            2 => "#34D399",
            3 => "#FBBF24",
            4 => "#C084FC",
            _ => "#E2E8F0"
        };

        /// <summary>
        /// The badge background is the same for every level; ApplyTheme sets it per theme.
        /// </summary>
        public string IconBadgeBackground { get; set; } = "#1E293B";
    }
}
