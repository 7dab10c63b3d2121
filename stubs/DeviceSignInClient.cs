// Stand-in for the client of the vendor's device sign-in service. The real client, which opens the
// browser and waits for the account to confirm the device, is not part of this repository and is
// not rebuilt here. This stand-in never signs in: it opens no browser, returns no access and
// always fails, so the product-setup window shows "Sign-in could not finish…" and the licence
// stays in force. Activation by access key is untouched.
namespace Galdeto.IntelliSense.Host;

internal static class DeviceSignInClient
{
    /// <summary>
    /// Never completes with an access: a cancelled token ends it as cancelled, anything else as
    /// failed.
    /// </summary>
    internal static async Task<string> SignInAsync(Action browserOpened, CancellationToken cancellationToken)
    {
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException("device_sign_in_unavailable");
    }
}
