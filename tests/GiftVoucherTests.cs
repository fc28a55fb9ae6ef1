/*
 * Tests that moving an order into the configured state turns each unit of a voucher product line
 * into a nominal coupon with a generated code, a stored PDF and one mail. The constructor starts a
 * fresh host whose options make "paid" the trigger state and "gift" the voucher product. It then
 * stores the mail config and report those options name. placeOrder saves two gift units at 500 and
 * one book at 90, and the expected coupon counts and values come from those numbers. Results are
 * read back through TestHost.Coupons and the mail pickup folder.
 */
using Elvavex.Contents;
using Elvavex.Discounts.Models;
using Elvavex.Helpers;
using Elvavex.Shop.Models;
using Elvavex.Web;
using Elvavex.Web.Config;
using Elvavex.Web.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Discounts.Tests;

public class GiftVoucherTests
{
	readonly IServiceProvider host;

	public GiftVoucherTests()
	{
		host = TestHost.Start(o =>
		{
			o.AllowGiftVouchers = true;
			o.GiftVoucherOrderState = "paid";
			o.GiftVouchersProductUUIDs = ["gift"];
			o.GiftVoucherMailUUID = "mail";
			o.GiftVoucherPdfReportUUID = "voucher";
			o.GiftVoucherCodeLength = 6;
		});
		// The site "shop" matches the OrderSite that placeOrder sets, so the lookup succeeds;
		// MissingMailConfigThrows relies on no config existing for "other".
		PersistableHelper.Store(new MailConfig { SiteName = "shop", UUID = "mail", From = "shop@example.com", Subject = "Order {Number}", DeleteAtachmentsAfterSend = true });
		PersistableHelper.Store(new Report { SiteName = "shop", UUID = "voucher", Template = "Code {Code}" });
	}

	async Task<Order> placeOrder(string? state = null, string product = "gift")
	{
		var order = new Order { OrderSite = "shop", Email = "buyer@example.com", OrderState = state,
			Items = [new OrderItem { ProductUUID = product, Amount = 2, ItemPriceWithVat = 500 }, new OrderItem { ProductUUID = "book", Amount = 1, ItemPriceWithVat = 90 }] };
		// The saved order is returned so that tests can pass that same instance to a later state
		// change.
		return await host.GetRequiredService<Shop.Services.OrderService>().SaveNewOrder(new OrderModel(order, new Basket()));
	}

	/// <summary>
	/// This returns an empty array before anything has been sent, so checks on mail count work
	/// before the folder exists.
	/// </summary>
	static string[] mails() => Directory.Exists(MessageService.PickupFolder) ? Directory.GetFiles(MessageService.PickupFolder) : [];

	[Fact]
	public async Task PaidOrderGetsCouponsPdfVouchersAndOneMail()
	{
		var order = await placeOrder();
		await host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(order, "paid");

		var coupons = TestHost.Coupons();
		Assert.Equal(2, coupons.Count);
		Assert.All(coupons, it =>
		{
			// Each coupon points to the gift line, not the book line, and carries the unit price
			// of 500 rather than 2 × 500. Each can be used once and has the configured code length
			// of 6.
			Assert.Equal((order.Items![0].UUID, 500m, DiscountType.Nominal, 1, 6), (it.ParentUUID, it.Value, it.DiscountType, it.MaxUseCount, it.Code!.Length));
			// The window allows for timing drift around a one-year validity.
			Assert.InRange(it.ValidTo!.Value - it.ValidFrom!.Value, TimeSpan.FromDays(364.9), TimeSpan.FromDays(365.1));
			Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(RepositoryDbContext.DataFolder, it.Report!)));
		});
		var mail = File.ReadAllText(Assert.Single(mails()));
		Assert.Contains("To: buyer@example.com", mail);
		// N attachment headers split the text into N + 1 parts, so 2 means both PDFs travel in one
		// mail.
		Assert.Equal(2, mail.Split("Content-Disposition: attachment").Length - 1);

		// Repeating the same transition must be idempotent, adding no coupons and no mail.
		await host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(order, "paid");
		Assert.Equal(2, TestHost.Coupons().Count);
		Assert.Single(mails());
	}

	[Fact]
	public async Task OrderSavedNewInTheStateGetsCoupons()
	{
		// Saving a new order already in the trigger state creates coupons without any state
		// change.
		await placeOrder("paid");
		Assert.Equal(2, TestHost.Coupons().Count);
	}

	[Fact]
	public async Task OtherStatesProductsAndVetoedChangesGetNoneUnlessTheHookDecides()
	{
		// An onBeforeSave returning false vetoes the change, so no coupons are made.
		await host.GetRequiredService<Shop.Services.OrderService>().ChangeOrderStateAsync(await placeOrder(), "paid", onBeforeSave: _ => Task.FromResult(false));
		await host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(await placeOrder(), "sent");
		await host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(await placeOrder(product: "book"), "paid");
		Assert.Empty(TestHost.Coupons());

		// The hook overrides the default choice: only the book line at "sent" qualifies, which
		// gives one coupon of 90.
		DiscountsHelper.Options.OnCheckGiftVoucher = e => e.CreateCoupon = e.OrderItem.ProductUUID == "book" && e.NewOrderState == "sent";
		await host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(await placeOrder(), "sent");
		Assert.Equal(90m, Assert.Single(TestHost.Coupons()).Value);
	}

	[Fact]
	public async Task MissingMailConfigThrows()
	{
		var order = await placeOrder();
		order.OrderSite = "other";
		var error = await Assert.ThrowsAsync<Exception>(() => host.GetRequiredService<IStateManager>().ChangeOrderStateAsync(order, "paid"));
		Assert.Equal("Mail config mail not found in site 'other'.", error.Message);
	}

	[Fact]
	public void CreateCouponsKeepsAPresetCode()
	{
		// The first coupon keeps its preset code, and the second gets a generated code of length
		// 6.
		host.GetRequiredService<Services.DiscountService>().CreateCoupons("shop", new DiscountCoupon { Code = "PRESET" }, new DiscountCoupon());
		var codes = TestHost.Coupons().Select(it => it.Code!).ToList();
		Assert.Contains("PRESET", codes);
		Assert.Contains(codes, it => it != "PRESET" && it.Length == 6);
	}
}
