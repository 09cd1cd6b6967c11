namespace Torveto.Services.MultiUser;

/// <summary>
/// The device key that encrypts the account's blobs, held in memory while a session is open.
/// </summary>
public static class BlobCrypto
{
    public static bool DeviceKeyAvailable => throw new NotImplementedException("issue 7");

    public static void Close() => throw new NotImplementedException("issue 7");

    public static void ResetCloseableState() => throw new NotImplementedException("issue 7");

    public static bool TryRestoreDevice(string? token) => throw new NotImplementedException("issue 7");

    public static void RecoverFromCachedToken(string? token) => throw new NotImplementedException("issue 7");

    public static void RestoreDeviceKeyIfNeeded(string passwordHash) => throw new NotImplementedException("issue 7");

    public static void SealCurrentDeviceKeyFromToken(string? token) => throw new NotImplementedException("issue 7");
}
