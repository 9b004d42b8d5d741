// Stand-in for the Windows registry on machines that have none (Linux, macOS).
// It defines the members of Microsoft.Win32's registry API that AppProfileSafe calls, and keeps
// every key and value, with its kind, in one XML file: the path in the environment variable
// APS_REGISTRY_FILE, or ".appprofilesafe-registry.xml" in the user's home folder.
// Directory.Build.targets compiles the non-GUI projects against it on non-Windows builds only;
// on Windows the real registry is used.
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Win32;

/// <summary>The five registry hives.</summary>
public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", writable: true);
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", writable: true);
    public static readonly RegistryKey ClassesRoot = new("HKEY_CLASSES_ROOT", writable: true);
    public static readonly RegistryKey Users = new("HKEY_USERS", writable: true);
    public static readonly RegistryKey CurrentConfig = new("HKEY_CURRENT_CONFIG", writable: true);
}

/// <summary>Registry value data types, with the Windows numbers.</summary>
public enum RegistryValueKind
{
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11,
}

/// <summary>Options for reading a value.</summary>
[Flags]
public enum RegistryValueOptions
{
    None = 0,
    DoNotExpandEnvironmentNames = 1,
}

/// <summary>
/// A key, addressed by its full path. Every call reads the store file and, when it changes
/// something, writes it back.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private static readonly object Sync = new();
    private readonly bool _writable;

    internal RegistryKey(string name, bool writable)
    {
        Name = name;
        _writable = writable;
    }

    /// <summary>Full path, starting with the hive name.</summary>
    public string Name { get; }

    /// <summary>Opens an existing subkey; null when it does not exist.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
        => Use(save: false, root => Find(root, name, create: false) is null ? null : Child(name, writable));

    /// <summary>Opens a subkey, creating it and any missing keys on its path.</summary>
    public RegistryKey CreateSubKey(string subkey, bool writable = true)
        => Use(save: true, root =>
        {
            Find(root, subkey, create: true);
            return Child(subkey, writable);
        });

    /// <summary>Deletes a subkey with everything below it.</summary>
    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        => Use(save: true, root =>
        {
            XElement? key = Find(root, subkey, create: false);
            if (key is null && throwOnMissingSubKey)
                throw new ArgumentException($"The subkey '{subkey}' does not exist.", nameof(subkey));
            key?.Remove();
            return true;
        });

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!_writable)
            throw new UnauthorizedAccessException($"Cannot write to the registry key '{Name}'.");

        var element = new XElement("Value",
            new XAttribute("Name", name ?? string.Empty),
            new XAttribute("Kind", valueKind));
        switch (valueKind)
        {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
                element.Add(new XAttribute("Data", value.ToString() ?? string.Empty));
                break;
            case RegistryValueKind.MultiString:
                element.Add(((value as string[]) ?? throw new ArgumentException("A multi-string value needs a string array."))
                    .Select(s => new XElement("Item", new XAttribute("Data", s))));
                break;
            case RegistryValueKind.DWord:
                element.Add(new XAttribute("Data", Convert.ToInt32(value, CultureInfo.InvariantCulture)));
                break;
            case RegistryValueKind.QWord:
                element.Add(new XAttribute("Data", Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                break;
            default:
                element.Add(new XAttribute("Data", Convert.ToBase64String(
                    (value as byte[]) ?? throw new ArgumentException("A binary value needs a byte array."))));
                break;
        }

        Use(save: true, root =>
        {
            XElement key = Find(root, null, create: true)!;
            FindValue(key, name)?.Remove();
            key.Add(element);
            return true;
        });
    }

    /// <summary>The value's data (string, string[], int, long or byte[]), or the default.</summary>
    public object? GetValue(string? name, object? defaultValue = null, RegistryValueOptions options = RegistryValueOptions.None)
        => Use(save: false, root =>
        {
            XElement? value = FindValue(Find(root, null, create: false), name);
            if (value is null)
                return defaultValue;

            string data = (string?)value.Attribute("Data") ?? string.Empty;
            return KindOf(value) switch
            {
                RegistryValueKind.String => data,
                RegistryValueKind.ExpandString => options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames)
                    ? data
                    : Environment.ExpandEnvironmentVariables(data),
                RegistryValueKind.MultiString => value.Elements("Item").Select(i => (string?)i.Attribute("Data") ?? string.Empty).ToArray(),
                RegistryValueKind.DWord => int.Parse(data, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => long.Parse(data, CultureInfo.InvariantCulture),
                _ => (object)Convert.FromBase64String(data),
            };
        });

    /// <summary>The value's kind; throws IOException when the value does not exist.</summary>
    public RegistryValueKind GetValueKind(string? name)
        => Use(save: false, root =>
        {
            XElement? value = FindValue(Find(root, null, create: false), name)
                ?? throw new IOException($"The value '{name}' does not exist in '{Name}'.");
            return KindOf(value);
        });

    public string[] GetValueNames()
        => Use(save: false, root => (Find(root, null, create: false)?.Elements("Value") ?? [])
            .Select(v => (string?)v.Attribute("Name") ?? string.Empty).ToArray());

    public string[] GetSubKeyNames()
        => Use(save: false, root => (Find(root, null, create: false)?.Elements("Key") ?? [])
            .Select(k => (string?)k.Attribute("Name") ?? string.Empty).ToArray());

    public void Dispose()
    {
    }

    private RegistryKey Child(string subPath, bool writable)
        => new(string.Join('\\', Segments(Name).Concat(Segments(subPath))), writable);

    private static string[] Segments(string? path)
        => (path ?? string.Empty).Split('\\', StringSplitOptions.RemoveEmptyEntries);

    private static RegistryValueKind KindOf(XElement value)
        => Enum.TryParse((string?)value.Attribute("Kind"), out RegistryValueKind kind) ? kind : RegistryValueKind.Unknown;

    private static XElement? FindValue(XElement? key, string? name)
        => key?.Elements("Value").FirstOrDefault(v =>
            string.Equals((string?)v.Attribute("Name"), name ?? string.Empty, StringComparison.OrdinalIgnoreCase));

    /// <summary>The element of this key, or of a subkey below it; names compare case-insensitively.</summary>
    private XElement? Find(XElement root, string? subPath, bool create)
    {
        XElement current = root;
        foreach (string part in Segments(Name).Concat(Segments(subPath)))
        {
            XElement? next = current.Elements("Key").FirstOrDefault(k =>
                string.Equals((string?)k.Attribute("Name"), part, StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                if (!create)
                    return null;
                next = new XElement("Key", new XAttribute("Name", part));
                current.Add(next);
            }
            current = next;
        }
        return current;
    }

    private static T Use<T>(bool save, Func<XElement, T> action)
    {
        lock (Sync)
        {
            string? configured = Environment.GetEnvironmentVariable("APS_REGISTRY_FILE");
            string path = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".appprofilesafe-registry.xml")
                : configured;

            XElement root = File.Exists(path) ? XElement.Load(path) : new XElement("Registry");
            T result = action(root);
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                string temp = path + ".tmp";
                // Carriage returns in values are kept as character references, so they survive a reload.
                using (var writer = System.Xml.XmlWriter.Create(temp, new() { Indent = true, NewLineHandling = System.Xml.NewLineHandling.Entitize }))
                    root.Save(writer);
                File.Move(temp, path, overwrite: true);
            }
            return result;
        }
    }
}
