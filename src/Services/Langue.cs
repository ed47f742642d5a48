using System.Globalization;
using System.Reflection;
using System.Windows;
using SyvaLor.Data;
namespace SyvaLor.Services;

/// <summary>
/// Textes de l'interface. Chaque langue a son fichier embarqué Langues/{cle}.txt, une ligne
/// « CLE&lt;tabulation&gt;texte » par texte (« \n » y marque un retour à la ligne). Appliquée, la
/// langue met aussi ses textes dans les ressources de l'application, que les écrans lisent par
/// {DynamicResource …} ; T, lui, fonctionne sans application WPF.
/// </summary>
public static class Langue
{
    public const string CleParametre = "langue";
    public const string ParDefaut = "fr";

    public static readonly (string Cle, string LibelleCle, string Drapeau)[] Disponibles =
    {
        ("fr", "M_LangueFrancais", "🇫🇷"),
        ("ar", "M_LangueArabe", "🇲🇦"),
    };

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();

    public static string Actuelle { get; private set; } = ParDefaut;

    /// <summary>Sens de lecture des fenêtres : de droite à gauche en arabe.</summary>
    public static FlowDirection Sens => Actuelle == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Applique la langue enregistrée dans les paramètres (au démarrage).</summary>
    public static void Charger() => Appliquer(Repository.GetParametre(CleParametre) ?? ParDefaut);

    public static void Enregistrer(string cle)
    {
        Repository.SetParametre(CleParametre, cle);
        Appliquer(cle);
    }

    private static void Appliquer(string cle)
    {
        Actuelle = Disponibles.Any(l => l.Cle == cle) ? cle : ParDefaut;
        var application = Application.Current;
        foreach (var (cleTexte, texte) in Table(Actuelle)) application.Resources[cleTexte] = texte;
        foreach (Window fenetre in application.Windows) fenetre.FlowDirection = Sens;
    }

    /// <summary>
    /// Le texte de la langue actuelle, mis en forme avec <paramref name="args"/> ; une clé inconnue
    /// donne la clé elle-même.
    /// </summary>
    public static string T(string cle, params object?[] args)
    {
        string texte = Table(Actuelle).TryGetValue(cle, out var t) ? t : cle;
        return args.Length == 0 ? texte : string.Format(CultureInfo.CurrentCulture, texte, args);
    }

    /// <summary>Le texte français, quelle que soit la langue : le ticket s'imprime en Latin-1.</summary>
    public static string Francais(string cle) => Table(ParDefaut).GetValueOrDefault(cle, cle);

    private static Dictionary<string, string> Table(string langue)
    {
        lock (Tables)
        {
            if (Tables.TryGetValue(langue, out var table)) return table;
            table = new Dictionary<string, string>();
            using var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyvaLor.Langues.{langue}.txt");
            if (flux != null)
            {
                using var lecteur = new StreamReader(flux);
                while (lecteur.ReadLine() is { } ligne)
                {
                    int tab = ligne.IndexOf('\t');
                    if (tab > 0 && !ligne.StartsWith('#'))
                        table[ligne[..tab]] = ligne[(tab + 1)..].Replace("\\n", "\n");
                }
            }
            return Tables[langue] = table;
        }
    }
}
