using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Finds the installed modules: a product names the ones it carries, and each folder
/// under <c>modules/</c> holds a <c>module.json</c> naming its assembly, whose module type must
/// report the folder's <see cref="IZensarenModule.Id"/>.</summary>
public static class ModuleLoader
{
    /// <summary>Loading modules' assemblies out of their folders needs reflection, which a
    /// trimmed host cannot offer.</summary>
    private const string Untrimmed = "Modules are loaded from their folder by reflection, which only an untrimmed host (the desktop's) can do.";

    /// <summary>
    /// The product manifest lists the module ids it carries; a null deserialization is refused
    /// rather than treated as an empty product.
    /// </summary>
    public static ProductManifest ReadProduct(string path) =>
        JsonSerializer.Deserialize(File.ReadAllText(path), PlatformJson.Default.ProductManifest)
        ?? throw new InvalidOperationException($"Bad product manifest {path}.");

    /// <summary>One module's manifest, read from its folder.</summary>
    public static ModuleManifest ReadModule(string modulesDir, string id)
    {
        // The folder name is the module id, so a product naming a module that has no folder fails
        // here with the path it looked for.
        var path = Path.Combine(modulesDir, id, "module.json");
        if (!File.Exists(path))
            throw new InvalidOperationException($"Module „{id}” is in the product but not installed ({path}).");
        return JsonSerializer.Deserialize(File.ReadAllText(path), PlatformJson.Default.ModuleManifest)
               ?? throw new InvalidOperationException($"Bad module manifest {path}.");
    }

    /// <summary>Loads the product's installed modules, checking that each one's requirements
    /// are present and that its assembly is the module its folder names.</summary>
    [RequiresUnreferencedCode(Untrimmed)]
    public static List<IZensarenModule> Load(string modulesDir, IEnumerable<string> moduleIds)
    {
        // The resolvers must be in place before the first module assembly loads, since its
        // dependencies are resolved through them.
        Hook();
        // "core" is never a module folder; ids whose folder is absent are dropped silently here,
        // unlike in ReadModule.
        var present = moduleIds.Where(id => id != "core" && Directory.Exists(Path.Combine(modulesDir, id))).ToList();
        var manifests = present.Select(id => ReadModule(modulesDir, id)).ToList();
        // Requirements are checked against every present module before any assembly loads, so a
        // missing requirement loads nothing.
        foreach (var m in manifests)
            foreach (var need in m.Requires ?? [])
                if (need != "core" && !present.Contains(need))
                    throw new InvalidOperationException($"Module „{m.Id}” needs „{need}”, which the product does not have.");
        var modules = new List<IZensarenModule>();
        foreach (var m in manifests)
        {
            var folder = Path.Combine(modulesDir, m.Id);
            // The folder is added before its assembly loads, because resolving that assembly's own
            // dependencies already needs it.
            lock (SearchDirs) SearchDirs.Add(folder);
            var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(
                Path.GetFullPath(Path.Combine(folder, m.Assembly)));
            // Only the first concrete type with a parameterless constructor is taken; any further
            // module types in the assembly are ignored.
            var impl = asm.GetTypes().FirstOrDefault(t => typeof(IZensarenModule).IsAssignableFrom(t)
                && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                ?? throw new InvalidOperationException($"{m.Assembly} has no IZensarenModule.");
            var module = (IZensarenModule)Activator.CreateInstance(impl)!;
            // A mismatched id is refused so that a folder cannot pass off another module's
            // assembly under its name.
            if (module.Id != m.Id)
                throw new InvalidOperationException($"{m.Assembly} says it is „{module.Id}”, the folder says „{m.Id}”.");
            modules.Add(module);
        }
        return modules;
    }

    /// <summary>The CLR probes only its own folders, so a module's native libraries and the
    /// managed assemblies it depends on are looked up in the module folders listed here.</summary>
    private static readonly List<string> SearchDirs = [];
    private static bool _hooked;

    [RequiresUnreferencedCode(Untrimmed)]
    private static void Hook()
    {
        if (_hooked) return;
        // Set before the handlers are added, so repeated Load calls never attach them twice.
        _hooked = true;
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
        {
            // Folders are searched in load order, so the first module carrying a library of that
            // name wins.
            lock (SearchDirs)
                foreach (var d in SearchDirs)
                    foreach (var file in NativeCandidates(d, name))
                        if (File.Exists(file)) return NativeLibrary.Load(Path.GetFullPath(file));
            // Zero hands the lookup back to the runtime's own probing.
            return IntPtr.Zero;
        };
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            lock (SearchDirs)
                foreach (var d in SearchDirs)
                {
                    var dll = Path.Combine(d, name.Name + ".dll");
                    if (File.Exists(dll)) return ctx.LoadFromAssemblyPath(Path.GetFullPath(dll));
                }
            return null;
        };
    }

    public static IEnumerable<string> NativeCandidates(string dir, string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".dll"
            : OperatingSystem.IsMacOS() ? "lib" + name + ".dylib" : "lib" + name + ".so";
        // A name that already carries a platform extension is used as it stands, e.g. "foo.so.1"
        // rather than "libfoo.so.1.so".
        if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dylib", StringComparison.Ordinal) ||
            name.Contains(".so", StringComparison.Ordinal))
            file = name;
        var rid = RuntimeInformation.RuntimeIdentifier;
        // The runtime-specific native folder is tried before the module folder itself.
        yield return Path.Combine(dir, "runtimes", rid, "native", file);
        yield return Path.Combine(dir, file);
    }

    public sealed record ModuleManifest(string Id, string Name, string Assembly, string[]? Requires = null);
}
