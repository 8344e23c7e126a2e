using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>
/// A ResourceManager whose strings carry the application's replacement texts (see
/// <see cref="AppResourceManager"/>).
/// </summary>
public class CustomResourceManager : ResourceManager
{
    private const string ResourceManagerField = "resourceMan";

    public CustomResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
    {
    }

    public override string? GetString(string name) => GetString(name, null);

    public override string? GetString(string name, CultureInfo? culture) => AppResourceManager.ApplyReplacements(base.GetString(name, culture));

    /// <summary>
    /// Puts a CustomResourceManager into every strongly typed resource class of the assembly
    /// (the generated classes keep their manager in a static field <c>resourceMan</c> and create
    /// a plain one on first use), so their texts get the replacement texts too. Called by the
    /// module initializer of each resource assembly; a class whose field already holds a
    /// CustomResourceManager, or whose resources are not in the assembly, is left alone.
    /// </summary>
    public static void Install(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var manifestNames = new HashSet<string>(assembly.GetManifestResourceNames(), StringComparer.Ordinal);
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t != null).ToArray()!;
        }

        foreach (var type in types.Where(t => !t.ContainsGenericParameters))
        {
            var field = type.GetField(ResourceManagerField, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null || !field.FieldType.IsAssignableFrom(typeof(CustomResourceManager)))
            {
                continue;
            }

            var current = field.GetValue(null) as ResourceManager;
            if (current is CustomResourceManager)
            {
                continue;
            }

            // The generated class names its resources after itself; an existing manager knows
            // the name it was created with.
            string baseName = current?.BaseName ?? type.FullName!;
            if (!manifestNames.Contains(baseName + ".resources"))
            {
                continue;
            }
            field.SetValue(null, new CustomResourceManager(baseName, assembly));
        }
    }
}
