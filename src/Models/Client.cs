/*
 * Holds a customer record with optional contact and ICE fields, a type defaulting to
 * "particulier", and the balance still owed.
 */
namespace SyvaLor.Models;
public class Client
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Type { get; set; } = "particulier";
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }
    public string? Ville { get; set; }
    public string? Ice { get; set; }
    public decimal SoldeDu { get; set; }
}
