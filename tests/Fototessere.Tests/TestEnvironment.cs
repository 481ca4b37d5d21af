using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fototessere.Tests;

internal static class TestEnvironment
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "fototessere-tests-" + Guid.NewGuid().ToString("N"));

    // Runs before any test touches StoragePaths: the local application data folder becomes a
    // temporary folder, and every HTTP request goes to a closed port on this machine, so the crash
    // server counts as unreachable and nothing leaves the machine.
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("NO_PROXY", null);
    }

    internal static string NewFolder()
    {
        string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
