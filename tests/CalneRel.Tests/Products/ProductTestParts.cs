/*
 * Test doubles shared by the product tests: a DispatchProxy that acts as the signed-in user, an
 * alert service that records errors and successes, and a polling helper. The proxy answers only
 * GetCurrentUserAsync and throws for any other call, so a test fails at once if the code under
 * test asks the authentication service for more. Eventually runs a probe again and again until it
 * returns a non-null value. This lets tests wait for work the UI finishes in its own time.
 */
using System.Reflection;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Tests.Products;

/// <summary>The user the product tests act as: only GetCurrentUserAsync is ever asked.</summary>
public class SignedInUser : DispatchProxy
{
    private User? _user;

    public static IAuthenticationService As(string role)
    {
        // Create returns a generated class derived from SignedInUser that implements the
        // interface. The cast through object therefore reaches the proxy's own field.
        var auth = Create<IAuthenticationService, SignedInUser>();
        ((SignedInUser)(object)auth)._user = new User { Id = 1, Username = "manager", Role = role };
        return auth;
    }

    /// <summary>
    /// Any method other than GetCurrentUserAsync throws NotSupportedException carrying that
    /// method's name.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        targetMethod?.Name == nameof(IAuthenticationService.GetCurrentUserAsync)
            ? Task.FromResult(_user)
            : throw new NotSupportedException(targetMethod?.Name);
}

/// <summary>Alerts as the user would see them; every confirmation is accepted.</summary>
internal sealed class RecordingAlerts : IAlertService
{
    public List<string> Errors { get; } = new();
    public List<string> Successes { get; } = new();

    public Task ShowAlertAsync(string title, string message, string? cancel = null) => Task.CompletedTask;
    public Task<bool> ShowConfirmationAsync(string title, string message, string? accept = null, string? cancel = null) => Task.FromResult(true);
    /// <summary>
    /// Prompts and action sheets return null, and confirmations return true.
    /// </summary>
    public Task<string?> ShowPasswordPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "") => Task.FromResult<string?>(null);
    public Task<string?> ShowPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "", string initialValue = "", bool numeric = false) => Task.FromResult<string?>(null);
    public Task<string?> ShowActionSheetAsync(string title, string? cancel, string? destruction, params string[] buttons) => Task.FromResult<string?>(null);
    public Task ShowLoadingAsync(string? message = null) => Task.CompletedTask;
    public Task HideLoadingAsync() => Task.CompletedTask;
    public Task ShowToastAsync(string message, int duration = 3000) => Task.CompletedTask;
    /// <summary>
    /// Adds are locked because alerts may be raised from more than one thread. Warnings also go
    /// into Errors, so an assertion that Errors is empty rules out warnings too.
    /// </summary>
    public Task ShowErrorAsync(string message, string? title = null) { lock (Errors) Errors.Add(message); return Task.CompletedTask; }
    public Task ShowSuccessAsync(string message, string? title = null) { lock (Successes) Successes.Add(message); return Task.CompletedTask; }
    public Task ShowWarningAsync(string message, string? title = null) { lock (Errors) Errors.Add(message); return Task.CompletedTask; }
    public Task ShowInfoAsync(string message, string? title = null) => Task.CompletedTask;
}

internal static class Eventually
{
    /// <summary>
    /// Tries the probe up to 200 times with 50 ms pauses, about 10 seconds plus the probes' own
    /// time, and returns the first non-null result. Otherwise it throws TimeoutException carrying
    /// the given description.
    /// </summary>
    public static async Task<T> WaitAsync<T>(Func<Task<T?>> probe, string what) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (await probe() is { } found)
                return found;
            await Task.Delay(50);
        }
        throw new TimeoutException(what);
    }
}
