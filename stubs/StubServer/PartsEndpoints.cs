// Stand-in for the web service's part master data.
using BOMInventoryClient.Services;

namespace StubServer;

public static class PartsEndpoints
{
    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/parts", (string? keyword, int? page, int? page_size, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var k = keyword?.Trim() ?? "";
                var hits = c.Data.Parts.Where(p => k.Length == 0 || Has(p.InternalCode, k) || Has(p.ManufacturerPn, k) || Has(p.Description, k)).ToList();
                return Api.Ok(Page(hits, page, page_size, (items, total, pg, size) => new PartListResponse(items, total, pg, size)));
            }
        });

        org.MapGet("/parts/{id:long}", (long id, HttpContext http, Store store) =>
        {
            lock (store.Gate)
                return http.Caller().Data.Parts.FirstOrDefault(p => p.Id == id) is { } part ? Api.Ok(part) : Api.Fail("器件不存在", 404);
        });

        org.MapPost("/parts", (PartCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.InternalCode)) return Api.Fail("内部编码必填");
            lock (store.Gate)
            {
                if (c.Data.Parts.Any(p => p.InternalCode.Equals(req.InternalCode.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("内部编码已存在：" + req.InternalCode.Trim(), 409);
                var part = new PartDto(store.NextId(), req.InternalCode.Trim(), req.ManufacturerPn, req.Manufacturer, req.Package,
                    req.PartTypeCode, req.Description, string.IsNullOrWhiteSpace(req.Unit) ? "个" : req.Unit, req.SafetyStock,
                    req.CategoryId, null, Array.Empty<PartCodeDto>(), req.UnitPrice);
                c.Data.Parts.Add(part);
                store.Log(c, http, "part.create", "part", part.Id, null, part);
                return Api.Ok(part);
            }
        });
    }

    /// <summary>
    /// The part with that internal code, or a new one made from the given fields (imports create the
    /// parts they name but do not know yet).
    /// </summary>
    public static PartDto GetOrCreate(Store store, Caller c, HttpContext http, string internalCode,
        string? manufacturerPn, string? description, out bool created)
    {
        created = false;
        var part = c.Data.Parts.FirstOrDefault(p => p.InternalCode.Equals(internalCode, StringComparison.OrdinalIgnoreCase));
        if (part != null) return part;
        part = new PartDto(store.NextId(), internalCode, manufacturerPn, null, null, null, description, "个", null, null, null,
            Array.Empty<PartCodeDto>());
        c.Data.Parts.Add(part);
        store.Log(c, http, "part.create", "part", part.Id, null, part, "导入时自动创建");
        created = true;
        return part;
    }

    public static bool Has(string? text, string keyword) =>
        text != null && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>One page (1-based, default size 20) of the list, shaped by the given list response.</summary>
    public static TList Page<T, TList>(List<T> all, int? page, int? pageSize, Func<T[], int, int, int, TList> shape)
    {
        var pg = Math.Max(1, page ?? 1);
        var size = Math.Clamp(pageSize ?? 20, 1, 500);
        return shape(all.Skip((pg - 1) * size).Take(size).ToArray(), all.Count, pg, size);
    }
}
