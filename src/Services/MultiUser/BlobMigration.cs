using Torveto.Services.MultiUser;

namespace Torveto.PersonalInfo;

public static class BlobMigration
{
    /// <summary>Moves the device's blobs onto the signed-in account: the files of the local root's
    /// blobs folder go to the account root's blobs folder.</summary>
    public static void MigrateDeviceUserBlobs()
    {
        var from = Path.Combine(SyncAppSettings.UserRoot(AuthService.LocalUserId), "blobs");
        if (!AuthService.IsCloudLogin || !Directory.Exists(from)) return;
        var to = Directory.CreateDirectory(Path.Combine(SyncAppSettings.UserRoot(AuthService.CurrentUserId!), "blobs")).FullName;
        foreach (var f in Directory.GetFiles(from)) File.Move(f, Path.Combine(to, Path.GetFileName(f)), true);
    }
}
