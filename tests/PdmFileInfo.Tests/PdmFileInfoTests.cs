/*
 * Tests reach the IFileStatusReader listing members through a stub reader over a temporary folder.
 * They check PdmErrorMessages.Describe for a code it has advice for and for one it lacks, and
 * check that the PdmFileStatusReader constructor rejects a non-STA thread. No test shares state
 * with another.
 */
using System.Runtime.InteropServices;

namespace PdmFileInfo.Tests;

public sealed class PdmFileInfoTests
{
    /// <summary>
    /// A reader with one view over a folder, to reach the interface's own listing members.
    /// </summary>
    private sealed class FolderReader(string folder) : IFileStatusReader
    {
        public VaultView[] ListViews() => [new VaultView("Vault", folder)];

        public VaultResolution ResolveVault(string filePath) => new(filePath, "Vault", "Resolved", "");

        public FileCheckoutStatus ReadFile(string filePath, int parentWindowHandle = 0) =>
            new(Path.GetFileName(filePath), filePath, "Vault", null, "Checked in", "", null, false, "");
    }

    [Fact]
    public void ReadsEachViewAndEachFileDirectlyInsideIt()
    {
        DirectoryInfo folder = Directory.CreateTempSubdirectory("pdm-view-");
        try
        {
            File.WriteAllText(Path.Combine(folder.FullName, "a.sldprt"), "");
            File.WriteAllText(Path.Combine(folder.FullName, "b.sldprt"), "");
            folder.CreateSubdirectory("sub");
            File.WriteAllText(Path.Combine(folder.FullName, "sub", "c.sldprt"), "");
            IFileStatusReader reader = new FolderReader(folder.FullName);

            Assert.Equal(folder.FullName, Assert.Single(reader.ReadVaultInfo()).FilePath);
            // c.sldprt sits one level down in sub, so only a.sldprt and b.sldprt are expected
            // back; Order makes the check independent of listing order.
            Assert.Equal(["a.sldprt", "b.sldprt"],
                reader.ReadCheckoutStatus().Select(status => status.FileName).Order());
        }
        finally
        {
            // The recursive delete removes sub and its file too, and it runs even when an assert
            // fails.
            folder.Delete(true);
        }
    }

    [Fact]
    public void DescribeGivesAdviceForKnownCodesAndTheMessageOtherwise()
    {
        string known = PdmErrorMessages.Describe(new COMException("Class not registered", unchecked((int)0x80040154)));
        string unknown = PdmErrorMessages.Describe(new COMException("Something else", unchecked((int)0x80004005)));

        Assert.Equal("The x64 PDM COM client is not registered. Use the company-approved PDM client installation. " +
                     "(0x80040154)", known);
        Assert.Equal("Something else (0x80004005)", unknown);
    }

    [Fact]
    public void ReaderRefusesAThreadThatIsNotSta()
    {
        // The test relies on its own thread not being STA, and the message must tell the user how
        // to change Main.
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => new PdmFileStatusReader());

        Assert.Contains("mark Main with [STAThread]", error.Message);
    }
}
