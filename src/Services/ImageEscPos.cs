using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace SyvaLor.Services;

/// <summary>Conversion d'une image en commande raster ESC/POS (GS v 0), en noir et blanc.</summary>
public static class ImageEscPos
{
    /// <summary>
    /// L'image enregistrée <paramref name="logo"/> (nom rendu par ImagesProduits), réduite pour tenir
    /// dans la taille donnée en points ; null si elle manque ou ne se lit pas.
    /// </summary>
    public static byte[]? Raster(string logo, int largeurMaxPoints, int hauteurMaxPoints)
    {
        var chemin = ImagesProduits.CheminComplet(logo);
        if (chemin == null || !File.Exists(chemin)) return null;
        BitmapSource source;
        try { source = ImagesProduits.Decoder(chemin); }
        catch { return null; }

        double echelle = Math.Min(1.0, Math.Min(
            (double)largeurMaxPoints / source.PixelWidth, (double)hauteurMaxPoints / source.PixelHeight));
        if (echelle < 1.0) source = new TransformedBitmap(source, new ScaleTransform(echelle, echelle));
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int largeur = bgra.PixelWidth, hauteur = bgra.PixelHeight;
        var pixels = new byte[largeur * hauteur * 4];
        bgra.CopyPixels(pixels, largeur * 4, 0);

        int octetsParLigne = (largeur + 7) / 8;
        var sortie = new List<byte>
        {
            0x1D, 0x76, 0x30, 0x00,
            (byte)(octetsParLigne & 0xFF), (byte)(octetsParLigne >> 8), (byte)(hauteur & 0xFF), (byte)(hauteur >> 8),
        };
        for (int y = 0; y < hauteur; y++)
        {
            for (int octet = 0; octet < octetsParLigne; octet++)
            {
                byte valeur = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = octet * 8 + bit;
                    if (x >= largeur) break;
                    int i = (y * largeur + x) * 4;
                    // A dot is printed for an opaque pixel darker than mid-grey; transparency is paper.
                    double luminance = 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
                    if (pixels[i + 3] >= 128 && luminance < 128) valeur |= (byte)(0x80 >> bit);
                }
                sortie.Add(valeur);
            }
        }
        return sortie.ToArray();
    }
}
