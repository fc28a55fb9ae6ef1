using Elvavex.Contents;
using Elvavex.Discounts.Models;
using Elvavex.Helpers;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;

// The module keeps its options and the host its data folder process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavex.Discounts.Tests;

/// <summary>Starts the host stand-in with the module on a new data folder, as the host does.</summary>
static class TestHost
{
	public static IServiceProvider Start(Action<DiscountsOptions>? configure = null)
	{
		Environment.SetEnvironmentVariable("ELVAVEX_DATA", Directory.CreateTempSubdirectory("elvavex-").FullName);
		var services = new ServiceCollection().AddElvavexShop();
		services.AddElvavexDiscounts(_ => { var options = new DiscountsOptions(); configure?.Invoke(options); return options; });
		var provider = services.BuildServiceProvider();
		foreach (var schema in provider.GetServices<ISchemaConfigureService>())
			schema.Configure("base");
		return provider;
	}

	public static DiscountCoupon Store(DiscountCoupon coupon)
	{
		using var ctx = RepositoryDbContext.Create("base");
		ctx.Save(coupon, true, null);
		return coupon;
	}

	public static List<DiscountCoupon> Coupons()
	{
		using var ctx = RepositoryDbContext.Create("base");
		return ctx.Set<DiscountCoupon>().ToList();
	}
}
