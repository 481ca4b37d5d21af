using System;
using System.IO;
using Xunit;

namespace Fototessere.Tests;

public class VisualStudioConfigurationTests
{
    private static string PrintJson(string instancesDir)
    {
        Environment.SetEnvironmentVariable("SETUP_INSTANCES_DIR", instancesDir);
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { VisualStudioConfiguration.Main.PrintJson(); }
        finally { Console.SetOut(previous); Environment.SetEnvironmentVariable("SETUP_INSTANCES_DIR", null); }
        return output.ToString().Trim();
    }

    private static void WriteInstance(string root, string id, string stateJson)
    {
        Directory.CreateDirectory(Path.Combine(root, id));
        File.WriteAllText(Path.Combine(root, id, "state.json"), stateJson);
    }

    [Fact]
    public void PrintJson_ListsReadableInstancesWithEscapedStringsAndPackages()
    {
        string root = TestEnvironment.NewFolder();
        WriteInstance(root, "a1", """{"installationPath":"C:\\VS \"Pro\"","installationVersion":"17.9.1","packages":[{"id":"Microsoft.VisualStudio.Workload.ManagedDesktop"},{"id":"Component.Git"}]}""");
        WriteInstance(root, "b2", """{"installationPath":"D:/BuildTools","installationVersion":"16.11.5","packages":[]}""");
        WriteInstance(root, "c3", "not json");

        Assert.Equal(
            """[{"installationPath":"C:\\VS \"Pro\"","installationVersion":"17.9.1","packages":["Microsoft.VisualStudio.Workload.ManagedDesktop","Component.Git"]},{"installationPath":"D:/BuildTools","installationVersion":"16.11.5","packages":[]}]""",
            PrintJson(root));
    }

    [Fact]
    public void PrintJson_WithNoInstancePrintsAnEmptyArray()
    {
        Assert.Equal("[]", PrintJson(TestEnvironment.NewFolder()));
    }
}
