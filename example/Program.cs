// The host's part: registers the host stand-in and the Discounts module, then runs each job once.
using Elvavex.Contents;
using Elvavex.Discounts.Models;
using Elvavex.Helpers;
using Elvavex.Services;
using Elvavex.Shop.Models;
using Elvavex.Shop.Services;
using Elvavex.Web;
using Elvavex.Web.Config;
using Elvavex.Web.Models.Admin;
using Elvavex.Web.Services;
using Elvavex.WebModules.Services;
using Microsoft.Extensions.DependencyInjection;

// Builds the host's own services first, then adds the Discounts module; the AddElvavexDiscounts
// lambda must return the options object it was given.
var services = new ServiceCollection().AddElvavexShop();
services.AddElvavexDiscounts(o =>
{
	// Gift vouchers are tied to the order state "paid", the product "gift-500", the mail config
	// "gift-mail" and the report "gift-voucher", the names that the later lines store and use.
	o.AllowGiftVouchers = true;
	o.GiftVoucherOrderState = "paid";
	o.GiftVouchersProductUUIDs = ["gift-500"];
	o.GiftVoucherMailUUID = "gift-mail";
	o.GiftVoucherPdfReportUUID = "gift-voucher";
	return o;
});
var provider = services.BuildServiceProvider();
// Runs each registered schema configurator on the "base" repository, so missing tables are created
// before any context queries them.
foreach (var schema in provider.GetServices<ISchemaConfigureService>())
	schema.Configure("base");
// Stored under the same site and UUID as GiftVoucherMailUUID; Template.Fill replaces {Number} from
// the model and leaves unknown placeholders as they are.
PersistableHelper.Store(new MailConfig { SiteName = "shop", UUID = "gift-mail", From = "shop@example.com",
	Subject = "Dárkové poukazy k objednávce {Number}", Body = "Děkujeme za objednávku {Number}, poukazy jsou v příloze." });
PersistableHelper.Store(new Report { SiteName = "shop", UUID = "gift-voucher", Template = "Darkovy poukaz\n{Name}\nKod: {Code}\nPlati do: {ValidTo}" });

// Admin: follow the sidebar link to the page, create a coupon through the form, print the grid.
var link = SidebarService.ItemServices.SelectMany(it => it.Item.SubItems).First(it => it.Text == "Slevové kupony").To;
Console.WriteLine($"Sidebar: Slevy > Slevové kupony -> {link}");
// The page is found by prefixing its slug with "/admin/page/" to match the sidebar link; the cast
// throws if that page edits another content type.
var page = (ContentGridAdminPageService<DiscountCoupon>)provider.GetServices<IAdminPageService>().First(it => "/admin/page/" + it.Slug == link);
// IsDummy makes GetContext report ForCreate, so the form offers the code button.
var coupon = page.CreateDummy();
// The first field that has a button is taken as the code field; its button fills coupon.Code.
var codeField = page.GetFields(coupon).First(it => it.Buttons.Count > 0);
await codeField.Buttons[0].OnClick(codeField, coupon);
coupon.Name = "Sleva 100 Kč";
coupon.Value = 100;
// An empty message list means the coupon passed validation and was stored.
Console.WriteLine($"Form saved, messages: [{string.Join("; ", page.Save(coupon))}]");
foreach (var row in page.GetGrid())
	Console.WriteLine(string.Join(" | ", row));

// Shop: apply the code to a basket, place an order with it and with a gift product, then pay it.
var basket = new Basket();
// Lower case and surrounding spaces are still accepted; ApplyCode appends the coupon's stored
// spelling of the code to DiscountCodes.
var discount = provider.GetRequiredService<DiscountService>().ApplyCode(basket, $" {coupon.Code!.ToLower()} ", out var message);
Console.WriteLine($"Basket: code {basket.DiscountCodes}, discount {discount?.NominalDiscount} Kč {message}");
var order = new Order { OrderSite = "shop", Email = "customer@example.com",
	Items = [new OrderItem { ProductUUID = "gift-500", Amount = 2, ItemPriceWithVat = 500 }] };
// SaveNewOrder numbers the order, stores its items and passes the basket to AcceptOrder before the
// use count is read back below.
await provider.GetRequiredService<OrderService>().SaveNewOrder(new OrderModel(order, basket));
using (var ctx = RepositoryDbContext.Create("base"))
	Console.WriteLine($"Order {order.Number}: coupon {coupon.Code} used {ctx.Set<DiscountCoupon>().First(it => it.UUID == coupon.UUID).UseCount}x");
// The following lines look for the result of moving to the state named in GiftVoucherOrderState:
// the newest file in the pickup folder and vouchers whose ParentUUID is one of the order's item
// UUIDs.
await provider.GetRequiredService<IStateManager>().ChangeOrderStateAsync(order, "paid");
Console.WriteLine($"Mail: {new DirectoryInfo(MessageService.PickupFolder).GetFiles().MaxBy(it => it.LastWriteTime)!.FullName}");
// The item match runs in memory after AsEnumerable, because order.Items is a local list.
using (var ctx = RepositoryDbContext.Create("base"))
	foreach (var voucher in ctx.Set<DiscountCoupon>().Where(it => it.ParentUUID != null).AsEnumerable().Where(it => order.Items.Any(i => i.UUID == it.ParentUUID)))
		Console.WriteLine($"Gift voucher {voucher.Code}: {Path.Combine(RepositoryDbContext.DataFolder, voucher.Report!)}");
