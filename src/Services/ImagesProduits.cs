using System.Windows.Media.Imaging;
using SyvaLor.Data;
namespace SyvaLor.Services;

/// <summary>
/// Photos des produits et logo de la société, copiés dans un dossier « images » à côté de la base
/// (il est repris par les sauvegardes). La base ne garde que le nom du fichier.
/// </summary>
public static class ImagesProduits
{
    public static string Dossier => Path.Combine(Path.GetDirectoryName(Database.DbPath)!, "images");

    /// <summary>
    /// Copie l'image choisie sous un nom unique et renvoie ce nom, à enregistrer en base ; un fichier
    /// qui ne se décode pas comme une image lève une exception et n'est pas copié.
    /// </summary>
    public static string Enregistrer(string cheminSource)
    {
        _ = Decoder(Path.GetFullPath(cheminSource));
        Directory.CreateDirectory(Dossier);
        string nom = Guid.NewGuid().ToString("N") + Path.GetExtension(cheminSource).ToLowerInvariant();
        File.Copy(cheminSource, Path.Combine(Dossier, nom));
        return nom;
    }

    /// <summary>La première image du fichier, lue en entier ; un fichier qui n'est pas une image lève une exception.</summary>
    public static BitmapSource Decoder(string chemin)
        => BitmapDecoder.Create(new Uri(chemin), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

    public static string? CheminComplet(string? nomFichier)
        => string.IsNullOrWhiteSpace(nomFichier) ? null : Path.Combine(Dossier, nomFichier);

    /// <summary>L'image décodée à la largeur donnée, ou null si le fichier manque ou ne se lit pas.</summary>
    public static BitmapImage? Charger(string? nomFichier, int largeur)
    {
        var chemin = CheminComplet(nomFichier);
        if (chemin == null || !File.Exists(chemin)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file now, so the picture file is not kept locked.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = largeur;
            image.UriSource = new Uri(chemin);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
}
