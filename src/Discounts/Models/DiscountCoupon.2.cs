using Elvavex.Shop.Converters;
using System.Text.Json.Serialization;
using Elvavex.Shop.Models.Orders;

namespace Elvavex.Discounts.Models;

public class DiscountCoupon : DiscountAbstract, IPreferredContent
{
	public override bool IsComplexView => true;
	public override string? UrlPath => null;

	public SourceType SourceType { get; set; }

	/// <summary>
	/// Kept out of JSON; its order numbers are exposed through OrderNumbers.
	/// </summary>
	[JsonIgnore]
	[JsonPropertyOrder(int.MaxValue)]
	public ICollection<Order_DiscountCoupon>? Orders { get; set; }

	/// <summary>
	/// Yields an empty string when Orders is null.
	/// </summary>
	public string? OrderNumbers => Orders?.Select(it => it.OrderNumber).ToString(", " )??string.Empty;
}

public enum DiscountType
{
	Unknown = 0,
	[System.ComponentModel.Description("Procentuální")]
	Percentual = 10,
	[System.ComponentModel.Description("Nominální")]
	Nominal = 20,
}

/// <summary>
/// Records whether a coupon was entered by hand or created as a gift from an order.
/// </summary>
public enum SourceType
{
	Unknown = 0,
	Manual = 10,
	GiftFromOrder = 20
}
