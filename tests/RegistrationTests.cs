/*
 * Checks what AddElvavexDiscounts wires up. The derived order and discount services replace the
 * shop's only when gift vouchers are enabled. A configure callback returning null leaves the
 * existing options in place. Schema configuration creates a working coupon table in a repository
 * that TestHost did not prepare.
 */
using Elvavex.Contents;
using Elvavex.Discounts.Models;
using Elvavex.Helpers;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Discounts.Tests;

public class RegistrationTests
{
	[Fact]
	public void GiftVouchersDecideWhichOrderServiceTheHostGets()
	{
		var on = TestHost.Start(o => o.AllowGiftVouchers = true);
		Assert.IsType<Services.OrderService>(on.GetRequiredService<Shop.Services.OrderService>());
		Assert.IsType<Services.DiscountService>(on.GetRequiredService<Shop.Services.DiscountService>());

		var off = TestHost.Start();
		Assert.IsType<Shop.Services.OrderService>(off.GetRequiredService<Shop.Services.OrderService>());
	}

	[Fact]
	public void ConfigureReturningNullKeepsTheOptions()
	{
		TestHost.Start(o => o.DefaultCodeLength = 5);
		var before = DiscountsHelper.Options;
		// The callback returns null, so the options set by the previous Start must survive
		// unchanged.
		new ServiceCollection().AddElvavexDiscounts(_ => null!);
		Assert.Same(before, DiscountsHelper.Options);
		Assert.Equal(5, DiscountsHelper.Options.DefaultCodeLength);
	}

	[Fact]
	public void SchemaCheckMakesTheCouponTableInANewRepository()
	{
		var provider = TestHost.Start();
		foreach (var schema in provider.GetServices<ISchemaConfigureService>())
			schema.Configure("other");
		using (var ctx = RepositoryDbContext.Create("other"))
			ctx.Save(new DiscountCoupon { Repository = "other", Code = "X1", Name = "N", Value = 12.5m, ValidTo = new DateTime(2030, 1, 2) }, true, null);
		using var read = RepositoryDbContext.Create("other");
		var coupon = read.Set<DiscountCoupon>().Single();
		// DiscountType is never set in the saved coupon, so Nominal is the value it reads back
		// with.
		Assert.Equal(("X1", 12.5m, new DateTime(2030, 1, 2), DiscountType.Nominal), (coupon.Code, coupon.Value, coupon.ValidTo!.Value, coupon.DiscountType));
	}
}
