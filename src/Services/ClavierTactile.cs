using SyvaLor.Data;
namespace SyvaLor.Services;

/// <summary>Affichage du clavier virtuel (écrans tactiles), désactivé par défaut.</summary>
public static class ClavierTactile
{
    public const string CleParametre = "clavier_tactile";

    public static bool Actif => Repository.GetParametre(CleParametre) == "1";

    public static void Definir(bool actif) => Repository.SetParametre(CleParametre, actif ? "1" : "0");
}
