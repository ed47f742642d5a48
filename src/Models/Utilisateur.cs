/*
 * Holds an application user: display name, login identifier, role defaulting to "caissier", and an
 * active flag.
 */
namespace SyvaLor.Models;
public class Utilisateur
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Identifiant { get; set; } = "";
    public string Role { get; set; } = "caissier";
    public bool Actif { get; set; } = true;
}
