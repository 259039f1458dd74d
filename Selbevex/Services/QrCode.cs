using QRCoder;

namespace Selbevex.Services;

/// <summary>
/// A QR code of a text (a sign-in page's address), as the grid of its modules: true for a dark module, indexed
/// [x, y], without the quiet zone around it. Encoded by the QRCoder package at medium error correction.
/// </summary>
public static class QrCode
{
    /// <summary>The modules of <paramref name="text"/>'s QR code; throws when the text is too long for any QR code.</summary>
    public static bool[,] Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        int edge = 17 + 4 * data.Version;
        int quiet = Math.Max(0, (rows.Count - edge) / 2);
        var modules = new bool[edge, edge];
        for (int y = 0; y < edge; y++)
            for (int x = 0; x < edge; x++)
                modules[x, y] = rows[y + quiet][x + quiet];
        return modules;
    }
}
