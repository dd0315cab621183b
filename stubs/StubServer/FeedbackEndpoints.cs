// Stand-in for the web service's user feedback (意见反馈): submissions with an optional attachment.
using BOMInventoryClient.Services;

namespace StubServer;

public static class FeedbackEndpoints
{
    public static void Map(RouteGroupBuilder authed)
    {
        authed.MapPost("/feedback", async (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            var form = await http.Request.ReadFormAsync();
            var title = form["title"].ToString().Trim();
            var content = form["content"].ToString().Trim();
            if (title.Length == 0 || content.Length == 0) return Api.Fail("标题和内容必填");
            var file = form.Files.GetFile("file");
            lock (store.Gate)
            {
                var contact = form["contact"].ToString();
                var fb = new FeedbackDto(store.NextId(), c.Org?.Id, c.User.Id, c.Name, title, content,
                    contact.Length == 0 ? null : contact, "pending", null,
                    file == null ? null : form["file_name"].FirstOrDefault() ?? file.FileName,
                    DateTimeOffset.Now, DateTimeOffset.Now);
                store.Feedback.Add(fb);
                store.Log(c, http, "feedback.create", "feedback", fb.Id, null, fb);
                return Api.Ok(fb);
            }
        }).DisableAntiforgery();

        authed.MapGet("/feedback/my", (int? page, int? page_size, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return Api.Ok(PartsEndpoints.Page(store.Feedback.Where(f => f.UserId == c.User.Id).OrderByDescending(f => f.Id).ToList(),
                    page, page_size, (items, total, pg, size) => new FeedbackListResponse(items, total, pg, size)));
        });
    }
}
