// Stand-in for the web service's dictionaries (part types, packages, ...), kept per organisation.
using BOMInventoryClient.Services;

namespace StubServer;

public static class DictEndpoints
{
    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/dicts/{type}", (string type, bool? include_inactive, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return Api.Ok(Items(c, type)
                    .Where(d => include_inactive == true || d.IsActive)
                    .OrderBy(d => d.SortOrder).ThenBy(d => d.Code)
                    .Select(d => d with { RefCount = Users(c, type, d.Code).Count() }).ToArray());
        });

        org.MapPost("/dicts/{type}", (string type, DictCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("编码和名称必填");
            lock (store.Gate)
            {
                var items = Items(c, type);
                if (items.Any(d => d.Code.Equals(req.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("编码已存在：" + req.Code.Trim(), 409);
                var item = new DictItemDto(req.Code.Trim(), req.Name.Trim(), req.Aliases ?? Array.Empty<string>(), req.SortOrder, false, true);
                items.Add(item);
                store.Log(c, http, "dict.create", type, null, null, item);
                return Api.Ok(new Dictionary<string, string> { ["code"] = item.Code, ["name"] = item.Name });
            }
        });

        org.MapPut("/dicts/{type}/{code}", (string type, string code, DictUpdateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var items = Items(c, type);
                var i = items.FindIndex(d => d.Code == code);
                if (i < 0) return Api.Fail("字典项不存在", 404);
                var before = items[i];
                if (req.Name != null && req.Name.Trim().Length == 0) return Api.Fail("名称不能为空");
                items[i] = before with
                {
                    Name = req.Name?.Trim() ?? before.Name,
                    Aliases = req.Aliases ?? before.Aliases,
                    SortOrder = req.SortOrder ?? before.SortOrder,
                    IsActive = req.IsActive ?? before.IsActive
                };
                store.Log(c, http, "dict.update", type, null, before, items[i]);
                return Api.Ok(new Dictionary<string, string> { ["code"] = code, ["name"] = items[i].Name });
            }
        });

        org.MapDelete("/dicts/{type}/{code}", (string type, string code, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var items = Items(c, type);
                var item = items.FirstOrDefault(d => d.Code == code);
                if (item == null) return Api.Fail("字典项不存在", 404);
                if (item.IsSystem) return Api.Fail("系统字典项不能删除");
                var used = Users(c, type, code).Count();
                if (used > 0) return Api.Fail($"有 {used} 个器件在使用该项，请先合并到其他项", 409);
                items.Remove(item);
                store.Log(c, http, "dict.delete", type, null, item, null);
                return Api.Ok(new Dictionary<string, string> { ["code"] = code });
            }
        });

        org.MapPost("/dicts/{type}/merge", (string type, DictMergeRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var items = Items(c, type);
                var source = items.FirstOrDefault(d => d.Code == req.SourceCode);
                var target = items.FirstOrDefault(d => d.Code == req.TargetCode);
                if (source == null || target == null) return Api.Fail("字典项不存在", 404);
                if (source == target) return Api.Fail("不能合并到自身");
                if (source.IsSystem) return Api.Fail("系统字典项不能被合并");
                // The parts that use the source move to the target; the source's code and name stay as aliases of the target.
                var moved = 0;
                foreach (var part in Users(c, type, source.Code).ToList())
                {
                    var i = c.Data.Parts.IndexOf(part);
                    c.Data.Parts[i] = type == "package" ? part with { Package = target.Code } : part with { PartTypeCode = target.Code };
                    moved++;
                }
                items[items.IndexOf(target)] = target with { Aliases = target.Aliases.Concat(new[] { source.Code, source.Name }).Distinct().ToArray() };
                items.Remove(source);
                store.Log(c, http, "dict.merge", type, null, source, target);
                return Api.Ok(new DictMergeResultDto(target.Code, moved));
            }
        });
    }

    /// <summary>The parts that use the item: part types by PartTypeCode, packages by Package.</summary>
    private static IEnumerable<PartDto> Users(Caller c, string type, string code) => type switch
    {
        "part_type" => c.Data.Parts.Where(p => p.PartTypeCode == code),
        "package" => c.Data.Parts.Where(p => p.Package == code),
        _ => Enumerable.Empty<PartDto>()
    };

    /// <summary>The organisation's items of that dictionary type (an empty list it keeps when it had none).</summary>
    public static List<DictItemDto> Items(Caller c, string type)
    {
        if (!c.Data.Dicts.TryGetValue(type, out var items)) c.Data.Dicts[type] = items = new();
        return items;
    }

    /// <summary>
    /// The code of the item whose code, name or alias is the value; when none is, the value is added
    /// as a new item (imports add the part types and packages they meet).
    /// </summary>
    public static string Ensure(Caller c, string type, string value, out bool added)
    {
        var items = Items(c, type);
        var hit = items.FirstOrDefault(d => d.Code.Equals(value, StringComparison.OrdinalIgnoreCase) || d.Name == value || d.Aliases.Contains(value));
        added = hit == null;
        if (hit == null) items.Add(hit = new DictItemDto(value, value, Array.Empty<string>(), items.Count, false, true));
        return hit.Code;
    }
}
