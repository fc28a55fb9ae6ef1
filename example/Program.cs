// The host's part: registers the host stand-in and the Discounts module, then runs each job once.
using Elvavex.Helpers;
using Elvavex.Services;
using Elvavex.WebModules.Services;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection().AddElvavexShop();
services.AddElvavexDiscounts(o => { o.AllowGiftVouchers = true; return o; });
var provider = services.BuildServiceProvider();
foreach (var schema in provider.GetServices<ISchemaConfigureService>())
	schema.Configure("base");

foreach (var item in SidebarService.ItemServices.Select(it => it.Item))
	Console.WriteLine($"Sidebar: {item.Text} > {string.Join(", ", item.SubItems.Select(it => $"{it.Text} ({it.To})"))}");
