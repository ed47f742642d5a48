/*
 * Shared base for the database tests. A module initializer points the application-data folder at a
 * per-run temporary folder. Each test's constructor wipes the database folder, closes any session
 * and reinitializes the database and the licence. Parallel runs are disabled because all tests
 * share this static state and folder.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using SyvaLor.Data;
using SyvaLor.Licensing;
using SyvaLor.Models;
using SyvaLor.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyvaLor.Tests;

/// <summary>Chaque test part d'une base neuve, dans un %AppData% temporaire propre aux tests.</summary>
public abstract class Base
{
    /// <summary>
    /// A new GUID per run keeps separate runs from sharing a folder.
    /// </summary>
    private static readonly string AppData = Path.Combine(Path.GetTempPath(), "syvalor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void RedirigerAppData()
    {
        Directory.CreateDirectory(AppData);
        // On Linux, SpecialFolder.ApplicationData follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    protected Base()
    {
        // Pooled connections keep the database file open, which would stop the delete below.
        SqliteConnection.ClearAllPools();
        string dossier = Path.GetDirectoryName(Database.DbPath)!;
        if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        // Closes any session so no user stays logged in from the previous test.
        Session.Fermer();
        Database.Initialize();
        LicenceManager.Initialize();
    }

    /// <summary>Connecte le premier administrateur, comme après la connexion.</summary>
    protected static Utilisateur ConnecterAdmin()
    {
        // The seeded account signs in as admin/admin. The must-change-password flag is ignored
        // here.
        var (admin, _) = Repository.Authentifier("admin", "admin");
        Session.Ouvrir(admin!);
        return admin!;
    }

    protected static Produit NouveauProduit(string nom, decimal prixVente = 100m, decimal prixAchat = 60m)
    {
        var p = new Produit { Nom = nom, PrixVenteHt = prixVente, PrixAchatHt = prixAchat, TauxTva = 20m };
        // The new id is written back so that lines can point to the product.
        p.Id = Repository.SaveProduit(p);
        return p;
    }

    protected static VenteLigne Ligne(Produit p, decimal quantite) => new()
    {
        ProduitId = p.Id, Description = p.Nom, Quantite = quantite, PrixHt = p.PrixVenteHt, TauxTva = p.TauxTva,
    };

    protected static Vente NouvelleVente(string type, string statut, params VenteLigne[] lignes) => new()
    {
        Type = type, Statut = statut, DateDocument = DateTime.Now.ToString("yyyy-MM-dd"), Lignes = lignes.ToList(),
    };

    /// <summary>
    /// Only $p is bound, so the SQL must use that parameter. COUNT comes back as a long.
    /// </summary>
    protected static object? Scalaire(string sql, int produitId)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$p", produitId);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Single throws if the id is not among the listed products.
    /// </summary>
    protected static decimal Stock(int produitId) => Repository.ListProduits().Single(p => p.Id == produitId).StockTotal;
}
