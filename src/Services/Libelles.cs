namespace SyvaLor.Services;

/// <summary>Codes enregistrés en base (types, statuts, rôles) et leurs libellés traduits.</summary>
public static class Libelles
{
    /// <summary>Un code et la clé de son libellé ; seul le libellé est traduit.</summary>
    public sealed record Option(string Code, string Cle)
    {
        public string Libelle => Langue.T(Cle);
        public override string ToString() => Libelle;
    }

    public static readonly string[] StatutsVente = { "brouillon", "validé", "partiel", "payé", "annulé" };
    public static readonly string[] StatutsAchat = { "brouillon", "validé", "annulé" };
    public static readonly string[] Roles = { "admin", "caissier" };
    public static readonly string[] TypesProduit = { "produit", "service" };

    private static readonly Dictionary<string, string> Cles = new()
    {
        ["devis"] = "M_TypeDevis", ["facture"] = "M_TypeFacture", ["bl"] = "M_TypeBl",
        ["avoir"] = "M_TypeAvoir", ["ticket"] = "M_TypeTicket",
        ["bc"] = "M_TypeBc", ["br"] = "M_TypeBr", ["facture_achat"] = "M_TypeFactureAchat",
        ["brouillon"] = "M_StatutBrouillon", ["validé"] = "M_StatutValide", ["partiel"] = "M_StatutPartiel",
        ["payé"] = "M_StatutPaye", ["annulé"] = "M_StatutAnnule",
        ["admin"] = "M_RoleAdmin", ["caissier"] = "M_RoleCaissier",
        ["produit"] = "M_TypeProduit", ["service"] = "M_TypeService",
    };

    public static string ToutesCategories => Langue.T("M_ToutesCategories");

    /// <summary>Libellé traduit d'un code ; un code inconnu est rendu tel quel.</summary>
    public static string De(string code) => Langue.T(Cle(code));

    public static Option[] Options(IEnumerable<string> codes) => codes.Select(c => new Option(c, Cle(c))).ToArray();

    private static string Cle(string code) => Cles.GetValueOrDefault(code, code);
}
