// Stand-in of the host's shop (Elvavex.Shop.*): basket, orders and the order flow. Not the real
// host; only what the Discounts module calls, plus the order flow that runs those calls.
using System.ComponentModel.DataAnnotations.Schema;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Shop.Configs;
using Elvavex.Shop.Models;
using Elvavex.Web;
using Elvavex.Web.EventBus;
using Elvavex.Web.Services;
using Elvavex.Web.Services.Membership;
using Microsoft.Extensions.Options;

namespace Elvavex.Shop.Configs
{
	public class ShopOptions { }
}

namespace Elvavex.Shop.Models
{
	public class Basket
	{
		/// <summary>Applied codes, separated by ";".</summary>
		public string DiscountCodes { get; set; } = "";
	}

	public enum DiscountCodeType { Unknown = 0, Percentual = 10, Nominal = 20 }

	public class DiscountCode
	{
		public string? Code { get; set; }
		public DiscountCodeType Type { get; set; }
		public decimal NominalDiscount { get; set; }
		public decimal PercentDiscount { get; set; }
		public string? Info { get; set; }
	}

	public class Order() : ContentBase("Order")
	{
		public string? Number { get; set; }
		public string? OrderSite { get; set; }
		public string? OrderState { get; set; }
		public string? Email { get; set; }
		[NotMapped] public List<OrderItem>? Items { get; set; }
	}

	public class OrderItem() : ContentBase("OrderItem")
	{
		public string? OrderUUID { get; set; }
		public string? ProductUUID { get; set; }
		public int Amount { get; set; }
		public decimal? ItemPriceWithVat { get; set; }
	}

	public interface IOrderModel
	{
		Order Order { get; }
		Basket Basket { get; }
	}

	public class OrderModel(Order order, Basket basket) : IOrderModel
	{
		public Order Order { get; } = order;
		public Basket Basket { get; } = basket;
	}
}

namespace Elvavex.Shop.Services
{
	public class BasketService { }
	public class FrontCurrencyService { }
	public class ShopService { }

	public abstract class DiscountService
	{
		/// <summary>Applies a customer's code to the basket: on success the code joins DiscountCodes.</summary>
		public DiscountCode? ApplyCode(Basket basket, string code, out string message)
		{
			var discount = checkCode(basket, code, out message);
			if (discount is not null)
				basket.DiscountCodes = basket.DiscountCodes.AddWithSeparator(discount.Code, ";")!;
			return discount;
		}

		protected abstract DiscountCode? checkCode(Basket basket, string code, out string message);

		public virtual void AcceptOrder(RepositoryDbContext ctx, Order order, Basket basket) { }
	}

	public class NewOrderOptions
	{
		public Func<IOrderModel, RepositoryDbContext, Task>? AfterSaveAsync { get; set; }
	}

	public interface IStateService
	{
		int Priority { get; }
		Task ChangeOrderStateAsync(Order order, string orderState, bool sendMails = true, Func<Order, Task<bool>>? onBeforeSave = null);
	}

	public class OrderService(
		IStateManager stateManager,
		BasketService basketService,
		IOptions<ShopOptions> opts,
		FrontCurrencyService frontCurrencyService,
		MessageService messageService,
		ShopService shopService,
		IScopedEventBus eventAggregator,
		DiscountService discountService,
		IMembershipService? membershipService = null) : IStateService
	{
		public virtual int Priority => 0;

		/// <summary>Numbers and stores the order with its items, accepts its basket's discounts, then runs AfterSaveAsync.</summary>
		public virtual async Task<Order> SaveNewOrder(IOrderModel model, Action<NewOrderOptions>? optionsConfigure = null)
		{
			var options = new NewOrderOptions();
			optionsConfigure?.Invoke(options);
			var order = model.Order;
			using var ctx = RepositoryDbContext.Create(order.Repository ??= "base");
			order.Number = (ctx.Set<Order>().Count() + 1).ToString("D6");
			ctx.Save(order, false, null);
			foreach (var item in order.Items ?? [])
			{
				item.OrderUUID = order.UUID;
				item.Repository = order.Repository;
				ctx.Save(item, false, null);
			}
			discountService.AcceptOrder(ctx, order, model.Basket);
			ctx.SaveChanges();
			if (options.AfterSaveAsync is not null)
				await options.AfterSaveAsync(model, ctx);
			return order;
		}

		public virtual async Task ChangeOrderStateAsync(Order order, string orderState, bool sendMails = true, Func<Order, Task<bool>>? onBeforeSave = null)
		{
			if (onBeforeSave is not null && !await onBeforeSave(order)) return;
			order.OrderState = orderState;
			using var ctx = RepositoryDbContext.Create(order.Repository ?? "base");
			ctx.Save(order, true, null);
		}
	}
}
