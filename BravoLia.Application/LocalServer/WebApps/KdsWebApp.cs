/*
 * Serves one self-contained kitchen display page; the C# side only returns the markup, and all
 * behaviour runs in the browser. The script keeps the chosen station and the last fetched orders
 * in two globals, and loadKds fetches the orders for that station and then redraws every card
 * through renderCards. Reloads happen at start, every five seconds from a timer, and whenever the
 * /ws socket reports ORDER_CREATED or KDS_UPDATED. Status clicks post to the per-item status route
 * and then call loadKds, so the cards show what the server returns rather than a local change.
 */
namespace BravoLia.Application.LocalServer.WebApps;

/// <summary>
/// Holds no state: every call returns the same constant page, so the station filter and the order
/// list live only in each browser tab.
/// </summary>
public static class KdsWebApp
{
    /// <summary>
    /// Returns a verbatim string literal, so every double quote inside the page is written as two
    /// double quotes. Any quote added to the HTML, CSS or script must be doubled the same way, or
    /// the C# will not compile. Clicking an item badge moves it EN_ATTENTE to EN_PRÉPARATION to
    /// PRÊT, and any other status to SERVI (the repository's statuses). The footer buttons post
    /// EN_PRÉPARATION or PRÊT for each item of the order. Fetch failures in loadKds are swallowed,
    /// so the last rendered cards stay on screen.
    /// </summary>
    public static string GetHtml()
    {
        // Order values are written into innerHTML, so shown text goes through escapeHtml, and
        // values placed in onclick handlers go through jsArg. jsArg turns the value into a string,
        // JSON.stringify makes that a quoted JS literal, and escapeHtml turns the quotes into
        // &quot; so they cannot end the double-quoted attribute. The browser decodes the entities
        // before it runs the handler. Example: the id a"b becomes "a\"b", then
        // &quot;a\&quot;b&quot;, which runs as toggleItemStatus("a\"b", ...).
        return @"<!DOCTYPE html>
<html lang=""fr"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>POSVEEP KDS — Écran Cuisine & Bar</title>
    <style>
        :root {
            --bg-dark: #0a0e17;
            --panel-bg: #141d2e;
            --border: #24344d;
            --primary: #38bdf8;
            --ready: #10b981;
            --cooking: #f59e0b;
            --pending: #ef4444;
            --text-main: #f8fafc;
        }
        * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; }
        body { background: var(--bg-dark); color: var(--text-main); height: 100vh; display: flex; flex-direction: column; overflow: hidden; }

        header { background: #060911; border-bottom: 1px solid var(--border); padding: 12px 20px; display: flex; justify-content: space-between; align-items: center; }
        .brand { font-size: 18px; font-weight: 900; color: #38bdf8; display: flex; align-items: center; gap: 10px; }
        .station-selector { display: flex; gap: 8px; }
        .btn-station { background: #1e293b; color: #94a3b8; border: 1px solid var(--border); padding: 8px 16px; border-radius: 8px; font-weight: bold; cursor: pointer; }
        .btn-station.active { background: #2563eb; color: #fff; border-color: #38bdf8; }

        .kds-container { flex: 1; padding: 16px; display: grid; grid-template-columns: repeat(auto-fill, minmax(280px, 1fr)); gap: 16px; overflow-y: auto; align-content: flex-start; }

        .order-card { background: var(--panel-bg); border-radius: 12px; border: 2px solid var(--border); display: flex; flex-direction: column; overflow: hidden; box-shadow: 0 4px 12px rgba(0,0,0,0.5); }
        .order-card.urgent { border-color: var(--pending); }
        
        .card-header { padding: 12px 14px; display: flex; justify-content: space-between; align-items: center; background: #0f172a; border-bottom: 1px solid var(--border); }
        .table-title { font-size: 18px; font-weight: 900; color: #fff; }
        .timer-badge { font-size: 12px; font-weight: bold; padding: 4px 8px; border-radius: 6px; background: #334155; }
        .timer-badge.urgent { background: #7f1d1d; color: #fca5a5; }

        .card-body { padding: 14px; flex: 1; display: flex; flex-direction: column; gap: 10px; }
        .dish-row { display: flex; justify-content: space-between; align-items: center; padding: 8px 0; border-bottom: 1px solid rgba(255,255,255,0.05); }
        .dish-qty { font-size: 16px; font-weight: 900; color: #38bdf8; width: 35px; }
        .dish-name { font-size: 14px; font-weight: 700; flex: 1; }
        .dish-status { font-size: 11px; font-weight: bold; padding: 4px 8px; border-radius: 6px; cursor: pointer; }
        .status-EN_ATTENTE { background: #7f1d1d; color: #fca5a5; }
        .status-EN_PRÉPARATION { background: #78350f; color: #fde68a; }
        .status-PRÊT { background: #064e3b; color: #6ee7b7; }

        .card-footer { padding: 10px 14px; background: #0f172a; border-top: 1px solid var(--border); display: flex; gap: 8px; }
        .btn-action { flex: 1; padding: 10px; border: none; border-radius: 8px; font-weight: bold; font-size: 12px; cursor: pointer; }
        .btn-cook { background: var(--cooking); color: #000; }
        .btn-ready { background: var(--ready); color: #000; }
    </style>
</head>
<body>
    <header>
        <div class=""brand"">👨‍🍳 POSVEEP KDS STATION</div>
        <div class=""station-selector"">
            <button class=""btn-station active"" onclick=""setStation('ALL', this)"">TOUT</button>
            <button class=""btn-station"" onclick=""setStation('CUISINE', this)"">🍳 CUISINE</button>
            <button class=""btn-station"" onclick=""setStation('BAR', this)"">🥤 BAR</button>
            <button class=""btn-station"" onclick=""setStation('GRILL', this)"">🥩 GRILL</button>
        </div>
    </header>

    <div class=""kds-container"" id=""kdsOrders"">
        <!-- Live Kitchen Order Cards -->
    </div>

    <script>
        let currentStation = 'ALL';
        let orders = [];

        function escapeHtml(v) {
            return String(v).replace(/[&<>""']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' }[ch]));
        }

        function jsArg(v) {
            return escapeHtml(JSON.stringify(String(v)));
        }

        async function loadKds() {
            try {
                const res = await fetch(`/api/kds/orders?station=${currentStation}`);
                orders = await res.json();
                renderCards();
            } catch(e) {}
        }

        function setStation(station, el) {
            currentStation = station;
            document.querySelectorAll('.btn-station').forEach(b => b.classList.remove('active'));
            el.classList.add('active');
            loadKds();
        }

        function renderCards() {
            const container = document.getElementById('kdsOrders');
            if (!orders || orders.length === 0) {
                container.innerHTML = '<div style=""grid-column: 1/-1; text-align: center; padding: 60px; color: #64748b; font-size: 18px; font-weight: bold;"">Aucune commande en attente 🎉</div>';
                return;
            }

            container.innerHTML = orders.map(o => `
                <div class=""order-card"">
                    <div class=""card-header"">
                        <div class=""table-title"">Table ${escapeHtml(o.tableName || 'Comptoir')}</div>
                        <div class=""timer-badge"">#${escapeHtml(o.orderNumber || '101')}</div>
                    </div>
                    <div class=""card-body"">
                        ${o.items.map(item => `
                            <div class=""dish-row"">
                                <div class=""dish-qty"">${escapeHtml(item.quantity)}×</div>
                                <div class=""dish-name"">${escapeHtml(item.productName)}</div>
                                <div class=""dish-status status-${escapeHtml(item.status || 'EN_ATTENTE')}"" onclick=""toggleItemStatus(${jsArg(item.id)}, ${jsArg(item.status)})"">
                                    ${item.status === 'PRÊT' ? '✓ PRÊT' : (item.status === 'EN_PRÉPARATION' ? '&#x1F4B3; EN COURS' : '● EN ATTENTE')}
                                </div>
                            </div>
                        `).join('')}
                    </div>
                    <div class=""card-footer"">
                        <button class=""btn-action btn-cook"" onclick=""markOrderCooking(${jsArg(o.orderId)})"">EN PRÉPARATION</button>
                        <button class=""btn-action btn-ready"" onclick=""markOrderReady(${jsArg(o.orderId)})"">TOUT EST PRÊT ✓</button>
                    </div>
                </div>
            `).join('');
        }

        async function toggleItemStatus(itemId, curStatus) {
            const next = curStatus === 'EN_ATTENTE' ? 'EN_PRÉPARATION' : (curStatus === 'EN_PRÉPARATION' ? 'PRÊT' : 'SERVI');
            await fetch(`/api/kds/orders/${itemId}/status`, {
                method: 'POST',
                headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify({ status: next })
            });
            loadKds();
        }

        async function markOrderCooking(orderId) {
            await markOrderItems(orderId, 'EN_PRÉPARATION');
        }

        async function markOrderReady(orderId) {
            await markOrderItems(orderId, 'PRÊT');
        }

        // The status route reads an item id: the order's items are posted one by one.
        async function markOrderItems(orderId, status) {
            const o = orders.find(x => x.orderId === orderId);
            for (const item of (o ? o.items : [])) {
                await fetch(`/api/kds/orders/${item.id}/status`, {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify({ status })
                });
            }
            loadKds();
        }

        function connectWs() {
            const proto = location.protocol === 'https:' ? 'wss:' : 'ws:';
            const ws = new WebSocket(`${proto}//${location.host}/ws`);
            ws.onmessage = (e) => {
                const msg = JSON.parse(e.data);
                if (msg.event === 'ORDER_CREATED' || msg.event === 'KDS_UPDATED') {
                    loadKds();
                }
            };
        }

        loadKds();
        connectWs();
        setInterval(loadKds, 5000);
    </script>
</body>
</html>";
    }
}
