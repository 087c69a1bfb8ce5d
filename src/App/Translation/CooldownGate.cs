/*
 * Tracks rate-limit pauses for a translation service and refuses new work while a pause is
 * running. Callers pass failed responses to ApplyCooldown, which works out a delay and stores it
 * in one of two slots chosen by the error's AllowFallback flag. ThrowIfPaused is then called
 * before each request and throws while either pause has time left. Both slots are read and written
 * under one lock, so one instance can be shared by concurrent callers.
 */
using System.Net;
using System.Net.Http.Headers;

namespace App.Translation;

/// <summary>
/// After a 429 reply the service must wait out the requested delay.
/// </summary>
internal sealed class CooldownGate
{
    /// <summary>
    /// Started is a TimeProvider timestamp rather than a date, so the remaining time comes from
    /// GetElapsedTime.
    /// </summary>
    private sealed record PauseState(long Started, TimeSpan Duration, string Hint);

    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private PauseState? _temporary;
    private PauseState? _terminal;

    public CooldownGate(TimeProvider? clock = null) =>
        _clock = clock ?? TimeProvider.System;

    internal static bool IsRateLimited(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.TooManyRequests ||
        (response.StatusCode == HttpStatusCode.ServiceUnavailable && response.Headers.RetryAfter is not null);

    internal void ApplyCooldown(
        HttpResponseMessage response,
        TranslationException error,
        TimeSpan? defaultDelay = null)
    {
        if (defaultDelay is null && !IsRateLimited(response))
        {
            return;
        }

        var retryAfter = response.Headers.RetryAfter;
        // Retry-After in seconds wins, then Retry-After as a date minus now, then the caller's
        // default, then five seconds. A date already in the past gives a negative span, which
        // Record drops instead of falling back to the default.
        var retryDelay = retryAfter?.Delta ?? retryAfter?.Date - _clock.GetUtcNow() ?? defaultDelay ?? TimeSpan.FromSeconds(5);
        Record(retryDelay, error);
    }

    private void Record(TimeSpan requestedDelay, TranslationException error)
    {
        if (requestedDelay <= TimeSpan.Zero)
        {
            return;
        }

        lock (_gate)
        {
            var now = _clock.GetTimestamp();
            var existing = error.AllowFallback ? _temporary : _terminal;
            var deadline = RemainingAt(existing, now);
            // A shorter request never cuts an existing pause: with 10 s left, a new 5 s delay is
            // ignored.
            if (deadline >= requestedDelay)
            {
                return;
            }

            var pause = new PauseState(
                now,
                requestedDelay,
                error.StatusHint ?? "Сервис перевода временно ограничил запросы.");
            if (error.AllowFallback) _temporary = pause; else _terminal = pause;
        }
    }

    internal void ThrowIfPaused()
    {
        lock (_gate)
        {
            var now = _clock.GetTimestamp();
            var terminal = RemainingAt(_terminal, now) > TimeSpan.Zero;
            // A running terminal pause outranks a temporary one.
            var active = terminal ? _terminal : _temporary;
            var remaining = RemainingAt(active, now);
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // Rounded up, so 2.1 s left is reported as 3 s and never as 0.
            var delay = (long)Math.Ceiling(remaining.TotalSeconds);
            var hint = $"{active!.Hint} Пауза ещё {delay} с.";
            throw new TranslationException(hint, !terminal, null) { StatusHint = hint };
        }
    }

    private TimeSpan RemainingAt(PauseState? pause, long now) => pause is null
        ? TimeSpan.Zero
        : pause.Duration - _clock.GetElapsedTime(pause.Started, now);
}
