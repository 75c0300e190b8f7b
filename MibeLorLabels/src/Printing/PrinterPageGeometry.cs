/*
 * Groups a printer page's size, printable origin, extent and resolution.
 */
using System.Windows;

namespace MibeLor.Labels.Printing;

public sealed record PrinterPageGeometry(double Width, double Height, double Left, double Top, double ExtentWidth, double ExtentHeight, int Dpi);
