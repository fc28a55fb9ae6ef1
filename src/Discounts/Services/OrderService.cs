/*
 * Extends order saving and order state changes so that an order's items are checked for gift
 * vouchers once the order is saved. For each item, the configured or default check decides whether
 * to issue coupons. New coupons are created through DiscountService and then sent in one mail.
 * Each coupon carries its item's UUID as ParentUUID, and this stops a later state change from
 * issuing coupons for the same item again.
 */
using Elvavex.Contents;
using Elvavex.Shop.Models;
using Elvavex.Web;
using Elvavex.Discounts.Models;
using Microsoft.Extensions.Options;
using Elvavex.Shop.Configs;
using Elvavex.Shop.Services;
using Elvavex.Web.EventBus;
using Elvavex.Web.Services;
using System.Linq.Expressions;
using Elvavex.Web.Services.Membership;

namespace Elvavex.Discounts.Services;

public class OrderService : Shop.Services.OrderService
{
	protected DiscountService discountService;
	/// <summary>
	/// Uses the same options instance that the discount service holds.
	/// </summary>
	protected DiscountsOptions options => discountService.options;

	public OrderService(
		IStateManager stateManager,
		BasketService basketService,
		IOptions<ShopOptions> opts,
		FrontCurrencyService frontCurrencyService,
		MessageService messageService,
		ShopService shopService,
		IScopedEventBus eventAggregator,
		DiscountService discountService,
		IMembershipService membershipService = null
	) : base(
		stateManager, basketService, opts, frontCurrencyService, messageService,
		shopService, eventAggregator, discountService, membershipService
	)
	{
		this.discountService = discountService;
	}

	public override int Priority => 10;

	public override async Task<Order> SaveNewOrder(IOrderModel model, Action<NewOrderOptions> optionsConfigure = null)
	{
		return await base.SaveNewOrder(model, o => {
			// The caller's configuration runs first, so the AfterSaveAsync it sets is the one
			// captured and chained below.
			optionsConfigure?.Invoke(o);

			// сохраняем ваш существующий хук
			var oldAfterSaveAsync = o.AfterSaveAsync;

			// добавляем GiftVoucher-логику в тот же хук
			o.AfterSaveAsync = async (m, ctx) => {
				// Gift vouchers are checked before the caller's hook runs, using the context
				// passed to the hook.
				await checkGiftVouchers(m.Order, m.Order.OrderState, ctx);
				// и вызываем ваш хук (если задавался в вызывающем коде)
				if (oldAfterSaveAsync is not null)
					await oldAfterSaveAsync(m, ctx);
			};
		});
	}

	public override async Task ChangeOrderStateAsync(
		Order order,
		string orderState,
		bool sendMails = true,
		Func<Order, Task<bool>> onBeforeSave = null
	)
	{
		// Runs only once the state change is saved: a vetoed or failed save creates no coupons
		// and sends no gift mail.
		var saved = onBeforeSave is null;
		// When no onBeforeSave is given, saved starts as true and base receives null.
		await base.ChangeOrderStateAsync(order, orderState, sendMails,
			onBeforeSave is null ? null : async o => saved = await onBeforeSave(o));
		if (!saved)
			return;

		// A fresh context on the order's repository serves the duplicate check and the item
		// lookup.
		using (var ctx = RepositoryDbContext.Create(order.Repository)) {
			await checkGiftVouchers(order, orderState, ctx);
		}
	}

	protected virtual async Task checkGiftVouchers(Order order, string orderState, RepositoryDbContext ctx)
	{
		if (options.AllowGiftVouchers) {
			// выборка кандидатов
			var action = options.OnCheckGiftVoucher ?? checkGiftVoucherItem;
			Func<OrderItem, IEnumerable<DiscountCoupon>> itemCheck = item => {
				var args = new CheckGiftVoucherEventArgs {
					Order = order,
					OrderItem = item,
					NewOrderState = orderState,
					CreateCoupon = false
				};
				action?.Invoke(args);

				var res = new List<DiscountCoupon>();
				if (args.CreateCoupon) {
					// Только если купоны для позиции ещё не сгенерированы
					if (!ctx.Set<DiscountCoupon>().Where(it => it.ParentUUID == item.UUID).Any()) {
						// Creates one single-use nominal coupon per unit: an item with Amount 3
						// and ItemPriceWithVat 500 gives three coupons of value 500, each with
						// MaxUseCount 1.
						for (var i = 0; i < item.Amount; i++) {
							var c = new DiscountCoupon {
								DiscountType = DiscountType.Nominal,
								// важные параметры!
								ValidFrom = DateTime.Now,
								ValidTo = DateTime.Now.Add(options.GiftVoucherValidity),
								ParentUUID = item.UUID,
								// Value - для использования
								Value = item.ItemPriceWithVat ?? 0,
								Name = args.Name ?? $"Dárkový poukaz hodnoty {item.ItemPriceWithVat ?? 0:N0}",
								UseCount = 0,
								MaxUseCount = 1
							};
							res.Add(c);
						}
					}
				}
				return res;
			};


			// Uses the items already loaded on the order, or else queries them by OrderUUID.
			var items = order.Items ?? ctx
				.Set<OrderItem>()
				.Where(it => it.OrderUUID == order.UUID)
				.ToList();

			var newCoupons = items
				.SelectMany(itemCheck)
				.ToArray();

			// Coupons are saved through DiscountService in its own repository context, then mailed
			// together for the order.
			if (newCoupons.Any()) {
				// Создаём купоны (без отправки!)
				discountService.CreateCoupons(
					order.OrderSite,
					newCoupons);

				// отправляем email
				await discountService.SendGiftMail(order, newCoupons);
			}
		}
	}


	/// <summary>
	/// Проверяет позицию заказа. Если проверка пройдена, то можно сгенерировать купон на эту позицию. 
	/// </summary>
	protected virtual void checkGiftVoucherItem(CheckGiftVoucherEventArgs e)
	{
		// Both conditions must hold: the new state equals GiftVoucherOrderState, and the item's
		// product is listed in GiftVouchersProductUUIDs.
		if (options.GiftVoucherOrderState == e.NewOrderState &&
			options.GiftVouchersProductUUIDs.Contains(e.OrderItem.ProductUUID)) {
			e.CreateCoupon = true;
			e.Name = $"Dárkový poukaz na hodnotu: {e.OrderItem.ItemPriceWithVat ?? 0:N0}";
		}
	}
}
