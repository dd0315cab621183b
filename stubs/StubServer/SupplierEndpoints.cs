// Stand-in for the web service's suppliers and their part ↔ supplier-code mappings.
using BOMInventoryClient.Services;

namespace StubServer;

public static class SupplierEndpoints
{
    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/suppliers", (string? keyword, int? page, int? page_size, HttpContext http, Store store) =>
        {
            var k = keyword?.Trim() ?? "";
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Suppliers.Where(s => k.Length == 0 || PartsEndpoints.Has(s.Code, k)
                    || PartsEndpoints.Has(s.Name, k) || PartsEndpoints.Has(s.ShortName, k) || PartsEndpoints.Has(s.ContactPerson, k)).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new SupplierListResponse(items, total, pg, size)));
            }
        });

        org.MapPost("/suppliers", (SupplierCreateRequest req, HttpContext http, Store store) => Save(null, req, http, store));
        org.MapPut("/suppliers/{id:int}", (int id, SupplierCreateRequest req, HttpContext http, Store store) => Save(id, req, http, store));

        org.MapDelete("/suppliers/{id:int}", (int id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var s = c.Data.Suppliers.FirstOrDefault(x => x.Id == id);
                if (s == null) return Api.Fail("供应商不存在", 404);
                c.Data.Suppliers.Remove(s);
                // Its code mappings go with it.
                c.Data.SupplierCodes.RemoveAll(x => x.SupplierId == id);
                store.Log(c, http, "supplier.delete", "supplier", id, s, null);
                return Api.Ok(null);
            }
        });

        org.MapGet("/suppliers/{id:int}/codes", (int id, HttpContext http, Store store) =>
        {
            var d = http.Caller().Data;
            lock (store.Gate)
                return d.Suppliers.Any(s => s.Id == id)
                    ? Api.Ok(new PartSupplierCodeListResponse(d.SupplierCodes.Where(x => x.SupplierId == id).ToArray()))
                    : Api.Fail("供应商不存在", 404);
        });

        org.MapPost("/parts/{partId:long}/supplier_codes", (long partId, PartSupplierCodeCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (!c.Data.Parts.Any(p => p.Id == partId) || !c.Data.Suppliers.Any(s => s.Id == req.SupplierId))
                    return Api.Fail("器件或供应商不存在", 404);
                if (CodeError(c.Data, req.SupplierId, req.SupplierCode, null) is { } err) return err;
                var now = DateTimeOffset.Now;
                var psc = new PartSupplierCodeDto(store.NextId(), partId, req.SupplierId, req.SupplierCode.Trim(), c.Org!.Id, now, now);
                c.Data.SupplierCodes.Add(psc);
                store.Log(c, http, "part_supplier_code.create", "part_supplier_code", psc.Id, null, psc);
                return Api.Ok(psc);
            }
        });

        org.MapPut("/part_supplier_codes/{id:long}", (long id, PartSupplierCodeUpdateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var i = c.Data.SupplierCodes.FindIndex(x => x.Id == id);
                if (i < 0) return Api.Fail("编码对照不存在", 404);
                var before = c.Data.SupplierCodes[i];
                if (CodeError(c.Data, before.SupplierId, req.SupplierCode, id) is { } err) return err;
                var after = before with { SupplierCode = req.SupplierCode.Trim(), UpdatedAt = DateTimeOffset.Now };
                c.Data.SupplierCodes[i] = after;
                store.Log(c, http, "part_supplier_code.update", "part_supplier_code", id, before, after);
                return Api.Ok(after);
            }
        });

        org.MapDelete("/part_supplier_codes/{id:long}", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var psc = c.Data.SupplierCodes.FirstOrDefault(x => x.Id == id);
                if (psc == null) return Api.Fail("编码对照不存在", 404);
                c.Data.SupplierCodes.Remove(psc);
                store.Log(c, http, "part_supplier_code.delete", "part_supplier_code", id, psc, null);
                return Api.Ok(null);
            }
        });

        org.MapPost("/part_supplier_codes/lookup", (SupplierCodeLookupRequest req, HttpContext http, Store store) =>
        {
            var d = http.Caller().Data;
            lock (store.Gate)
            {
                var psc = Find(d, req.SupplierId, req.SupplierCode);
                var part = psc == null ? null : d.Parts.FirstOrDefault(p => p.Id == psc.PartId);
                return Api.Ok(part == null
                    ? new SupplierCodeLookupResult(false, null, req.SupplierCode, null, null)
                    : new SupplierCodeLookupResult(true, part.Id, psc!.SupplierCode, part.InternalCode, part.ManufacturerPn));
            }
        });

        // Rows of supplier code + internal code (or 型号) for the supplier named in the form; unknown
        // internal codes become new parts, a known supplier code is pointed at the row's part.
        org.MapPost("/part_supplier_codes/import", async (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            var form = await http.Request.ReadFormAsync();
            var file = form.Files.GetFile("file");
            if (file == null) return Api.Fail("请上传文件");
            if (!int.TryParse(form["supplier_id"], out var sid)) return Api.Fail("请选择供应商");
            var rows = Sheets.ReadRows(file);
            lock (store.Gate)
            {
                if (!c.Data.Suppliers.Any(s => s.Id == sid)) return Api.Fail("供应商不存在", 404);
                int imported = 0, created = 0;
                var errors = new List<string>();
                for (int i = 0; i < rows.Count; i++)
                {
                    var code = Sheets.Get(rows[i], "供应商编码", "supplier_code");
                    var internalCode = Sheets.Get(rows[i], "内部编码", "internal_code");
                    var pn = Sheets.Get(rows[i], "型号", "manufacturer_pn");
                    if (code.Length == 0) { errors.Add($"第 {i + 2} 行：缺少供应商编码"); continue; }
                    bool isNew = false;
                    var part = internalCode.Length > 0
                        ? PartsEndpoints.GetOrCreate(store, c, http, internalCode, pn.Length > 0 ? pn : null, null, out isNew)
                        : c.Data.Parts.FirstOrDefault(p => pn.Length > 0 && pn.Equals(p.ManufacturerPn, StringComparison.OrdinalIgnoreCase));
                    if (part == null) { errors.Add($"第 {i + 2} 行：缺少内部编码，或型号未匹配到器件"); continue; }
                    if (isNew) created++;
                    var j = c.Data.SupplierCodes.FindIndex(x => x.SupplierId == sid && x.SupplierCode.Equals(code, StringComparison.OrdinalIgnoreCase));
                    var now = DateTimeOffset.Now;
                    var psc = j < 0
                        ? new PartSupplierCodeDto(store.NextId(), part.Id, sid, code, c.Org!.Id, now, now)
                        : c.Data.SupplierCodes[j] with { PartId = part.Id, UpdatedAt = now };
                    if (j < 0) c.Data.SupplierCodes.Add(psc); else c.Data.SupplierCodes[j] = psc;
                    imported++;
                }
                store.Log(c, http, "part_supplier_code.import", "supplier", sid, null, new { imported, created }, $"导入 {imported} 条");
                return Api.Ok(new ImportResultDto(rows.Count, imported, rows.Count - imported, errors.ToArray(), created));
            }
        });
    }

    /// <summary>Creates (id null) or updates a supplier; code and name are required, the code unique.</summary>
    private static IResult Save(int? id, SupplierCreateRequest req, HttpContext http, Store store)
    {
        var c = http.Caller();
        if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("编码和名称必填");
        lock (store.Gate)
        {
            var i = c.Data.Suppliers.FindIndex(s => s.Id == id);
            if (id != null && i < 0) return Api.Fail("供应商不存在", 404);
            if (c.Data.Suppliers.Any(s => s.Id != id && s.Code.Equals(req.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Api.Fail("供应商编码已存在：" + req.Code.Trim(), 409);
            static string? T(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            var after = new SupplierDto(id ?? (int)store.NextId(), req.Code.Trim(), req.Name.Trim(), T(req.ShortName), T(req.ContactPerson),
                T(req.ContactPhone), T(req.ContactEmail), T(req.Address), T(req.BankAccount), T(req.Website), T(req.Remark), req.IsActive);
            var before = i < 0 ? null : c.Data.Suppliers[i];
            if (i < 0) c.Data.Suppliers.Add(after); else c.Data.Suppliers[i] = after;
            store.Log(c, http, i < 0 ? "supplier.create" : "supplier.update", "supplier", after.Id, before, after);
            return Api.Ok(after);
        }
    }

    private static PartSupplierCodeDto? Find(OrgData d, int supplierId, string? code) =>
        d.SupplierCodes.FirstOrDefault(x => x.SupplierId == supplierId && x.SupplierCode.Equals(code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A blank code, or one the supplier already maps (other than mapping <paramref name="self"/>), is refused.</summary>
    private static IResult? CodeError(OrgData d, int supplierId, string? code, long? self)
    {
        if (string.IsNullOrWhiteSpace(code)) return Api.Fail("供应商编码必填");
        return Find(d, supplierId, code) is { } hit && hit.Id != self ? Api.Fail("该供应商下已有此编码：" + code.Trim(), 409) : null;
    }
}
