using System.Net;

namespace App.Translation;

internal static class RetryingHttpSender
{
    /// <summary>
    /// Sends a fresh request per attempt. Network errors, attempt timeouts and 5xx replies without
    /// Retry-After are tried again; a rate limit is never retried: its cooldown is applied and the
    /// response is returned as it is, like every other final response.
    /// </summary>
    internal static async Task<(HttpResponseMessage Response, string Body)> SendWithRetryAsync(
        HttpClient client,
        Func<HttpRequestMessage> createRequest,
        CancellationToken cancellationToken,
        int attempts,
        TimeSpan perAttemptTimeout,
        CooldownGate cooldown)
    {
        // There is no upper bound in the loop header. Every exit is a return or throw once attempt
        // reaches attempts, so a value below 1 acts as 1.
        for (var attempt = 1; ; attempt++)
        {
            // Each attempt gets its own linked source. The timeout covers only that attempt, while
            // caller cancellation still stops it.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(perAttemptTimeout);
            HttpResponseMessage? response = null;
            try
            {
                // A new request is built for every attempt, because an HttpRequestMessage cannot
                // be sent twice.
                using var request = createRequest();
                response = await client.SendAsync(request, deadline.Token).ConfigureAwait(false);
                // The body is read under the same deadline, so a slow body counts as an attempt
                // timeout.
                var body = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                if (CooldownGate.IsRateLimited(response))
                {
                    cooldown.ApplyCooldown(response, new TranslationException("Сервис перевода временно ограничил запросы.", true, null));
                    return (response, body);
                }
                // A response is final below 500, when the server sent Retry-After, or on the last
                // attempt. The caller then owns the response and must dispose it.
                if (response.StatusCode < HttpStatusCode.InternalServerError || response.Headers.RetryAfter is not null || attempt >= attempts)
                {
                    return (response, body);
                }
                response.Dispose();
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The filter lets caller cancellation escape unchanged. Only network errors and
                // attempt timeouts reach this block.
                response?.Dispose();
                if (attempt >= attempts)
                {
                    throw new TranslationException(
                        exception is HttpRequestException ? "Не удалось связаться с сервисом перевода." : "Сервис перевода не ответил вовремя.",
                        true,
                        exception);
                }
            }

            // Linear backoff gives 400 ms after the first attempt, then 800 ms, then 1200 ms. Only
            // caller cancellation cuts the wait short.
            await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), cancellationToken).ConfigureAwait(false);
        }
    }
}
