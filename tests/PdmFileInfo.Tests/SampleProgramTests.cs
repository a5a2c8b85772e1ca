/*
 * Each test starts the built sample as a separate dotnet process whose working directory is a
 * fresh temporary folder, so the mock reader's vault view covers that folder, then reads its
 * standard output. StatusOf takes the line after a "[path]" header, which holds that path's
 * status. Dispose removes the folder.
 */
using System.Diagnostics;

namespace PdmFileInfo.Tests;

/// <summary>
/// Runs the built sample as a user does, in a temporary folder that stands for the vault view.
/// </summary>
public sealed class SampleProgramTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("pdm-sample-").FullName;

    public void Dispose()
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            // A file left read-only to stand for a checked-in file could make the recursive delete
            // fail, so its attributes are reset first.
            File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(folder, true);
    }

    private string RunSample(params string[] args)
    {
        ProcessStartInfo start = new("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PdmFileInfo.Sample.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
        // while the test waits.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private static string StatusOf(string output, string path)
    {
        // Stripping \r lets the match work with either line ending; for "[x]" at index 3, the
        // status is lines[4].
        string[] lines = output.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        int index = Array.IndexOf(lines, "[" + path + "]");
        Assert.True(index >= 0, "no line for " + path + " in:\n" + output);
        return lines[index + 1];
    }

    [Fact]
    public void PrintsTheStatusOfEachPathAndTakesOptionsAsNoPath()
    {
        string checkedIn = Path.Combine(folder, "part.sldprt");
        string checkedOut = Path.Combine(folder, "assembly.sldasm");
        string missing = Path.Combine(folder, "missing.slddrw");
        // The test assembly's folder lies outside the temporary folder, so this path resolves
        // outside the vault view.
        string outside = Path.Combine(AppContext.BaseDirectory, "PdmFileInfo.Sample.dll");
        File.WriteAllText(checkedIn, "in");
        File.SetAttributes(checkedIn, FileAttributes.ReadOnly);
        File.WriteAllText(checkedOut, "out");

        // The relative path must come back as an Unavailable row carrying the code Describe
        // appends, and --verbose must be neither printed as a path nor bring up the vault listing.
        string output = RunSample(checkedIn, checkedOut, missing, outside, "relative.sldprt", "--verbose");

        Assert.StartsWith("Using MockFileStatusReader", output);
        Assert.Contains("CheckoutStatus = Checked in, CheckedOutBy = ,", StatusOf(output, checkedIn));
        Assert.Contains("CheckoutStatus = Checked out by me, CheckedOutBy = " + Environment.UserName + ",",
            StatusOf(output, checkedOut));
        Assert.Contains("CheckoutStatus = Not found in vault", StatusOf(output, missing));
        Assert.Contains("CheckoutStatus = Outside local vault views", StatusOf(output, outside));
        string relative = StatusOf(output, "relative.sldprt");
        Assert.Contains("CheckoutStatus = Unavailable", relative);
        Assert.Contains("Supply a full path in this computer's local PDM vault view. (0x80070057)", relative);
        Assert.DoesNotContain("[--verbose]", output);
        Assert.DoesNotContain("--- Vault Info ---", output);
    }

    [Fact]
    public void WithNoPathListsVaultAndFileProblemsAndUsage()
    {
        File.WriteAllText(Path.Combine(folder, "part.sldprt"), "in");

        string output = RunSample("--verbose");

        Assert.Contains("--- Vault Info ---\n0 result(s)", output.Replace("\r", ""));
        Assert.Contains("--- File Status ---\n0 result(s)", output.Replace("\r", ""));
        Assert.Contains("Pass file paths as arguments:", output);
    }
}
