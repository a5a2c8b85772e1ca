/*
 * Reports the check-out state of files in local PDM vault views through the EPDM COM interop. One
 * instance belongs to the STA thread that built it, and every public method checks that thread
 * first. ReadFile resolves a path to a vault name with one shared vault object that this class
 * never logs in. It then reuses or creates a logged-in session for that vault and compares the
 * file's lock holder with the session user. ResolveVault and ReadFile return failures as records
 * carrying a message instead of throwing, except when the reader is used on the wrong thread.
 */
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace PdmFileInfo;

/// <summary>
/// The two default members are built only on the three abstract ones. ReadCheckoutStatus lists the
/// views again on each call, and exceptions from Directory.GetFiles, such as a missing view folder,
/// propagate to the caller.
/// </summary>
public interface IFileStatusReader
{
    VaultView[] ListViews();
    VaultResolution ResolveVault(string filePath);
    /// <summary>
    /// parentWindowHandle is passed to the vault login only when a new session has to be created.
    /// </summary>
    FileCheckoutStatus ReadFile(string filePath, int parentWindowHandle = 0);

    /// <summary>
    /// Resolves the local folder of each vault view.
    /// </summary>
    VaultResolution[] ReadVaultInfo() =>
        ListViews().Select(view => ResolveVault(view.LocalPath)).ToArray();

    /// <summary>
    /// Reads the status of each file directly inside each vault view's folder.
    /// </summary>
    FileCheckoutStatus[] ReadCheckoutStatus() =>
        ListViews()
            .SelectMany(view => Directory.GetFiles(view.LocalPath))
            .Select(path => ReadFile(path))
            .ToArray();
}

public sealed class PdmFileStatusReader : IFileStatusReader
{
    /// <summary>
    /// The managed ID of the constructing thread, which EnsureOwnerThread compares against before
    /// any COM call.
    /// </summary>
    private readonly int ownerThreadId;
    /// <summary>
    /// Used only to list views and map paths to vault names.
    /// </summary>
    private readonly IEdmVault5 resolver;
    /// <summary>
    /// Keyed case-insensitively, so "Vault" and "VAULT" share one session. ReadFile removes a
    /// vault's entry after any failure in its lookup.
    /// </summary>
    private readonly Dictionary<string, (IEdmVault5 Vault, int UserId)> sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public PdmFileStatusReader()
    {
        // The check runs before EdmVault5 is created, so a wrong thread fails without making a COM
        // object.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException(
                "Create and use PdmFileStatusReader on an STA thread. " +
                "For a console app, mark Main with [STAThread].");
        }

        ownerThreadId = Environment.CurrentManagedThreadId;
        resolver = new EdmVault5();
    }

    public VaultView[] ListViews()
    {
        EnsureOwnerThread();
        ((IEdmVault8)resolver).GetVaultViews(out var views, false);

        // A null array from GetVaultViews becomes an empty result.
        return (views ?? [])
            .Select(view => new VaultView(view.mbsVaultName, view.mbsPath))
            .ToArray();
    }

    public VaultResolution ResolveVault(string filePath)
    {
        EnsureOwnerThread();
        // Copied so that the catch blocks report the normalized path if GetFullPath has already
        // run, and the raw input otherwise.
        var path = filePath;
        try
        {
            // IsPathFullyQualified rejects relative and drive-relative paths such as "C:file.txt".
            // The ArgumentException is caught below and returned as "Unavailable".
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                throw new ArgumentException(
                    "Supply a full path in this computer's local PDM vault view.");
            }

            // Collapses "." and ".." segments before the vault lookup.
            path = Path.GetFullPath(path);
            var vaultName = resolver.GetVaultNameFromPath(path);

            return string.IsNullOrWhiteSpace(vaultName)
                ? new VaultResolution(path, "", "Outside local vault views", "")
                : new VaultResolution(path, vaultName, "Resolved", "");
        }
        catch (COMException error) when (error.HResult == unchecked((int)0x8004022B))
        {
            // This one HRESULT gets the same result as a blank vault name, with no error text.
            return new VaultResolution(path, "", "Outside local vault views", "");
        }
        catch (Exception error)
        {
            // A non-empty Error is the failure signal that ReadFile checks first.
            return new VaultResolution(path, "", "Unavailable", PdmErrorMessages.Describe(error));
        }
    }

    public FileCheckoutStatus ReadFile(string filePath, int parentWindowHandle = 0)
    {
        EnsureOwnerThread();

        var location = ResolveVault(filePath);
        var safeName = SafeName(location.FilePath);
        // Error is tested before VaultName because failed resolutions also carry an empty vault
        // name.
        if (location.Error.Length > 0)
        {
            return new FileCheckoutStatus(
                safeName,
                location.FilePath,
                location.VaultName,
                null,
                "Unavailable",
                "",
                null,
                null,
                location.Error);
        }

        if (location.VaultName.Length == 0)
        {
            return new FileCheckoutStatus(
                safeName,
                location.FilePath,
                "",
                null,
                "Outside local vault views",
                "",
                null,
                null,
                "Use the file's path inside this computer's configured PDM vault view. " +
                "No checkout status is inferred.");
        }

        try
        {
            // May log in, which can throw. The catch below handles that case.
            var session = GetSession(location.VaultName, parentWindowHandle);
            var file = session.Vault.GetFileFromPath(location.FilePath, out _);
            if (file is null)
            {
                return new FileCheckoutStatus(
                    safeName,
                    location.FilePath,
                    location.VaultName,
                    null,
                    "Not found in vault",
                    "",
                    null,
                    null,
                    "PDM did not return a managed file. It may not be added to the vault " +
                    "or accessible to this user.");
            }

            file.Refresh();
            var isLocked = file.IsLocked;
            // Example: with session user 5, a file locked by user 5 gives "Checked out by me", and
            // a lock by user 7 gives "Checked out by another user". An unlocked file gives
            // "Checked in", a null user ID and an empty name.
            int? lockedByUserId = isLocked ? file.LockedByUserID : null;
            var lockedBy = isLocked ? file.LockedByUser?.Name ?? "Unknown" : "";
            var status = !isLocked
                ? "Checked in"
                : lockedByUserId == session.UserId
                    ? "Checked out by me"
                    : "Checked out by another user";

            return new FileCheckoutStatus(
                file.Name,
                location.FilePath,
                location.VaultName,
                file.ID,
                status,
                lockedBy,
                lockedByUserId,
                isLocked,
                "");
        }
        catch (Exception error)
        {
            // Dropping the cached session makes the next read for this vault log in again instead
            // of reusing the same session.
            sessions.Remove(location.VaultName);
            return new FileCheckoutStatus(
                safeName,
                location.FilePath,
                location.VaultName,
                null,
                "Unavailable",
                "",
                null,
                null,
                PdmErrorMessages.Describe(error));
        }
    }

    /// <summary>
    /// A cached session is reused only while it still reports IsLoggedIn, and its user ID is read
    /// again each time. Otherwise a new vault logs in and replaces the entry. It throws if login
    /// does not complete.
    /// </summary>
    private (IEdmVault5 Vault, int UserId) GetSession(string vaultName, int parentWindowHandle)
    {
        if (sessions.TryGetValue(vaultName, out var existing) && existing.Vault.IsLoggedIn)
        {
            var userManager = (IEdmUserMgr5)((IEdmVault8)existing.Vault).CreateUtility(EdmUtility.EdmUtil_UserMgr);
            return (existing.Vault, userManager.GetLoggedInUser().ID);
        }

        IEdmVault5 vault = new EdmVault5();
        vault.LoginAuto(vaultName, parentWindowHandle);
        if (!vault.IsLoggedIn)
        {
            throw new InvalidOperationException(
                "PDM login was not completed. Use your normal authorized PDM account.");
        }

        var loggedInUserManager = (IEdmUserMgr5)((IEdmVault8)vault).CreateUtility(EdmUtility.EdmUtil_UserMgr);
        (IEdmVault5 Vault, int UserId) session = (vault, loggedInUserManager.GetLoggedInUser().ID);
        sessions[vaultName] = session;
        return session;
    }

    /// <summary>
    /// It also rechecks the apartment, because matching the thread ID alone does not prove the
    /// thread is STA.
    /// </summary>
    private void EnsureOwnerThread()
    {
        if (Environment.CurrentManagedThreadId != ownerThreadId ||
            Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException(
                "Use this reader only on the STA thread that created it. " +
                "Do not pass it to Task.Run.");
        }
    }

    /// <summary>
    /// If GetFileName throws ArgumentException, the whole input is used as the name.
    /// </summary>
    private static string SafeName(string filePath)
    {
        try
        {
            return Path.GetFileName(filePath);
        }
        catch (ArgumentException)
        {
            return filePath;
        }
    }
}
