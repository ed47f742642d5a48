/*
 * Keeps the signed-in user as static state. Reading Utilisateur with nobody signed in throws, so
 * callers such as the receipt builder test EstConnecte first.
 */
using SyvaLor.Models;
namespace SyvaLor.Services;
public static class Session
{
    private static Utilisateur? _utilisateur;
    public static Utilisateur Utilisateur => _utilisateur
        ?? throw new InvalidOperationException("Aucun utilisateur connecté.");

    public static bool EstConnecte => _utilisateur != null;

    public static void Ouvrir(Utilisateur utilisateur) => _utilisateur = utilisateur;
    public static void Fermer() => _utilisateur = null;
}
