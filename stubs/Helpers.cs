// Stand-in of the host's helpers (Elvavex.Helpers). Not the real host; only what the Discounts
// module calls, plus PersistableHelper.Store that the host uses to keep a site's configs.
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Elvavex.Contents;

namespace Elvavex.Helpers;

public static class StringHelper
{
	public static string? AddWithSeparator(this string? text, string? value, string separator)
		=> string.IsNullOrEmpty(text) ? value : text + separator + value;
}

public static class EnumHelper
{
	public static string GetEnumDescription(this Enum value)
		=> value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
}

public static class LogHelper
{
	public static void LogException<T>(Exception ex, string message)
		=> Console.Error.WriteLine($"[{typeof(T).Name}] {message}{Environment.NewLine}{ex}");
}

public static class ReflectionHelper
{
	/// <summary>A shallow copy.</summary>
	public static T Clone<T>(T source) where T : class
		=> (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(source, null)!;
}

/// <summary>A config stored per site and UUID.</summary>
public interface IPersistable
{
	string? SiteName { get; }
	string? UUID { get; }
}

public static class PersistableHelper
{
	static string pathOf(IPersistable config)
		=> Path.Combine(RepositoryDbContext.DataFolder, "configs", config.SiteName ?? "", config.GetType().Name, config.UUID + ".json");

	/// <summary>The stored config with the same UUID in the same site, or null; with create, a missing one is stored.</summary>
	public static T? AsActual<T>(T config, bool create) where T : class, IPersistable
	{
		var path = pathOf(config);
		if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
		return create ? Store(config) : null;
	}

	public static T Store<T>(T config) where T : class, IPersistable
	{
		var path = pathOf(config);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, JsonSerializer.Serialize(config));
		return config;
	}
}
