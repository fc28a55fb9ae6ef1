// Stand-in of the host's web services (Elvavex.Web.*): order states, mail to a pickup folder and a
// plain PDF renderer. Not the real host; only what the Discounts module calls.
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Shop.Models;
using Elvavex.Shop.Services;
using Elvavex.Web.Config;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Web
{
	public interface IStateManager
	{
		Task ChangeOrderStateAsync(Order order, string orderState, bool sendMails = true);
	}

	/// <summary>A state change goes to the state service with the highest priority.</summary>
	public class StateManager(IServiceProvider provider) : IStateManager
	{
		public Task ChangeOrderStateAsync(Order order, string orderState, bool sendMails = true)
			=> provider.GetServices<IStateService>().MaxBy(it => it.Priority)!.ChangeOrderStateAsync(order, orderState, sendMails);
	}
}

namespace Elvavex.Web.EventBus
{
	public interface IScopedEventBus { }
	public class ScopedEventBus : IScopedEventBus { }
}

namespace Elvavex.Web.Services.Membership
{
	public interface IMembershipService { }
}

namespace Elvavex.Web.Config
{
	public class MailConfig : IPersistable
	{
		public string? SiteName { get; set; }
		public string? UUID { get; set; }
		public string? From { get; set; }
		public string? Subject { get; set; }
		public string? Body { get; set; }
		/// <summary>Paths relative to the data folder (or absolute).</summary>
		public string[] AttachmentFiles { get; set; } = [];
		public bool DeleteAtachmentsAfterSend { get; set; }
	}

	/// <summary>A stored report: a text template with {Property} placeholders.</summary>
	public class Report : IPersistable
	{
		public string? SiteName { get; set; }
		public string? UUID { get; set; }
		public string? Template { get; set; }
	}
}

namespace Elvavex.Web.Services
{
	static class Template
	{
		/// <summary>Fills each {Property} placeholder from the model.</summary>
		public static string Fill(string? template, object model) => Regex.Replace(template ?? "", @"\{(\w+)\}",
			m => model.GetType().GetProperty(m.Groups[1].Value)?.GetValue(model)?.ToString() ?? m.Value);
	}

	public class MessageService
	{
		public static string PickupFolder => Path.Combine(RepositoryDbContext.DataFolder, "mail");

		/// <summary>Writes the mail as an .eml file into the pickup folder, to the order's e-mail.</summary>
		public Task SendMessage(MailConfig config, object model, Order order)
		{
			var files = config.AttachmentFiles.Select(it => Path.Combine(RepositoryDbContext.DataFolder, it)).ToArray();
			using (var message = new MailMessage(config.From!, order.Email!, Template.Fill(config.Subject, model), Template.Fill(config.Body, model)))
			{
				foreach (var file in files)
					message.Attachments.Add(new Attachment(file));
				Directory.CreateDirectory(PickupFolder);
				using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = PickupFolder };
				client.Send(message);
			}
			if (config.DeleteAtachmentsAfterSend)
				foreach (var file in files) File.Delete(file);
			return Task.CompletedTask;
		}
	}

	/// <summary>A renderer stand-in: one page of plain PDF text in Helvetica.</summary>
	public class ReportService
	{
		public Report? Get(string uuid, string? siteName) => PersistableHelper.AsActual(new Report { UUID = uuid, SiteName = siteName }, false);

		public async Task GetAsPdf(Report report, object model, Stream stream, bool landscape)
		{
			var lines = Template.Fill(report.Template, model).Split('\n')
				.Select(it => "(" + it.TrimEnd('\r').Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
			var text = "BT /F1 12 Tf 14 TL 50 800 Td " + string.Join(" ", lines) + " ET";
			string[] objects = [
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
				"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
				$"<< /Length {Encoding.Latin1.GetByteCount(text)} >>\nstream\n{text}\nendstream"];
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (var i = 0; i < objects.Length; i++)
			{
				offsets.Add(pdf.Length);
				pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			var xref = pdf.Length;
			pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
			offsets.ForEach(it => pdf.Append($"{it:D10} 00000 n \n"));
			pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			await stream.WriteAsync(Encoding.Latin1.GetBytes(pdf.ToString()));
		}
	}
}
