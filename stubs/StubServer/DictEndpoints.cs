// Stand-in for the web service's dictionaries (part types, packages, ...), kept per organisation.
using BOMInventoryClient.Services;

namespace StubServer;

public static class DictEndpoints
{
    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/dicts/{type}", (string type, bool? include_inactive, HttpContext http, Store store) =>
        {
            lock (store.Gate)
                return Api.Ok(Items(http.Caller(), type)
                    .Where(d => include_inactive == true || d.IsActive)
                    .OrderBy(d => d.SortOrder).ThenBy(d => d.Code).ToArray());
        });
    }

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
