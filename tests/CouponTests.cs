/*
 * Tests the Discounts module through the shop's abstract DiscountService (redeeming codes and
 * counting their use when orders are saved) and its own DiscountService (generating codes and
 * checking that they are free). Each test gets a fresh host.
 */
using Elvavex.Discounts.Models;
using Elvavex.Shop.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Discounts.Tests;

public class CouponTests
{
	readonly IServiceProvider host = TestHost.Start();
	/// <summary>
	/// The shop's DiscountService and the module's Services.DiscountService are different types,
	/// resolved separately.
	/// </summary>
	Shop.Services.DiscountService shop => host.GetRequiredService<Shop.Services.DiscountService>();
	Services.DiscountService discounts => host.GetRequiredService<Services.DiscountService>();

	[Fact]
	public void RedeemFindsTheCouponWhateverTheCaseAndSpaces()
	{
		// A ValidTo of today still counts as valid.
		TestHost.Store(new DiscountCoupon { Code = "Nom10", Name = "Ten off", DiscountType = DiscountType.Nominal, Value = 10, ValidTo = DateTime.Today });
		TestHost.Store(new DiscountCoupon { Code = "PCT5", DiscountType = DiscountType.Percentual, Value = 5 });
		var basket = new Basket();

		var nominal = shop.ApplyCode(basket, "  NOM10 ", out var message);
		var percent = shop.ApplyCode(basket, "pct5", out _);

		// A nominal coupon gives its Value as NominalDiscount and its Name as Info, with an empty
		// message.
		Assert.Equal((10m, 0m, "Ten off", ""), (nominal!.NominalDiscount, nominal.PercentDiscount, nominal.Info, message));
		Assert.Equal((0m, 5m, DiscountCodeType.Percentual), (percent!.NominalDiscount, percent.PercentDiscount, percent.Type));
		// The basket keeps each coupon's stored spelling, joined by ";", not the typed text.
		Assert.Equal("Nom10;PCT5", basket.DiscountCodes);
	}

	[Fact]
	public void RedeemRefusesUnknownAndNoLongerValidCodes()
	{
		TestHost.Store(new DiscountCoupon { Code = "OLD", ValidTo = DateTime.Today.AddDays(-1) });
		// A coupon whose UseCount has reached MaxUseCount is no longer valid.
		TestHost.Store(new DiscountCoupon { Code = "USED", UseCount = 2, MaxUseCount = 2 });
		TestHost.Store(new DiscountCoupon { Code = "LATER", ValidFrom = DateTime.Now.AddDays(1) });
		var basket = new Basket();

		Assert.Null(shop.ApplyCode(basket, "nope", out var unknown));
		Assert.Equal("Neznámý slevový kód.", unknown);
		foreach (var code in new[] { "OLD", "USED", "LATER" })
		{
			Assert.Null(shop.ApplyCode(basket, code, out var message));
			Assert.Equal("Slevový kód již není platný.", message);
		}
		// Refused codes add nothing to the basket.
		Assert.Equal("", basket.DiscountCodes);
	}

	[Fact]
	public async Task AcceptedOrdersCountTheUseOfTheirCodes()
	{
		var coupon = TestHost.Store(new DiscountCoupon { Code = "ONCE", Value = 50, MaxUseCount = 1 });
		var multi = TestHost.Store(new DiscountCoupon { Code = "MULTI", Value = 20 });
		var orders = host.GetRequiredService<Shop.Services.OrderService>();
		var basket = new Basket();
		shop.ApplyCode(basket, "once", out _);
		shop.ApplyCode(basket, "multi", out _);

		// The first order carries both codes, the second only MULTI and the third none, so ONCE is
		// counted once and MULTI twice, with order numbers joined by ", ".
		var first = await orders.SaveNewOrder(new OrderModel(new Order(), basket));
		var second = await orders.SaveNewOrder(new OrderModel(new Order(), new Basket { DiscountCodes = "MULTI" }));
		await orders.SaveNewOrder(new OrderModel(new Order(), new Basket()));

		var stored = TestHost.Coupons().ToDictionary(it => it.Code!);
		Assert.Equal((1, first.Number), (stored["ONCE"].UseCount, stored["ONCE"].OrderNumbers));
		Assert.Equal((2, $"{first.Number}, {second.Number}"), (stored["MULTI"].UseCount, stored["MULTI"].OrderNumbers));
		// ONCE has reached its MaxUseCount of 1.
		Assert.Null(shop.ApplyCode(new Basket(), "ONCE", out var message));
		Assert.Equal("Slevový kód již není platný.", message);
	}

	[Fact]
	public void GenerateAndCheckCodes()
	{
		var own = TestHost.Store(new DiscountCoupon { Code = "TAKEN" });
		var code = discounts.GenerateCode();

		// A generated code has 8 characters by default and is all upper case.
		Assert.Equal((8, code.ToUpper()), (code.Length, code));
		Assert.Equal(4, discounts.GenerateCode("base", 4).Length);
		Assert.True(discounts.CheckCode(code, new DiscountCoupon()));
		// A coupon may keep its own code, whatever the case; another coupon may not use it in any
		// case.
		Assert.True(discounts.CheckCode("taken", own));
		Assert.False(discounts.CheckCode("Taken", new DiscountCoupon()));
	}
}
