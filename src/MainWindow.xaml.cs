using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyvaLor.Licensing;
using SyvaLor.Services;
using SyvaLor.Views;

namespace SyvaLor;

/// <summary>
/// Fenêtre principale : barre latérale traduite, un écran à la fois (chaque écran est créé une fois
/// par session et gardé : le point de vente garde son panier), barre d'état de la licence.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Clé de navigation, clé du libellé, fabrique, écran permis au caissier.</summary>
    private static readonly (string Cle, string LibelleCle, Func<UserControl> Creer, bool Caissier)[] Ecrans =
    {
        ("dashboard", "M_MenuTableauDeBord", () => new DashboardView(), true),
        ("pos", "M_MenuPointDeVente", () => new PosView(), true),
        ("caisse", "M_MenuCaisse", () => new CaisseView(), true),
        ("ventes", "M_MenuVentes", () => new VentesView(), false),
        ("achats", "M_MenuAchats", () => new AchatsView(), false),
        ("clients", "M_MenuClients", () => new ClientsView(), false),
        ("fournisseurs", "M_MenuFournisseurs", () => new FournisseursView(), false),
        ("produits", "M_MenuProduits", () => new ProduitsView(), false),
        ("rapports", "M_MenuRapports", () => new RapportsView(), false),
        ("utilisateurs", "M_MenuUtilisateurs", () => new UtilisateursView(), false),
        ("parametres", "M_MenuParametres", () => new SocieteView(), false),
    };

    private readonly Dictionary<string, UserControl> _vues = new();
    private string _ecranActuel = "dashboard";

    public MainWindow()
    {
        InitializeComponent();
        Demarrer();
    }

    /// <summary>Prépare la fenêtre pour l'utilisateur connecté, sur le tableau de bord.</summary>
    private void Demarrer()
    {
        _vues.Clear();
        RafraichirLangue();
        NaviguerVers("dashboard");
    }

    /// <summary>L'administrateur a tous les écrans ; le caissier, ceux marqués pour lui.</summary>
    private static bool Permis((string Cle, string LibelleCle, Func<UserControl> Creer, bool Caissier) ecran)
        => Session.Utilisateur.Role == "admin" || ecran.Caissier;

    public void NaviguerVers(string cle)
    {
        var ecran = Ecrans.FirstOrDefault(e => e.Cle == cle);
        if (ecran.Cle == null || !Permis(ecran)) return;
        if (!_vues.TryGetValue(cle, out var vue)) _vues[cle] = vue = ecran.Creer();
        _ecranActuel = cle;
        // The point of sale fills the window; it has its own way back and logout buttons.
        var visibilite = cle == "pos" ? Visibility.Collapsed : Visibility.Visible;
        BarreLaterale.Visibility = BarreEtat.Visibility = visibilite;
        Contenu.Margin = cle == "pos" ? new Thickness(0) : new Thickness(16);
        Contenu.Content = vue;
        ConstruireMenu();
    }

    private void ConstruireMenu()
    {
        MenuPanel.Children.Clear();
        foreach (var ecran in Ecrans.Where(Permis))
        {
            var bouton = new Button
            {
                Content = Langue.T(ecran.LibelleCle),
                Style = (Style)FindResource(ecran.Cle == _ecranActuel ? "BtnPrimary" : "BtnSecondary"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
            };
            bouton.Click += (_, _) => NaviguerVers(ecran.Cle);
            MenuPanel.Children.Add(bouton);
        }
    }

    /// <summary>Ferme la session et redemande une connexion ; sans connexion, le programme se termine.</summary>
    public void Deconnecter()
    {
        Session.Fermer();
        Hide();
        if (new LoginWindow().ShowDialog() != true)
        {
            Application.Current.Shutdown();
            return;
        }
        Demarrer();
        Show();
    }

    public void RafraichirLicence()
    {
        var statut = LicenceManager.GetStatus();
        LicenceBlock.Text = !statut.Valide ? Langue.T("M_BarreLicenceBloquee")
            : statut.EnEssai ? Langue.T("M_BarreLicenceEssai", statut.JoursRestants, statut.DocumentsRestants, statut.ProduitsRestants)
            : Langue.T("M_LicenceActivee");
        LicenceBlock.SetResourceReference(TextBlock.ForegroundProperty,
            !statut.Valide ? "BrushDanger" : statut.EnEssai ? "BrushWarning" : "BrushSuccess");
    }

    /// <summary>Retraduit la barre latérale, la barre d'état et le bouton de déconnexion.</summary>
    public void RafraichirLangue()
    {
        ConstruireMenu();
        RafraichirLicence();
        DeconnexionBtn.Content = Langue.T("M_TitreDeconnexion");
        UtilisateurBlock.Text = $"{Session.Utilisateur.Nom} ({Libelles.De(Session.Utilisateur.Role)})";
    }

    private void Deconnexion_Click(object sender, RoutedEventArgs e) => Deconnecter();
}
