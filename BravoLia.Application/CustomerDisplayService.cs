/*
 * Stores the customer display settings as key/value rows in a settings table and builds the order
 * cards that the display shows. GetConfig reads every key with the customer_display_ prefix and
 * lays it over the defaults of a new config, and SaveConfig writes each key back.
 * GetCustomerOrders reads open orders and normalizes their status and payment state. It takes the
 * table number and priority from the notes when needed, filters by display mode and splits the
 * cards into current and ready lists. Two dictionaries, kept across calls, record when each order
 * was first seen READY and whether it was already returned as newly ready, so the timeout and the
 * one-time sound depend on the same instance being polled repeatedly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Persistence;

namespace BravoLia.Application
{
    /// <summary>
    /// Customer Display service: persists config settings and queries orders for the
    /// Customer Display window (Commandes en cours / Prêtes / Nouvellement prêtes).
    /// </summary>
    public class CustomerDisplayService
    {
        private readonly SqliteDatabaseContext _dbContext;
        // Tracks when each order was first observed in READY status (for config-based timeout)
        private readonly ConcurrentDictionary<string, DateTime> _readyTimestamps = new ConcurrentDictionary<string, DateTime>();
        // Tracks which orders have already been notified for sound
        private readonly ConcurrentDictionary<string, bool> _notifiedReadyOrders = new ConcurrentDictionary<string, bool>();

        public CustomerDisplayService(SqliteDatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

        // ------------------------------------------------------------------
        // CONFIG
        // ------------------------------------------------------------------

        public CustomerDisplayConfig GetConfig()
        {
            // Starts from the defaults of CustomerDisplayConfig, and a key that is missing or
            // cannot be parsed keeps its default value.
            var cfg = new CustomerDisplayConfig();
            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    var rows = conn.Query("SELECT key, value FROM settings WHERE key LIKE 'customer_display_%';").ToList();
                    // A duplicate key would make ToDictionary throw, and the empty catch then
                    // turns that into a config made only of defaults.
                    var dict = rows.ToDictionary(r => (string)r.key, r => (string)r.value);

                    // Any stored value other than "0" counts as on, so "1", "true" or "yes" all
                    // enable the display.
                    if (dict.TryGetValue("customer_display_enabled", out var enabled))
                        cfg.IsEnabled = enabled != "0";
                    if (dict.TryGetValue("customer_display_profile", out var profile) && !string.IsNullOrWhiteSpace(profile))
                        cfg.Profile = profile;
                    if (dict.TryGetValue("customer_display_mode", out var mode) && !string.IsNullOrWhiteSpace(mode))
                        cfg.Mode = mode;
                    // Out-of-range values are pulled into 3..60 seconds, for example 120 becomes
                    // 60 and 1 becomes 3, while a non-numeric value keeps the default.
                    if (dict.TryGetValue("customer_display_timeout_seconds", out var timeout) &&
                        int.TryParse(timeout, out var tInt))
                        cfg.TimeoutSeconds = Math.Clamp(tInt, 3, 60);
                    if (dict.TryGetValue("customer_display_sound_enabled", out var sound))
                        cfg.IsSoundEnabled = sound != "0";
                    // Volume is clamped to 0..100, so 150 is read as 100.
                    if (dict.TryGetValue("customer_display_sound_volume", out var soundVol) &&
                        int.TryParse(soundVol, out var vInt))
                        cfg.SoundVolume = Math.Clamp(vInt, 0, 100);
                    if (dict.TryGetValue("customer_display_show_table", out var showTable))
                        cfg.ShowTable = showTable != "0";
                    if (dict.TryGetValue("customer_display_show_server", out var showServer))
                        cfg.ShowServer = showServer != "0";
                    if (dict.TryGetValue("customer_display_show_payment_status", out var showPayment))
                        cfg.ShowPaymentStatus = showPayment != "0";
                    // Unlike the other flags, fullscreen is on only for exactly "1", and any other
                    // value turns it off.
                    if (dict.TryGetValue("customer_display_fullscreen", out var fs))
                        cfg.IsFullscreen = fs == "1";
                    // A blank title or subtitle keeps the default text instead of showing an empty
                    // heading.
                    if (dict.TryGetValue("customer_display_brand_title", out var title) && !string.IsNullOrWhiteSpace(title))
                        cfg.BrandTitle = title;
                    if (dict.TryGetValue("customer_display_welcome_subtitle", out var subtitle) && !string.IsNullOrWhiteSpace(subtitle))
                        cfg.WelcomeSubtitle = subtitle;
                }
            }
            catch { }
            // Any database error is swallowed, and the caller gets the defaults.
            return cfg;
        }

        /// <summary>
        /// Values are written as they are, with no clamping, so the range limits apply only when
        /// GetConfig reads them back.
        /// </summary>
        public bool SaveConfig(CustomerDisplayConfig cfg)
        {
            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    var settings = new Dictionary<string, string>
                    {
                        ["customer_display_enabled"] = cfg.IsEnabled ? "1" : "0",
                        ["customer_display_profile"] = cfg.Profile,
                        ["customer_display_mode"] = cfg.Mode,
                        ["customer_display_timeout_seconds"] = cfg.TimeoutSeconds.ToString(),
                        ["customer_display_sound_enabled"] = cfg.IsSoundEnabled ? "1" : "0",
                        ["customer_display_sound_volume"] = cfg.SoundVolume.ToString(),
                        ["customer_display_show_table"] = cfg.ShowTable ? "1" : "0",
                        ["customer_display_show_server"] = cfg.ShowServer ? "1" : "0",
                        ["customer_display_show_payment_status"] = cfg.ShowPaymentStatus ? "1" : "0",
                        ["customer_display_fullscreen"] = cfg.IsFullscreen ? "1" : "0",
                        ["customer_display_brand_title"] = cfg.BrandTitle,
                        ["customer_display_welcome_subtitle"] = cfg.WelcomeSubtitle,
                    };

                    // Each key is upserted in its own statement with no transaction, so a failure
                    // partway leaves the earlier keys saved and returns false.
                    foreach (var kvp in settings)
                    {
                        // ON CONFLICT(key) needs a unique constraint on settings.key, and it makes
                        // a save replace the old value instead of adding a second row.
                        conn.Execute(@"
                        INSERT INTO settings (key, value) VALUES (@k, @v)
                        ON CONFLICT(key) DO UPDATE SET value = @v;", new { k = kvp.Key, v = kvp.Value });
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // ORDERS FOR CUSTOMER DISPLAY
        // ------------------------------------------------------------------

        public (
            List<CustomerOrderCardViewModel> currentOrders,
            List<CustomerOrderCardViewModel> readyOrders,
            List<CustomerOrderCardViewModel> newlyReady
        ) GetCustomerOrders(CustomerDisplayConfig config)
        {
            // newlyReady is always a subset of ready, and each card in it is also added to ready.
            var current = new List<CustomerOrderCardViewModel>();
            var ready = new List<CustomerOrderCardViewModel>();
            var newlyReady = new List<CustomerOrderCardViewModel>();
            // Captured once, so every card in one call is measured against the same UTC instant.
            var now = DateTime.UtcNow;

            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    // Ignorer complètement les commandes finalisées ou annulées
                    string query = @"
                    SELECT id, order_number, sequence_number, order_source, terminal_code, order_type,
                           status, payment_status, total_amount, paid_amount, created_at, customer_name,
                           table_number, waiter_name, notes
                    FROM orders
                    WHERE status NOT IN ('SERVED', 'SERVIE', 'COMPLETED', 'ARCHIVED', 'CANCELLED', 'ANNULEE', 'REJECTED')
                      AND (
                          status IN ('CONFIRMED', 'CONFIRMÉE', 'SENT_TO_KITCHEN', 'IN_PREPARATION', 'READY', 'PAID', 'PAYÉ', 'WAITING_CASHIER')
                          OR (order_source IN ('KIOSK', 'WAITER', 'TABLET') AND status IN ('DRAFT', 'PENDING_PAYMENT', 'WAITING_CASHIER', 'NEW'))
                      )
                    ORDER BY created_at ASC;";

                    // The query sorts by created_at, so each list keeps the oldest orders first.
                    var rows = conn.Query(query).ToList();

                    foreach (var row in rows)
                    {
                        string id = (string)row.id;
                        // A null status is treated as CONFIRMED and a null payment status as
                        // PENDING.
                        string status = (string)(row.status ?? "CONFIRMED");
                        string paymentStatus = (string)(row.payment_status ?? "PENDING");
                        decimal totalAmount = Convert.ToDecimal(row.total_amount ?? 0);
                        decimal paidAmount = Convert.ToDecimal(row.paid_amount ?? 0);

                        // Normalize status
                        string normalizedStatus = status.ToUpperInvariant();
                        string displayStatus = "IN_PREPARATION";
                        // Matching is by substring on the upper-cased status, so CONFIRMÉE maps to
                        // CONFIRMED, while SENT_TO_KITCHEN, PAID and PENDING_PAYMENT match neither
                        // branch and fall back to IN_PREPARATION.
                        if (normalizedStatus.Contains("READY") || normalizedStatus.Contains("PRÊTE") || normalizedStatus.Contains("PRETE"))
                            displayStatus = "READY";
                        else if (normalizedStatus.Contains("CONFIRM") || normalizedStatus.Contains("NEW") || normalizedStatus.Contains("DRAFT") || normalizedStatus.Contains("WAITING_CASHIER"))
                            displayStatus = "CONFIRMED";

                        // Determine payment status
                        string normalizedPayment = paymentStatus.ToUpperInvariant();
                        string displayPayment = "PENDING";
                        // With total 20, paid 20 gives PAID, paid 5 gives PARTIAL, and a zero
                        // total with nothing paid stays PENDING unless the stored status says
                        // paid.
                        if (normalizedPayment == "PAID" || normalizedPayment == "PAYE" || (paidAmount >= totalAmount && totalAmount > 0))
                            displayPayment = "PAID";
                        else if (paidAmount > 0)
                            displayPayment = "PARTIAL";

                        string tableNum = (string)(row.table_number ?? "");
                        string notes = (string)(row.notes ?? "");
                        string waiterName = (string)(row.waiter_name ?? "");
                        string orderSource = (string)(row.order_source ?? "POS");
                        string orderType = (string)(row.order_type ?? "SUR_PLACE");

                        // Handle customer table prefix like "Table 2" -> "2"
                        if (string.IsNullOrWhiteSpace(tableNum) && notes.IndexOf("Table", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Used only when table_number is blank, for example notes "Client
                            // Table 12, allergie" give the word after "Table", "12,", trimmed to
                            // "12", and a trailing "Table" with no following word finds nothing.
                            var parts = notes.Split(' ');
                            for (int i = 0; i < parts.Length - 1; i++)
                            {
                                if (parts[i].Equals("Table", StringComparison.OrdinalIgnoreCase))
                                {
                                    tableNum = parts[i + 1].Trim(',', '.', ';');
                                    break;
                                }
                            }
                        }

                        // Detect priority
                        string priority = "NORMAL";
                        // URGENT is checked first, so notes that contain both words are marked
                        // URGENT.
                        if (notes.IndexOf("URGENT", StringComparison.OrdinalIgnoreCase) >= 0)
                            priority = "URGENT";
                        else if (notes.IndexOf("PRIORITAIRE", StringComparison.OrdinalIgnoreCase) >= 0 || notes.IndexOf("PRIORITY", StringComparison.OrdinalIgnoreCase) >= 0)
                            priority = "PRIORITY";

                        // A null or unparsable created_at falls back to the current UTC time.
                        DateTime createdAt = DateTime.TryParse((string)row.created_at, out var parsed) ? parsed : now;

                        // Filter based on config mode
                        if (config.Mode == "COUNTER" && !orderType.Contains("EMPORTER") && orderSource == "KIOSK")
                            continue;
                        // Together with the COUNTER check above, counter mode drops kiosk orders
                        // that are not takeaway (EMPORTER), and room mode drops every takeaway
                        // order.
                        if (config.Mode == "ROOM" && orderType.Contains("EMPORTER"))
                            continue;

                        // A missing sequence_number defaults to 1.
                        var card = new CustomerOrderCardViewModel
                        {
                            OrderId = id,
                            OrderNumber = (string)(row.order_number ?? ""),
                            SequenceNumber = (int)(row.sequence_number == null ? 1 : Convert.ToInt32(row.sequence_number)),
                            OrderSource = orderSource,
                            OrderType = orderType,
                            CustomerName = (string)(row.customer_name ?? ""),
                            TableNumber = tableNum,
                            WaiterName = waiterName,
                            Status = displayStatus,
                            PaymentStatus = displayPayment,
                            Priority = priority,
                            CreatedAt = createdAt,
                        };

                        if (displayStatus == "READY")
                        {
                            // Track when this order first became READY
                            DateTime readyAt = _readyTimestamps.GetOrAdd(id, now);
                            // GetOrAdd stores now only the first time an id is seen READY, and
                            // later polls reuse that instant, so the countdown runs from the first
                            // poll that saw the order ready.
                            card.ReadyAt = readyAt;
                            // With a 10-second timeout and the order first seen at T, a poll at
                            // T+4 gives 6 seconds remaining, and a poll at T+12 gives 0 and the
                            // card is no longer listed.
                            double secondsSinceReady = (now - readyAt).TotalSeconds;
                            int remaining = (int)Math.Max(0, config.TimeoutSeconds - secondsSinceReady);
                            card.SecondsRemaining = remaining;

                            if (secondsSinceReady <= config.TimeoutSeconds) // ONLY show if within visibility timeout!
                            {
                                // Newly ready: first time shown in ready state and in display window.
                                if (!_notifiedReadyOrders.ContainsKey(id))
                                {
                                    // Marking the id means later polls still list the card in
                                    // ready but never again in newlyReady, so the sound plays only
                                    // once per order.
                                    _notifiedReadyOrders[id] = true;
                                    newlyReady.Add(card); // Triggers sound once
                                }
                                ready.Add(card);
                            }
                        }
                        else
                        {
                            // Orders that are not READY always go to the current list, whatever
                            // the timeout.
                            current.Add(card);
                        }
                    }
                }
            }
            catch { }

            // If an exception occurs partway, the lists still hold the cards built before the
            // failure.
            return (current, ready, newlyReady);
        }
    }
}
