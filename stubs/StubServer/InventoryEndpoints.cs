// Stand-in for the web service's warehouses and stock.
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
        return (batch, Record(store, c, "IN", part, batchNo, quantity, unitCost, null, wh, remark));
    }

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
                store.Log(c, http, "inventory.in", "batch", batch.Id, null, txn);
                return Api.Ok(new { batch, transaction = txn });
            }
        });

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
