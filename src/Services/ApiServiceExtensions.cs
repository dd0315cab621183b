/*
 * Collects every part by calling ListPartsAsync with no filters, 200 per page, until a page fails,
 * comes back empty or the running count reaches the reported Total.
 */
namespace BOMInventoryClient.Services;

/// <summary>
/// ListParts 已支持分页（Page/PageSize），一次只能拉一页。库存同 P/N 合并等场景
/// 需要全库扫描，这里提供循环分页直到拉完的帮助方法。
/// </summary>
public static class ApiServiceExtensions
{
    public static async Task<List<PartDto>> ListAllPartsAsync(this IApiService api)
    {
        var result = new List<PartDto>();
        const int pageSize = 200;
        var page = 1;
        while (true)
        {
            var r = await api.ListPartsAsync(
                keyword: null, category_id: null, manufacturer: null,
                page: page, page_size: pageSize);
            // A failing page ends the loop and returns whatever was collected so far.
            if (r.Code != 0 || r.Data is null || r.Data.Items.Length == 0)
                break;
            result.AddRange(r.Data.Items);
            // With Total 450, pages 1 to 3 return 200, 200 and 50 items, and the loop stops at
            // 450.
            if (result.Count >= r.Data.Total)
                break;
            page++;
        }
        return result;
    }
}
