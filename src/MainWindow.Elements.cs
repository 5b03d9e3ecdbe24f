/*
 * The element half of the designer window: inserting text, barcodes, images, placeholders, shapes
 * and symbols, selecting and moving them on the canvas, and the properties panel bound to the
 * selected element.
 */
namespace Bratedex.LabelStudio;

public partial class MainWindow
{
}
