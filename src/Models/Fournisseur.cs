/*
 * Holds a supplier record: a name plus optional phone, email, address, city and ICE fields.
 */
namespace SyvaLor.Models;
public class Fournisseur
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }
    public string? Ville { get; set; }
    public string? Ice { get; set; }
}
