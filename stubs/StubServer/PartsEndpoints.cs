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
                store.Log(c, http, "parts.create", "part", part.Id, null, part);
                return Api.Ok(part);
            }
        });

        // The client sends every field it edits, so a missing one clears it.
        org.MapPut("/parts/{id:long}", (long id, PartCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.InternalCode)) return Api.Fail("内部编码必填");
            lock (store.Gate)
            {
                var i = c.Data.Parts.FindIndex(p => p.Id == id);
                if (i < 0) return Api.Fail("器件不存在", 404);
                if (c.Data.Parts.Any(p => p.Id != id && p.InternalCode.Equals(req.InternalCode.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("内部编码已存在：" + req.InternalCode.Trim(), 409);
                var before = c.Data.Parts[i];
                var after = before with
                {
                    InternalCode = req.InternalCode.Trim(), ManufacturerPn = req.ManufacturerPn, Manufacturer = req.Manufacturer,
                    Package = req.Package, PartTypeCode = req.PartTypeCode, Description = req.Description,
                    Unit = string.IsNullOrWhiteSpace(req.Unit) ? "个" : req.Unit, SafetyStock = req.SafetyStock,
                    CategoryId = req.CategoryId, UnitPrice = req.UnitPrice
                };
                c.Data.Parts[i] = after;
                store.Log(c, http, "parts.update", "part", id, before, after);
                return Api.Ok(after);
            }
        });

        org.MapDelete("/parts/{id:long}", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var part = c.Data.Parts.FirstOrDefault(p => p.Id == id);
                if (part == null) return Api.Fail("器件不存在", 404);
                if (c.Data.BomItems.Any(b => b.PartId == id)) return Api.Fail("该器件已被 BOM 引用，不能删除", 409);
                if (c.Data.Batches.Any(b => b.PartId == id)) return Api.Fail("该器件有库存批次，不能删除", 409);
                c.Data.Parts.Remove(part);
                store.Log(c, http, "parts.delete", "part", id, part, null);
                return Api.Ok(null);
            }
        });

        org.MapGet("/parts/distinct-manufacturers", (HttpContext http, Store store) => Distinct(http, store, p => p.Manufacturer));
        org.MapGet("/parts/distinct-packages", (HttpContext http, Store store) => Distinct(http, store, p => p.Package));
        org.MapGet("/parts/distinct-units", (HttpContext http, Store store) => Distinct(http, store, p => p.Unit));

        org.MapPost("/parts/import", (IFormFile? file, [Microsoft.AspNetCore.Mvc.FromForm] string? supplier, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (file == null) return Api.Fail("请上传文件");
            if (string.IsNullOrWhiteSpace(supplier)) return Api.Fail("请选择导入渠道");
            List<Dictionary<string, string>> rows;
            try { rows = Sheets.ReadRows(file); }
            catch (Exception) { return Api.Fail("无法读取文件，请上传 .xlsx 或 .csv"); }
            var errors = new List<string>();
            int imported = 0;
            lock (store.Gate)
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    var error = ImportRow(store, c, http, rows[r], supplier.Trim());
                    if (error == null) imported++; else errors.Add($"第 {r + 2} 行：{error}");
                }
            }
            return Api.Ok(new ImportResultDto(rows.Count, imported, errors.Count, errors.ToArray()));
        }).DisableAntiforgery();
    }

    /// <summary>
    /// One purchase-list row: the part is found by internal code, else by the channel's supplier code
    /// or model, else created; the row's fields overwrite, its supplier code is recorded on the part.
    /// Returns why the row was skipped, or null.
    /// </summary>
    private static string? ImportRow(Store store, Caller c, HttpContext http, Dictionary<string, string> row, string supplier)
    {
        var code = Sheets.Get(row, "内部编码");
        var pn = Sheets.Get(row, "型号");
        var supplierCode = Sheets.Get(row, "供应商编号", "立创编号");
        if (code.Length + pn.Length + supplierCode.Length == 0) return "内部编码、型号与供应商编号均为空";
        var priceText = Sheets.Get(row, "单价");
        double? price = null;
        if (priceText.Length > 0)
        {
            if (!double.TryParse(priceText.TrimStart('¥', '￥'), out var v) || v < 0) return "单价不是有效数字：" + priceText;
            price = v;
        }
        var part = (code.Length == 0 ? Find(c, supplierCode, pn) : null)
            ?? GetOrCreate(store, c, http, code.Length > 0 ? code : supplierCode.Length > 0 ? supplierCode : pn, pn, null, out _);
        string? Or(string value, string? old) => value.Length > 0 ? value : old;
        var after = WithSupplierCode(store, part, supplierCode, supplier) with
        {
            ManufacturerPn = Or(pn, part.ManufacturerPn),
            Manufacturer = Or(Sheets.Get(row, "制造商"), part.Manufacturer),
            Package = Or(Sheets.Get(row, "封装"), part.Package),
            Description = Or(Sheets.Get(row, "描述"), part.Description),
            Unit = Or(Sheets.Get(row, "单位"), part.Unit)!,
            UnitPrice = price ?? part.UnitPrice,
            LastPrice = price ?? part.LastPrice
        };
        c.Data.Parts[c.Data.Parts.IndexOf(part)] = after;
        store.Log(c, http, "parts.import", "part", part.Id, part, after, "采购清单导入：" + supplier);
        return null;
    }

    /// <summary>The part carrying that supplier code, else the one with that model (blank values match nothing).</summary>
    public static PartDto? Find(Caller c, string supplierCode, string pn) =>
        c.Data.Parts.FirstOrDefault(p => supplierCode.Length > 0 && p.Codes.Any(x => x.CodeType == "supplier" && x.Code.Equals(supplierCode, StringComparison.OrdinalIgnoreCase)))
        ?? c.Data.Parts.FirstOrDefault(p => pn.Length > 0 && pn.Equals(p.ManufacturerPn, StringComparison.OrdinalIgnoreCase));

    /// <summary>The part with the channel's supplier code added (primary if it is the part's first), unless it has it.</summary>
    public static PartDto WithSupplierCode(Store store, PartDto part, string supplierCode, string channel) =>
        supplierCode.Length == 0 || part.Codes.Any(x => x.CodeType == "supplier" && x.Code.Equals(supplierCode, StringComparison.OrdinalIgnoreCase))
            ? part
            : part with
            {
                Codes = part.Codes.Append(new PartCodeDto((int)store.NextId(), supplierCode, "supplier",
                    !part.Codes.Any(x => x.CodeType == "supplier"), channel)).ToArray()
            };

    private static IResult Distinct(HttpContext http, Store store, Func<PartDto, string?> field)
    {
        lock (store.Gate)
            return Api.Ok(new DistinctListResponse(http.Caller().Data.Parts.Select(field)
                .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).Distinct().OrderBy(v => v).ToArray()));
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
        store.Log(c, http, "parts.create", "part", part.Id, null, part, "导入时自动创建");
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
