// Stand-in for the web service's warehouses and stock.
using System.Globalization;
using System.Security.Cryptography;
using BOMInventoryClient.Services;

namespace StubServer;

public static class InventoryEndpoints
{
    /// <summary>
    /// Records a stock movement of the given type (IN, OUT, TRANSFER, STOCKTAKE) with its number,
    /// the part's snapshot, the warehouses, the operator and the time.
    /// </summary>
    public static InventoryTransactionDto Record(Store store, Caller c, string type, PartDto part, string? batchNo,
        double quantity, double? unitCost, WarehouseDto? from, WarehouseDto? to, string? remark)
    {
        var seq = c.Data.Transactions.Count(t => t.TxnType == type && t.CreatedAt.Date == DateTime.Today) + 1;
        var txn = new InventoryTransactionDto(store.NextId(), $"{type}-{DateTime.Now:yyyyMMdd}-{seq:0000}", type,
            part.Id, part.InternalCode, part.Description ?? "", part.ManufacturerPn ?? "", part.Unit, batchNo, unitCost,
            from?.Id, from?.Name, to?.Id, to?.Name, quantity, c.User.Id, c.Name, remark, DateTimeOffset.Now);
        c.Data.Transactions.Add(txn);
        return txn;
    }

    /// <summary>Adds the quantity to the part's batch in that warehouse, or creates the batch, and records an IN.</summary>
    public static (BatchDto Batch, InventoryTransactionDto Txn) Inbound(Store store, Caller c, PartDto part, WarehouseDto wh,
        string? batchNo, double quantity, double? unitCost, int? supplierId, string? locationCode, string? remark)
    {
        var batch = AddToBatch(store, c, part, wh, batchNo, quantity, unitCost, supplierId, locationCode);
        return (batch, Record(store, c, "IN", part, batch.BatchNo, quantity, unitCost, null, wh, remark));
    }

    /// <summary>Adds the quantity to the part's batch in that warehouse, or creates the batch (a blank number gets a new one).</summary>
    public static BatchDto AddToBatch(Store store, Caller c, PartDto part, WarehouseDto wh,
        string? batchNo, double quantity, double? unitCost, int? supplierId, string? locationCode)
    {
        batchNo = string.IsNullOrWhiteSpace(batchNo) ? $"B{DateTime.Now:yyyyMMdd}-{store.NextId()}" : batchNo.Trim();
        var i = c.Data.Batches.FindIndex(b => b.PartId == part.Id && b.WarehouseId == wh.Id && b.BatchNo == batchNo);
        var batch = i < 0
            ? new BatchDto(store.NextId(), part.Id, wh.Id, batchNo, locationCode?.Trim() ?? "", quantity, 0, unitCost, supplierId, DateTimeOffset.Now, 1)
            : c.Data.Batches[i] with
            {
                QuantityOnHand = c.Data.Batches[i].QuantityOnHand + quantity,
                LocationCode = string.IsNullOrWhiteSpace(locationCode) ? c.Data.Batches[i].LocationCode : locationCode.Trim(),
                UnitCost = unitCost ?? c.Data.Batches[i].UnitCost,
                Version = c.Data.Batches[i].Version + 1
            };
        if (i < 0) c.Data.Batches.Add(batch); else c.Data.Batches[i] = batch;
        return batch;
    }

    /// <summary>
    /// Takes the quantity from the named batch, or from the oldest batches first when none is named.
    /// Taken is null, and nothing changes, when they hold less than that; OnHand is what they held.
    /// </summary>
    private static (List<(BatchDto Batch, double Qty)>? Taken, double OnHand) Take(Caller c, long partId, int whId, string? batchNo, double quantity)
    {
        var from = c.Data.Batches.Where(b => b.PartId == partId && b.WarehouseId == whId && b.QuantityOnHand > 0
                && (string.IsNullOrWhiteSpace(batchNo) || b.BatchNo == batchNo.Trim()))
            .OrderBy(b => b.ReceivedAt).ToList();
        var onHand = from.Sum(b => b.QuantityOnHand);
        if (onHand < quantity) return (null, onHand);
        var taken = new List<(BatchDto, double)>();
        foreach (var b in from.TakeWhile(_ => quantity > 0))
        {
            var q = Math.Min(quantity, b.QuantityOnHand);
            c.Data.Batches[c.Data.Batches.IndexOf(b)] = b with { QuantityOnHand = b.QuantityOnHand - q, Version = b.Version + 1 };
            taken.Add((b, q));
            quantity -= q;
        }
        return (taken, onHand);
    }

    private static string BatchNos(List<(BatchDto Batch, double Qty)> taken) => string.Join(",", taken.Select(t => t.Batch.BatchNo));

    /// <summary>
    /// Import in overwrite mode: the named batch, or when none is named the part's whole stock in the
    /// warehouse (kept in its oldest batch), is set to the quantity; the change is recorded as a STOCKTAKE.
    /// </summary>
    private static void SetStock(Store store, Caller c, PartDto part, WarehouseDto wh, string batchNo, double qty, double? cost, string loc)
    {
        var mine = c.Data.Batches.Where(b => b.PartId == part.Id && b.WarehouseId == wh.Id && (batchNo.Length == 0 || b.BatchNo == batchNo)).ToList();
        var before = mine.Sum(b => b.QuantityOnHand);
        foreach (var b in mine) c.Data.Batches[c.Data.Batches.IndexOf(b)] = b with { QuantityOnHand = 0, Version = b.Version + 1 };
        var batch = AddToBatch(store, c, part, wh, batchNo.Length > 0 ? batchNo : mine.FirstOrDefault()?.BatchNo, qty, cost, null, loc);
        Record(store, c, "STOCKTAKE", part, batch.BatchNo, qty - before, cost, null, wh, $"导入覆盖设置：{before} → {qty}");
    }

    private static readonly string[] SheetHeaders = { "内部编码", "型号", "名称", "仓库", "批次号", "库位", "数量", "单价" };

    private sealed record WarehouseBody(string? Code, string? Name, string? Location, bool? IsActive);

    public static void Map(RouteGroupBuilder org)
    {
        org.MapPost("/inventory/in", (InboundRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var part = c.Data.Parts.FirstOrDefault(p => p.Id == req.PartId);
                var wh = c.Data.Warehouses.FirstOrDefault(w => w.Id == req.WarehouseId);
                if (part == null || wh == null) return Api.Fail("器件或仓库不存在", 404);
                if (req.Quantity <= 0) return Api.Fail("入库数量必须大于 0");
                var (batch, txn) = Inbound(store, c, part, wh, req.BatchNo, req.Quantity, req.UnitCost, req.SupplierId, req.LocationCode, req.Remark);
                store.Log(c, http, "inventory.in", "inventory", batch.Id, null, txn);
                return Api.Ok(new { batch, transaction = txn });
            }
        });

        org.MapPost("/inventory/out", (OutboundRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var part = c.Data.Parts.FirstOrDefault(p => p.Id == req.PartId);
                var wh = c.Data.Warehouses.FirstOrDefault(w => w.Id == req.WarehouseId);
                if (part == null || wh == null) return Api.Fail("器件或仓库不存在", 404);
                if (req.Quantity <= 0) return Api.Fail("出库数量必须大于 0");
                var (taken, onHand) = Take(c, part.Id, wh.Id, req.BatchNo, req.Quantity);
                if (taken == null) return Api.Fail($"库存不足：可用 {onHand}，出库 {req.Quantity}");
                var txn = Record(store, c, "OUT", part, BatchNos(taken), req.Quantity, null, wh, null, req.Remark);
                store.Log(c, http, "inventory.out", "inventory", txn.Id, null, txn);
                return Api.Ok(txn);
            }
        });

        org.MapPost("/inventory/transfer", (TransferRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var part = c.Data.Parts.FirstOrDefault(p => p.Id == req.PartId);
                var from = c.Data.Warehouses.FirstOrDefault(w => w.Id == req.FromWarehouseId);
                var to = c.Data.Warehouses.FirstOrDefault(w => w.Id == req.ToWarehouseId);
                if (part == null || from == null || to == null) return Api.Fail("器件或仓库不存在", 404);
                if (from == to) return Api.Fail("源仓库与目标仓库不能相同");
                if (req.Quantity <= 0) return Api.Fail("调拨数量必须大于 0");
                var (taken, onHand) = Take(c, part.Id, from.Id, req.BatchNo, req.Quantity);
                if (taken == null) return Api.Fail($"源仓库存不足：可用 {onHand}，调拨 {req.Quantity}");
                foreach (var (b, q) in taken) AddToBatch(store, c, part, to, b.BatchNo, q, b.UnitCost, b.SupplierId, null);
                var txn = Record(store, c, "TRANSFER", part, BatchNos(taken), req.Quantity, null, from, to, req.Remark);
                store.Log(c, http, "inventory.transfer", "inventory", txn.Id, null, txn);
                return Api.Ok(new TransferCreatedResponse(txn.Id, txn.TransactionNo, txn.TxnType, txn.Quantity, txn.CreatedAt));
            }
        });

        org.MapGet("/inventory/transactions", (string? txn_type, DateTime? date_from, DateTime? date_to, string? keyword,
            int? page, int? page_size, HttpContext http, Store store) =>
        {
            var k = keyword?.Trim() ?? "";
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Transactions.Where(t =>
                        (string.IsNullOrWhiteSpace(txn_type) || t.TxnType.Equals(txn_type, StringComparison.OrdinalIgnoreCase))
                        && (date_from == null || t.CreatedAt.Date >= date_from.Value.Date)
                        && (date_to == null || t.CreatedAt.Date <= date_to.Value.Date)
                        && (k.Length == 0 || PartsEndpoints.Has(t.TransactionNo, k) || PartsEndpoints.Has(t.PartCode, k)
                            || PartsEndpoints.Has(t.PartName, k) || PartsEndpoints.Has(t.BatchNo, k) || PartsEndpoints.Has(t.Remark, k)))
                    .OrderByDescending(t => t.Id).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new TransactionPageResponse(items, total, pg, size)));
            }
        });

        org.MapGet("/inventory/batches", (long? part_id, int? warehouse_id, string? location_code, int? page, int? page_size,
            HttpContext http, Store store) =>
        {
            var loc = location_code?.Trim() ?? "";
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Batches.Where(b => (part_id == null || b.PartId == part_id)
                    && (warehouse_id == null || b.WarehouseId == warehouse_id) && (loc.Length == 0 || PartsEndpoints.Has(b.LocationCode, loc))).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new BatchPageResponse(items, total, pg, size)));
            }
        });

        org.MapGet("/inventory/locations/summary", (int? warehouse_id, HttpContext http, Store store) =>
        {
            lock (store.Gate)
                return Api.Ok(new
                {
                    items = http.Caller().Data.Batches
                        .Where(b => b.QuantityOnHand > 0 && (warehouse_id == null || b.WarehouseId == warehouse_id))
                        .GroupBy(b => b.LocationCode).OrderBy(g => g.Key)
                        .Select(g => new
                        {
                            location_code = g.Key, batch_count = g.Count(),
                            part_count = g.Select(b => b.PartId).Distinct().Count(), total_qty = g.Sum(b => b.QuantityOnHand)
                        }).ToArray()
                });
        });

        // Rows of the sheet are added to stock (mode add) or set as stock (mode overwrite); the
        // warehouse column, when a row has one, names the warehouse by code or name.
        org.MapPost("/inventory/in/import", (int? warehouse_id, string? mode, IFormFile file, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            var overwrite = mode == "overwrite";
            var rows = Sheets.ReadRows(file);
            lock (store.Gate)
            {
                var defaultWh = c.Data.Warehouses.FirstOrDefault(w => w.Id == warehouse_id);
                if (defaultWh == null) return Api.Fail("请选择导入仓库");
                int imported = 0, created = 0;
                var errors = new List<string>();
                for (int n = 0; n < rows.Count; n++)
                {
                    string Cell(params string[] names) => Sheets.Get(rows[n], names);
                    var code = Cell("内部编码", "器件编码", "internal_code");
                    var whText = Cell("仓库", "仓库编码", "warehouse");
                    var wh = whText.Length == 0 ? defaultWh
                        : c.Data.Warehouses.FirstOrDefault(w => w.Code.Equals(whText, StringComparison.OrdinalIgnoreCase) || w.Name == whText);
                    var ok = double.TryParse(Cell("数量", "在库数量", "quantity"), out var qty) && (qty > 0 || (overwrite && qty == 0));
                    var error = code.Length == 0 ? "内部编码为空" : !ok ? "数量无效" : wh == null ? "仓库不存在：" + whText : null;
                    if (error != null) { errors.Add($"第 {n + 2} 行：{error}"); continue; }
                    var pn = Cell("型号", "manufacturer_pn");
                    var desc = Cell("名称", "描述", "description");
                    var part = PartsEndpoints.GetOrCreate(store, c, http, code, pn.Length > 0 ? pn : null, desc.Length > 0 ? desc : null, out var isNew);
                    if (isNew) created++;
                    double? cost = double.TryParse(Cell("单价", "unit_cost"), out var uc) ? uc : null;
                    if (overwrite) SetStock(store, c, part, wh!, Cell("批次号", "batch_no"), qty, cost, Cell("库位", "location_code"));
                    else Inbound(store, c, part, wh!, Cell("批次号", "batch_no"), qty, cost, null, Cell("库位", "location_code"), "库存导入");
                    imported++;
                }
                var result = new ImportResultDto(rows.Count, imported, rows.Count - imported, errors.ToArray(), created);
                store.Log(c, http, "inventory.in_import", "inventory", null, null, result, overwrite ? "覆盖设置" : "入库累加");
                return Api.Ok(result);
            }
        }).DisableAntiforgery();

        org.MapGet("/inventory/export", (int? warehouse_id, HttpContext http, Store store) =>
        {
            var d = http.Caller().Data;
            lock (store.Gate)
            {
                var rows = d.Batches.Where(b => b.QuantityOnHand > 0 && (warehouse_id == null || b.WarehouseId == warehouse_id))
                    .Select(b => (b, p: d.Parts.First(p => p.Id == b.PartId), w: d.Warehouses.First(w => w.Id == b.WarehouseId)))
                    .Select(x => new[]
                    {
                        x.p.InternalCode, x.p.ManufacturerPn ?? "", x.p.Description ?? "", x.w.Code, x.b.BatchNo, x.b.LocationCode,
                        x.b.QuantityOnHand.ToString(CultureInfo.InvariantCulture), x.b.UnitCost?.ToString(CultureInfo.InvariantCulture) ?? ""
                    }).ToList();
                return Sheets.Xlsx(Sheets.Write("库存", SheetHeaders, rows), "库存导出.xlsx");
            }
        });

        // A one-time code for the phone's inbound page, so the QR code need not carry the token.
        org.MapPost("/m/session", () => Api.Ok(new { c = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant() }));

        org.MapGet("/inventory/warehouses", (string? keyword, HttpContext http, Store store) =>
        {
            var k = keyword?.Trim() ?? "";
            lock (store.Gate)
                return Api.Ok(http.Caller().Data.Warehouses
                    .Where(w => k.Length == 0 || PartsEndpoints.Has(w.Code, k) || PartsEndpoints.Has(w.Name, k)).ToArray());
        });

        org.MapPost("/inventory/warehouses", (WarehouseBody req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("编码和名称必填");
            lock (store.Gate)
            {
                if (c.Data.Warehouses.Any(w => w.Code.Equals(req.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("仓库编码已存在：" + req.Code.Trim(), 409);
                var wh = new WarehouseDto((int)store.NextId(), req.Code.Trim(), req.Name.Trim(), req.Location, req.IsActive ?? true);
                c.Data.Warehouses.Add(wh);
                store.Log(c, http, "warehouse.create", "warehouse", wh.Id, null, wh);
                return Api.Ok(wh);
            }
        });

        org.MapPut("/inventory/warehouses/{id:int}", (int id, WarehouseBody req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var i = c.Data.Warehouses.FindIndex(w => w.Id == id);
                if (i < 0) return Api.Fail("仓库不存在", 404);
                var before = c.Data.Warehouses[i];
                var code = string.IsNullOrWhiteSpace(req.Code) ? before.Code : req.Code.Trim();
                if (c.Data.Warehouses.Any(w => w.Id != id && w.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("仓库编码已存在：" + code, 409);
                var after = before with
                {
                    Code = code,
                    Name = string.IsNullOrWhiteSpace(req.Name) ? before.Name : req.Name.Trim(),
                    Location = req.Location,
                    IsActive = req.IsActive ?? before.IsActive
                };
                c.Data.Warehouses[i] = after;
                store.Log(c, http, "warehouse.update", "warehouse", id, before, after);
                return Api.Ok(after);
            }
        });
    }
}
