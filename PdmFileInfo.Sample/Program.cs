/*
 * Console entry point that chooses a status reader by platform and prints the checkout status of
 * each path given on the command line. Arguments starting with "--" are kept out of the path list.
 * With no paths, it prints vault and file-status listings and a usage hint instead.
 */
using System;
using System.Linq;

namespace PdmFileInfo.Sample;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Windows gets the PDM reader and other platforms get the mock, so the sample runs
        // anywhere.
        IFileStatusReader reader = OperatingSystem.IsWindows() ? new PdmFileStatusReader() : new MockFileStatusReader();
        string[] options = args.Where(arg => arg.StartsWith("--")).ToArray();
        // Except also drops repeated arguments, so a path passed twice is read and printed once.
        string[] paths = args.Except(options).ToArray();
        Console.WriteLine("Using " + reader.GetType().Name);
        Console.WriteLine("");
        // Statuses are collected in path order, so index i below pairs each path with its own
        // result.
        FileCheckoutStatus[] statuses = paths.Select(path => reader.ReadFile(path, 0)).ToArray();
        for (int i = 0; i < paths.Length; i++)
        {
            Console.WriteLine("[" + paths[i] + "]");
            Console.WriteLine("  " + statuses[i]);
            Console.WriteLine("");
        }
        if (paths.Length == 0)
        {
            RunVaultInfo(reader);
            RunFileStatus(reader);
            Console.WriteLine("Pass file paths as arguments:  dotnet run -- C:\\path\\to\\file.SLDPRT");
        }
    }

    private static void RunVaultInfo(IFileStatusReader reader)
    {
        Console.WriteLine("--- Vault Info ---");
        // Only vaults whose Error text is non-empty are kept, so the printed count covers just
        // those entries.
        VaultResolution[] vaults = reader.ReadVaultInfo().Where(vault => vault.Error.Length > 0).ToArray();
        foreach (VaultResolution vaultResolution in vaults)
        {
            Console.WriteLine(vaultResolution);
        }
        Console.WriteLine(vaults.Length.ToString() + " result(s)");
        Console.WriteLine("");
    }

    private static void RunFileStatus(IFileStatusReader reader)
    {
        Console.WriteLine("--- File Status ---");
        // The same non-empty Error filter as the vault listing applies here.
        FileCheckoutStatus[] results = reader.ReadCheckoutStatus().Where(result => result.Error.Length > 0).ToArray();
        foreach (FileCheckoutStatus fileCheckoutStatus in results)
        {
            Console.WriteLine(fileCheckoutStatus);
        }
        Console.WriteLine(results.Length.ToString() + " result(s)");
        Console.WriteLine("");
    }
}
