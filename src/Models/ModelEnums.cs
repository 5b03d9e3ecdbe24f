/*
 * The enumerations the label model uses. Templates store them by name (TemplateSerializer writes
 * enums as strings), so the order of members only matters where a zero value is relied on.
 */
namespace Bratedex.LabelStudio.Models;

/// <summary>
/// Which ink pass an element prints in: the ordinary colour pass, or a spot white / spot clear
/// pass on printers that have one.
/// </summary>
public enum LayerType { Standard, SpotWhite, SpotClear }

/// <summary>
/// Shape of a label's outer cut or inner cut. Rectangle is the zero value, so new stock is a
/// rectangle; None is used only for the inner cut of single-cut stock.
/// </summary>
public enum MediaShape { Rectangle, None, Ellipse, Circle, Round, Custom }

public enum TextAlign { Left, Center, Right }

public enum BarcodeSymbology { Code128, Code39, EAN13, EAN8, UPCA, ITF14, QRCode, DataMatrix, PDF417 }

/// <summary>How an image fills its box: letterboxed, stretched, or covering the box with the overflow cropped.</summary>
public enum ImageFit { Uniform, Stretch, Fill }

public enum ShapeKind { Rectangle, Ellipse, Circle, Arc, Line, Triangle, Star, Polygon, Arrow }

/// <summary>What a placeholder stands for until the real content is put in at print time.</summary>
public enum PlaceholderKind { Image }
