// Plain stand-ins for the ad service (promotions) and the release server: they answer what the
// stub's settings give them (Stub:Promotions, Stub:Release:*), by default no ads and no newer release.
using BOMInventoryClient.Services;

namespace StubServer;

public static class ReleaseEndpoints
{
    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, IConfiguration config)
    {
        authed.MapGet("/promotions", () =>
            Api.Ok(config.GetSection("Stub:Promotions").Get<PromotionDto[]>() ?? Array.Empty<PromotionDto>()));

        api.MapGet("/releases/latest", (string? app_key, string? current_version, HttpContext http) =>
        {
            var latest = config["Stub:Release:Version"];
            var newer = Version.TryParse(latest, out var l) && Version.TryParse(current_version, out var cur) && l > cur;
            if (!newer) return Api.Ok(new { need_update = false, app_key, version = current_version });
            return Api.Ok(new
            {
                need_update = true,
                is_mandatory = bool.TryParse(config["Stub:Release:Mandatory"], out var m) && m,
                app_key,
                version = latest,
                release_notes = config["Stub:Release:Notes"],
                file_name = $"{app_key}-{latest}.zip",
                file_size = (long?)null,
                file_hash = "",
                download_url = $"{http.Request.Scheme}://{http.Request.Host}/api/v1/releases/{latest}/{app_key}-{latest}.zip",
                published_at = DateTime.Now
            });
        });
    }
}
