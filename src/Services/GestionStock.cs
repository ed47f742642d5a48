using SyvaLor.Data;
namespace SyvaLor.Services;

/// <summary>
/// Gestion du stock, activée par défaut : désactivée, les documents ne font plus aucun mouvement.
/// </summary>
public static class GestionStock
{
    public const string CleParametre = "gestion_stock";

    public static bool Active => Repository.GetParametre(CleParametre) != "0";

    public static void Definir(bool active) => Repository.SetParametre(CleParametre, active ? "1" : "0");
}
