// Stand-in of the host's start-up and schema services (Elvavex.Services). Not the real host; only
// what the Discounts module calls, plus the registrations the host's start-up makes.
using System.Reflection;
using Elvavex.Contents;
using Elvavex.Shop.Models;
using Elvavex.Shop.Services;
using Elvavex.Web;
using Elvavex.Web.EventBus;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Elvavex.Services;

public class SchemaResourceOptions
{
	internal readonly List<(Assembly Assembly, string Prefix, int Priority)> Resources = [];

	public void Add(Assembly assembly, string prefix, int priority) => Resources.Add((assembly, prefix, priority));
}

public interface ISchemaConfigureService
{
	void Configure(string repository);
}

public class SchemaConfigureService(SchemaResourceOptions resources, Action<SchemaConfigureService, string> configure) : ISchemaConfigureService
{
	public static SchemaConfigureService Create(IServiceProvider provider, Action<SchemaConfigureService, string> configure)
		=> new(provider.GetRequiredService<IOptions<SchemaResourceOptions>>().Value, configure);

	public void Configure(string repository) => configure(this, repository);

	/// <summary>
	/// When T's table is missing, runs the schema resource "&lt;prefix&gt;&lt;T&gt;.sql" of the highest
	/// priority that has it; with modify false, throws instead.
	/// </summary>
	public void CheckSchema<T>(string repository, bool modify)
	{
		using var ctx = RepositoryDbContext.Create(repository);
		var connection = (SqliteConnection)ctx.Database.GetDbConnection();
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
		command.Parameters.AddWithValue("$name", typeof(T).Name);
		if ((long)command.ExecuteScalar()! > 0) return;
		if (!modify) throw new InvalidOperationException($"Table {typeof(T).Name} is missing in repository '{repository}'.");

		var (assembly, resource) = resources.Resources.OrderByDescending(it => it.Priority)
			.Select(it => (it.Assembly, Name: it.Prefix + typeof(T).Name + ".sql"))
			.First(it => it.Assembly.GetManifestResourceNames().Contains(it.Name));
		using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
		command.CommandText = reader.ReadToEnd();
		command.Parameters.Clear();
		command.ExecuteNonQuery();
	}
}

public static class HostServiceCollectionExtensions
{
	/// <summary>Adds the content type to every repository's model and registers its editable.</summary>
	public static IServiceCollection AddContentWithEditable<T, TEditable>(this IServiceCollection services)
		where T : ContentBase where TEditable : ContentEditable<T>
	{
		RepositoryDbContext.ContentTypes.Add(typeof(T));
		return services.AddTransient<ContentEditable<T>, TEditable>();
	}

	/// <summary>The host's own services, as its start-up registers them before it adds a module.</summary>
	public static IServiceCollection AddElvavexShop(this IServiceCollection services)
	{
		services.AddOptions();
		services.Configure<SchemaResourceOptions>(opts => opts.Add(typeof(HostServiceCollectionExtensions).Assembly, "Elvavex.Schemas.", 0));
		services.AddTransient<ISchemaConfigureService>(p => SchemaConfigureService.Create(p, (s, r) =>
		{
			s.CheckSchema<Order>(r, modify: true);
			s.CheckSchema<OrderItem>(r, modify: true);
		}));
		services.AddSingleton<MessageService>().AddSingleton<ReportService>();
		services.AddSingleton<BasketService>().AddSingleton<FrontCurrencyService>().AddSingleton<ShopService>();
		services.AddSingleton<IScopedEventBus, ScopedEventBus>().AddSingleton<IStateManager, StateManager>();
		services.AddTransient<OrderService>().AddTransient<IStateService, OrderService>();
		return services;
	}
}
