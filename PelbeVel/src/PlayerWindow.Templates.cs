/*
 * Builds the player's file tiles and group panels in code for a partial window class whose
 * handlers and resources live alongside it. Top-level lists use FileItemTemplate and group lists
 * use GroupItemTemplate, and each group embeds its own wrapping list of tiles made by the same
 * CreateFileItem. All elements bind to their data context, so a group object must expose
 * IsExpanded, Name, HeaderText, IsRenaming, IsNotRenaming, Members and IsEmpty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelbeVel;

public partial class PlayerWindow : Window
{
	/// <summary>
	/// A new template is built on each read; top-level tiles get Tag "0" while tiles inside a group
	/// get "1", so handlers shared by both can tell them apart.
	/// </summary>
	private IDataTemplate FileItemTemplate => new FuncDataTemplate<object>((_, _) => CreateFileItem("0"));

	private IDataTemplate GroupItemTemplate => new FuncDataTemplate<object>((_, _) => CreateGroupItem());

	/// <summary>
	/// Returns a fixed 230-wide tile whose text binds to the whole data item through the NoExtConv
	/// resource; if that resource is missing or not a converter, the item is shown unconverted.
	/// </summary>
	private Control CreateFileItem(string tag)
	{
		var border = new Border
		{
			Padding = new Thickness(8, 8, 4, 8),
			Cursor = new Cursor(StandardCursorType.Hand),
			Tag = tag,
			MinWidth = 230,
			Width = 230
		};
		border.Classes.Add("fileItem");
		border.Loaded += OnFileItemLoaded;

		var text = new TextBlock
		{
			FontSize = 12,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		text.Bind(TextBlock.TextProperty, new Binding
		{
			Converter = this.FindResource("NoExtConv") as IValueConverter
		});
		border.Child = text;

		return border;
	}

	private Control CreateGroupItem()
	{
		var expander = new Expander
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 0, 0, 4)
		};
		// TwoWay writes UI expand and collapse back to the group, and Tag carries the group's Name
		// for the drag handlers below.
		expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
		expander.Bind(Control.TagProperty, new Binding("Name"));
		DragDrop.SetAllowDrop(expander, true);
		expander.AddHandler(DragDrop.DragEnterEvent, OnGroupDragEnter);
		expander.AddHandler(DragDrop.DragLeaveEvent, OnGroupDragLeave);
		expander.AddHandler(DragDrop.DragOverEvent, OnGroupDragOver);
		expander.AddHandler(DragDrop.DropEvent, OnGroupDrop);

		var header = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

		var headerText = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		headerText.Bind(TextBlock.TextProperty, new Binding("HeaderText"));
		// The label and the rename box share one grid cell, and only the IsNotRenaming and
		// IsRenaming values decide which one shows.
		headerText.Bind(Visual.IsVisibleProperty, new Binding("IsNotRenaming"));
		header.Children.Add(headerText);

		var renameBox = new TextBox
		{
			VerticalAlignment = VerticalAlignment.Center,
			MinHeight = 0,
			Padding = new Thickness(2)
		};
		// TwoWay writes the edited text straight into Name, which also refreshes the expander's
		// Tag.
		renameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
		renameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
		renameBox.KeyDown += OnRenameTextBoxKeyDown;
		renameBox.LostFocus += OnRenameTextBoxLostFocus;
		header.Children.Add(renameBox);

		expander.Header = header;

		var content = new Grid
		{
			Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1E2637))
		};

		var files = new ItemsControl
		{
			ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
			ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateFileItem("1"))
		};
		files.Bind(ItemsControl.ItemsSourceProperty, new Binding("Members"));
		// The file list and the empty placeholder share one cell and are shown by opposite values
		// of IsEmpty.
		files.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));
		content.Children.Add(files);

		var emptyGroup = new Border
		{
			Padding = new Thickness(8),
			Cursor = new Cursor(StandardCursorType.Hand),
			Tag = "1"
		};
		emptyGroup.Classes.Add("emptyGroup");
		emptyGroup.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
		emptyGroup.PointerPressed += OnEmptyGroupClick;
		emptyGroup.Child = new TextBlock
		{
			Text = "(empty - click to select)",
			FontSize = 11,
			FontStyle = FontStyle.Italic,
			Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF888888))
		};
		content.Children.Add(emptyGroup);

		expander.Content = content;

		return expander;
	}
}
