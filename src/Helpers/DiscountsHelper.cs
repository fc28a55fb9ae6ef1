/*
 * Registers the discount module with dependency injection and the admin UI. It stores the
 * configured options in a shared static field and as a singleton, and registers coupon schema
 * resources with a schema check that may modify. It also adds the editable content type, a sidebar
 * entry linking to the coupon grid page, and the discount services. Order and state services are
 * replaced only when gift vouchers are allowed.
 */
using Elvavex.Discounts.Models;
using Elvavex.Enumerables;
using Elvavex.Services;
using Elvavex.Shop.Services;
using Elvavex.Web.Models.Admin;
using Elvavex.Web.Models.SideBar;
using Elvavex.Web.Services;
using Elvavex.WebModules.Services;

namespace Elvavex.Helpers
{
	public static class DiscountsHelper
	{
		/// <summary>
		/// Shared static options, null until AddElvavexDiscounts first runs.
		/// </summary>
		public static DiscountsOptions Options = null!;
		public static void AddElvavexDiscounts(
			this IServiceCollection services,
			Func<DiscountsOptions, DiscountsOptions>? configure = null)
		{
			// Only the first call creates options, so a later configure call gets the earlier
			// result.
			if (Options == null) Options = new DiscountsOptions();
			// If configure returns null, the current options are kept.
			Options = configure?.Invoke(Options) ?? Options;
			services.AddSingleton(Options);
			services.Configure<SchemaResourceOptions>(opts => opts.Add(typeof(DiscountsHelper).Assembly, "Elvavex.Discounts.Schemas.", 1));
			services.AddContentWithEditable<DiscountCoupon, DiscountCouponEditable>();
			services.AddTransient<ISchemaConfigureService>(p => SchemaConfigureService.Create(p, (s, r) =>
			{
				s.CheckSchema<DiscountCoupon>(r, modify: true);
			}));
			SidebarService.ItemServices.Add(new SideBarItemService(100,
				new SidebarItem
				{
					Text = "Slevy",
					Icon = Material.Discount,
					SubItems = new[]
					{
						new SidebarItem
						{
							// This path matches the "discount-coupons" page registered below.
							To = "/admin/page/discount-coupons",
							Text = "Slevové kupony",
							Icon = Material.Confirmation_number,
						}
					}.ToList()
				}));

			services.AddTransient<IAdminPageService>(p => new ContentGridAdminPageService<DiscountCoupon>(p, "discount-coupons"));
			services.AddTransient<Elvavex.Discounts.Services.DiscountService>();
			// The same implementation also serves the shop's DiscountService type, with a new
			// instance on each resolve.
			services.AddTransient<Elvavex.Shop.Services.DiscountService, Elvavex.Discounts.Services.DiscountService>();

			if (Options.AllowGiftVouchers)
			{
				// One class backs both OrderService and IStateService here.
				services.AddTransient<OrderService, Elvavex.Discounts.Services.OrderService>();
				services.AddTransient<IStateService, Elvavex.Discounts.Services.OrderService>();
			}
        }
    }
}
