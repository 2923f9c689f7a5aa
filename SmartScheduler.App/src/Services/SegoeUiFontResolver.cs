using System.IO;
using PdfSharp.Fonts;

namespace SmartScheduler.App.Services;

/// <summary>
/// The fonts of the History PDF export: "Segoe UI", regular and bold, from the system fonts
/// folder. The PDFsharp build the App uses resolves no fonts by itself.
/// </summary>
public sealed class SegoeUiFontResolver : IFontResolver
{
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        string.Equals(familyName, "Segoe UI", StringComparison.OrdinalIgnoreCase)
            ? new FontResolverInfo(bold ? "segoeuib.ttf" : "segoeui.ttf")
            : null;

    public byte[]? GetFont(string faceName) =>
        File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName));
}
