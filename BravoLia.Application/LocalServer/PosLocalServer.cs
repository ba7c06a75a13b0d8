/*
 * Runs a small HTTP and WebSocket server on the POS machine. Phones and kitchen screens on the LAN
 * use it to load the waiter, kitchen and pairing pages, read tables and products, post orders and
 * change kitchen item status. Start opens an HttpListener and the UDP discovery responder. An
 * accept loop then hands each request to ProcessRequestAsync without awaiting it, so requests run
 * concurrently. New orders and status changes are pushed to connected WebSockets through
 * WebSocketHub, and orders are also raised to the desktop through OnServerEventReceived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application.LocalServer
{
    /// <summary>
    /// Tracks open WebSocket clients by id and pushes JSON events to them. It never reads from the
    /// sockets; reading is done by the server's per-client loop.
    /// </summary>
    public class WebSocketHub
    {
        private readonly ConcurrentDictionary<string, WebSocket> _sockets = new ConcurrentDictionary<string, WebSocket>();

        public int ConnectedClientsCount => _sockets.Count;

        public void AddClient(string clientId, WebSocket socket)
        {
            // Assigning through the indexer replaces any socket already stored under the same id
            // instead of throwing.
            _sockets[clientId] = socket;
        }

        public void RemoveClient(string clientId)
        {
            _sockets.TryRemove(clientId, out _);
        }

        public async Task BroadcastAsync(string eventType, object data)
        {
            // Every message has the shape event, timestamp, data. It is serialized once with the
            // camelCase options, and the one buffer is reused for every client.
            var payload = new { Event = eventType, Timestamp = DateTime.UtcNow, Data = data };
            var json = JsonSerializer.Serialize(payload, PosLocalServer.JsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json);
            var segment = new ArraySegment<byte>(bytes);

            // ConcurrentDictionary allows removals during this enumeration. Sends run one after
            // another. A client that throws, or is no longer open, is dropped from the hub and
            // gets no message.
            foreach (var kv in _sockets)
            {
                var socket = kv.Value;
                if (socket.State == WebSocketState.Open)
                {
                    try
                    {
                        await socket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch
                    {
                        _sockets.TryRemove(kv.Key, out _);
                    }
                }
                else
                {
                    _sockets.TryRemove(kv.Key, out _);
                }
            }
        }
    }

    public class PosLocalServer : IDisposable
    {
        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        private bool _isRunning = false;
        private readonly int _port;
        private readonly RestaurantService _restaurantService;
        private readonly ProductRepository _productRepo;
        private readonly BravoLia.Persistence.SqliteDatabaseContext _dbContext;

        // The pages (WaiterWebApp, KdsWebApp, PairingWebApp) read camelCase names.
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Created with the server, so the master register entry exists before any request arrives.
        /// </summary>
        public DeviceManager DeviceManager { get; } = new DeviceManager();
        public WebSocketHub WebSocketHub { get; } = new WebSocketHub();
        public PosLocalDiscoveryService DiscoveryService { get; }

        /// <summary>
        /// Raised with the event name and the saved RestaurantOrder after an order posted over HTTP
        /// is stored. It is invoked from the request-handling task, so subscribers run off the UI
        /// thread.
        /// </summary>
        public event Action<string, object>? OnServerEventReceived;

        public bool IsRunning => _isRunning;
        public int Port => _port;
        /// <summary>
        /// Recomputed on every read, so it follows network changes but opens a socket, and may do a
        /// DNS lookup, each time.
        /// </summary>
        public string LocalIp => PosLocalDiscoveryService.GetLocalIpAddress();
        public string ServerUrl => $"http://{LocalIp}:{_port}";

        public PosLocalServer(
            RestaurantService restaurantService,
            ProductRepository productRepo,
            BravoLia.Persistence.SqliteDatabaseContext dbContext,
            int port = 8085,
            int discoveryPort = 8086)
        {
            _restaurantService = restaurantService;
            _productRepo = productRepo;
            _dbContext = dbContext;
            _port = port;
            DiscoveryService = new PosLocalDiscoveryService(discoveryPort, _port, "CYLAFEN Master Server");
        }

        public void Start()
        {
            if (_isRunning) return;

            try
            {
                _listener = new HttpListener();
                try
                {
                    // The * prefix is tried first. If adding it throws, the + wildcard is used
                    // instead. Either form listens on every host name for the port.
                    _listener.Prefixes.Add($"http://*:{_port}/");
                }
                catch
                {
                    _listener.Prefixes.Add($"http://+:{_port}/");
                }
                // Start is the call where registering the prefix can fail. In that case the catch
                // below leaves the server stopped, and discovery is never started.
                _listener.Start();
                _isRunning = true;
                _cts = new CancellationTokenSource();

                // Start UDP Discovery
                DiscoveryService.Start();

                // The accept loop runs on the thread pool, so Start returns at once.
                _ = Task.Run(() => ListenLoopAsync(_cts.Token));
            }
            catch (Exception)
            {
                _isRunning = false;
                // Silent fail on high-privilege requirements
            }
        }

        public void Stop()
        {
            _isRunning = false;
            _cts?.Cancel();
            DiscoveryService.Stop();

            try
            {
                // Stopping the listener makes the pending GetContextAsync throw, and the accept
                // loop treats that as its exit. The cancelled token covers the case between
                // iterations.
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            _listener = null;
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Not awaited, so a slow request does not hold up the next accept. This is why
                    // ProcessRequestAsync handles its own errors.
                    _ = ProcessRequestAsync(context);
                }
                catch (HttpListenerException)
                {
                    // The listener was stopped or closed, so the loop ends. Any other exception
                    // skips only that request, and accepting continues.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    // continue listening
                }
            }
        }

        /// <summary>
        /// Handles one request by checking routes in a fixed order, and the first match writes one
        /// response and closes it. Errors inside a route, such as a missing JSON property or an
        /// invalid GUID, reach the final catch and become a 500 carrying the exception message.
        /// </summary>
        private async Task ProcessRequestAsync(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;

            // Set standard headers & CORS
            res.Headers.Add("Access-Control-Allow-Origin", "*");
            // The CORS headers are added before routing, so every response carries them, including
            // 404 and 500 replies.
            res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

            // Browser preflight requests get 200 with no body before any routing takes place.
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 200;
                res.Close();
                return;
            }

            try
            {
                // Lower-casing makes routes case-insensitive. A GUID in the path is lower-cased
                // too, which Guid.TryParse accepts.
                string path = req.Url?.AbsolutePath.ToLowerInvariant() ?? "/";

                // 1. WebSockets Real-time Sync
                if (ctx.Request.IsWebSocketRequest && path == "/ws")
                {
                    // The upgraded socket is registered in the hub for broadcasts and then read by
                    // its own loop. The HTTP response must not be written afterwards, hence the
                    // immediate return.
                    var wsCtx = await ctx.AcceptWebSocketAsync(subProtocol: null);
                    var clientId = Guid.NewGuid().ToString();
                    WebSocketHub.AddClient(clientId, wsCtx.WebSocket);
                    _ = HandleWebSocketLoopAsync(clientId, wsCtx.WebSocket);
                    return;
                }

                // 2. Web PWA Apps Static routes
                if (path == "/" || path == "/waiter")
                {
                    await WriteHtmlResponseAsync(res, BravoLia.Application.LocalServer.WebApps.WaiterWebApp.GetHtml());
                    return;
                }
                if (path == "/kds")
                {
                    await WriteHtmlResponseAsync(res, BravoLia.Application.LocalServer.WebApps.KdsWebApp.GetHtml());
                    return;
                }
                if (path == "/pair")
                {
                    await WriteHtmlResponseAsync(res, BravoLia.Application.LocalServer.WebApps.PairingWebApp.GetHtml());
                    return;
                }

                // 3. REST API Endpoints
                if (path == "/api/discovery")
                {
                    // ConnectedDevicesCount counts every registry entry, including revoked ones
                    // and the master register.
                    await WriteJsonResponseAsync(res, new
                    {
                        Status = "ONLINE",
                        ServerName = "CYLAFEN Master Server",
                        LocalIp,
                        Port = _port,
                        ConnectedDevicesCount = DeviceManager.GetAllDevices().Count(),
                        ConnectedSockets = WebSocketHub.ConnectedClientsCount,
                        Timestamp = DateTime.UtcNow
                    });
                    return;
                }

                if (path == "/api/restaurant/tables" && req.HttpMethod == "GET")
                {
                    var tables = _restaurantService.GetTables();
                    await WriteJsonResponseAsync(res, tables);
                    return;
                }

                if (path == "/api/products" && req.HttpMethod == "GET")
                {
                    using var conn = _dbContext.CreateConnection();
                    // Returns at most 200 active products. The LEFT JOIN keeps products that have
                    // no category, with a null categoryName. Rows are dynamic, so the column
                    // aliases become the JSON property names.
                    var products = conn.Query("SELECT p.id, p.name, p.selling_price as price, p.category_id, c.name as categoryName, p.kitchen_station_code as destination FROM products p LEFT JOIN categories c ON p.category_id = c.id WHERE p.is_active = 1 LIMIT 200;").ToList();
                    await WriteJsonResponseAsync(res, products);
                    return;
                }

                if (path == "/api/restaurant/orders" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                    var body = await reader.ReadToEndAsync();
                    // The body must contain tableId, tableName, waiterName and an items array. A
                    // missing property or a non-GUID id throws before anything is saved, and the
                    // client gets a 500.
                    var reqObj = JsonDocument.Parse(body).RootElement;

                    var tableId = Guid.Parse(reqObj.GetProperty("tableId").GetString()!);
                    var tableName = reqObj.GetProperty("tableName").GetString() ?? "Table";
                    var waiterName = reqObj.GetProperty("waiterName").GetString() ?? "Serveur";
                    var itemsArr = reqObj.GetProperty("items").EnumerateArray().ToList();

                    // The total is the sum of price times qty as sent in the request. For example,
                    // 2 × 12.50 plus 1 × 4 gives 29.00. SubTotal and TotalAmount both receive this
                    // value.
                    decimal total = 0;
                    var items = new List<RestaurantOrderItem>();
                    foreach (var itemEl in itemsArr)
                    {
                        var productId = Guid.Parse(itemEl.GetProperty("productId").GetString()!);
                        var productName = itemEl.GetProperty("name").GetString() ?? "Article";
                        var price = itemEl.GetProperty("price").GetDecimal();
                        var qty = itemEl.GetProperty("qty").GetDecimal();
                        // Items with no destination, or a null one, go to the CUISINE station.
                        var dest = itemEl.TryGetProperty("destination", out var d) ? d.GetString() : "CUISINE";

                        total += price * qty;
                        items.Add(new RestaurantOrderItem
                        {
                            Id = Guid.NewGuid(),
                            ProductId = productId,
                            ProductName = productName,
                            Quantity = qty,
                            UnitPrice = price,
                            Station = dest ?? "CUISINE",
                            KitchenStatus = "EN_ATTENTE"
                        });
                    }

                    var order = new RestaurantOrder
                    {
                        Id = Guid.NewGuid(),
                        TableId = tableId,
                        TableNumber = tableName,
                        WaiterName = waiterName,
                        SubTotal = total,
                        TotalAmount = total,
                        Status = "EN_COURS",
                        Items = items
                    };

                    // The restaurant order is saved first. The table is then marked occupied with
                    // this total, this waiter and this order id.
                    _restaurantService.SaveRestaurantOrder(order);
                    _restaurantService.UpdateTableStatus(tableId, "OCCUPÉE", total, waiterName, order.Id);

                    // Sync native POS orders table as well for cashier visibility
                    try
                    {
                        // Any failure in this mirror write is swallowed, so the HTTP call still
                        // reports success. Rows already written by then are kept.
                        using var conn = _dbContext.CreateConnection();
                        // The order number is built from local time down to the second, in the
                        // form SRV-yyMMddHHmmss.
                        var orderNum = $"SRV-{DateTime.Now:yyMMddHHmmss}";
                        var insOrderSql = @"
                            INSERT INTO orders (
                                id, tenant_id, store_id, order_number, order_type, table_number, server_name,
                                customer_name, sub_total, total_amount, paid_amount, status, payment_status,
                                order_source, notes, created_at, user_id
                            ) VALUES (
                                @id, '11111111-1111-1111-1111-111111111111', '22222222-2222-2222-2222-222222222222',
                                @orderNumber, 'SUR_PLACE', @tableNumber, @waiterName,
                                @custName, @total, @total, 0, 'WAITING_CASHIER', 'NON_PAYÉ',
                                'WAITER', @notes, @createdAt, '00000000-0000-0000-0000-000000000000'
                            );";
                        // The mirror row reuses the restaurant order's id. It starts with nothing
                        // paid and status WAITING_CASHIER.
                        conn.Execute(insOrderSql, new
                        {
                            id = order.Id.ToString(),
                            orderNumber = orderNum,
                            tableNumber = tableName,
                            waiterName = waiterName,
                            custName = $"{tableName} ({waiterName})",
                            total = total,
                            notes = $"Serveur Web: {waiterName} - {tableName}",
                            createdAt = DateTime.UtcNow.ToString("o")
                        });

                        foreach (var ite in items)
                        {
                            var insItemSql = @"
                                INSERT INTO order_items (
                                    id, order_id, product_id, product_name, quantity, unit_price, total_line, notes
                                ) VALUES (
                                    @id, @orderId, @prodId, @name, @qty, @price, @total, @notes
                                );";
                            // Each line total is quantity times unit price. The item's kitchen
                            // station is stored in the notes column.
                            conn.Execute(insItemSql, new
                            {
                                id = Guid.NewGuid().ToString(),
                                orderId = order.Id.ToString(),
                                prodId = ite.ProductId.ToString(),
                                name = ite.ProductName,
                                qty = ite.Quantity,
                                price = ite.UnitPrice,
                                total = ite.Quantity * ite.UnitPrice,
                                notes = ite.Station
                            });
                        }
                    }
                    catch (Exception) { }

                    // Instant WebSocket & native event callbacks
                    await WebSocketHub.BroadcastAsync("ORDER_CREATED", new
                    {
                        OrderId = order.Id,
                        TableId = tableId,
                        TableName = tableName,
                        Total = total,
                        ItemsCount = items.Count
                    });

                    // Subscribers receive the full RestaurantOrder after the WebSocket broadcast
                    // has finished. The HTTP reply is sent only after both.
                    OnServerEventReceived?.Invoke("ORDER_CREATED", order);

                    await WriteJsonResponseAsync(res, new { success = true, orderId = order.Id });
                    return;
                }

                // StartsWith lets sub-paths under /api/kds/orders reach this handler too. The
                // station query is matched against ALL case-sensitively. A missing station or ALL
                // passes null to GetKitchenOrders, and any other value is passed as given.
                if (path.StartsWith("/api/kds/orders") && req.HttpMethod == "GET")
                {
                    var stationQuery = req.QueryString["station"];
                    if (stationQuery == "ALL") stationQuery = null;

                    var items = _restaurantService.GetKitchenOrders(stationQuery);
                    using var conn = _dbContext.CreateConnection();

                    // Items are grouped per order, and each group runs its own table-name query.
                    // The connection must therefore stay open until ToList finishes. OrderNumber
                    // is the first four characters of the order GUID upper-cased, so 3fa85f64-…
                    // becomes 3FA8. Quantity is cast to int, so 1.5 becomes 1.
                    var groupedOrders = items.GroupBy(i => i.OrderId)
                        .Select(g => new
                        {
                            OrderId = g.Key,
                            OrderNumber = g.Key.ToString().Substring(0, 4).ToUpper(),
                            TableName = conn.ExecuteScalar<string>("SELECT table_number FROM restaurant_orders WHERE id = @id;", new { id = g.Key.ToString() }),
                            Items = g.Select(i => new
                            {
                                Id = i.Id,
                                ProductName = i.ProductName,
                                Quantity = (int)i.Quantity,
                                Status = i.KitchenStatus
                            }).ToList()
                        }).ToList();

                    await WriteJsonResponseAsync(res, groupedOrders);
                    return;
                }

                if (path.Contains("/status") && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                    var body = await reader.ReadToEndAsync();
                    var reqObj = JsonDocument.Parse(body).RootElement;
                    // A JSON null status becomes EN_PREPARATION. A missing status property throws,
                    // which yields a 500.
                    var newStatus = reqObj.GetProperty("status").GetString() ?? "EN_PREPARATION";

                    // Splitting /a/b/c/<guid>/status on / gives "", a, b, c, <guid>, status, so
                    // index 4 holds the fourth segment. If that segment is not a GUID, nothing is
                    // updated or broadcast, yet success is still returned.
                    var urlParts = path.Split('/');
                    if (urlParts.Length >= 5 && Guid.TryParse(urlParts[4], out var itemId))
                    {
                        _restaurantService.UpdateKitchenItemStatus(itemId, newStatus);
                        await WebSocketHub.BroadcastAsync("KDS_UPDATED", new { ItemId = itemId, Status = newStatus });
                    }

                    await WriteJsonResponseAsync(res, new { success = true });
                    return;
                }

                if (path == "/api/network/devices" && req.HttpMethod == "GET")
                {
                    // Returns every registered device ordered by type, inactive ones included.
                    await WriteJsonResponseAsync(res, DeviceManager.GetAllDevices());
                    return;
                }

                if (path == "/api/auth/pair" && req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                    var body = await reader.ReadToEndAsync();
                    var reqObj = JsonDocument.Parse(body).RootElement;
                    var code = reqObj.GetProperty("code").GetString() ?? "";

                    // A valid code is consumed here, so a second pairing attempt with the same
                    // code fails.
                    if (DeviceManager.ValidatePairingCode(code, out var type, out var station))
                    {
                        // The new id is DEV- plus the first six hex digits of a fresh GUID,
                        // upper-cased, for example DEV-3FA85F. The device is registered with the
                        // type and station bound to the code, and with the caller's remote IP.
                        var id = "DEV-" + Guid.NewGuid().ToString().Substring(0, 6).ToUpper();
                        DeviceManager.RegisterOrUpdateDevice(id, "Appareil " + type, type, req.RemoteEndPoint?.Address.ToString() ?? "127.0.0.1", "Utilisateur", station);
                        await WriteJsonResponseAsync(res, new { success = true, deviceId = id, type = type });
                    }
                    else
                    {
                        // Unknown, already used and expired codes all get the same 400 reply.
                        await WriteJsonResponseAsync(res, new { success = false, error = "Code invalide ou expiré" }, statusCode: 400);
                    }
                    return;
                }

                // Default 404
                res.StatusCode = 404;
                // Any path or method not matched above ends here with an empty 404.
                res.Close();
            }
            catch (Exception ex)
            {
                res.StatusCode = 500;
                // Default serializer options are used here, so the JSON key stays Error rather
                // than the camelCase used elsewhere.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Error = ex.Message }));
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
        }

        /// <summary>
        /// Reads only to detect the client closing; any data received is discarded. If the socket
        /// leaves the Open state without a close frame, the loop ends without removing the client,
        /// and the hub drops it at its next broadcast.
        /// </summary>
        private async Task HandleWebSocketLoopAsync(string clientId, WebSocket ws)
        {
            var buffer = new byte[4096];
            while (ws.State == WebSocketState.Open)
            {
                try
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None);
                        WebSocketHub.RemoveClient(clientId);
                        break;
                    }
                }
                catch
                {
                    WebSocketHub.RemoveClient(clientId);
                    break;
                }
            }
        }

        private static async Task WriteHtmlResponseAsync(HttpListenerResponse res, string html)
        {
            res.ContentType = "text/html; charset=utf-8";
            var buffer = Encoding.UTF8.GetBytes(html);
            // The length is set before writing, so a fixed-length body is sent. Close then ends
            // the request, so each response is written once.
            res.ContentLength64 = buffer.Length;
            await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            res.Close();
        }

        private static async Task WriteJsonResponseAsync(HttpListenerResponse res, object data, int statusCode = 200)
        {
            // The status is set before the body because headers go out with the first write.
            res.StatusCode = statusCode;
            res.ContentType = "application/json; charset=utf-8";
            var json = JsonSerializer.Serialize(data, JsonOptions);
            var buffer = Encoding.UTF8.GetBytes(json);
            res.ContentLength64 = buffer.Length;
            await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            res.Close();
        }

        public void Dispose()
        {
            // Same as Stop, which also shuts down the discovery responder.
            Stop();
        }
    }
}
