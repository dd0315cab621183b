// Stand-in for the web service's stocktakings: count sheets of a warehouse's batches.
using BOMInventoryClient.Services;

namespace StubServer;

public static class StocktakingEndpoints
{
    public const string Open = "in_progress", Completed = "completed", Cancelled = "cancelled";

    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/stocktakings", (string? status, int? page, int? page_size, HttpContext http, Store store) =>
        {
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Stocktakings.Where(s => string.IsNullOrEmpty(status) || s.Status == status)
                    .OrderByDescending(s => s.Id).Select(s => s with { Items = null }).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new StocktakingPageResponse(items, total, pg, size)));
            }
        });

        // The new sheet lists every batch of the warehouse with its quantity on hand as the system quantity.
        org.MapPost("/stocktakings", (StocktakingCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var wh = c.Data.Warehouses.FirstOrDefault(w => w.Id == req.WarehouseId);
                if (wh == null) return Api.Fail("仓库不存在", 404);
                if (c.Data.Stocktakings.Any(s => s.WarehouseId == wh.Id && s.Status == Open))
                    return Api.Fail("该仓库已有进行中的盘点：" + wh.Name, 409);
                var batches = c.Data.Batches.Where(b => b.WarehouseId == wh.Id).ToList();
                if (batches.Count == 0) return Api.Fail("该仓库没有库存批次，无需盘点");
                var id = store.NextId();
                var items = (from b in batches
                             join p in c.Data.Parts on b.PartId equals p.Id
                             select new StocktakingItemDto(store.NextId(), id, p.Id, b.Id, b.BatchNo, p.InternalCode, p.Description,
                                 p.ManufacturerPn, p.Unit, b.QuantityOnHand, null, null, null)).ToArray();
                var now = DateTimeOffset.Now;
                var seq = c.Data.Stocktakings.Count(s => s.CreatedAt.Date == DateTime.Today) + 1;
                var st = WithItems(new StocktakingDto(id, $"PD-{now:yyyyMMdd}-{seq:000}", wh.Id, wh.Name, wh.Code, Open, c.User.Id, c.Name,
                    now, null, string.IsNullOrWhiteSpace(req.Remark) ? null : req.Remark.Trim(), now, 0, 0, 0), items);
                c.Data.Stocktakings.Add(st);
                store.Log(c, http, "stocktaking.create", "stocktaking", id, null, st);
                return Api.Ok(st);
            }
        });

        org.MapGet("/stocktakings/{id:long}", (long id, HttpContext http, Store store) =>
        {
            lock (store.Gate)
                return http.Caller().Data.Stocktakings.FirstOrDefault(s => s.Id == id) is { } st ? Api.Ok(st) : Api.Fail("盘点单不存在", 404);
        });

        // Each line is found by its id, else by part and batch; a null actual quantity clears the count.
        org.MapPost("/stocktakings/{id:long}/items", (long id, StocktakingItemsSaveRequest req, HttpContext http, Store store) =>
            Change(id, http, store, "stocktaking.save", (c, st) =>
            {
                var items = st.Items.ToArray();
                foreach (var line in req.Items ?? Array.Empty<StocktakingItemSaveRequest>())
                {
                    var i = Array.FindIndex(items, x => line.ItemId is long itemId ? x.Id == itemId : x.PartId == line.PartId && x.BatchNo == line.BatchNo);
                    if (i < 0) return Api.Fail("盘点明细不存在：" + (line.ItemId?.ToString() ?? line.BatchNo));
                    if (line.ActualQty < 0) return Api.Fail("实盘数量不能为负数");
                    items[i] = items[i] with
                    {
                        ActualQty = line.ActualQty,
                        Diff = line.ActualQty - items[i].SystemQty,
                        Remark = string.IsNullOrWhiteSpace(line.Remark) ? null : line.Remark.Trim()
                    };
                }
                return WithItems(st, items);
            }));

        // Each counted difference is added to its batch's stock and recorded as a STOCKTAKE movement.
        org.MapPost("/stocktakings/{id:long}/complete", (long id, HttpContext http, Store store) =>
            Change(id, http, store, "stocktaking.complete", (c, st) =>
            {
                var wh = c.Data.Warehouses.First(w => w.Id == st.WarehouseId);
                foreach (var item in st.Items.Where(x => x.Diff is double d && d != 0))
                {
                    var b = c.Data.Batches.FindIndex(x => x.Id == item.BatchId);
                    if (b < 0) continue;
                    var diff = item.Diff!.Value;
                    c.Data.Batches[b] = c.Data.Batches[b] with
                    {
                        QuantityOnHand = c.Data.Batches[b].QuantityOnHand + diff,
                        Version = c.Data.Batches[b].Version + 1
                    };
                    InventoryEndpoints.Record(store, c, "STOCKTAKE", c.Data.Parts.First(p => p.Id == item.PartId), item.BatchNo,
                        Math.Abs(diff), c.Data.Batches[b].UnitCost, diff < 0 ? wh : null, diff > 0 ? wh : null,
                        $"盘点 {st.StocktakingNo}" + (item.Remark == null ? "" : "：" + item.Remark));
                }
                return st with { Status = Completed, CompletedAt = DateTimeOffset.Now };
            }));

        org.MapPost("/stocktakings/{id:long}/cancel", (long id, HttpContext http, Store store) =>
            Change(id, http, store, "stocktaking.cancel", (_, st) => st with { Status = Cancelled }));
    }

    /// <summary>
    /// Applies a change to an open stocktaking (completed and cancelled ones are closed), stores and
    /// logs the result; the change may answer an error instead.
    /// </summary>
    private static IResult Change(long id, HttpContext http, Store store, string action, Func<Caller, StocktakingDto, object> change)
    {
        var c = http.Caller();
        lock (store.Gate)
        {
            var i = c.Data.Stocktakings.FindIndex(s => s.Id == id);
            if (i < 0) return Api.Fail("盘点单不存在", 404);
            var before = c.Data.Stocktakings[i];
            if (before.Status != Open) return Api.Fail("只有进行中的盘点单可以修改", 409);
            var result = change(c, before);
            if (result is not StocktakingDto after) return (IResult)result;
            c.Data.Stocktakings[i] = after;
            store.Log(c, http, action, "stocktaking", id, before with { Items = null }, after with { Items = null });
            return Api.Ok(after);
        }
    }

    private static StocktakingDto WithItems(StocktakingDto st, StocktakingItemDto[] items) => st with
    {
        Items = items,
        ItemCount = items.Length,
        CountedCount = items.Count(x => x.ActualQty != null),
        DiffCount = items.Count(x => x.Diff is double d && d != 0)
    };
}
