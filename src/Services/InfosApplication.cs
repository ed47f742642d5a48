using System.Diagnostics;
using System.Reflection;
namespace SyvaLor.Services;

/// <summary>Version du programme, éditeur et moyens de le contacter.</summary>
public static class InfosApplication
{
    public const string Editeur = "TalnoVio SARL";
    public const string EmailAffichage = "contact@example.com";
    public const string TelephoneAffichage = "+212 600 000 000";
    public const string LienWhatsApp = "https://wa.me/212600000000";
    public const string LienEmail = "mailto:" + EmailAffichage;

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public static string Signature => "SyvaLor — " + Editeur;

    /// <summary>Lien WhatsApp vers l'éditeur, avec l'identifiant machine à qui demander une clé.</summary>
    public static string LienWhatsAppLicence(string machineId)
        => LienWhatsApp + "?text=" + Uri.EscapeDataString(Langue.T("M_DemandeLicence", machineId));

    /// <summary>Ouvre un lien (web, mailto:, tel:) avec l'application associée du système.</summary>
    public static void OuvrirLien(string lien) => Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true });
}
