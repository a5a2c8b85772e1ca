using System;
using System.IO;

namespace PdmFileInfo.Sample;

/// <summary>
/// The program's reader for machines without PDM: one vault view named "MockVault" over the
/// current directory, every answer computed from the file system. As a PDM vault view keeps
/// checked-in files read-only, a read-only file is checked in and a writable one is checked out
/// by the current user.
/// </summary>
internal sealed class MockFileStatusReader : IFileStatusReader
{
    private const string MockVaultName = "MockVault";
    private readonly string root = Directory.GetCurrentDirectory();

    public VaultView[] ListViews()
    {
        return [new VaultView(MockVaultName, root)];
    }

    public VaultResolution ResolveVault(string filePath)
    {
        // The same rules as PdmFileStatusReader: relative paths are an error result, not thrown.
        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath))
        {
            ArgumentException error = new ArgumentException(
                "Supply a full path in this computer's local PDM vault view.");
            return new VaultResolution(filePath, "", "Unavailable", PdmErrorMessages.Describe(error));
        }

        string path = Path.GetFullPath(filePath);
        string relative = Path.GetRelativePath(root, path);
        bool outside = relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                       Path.IsPathRooted(relative);
        return outside
            ? new VaultResolution(path, "", "Outside local vault views", "")
            : new VaultResolution(path, MockVaultName, "Resolved", "");
    }

    public FileCheckoutStatus ReadFile(string filePath, int parentWindowHandle = 0)
    {
        VaultResolution location = ResolveVault(filePath);
        string name = Path.GetFileName(location.FilePath);
        if (location.Error.Length > 0)
        {
            return new FileCheckoutStatus(name, location.FilePath, "", null, "Unavailable", "", null, null,
                location.Error);
        }

        if (location.VaultName.Length == 0)
        {
            return new FileCheckoutStatus(name, location.FilePath, "", null, "Outside local vault views", "", null,
                null, "Use the file's path inside this computer's configured PDM vault view. " +
                      "No checkout status is inferred.");
        }

        if (!File.Exists(location.FilePath))
        {
            return new FileCheckoutStatus(name, location.FilePath, MockVaultName, null, "Not found in vault", "",
                null, null, "No such file in the vault view's folder.");
        }

        bool isCheckedOut = !new FileInfo(location.FilePath).IsReadOnly;
        return new FileCheckoutStatus(name, location.FilePath, MockVaultName, null,
            isCheckedOut ? "Checked out by me" : "Checked in",
            isCheckedOut ? Environment.UserName : "", null, isCheckedOut, "");
    }
}
