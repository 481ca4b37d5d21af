// STAND-IN for the Visual Studio setup configuration COM API (namespace "den" in these sources),
// which no machine here has. It has only the members VisualStudioConfiguration.Main calls. Each
// instance is read from a state.json file under the folder named by the environment variable
// SETUP_INSTANCES_DIR (fields installationPath, installationVersion, packages[].id); an instance
// whose file cannot be read throws COMException when it is read, as the COM API does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace den
{
    public interface ISetupPackageReference
    {
        string GetId();
    }

    public interface ISetupInstance2
    {
        string GetInstallationPath();
        string GetInstallationVersion();
        ISetupPackageReference[] GetPackages();
    }

    public interface IEnumSetupInstances
    {
        void Next(int celt, ISetupInstance2[] rgelt, out int pceltFetched);
    }

    public class SetupConfigurationClass
    {
        public IEnumSetupInstances EnumAllInstances()
        {
            string dir = Environment.GetEnvironmentVariable("SETUP_INSTANCES_DIR");
            string[] files = string.IsNullOrEmpty(dir) || !Directory.Exists(dir)
                ? Array.Empty<string>()
                : Directory.GetFiles(dir, "state.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            return new InstanceEnumerator(files);
        }

        private sealed class InstanceEnumerator : IEnumSetupInstances
        {
            private readonly string[] _files;
            private int _next;

            internal InstanceEnumerator(string[] files) => _files = files;

            public void Next(int celt, ISetupInstance2[] rgelt, out int pceltFetched)
            {
                pceltFetched = 0;
                while (pceltFetched < celt && _next < _files.Length)
                    rgelt[pceltFetched++] = new StateFileInstance(_files[_next++]);
            }
        }

        private sealed class PackageReference : ISetupPackageReference
        {
            private readonly string _id;
            internal PackageReference(string id) => _id = id;
            public string GetId() => _id;
        }

        private sealed class StateFileInstance : ISetupInstance2
        {
            private readonly string _file;
            internal StateFileInstance(string file) => _file = file;

            public string GetInstallationPath() => ReadString("installationPath");
            public string GetInstallationVersion() => ReadString("installationVersion");

            public ISetupPackageReference[] GetPackages() => Read(root =>
                root.TryGetProperty("packages", out var packages)
                    ? packages.EnumerateArray().Select(p => (ISetupPackageReference)new PackageReference(p.GetProperty("id").GetString())).ToArray()
                    : Array.Empty<ISetupPackageReference>());

            private string ReadString(string name) => Read(root => root.GetProperty(name).GetString());

            private T Read<T>(Func<JsonElement, T> select)
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(_file));
                    return select(doc.RootElement);
                }
                catch (Exception ex)
                {
                    throw new COMException("Instance state cannot be read: " + ex.Message);
                }
            }
        }
    }
}
