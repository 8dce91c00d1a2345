/*
 * Builds prompt text from a template and a set of variables. The template comes from an active
 * override file if present, otherwise from the E_side_tasks template file, otherwise from the
 * caller's built-in string. Placeholders in the form {Name} are replaced by ordinal match, and any
 * doubled braces are then collapsed. Every file read swallows its errors and returns null, so
 * formatting falls through to the next source and ends at the built-in text.
 */
namespace Sydario.Memory.Integration;

/// <summary>
/// Memory 程序集的 prompt 模板读取器（独立实现：该程序集不依赖 PromptPack 包）。
/// 从 prompt-pack 目录读取模板，修改文件后即可生效。
/// </summary>
internal static class PromptPackLocalReader
{
    public static string Format(string keyWithoutExtension, IReadOnlyDictionary<string, string> variables, string factoryFallback)
    {
        // 活跃覆盖优先，其次读取 E_side_tasks/<key>.md，最后使用内置模板。
        var relative = "E_side_tasks/" + keyWithoutExtension + ".md";
        // The first source that yields non-blank text wins.
        var template =
            TryReadActiveOverride(relative)
            ?? TryRead("E_side_tasks/" + keyWithoutExtension + ".md")
            ?? factoryFallback;
        var result = template;
        foreach (var (key, value) in variables)
            result = result.Replace("{" + key + "}", value ?? string.Empty, StringComparison.Ordinal);
        // Collapsing runs after substitution, so "{{" inside a substituted value also becomes "{".
        return result.Replace("{{", "{", StringComparison.Ordinal).Replace("}}", "}", StringComparison.Ordinal);
    }

    private static string? TryReadActiveOverride(string relative)
    {
        try
        {
            var root = ResolvePackRoot();
            // Example: "E_side_tasks/memory_compress.md" becomes
            // "E_side_tasks__memory_compress.md", and the file read is
            // <root>/overrides/E_side_tasks__memory_compress.md/active.md.
            var translated = relative.Replace('\\', '/').TrimStart('/').Replace("/", "__");
            var path = Path.Combine(root, "overrides", translated, "active.md");
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            // Whitespace-only files count as missing, and content is trimmed. Any I/O or path
            // exception is caught and returns null.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch { return null; }
    }

    private static string? TryRead(string relative)
    {
        try
        {
            var path = Path.Combine(ResolvePackRoot(), relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            // Same blank-file and error handling as the override read, using the platform
            // separator.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch { return null; }
    }

    private static string ResolvePackRoot()
    {
        // With SYDARIO_CONFIG_DIR set, templates are read from its prompt-pack folder. Otherwise
        // they are read from config/prompt-pack under the application base directory.
        var prod = Environment.GetEnvironmentVariable("SYDARIO_CONFIG_DIR");
        if (string.IsNullOrWhiteSpace(prod))
            return Path.Combine(AppContext.BaseDirectory, "config", "prompt-pack");
        return Path.Combine(prod, "prompt-pack");
    }
}
