/*
 * Loads the playout window's layout: InitializeComponent runs PopulateLayout (PlayoutWindow.PopulateLayout.cs),
 * which builds every control and registers the named ones in the window's name scope, and then
 * reads the named controls back into the fields the rest of the window class works with. The tile
 * frame is the control template of the "tile" buttons that the styles in PopulateLayout set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace PelbeVel;

public partial class PlayoutWindow
{
    private ComboBox RundownBox;
    private TextBox RundownNameBox;
    private Button Button_Lists;
    private Button Button_AddVideo;
    private Button Button_AddAction;
    private Button Button_ImportItem;
    private Button Button_Prev;
    private Button Button_Play;
    private Button Button_Pause;
    private Button Button_Next;
    private Button Button_Stop;
    private Button Button_ViewGrid;
    private Button Button_ViewList;
    private ToggleButton Button_Lock;
    private ToggleButton Button_Schedule;
    private ToggleButton Button_WebControl;
    private Button Button_Countdown;
    private StackPanel SizePanel;
    private Slider ScaleSlider;
    private NumericUpDown DayStartHourBox;
    private NumericUpDown DayStartMinuteBox;
    private NumericUpDown WarningBox;
    private NumericUpDown CriticalBox;
    private TextBlock OnAirLabel;
    private TextBlock OnAirName;
    private TextBlock RemainingText;
    private TextBlock ElapsedText;
    private TextBlock NextName;
    private TextBlock NextScheduledText;
    private ProgressBar ProgressBar;
    private ScrollViewer GridView;
    private ItemsControl TileList;
    private DataGrid ItemGrid;
    private TextBlock EmptyText;
    private ItemsControl WaitList;
    private ItemsControl ProgramButtonList;
    private TextBlock StatusText;

    /// <summary>
    /// Builds the layout and fills the named-control fields from the window's name scope; a
    /// name that PopulateLayout did not register throws here rather than later.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(this);
        var names = NameScope.GetNameScope(this)!;
        RundownBox = names.Get<ComboBox>(nameof(RundownBox));
        RundownNameBox = names.Get<TextBox>(nameof(RundownNameBox));
        Button_Lists = names.Get<Button>(nameof(Button_Lists));
        Button_AddVideo = names.Get<Button>(nameof(Button_AddVideo));
        Button_AddAction = names.Get<Button>(nameof(Button_AddAction));
        Button_ImportItem = names.Get<Button>(nameof(Button_ImportItem));
        Button_Prev = names.Get<Button>(nameof(Button_Prev));
        Button_Play = names.Get<Button>(nameof(Button_Play));
        Button_Pause = names.Get<Button>(nameof(Button_Pause));
        Button_Next = names.Get<Button>(nameof(Button_Next));
        Button_Stop = names.Get<Button>(nameof(Button_Stop));
        Button_ViewGrid = names.Get<Button>(nameof(Button_ViewGrid));
        Button_ViewList = names.Get<Button>(nameof(Button_ViewList));
        Button_Lock = names.Get<ToggleButton>(nameof(Button_Lock));
        Button_Schedule = names.Get<ToggleButton>(nameof(Button_Schedule));
        Button_WebControl = names.Get<ToggleButton>(nameof(Button_WebControl));
        Button_Countdown = names.Get<Button>(nameof(Button_Countdown));
        SizePanel = names.Get<StackPanel>(nameof(SizePanel));
        ScaleSlider = names.Get<Slider>(nameof(ScaleSlider));
        DayStartHourBox = names.Get<NumericUpDown>(nameof(DayStartHourBox));
        DayStartMinuteBox = names.Get<NumericUpDown>(nameof(DayStartMinuteBox));
        WarningBox = names.Get<NumericUpDown>(nameof(WarningBox));
        CriticalBox = names.Get<NumericUpDown>(nameof(CriticalBox));
        OnAirLabel = names.Get<TextBlock>(nameof(OnAirLabel));
        OnAirName = names.Get<TextBlock>(nameof(OnAirName));
        RemainingText = names.Get<TextBlock>(nameof(RemainingText));
        ElapsedText = names.Get<TextBlock>(nameof(ElapsedText));
        NextName = names.Get<TextBlock>(nameof(NextName));
        NextScheduledText = names.Get<TextBlock>(nameof(NextScheduledText));
        ProgressBar = names.Get<ProgressBar>(nameof(ProgressBar));
        GridView = names.Get<ScrollViewer>(nameof(GridView));
        TileList = names.Get<ItemsControl>(nameof(TileList));
        ItemGrid = names.Get<DataGrid>(nameof(ItemGrid));
        EmptyText = names.Get<TextBlock>(nameof(EmptyText));
        WaitList = names.Get<ItemsControl>(nameof(WaitList));
        ProgramButtonList = names.Get<ItemsControl>(nameof(ProgramButtonList));
        StatusText = names.Get<TextBlock>(nameof(StatusText));
    }

    /// <summary>
    /// The frame of a tile button: one content presenter that takes the button's background,
    /// border, corners, padding and content, so the tile styles alone decide its look.
    /// </summary>
    private static Control BuildTileFrame()
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        presenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        presenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        return presenter;
    }
}
