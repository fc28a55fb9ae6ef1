/*
 * Defines the stored discount coupon entity that DiscountService checks, redeems and issues as
 * gift vouchers, with typed enum views over the nullable integer columns Type and Source.
 */
using Elvavex.Contents;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.Discounts.Models;

public partial class DiscountCoupon : ContentBase
{
	public DiscountCoupon() : base("DiscountCoupon") {
		this.Repository = "base";
	}
	
	public override int Priority => 2;


	/// <summary>
	/// Not mapped to a column; it reads and writes Type, and a null Type reads as enum value 0.
	/// </summary>
	[NotMapped]
	public DiscountType DiscountType { get => (DiscountType)(Type ?? 0); set => Type = (int)value; }
	
	
	[NotMapped]
	public SourceType SourceType { get => (SourceType)(Source ?? 0); set => Source = (int)value; }

	public virtual int? Type { get; set; } = (int)DiscountType.Nominal;

	public virtual string? Name { get; set; }

	public virtual string? Code { get; set; }

	public virtual DateTime? ValidFrom { get; set; }

	public virtual DateTime? ValidTo { get; set; }

	public virtual decimal Value { get; set; }

	public virtual bool? AllProducts { get; set; }

	/// <summary>
	/// Compared with MaxUseCount when a code is entered; a null MaxUseCount means no limit.
	/// </summary>
	public virtual int? UseCount { get; set; }

	public virtual int? MaxUseCount { get; set; }

	public virtual string? Text { get; set; }

	/// <summary>
	/// AcceptOrder appends the number of each order that redeems the coupon, separated by ", ".
	/// </summary>
	public virtual string? OrderNumbers { get; set; }

	public virtual int? Source { get; set; }

	public virtual string? Report { get; set; }
}
