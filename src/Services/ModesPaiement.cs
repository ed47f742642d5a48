namespace SyvaLor.Services;

/// <summary>Modes de paiement enregistrés dans paiements.mode ; le premier (espèces) est le défaut.</summary>
public static class ModesPaiement
{
    private static readonly Dictionary<string, string> Cles = new()
    {
        ["espèces"] = "M_ModeEspeces", ["chèque"] = "M_ModeCheque", ["effet"] = "M_ModeEffet",
    };

    public static readonly string[] Codes = Cles.Keys.ToArray();

    /// <summary>Clé du libellé d'un mode ; un mode inconnu est sa propre clé.</summary>
    public static string CleDe(string code) => Cles.GetValueOrDefault(code, code);

    public static string Libelle(string code) => Langue.T(CleDe(code));
}
