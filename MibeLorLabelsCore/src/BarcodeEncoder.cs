/*
 * Generates random internal codes and turns printable ASCII text into Code 128 bar modules.
 */
using System.Security.Cryptography;
using ZXing.Common;
using ZXing.OneD;

namespace MibeLor.Labels.Core;

public static class BarcodeEncoder
{
    /// <summary>Creates non-sequential internal numbers that avoid common public EAN-13 prefixes.</summary>
    public static string NewInternalCode() => "29" + string.Concat(Enumerable.Range(0, 14).Select(_ => RandomNumberGenerator.GetInt32(10)));
    public static bool CanEncode(string code) => code.Length is > 0 and <= 80 && code.All(c => c is >= ' ' and <= '~');
    public static bool[] Modules(string code)
    {
        if (!CanEncode(code)) throw new InvalidDataException("El código debe contener de 1 a 80 caracteres imprimibles compatibles.");
        var source = new Code128Writer().encode(code);
        // Ten false modules on each side act as a blank quiet zone, so an n-module symbol becomes
        // n+20.
        var modules = new bool[source.Length + 20];
        source.CopyTo(modules, 10);
        return modules;
    }
}
