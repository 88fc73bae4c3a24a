/*
 * Talks to the QAL Cloud backend for sign-in, account and billing state, integration connections
 * and routing bug reports to issue trackers. Access and refresh tokens live in the Windows
 * credential vault, never in fields. Each authenticated call reads them fresh through
 * AccountJsonAsync, which refreshes a missing token first and retries once on 401. Gateway calls
 * are account calls under a provider-prefixed path. Non-success responses become
 * InvalidOperationException carrying the server's message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace QalDesktop.App;

/// <summary>
/// One instance shares a single HttpClient and the installation id across all requests.
/// </summary>
internal sealed class QalCloudClient
{
    private const string FunctionsBase = "https://cloud-backend.example/functions/v1";
    private const string AuthBase = "https://cloud-backend.example/auth/v1";
    private const string PublishableKey = "YOUR_PUBLISHABLE_KEY";
    /// <summary>
    /// Credential-vault target names for the stored access and refresh tokens.
    /// </summary>
    private const string AccessCredential = "QAL Cloud Access";
    private const string RefreshCredential = "QAL Cloud Refresh";
    private readonly string installId;
    /// <summary>
    /// Each request, including refresh and retry, gets its own 20-second timeout.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public QalCloudClient(string installationId)
    {
        installId = installationId;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QAL-Desktop/1.1.11");
    }

    /// <summary>
    /// A stored refresh token alone counts as a session, because AccountJsonAsync can obtain a new
    /// access token from it.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(WindowsCredentialVault.Read(AccessCredential)) || !string.IsNullOrWhiteSpace(WindowsCredentialVault.Read(RefreshCredential));

    public async Task<string> SignInAsync(string email, string password)
    {
        // Password grant. The email is trimmed and lower-cased before sending, so differently
        // cased input reaches the same account.
        using var request = CreateJsonRequest(HttpMethod.Post, AuthBase + "/token?grant_type=password", new { email = email.Trim().ToLowerInvariant(), password });
        request.Headers.Add("apikey", PublishableKey);
        using var response = await http.SendAsync(request);
        using var document = await ReadJsonAsync(response);
        // Throws if the response lacks an access token, so nothing is reported as signed in
        // without one.
        SaveSession(document.RootElement);
        // Prefers the email the server returns and falls back to the typed one. A response without
        // "user" makes GetProperty throw.
        return document.RootElement.GetProperty("user").TryGetProperty("email", out var value) ? value.GetString() ?? email : email;
    }

    public async Task SignOutAsync()
    {
        var access = WindowsCredentialVault.Read(AccessCredential);
        if (!string.IsNullOrWhiteSpace(access))
        {
            using var request = CreateJsonRequest(HttpMethod.Post, AuthBase + "/logout", new { });
            request.Headers.Add("apikey", PublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            // Logout failures are swallowed so the local tokens below are still deleted.
            try { using var ignored = await http.SendAsync(request); } catch { }
        }
        WindowsCredentialVault.Delete(AccessCredential);
        WindowsCredentialVault.Delete(RefreshCredential);
    }

    public async Task<QalAccountStatus> GetAccountAsync()
    {
        using var document = await AccountJsonAsync("/qal-account/v1/me", HttpMethod.Get);
        var root = document.RootElement;
        // Missing fields fall back to no access, plan "none", status "inactive" and trial unused.
        var access = root.TryGetProperty("access", out var value) && value.GetBoolean();
        var plan = root.TryGetProperty("plan", out var plan0) ? plan0.GetString() ?? "none" : "none";
        var status = root.TryGetProperty("status", out var status0) ? status0.GetString() ?? "inactive" : "inactive";
        var trialUsed = root.TryGetProperty("trialUsed", out var trialValue) && trialValue.GetBoolean();
        DateTimeOffset? trialEnds = null;
        // The trial end stays null when absent or not parseable as a date.
        if (root.TryGetProperty("trialEndsAt", out var trialEndsValue) && DateTimeOffset.TryParse(trialEndsValue.GetString(), out var parsedTrialEnds)) trialEnds = parsedTrialEnds;
        var role = root.TryGetProperty("role", out var roleValue) ? roleValue.GetString() : null;
        return new QalAccountStatus(access, plan, status, trialUsed, trialEnds, role);
    }

    public async Task StartTrialAsync()
    {
        using var ignored = await AccountJsonAsync("/qal-account/v1/trial/start", HttpMethod.Post, new { });
    }

    public async Task<string> CreateCheckoutAsync(string plan)
    {
        // The email is sent empty; only the plan and the bearer token identify the purchase. An
        // empty URL is returned if none comes back.
        using var document = await AccountJsonAsync("/qal-billing/v2/checkout", HttpMethod.Post, new { plan, email = string.Empty });
        return document.RootElement.TryGetProperty("url", out var url) ? url.GetString() ?? string.Empty : string.Empty;
    }

    public async Task<string> GetConnectUrlAsync(string provider)
    {
        using var document = await GatewayJsonAsync(provider + "/connect-url", HttpMethod.Post, new { });
        // An empty string means the provider is already connected and no authorisation URL is
        // needed.
        if (document.RootElement.TryGetProperty("connected", out var connected) && connected.GetBoolean()) return string.Empty;
        return document.RootElement.TryGetProperty("url", out var url) ? url.GetString() ?? string.Empty : string.Empty;
    }

    public async Task<bool> IsConnectedAsync(string provider)
    {
        using var document = await GatewayJsonAsync(provider + "/status", HttpMethod.Get);
        return document.RootElement.TryGetProperty("connected", out var connected) && connected.GetBoolean();
    }

    public async Task DisconnectAsync(string provider)
    {
        using var ignored = await GatewayJsonAsync(provider + "/disconnect", HttpMethod.Delete);
    }

    /// <summary>
    /// Keeps going after individual failures. Each failure is recorded as "Kind: message", and an
    /// empty list means every disconnect succeeded.
    /// </summary>
    public async Task<IReadOnlyList<string>> DisconnectAllAsync(IEnumerable<AppConnection> connections)
    {
        var failures = new List<string>();
        foreach (var connection in connections)
        {
            try
            {
                await DisconnectAsync(connection.Provider);
            }
            catch (Exception error)
            {
                failures.Add(connection.Kind + ": " + error.Message);
            }
        }
        return failures;
    }

    public async Task<IReadOnlyList<DestinationOption>> GetDestinationsAsync(string provider)
    {
        // The suffix is both the endpoint and the JSON property holding the list; unknown
        // providers fall back to "projects".
        var suffix = provider switch { "github" => "repositories", "jira" => "projects", "linear" => "teams", "gitlab" => "projects", "azure" => "projects", _ => "projects" };
        using var document = await GatewayJsonAsync(provider + "/" + suffix, HttpMethod.Get);
        var collection = suffix;
        // A missing or non-array collection yields an empty list rather than an error.
        if (!document.RootElement.TryGetProperty(collection, out var items) || items.ValueKind != JsonValueKind.Array) return System.Array.Empty<DestinationOption>();
        var destinations = new List<DestinationOption>();
        foreach (var item in items.EnumerateArray())
        {
            var option = provider switch
            {
                "github" => new DestinationOption(GetString(item, "full_name"), GetString(item, "full_name") + (GetBool(item, "private") ? " · private" : string.Empty)),
                "jira" => new DestinationOption(GetString(item, "key"), GetString(item, "name") + " — " + GetString(item, "key")),
                "linear" => new DestinationOption(GetString(item, "id"), GetString(item, "name") + (string.IsNullOrWhiteSpace(GetString(item, "key")) ? string.Empty : " — " + GetString(item, "key"))),
                "gitlab" => new DestinationOption(GetString(item, "id", "path_with_namespace"), GetString(item, "path_with_namespace", "name") + (string.IsNullOrWhiteSpace(GetString(item, "visibility")) ? string.Empty : " · " + GetString(item, "visibility"))),
                "azure" => new DestinationOption(GetString(item, "organization") + "/" + GetString(item, "name"), GetString(item, "organization") + "/" + GetString(item, "name")),
                _ => new DestinationOption(string.Empty, string.Empty)
            };
            // Entries without an id are dropped, which also drops every entry for an unknown
            // provider.
            if (!string.IsNullOrWhiteSpace(option.Id)) destinations.Add(option);
        }
        return destinations;
    }

    public async Task<IReadOnlyList<QalRouteResult>> RouteReportAsync(QalDesktop.Core.SimpleReport report, string technicalText, IEnumerable<AppConnection> connections)
    {
        var results = new List<QalRouteResult>();
        // The payload is built once and reused for every connection, so each tracker gets
        // identical report content.
        var reportPayload = new
        {
            title = report.Title,
            summary = report.Summary,
            expected = report.Expected,
            actual = report.Actual,
            steps = report.Steps,
            likelyAreas = report.LikelyAreas,
            type = report.Type,
            severity = report.Severity,
            aiAssistantReview = report.AiReview,
            technicalDetails = technicalText,
            selection = report.Context.SelectedElement is null ? null : new
            {
                element = report.Context.SelectedElement.ControlType,
                name = report.Context.SelectedElement.Name,
                identifier = string.IsNullOrWhiteSpace(report.Context.SelectedElement.AutomationId) ? report.Context.SelectedElement.ClassName : report.Context.SelectedElement.AutomationId,
                value = string.Empty,
                disabled = !report.Context.SelectedElement.IsEnabled
            },
            context = new
            {
                environment = report.Context.Application,
                operatingSystem = report.Context.WindowsVersion,
                resolution = report.Context.Resolution,
                appVersion = string.Empty,
                window = report.Context.WindowTitle,
                capturedAt = report.Context.Timestamp
            },
            hasScreenshot = report.HasScreenshot,
            reviewStatus = "Needs review"
        };
        // Each connection is handled independently, with one result per connection in input order.
        foreach (var connection in connections)
        {
            if (string.IsNullOrWhiteSpace(connection.SelectedDestination))
            {
                results.Add(new QalRouteResult(connection.Kind, false, connection.Kind + " — " + QalLocalization.T("Failed: select a destination in Settings.", "Falha: selecione um destino em Settings."), null));
                continue;
            }
            // The body field naming the destination differs per provider. An empty key marks a
            // provider that cannot be routed.
            var key = connection.Provider switch { "github" => "repository", "jira" => "projectKey", "linear" => "teamId", "gitlab" => "projectId", "azure" => "project", _ => string.Empty };
            if (key.Length == 0)
            {
                results.Add(new QalRouteResult(connection.Kind, false, connection.Kind + " — " + QalLocalization.T("Failed: unsupported provider.", "Falha: provedor não suportado."), null));
                continue;
            }
            try
            {
                // For github the body becomes { report: ..., repository: "<selected destination>"
                // }.
                var body = new Dictionary<string, object?> { ["report"] = reportPayload };
                body[key] = connection.SelectedDestination;
                using var document = await GatewayJsonAsync(connection.Provider + "/route", HttpMethod.Post, body);
                var root = document.RootElement;
                // Only an explicit false "ok" counts as failure; a response without "ok" is
                // treated as success.
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                {
                    results.Add(new QalRouteResult(connection.Kind, false, $"{connection.Kind} — {QalLocalization.T("Failed", "Falha")}: {GetString(root, "error")}", null));
                    continue;
                }
                // Jira results prefer the issue key and fall back to the id; other providers use
                // "id".
                var id = GetString(root, connection.Provider == "jira" ? new[] { "key", "id" } : new[] { "id" });
                var url = GetString(root, "url");
                var message = connection.Provider switch
                {
                    "github" => QalLocalization.T("GitHub — Issue #" + id + " created ✓", "GitHub — Issue #" + id + " criado ✓"),
                    "jira" => QalLocalization.T("Jira — Issue " + id + " created ✓", "Jira — Issue " + id + " criado ✓"),
                    "linear" => QalLocalization.T("Linear — Issue " + id + " created ✓", "Linear — Issue " + id + " criado ✓"),
                    "gitlab" => QalLocalization.T("GitLab — Issue #" + id + " created ✓", "GitLab — Issue #" + id + " criado ✓"),
                    "azure" => QalLocalization.T("Azure DevOps — Work item " + id + " created ✓", "Azure DevOps — Work item " + id + " criado ✓"),
                    _ => connection.Kind + " — " + QalLocalization.T("Sent", "Enviado") + " ✓"
                };
                results.Add(new QalRouteResult(connection.Kind, true, message, url));
            }
            catch (Exception error)
            {
                // HTTP, auth and parse errors become a failed result, so the remaining connections
                // are still tried.
                results.Add(new QalRouteResult(connection.Kind, false, $"{connection.Kind} — {QalLocalization.T("Failed", "Falha")}: {error.Message}", null));
            }
        }
        return results;
    }

    /// <summary>
    /// Leading slashes are stripped, so "github/status" and "/github/status" both map to
    /// "/qal-gateway/github/status".
    /// </summary>
    private async Task<JsonDocument> GatewayJsonAsync(string path, HttpMethod method, object? body = null) => await AccountJsonAsync("/qal-gateway/" + path.TrimStart('/'), method, body);

    /// <summary>
    /// retry is true only on the first attempt; the recursive call passes false so a second 401 is
    /// returned as an error, not retried again.
    /// </summary>
    private async Task<JsonDocument> AccountJsonAsync(string path, HttpMethod method, object? body = null, bool retry = true)
    {
        var access = WindowsCredentialVault.Read(AccessCredential);
        if (string.IsNullOrWhiteSpace(access))
        {
            // With no access token, a refresh is attempted first; without a usable refresh token
            // the call fails before any request is sent.
            if (!await RefreshAsync()) throw new InvalidOperationException("Entre na sua conta QAL primeiro.");
            access = WindowsCredentialVault.Read(AccessCredential);
        }
        using var request = CreateJsonRequest(method, FunctionsBase + path, body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        request.Headers.Add("x-qal-extension-id", "qal-desktop");
        request.Headers.Add("x-qal-extension-version", "1.1.11");
        request.Headers.Add("x-qal-install-id", installId);
        using var response = await http.SendAsync(request);
        // On 401 the tokens are refreshed once and the request is rebuilt and sent again. If
        // refresh fails, the 401 body is handed to ReadJsonAsync and thrown.
        if (response.StatusCode == HttpStatusCode.Unauthorized && retry && await RefreshAsync()) return await AccountJsonAsync(path, method, body, false);
        return await ReadJsonAsync(response);
    }

    private async Task<bool> RefreshAsync()
    {
        var refresh = WindowsCredentialVault.Read(RefreshCredential);
        if (string.IsNullOrWhiteSpace(refresh)) return false;
        using var request = CreateJsonRequest(HttpMethod.Post, AuthBase + "/token?grant_type=refresh_token", new { refresh_token = refresh });
        request.Headers.Add("apikey", PublishableKey);
        using var response = await http.SendAsync(request);
        // A failed refresh returns false but leaves the stored tokens in place.
        if (!response.IsSuccessStatusCode) return false;
        // Success saves the new tokens, which replaces the access token that later reads pick up.
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        SaveSession(document.RootElement);
        return true;
    }

    private static HttpRequestMessage CreateJsonRequest(HttpMethod method, string url, object? body)
    {
        var request = new HttpRequestMessage(method, url);
        // Without a body, no content is attached, as for GET and DELETE calls.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return request;
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // An empty body is parsed as "{}" so success responses without content still yield a
        // document.
        var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (response.IsSuccessStatusCode) return document;
        // The error text is taken from "msg", then "error_description", then "error". Without any
        // of these, the status code is reported instead.
        var message = document.RootElement.TryGetProperty("msg", out var msg) ? msg.GetString() : document.RootElement.TryGetProperty("error_description", out var desc) ? desc.GetString() : document.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null;
        // The document is disposed here because the caller never receives it on the error path.
        document.Dispose();
        throw new InvalidOperationException(message ?? $"QAL Cloud respondeu {(int)response.StatusCode}.");
    }

    private static void SaveSession(JsonElement root)
    {
        if (!root.TryGetProperty("access_token", out var access) || string.IsNullOrWhiteSpace(access.GetString())) throw new InvalidOperationException("A sessão QAL não foi retornada.");
        WindowsCredentialVault.Save(AccessCredential, access.GetString()!);
        // When the response has no refresh token, the previously stored one is kept.
        if (root.TryGetProperty("refresh_token", out var refresh) && !string.IsNullOrWhiteSpace(refresh.GetString())) WindowsCredentialVault.Save(RefreshCredential, refresh.GetString()!);
    }

    private static string GetString(JsonElement item, params string[] names)
    {
        // The first present name wins, even when its value is empty. Non-string values are
        // returned as their JSON text.
        foreach (var name in names) if (item.TryGetProperty(name, out var value)) return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
        return string.Empty;
    }

    /// <summary>
    /// Only a literal JSON true counts; strings such as "true" give false.
    /// </summary>
    private static bool GetBool(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
