// Stand-in for the Windows registry: a library in namespace Microsoft.Win32 with just the registry types and
// members that SystemRegistry uses. Keys are folders and values a JSON file ("values.json") under
// $ELREVIA_REGISTRY (default ~/.registry): <root>/<hive>/<view>/<key path>. The Default view is the 64-bit one.
using System.Text.Json;

namespace Microsoft.Win32
{
    public enum RegistryHive { ClassesRoot, CurrentUser, LocalMachine, Users, PerformanceData, CurrentConfig }

    public enum RegistryView { Default, Registry64, Registry32 }

    public sealed class RegistryKey : IDisposable
    {
        private const string ValuesFile = "values.json";
        private readonly string _folder;
        private readonly bool _writable;

        private RegistryKey(string folder, string name, bool writable)
        {
            _folder = folder;
            Name = name;
            _writable = writable;
        }

        public string Name { get; }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            string root = Environment.GetEnvironmentVariable("ELREVIA_REGISTRY")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry");
            string viewName = view == RegistryView.Registry32 ? "Registry32" : "Registry64";
            string hiveName = "HKEY_" + hKey switch
            {
                RegistryHive.ClassesRoot => "CLASSES_ROOT",
                RegistryHive.CurrentUser => "CURRENT_USER",
                RegistryHive.LocalMachine => "LOCAL_MACHINE",
                RegistryHive.Users => "USERS",
                RegistryHive.PerformanceData => "PERFORMANCE_DATA",
                _ => "CURRENT_CONFIG",
            };
            return new RegistryKey(Path.Combine(root, hiveName, viewName), hiveName, true);
        }

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string[] parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string folder = Path.Combine([_folder, .. parts]);
            return Directory.Exists(folder) ? new RegistryKey(folder, Name + "\\" + string.Join('\\', parts), writable) : null;
        }

        /// <summary>
        /// A hive or view folder that does not exist makes this throw DirectoryNotFoundException in
        /// this stub, whereas a real base key always exists.
        /// </summary>
        public string[] GetSubKeyNames() => Directory.GetDirectories(_folder).Select(Path.GetFileName).ToArray();

        public string[] GetValueNames() => ReadValues().Keys.ToArray();

        /// <summary>
        /// Only numbers read as int and strings are returned here; other JSON kinds make GetString
        /// throw, unlike Windows, which returns long, string[] or byte[] for QWORD, multi-string
        /// and binary values.
        /// </summary>
        public object GetValue(string name) =>
            ReadValues().TryGetValue(name, out JsonElement value)
                ? value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString()
                : null;

        public void SetValue(string name, object value)
        {
            Dictionary<string, JsonElement> values = WritableValues();
            values[name] = JsonSerializer.SerializeToElement(value);
            File.WriteAllText(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values));
        }

        public void DeleteValue(string name)
        {
            Dictionary<string, JsonElement> values = WritableValues();
            if (!values.Remove(name))
            {
                throw new ArgumentException($"No value named {name}.", nameof(name));
            }
            File.WriteAllText(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values));
        }

        public void Dispose()
        {
        }

        private Dictionary<string, JsonElement> WritableValues()
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException($"Cannot write to the registry key {Name}.");
            }
            return ReadValues();
        }

        private Dictionary<string, JsonElement> ReadValues()
        {
            string file = Path.Combine(_folder, ValuesFile);
            return new Dictionary<string, JsonElement>(File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))
                : [], StringComparer.OrdinalIgnoreCase);
        }
    }
}
