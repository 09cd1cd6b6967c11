namespace Torveto.PersonalInfo;

public static class BlobMigration
{
    /// <summary>Moves the device's blobs onto the signed-in account.</summary>
    public static void MigrateDeviceUserBlobs() => throw new NotImplementedException("issue 7");
}
