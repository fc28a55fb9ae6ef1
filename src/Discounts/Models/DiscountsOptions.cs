/*
 * Holds the settings for discount coupons and gift vouchers, plus the arguments object that
 * OrderService builds for each order item when it checks for gift vouchers.
 */
using Elvavex.Contents;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Elvavex.Shop.Models;

namespace Elvavex.Discounts.Models;

public class CheckGiftVoucherEventArgs
{
	public Order Order { get; set; }
	public OrderItem OrderItem { get; set; }
	public string NewOrderState { get; internal set; }
	/// <summary>
	/// The check sets this to true to have coupons issued for the item; if it also sets Name, the
	/// coupons get that name.
	/// </summary>
	public bool CreateCoupon { get; set; } = false;
	public string? Name { get; internal set; }
}

public class DiscountsOptions
{

	public bool AllowGiftVouchers { get; set; } = false;
	public bool AllowPercentualDiscount { get; set; } = false;
	public bool AllowNominalDiscount { get; set; } = false;
	public string? GiftVoucherMailUUID { get; set; }
	public string? GiftVoucherPdfReportUUID { get; set; }
	public Action<CheckGiftVoucherEventArgs> OnCheckGiftVoucher { get; set; } = null;
	public string? GiftVoucherOrderState { get; set; } = null;
	public string[] GiftVouchersProductUUIDs { get; set; } = [];
	/// <summary>
	/// Added to the creation time to give each gift voucher coupon its ValidTo.
	/// </summary>
	public TimeSpan GiftVoucherValidity { get; set; } = TimeSpan.FromDays(365);
	public string Repository { get; set; } = "base";
	public int GiftVoucherCodeLength { get; set; } = 8;
	public int DefaultCodeLength { get; set; } = 8;
}
