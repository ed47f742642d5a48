/*
 * Holds the company profile printed on receipts: legal identifiers, contact details, logo path,
 * currency (default MAD) and VAT settings. TicketEscPos reads it through Repository.GetSociete and
 * falls back to a fresh instance with these defaults when none is returned.
 */
using SyvaLor.Services;

namespace SyvaLor.Models;
public class Societe
{
    public string Nom { get; set; } = "";
    public string FormeJuridique { get; set; } = "Auto-entrepreneur";
    public string? Ice { get; set; }
    public string? IfFiscal { get; set; }
    public string? Rc { get; set; }
    public string? RcVille { get; set; }
    public string? Patente { get; set; }
    public string? Cnss { get; set; }
    public decimal? Capital { get; set; }
    public string? Adresse { get; set; }
    public string? Ville { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Rib { get; set; }
    public string? LogoPath { get; set; }
    public string Devise { get; set; } = "MAD";
    public bool TvaActive { get; set; } = true;
    public decimal TauxTvaDefaut { get; set; } = 20m;
}
