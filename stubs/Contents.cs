// Stand-in of the host's content layer (Elvavex.Contents): content base class, SQLite repositories
// and pending files. Not the real host; only what the Discounts module calls.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using Elvavex.Shop.Models;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents;

public abstract class ContentBase
{
	protected ContentBase(string contentType) => ContentType = contentType;

	public string ContentType { get; }
	[Key] public string UUID { get; set; } = Guid.NewGuid().ToString();
	public string? ParentUUID { get; set; }
	public string? Repository { get; set; }
	/// <summary>True for an item made for the create form and not yet stored.</summary>
	[NotMapped] public bool IsDummy { get; set; }
	public virtual int Priority => 0;
	public virtual bool IsComplexView => false;
	public virtual string? UrlPath => null;

	internal readonly List<(PropertyInfo Property, Func<Task<Stream>> Data, string FileName)> PendingFiles = [];
}

public static class ContentExtensions
{
	/// <summary>Keeps the file pending on the content; RepositoryDbContext.Save stores it.</summary>
	public static void SetFile<T>(this T content, Expression<Func<T, string?>> property, Func<Task<Stream>> data, string fileName)
		where T : ContentBase
		=> content.PendingFiles.Add(((PropertyInfo)((MemberExpression)property.Body).Member, data, fileName));
}

public class RepositoryDbContext(string repository) : DbContext
{
	/// <summary>The one data folder: ELVAVEX_DATA, or App_Data under the working folder.</summary>
	public static string DataFolder => Environment.GetEnvironmentVariable("ELVAVEX_DATA") ?? Path.GetFullPath("App_Data");

	internal static readonly HashSet<Type> ContentTypes = [typeof(Order), typeof(OrderItem)];

	public string Repository { get; } = repository;

	public static RepositoryDbContext Create(string repository) => new(repository);

	protected override void OnConfiguring(DbContextOptionsBuilder options)
	{
		Directory.CreateDirectory(DataFolder);
		options.UseSqlite($"Data Source={Path.Combine(DataFolder, Repository + ".db")}");
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		foreach (var type in ContentTypes)
			modelBuilder.Entity(type);
	}

	/// <summary>
	/// Writes the content's pending files into the data folder (the property gets the stored path,
	/// relative to the data folder), adds a new content or updates a stored one, and saves when asked.
	/// </summary>
	public void Save<T>(T content, bool saveChanges, object? state) where T : ContentBase
	{
		foreach (var (property, data, fileName) in content.PendingFiles)
		{
			var path = Path.Combine("files", content.UUID, fileName);
			Directory.CreateDirectory(Path.Combine(DataFolder, "files", content.UUID));
			using var source = data().GetAwaiter().GetResult();
			if (source.CanSeek) source.Position = 0;
			using (var file = File.Create(Path.Combine(DataFolder, path)))
				source.CopyTo(file);
			property.SetValue(content, path);
		}
		content.PendingFiles.Clear();

		if (Entry(content).State == EntityState.Detached)
		{
			if (Set<T>().AsNoTracking().Any(it => it.UUID == content.UUID)) Update(content);
			else Add(content);
		}
		if (saveChanges) SaveChanges();
	}
}

public class UUIDGenerator
{
	public string GetBase32UniqueId(int length)
		=> RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz234567", length);
}
