// Stand-in of the host's admin (Elvavex.Web.Models.*, sidebar, icons): editables, the content grid
// page and its form. Not the real host; only what the Discounts module calls.
using System.Linq.Expressions;
using System.Reflection;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Models.SideBar;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Enumerables
{
	public enum Material { Discount, Confirmation_number }
}

namespace Elvavex.Web.Models
{
	public enum GridFieldType { Text, Link }
	public enum EditFieldType { Text, Int, Float, DateTime }

	public class FloatEditOptions
	{
		public int Decimals { get; set; }
	}

	public class EnumEditOptions
	{
		/// <summary>Changes the choices (value, description) before they are offered.</summary>
		public Action<Dictionary<int, string>>? FilterItems { get; set; }
	}

	public class EditableContext
	{
		public bool ForCreate { get; set; }
		public object? Target { get; set; }
		public T? GetTarget<T>() where T : class => Target as T;
	}

	public class EditableOptions
	{
		public bool AllowAutosave { get; set; }
		public bool AllowPopupEdit { get; set; }
		public bool AllowPopupCreate { get; set; }
		public bool AllowDelete { get; set; }
		public string? DeleteConfirm { get; set; }
		public string? EditTitle { get; set; }
	}

	public class EditableFieldInfo(PropertyInfo property)
	{
		public PropertyInfo Property { get; } = property;
		public string? Title { get; private set; }
		public int? GridOrder { get; protected set; }
		public Func<object, object?>? GridFormat { get; protected set; }
		public Dictionary<int, string>? Choices { get; private set; }
		public List<(string Text, Func<EditableFieldInfo, object?, Task> OnClick)> Buttons { get; } = [];
		string? notNullMessage;
		readonly List<(Func<EditableFieldInfo, object?, object?, bool> Check, string Message)> validations = [];

		public EditableFieldInfo WithTitle(string title, string? description = null) { Title = title; return this; }
		public EditableFieldInfo WithNotNull(string message) { notNullMessage = message; return this; }
		public EditableFieldInfo WithValidation(Func<EditableFieldInfo, object?, object?, bool> check, string message) { validations.Add((check, message)); return this; }
		public EditableFieldInfo WithButton(string text, Func<EditableFieldInfo, object?, Task> onClick) { Buttons.Add((text, onClick)); return this; }
		// The form's look (editor, label, group) is the host's renderer's and is not kept here.
		public EditableFieldInfo WithEditor(EditFieldType editor, object? options = null) => this;
		public EditableFieldInfo WithHtmlEditor() => this;
		public EditableFieldInfo WithoutLabel() => this;
		public EditableFieldInfo WithGroup(string group) => this;
		public EditableFieldInfo If(bool condition, Func<EditableFieldInfo, EditableFieldInfo> then) => condition ? then(this) : this;

		public EditableFieldInfo WithEnumEditor<TEnum>(Func<EnumEditOptions, EnumEditOptions> configure) where TEnum : struct, Enum
		{
			Choices = Enum.GetValues<TEnum>().ToDictionary(it => Convert.ToInt32(it), it => it.GetEnumDescription());
			configure(new EnumEditOptions()).FilterItems?.Invoke(Choices);
			return this;
		}

		public object? GetValue(object? target) => target is null ? null : Property.GetValue(target);
		public void SetValue(object? target, object? value) { if (target is not null) Property.SetValue(target, value); }

		/// <summary>The messages of WithNotNull and of each failed WithValidation.</summary>
		public IEnumerable<string> Validate(object target)
		{
			var value = GetValue(target);
			if (notNullMessage is not null && (value is null || value as string == ""))
				return [notNullMessage];
			return validations.Where(it => !it.Check(this, value, target)).Select(it => it.Message).ToList();
		}
	}

	public class EditableFieldInfo<T>(PropertyInfo property) : EditableFieldInfo(property)
	{
		public EditableFieldInfo WithGrid(int order, GridFieldType type, Func<T, object?>? format = null, bool sortable = false)
		{
			GridOrder = order;
			GridFormat = format is null ? null : it => format((T)it);
			return this;
		}
	}

	public abstract class ContentEditable<T> where T : ContentBase
	{
		public abstract IEnumerable<EditableFieldInfo> GetFields(EditableContext context);
		public virtual EditableOptions GetOptions(EditableContext context) => new();

		protected EditableFieldInfo<TContent> Field<TContent>(Expression<Func<TContent, object?>> property)
			=> new((PropertyInfo)((property.Body as UnaryExpression)?.Operand as MemberExpression ?? (MemberExpression)property.Body).Member);
	}
}

namespace Elvavex.Web.Models.Admin
{
	public interface IAdminPageService
	{
		string Slug { get; }
		/// <summary>The grid: a row of column titles, then a row for each stored item.</summary>
		List<string?[]> GetGrid(string repository = "base");
	}

	public class ContentGridAdminPageService<T>(IServiceProvider provider, string slug) : IAdminPageService where T : ContentBase, new()
	{
		public string Slug => slug;
		ContentEditable<T> editable => provider.GetRequiredService<ContentEditable<T>>();

		public List<string?[]> GetGrid(string repository = "base")
		{
			var columns = editable.GetFields(new EditableContext()).Where(it => it.GridOrder is not null).OrderBy(it => it.GridOrder).ToList();
			using var ctx = RepositoryDbContext.Create(repository);
			return [
				columns.Select(it => it.Title).ToArray(),
				.. ctx.Set<T>().AsEnumerable().Select(item => columns.Select(it => (it.GridFormat?.Invoke(item) ?? it.GetValue(item))?.ToString()).ToArray())];
		}

		/// <summary>The unsaved item that the create form edits.</summary>
		public T CreateDummy() => new() { IsDummy = true };

		public EditableContext GetContext(T? target) => new() { ForCreate = target?.IsDummy ?? true, Target = target };
		public List<EditableFieldInfo> GetFields(T? target) => editable.GetFields(GetContext(target)).ToList();
		public EditableOptions GetOptions(T? target) => editable.GetOptions(GetContext(target));

		/// <summary>Validates the item through the editable's fields and stores it when valid; returns the messages.</summary>
		public List<string> Save(T item)
		{
			var messages = GetFields(item).SelectMany(it => it.Validate(item)).ToList();
			if (messages.Count > 0) return messages;
			using var ctx = RepositoryDbContext.Create(item.Repository ?? "base");
			ctx.Save(item, true, null);
			item.IsDummy = false;
			return messages;
		}
	}
}

namespace Elvavex.Web.Models.SideBar
{
	public class SidebarItem
	{
		public string? Text { get; set; }
		public string? To { get; set; }
		public Enumerables.Material Icon { get; set; }
		public List<SidebarItem> SubItems { get; set; } = [];
	}

	public class SideBarItemService(int priority, SidebarItem item)
	{
		public int Priority => priority;
		public SidebarItem Item => item;
	}
}

namespace Elvavex.WebModules.Services
{
	public static class SidebarService
	{
		public static List<SideBarItemService> ItemServices { get; } = [];
	}
}
