/*
 * Checks, redeems and issues coupon codes stored as DiscountCoupon records in the configured
 * repository. checkCode turns a code entered in the basket into a DiscountCode, and AcceptOrder
 * counts each use once an order is accepted. CreateCoupons gives each new coupon a unique
 * generated code and a PDF file before saving it. SendGiftMail then attaches those files to the
 * configured gift voucher mail.
 */
using Elvavex.Contents;
using Elvavex.Discounts.Models;
using Elvavex.Helpers;
using Elvavex.Shop.Models;
using Elvavex.Web;
using Elvavex.Web.Config;
using Elvavex.Web.Services;
using System.Linq.Expressions;

namespace Elvavex.Discounts.Services;

public class DiscountService : Shop.Services.DiscountService
{
	protected internal DiscountsOptions options;
	protected MessageService messageService;
	protected ReportService reportService;

	public DiscountService(
		// the singleton that AddElvavexDiscounts registers
		DiscountsOptions options,
		MessageService messageService,
		ReportService reportService
	)
	{
		this.options = options;
		this.messageService = messageService;
		this.reportService = reportService;
	}

	protected override DiscountCode? checkCode(Basket basket, string code, out string message)
	{
		message = string.Empty;
		// Both the input and the stored codes are trimmed and lowercased, so " Abc " matches a
		// stored "ABC".
		code = code?.Trim()?.ToLower() ?? "";
		using var ctx = RepositoryDbContext.Create(options.Repository);
		var q = ctx.Set<DiscountCoupon>().Where(it => it.Code!.ToLower().Trim() == code);
		var now = DateTime.Now;
		// ValidTo counts as a whole day: a coupon whose ValidTo is midnight stays valid until
		// midnight of the next day. A null MaxUseCount means no limit.
		var coupon = q.FirstOrDefault(it =>
			(it.ValidFrom == null || it.ValidFrom <= now) &&
			(it.ValidTo == null || it.ValidTo.Value.AddDays(1) > now) &&
			(it.UseCount ?? 0) < (it.MaxUseCount ?? Int32.MaxValue));

		if (coupon is not null)
			return new Shop.Models.DiscountCode {
				Code = coupon.Code,
				Type = (DiscountCodeType)coupon.Type!,
				NominalDiscount = coupon.DiscountType == DiscountType.Nominal ? coupon.Value : 0,
				PercentDiscount = coupon.DiscountType == DiscountType.Percentual ? coupon.Value : 0,
				Info = coupon.Name
			};

		// When no valid coupon is found, a code that exists but fails the date or usage checks
		// gets the "no longer valid" message, and any other code gets the "unknown code" message.
		if (q.Any())
			message = "Slevový kód již není platný.";
		else
			message = "Neznámý slevový kód.";

		return null;
	}

	/// <summary>
	/// Генерирует код заданной длины и гарантирует уникальность в заданном контексте.
	/// </summary>
	protected virtual string generateCode(RepositoryDbContext ctx, int length)
	{
		var gen = new Elvavex.Contents.UUIDGenerator();
		var code = gen.GetBase32UniqueId(length).ToUpper();
		// Draws new random codes until none of them matches an existing code in this context,
		// ignoring case.
		while (ctx.Set<DiscountCoupon>().Any(it => it.Code!.ToUpper() == code))
			code = gen.GetBase32UniqueId(length).ToUpper();
		return code;
	}

	public virtual async Task SendGiftMail(Order order, params DiscountCoupon[] coupons)
	{
		// Если задан UUID шаблона письма — отправляем
		if (!String.IsNullOrEmpty(options.GiftVoucherMailUUID))
		{
			// Формируем базовый конфиг
			var cfg = new MailConfig { SiteName = order.OrderSite, UUID = options.GiftVoucherMailUUID };
			var mailCfg = PersistableHelper.AsActual(cfg, false);
			// Throws when the configured mail UUID cannot be resolved for the order's site.
			if (mailCfg is null)
				throw new Exception(
					$"Mail config {options.GiftVoucherMailUUID} not found in site '{order.OrderSite}'.");

			mailCfg = ReflectionHelper.Clone(mailCfg);
			// The attachments are the coupons' stored Report files, so they are kept after
			// sending.
			mailCfg.DeleteAtachmentsAfterSend = false;
			// Coupons without a Report are skipped, and a path that appears more than once is
			// attached once.
			mailCfg.AttachmentFiles = coupons
				.Where(it => !String.IsNullOrEmpty(it.Report))
				.Select(it => it.Report)
				.Distinct()
				.ToArray();

			await messageService.SendMessage(mailCfg, order, order);
		}
	}

	public virtual void CreatePdfVoucher(string siteName, DiscountCoupon coupon)
	{
		// If no report UUID is set, or no report is found for the site, the coupon is left without
		// a file.
		if (!String.IsNullOrEmpty(options.GiftVoucherPdfReportUUID))
		{
			var report = reportService.Get(options.GiftVoucherPdfReportUUID!, siteName);
			if (report is not null) {
				// Stores the PDF in the coupon's Report property as voucher.pdf. The stream comes
				// from a delegate that renders the report for this coupon, and any rendering error
				// is logged and rethrown.
				coupon.SetFile(
					it => it.Report, 
					async () => {
						try {
							var ms = new MemoryStream();
							await reportService.GetAsPdf(report, coupon, ms, false);
							return ms;
						} catch (Exception ex) {
							LogHelper.LogException<DiscountService>(ex, "Error create PDF voucher: " + ex.Message);
							throw;
						}
					}, 
					"voucher.pdf"
				);
			}
		}
	}

	/// <summary>
	/// Создаёт GiftVoucher-купоны (без отправки писем).
	/// </summary>
	public virtual void CreateCoupons(
		string siteName,
		params DiscountCoupon[] coupons)
	{
		using var ctx = RepositoryDbContext.Create(options.Repository);
		foreach (var c in coupons) {
			// A code is generated only when it is empty, using GiftVoucherCodeLength; a code set
			// by the caller is kept.
			if (String.IsNullOrEmpty(c.Code))
				c.Code = generateCode(ctx, options.GiftVoucherCodeLength);

			if (String.IsNullOrEmpty(c.Repository))
				c.Repository = options.Repository;
			
			// Runs before Save so the coupon is saved with its Report file already set.
			CreatePdfVoucher(siteName, c);

			ctx.Save(c, false, null);
		}

		// All the coupons are written in a single SaveChanges at the end.
		ctx.SaveChanges();
	}

	public override void AcceptOrder(RepositoryDbContext ctx, Order order, Basket basket)
	{
		base.AcceptOrder(ctx, order, basket);

		// Использование купонов
		var codes = basket.DiscountCodes.ToLower().Split(";", StringSplitOptions.RemoveEmptyEntries);
		for (var i = 0; i < codes.Length; i++) {
			var code = codes[i];
			var coupon = ctx.Set<DiscountCoupon>().FirstOrDefault(it => it.Code!.ToLower() == code);
			// Codes that match no coupon are skipped without error.
			if (coupon is not null) {
				coupon.UseCount = (coupon.UseCount ?? 0) + 1;
				coupon.OrderNumbers = coupon.OrderNumbers.AddWithSeparator(order.Number, ", ");
				ctx.Save(coupon, true, null);
			}
		}
	}

	/// <summary>
	/// Гарантированно уникальный код в указанном репозитории.
	/// По умолчанию 8 символов (можно переопределить options.DefaultCodeLength).
	/// </summary>
	/// <returns>Уникальный код</returns>
	public virtual string GenerateCode(string repository = "base", int? length = null)
	{
		using var ctx = RepositoryDbContext.Create(repository);
		// A null length falls back to DefaultCodeLength, which is 8 by default.
		return generateCode(ctx, length ?? options.DefaultCodeLength);
	}

	/// <summary>
	/// Проверяет, что код уникален. Купон <paramref name="target"/> (если задан) за конфликт не считается.
	/// </summary>
	/// <param name="code">Kód.</param>
	/// <param name="target">Разрешённый конфликт</param>
	/// <returns>Код уникален</returns>
	public virtual bool CheckCode(string code, DiscountCoupon target)
	{
		code = code?.ToLower();
		using var ctx = RepositoryDbContext.Create(target?.Repository ?? "base");
		var existing = ctx.Set<DiscountCoupon>().FirstOrDefault(it => it.Code!.ToLower() == code);
		// A match with the target's own UUID is not a conflict, so a coupon being edited may keep
		// its code.
		return existing is null || existing.UUID == target?.UUID;
	}
}
