/*
 * Tests sign-in and accounts: forced password change, refusal of wrong passwords and inactive
 * accounts, unique identifiers and the count of active admins.
 */
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class ComptesTests : Base
{
    [Fact]
    public void PremierCompte_ImposeUnNouveauMotDePasse()
    {
        // The identifier matches regardless of case. The initial password must be changed.
        var (admin, aChanger) = Repository.Authentifier("ADMIN", "admin");
        Assert.Equal("admin", admin!.Role);
        Assert.True(aChanger);

        Repository.DefinirMotDePasse(admin.Id, "s3cret");
        // Once the password is changed, the old one no longer works.
        Assert.Null(Repository.Authentifier("admin", "admin").utilisateur);
        var (apres, encore) = Repository.Authentifier("admin", "s3cret");
        Assert.Equal(admin.Id, apres!.Id);
        Assert.False(encore);
    }

    [Fact]
    public void MauvaisMotDePasseEtCompteInactif_SontRefuses()
    {
        Assert.Null(Repository.Authentifier("admin", "faux").utilisateur);
        Assert.Null(Repository.Authentifier("inconnu", "admin").utilisateur);

        int id = Repository.SaveUtilisateur(new Utilisateur { Nom = "Sara", Identifiant = "sara", Actif = false });
        Repository.DefinirMotDePasse(id, "1234");
        // An inactive account is refused even with the right password.
        Assert.Null(Repository.Authentifier("sara", "1234").utilisateur);
    }

    [Fact]
    public void Utilisateurs_IdentifiantUniqueEtAdminsActifs()
    {
        int id = Repository.SaveUtilisateur(new Utilisateur { Nom = "Karim", Identifiant = "karim" });
        Assert.True(Repository.IdentifiantExiste("KARIM"));
        // Passing the account's own id excludes it, so re-saving Karim is not a duplicate.
        Assert.False(Repository.IdentifiantExiste("karim", id));
        // An account saved without a role becomes a cashier.
        Assert.Equal("caissier", Repository.ListUtilisateurs().Single(u => u.Id == id).Role);

        // La règle du dernier administrateur repose sur ce compte : un admin inactif n'y entre pas.
        Repository.SaveUtilisateur(new Utilisateur { Nom = "Ancien", Identifiant = "ancien", Role = "admin", Actif = false });
        Assert.Equal(1, Repository.CompterAdminsActifs());
        // Saving with an existing Id updates Karim. Actif was never set, yet he counts as active.
        Repository.SaveUtilisateur(new Utilisateur { Id = id, Nom = "Karim", Identifiant = "karim", Role = "admin" });
        Assert.Equal(2, Repository.CompterAdminsActifs());
    }
}
