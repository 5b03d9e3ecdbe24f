/*
 * Shows the startup choices and reports the user's pick to the caller through Action and
 * ChosenPath. The button, menu and category handlers all end in Finish, which records the choice
 * and closes the dialog with a true result. A category card either points at a starter file under
 * the app's Templates folder or has no file, and then it leads to the full chooser. The "don't
 * show again" checkbox is loaded from AppSettings when the window is built and written back by the
 * Closing handler.
 */
using System.IO;
using System.Windows;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>The startup view: pick a ready-made template from a category, go blank, open a design, reopen the last one,
/// or start a copy of one.</summary>
public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Array order is the order of the cards in the wrap panel, and this array is the items source
    /// for the grid.
    /// </summary>
    static readonly CategoryCard[] Cards =
    [
        new() {Title = "Shipping Labels",      Glyph = "\uE7B8", TemplateFile = "Despatch_100x100.bratedex",         Tip = "Despatch label 100 × 100 mm"},
        new() {Title = "Edge to Edge Labels",  Glyph = "\uE739", TemplateFile = "EdgeToEdge_Round_59-50.bratedex",   Tip = "Edge-to-edge round 50 mm (double-cut 59)"},
        new() {Title = "Visitor Badges",       Glyph = "\uE779", TemplateFile = "Visitor_Badge_100x75.bratedex",     Tip = "Visitor badge 100 × 75 mm (Front Desk)"},
        new() {Title = "Event Badges",         Glyph = "\uE734", TemplateFile = null,                            Tip = "Lanyard event badge and conference badge — opens the template chooser"},
        new() {Title = "Product Labels",       Glyph = "\uE8EC", TemplateFile = "Jar_Round_50.bratedex",             Tip = "Round jar label 50 mm"},
        new() {Title = "Shelf Tags",           Glyph = "\uE8A9", TemplateFile = "Shelf_Tag_75x32.bratedex",          Tip = "Retail shelf tag 75 × 32 mm"},
        new() {Title = "Fresh Food Labels",    Glyph = "\uE719", TemplateFile = "Food_Product_100x75.bratedex",      Tip = "Food product label 100 × 75 mm"},
        new() {Title = "Wristbands",           Glyph = "\uE895", TemplateFile = "Wristband_30x251.bratedex",         Tip = "Wristband 30 mm with snap-closure combs"},
        new() {Title = "Chemical Labels",      Glyph = "\uE7BA", TemplateFile = "Chemical_GHS_100x150.bratedex",     Tip = "Chemical label 100 × 150 mm (GHS layout)"},
        new() {Title = "Asset Tags",           Glyph = "\uE90F", TemplateFile = "Asset_Tag_50x21.bratedex",          Tip = "Asset tag 50 × 21 mm"},
        new() {Title = "Custom",               Glyph = "\uE713", TemplateFile = null,                            Tip = "Blank label on your own size — opens the template chooser for everything else too"},
    ];

    /// <summary>
    /// None is the default until Finish runs, so a dialog closed by Cancel or X leaves it
    /// unchanged.
    /// </summary>
    public enum ActionKind { None, Blank, OpenDialog, OpenRecent, TemplateCopy, Chooser }

    public sealed class CategoryCard
    {
        public string Title { get; init; } = "";
        public string Glyph { get; init; } = "";
        public string Tip { get; init; } = "";
        public string? TemplateFile { get; init; }   // null = open the template chooser
    }

    /// <summary>What the user picked (read once the dialog returns true).</summary>
    public ActionKind Action { get; private set; }
    /// <summary>File path for the actions that need one (OpenRecent, TemplateCopy).</summary>
    public string? ChosenPath { get; private set; }

    public WelcomeWindow()
    {
        InitializeComponent();
        // The checkbox is the inverse of ShowWelcome, so checked means the dialog should not
        // appear at startup.
        DontShowCheck.IsChecked = !AppSettings.Current.ShowWelcome;
        // Persist the "don't show again" choice when this window closes — Cancel/X would otherwise discard it.
        Closing += (_, _) =>
        {
            // IsChecked is a nullable bool, so both unchecked and indeterminate count as show. The
            // setting is saved only when the value has changed.
            var show = DontShowCheck.IsChecked != true;
            if (AppSettings.Current.ShowWelcome != show)
            {
                AppSettings.Current.ShowWelcome = show;
                AppSettings.Save();
            }
        };
        CategoryGrid.ItemsSource = Cards;
        // This uses the same existence test as OpenLast_Click. With RecentFiles = [deleted,
        // b.bratedex], the button is enabled and reopens b.bratedex.
        LastDesignButton.IsEnabled = AppSettings.Current.RecentFiles.Any(File.Exists);
    }

    static string TemplatesFolder => Path.Combine(AppContext.BaseDirectory, "Templates");

    void Blank_Click(object sender, RoutedEventArgs e) => Finish(ActionKind.Blank);
    void OpenExisting_Click(object sender, RoutedEventArgs e) => Finish(ActionKind.OpenDialog);

    void OpenLast_Click(object sender, RoutedEventArgs e)
    {
        // If every recent file was deleted after the window opened, path is null and the click
        // does nothing, so the dialog stays open.
        var path = AppSettings.Current.RecentFiles.FirstOrDefault(File.Exists);
        if (path is not null) Finish(ActionKind.OpenRecent, path);
    }

    void Category_Click(object sender, RoutedEventArgs e)
    {
        // The item template binds each button's Tag to its own CategoryCard, which is how the card
        // is recovered here.
        if (sender is FrameworkElement fe && fe.Tag is CategoryCard card)
        {
            if (card.TemplateFile is null) { Finish(ActionKind.Chooser); return; }     // no starter: show the whole template library
            // For example, Shelf_Tag_75x32.bratedex resolves to the Templates folder under
            // AppContext.BaseDirectory.
            var path = Path.Combine(TemplatesFolder, card.TemplateFile);
            if (File.Exists(path)) Finish(ActionKind.TemplateCopy, path);
            else Finish(ActionKind.Chooser);                                            // silently fall back to the full library
        }
    }

    /// <summary>
    /// Action and ChosenPath are set before DialogResult because setting DialogResult closes a
    /// window shown with ShowDialog. ChosenPath stays null for Blank, OpenDialog and Chooser.
    /// </summary>
    void Finish(ActionKind action, string? path = null)
    {
        Action = action;
        ChosenPath = path;
        DialogResult = true;
    }

    // Menus on the welcome window — limited to the actions that make sense before any design is open,
    // plus Help → About.
    void MenuOpen_Click(object sender, RoutedEventArgs e) => Finish(ActionKind.OpenDialog);
    /// <summary>
    /// Exit shuts down the application without calling Finish, so Action remains None.
    /// </summary>
    void MenuExit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
    /// <summary>
    /// The About window is modal and owned by this window.
    /// </summary>
    void MenuAbout_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
