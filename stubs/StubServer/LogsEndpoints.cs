// Stand-in for the web service's operation log: the changes Store.Log recorded in the organisation.
using BOMInventoryClient.Services;

namespace StubServer;

public static class LogsEndpoints
{
    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/operation-logs", (string? action, string? resource_type, string? keyword, string? date_from,
            string? date_to, int? page, int? page_size, HttpContext http, Store store) =>
        {
            var k = keyword?.Trim() ?? "";
            // The client sends its local wall time without an offset.
            var from = date_from == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(date_from, null, System.Globalization.DateTimeStyles.AssumeLocal);
            var to = date_to == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(date_to, null, System.Globalization.DateTimeStyles.AssumeLocal);
            lock (store.Gate)
            {
                var hits = http.Caller().Data.Logs
                    .Where(l => string.IsNullOrEmpty(action) || l.Action == action)
                    .Where(l => string.IsNullOrEmpty(resource_type) || l.ResourceType == resource_type)
                    .Where(l => k.Length == 0 || PartsEndpoints.Has(l.Remark, k) || PartsEndpoints.Has(l.UserName, k) || l.ResourceId?.ToString() == k)
                    .Where(l => (from == null || l.CreatedAt >= from) && (to == null || l.CreatedAt <= to))
                    .OrderByDescending(l => l.Id).ToList();
                return Api.Ok(PartsEndpoints.Page(hits, page, page_size, (items, total, pg, size) => new OperationLogListResponse(items, total, pg, size)));
            }
        });

        org.MapGet("/operation-logs/actions", (HttpContext http, Store store) =>
        {
            lock (store.Gate)
                return Api.Ok(new OperationLogActionsResponse(http.Caller().Data.Logs
                    .Select(l => l.Action).OfType<string>().Distinct().OrderBy(a => a, StringComparer.Ordinal).ToArray()));
        });
    }
}
