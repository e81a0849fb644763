// Stand-in servers for the plug-in's outside services, for local runs and tests on this machine: the LanroVel
// marking and EGAIS APIs, the config CDN (marking-code rules file), CRPT true-api, the TS PIoT module,
// Sentry's store API and the ServiceApp installer download (stubs/ServiceApp, copied next to the executable).
//
// Start: dotnet stubs/Servers/bin/<Configuration>/net10.0/Servers.dll --port <P> [--data <dir>]
//        [--tspiot-port <T>] [--log <file>]
//   --data         data folder (default: stubs/Servers/data, found upwards from the executable)
//   --tspiot-port  TS PIoT https port (default 51401, the plug-in's fixed address; 0 = no TS PIoT)
//   --log          append one line per request (method, path, status) to this file
// Prints "ready" on stdout once listening. Stops on SIGTERM/Ctrl+C, and when stdin is a pipe that closes.
//
// http://127.0.0.1:<P>
//   LanroVel marking API, /api/integration/marking/v1/ (header X-Lanrovel-Api-Key = account token, else 401)
//     GET  legal-person                   the account's legal person: permissive switches, mode (0 TOKEN, 1 TS_PIOT),
//                                         CRPT token
//     GET  dishes?includeWithoutGtin=true the account's marked products {id,name,gtin,gtins}; without the flag
//                                         only those with a GTIN
//     GET  dishes/beer/draft              the account's draught dishes with volume and taps (tap "Keg": gtin, cis)
//     POST gtins/scan {cis,nomenclatureExternalId}
//                                         learns GTIN = the 14 chars after "01" for that product of the account
//                                         (404 unknown product, 400 not a code, 409 GTIN taken by another product);
//                                         the next dishes answer carries it
//   LanroVel EGAIS API, /api/integration/egais/v2/ (X-Lanrovel-Api-Key = EGAIS token, else 401); business
//   refusals are 406 {message, unblockingModeEnabled}
//     GET    nomenclatures/alco           hard-alcohol products [{id,name}]
//     PUT    orders/{o}/items/{i}?receiptCount=n {orderItem}
//                                         keeps the item; 406 if the product is not hard alcohol, the stock is
//                                         short, or the order is past finalize (fiscalized/closed/...)
//     DELETE orders/{o}/items/{i}?receiptCount=n
//                                         drops the item (200 also when not kept); 406 past finalize
//     POST   orders/{o}/finalize?receiptCount=n&force=b {orderItems}
//                                         200 when identity/product/quantity agree with the kept items, else 406
//                                         naming the differences; force=true takes the posted items instead;
//                                         also for a closed order (a correction cheque), not when returned/cancelled
//     POST   orders/{o}/fiscalization?receiptCount=n {receipt}
//                                         records the receipt; answers url (GET /egais/receipts/{id}) and sign
//                                         (SHA-256 hex of the receipt); 404 unknown order; a closed order (a
//                                         correction cheque) is fiscalized again
//     POST   orders/{o}/fiscalization/return?receiptCount=n
//                                         the order becomes returned (also an order never seen)
//     POST   orders/{o}/close             closed; 406 when never fiscalized, returned or cancelled
//     POST   orders/{o}/cancel            cancelled; 404 unknown order
//   GET  /egais/receipts/{id}             a recorded receipt (the url printed as the QR code)
//   Config CDN: GET /iiko/configs/{file}  a file from configs.json (markingCodeVerification.json), else 404
//   CRPT true-api, /api/v4/true-api/ (X-API-KEY = a CRPT token an account hands out, else 401); also the CDN host
//     GET  cdn/info                       {code:0, hosts:[{host:"http://127.0.0.1:<P>"}, then the account's cdnHosts]}
//     GET  cdn/health/check               {code:0, avgTimeMs: average handling time of the code checks}
//     POST codes/check {codes,fiscalDriveNumber}
//                                         one entry per code from the code store; unknown: found:false
//   Sentry store API
//     POST /api/{project}/store/ {event}  401 when X-Sentry-Auth has no sentry_key; else writes one line (event_id,
//                                         exception type and value or the message, tags) to stderr, keeps the event
//                                         for /admin/state and answers {id: event_id}
//   GET  /updates/app/windows-service-app/ServiceApp-win-Setup.exe
//                                         the stand-in installer (stubs/ServiceApp)
//   Admin (for tests)
//     POST /admin/accounts/{token}/permissive?on=b&keg=b  switch an account's permissive mode (bottles, kegs)
//     POST /admin/egais/{token}/unblocking?on=b           switch an EGAIS account's unblockingModeEnabled
//     POST /admin/egais/fault?call=text&status=n&count=n  the next count EGAIS API requests whose path holds text
//                                                         get status n with a {message} body; status 0: no answer
//                                                         (the connection is dropped)
//     POST /admin/reset                                   reread the data files, forget all posted
//     GET  /admin/state                                   accounts, learned GTINs, EGAIS orders, code checks,
//                                                         Sentry events
// https://localhost:<T> (self-signed certificate made at start, in memory)
//   TS PIoT, /api/v1/
//     POST info                           module identity and codesCheckTimeout (ms)
//     POST codes/check {codes:[base64], client_info:{token}}
//                                         decodes the code, looks it up (exact, else by the part before the first
//                                         GS) and answers {code:0, codesResponse:[{code, reqId, reqTimestamp,
//                                         isCheckedOffline, inst, version, codes:[{found, valid, ..., mrp, smp}]}]};
//                                         a token no account hands out gets code 401 and no codesResponse
//
// Data files (data/*.json, each with a "_comment"): accounts.json (marking accounts by token), marked.json (marked
// products per account), draught.json (draught dishes, taps and kegs per account), alco.json (EGAIS tokens and
// hard-alcohol products with stock), codes.json (marking codes and their states), tspiot.json (TS PIoT identity and
// timeout), configs.json (files of the config CDN).
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers;

var port = 0;
var tsPiotPort = 51401;
string? dataDir = null, logFile = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--tspiot-port": tsPiotPort = int.Parse(args[i + 1]); break;
        case "--data": dataDir = args[i + 1]; break;
        case "--log": logFile = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (port <= 0)
{
    Console.Error.WriteLine("usage: Servers --port <P> [--data <dir>] [--tspiot-port <T>] [--log <file>]");
    return 2;
}
dataDir ??= FindDataDir();
if (dataDir == null || !File.Exists(Path.Combine(dataDir, "accounts.json")))
{
    Console.Error.WriteLine($"data folder not found: {dataDir ?? "(none above " + AppContext.BaseDirectory + ")"}");
    return 2;
}

var store = new Store(dataDir);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port);
    if (tsPiotPort > 0)
    {
        var certificate = MakeCertificate();
        k.ListenLocalhost(tsPiotPort, l => l.UseHttps(certificate));
    }
});
var app = builder.Build();

if (logFile != null)
{
    var logLock = new object();
    app.Use(async (ctx, next) =>
    {
        await next();
        var line = $"{DateTime.Now:HH:mm:ss.fff} {ctx.Connection.LocalPort} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}\n";
        lock (logLock) File.AppendAllText(logFile, line);
    });
}

// The EGAIS fault switch (POST /admin/egais/fault), before the endpoints.
app.Use(async (ctx, next) =>
{
    int? status = null;
    lock (store.Lock)
    {
        var fault = store.EgaisFault;
        if (fault is { Count: > 0 } && ctx.Connection.LocalPort == port
            && ctx.Request.Path.StartsWithSegments("/api/integration/egais/v2") && ctx.Request.Path.Value!.Contains(fault.Call))
        {
            fault.Count--;
            status = fault.Status;
        }
    }
    if (status == 0)
        ctx.Abort();
    else if (status != null)
        await Results.Json(new { message = $"Сбой сервера ЕГАИС (HTTP {status})" }, statusCode: status).ExecuteAsync(ctx);
    else
        await next();
});

var wire = new JsonSerializerOptions { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
IResult J(object? body, int status = 200) => Results.Json(body, wire, statusCode: status);
var http = $"*:{port}";

#region LanroVel marking API
const string lanroVelKey = "X-Lanrovel-Api-Key";
var marking = app.MapGroup("/api/integration/marking/v1").RequireHost(http);
IResult BadKey() => J(new { message = "Неверный X-Lanrovel-Api-Key" }, 401);

marking.MapGet("legal-person", (HttpRequest r) =>
{
    lock (store.Lock)
    {
        var a = store.FindAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        return J(new
        {
            ip = a.Ip,
            port = a.Port,
            isPermissiveModeActive = a.IsPermissiveModeActive,
            isPermissiveModeForKegActive = a.IsPermissiveModeForKegActive,
            legalPersonName = a.LegalPersonName,
            token = a.CrptToken,
            permissiveModeType = a.PermissiveModeType,
        });
    }
});

marking.MapGet("dishes", (HttpRequest r) =>
{
    var withoutGtin = string.Equals(r.Query["includeWithoutGtin"], "true", StringComparison.OrdinalIgnoreCase);
    lock (store.Lock)
    {
        var a = store.FindAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        return J(store.Products.Where(p => p.Account == a.Token && (withoutGtin || p.Gtins.Count > 0))
            .Select(p => new { id = p.Id, name = p.Name, gtin = p.Gtins.FirstOrDefault() ?? "", gtins = p.Gtins.ToList() })
            .ToList());
    }
});

marking.MapGet("dishes/beer/draft", (HttpRequest r) =>
{
    lock (store.Lock)
    {
        var a = store.FindAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        return J(store.Draughts.Where(d => d.Account == a.Token).Select(d => new
        {
            dish = new { id = d.Dish.Id, code = d.Dish.Code, name = d.Dish.Name, volume = d.Dish.Volume },
            taps = d.Taps.Select(t => new
            {
                publicId = t.PublicId,
                name = t.Name,
                Keg = new { publicId = t.Keg.PublicId, gtin = t.Keg.Gtin, cis = t.Keg.Cis },
            }).ToList(),
        }).ToList());
    }
});

marking.MapPost("gtins/scan", async (HttpRequest r) =>
{
    var body = await Body(r);
    var cis = Str(body?["cis"]);
    var productId = G(body?["nomenclatureExternalId"]);
    lock (store.Lock)
    {
        var a = store.FindAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (cis == null || productId == null)
            return J(new { message = "Ожидается {cis, nomenclatureExternalId}" }, 400);
        var product = store.Products.FirstOrDefault(p => p.Account == a.Token && p.Id == productId);
        if (product == null)
            return J(new { message = $"Номенклатура {productId} не найдена среди маркированных товаров" }, 404);
        var plain = cis.Replace("\u001d", "");
        if (plain.Length < 16 || !plain.StartsWith("01") || !plain.Substring(2, 14).All(char.IsAsciiDigit))
            return J(new { message = "Код маркировки не содержит GTIN (01 + 14 цифр)" }, 400);
        var gtin = plain.Substring(2, 14);
        var owner = store.Products.FirstOrDefault(p => p.Id != product.Id && p.Gtins.Contains(gtin));
        if (owner != null)
            return J(new { message = $"GTIN {gtin} уже принадлежит товару {owner.Name}" }, 409);
        if (!product.Gtins.Contains(gtin))
            product.Gtins.Add(gtin);
        store.GtinScans.Add(new JsonObject
        {
            ["time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["account"] = a.Token,
            ["cis"] = cis,
            ["nomenclatureExternalId"] = product.Id,
            ["gtin"] = gtin,
        });
        return J(new { id = product.Id, name = product.Name, gtin, gtins = product.Gtins.ToList() });
    }
});
#endregion

#region LanroVel EGAIS API
var egais = app.MapGroup("/api/integration/egais/v2").RequireHost(http);
IResult Reject(EgaisAccount a, string message) => J(new { message, unblockingModeEnabled = a.UnblockingModeEnabled }, 406);
IResult Ok() => J(new { status = "OK" });
bool Editable(EgaisOrder o) => o.State is "open" or "finalized";
string StateRu(EgaisOrder o) => o.State switch
{
    "finalized" => "подтвержден",
    "fiscalized" => "фискализирован",
    "closed" => "закрыт",
    "returned" => "возвращен",
    "cancelled" => "отменен",
    _ => "открыт",
};

egais.MapGet("nomenclatures/alco", (HttpRequest r) =>
{
    lock (store.Lock)
    {
        if (store.FindEgaisAccount(Key(r, lanroVelKey)) == null) return BadKey();
        return J(store.Nomenclatures.Select(n => new { id = n.Id, name = n.Name }).ToList());
    }
});

egais.MapPut("orders/{orderId:guid}/items/{itemId:guid}", async (HttpRequest r, Guid orderId, Guid itemId) =>
{
    var item = ParseItem((await Body(r))?["orderItem"]);
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (item == null || item.Identity != itemId)
            return J(new { message = "Ожидается orderItem {identity (= id в пути), nomenclatureId, price, quantity}" }, 400);
        var order = store.Order(orderId);
        if (!Editable(order))
            return Reject(a, $"Заказ {orderId} уже {StateRu(order)}, позиции менять нельзя");
        var nomenclature = store.Nomenclatures.FirstOrDefault(n => n.Id == item.NomenclatureId);
        if (nomenclature == null)
            return Reject(a, $"Номенклатура {item.NomenclatureId} не относится к крепкому алкоголю");
        if (item.Quantity <= 0)
            return Reject(a, $"Количество «{nomenclature.Name}» должно быть больше нуля");
        var reserved = store.Reserved(item.NomenclatureId, item.Identity);
        if (nomenclature.Stock is decimal stock && reserved + item.Quantity > stock)
            return Reject(a, $"Недостаточно остатков «{nomenclature.Name}»: доступно {stock - reserved:0.###}, запрошено {item.Quantity:0.###}");
        order.Items[item.Identity] = item;
        order.State = "open";
        order.History.Add($"PUT {item.Identity} {nomenclature.Name} x{item.Quantity:0.###} ({item.Price:0.##}) receiptCount={r.Query["receiptCount"]}");
        return Ok();
    }
});

egais.MapDelete("orders/{orderId:guid}/items/{itemId:guid}", (HttpRequest r, Guid orderId, Guid itemId) =>
{
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (!store.Orders.TryGetValue(orderId, out var order))
            return Ok();
        if (!Editable(order))
            return Reject(a, $"Заказ {orderId} уже {StateRu(order)}, позиции менять нельзя");
        if (order.Items.Remove(itemId, out var removed))
        {
            order.State = "open";
            order.History.Add($"DELETE {itemId} {store.NomenclatureName(removed.NomenclatureId)} receiptCount={r.Query["receiptCount"]}");
        }
        return Ok();
    }
});

egais.MapPost("orders/{orderId:guid}/finalize", async (HttpRequest r, Guid orderId) =>
{
    var itemsNode = (await Body(r))?["orderItems"] as JsonArray;
    var posted = itemsNode?.Select(ParseItem).ToList();
    var force = string.Equals(r.Query["force"], "true", StringComparison.OrdinalIgnoreCase);
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (posted == null || posted.Any(x => x == null))
            return J(new { message = "Ожидается orderItems [{identity, nomenclatureId, price, quantity}]" }, 400);
        store.Orders.TryGetValue(orderId, out var order);
        if (order != null && !(Editable(order) || order.State is "fiscalized" or "closed"))
            return Reject(a, $"Заказ {orderId} уже {StateRu(order)}");
        var kept = order?.Items ?? new Dictionary<Guid, OrderItem>();
        var differences = new List<string>();
        foreach (var p in posted!)
        {
            if (!kept.TryGetValue(p!.Identity, out var k))
                differences.Add($"не передана ранее позиция «{store.NomenclatureName(p.NomenclatureId)}» x{p.Quantity:0.###}");
            else if (k.NomenclatureId != p.NomenclatureId || k.Quantity != p.Quantity)
                differences.Add($"позиция «{store.NomenclatureName(p.NomenclatureId)}»: передано ранее x{k.Quantity:0.###}, сейчас x{p.Quantity:0.###}");
        }
        foreach (var k in kept.Values.Where(k => posted.All(p => p!.Identity != k.Identity)))
            differences.Add($"позиция «{store.NomenclatureName(k.NomenclatureId)}» x{k.Quantity:0.###} отсутствует в чеке");
        if (differences.Count > 0 && !force)
            return Reject(a, "Состав заказа не совпадает с переданным ранее: " + string.Join("; ", differences));
        order ??= store.Order(orderId);
        order.Items.Clear();
        foreach (var p in posted)
            order.Items[p!.Identity] = p;
        order.State = "finalized";
        order.History.Add($"FINALIZE receiptCount={r.Query["receiptCount"]} force={force}" +
                          (differences.Count > 0 ? " (принят состав из чека: " + string.Join("; ", differences) + ")" : ""));
        return Ok();
    }
});

egais.MapPost("orders/{orderId:guid}/fiscalization", async (HttpRequest r, Guid orderId) =>
{
    var receipt = (await Body(r))?["receipt"] as JsonObject;
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (receipt == null)
            return J(new { message = "Ожидается receipt {identity, date, number, cashMachine, shift, type}" }, 400);
        if (!store.Orders.TryGetValue(orderId, out var order))
            return J(new { message = $"Заказ {orderId} не найден" }, 404);
        if (!(Editable(order) || order.State is "fiscalized" or "closed"))
            return Reject(a, $"Заказ {orderId} уже {StateRu(order)}");
        if (order.Items.Count == 0)
            return Reject(a, $"В заказе {orderId} нет позиций крепкого алкоголя");
        var id = Guid.NewGuid();
        var items = new JsonArray(order.Items.Values.Select(i => (JsonNode)new JsonObject
        {
            ["identity"] = i.Identity, ["nomenclatureId"] = i.NomenclatureId, ["name"] = store.NomenclatureName(i.NomenclatureId),
            ["price"] = i.Price, ["quantity"] = i.Quantity,
        }).ToArray());
        var url = $"{r.Scheme}://{r.Host}/egais/receipts/{id}";
        var sign = Store.Sign($"{orderId}|{receipt.ToJsonString()}|{items.ToJsonString()}|{id}");
        var record = new JsonObject
        {
            ["id"] = id,
            ["orderId"] = orderId,
            ["receiptCount"] = r.Query["receiptCount"].ToString(),
            ["receipt"] = receipt.DeepClone(),
            ["items"] = items,
            ["url"] = url,
            ["sign"] = sign,
        };
        order.Receipts.Add(record);
        store.ReceiptsById[id] = record;
        order.State = "fiscalized";
        order.History.Add($"FISCALIZATION receiptCount={r.Query["receiptCount"]} number={Str(receipt["number"])}");
        return J(new { status = "OK", url, sign, payload = new { url, sign } });
    }
});

egais.MapPost("orders/{orderId:guid}/fiscalization/return", (HttpRequest r, Guid orderId) =>
{
    lock (store.Lock)
    {
        if (store.FindEgaisAccount(Key(r, lanroVelKey)) == null) return BadKey();
        var order = store.Order(orderId);
        order.State = "returned";
        order.History.Add($"RETURN receiptCount={r.Query["receiptCount"]}");
        return Ok();
    }
});

egais.MapPost("orders/{orderId:guid}/close", (HttpRequest r, Guid orderId) =>
{
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(Key(r, lanroVelKey));
        if (a == null) return BadKey();
        if (!store.Orders.TryGetValue(orderId, out var order) || order.Receipts.Count == 0)
            return Reject(a, $"Заказ {orderId} не был фискализирован");
        if (order.State is "returned" or "cancelled")
            return Reject(a, $"Заказ {orderId} уже {StateRu(order)}");
        order.State = "closed";
        order.History.Add("CLOSE");
        return Ok();
    }
});

egais.MapPost("orders/{orderId:guid}/cancel", (HttpRequest r, Guid orderId) =>
{
    lock (store.Lock)
    {
        if (store.FindEgaisAccount(Key(r, lanroVelKey)) == null) return BadKey();
        if (!store.Orders.TryGetValue(orderId, out var order))
            return J(new { message = $"Заказ {orderId} не найден" }, 404);
        order.State = "cancelled";
        order.History.Add("CANCEL");
        return Ok();
    }
});

app.MapGet("/egais/receipts/{id:guid}", (Guid id) =>
{
    lock (store.Lock)
        return store.ReceiptsById.TryGetValue(id, out var receipt) ? J(receipt.DeepClone()) : J(new { message = "Чек не найден" }, 404);
}).RequireHost(http);
#endregion

#region Config CDN
app.MapGet("/iiko/configs/{file}", (string file) =>
{
    lock (store.Lock)
        return store.ConfigFiles.TryGetValue(file, out var content) ? J(content.DeepClone()) : J(new { message = "not found" }, 404);
}).RequireHost(http);
#endregion

#region Sentry store API, the ServiceApp installer download
app.MapPost("/api/{project}/store/", async (HttpRequest r, string project) =>
{
    // X-Sentry-Auth: "Sentry sentry_version=7, sentry_client=..., sentry_key=<key>, sentry_secret=..."
    var key = r.Headers["X-Sentry-Auth"].ToString().Replace("Sentry ", "").Split(',')
        .Select(p => p.Trim().Split('=', 2)).FirstOrDefault(p => p[0] == "sentry_key" && p.Length == 2)?[1];
    if (string.IsNullOrEmpty(key))
        return J(new { detail = "missing sentry_key" }, 401);
    if (await Body(r) is not JsonObject evt)
        return J(new { detail = "invalid event" }, 400);
    var exception = evt["exception"]?["values"]?[0];
    var entry = new JsonObject
    {
        ["id"] = Str(evt["event_id"]) ?? Guid.NewGuid().ToString("N"),
        ["project"] = project,
        ["type"] = Str(exception?["type"]),
        ["value"] = Str(exception?["value"]),
        ["message"] = Str(evt["message"]),
        ["tags"] = evt["tags"]?.DeepClone(),
    };
    lock (store.Lock)
        store.SentryEvents.Add(entry);
    var what = exception != null ? $"{entry["type"]}: {entry["value"]}" : (string?)entry["message"];
    var tags = (evt["tags"] as JsonObject)?.Select(t => $"{t.Key}={Str(t.Value)}") ?? Array.Empty<string>();
    Console.Error.WriteLine($"sentry event {entry["id"]} (project {project}): {what} [{string.Join(", ", tags)}]");
    return J(new { id = (string?)entry["id"] });
}).RequireHost(http);

app.MapGet("/updates/app/windows-service-app/ServiceApp-win-Setup.exe", () =>
    Results.File(Path.Combine(AppContext.BaseDirectory, "ServiceApp-win-Setup.exe"), "application/octet-stream")).RequireHost(http);
#endregion

#region CRPT true-api
var crpt = app.MapGroup("/api/v4/true-api").RequireHost(http);
IResult BadCrptKey() => J(new { code = 401, description = "Неверный X-API-KEY" }, 401);
string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

crpt.MapGet("cdn/info", (HttpRequest r) =>
{
    lock (store.Lock)
        return store.FindAccountByCrptToken(Key(r, "X-API-KEY")) is not { } account
            ? BadCrptKey()
            : J(new { code = 0, description = "ok", hosts = account.CdnHosts.Prepend($"http://127.0.0.1:{port}").Select(h => new { host = h }) });
});

crpt.MapGet("cdn/health/check", (HttpRequest r) =>
{
    lock (store.Lock)
        return store.FindAccountByCrptToken(Key(r, "X-API-KEY")) == null
            ? BadCrptKey()
            : J(new { code = 0, description = "ok", avgTimeMs = store.AverageCheckMs });
});

crpt.MapPost("codes/check", async (HttpRequest r) =>
{
    var watch = Stopwatch.StartNew();
    var codes = ((await Body(r))?["codes"] as JsonArray)?.Select(Str).ToList();
    lock (store.Lock)
    {
        var token = Key(r, "X-API-KEY");
        if (store.FindAccountByCrptToken(token) == null) return BadCrptKey();
        if (codes == null || codes.Count == 0 || codes.Any(c => c == null))
            return J(new { code = 400, description = "Ожидается codes [строка]" }, 400);
        var answers = new List<object>();
        foreach (var code in codes)
        {
            var c = store.FindCode(code!);
            store.RecordCheck("crpt", Store.Printable(code!), token.ToString(), c?.State ?? "unknown", watch.ElapsedMilliseconds);
            answers.Add(c == null
                ? new { cis = code, found = false, valid = false, verified = false, realizable = false, utilised = false, isBlocked = false, sold = false, errorCode = 0 }
                : new
                {
                    cis = code,
                    valid = true,
                    printView = c.Head,
                    gtin = c.Gtin,
                    groupIds = Array.Empty<int>(),
                    verified = true,
                    found = true,
                    realizable = true,
                    utilised = true,
                    isBlocked = c.State == "blocked",
                    expireDate = Utc(c.State == "expired" ? DateTime.Now.AddDays(-10) : DateTime.Now.AddDays(180)),
                    productionDate = Utc(DateTime.Now.AddDays(-30)),
                    errorCode = 0,
                    isTracking = true,
                    sold = c.State == "sold",
                    packageType = "UNIT",
                    producerInn = "7700000001",
                    grayZone = false,
                    soldUnitCount = 0,
                    innerUnitCount = 0,
                } as object);
        }
        return J(new
        {
            code = 0,
            description = "ok",
            reqId = Guid.NewGuid().ToString(),
            reqTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            codes = answers,
        });
    }
});
#endregion

#region TS PIoT
var tsPiot = app.MapGroup("/api/v1").RequireHost($"*:{tsPiotPort}");

tsPiot.MapPost("info", () =>
{
    lock (store.Lock)
        return J(new
        {
            tspiotId = store.TsPiot.TspiotId,
            kktSerial = store.TsPiot.KktSerial,
            fnSerial = store.TsPiot.FnSerial,
            kktInn = store.TsPiot.KktInn,
            codesCheckTimeout = store.TsPiot.CodesCheckTimeout,
        });
});

tsPiot.MapPost("codes/check", async (HttpRequest r) =>
{
    var body = await Body(r);
    var codes = (body?["codes"] as JsonArray)?.Select(Str).ToList();
    var token = G(body?["client_info"]?["token"]);
    string? code = null;
    if (codes is [string encoded])
    {
        try { code = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
        catch (FormatException) { }
    }
    if (code == null)
        return J(new { code = 400, message = "Ожидается codes: [один код в base64]" }, 400);
    MarkingCode? c;
    int delay;
    lock (store.Lock)
    {
        if (store.FindAccountByCrptToken(token) == null)
        {
            store.RecordCheck("tspiot", Store.Printable(code), token?.ToString(), "bad token", 0);
            return J(new { code = 401, message = "Токен клиента не найден", codesResponse = (object?)null });
        }
        c = store.FindCode(code);
        store.RecordCheck("tspiot", Store.Printable(code), token.ToString(), c?.State ?? "unknown", 0);
        delay = c?.State == "slow" ? store.TsPiot.CodesCheckTimeout + 1000 : 0;
    }
    if (delay > 0)
        await Task.Delay(delay);
    object info = c == null
        ? new { cis = code, found = false, valid = false, verified = false, realizable = false, utilised = false, isBlocked = false, sold = false, isOwner = false, isTracking = true, errorCode = 0 }
        : new
        {
            cis = code,
            found = true,
            valid = true,
            printView = c.Head,
            isOwner = true,
            isTracking = true,
            gtin = c.Gtin,
            groupIds = Array.Empty<int>(),
            verified = true,
            realizable = true,
            utilised = true,
            isBlocked = c.State == "blocked",
            sold = c.State == "sold",
            grayZone = false,
            mrp = c.Mrp,
            smp = c.Smp,
            packageType = "UNIT",
            errorCode = 0,
            expireDate = Utc(c.State == "expired" ? DateTime.Now.AddDays(-10) : DateTime.Now.AddDays(180)),
        };
    return J(new
    {
        code = 0,
        message = "",
        codesResponse = new[]
        {
            new
            {
                code = 0,
                description = "ok",
                codes = new[] { info },
                reqId = Guid.NewGuid().ToString(),
                reqTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                isCheckedOffline = c?.State == "offline",
                inst = store.TsPiot.Inst,
                version = store.TsPiot.Version,
            },
        },
    });
});
#endregion

#region Admin
app.MapPost("/admin/accounts/{token:guid}/permissive", (HttpRequest r, Guid token) =>
{
    lock (store.Lock)
    {
        var a = store.FindAccount(token);
        if (a == null) return J(new { message = "account not found" }, 404);
        bool? on = Bool(r.Query["on"]), keg = Bool(r.Query["keg"]);
        if (on == null && keg == null) return J(new { message = "expected on=true|false and/or keg=true|false" }, 400);
        if (on != null) a.IsPermissiveModeActive = on.Value;
        if (keg != null) a.IsPermissiveModeForKegActive = keg.Value;
        return J(new { token = a.Token, isPermissiveModeActive = a.IsPermissiveModeActive, isPermissiveModeForKegActive = a.IsPermissiveModeForKegActive });
    }
}).RequireHost(http);

app.MapPost("/admin/egais/{token:guid}/unblocking", (HttpRequest r, Guid token) =>
{
    lock (store.Lock)
    {
        var a = store.FindEgaisAccount(token);
        if (a == null) return J(new { message = "account not found" }, 404);
        if (Bool(r.Query["on"]) is not bool on) return J(new { message = "expected on=true|false" }, 400);
        a.UnblockingModeEnabled = on;
        return J(new { token = a.Token, unblockingModeEnabled = a.UnblockingModeEnabled });
    }
}).RequireHost(http);

app.MapPost("/admin/egais/fault", (HttpRequest r) =>
{
    if (!int.TryParse(r.Query["status"], out var status) || !int.TryParse(r.Query["count"], out var count))
        return J(new { message = "expected call=text&status=n&count=n" }, 400);
    lock (store.Lock)
        store.EgaisFault = new EgaisFault { Call = r.Query["call"].ToString(), Status = status, Count = count };
    return J(new { status = "OK" });
}).RequireHost(http);

app.MapPost("/admin/reset", () =>
{
    store.Load();
    return J(new { status = "OK" });
}).RequireHost(http);

app.MapGet("/admin/state", () =>
{
    lock (store.Lock)
        return J(store.Snapshot());
}).RequireHost(http);
#endregion

await app.StartAsync();
Console.WriteLine("ready");
if (StdinIsPipe())
{
    _ = Task.Run(() =>
    {
        while (Console.In.ReadLine() != null) { }
        app.Lifetime.StopApplication();
    });
}
await app.WaitForShutdownAsync();
return 0;

static Guid? Key(HttpRequest r, string header) => Guid.TryParse(r.Headers[header].ToString(), out var g) ? g : null;

static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static Guid? G(JsonNode? n) => Guid.TryParse(Str(n), out var g) ? g : null;

static decimal? D(JsonNode? n) => n is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : null;

static bool? Bool(string? s) => bool.TryParse(s, out var b) ? b : null;

static OrderItem? ParseItem(JsonNode? n) =>
    G(n?["identity"]) is Guid id && G(n?["nomenclatureId"]) is Guid product && D(n?["quantity"]) is decimal quantity
        ? new OrderItem { Identity = id, NomenclatureId = product, Price = D(n?["price"]) ?? 0, Quantity = quantity }
        : null;

static async Task<JsonNode?> Body(HttpRequest r)
{
    try
    {
        using var reader = new StreamReader(r.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
    catch (JsonException)
    {
        return null;
    }
}

static string? FindDataDir()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
    {
        if (File.Exists(Path.Combine(dir.FullName, "data", "accounts.json")))
            return Path.Combine(dir.FullName, "data");
    }
    return null;
}

// Watching stdin only when it is a pipe: /dev/null or a closed stdin would end the server at once, and a
// background read from a terminal would stop the process.
static bool StdinIsPipe()
{
    try
    {
        return new FileInfo("/proc/self/fd/0").LinkTarget?.StartsWith("pipe:") == true;
    }
    catch (IOException)
    {
        return false;
    }
}

// Self-signed certificate for localhost, made anew at every start and kept in memory.
static X509Certificate2 MakeCertificate()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
