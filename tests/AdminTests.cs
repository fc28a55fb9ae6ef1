/*
 * Tests the coupon admin page reached through the sidebar link: the grid's columns and formatting,
 * the create form's code button and validation, and which options a new or a stored coupon gets.
 * Each test starts a fresh TestHost and finds the page again.
 */
using Elvavex.Discounts.Models;
using Elvavex.Web.Models.Admin;
using Elvavex.WebModules.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Discounts.Tests;

public class AdminTests
{
	readonly ContentGridAdminPageService<DiscountCoupon> page;

	public AdminTests()
	{
		var host = TestHost.Start();
		// SidebarService.ItemServices is static, so each started host adds another "Slevy" item;
		// Last picks the one from this host.
		var link = SidebarService.ItemServices.Last(it => it.Item.Text == "Slevy").Item.SubItems.Single(it => it.Text == "Slevové kupony").To;
		page = (ContentGridAdminPageService<DiscountCoupon>)host.GetServices<IAdminPageService>().Single(it => "/admin/page/" + it.Slug == link);
	}

	[Fact]
	public void GridShowsTheEditableColumnsOfStoredCoupons()
	{
		TestHost.Store(new DiscountCoupon { Code = "A1", Name = "Sale", DiscountType = DiscountType.Percentual, Value = 15, OrderNumbers = "000001" });
		var grid = page.GetGrid();
		Assert.Equal(["Kód kuponu", "Název kuponu", "Typ slevy", "Hodnota slevy", "Použito v objednávkách"], grid[0]);
		// The type is shown by its description and the value 15 as "15.0", through the columns'
		// grid formats.
		Assert.Equal(["A1", "Sale", "Procentuální", "15.0", "000001"], grid[1]);
	}

	[Fact]
	public async Task CreateFormGeneratesTheCodeAndSaveValidates()
	{
		var dummy = page.CreateDummy();
		var fields = page.GetFields(dummy);
		var code = fields[0];
		// Only the choices with the values 10 and 20 remain after the enum editor's filter.
		Assert.Equal([10, 20], fields[2].Choices!.Keys);
		// Each empty required field gives just its not-null message.
		Assert.Equal(["Kód kuponu musí být vyplněn.", "Název kuponu musí být vyplněn."], page.Save(dummy));

		await code.Buttons.Single(it => it.Text == "Generovat kód").OnClick(code, dummy);
		dummy.Name = "New";
		Assert.Equal(8, dummy.Code!.Length);
		Assert.Empty(page.Save(dummy));
		// A stored coupon's code field has no generate button.
		Assert.Empty(page.GetFields(Assert.Single(TestHost.Coupons()))[0].Buttons);

		var copy = page.CreateDummy();
		copy.Code = dummy.Code.ToLower();
		copy.Name = "Copy";
		// The uniqueness check ignores case, so a lower-case copy of an existing code is refused
		// and not stored.
		Assert.Equal(["Kód kuponu již je použit."], page.Save(copy));
		Assert.Single(TestHost.Coupons());
	}

	[Fact]
	public void OptionsAllowAutosaveAndDeleteOnlyForStoredCoupons()
	{
		var stored = TestHost.Store(new DiscountCoupon { Code = "A1", Name = "Sale" });
		// A null target counts as a create context, like a dummy; autosave and delete stay off for
		// both.
		Assert.Equal((true, true, false, false), (page.GetOptions(page.CreateDummy()).AllowPopupCreate, page.GetOptions(null).AllowPopupEdit, page.GetOptions(page.CreateDummy()).AllowAutosave, page.GetOptions(null).AllowDelete));
		var options = page.GetOptions(stored);
		Assert.Equal((true, true, "Opravdu chcete smazat slevový kód: A1 - Sale?"), (options.AllowAutosave, options.AllowDelete, options.DeleteConfirm));
	}
}
