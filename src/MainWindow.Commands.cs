/*
 * The command half of the designer window: loading and stepping through data, printing, preview,
 * export, and the tool windows opened from the menus.
 */
namespace Bratedex.LabelStudio;

public partial class MainWindow
{
}
