/*
 * Marks coupons as a complex view with no URL path, and defines discount and coupon-source kinds
 * with fixed stored numbers.
 */
namespace Elvavex.Discounts.Models;

public partial class DiscountCoupon
{
	public override bool IsComplexView => true;
	public override string? UrlPath => null;
}

public enum DiscountType
{
	Unknown = 0,
	[System.ComponentModel.Description("Procentuální")]
	Percentual = 10,
	[System.ComponentModel.Description("Nominální")]
	Nominal = 20,
}

public enum SourceType
{
	Unknown = 0,
	Manual = 10,
	GiftFromOrder = 20
}
