/*
 * Picks the API base address from configuration and attaches the session's bearer token and
 * organization id to every outgoing request. SendAsync sends the request once. On a 401 it asks
 * TokenRefresher for a new token, unless the request was itself a login or refresh call. If the
 * refresh fails it signals that the session has expired. Otherwise it runs OrgContextEnsurer and
 * resends a copy made by CloneRequestAsync, because an HttpRequestMessage cannot be sent a second
 * time.
 */
using System.Net;
using System.Net.Http;

namespace BOMInventoryClient.Http
{
    /// <summary>线上服务器地址。</summary>
    public static class ApiBase
    {
        public const string Default = "https://www.teltatro.cn";

        private const string LegacyPlainText = "http://www.teltatro.cn:8001";

        /// <summary>防呆：把明文 HTTP 的旧地址自动升级到 HTTPS 主站。</summary>
        public static string Resolve(string? configured)
        {
            // A null, empty or whitespace-only setting falls back to Default.
            if (string.IsNullOrWhiteSpace(configured)) return Default;
            // The trailing slash is stripped so that the legacy address matches with or without
            // one; any other value is returned trimmed but otherwise unchanged.
            var trimmed = configured.Trim().TrimEnd('/');
            if (trimmed.Equals(LegacyPlainText, StringComparison.OrdinalIgnoreCase)) return Default;
            return trimmed;
        }
    }

    /// <summary>
    /// 为所有请求附加 Authorization: Bearer &lt;token&gt; 和 X-Org-Id 头。
    /// 当收到 401 时会切到 TokenRefresher 后台持锁刷新，再用新 token 重放一次原请求。
    /// </summary>
    public class AuthenticatedHttpClientHandler : DelegatingHandler
    {
        private readonly Session.UserSession _session;
        private readonly string _apiBase;

        public AuthenticatedHttpClientHandler(Session.UserSession session, Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _session = session;
            // The base is resolved once here, so this handler never sees later configuration
            // changes.
            _apiBase = ApiBase.Resolve(config["ApiClient:BaseUrl"]);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = _session.AccessToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            if (_session.CurrentOrgId is { } orgId)
            {
                request.Headers.Add("X-Org-Id", orgId.ToString());
            }

            // Headers are set on the request itself, so CloneRequestAsync copies the old bearer
            // token and X-Org-Id; both are replaced below.
            var response = await base.SendAsync(request, cancellationToken);

            // Any status other than 401, including other errors, goes back to the caller
            // untouched.
            if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
            // 这条路径本身就是 refresh 请求？不再递归刷新，避免无限重试
            var isRefreshCall = request.RequestUri?.AbsolutePath.Contains("/auth/refresh") == true;
            // A 401 from a login call is returned as is; the match is a substring test on the
            // path.
            var isLoginCall = request.RequestUri?.AbsolutePath.Contains("/auth/login") == true;
            if (isRefreshCall || isLoginCall) return response;

            // On failure the original 401 response is returned undisposed after the expiry notice.
            var ok = await Session.TokenRefresher.RefreshAsync(_session, _apiBase, cancellationToken);
            if (!ok)
            {
                _session.NotifySessionExpired();
                return response;
            }

            // This runs before the retry headers are built, so the retry reads CurrentOrgId after
            // it.
            await Session.OrgContextEnsurer.EnsureAsync(_session, _apiBase, cancellationToken);

            // 用新 token 重放
            var retry = await CloneRequestAsync(request);
            // The first response is disposed only after the clone exists; the caller receives the
            // retry's response instead.
            response.Dispose();
            retry.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _session.AccessToken);
            // The clone copied the old X-Org-Id, so it is removed first; otherwise the retry would
            // carry two values.
            retry.Headers.Remove("X-Org-Id");
            if (_session.CurrentOrgId is { } retryOrgId)
            {
                retry.Headers.Add("X-Org-Id", retryOrgId.ToString());
            }
            // The retry is sent only once; a second 401 is returned without another refresh.
            return await base.SendAsync(retry, cancellationToken);
        }

        /// <summary>
        /// Copies the method, URI and headers (unvalidated), and rebuilds the body from its bytes.
        /// </summary>
        private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage req)
        {
            var clone = new HttpRequestMessage(req.Method, req.RequestUri);
            foreach (var h in req.Headers)
            {
                clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (req.Content != null)
            {
                var body = await req.Content.ReadAsByteArrayAsync();
                clone.Content = new ByteArrayContent(body);
                var contentType = req.Content.Headers.ContentType;
                if (contentType != null)
                {
                    // Only the media type is rebuilt; type parameters and other content headers
                    // are not copied.
                    clone.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType.MediaType);
                }
            }
            return clone;
        }
    }
}
