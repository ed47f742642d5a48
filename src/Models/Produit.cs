/*
 * Defines product categories and products. A product carries purchase and sale prices before tax,
 * a VAT rate defaulting to 20, stock settings and a derived sale price with tax.
 */
namespace SyvaLor.Models;
public class Categorie
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public override string ToString() => Nom;
}

public class Produit
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Reference { get; set; }
    public string? CodeBarre { get; set; }
    public int? CategorieId { get; set; }
    public string? CategorieNom { get; set; }
    public string Type { get; set; } = "produit";
    public decimal PrixAchatHt { get; set; }
    public decimal PrixVenteHt { get; set; }
    public decimal TauxTva { get; set; } = 20m;
    public string Unite { get; set; } = "pièce";
    public bool GereStock { get; set; } = true;
    public decimal StockMin { get; set; }
    public decimal StockTotal { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>
    /// Rounded to two decimals with Math.Round's default midpoint-to-even rule, e.g. 10.99 at 20%
    /// gives 13.188, kept as 13.19.
    /// </summary>
    public decimal PrixVenteTtc => Math.Round(PrixVenteHt * (1m + TauxTva / 100m), 2);
}
