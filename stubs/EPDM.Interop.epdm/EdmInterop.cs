// Stand-in for the PDM client's COM interop assembly EPDM.Interop.epdm, which no registry serves
// and which needs the PDM client installed. It declares only what PdmFileStatusReader calls. Its
// vault is plain: it has no vault views, places no path in any vault, and its login never completes.
namespace EPDM.Interop.epdm;

public enum EdmUtility
{
    EdmUtil_UserMgr,
}

public struct EdmViewInfo
{
    public string mbsVaultName;
    public string mbsPath;
}

public interface IEdmUser5
{
    int ID { get; }
    string Name { get; }
}

public interface IEdmUserMgr5
{
    IEdmUser5 GetLoggedInUser();
}

public interface IEdmFolder5
{
}

public interface IEdmFile5
{
    string Name { get; }
    int ID { get; }
    bool IsLocked { get; }
    int LockedByUserID { get; }
    IEdmUser5? LockedByUser { get; }
    void Refresh();
}

public interface IEdmVault5
{
    bool IsLoggedIn { get; }
    string? GetVaultNameFromPath(string path);
    IEdmFile5? GetFileFromPath(string path, out IEdmFolder5? folder);
    void LoginAuto(string vaultName, int parentWindowHandle);
}

public interface IEdmVault8 : IEdmVault5
{
    void GetVaultViews(out EdmViewInfo[]? views, bool loggedInOnly);
    object CreateUtility(EdmUtility utility);
}

public class EdmVault5 : IEdmVault8
{
    public bool IsLoggedIn => false;

    public string? GetVaultNameFromPath(string path) => null;

    public IEdmFile5? GetFileFromPath(string path, out IEdmFolder5? folder)
    {
        folder = null;
        return null;
    }

    public void LoginAuto(string vaultName, int parentWindowHandle)
    {
    }

    public void GetVaultViews(out EdmViewInfo[]? views, bool loggedInOnly)
    {
        views = [];
    }

    public object CreateUtility(EdmUtility utility) =>
        throw new InvalidOperationException("No PDM vault is logged in.");
}
