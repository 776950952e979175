/*
 * Turns a queued sync operation into an HTTP call and turns the reply into an outcome the sync
 * code can act on. PushAsync maps the verb to a method and path. It sends the JSON payload with a
 * bearer token from the token store, and reads the body before looking at the status code, so the
 * body is there for the server stamp, the restrict check and the failure detail. PullAsync returns
 * the raw body for the caller to parse. Network, timeout and parse failures become failed results
 * instead of exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Sync;

/// <summary>
/// Sends sync calls over the app's HttpClient with the stored access token as a bearer token.
/// </summary>
public class SyncApiClient(HttpClient httpClient, ITokenStore tokenStore) : ISyncApiClient
{
    // Only the server's stamp is read from the row it answers with.
    private record ServerStamp(DateTime LastModifiedUtc);

    public async Task<SyncPushResult> PushAsync(SyncOperation operation, CancellationToken token = default)
    {
        // Create posts to the collection. Update and any other verb address one row, for example
        // "categories/{id}"; only Update uses PUT, and everything else is sent as DELETE.
        var (method, path) = operation.Verb switch
        {
            SyncVerb.Create => (HttpMethod.Post, operation.ResourcePath),
            SyncVerb.Update => (HttpMethod.Put, $"{operation.ResourcePath}/{operation.Id}"),
            _ => (HttpMethod.Delete, $"{operation.ResourcePath}/{operation.Id}")
        };

        try
        {
            using var request = await CreateRequestAsync(method, path);
            if (operation.Verb != SyncVerb.Delete)
                request.Content = new StringContent(operation.JsonPayload, Encoding.UTF8, "application/json");

            using var response = await httpClient.SendAsync(request, token);
            var body = await response.Content.ReadAsStringAsync(token);

            if (response.IsSuccessStatusCode)
            {
                // A delete answers 204 with no body, so there is no server time to carry.
                var stamp = body.Length > 0
                    ? JsonSerializer.Deserialize<ServerStamp>(body, SyncOutboxService.JsonPayloadOptions)
                    : null;
                return new SyncPushResult(SyncPushOutcome.Success, stamp?.LastModifiedUtc);
            }

            // 403 means the row belongs to someone else. 409 is split by its body into a
            // restricted delete or a stale write. Every other status, such as 401, 404 or 500,
            // counts as an unexpected failure.
            var outcome = response.StatusCode switch
            {
                HttpStatusCode.Forbidden => SyncPushOutcome.OwnershipRejected,
                HttpStatusCode.Conflict when IsRestricted(body) => SyncPushOutcome.RestrictRejected,
                HttpStatusCode.Conflict => SyncPushOutcome.StaleNoOp,
                _ => SyncPushOutcome.UnexpectedFailure
            };
            return new SyncPushResult(outcome, Detail: $"{(int)response.StatusCode} {body}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The server could not be reached or gave no usable answer.
            return new SyncPushResult(SyncPushOutcome.UnexpectedFailure, Detail: ex.Message);
        }
    }

    public async Task<SyncPullResult> PullAsync(string resourcePath, CancellationToken token = default)
    {
        try
        {
            using var request = await CreateRequestAsync(HttpMethod.Get, resourcePath);
            using var response = await httpClient.SendAsync(request, token);
            var body = await response.Content.ReadAsStringAsync(token);
            return response.IsSuccessStatusCode
                ? new SyncPullResult(true, body)
                : new SyncPullResult(false, Detail: $"{(int)response.StatusCode} {body}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SyncPullResult(false, Detail: ex.Message);
        }
    }

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        var accessToken = await tokenStore.GetAccessTokenAsync();
        // With no stored token the request goes out without an Authorization header, and the
        // server's answer decides what happens.
        if (accessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    // A 409 naming the rows that still use the target is a restricted delete, not a stale write.
    private static bool IsRestricted(string body)
    {
        try
        {
            // A JSON array, a scalar or a body that is not JSON gives false, so that 409 counts as
            // a stale write.
            return JsonNode.Parse(body) is JsonObject answer && answer.ContainsKey("restrictedBy");
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
