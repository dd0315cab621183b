// Stand-in for the web service's BOMs: headers, item trees, versions, edit sessions and Excel import.
using BOMInventoryClient.Services;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc;

namespace StubServer;

public static class BomEndpoints
{
    public static readonly BomCategoryDto[] Categories =
    {
        new("PCBA", "电路板组件", true), new("MODULE", "模块", true), new("PRODUCT", "整机", true),
        new("CABLE", "线材", true), new("OTHER", "其他", true),
    };

    /// <summary>The import sheet's headers; the template is written with them.</summary>
    public static readonly string[] ImportHeaders = { "立创编号", "型号", "数量", "位号", "封装", "类型", "描述", "备注" };

    private static readonly TimeSpan SessionTtl = TimeSpan.FromMinutes(2);

    private sealed record BomBody(string? ProductName, string? ProductPn, string? CategoryCode, string? Description);

    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/boms/categories", () => Api.Ok(Categories));

        org.MapGet("/boms", (string? keyword, string? category_code, string? status, int? page, int? page_size, HttpContext http, Store store) =>
        {
            var k = keyword?.Trim() ?? "";
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Boms
                    .Where(b => k.Length == 0 || PartsEndpoints.Has(b.BomCode, k) || PartsEndpoints.Has(b.ProductName, k) || PartsEndpoints.Has(b.ProductPn, k))
                    .Where(b => string.IsNullOrEmpty(category_code) || b.CategoryCode == category_code)
                    .Where(b => string.IsNullOrEmpty(status) || b.Status == status)
                    .OrderByDescending(b => b.Id).Select(ToDto).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new BomListResponse(items, total, pg, size)));
            }
        });

        org.MapPost("/boms", (BomBody req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var (bom, error) = Create(store, c, req.ProductName, req.ProductPn, req.CategoryCode, req.Description);
                if (bom == null) return Api.Fail(error!);
                store.Log(c, http, "boms.create", "bom", bom.Id, null, ToDto(bom));
                return Api.Ok(ToDto(bom));
            }
        });

        org.MapGet("/boms/{id:long}", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return c.Data.Boms.FirstOrDefault(b => b.Id == id) is { } bom ? Api.Ok(Detail(c, bom)) : Api.Fail("BOM 不存在", 404);
        });

        // Header changes need the caller's edit session and If-Match equal to the current RowVersion.
        org.MapPut("/boms/{id:long}", (long id, BomUpdateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out var before) is { } denied) return denied;
                var ifMatch = http.Request.Headers.IfMatch.ToString().Trim('"', ' ', 'W', '/');
                if (ifMatch.Length == 0) return Api.Fail("缺少 If-Match 版本号", 428);
                if (ifMatch != before.RowVersion.ToString()) return Api.Fail("BOM 已被他人修改，请刷新后重试", 412);
                if (!Sessions(c).Any(s => s.BomId == id && s.UserId == c.User.Id)) return Api.Fail("请先进入编辑（编辑会话不存在或已过期）", 409);
                if (req.ProductName is { } n && n.Trim().Length == 0) return Api.Fail("产品名称必填");
                if (req.CategoryCode is { } cat && Categories.All(x => x.Code != cat)) return Api.Fail("分类不存在：" + cat);
                var after = Save(c, before with
                {
                    ProductName = req.ProductName?.Trim() ?? before.ProductName,
                    ProductPn = req.ProductPn?.Trim() ?? before.ProductPn,
                    CategoryCode = req.CategoryCode ?? before.CategoryCode,
                    Description = req.Description ?? before.Description,
                    VersionMajor = req.VersionMajor ?? before.VersionMajor,
                    VersionMinor = req.VersionMinor ?? before.VersionMinor,
                });
                store.Log(c, http, "boms.update", "bom", id, ToDto(before), ToDto(after));
                return Api.Ok(ToDto(after));
            }
        });

        org.MapDelete("/boms/{id:long}", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var bom = c.Data.Boms.FirstOrDefault(b => b.Id == id);
                if (bom == null) return Api.Fail("BOM 不存在", 404);
                if (bom.Status == "in_use") return Api.Fail("使用中的 BOM 不能删除，请先归档", 409);
                c.Data.Boms.Remove(bom);
                c.Data.BomItems.RemoveAll(x => x.BomId == id);
                c.Data.BomEditSessions.RemoveAll(s => s.BomId == id);
                store.Log(c, http, "boms.delete", "bom", id, ToDto(bom), null);
                return Api.Ok(null);
            }
        });

        org.MapPost("/boms/{id:long}/items", (long id, BomItemCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out _) is { } denied) return denied;
                if (req.ParentItemId is { } parent && !c.Data.BomItems.Any(x => x.Id == parent && x.BomId == id)) return Api.Fail("上级物料不存在");
                var item = new BomItemDto(store.NextId(), id, req.ParentItemId, "", req.PartId, "", "", "", "", "", "", req.ChildBomId,
                    req.Quantity, req.ReferenceDesignator?.Trim() ?? "", req.SortOrder, req.Remark ?? "", req.FitType, req.DnfReason ?? "",
                    req.IsOptional, Array.Empty<BomItemDto>());
                if (ItemError(c, item) is { } bad) return Api.Fail(bad);
                c.Data.BomItems.Add(item);
                store.Log(c, http, "bom_item.create", "bom_item", item.Id, null, item);
                return Api.Ok(WithPart(c, item));
            }
        });

        org.MapPut("/boms/{id:long}/items/{itemId:long}", (long id, long itemId, BomItemUpdateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out _) is { } denied) return denied;
                var i = c.Data.BomItems.FindIndex(x => x.Id == itemId && x.BomId == id);
                if (i < 0) return Api.Fail("物料行不存在", 404);
                var before = c.Data.BomItems[i];
                var after = before with
                {
                    PartId = req.PartId ?? (req.ChildBomId != null ? null : before.PartId),
                    ChildBomId = req.ChildBomId ?? (req.PartId != null ? null : before.ChildBomId),
                    Quantity = req.Quantity ?? before.Quantity,
                    ReferenceDesignator = req.ReferenceDesignator?.Trim() ?? before.ReferenceDesignator,
                    SortOrder = req.SortOrder ?? before.SortOrder,
                    Remark = req.Remark ?? before.Remark,
                    FitType = req.FitType ?? before.FitType,
                    DnfReason = req.DnfReason ?? before.DnfReason,
                    IsOptional = req.IsOptional ?? before.IsOptional,
                };
                if (ItemError(c, after) is { } bad) return Api.Fail(bad);
                c.Data.BomItems[i] = after;
                store.Log(c, http, "bom_item.update", "bom_item", itemId, before, after);
                return Api.Ok(WithPart(c, after));
            }
        });

        // Deleting a line deletes the lines under it too.
        org.MapDelete("/boms/{id:long}/items/{itemId:long}", (long id, long itemId, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out _) is { } denied) return denied;
                var item = c.Data.BomItems.FirstOrDefault(x => x.Id == itemId && x.BomId == id);
                if (item == null) return Api.Fail("物料行不存在", 404);
                var gone = new HashSet<long> { itemId };
                while (c.Data.BomItems.Where(x => x.ParentItemId is { } p && gone.Contains(p)).Select(x => x.Id).Where(gone.Add).Any()) { }
                c.Data.BomItems.RemoveAll(x => gone.Contains(x.Id));
                store.Log(c, http, "bom_item.delete", "bom_item", item.Id, item, null);
                return Api.Ok(null);
            }
        });

        org.MapPost("/boms/{id:long}/publish", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out var before) is { } denied) return denied;
                if (!c.Data.BomItems.Any(x => x.BomId == id)) return Api.Fail("BOM 没有物料，不能发布");
                var after = Save(c, before with { Status = "in_use", ReleasedAt = DateTimeOffset.Now, ReleasedBy = c.User.Id });
                c.Data.BomEditSessions.RemoveAll(s => s.BomId == id);
                store.Log(c, http, "boms.publish", "bom", id, ToDto(before), ToDto(after));
                return Api.Ok(ToDto(after));
            }
        });

        org.MapPost("/boms/{id:long}/archive", (long id, HttpContext http, Store store) =>
            SetStatus(http, store, id, "boms.archive", b => b.Status == "archived" ? "该 BOM 已归档" : null, _ => "archived"));

        org.MapPost("/boms/{id:long}/unarchive", (long id, HttpContext http, Store store) =>
            SetStatus(http, store, id, "boms.unarchive", b => b.Status != "archived" ? "该 BOM 未归档" : null,
                b => b.ReleasedAt != null ? "in_use" : "draft"));

        // A new draft version of the BOM with a copy of its lines; the next minor version unless given.
        org.MapPost("/boms/{id:long}/clone", (long id, BomCloneRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var src = c.Data.Boms.FirstOrDefault(b => b.Id == id);
                if (src == null) return Api.Fail("BOM 不存在", 404);
                int major = req.NewMajor ?? src.VersionMajor, minor = req.NewMinor ?? (req.NewMajor != null ? 0 : NextMinor(c, src));
                if (c.Data.Boms.Any(b => b.BomCode == src.BomCode && b.VersionMajor == major && b.VersionMinor == minor))
                    return Api.Fail($"版本 v{major}.{minor} 已存在", 409);
                var now = DateTimeOffset.Now;
                var copy = src with
                {
                    Id = store.NextId(), VersionMajor = major, VersionMinor = minor, Status = "draft", ParentBomId = src.Id,
                    ReleasedAt = null, ReleasedBy = null, RowVersion = 1, Description = req.Description ?? src.Description,
                    CreatedBy = c.User.Id, CreatedAt = now, UpdatedAt = now
                };
                c.Data.Boms.Add(copy);
                var ids = c.Data.BomItems.Where(x => x.BomId == id).ToDictionary(x => x.Id, _ => store.NextId());
                c.Data.BomItems.AddRange(c.Data.BomItems.Where(x => x.BomId == id).ToList().Select(x => x with
                {
                    Id = ids[x.Id], BomId = copy.Id, ParentItemId = x.ParentItemId is { } p ? ids[p] : null
                }));
                store.Log(c, http, "boms.clone", "bom", copy.Id, ToDto(src), ToDto(copy), req.ChangeLog);
                return Api.Ok(ToDto(copy));
            }
        });

        org.MapPost("/boms/{id:long}/edit-session", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Draft(c, id, out _) is { } denied) return denied;
                var held = Sessions(c).FirstOrDefault(s => s.BomId == id);
                if (held != null && held.UserId != c.User.Id)
                    return Api.Fail($"该 BOM 正由 {store.Users.FirstOrDefault(u => u.Id == held.UserId)?.DisplayName ?? "其他成员"} 编辑", 409);
                if (held != null) c.Data.BomEditSessions.Remove(held);
                var session = new EditSessionDto(store.NextId(), id, c.User.Id, DateTimeOffset.Now, DateTimeOffset.Now + SessionTtl);
                c.Data.BomEditSessions.Add(session);
                return Api.Ok(session);
            }
        });

        org.MapPost("/boms/{id:long}/edit-session/{sessionId:long}/heartbeat", (long id, long sessionId, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var i = Sessions(c).FindIndex(s => s.SessionId == sessionId && s.BomId == id && s.UserId == c.User.Id);
                if (i < 0) return Api.Fail("编辑会话不存在或已过期", 404);
                c.Data.BomEditSessions[i] = c.Data.BomEditSessions[i] with { ExpiresAt = DateTimeOffset.Now + SessionTtl };
                return Api.Ok(c.Data.BomEditSessions[i]);
            }
        });

        org.MapDelete("/boms/{id:long}/edit-session/{sessionId:long}", (long id, long sessionId, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return c.Data.BomEditSessions.RemoveAll(s => s.SessionId == sessionId && s.BomId == id && s.UserId == c.User.Id) > 0
                    ? Api.Ok(null) : Api.Fail("编辑会话不存在", 404);
        });

        org.MapPost("/boms/import", (IFormFile? file, [FromForm] string? product_name, [FromForm] string? product_pn,
            [FromForm] string? category_code, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (file == null) return Api.Fail("请上传文件");
            List<Dictionary<string, string>> rows;
            try { rows = Sheets.ReadRows(file); }
            catch (Exception) { return Api.Fail("无法读取文件，请上传 .xlsx 或 .csv"); }
            lock (store.Gate)
            {
                var (bom, error) = Create(store, c, product_name, product_pn, category_code, "Excel 导入");
                if (bom == null) return Api.Fail(error!);
                var errors = new List<string>();
                var newDict = new List<string>();
                int imported = 0, created = 0;
                for (int r = 0; r < rows.Count; r++)
                {
                    var rowError = ImportRow(store, c, http, bom.Id, rows[r], newDict, ref created);
                    if (rowError == null) imported++; else errors.Add($"第 {r + 2} 行：{rowError}");
                }
                if (imported == 0) c.Data.Boms.Remove(bom);
                else store.Log(c, http, "boms.create", "bom", bom.Id, null, ToDto(bom), $"导入 {imported} 行");
                return Api.Ok(new ImportResultDto(rows.Count, imported, errors.Count, errors.ToArray(), created, newDict.ToArray()));
            }
        }).DisableAntiforgery();

        // The import sheet's headers with two example rows, and a sheet of instructions after it.
        org.MapGet("/boms/import-template", () =>
        {
            using var wb = new XLWorkbook(new MemoryStream(Sheets.Write("BOM", ImportHeaders, new[]
            {
                new[] { "C25804", "0603WAF1002T5E", "4", "R1,R2,R3,R4", "0603", "电阻", "10kΩ ±1% 1/10W", "" },
                new[] { "C14663", "CC0603KRX7R9BB104", "2", "C1,C2", "0603", "电容", "100nF 50V X7R", "" },
            })));
            var notes = wb.AddWorksheet("填表说明");
            string[] lines =
            {
                "每行一个物料；立创编号与型号至少填一项，按立创编号、再按型号匹配器件库，找不到时自动新建器件。",
                "数量须大于 0；位号用逗号分隔，同一 BOM 内不能重复。",
                "封装、类型不在字典中时自动新增字典项。",
            };
            for (int i = 0; i < lines.Length; i++) notes.Cell(i + 1, 1).Value = lines[i];
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            return Sheets.Xlsx(ms.ToArray(), "BOM导入模板.xlsx");
        });
    }

    /// <summary>
    /// One sheet row as a line of the BOM: its part is found by supplier code or model, or created with
    /// the row's package and type (new dictionary items are noted). Returns why the row was skipped, or null.
    /// </summary>
    private static string? ImportRow(Store store, Caller c, HttpContext http, long bomId, Dictionary<string, string> row,
        List<string> newDict, ref int created)
    {
        var code = Sheets.Get(row, "立创编号", "供应商编号");
        var pn = Sheets.Get(row, "型号");
        if (code.Length + pn.Length == 0) return "立创编号和型号均为空";
        var qtyText = Sheets.Get(row, "数量");
        if (!double.TryParse(qtyText, out var qty) || qty <= 0) return "数量无效：" + qtyText;
        var item = new BomItemDto(store.NextId(), bomId, null, "", null, "", "", "", "", "", "", null, qty, Sheets.Get(row, "位号"),
            0, Sheets.Get(row, "备注"), "fit", "", false, Array.Empty<BomItemDto>());
        if (Designators(item.ReferenceDesignator).Intersect(UsedDesignators(c, item)).FirstOrDefault() is { } dup) return "位号重复：" + dup;
        bool isNew = false;
        var part = PartsEndpoints.Find(c, code, pn)
            ?? PartsEndpoints.GetOrCreate(store, c, http, code.Length > 0 ? code : pn, pn, Sheets.Get(row, "描述"), out isNew);
        if (isNew)
        {
            string? Dict(string type, string value)
            {
                if (value.Length == 0) return null;
                var key = DictEndpoints.Ensure(c, type, value, out var added);
                if (added) newDict.Add(type + ":" + value);
                return key;
            }
            var after = PartsEndpoints.WithSupplierCode(store, part, code, "立创商城") with
            {
                Package = Dict("package", Sheets.Get(row, "封装")) ?? part.Package,
                PartTypeCode = Dict("part_type", Sheets.Get(row, "类型")) ?? part.PartTypeCode,
            };
            c.Data.Parts[c.Data.Parts.IndexOf(part)] = after;
            created++;
        }
        c.Data.BomItems.Add(item with { PartId = part.Id, SortOrder = c.Data.BomItems.Count(x => x.BomId == bomId) + 1 });
        return null;
    }

    /// <summary>A new draft BOM (v1.0) coded after its category and the day, or why it cannot be made.</summary>
    private static (BomDetailDto? Bom, string? Error) Create(Store store, Caller c, string? name, string? pn, string? category, string? description)
    {
        if (string.IsNullOrWhiteSpace(name)) return (null, "产品名称必填");
        category = string.IsNullOrWhiteSpace(category) ? "OTHER" : category.Trim();
        if (Categories.All(x => x.Code != category)) return (null, "分类不存在：" + category);
        var prefix = $"{category}-{DateTime.Now:yyyyMMdd}-";
        var seq = c.Data.Boms.Select(b => b.BomCode).Where(x => x.StartsWith(prefix)).Distinct().Count() + 1;
        var now = DateTimeOffset.Now;
        var bom = new BomDetailDto(store.NextId(), prefix + seq.ToString("000"), category, name.Trim(), pn?.Trim() ?? "", 1, 0, "draft",
            null, null, null, 1, description, c.User.Id, now, now, Array.Empty<BomItemDto>());
        c.Data.Boms.Add(bom);
        return (bom, null);
    }

    /// <summary>Null when the BOM exists and is a draft (only drafts change), else the failure to answer.</summary>
    private static IResult? Draft(Caller c, long id, out BomDetailDto bom)
    {
        bom = c.Data.Boms.FirstOrDefault(b => b.Id == id)!;
        if (bom == null) return Api.Fail("BOM 不存在", 404);
        return bom.Status == "draft" ? null : Api.Fail("只有草稿状态的 BOM 可以修改，已发布的请克隆出新版本后修改", 409);
    }

    /// <summary>Stores the changed header with RowVersion bumped and returns it.</summary>
    private static BomDetailDto Save(Caller c, BomDetailDto bom)
    {
        var saved = bom with { RowVersion = bom.RowVersion + 1, UpdatedAt = DateTimeOffset.Now };
        c.Data.Boms[c.Data.Boms.FindIndex(b => b.Id == bom.Id)] = saved;
        return saved;
    }

    private static IResult SetStatus(HttpContext http, Store store, long id, string action, Func<BomDetailDto, string?> refuse,
        Func<BomDetailDto, string> status)
    {
        var c = http.Caller();
        lock (store.Gate)
        {
            var before = c.Data.Boms.FirstOrDefault(b => b.Id == id);
            if (before == null) return Api.Fail("BOM 不存在", 404);
            if (refuse(before) is { } why) return Api.Fail(why, 409);
            var after = Save(c, before with { Status = status(before) });
            store.Log(c, http, action, "bom", id, ToDto(before), ToDto(after));
            return Api.Ok(ToDto(after));
        }
    }

    private static int NextMinor(Caller c, BomDetailDto src) =>
        c.Data.Boms.Where(b => b.BomCode == src.BomCode && b.VersionMajor == src.VersionMajor).Max(b => b.VersionMinor) + 1;

    /// <summary>The unexpired edit sessions (expired ones are dropped).</summary>
    private static List<EditSessionDto> Sessions(Caller c)
    {
        c.Data.BomEditSessions.RemoveAll(s => s.ExpiresAt <= DateTimeOffset.Now);
        return c.Data.BomEditSessions;
    }

    private static string? ItemError(Caller c, BomItemDto item)
    {
        if ((item.PartId == null) == (item.ChildBomId == null)) return "请选择一个器件（或子 BOM）";
        if (item.PartId is { } p && c.Data.Parts.All(x => x.Id != p)) return "器件不存在";
        if (item.ChildBomId is { } b && (b == item.BomId || c.Data.Boms.All(x => x.Id != b))) return "子 BOM 不存在";
        if (item.Quantity <= 0) return "数量必须大于 0";
        if (item.FitType is not ("fit" or "dnf")) return "贴装类型只能是 fit 或 dnf";
        return Designators(item.ReferenceDesignator).Intersect(UsedDesignators(c, item)).FirstOrDefault() is { } dup ? "位号重复：" + dup : null;
    }

    private static IEnumerable<string> Designators(string text) =>
        text.Split(new[] { ',', '，', ' ', ';', '；' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.ToUpperInvariant());

    /// <summary>The designators the other lines of the item's BOM use.</summary>
    private static IEnumerable<string> UsedDesignators(Caller c, BomItemDto item) =>
        c.Data.BomItems.Where(x => x.BomId == item.BomId && x.Id != item.Id).SelectMany(x => Designators(x.ReferenceDesignator));

    private static BomDto ToDto(BomDetailDto b) =>
        new(b.Id, b.BomCode, b.CategoryCode, b.ProductName, b.ProductPn, b.VersionMajor, b.VersionMinor, b.Status, b.RowVersion, b.CreatedAt);

    private static BomDetailDto Detail(Caller c, BomDetailDto bom) => bom with { Items = Tree(c, bom.Id, null, "") };

    private static BomItemDto[] Tree(Caller c, long bomId, long? parentId, string path) =>
        c.Data.BomItems.Where(x => x.BomId == bomId && x.ParentItemId == parentId).OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
            .Select(x => WithPart(c, x) with { Path = path + x.Id, Children = Tree(c, bomId, x.Id, path + x.Id + "/") }).ToArray();

    /// <summary>The line with its part's (or sub-BOM's) current code, model, supplier code, description and package.</summary>
    private static BomItemDto WithPart(Caller c, BomItemDto x)
    {
        if (c.Data.Boms.FirstOrDefault(b => b.Id == x.ChildBomId) is { } child)
            return x with { PartInternalCode = child.BomCode, PartManufacturerPn = child.ProductPn, PartDescription = child.ProductName };
        var p = c.Data.Parts.FirstOrDefault(p => p.Id == x.PartId);
        if (p == null) return x;
        var package = p.Package ?? "";
        return x with
        {
            PartInternalCode = p.InternalCode, PartManufacturerPn = p.ManufacturerPn ?? "", PartDescription = p.Description ?? "",
            PartSupplierCode = p.Codes.Where(k => k.CodeType == "supplier").OrderByDescending(k => k.IsPrimary).FirstOrDefault()?.Code ?? "",
            PartPackage = package,
            PartPackageName = DictEndpoints.Items(c, "package").FirstOrDefault(d => d.Code == package)?.Name ?? package,
        };
    }
}
