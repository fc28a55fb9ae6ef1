/*
 * Describes how discount coupons are edited and listed in the admin. GetFields yields field
 * descriptors in a fixed order, and the WithGrid numbers 10 to 80 set the grid column order.
 * Fields without WithGrid appear only in the edit form. Both the code check and code generation go
 * through the injected DiscountService. GetOptions reads the current target and turns off autosave
 * and delete when there is no real coupon.
 */
using Elvavex.Discounts.Services;
using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using System.Linq.Expressions;

namespace Elvavex.Discounts.Models
{
	public class DiscountCouponEditable : ContentEditable<DiscountCoupon>
    {
		/// <summary>
		/// Supplies both CheckCode for the code validator and GenerateCode for the create-only
		/// button.
		/// </summary>
		private DiscountService discountService;
		public DiscountCouponEditable(DiscountService discountService)
		{ 
			this.discountService = discountService;
		}

		public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            // A false result from validateCode shows the duplicate-code message, and the generate
            // button is added only when context.ForCreate is set.
            yield return Field<DiscountCoupon>(it => it.Code).WithGrid(10, GridFieldType.Link, sortable: true)
                .WithTitle("Kód kuponu")
                .WithNotNull("Kód kuponu musí být vyplněn.")
                .WithValidation(this.validateCode, "Kód kuponu již je použit.")
				.If(context.ForCreate, it => it.WithButton("Generovat kód", this.generateCode));

            yield return Field<DiscountCoupon>(it => it.Name).WithGrid(20, GridFieldType.Link, sortable: true)
                .WithTitle("Název kuponu")
                .WithNotNull("Název kuponu musí být vyplněn.");

            // The grid shows the enum's Description text instead of the raw number.
            yield return Field<DiscountCoupon>(it => it.Type).WithGrid(30, GridFieldType.Link, o => o.DiscountType.GetEnumDescription(), sortable: true)
                .WithEnumEditor<DiscountType>(o =>
                {
                    // Drops Unknown by its numeric key 0, so a new coupon cannot be saved with an
                    // unset type.
                    o.FilterItems = items => items.Remove((int)DiscountType.Unknown);
                    return o;
                })
                .WithTitle("Typ slevy");

            // The same number means different things by type, so 15 is 15 % for Percentual and 15
            // Kč for Nominal. The editor keeps two decimals.
            yield return Field<DiscountCoupon>(it => it.Value).WithGrid(40, GridFieldType.Link, sortable: true)
                .WithTitle("Hodnota slevy", "V případě nominální slevy se jedná o slevu v Kč, v případě procentuální slevy je hodnota v %.")
                .WithEditor(EditFieldType.Float, new FloatEditOptions { Decimals = 2 });

            yield return Field<DiscountCoupon>(it => it.ValidFrom).WithTitle("Platná od", "Datum od kterého je možné slevu uplatnit. Pokud není vyplněno, lze uplatnit ihned.")
                .WithEditor(EditFieldType.DateTime);

            yield return Field<DiscountCoupon>(it => it.ValidTo).WithTitle("Platná do", "Datum do kdy je možné slevu uplatnit (včetně zvoleného datumu). Pokud není vyplněno, lze uplatnit bez omezení.")
                .WithEditor(EditFieldType.DateTime);

            yield return Field<DiscountCoupon>(it => it.MaxUseCount).WithTitle("Maximální počet použití", "Počet v kolika objednávkách může být kód použit, pokud není vyplněn tak je použití neomezené.")
                .WithEditor(EditFieldType.Int);

            // A plain text editor, so the order list can be typed over by hand.
            yield return Field<DiscountCoupon>(it => it.OrderNumbers).WithGrid(80, GridFieldType.Link, sortable: true)
                .WithEditor(EditFieldType.Text)
                .WithTitle("Použito v objednávkách", "Čísla objednávek ve kterých byl tento kupon použit");

            yield return Field<DiscountCoupon>(it => it.Text).WithoutLabel().WithHtmlEditor().WithGroup("Popis kuponu");
        }

		/// <summary>
		/// Casts the target to DiscountCoupon. When the target or its Repository is null, "base" is
		/// passed instead. The generated code is written straight into the field, and the work is
		/// synchronous, so a completed task is returned.
		/// </summary>
		private Task generateCode(EditableFieldInfo field, object? target)
		{
			field.SetValue(target, this.discountService.GenerateCode(((DiscountCoupon?)target)?.Repository ?? "base"));
			return Task.CompletedTask;
		}

		/// <summary>
		/// Assumes the value is a string and the target is a coupon. The result of CheckCode
		/// decides validity, and derived editors may override this check.
		/// </summary>
		protected virtual bool validateCode(EditableFieldInfo info, object? value, object? target)
        {
            return discountService.CheckCode((string)value!, (DiscountCoupon)target!);
        }

        /// <summary>
        /// A null target counts as dummy, so null or IsDummy true turns off both autosave and
        /// delete. Popup edit and create stay on. The delete prompt shows empty text where code or
        /// name is missing.
        /// </summary>
        public override EditableOptions GetOptions(EditableContext context)
        {
            var discount = context.GetTarget<DiscountCoupon>();
            return new EditableOptions
            {
                AllowAutosave = !(discount?.IsDummy ?? true),
                AllowPopupEdit = true,
                AllowPopupCreate = true,
                AllowDelete = !(discount?.IsDummy ?? true),
                DeleteConfirm = $"Opravdu chcete smazat slevový kód: {discount?.Code} - {discount?.Name}?",
                EditTitle = "Slevový kupon"
            };
        }
    }
}
