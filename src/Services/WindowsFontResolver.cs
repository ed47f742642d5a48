/*
 * Resolves PDFsharp fonts by ignoring the requested family and picking one of four Arial files by
 * bold and italic, which GetFont reads from the system fonts folder.
 */
using PdfSharp.Fonts;
namespace SyvaLor.Services;
internal class WindowsFontResolver : IFontResolver
{
    private static readonly string FontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontsDir, faceName));
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        string face = isBold
            ? (isItalic ? "arialbi.ttf" : "arialbd.ttf")
            : (isItalic ? "ariali.ttf" : "arial.ttf");
        return new FontResolverInfo(face);
    }
}
