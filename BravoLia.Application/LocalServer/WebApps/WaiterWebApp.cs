/*
 * Serves a phone-sized order-taking page for waiters; apart from the static markup, everything
 * runs as browser script over four globals: tables, products, selectedTable and cart. init loads
 * tables and products in parallel, draws the tables, category chips and products, and then opens
 * the /ws socket inside the same try block. A table must be picked before any product can be
 * added. sendOrderToKitchen posts that table and the cart to /api/restaurant/orders and resets the
 * cart on success. The socket events TABLE_UPDATED and ORDER_CREATED refetch and redraw only the
 * tables.
 */
namespace BravoLia.Application.LocalServer.WebApps;

/// <summary>
/// Holds no state: the table choice and the cart exist only in the page's script, so a reload
/// empties them and they are not shared between devices.
/// </summary>
public static class WaiterWebApp
{
    /// <summary>
    /// The page is one verbatim string, so each doubled quote in it is served as a single quote.
    /// escapeHtml's character class therefore matches &amp;, &lt;, &gt;, and both kinds of quote.
    /// </summary>
    public static string GetHtml()
    {
        // jsArg turns a value into a string, JSON.stringify makes that a quoted literal, and
        // escapeHtml turns the quotes into entities so the value fits inside a double-quoted
        // onclick attribute. The browser decodes the entities before running the handler. Example:
        // the category O'Brien becomes "O'Brien", then &quot;O&#39;Brien&quot;, and the handler
        // receives filterCat("O'Brien", this).
        return @"<!DOCTYPE html>
<html lang=""fr"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
    <title>POSVEEP Serveur — Prise de Commande</title>
    <style>
        :root {
            --bg-dark: #0f172a;
            --card-bg: #1e293b;
            --primary: #2563eb;
            --primary-hover: #1d4ed8;
            --success: #10b981;
            --warning: #f59e0b;
            --danger: #ef4444;
            --text-main: #f8fafc;
            --text-muted: #94a3b8;
            --border: #334155;
        }
        * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; -webkit-tap-highlight-color: transparent; }
        body { background: var(--bg-dark); color: var(--text-main); height: 100vh; display: flex; flex-direction: column; overflow: hidden; }
        
        /* Header */
        header { background: #090d16; border-bottom: 1px solid var(--border); padding: 12px 16px; display: flex; justify-content: space-between; align-items: center; }
        .logo-badge { font-weight: 900; font-size: 16px; color: #38bdf8; display: flex; align-items: center; gap: 8px; }
        .lan-badge { background: #064e3b; color: #34d399; font-size: 11px; font-weight: 700; padding: 4px 8px; border-radius: 99px; display: flex; align-items: center; gap: 4px; }
        .lan-dot { width: 8px; height: 8px; background: #10b981; border-radius: 50%; box-shadow: 0 0 8px #10b981; }

        /* Main Tabs */
        .nav-tabs { display: flex; background: var(--card-bg); border-bottom: 1px solid var(--border); }
        .tab-btn { flex: 1; padding: 12px; text-align: center; font-weight: 700; font-size: 13px; color: var(--text-muted); background: none; border: none; cursor: pointer; transition: 0.2s; }
        .tab-btn.active { color: #fff; background: var(--primary); }

        /* Content Area */
        .content { flex: 1; overflow-y: auto; padding: 12px; display: none; }
        .content.active { display: block; }

        /* Tables Grid */
        .tables-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(100px, 1fr)); gap: 12px; }
        .table-card { background: var(--card-bg); border: 2px solid var(--border); border-radius: 12px; padding: 16px 8px; text-align: center; cursor: pointer; transition: 0.15s active; }
        .table-card:active { transform: scale(0.96); }
        .table-card.occupied { border-color: var(--warning); background: #2d1d07; }
        .table-card.selected { border-color: #38bdf8; box-shadow: 0 0 12px rgba(56, 189, 248, 0.4); }
        .table-num { font-size: 18px; font-weight: 900; }
        .table-status { font-size: 10px; color: var(--text-muted); margin-top: 4px; font-weight: 600; }

        /* Category Filter */
        .cats-scroll { display: flex; gap: 8px; overflow-x: auto; padding-bottom: 8px; margin-bottom: 12px; }
        .cat-chip { background: var(--card-bg); border: 1px solid var(--border); color: var(--text-muted); padding: 8px 14px; border-radius: 99px; font-size: 12px; font-weight: 700; white-space: nowrap; cursor: pointer; }
        .cat-chip.active { background: #38bdf8; color: #090d16; border-color: #38bdf8; }

        /* Products Grid */
        .products-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(130px, 1fr)); gap: 10px; }
        .prod-card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 10px; padding: 12px 10px; display: flex; flex-direction: column; justify-content: space-between; cursor: pointer; min-height: 90px; }
        .prod-card:active { background: #334155; }
        .prod-name { font-size: 12px; font-weight: 700; line-height: 1.3; }
        .prod-price { font-size: 13px; font-weight: 900; color: #34d399; margin-top: 6px; }

        /* Cart Floating / Panel */
        .cart-footer { background: #090d16; border-top: 1px solid var(--border); padding: 12px 16px; display: flex; justify-content: space-between; align-items: center; }
        .cart-info { font-size: 13px; }
        .cart-total { font-size: 18px; font-weight: 900; color: #34d399; }
        .btn-send { background: var(--success); color: #fff; border: none; padding: 12px 24px; border-radius: 10px; font-weight: 900; font-size: 14px; cursor: pointer; }
        .btn-send:active { filter: brightness(0.9); }

        /* Order Items Drawer */
        .order-modal { position: fixed; inset: 0; background: rgba(0,0,0,0.8); display: none; flex-direction: column; justify-content: flex-end; z-index: 99; }
        .order-modal.open { display: flex; }
        .order-panel { background: var(--card-bg); border-radius: 20px 20px 0 0; max-height: 80vh; display: flex; flex-direction: column; padding: 16px; }
        .order-list { overflow-y: auto; flex: 1; margin: 12px 0; }
        .order-item-row { display: flex; justify-content: space-between; align-items: center; padding: 10px 0; border-bottom: 1px solid var(--border); }
        .qty-controls { display: flex; align-items: center; gap: 10px; }
        .qty-btn { width: 30px; height: 30px; border-radius: 8px; background: #334155; color: #fff; border: none; font-size: 16px; font-weight: bold; cursor: pointer; }
    </style>
</head>
<body>
    <header>
        <div class=""logo-badge"">🏷️½ï¸ POSVEEP RESTO</div>
        <div class=""lan-badge""><div class=""lan-dot""></div> LAN LOCAL-FIRST</div>
    </header>

    <div class=""nav-tabs"">
        <button class=""tab-btn active"" onclick=""switchTab('tables')"">🪑 TABLES</button>
        <button class=""tab-btn"" onclick=""switchTab('menu')"">🏷️• MENU / CARTE</button>
        <button class=""tab-btn"" onclick=""openOrderModal()"">🛒 PANIER (<span id=""cartCount"">0</span>)</button>
    </div>

    <!-- 1. Tables View -->
    <div id=""tab-tables"" class=""content active"">
        <div style=""margin-bottom: 12px; font-size: 12px; font-weight: bold; color: var(--text-muted);"">SÉLECTIONNEZ UNE TABLE :</div>
        <div class=""tables-grid"" id=""tablesGrid"">
            <!-- Loaded dynamically -->
        </div>
    </div>

    <!-- 2. Menu View -->
    <div id=""tab-menu"" class=""content"">
        <div style=""font-size: 13px; font-weight: bold; margin-bottom: 8px; color: #38bdf8;"">Table sélectionnée : <span id=""selectedTableLabel"" style=""color: #fff;"">Aucune</span></div>
        <div class=""cats-scroll"" id=""catsScroll"">
            <div class=""cat-chip active"" onclick=""filterCat('ALL')"">Tout</div>
        </div>
        <div class=""products-grid"" id=""productsGrid"">
            <!-- Loaded dynamically -->
        </div>
    </div>

    <!-- Footer Cart Bar -->
    <div class=""cart-footer"">
        <div class=""cart-info"">
            <div>Table : <strong id=""footerTable"">-</strong></div>
            <div class=""cart-total"" id=""footerTotal"">0.000 DT</div>
        </div>
        <button class=""btn-send"" onclick=""sendOrderToKitchen()"">ENVOYER EN CUISINE 🚀</button>
    </div>

    <!-- Order Details Modal -->
    <div class=""order-modal"" id=""orderModal"">
        <div class=""order-panel"">
            <div style=""display: flex; justify-content: space-between; align-items: center;"">
                <h3 style=""font-size: 16px;"">Panier Table <span id=""modalTable"">-</span></h3>
                <button onclick=""closeOrderModal()"" style=""background:none; border:none; color:#fff; font-size: 20px;"">✕</button>
            </div>
            <div class=""order-list"" id=""orderItemsList""></div>
            <button class=""btn-send"" style=""width: 100%; margin-top: 10px;"" onclick=""sendOrderToKitchen()"">VALIDER ET ENVOYER 🚀</button>
        </div>
    </div>

    <script>
        let tables = [];
        let products = [];
        let selectedTable = null;
        let cart = [];

        function escapeHtml(v) {
            return String(v).replace(/[&<>""']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' }[ch]));
        }

        function jsArg(v) {
            return escapeHtml(JSON.stringify(String(v)));
        }

        async function init() {
            try {
                const [tRes, pRes] = await Promise.all([
                    fetch('/api/restaurant/tables'),
                    fetch('/api/products')
                ]);
                tables = await tRes.json();
                products = await pRes.json();
                renderTables();
                renderCategories();
                renderProducts('ALL');
                connectWebSocket();
            } catch(e) {
                console.error(e);
            }
        }

        function renderTables() {
            const grid = document.getElementById('tablesGrid');
            grid.innerHTML = tables.map(t => `
                <div class=""table-card ${t.status === 'OCCUPÉE' ? 'occupied' : ''} ${selectedTable && selectedTable.id === t.id ? 'selected' : ''}"" onclick=""selectTable(${jsArg(t.id)})"">
                    <div class=""table-num"">${escapeHtml(t.tableNumber || t.name)}</div>
                    <div class=""table-status"">${t.status === 'OCCUPÉE' ? (t.currentTotal || 0).toFixed(3) + ' DT' : 'LIBRE'}</div>
                </div>
            `).join('');
        }

        function selectTable(id) {
            selectedTable = tables.find(t => t.id === id);
            document.getElementById('selectedTableLabel').innerText = selectedTable.tableNumber || selectedTable.name;
            document.getElementById('footerTable').innerText = selectedTable.tableNumber || selectedTable.name;
            document.getElementById('modalTable').innerText = selectedTable.tableNumber || selectedTable.name;
            renderTables();
            switchTab('menu');
        }

        function renderCategories() {
            const cats = ['ALL', ...new Set(products.map(p => p.categoryName || 'Général'))];
            const scroll = document.getElementById('catsScroll');
            scroll.innerHTML = cats.map(c => `
                <div class=""cat-chip ${c === 'ALL' ? 'active' : ''}"" onclick=""filterCat(${jsArg(c)}, this)"">${c === 'ALL' ? 'Tout' : escapeHtml(c)}</div>
            `).join('');
        }

        function filterCat(cat, el) {
            if(el) {
                document.querySelectorAll('.cat-chip').forEach(c => c.classList.remove('active'));
                el.classList.add('active');
            }
            renderProducts(cat);
        }

        function renderProducts(cat) {
            const grid = document.getElementById('productsGrid');
            const filtered = cat === 'ALL' ? products : products.filter(p => (p.categoryName || 'Général') === cat);
            grid.innerHTML = filtered.map(p => `
                <div class=""prod-card"" onclick=""addToCart(${jsArg(p.id)})"">
                    <div class=""prod-name"">${escapeHtml(p.name)}</div>
                    <div class=""prod-price"">${(p.price || 0).toFixed(3)} DT</div>
                </div>
            `).join('');
        }

        function addToCart(id) {
            if (!selectedTable) {
                alert('Veuillez d\'abord sélectionner une table !');
                switchTab('tables');
                return;
            }
            const prod = products.find(p => p.id === id);
            const exist = cart.find(i => i.productId === id);
            if (exist) {
                exist.qty += 1;
            } else {
                cart.push({ productId: prod.id, name: prod.name, price: prod.price, qty: 1, destination: prod.destination || 'CUISINE' });
            }
            updateCart();
        }

        function updateCart() {
            const count = cart.reduce((s, i) => s + i.qty, 0);
            const total = cart.reduce((s, i) => s + (i.price * i.qty), 0);
            document.getElementById('cartCount').innerText = count;
            document.getElementById('footerTotal').innerText = total.toFixed(3) + ' DT';
            renderOrderItems();
        }

        function renderOrderItems() {
            const list = document.getElementById('orderItemsList');
            if (cart.length === 0) {
                list.innerHTML = '<div style=""text-align:center; padding: 20px; color: var(--text-muted);"">Panier vide</div>';
                return;
            }
            list.innerHTML = cart.map((item, idx) => `
                <div class=""order-item-row"">
                    <div>
                        <div style=""font-weight:bold; font-size:13px;"">${escapeHtml(item.name)}</div>
                        <div style=""font-size:11px; color:#34d399;"">${item.price.toFixed(3)} DT / u</div>
                    </div>
                    <div class=""qty-controls"">
                        <button class=""qty-btn"" onclick=""changeQty(${idx}, -1)"">-</button>
                        <span style=""font-weight:900; font-size:14px;"">${item.qty}</span>
                        <button class=""qty-btn"" onclick=""changeQty(${idx}, 1)"">+</button>
                    </div>
                </div>
            `).join('');
        }

        function changeQty(idx, delta) {
            cart[idx].qty += delta;
            if (cart[idx].qty <= 0) cart.splice(idx, 1);
            updateCart();
        }

        function switchTab(name) {
            document.querySelectorAll('.tab-btn').forEach(b => b.classList.remove('active'));
            document.querySelectorAll('.content').forEach(c => c.classList.remove('active'));
            document.getElementById('tab-' + name).classList.add('active');
        }

        function openOrderModal() { document.getElementById('orderModal').classList.add('open'); }
        function closeOrderModal() { document.getElementById('orderModal').classList.remove('open'); }

        async function sendOrderToKitchen() {
            if (!selectedTable || cart.length === 0) return;
            try {
                const res = await fetch('/api/restaurant/orders', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify({
                        tableId: selectedTable.id,
                        tableName: selectedTable.tableNumber || selectedTable.name,
                        waiterName: 'Serveur Mobile',
                        items: cart
                    })
                });
                if (res.ok) {
                    alert('Commande envoyée en cuisine avec succès ! 🚀');
                    cart = [];
                    updateCart();
                    closeOrderModal();
                    switchTab('tables');
                }
            } catch(e) {
                alert('Erreur envoi commande');
            }
        }

        function connectWebSocket() {
            const proto = location.protocol === 'https:' ? 'wss:' : 'ws:';
            const ws = new WebSocket(`${proto}//${location.host}/ws`);
            ws.onmessage = (e) => {
                const msg = JSON.parse(e.data);
                if (msg.event === 'TABLE_UPDATED' || msg.event === 'ORDER_CREATED') {
                    fetch('/api/restaurant/tables').then(r => r.json()).then(data => {
                        tables = data;
                        renderTables();
                    });
                }
            };
        }

        init();
    </script>
</body>
</html>";
    }
}
