/*
 * Code-behind for the company settings page, which loads and saves the legal identity and logo,
 * and also holds printer, licence, appearance, touch-keyboard, stock, backup and about settings.
 * Every section is filled by its own Charger method from stored settings or services, and each
 * button handler writes one setting back and refreshes only the parts that depend on it. The logo
 * is the one piece of shared state: _logoPath is set by loading, choosing or removing a logo, and
 * only reaches the database when Enregistrer_Click saves the whole company record.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

// Page Societe : informations legales de l'entreprise et logo.
public partial class SocieteView : UserControl
{
    /// <summary>
    /// Stored logo name from ImagesProduits or from the saved company; null means no logo, and any
    /// change stays in memory until the company record is saved.
    /// </summary>
    private string _logoPath;

    public SocieteView()
    {
        InitializeComponent();
        // Loaded can fire again when the page is reattached, so every section is re-read from
        // storage each time the page is shown, dropping unsaved edits.
        Loaded += (_, _) =>
        {
            Charger();
            ChargerLicence();
            ChargerImprimante();
            ChargerApparence();
            ChargerAPropos();
            ChargerSaisie();
            ChargerGestionStock();
        };
    }

    // === APPARENCE : langue, theme et couleur d'accentuation ===
    private void ChargerApparence()
    {
        // Projects each option into an anonymous object with its label translated now, so these
        // lists must be rebuilt after a language change.
        LanguesBar.ItemsSource = Langue.Disponibles
            .Select(l => new { l.Cle, Libelle = Langue.T(l.LibelleCle), l.Drapeau }).ToList();
        ThemesBar.ItemsSource = Theme.Disponibles
            .Select(t => new { t.Cle, Libelle = Langue.T(t.LibelleCle), Description = Langue.T(t.DescriptionCle) }).ToList();
        AccentsBar.ItemsSource = Theme.AccentsProposes
            .Select(a => new
            {
                a.Hex,
                Libelle = Langue.T(a.LibelleCle),
                Pinceau = a.Hex.Length > 0
                    ? new SolidColorBrush(Theme.Convertir(a.Hex) ?? Colors.Gray)
                    : (Brush)Application.Current.Resources["BrushBright"],
            }).ToList();
        AccentHexBox.Text = Theme.AccentActuel;
        AfficherApparence();
        // Surbrillance une fois les boutons materialises.
        Dispatcher.BeginInvoke(new Action(SurlignerSelections), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void AfficherApparence()
    {
        // When the current theme key has no label key, the raw key is shown instead of a
        // translation.
        string cleTheme = Theme.Disponibles.FirstOrDefault(t => t.Cle == Theme.ThemeActuel).LibelleCle;
        string accent = Theme.AccentActuel;
        ApparenceInfoBlock.Text = Langue.T("M_EtatTheme", cleTheme is null ? Theme.ThemeActuel : Langue.T(cleTheme))
                                  + (accent.Length > 0 ? Langue.T("M_AccentPersonnalise", accent) : Langue.T("M_AccentOrigine"));
    }

    private void Langue_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the language key; any other sender or a non-string Tag is ignored.
        if (sender is not Button { Tag: string cle }) return;
        Langue.Enregistrer(cle);
        // Only the sections with translated text built in code are reloaded here; company fields
        // and licence text are not refreshed.
        ChargerApparence();
        ChargerAPropos();
        ChargerImprimante();
        // L'ensemble du programme se retraduit aussitot : barre laterale, etc.
        if (Window.GetWindow(this) is MainWindow principale) principale.RafraichirLangue();
    }

    /// <summary>Surligne le bouton de la selection active dans les trois listes.</summary>
    private void SurlignerSelections()
    {
        Surligner(LanguesBar, tag => (string)tag == Langue.Actuelle);
        Surligner(ThemesBar, tag => (string)tag == Theme.ThemeActuel);
        Surligner(AccentsBar, hex => (string)hex == Theme.AccentActuel);
    }

    /// <summary>Bouton principal pour le choix actif, secondaire pour les autres.</summary>
    private static void Surligner(ItemsControl liste, Func<object, bool> estActif)
    {
        foreach (object item in liste.Items)
        {
            // Containers that are not generated yet return null and are skipped, which is why the
            // highlight pass is deferred to Loaded priority.
            if (liste.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter conteneur) continue;
            // Forces the template so the button inside the presenter exists before it is looked up
            // as child 0.
            conteneur.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(conteneur) == 0) continue;
            // Only buttons with a Tag are restyled; the predicate receives the Tag, which holds
            // the language key, theme key or accent hex.
            if (VisualTreeHelper.GetChild(conteneur, 0) is Button bouton && bouton.Tag is not null)
                bouton.Style = (Style)Application.Current.Resources[
                    estActif(bouton.Tag) ? "BtnPrimary" : "BtnSecondary"];
        }
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string cle }) return;
        // Changing the theme keeps the current accent.
        Theme.Enregistrer(cle, Theme.AccentActuel);
        ApresChangementApparence();
    }

    private void Accent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string hex }) return;
        // An empty Tag is the default-accent option and is saved as null to clear the custom
        // accent.
        Theme.Enregistrer(Theme.ThemeActuel, hex.Length == 0 ? null : hex);
        AccentHexBox.Text = hex;
        ApresChangementApparence();
    }

    private void AccentHex_Click(object sender, RoutedEventArgs e)
    {
        string hex = AccentHexBox.Text.Trim();
        // An empty box is allowed and resets to the default accent; only a non-empty value that
        // Theme.Convertir cannot read is refused, and nothing is saved then.
        if (hex.Length > 0 && Theme.Convertir(hex) is null)
        {
            MessageBox.Show(Langue.T("M_CouleurNonReconnue"),
                Langue.T("M_TitreApparence"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Theme.Enregistrer(Theme.ThemeActuel, hex.Length == 0 ? null : hex);
        ApresChangementApparence();
    }

    private void ApresChangementApparence()
    {
        // Rebuilding the lists also re-runs the highlight pass, so the newly active theme or
        // accent button gets the primary style.
        ChargerApparence();
        AfficherLogo();
    }

    // === CLAVIER TACTILE (ecran tactile) ===
    private void ChargerSaisie()
    {
        ClavierTactileCheck.IsChecked = ClavierTactile.Actif;
    }

    private void ClavierTactile_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate check box (null) counts as off.
        ClavierTactile.Definir(ClavierTactileCheck.IsChecked == true);
    }

    // === GESTION DE STOCK (optionnelle) ===
    private void ChargerGestionStock()
    {
        GestionStockCheck.IsChecked = GestionStock.Active;
        GestionStockAvertBlock.Visibility = GestionStock.Active ? Visibility.Collapsed : Visibility.Visible;
    }

    private void GestionStock_Click(object sender, RoutedEventArgs e)
    {
        GestionStock.Definir(GestionStockCheck.IsChecked == true);
        // The warning follows the box just clicked rather than re-reading GestionStock.Active.
        GestionStockAvertBlock.Visibility = GestionStockCheck.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
    }

    // === A PROPOS : nos liens pour avoir le logiciel ===
    private void ChargerAPropos()
    {
        AProposProduitBlock.Text = "SyvaLor";
        AProposVersionBlock.Text = "v" + InfosApplication.Version;
        AProposEditeurBlock.Text = InfosApplication.Editeur;
        EmailContactBtn.Content = "✉ " + InfosApplication.EmailAffichage;
        TelephoneBtn.Content = "📞 " + InfosApplication.TelephoneAffichage;
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e) => InfosApplication.OuvrirLien(InfosApplication.LienWhatsApp);
    private void EmailContact_Click(object sender, RoutedEventArgs e) => InfosApplication.OuvrirLien(InfosApplication.LienEmail);
    private void Telephone_Click(object sender, RoutedEventArgs e) => InfosApplication.OuvrirLien("tel:+212600000000");

    // === IMPRIMANTE : ticket thermique ===
    private static readonly OptionLargeur[] Largeurs =
    {
        new("80", "M_Largeur80"), new("58", "M_Largeur58"),
    };

    private void ChargerImprimante()
    {
        LargeurCombo.ItemsSource = null;
        // ItemsSource is set to null first so the combo regenerates its items and calls
        // OptionLargeur.ToString again in the current language; SelectedItem is set again below
        // for that reason.
        LargeurCombo.ItemsSource = Largeurs;   // relit la langue a chaque passage
        var reglages = TicketEscPos.Reglages.Charger();
        RemplirImprimantes(reglages.Imprimante);
        // A loaded width of 32 characters (stored as "58") maps to the 58 mm option; any other
        // value falls back to 80 mm.
        LargeurCombo.SelectedItem = Largeurs.First(l => l.Code == (reglages.Largeur == 32 ? "58" : "80"));
        PiedTicketBox.Text = reglages.PiedDePage;
        TiroirCheck.IsChecked = reglages.OuvrirTiroir;
        AutoCheck.IsChecked = reglages.ImpressionAutomatique;
        AccentsCheck.IsChecked = reglages.Accents;
    }

    private void RemplirImprimantes(string selection)
    {
        var imprimantes = ImprimanteRaw.Lister();
        // A saved printer that is no longer detected is inserted at the top so it stays selected
        // and visible instead of being silently dropped.
        if (!string.IsNullOrWhiteSpace(selection) && !imprimantes.Contains(selection))
            imprimantes.Insert(0, selection);
        ImprimanteCombo.ItemsSource = imprimantes;
        ImprimanteCombo.SelectedItem = selection;
        // The count includes a saved printer inserted above, so one missing saved printer still
        // reports one printer.
        ImprimanteInfoBlock.Text = imprimantes.Count == 0
            ? Langue.T("M_AucuneImprimanteDetectee")
            : Langue.T("M_ImprimantesDetectees", imprimantes.Count);
    }

    private void ActualiserImprimantes_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing keeps the printer currently picked in the combo, even if it has disappeared
        // from the system list.
        RemplirImprimantes(ImprimanteCombo.SelectedItem as string);
    }

    private void EnregistrerImprimante_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, null is passed as the printer value.
        Repository.SetParametre(TicketEscPos.CleImprimante, ImprimanteCombo.SelectedItem as string);
        // Saved as the "58" or "80" code, not as a character count; ChargerImprimante maps a
        // loaded width of 32 back to "58".
        Repository.SetParametre(TicketEscPos.CleLargeur, (LargeurCombo.SelectedItem as OptionLargeur)?.Code ?? "80");
        Repository.SetParametre(TicketEscPos.CleTiroir, TiroirCheck.IsChecked == true ? "1" : "0");
        Repository.SetParametre(TicketEscPos.CleAuto, AutoCheck.IsChecked == true ? "1" : "0");
        Repository.SetParametre(TicketEscPos.CleAccents, AccentsCheck.IsChecked == true ? "1" : "0");
        Repository.SetParametre(TicketEscPos.ClePied, PiedTicketBox.Text.Trim());
        MessageBox.Show(Langue.T("M_ReglagesEnregistres"), Langue.T("M_TitreImprimante"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Reglages tels que saisis dans l'ecran, testables et previsualisables sans rien sauver.</summary>
    private TicketEscPos.Reglages ReglagesSaisis(string imprimante = null)
        => new()
        {
            Imprimante = imprimante,
            Largeur = (LargeurCombo.SelectedItem as OptionLargeur)?.Code == "58" ? 32 : 42,
            OuvrirTiroir = TiroirCheck.IsChecked == true,
            Accents = AccentsCheck.IsChecked == true,
            PiedDePage = PiedTicketBox.Text.Trim(),
        };

    private void ApercuTicket_Click(object sender, RoutedEventArgs e)
    {
        // The preview uses the unsaved on-screen settings with no printer, so nothing is sent to a
        // device.
        var fenetre = new ApercuTicketWindow(TicketEscPos.Apercu(ReglagesSaisis(null)))
        {
            Owner = Window.GetWindow(this),
        };
        fenetre.ShowDialog();
    }

    private void TicketTest_Click(object sender, RoutedEventArgs e)
    {
        string imprimante = ImprimanteCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(imprimante))
        {
            MessageBox.Show(Langue.T("M_ChoisirImprimante"), Langue.T("M_TitreImprimante"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // ImprimerTest returns null on success and an error message otherwise; the settings used
        // are the on-screen ones, not the saved ones.
        string erreur = TicketEscPos.ImprimerTest(ReglagesSaisis(imprimante));
        if (erreur is null)
            MessageBox.Show(Langue.T("M_TicketTestEnvoye"), Langue.T("M_TitreImprimante"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(Langue.T("M_ImpressionImpossible", erreur), Langue.T("M_TitreImprimante"),
                MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // === LICENCE : essai gratuit / activation / prix a vie ===
    private void ChargerLicence()
    {
        var statut = Licensing.LicenceManager.GetStatus();
        // A licence counts as activated only when it is valid and not a trial.
        bool active = !statut.EnEssai && statut.Valide;
        // An invalid status picks its text from Raison; both quota reasons share one message and
        // any unknown reason shows the not-initialized text.
        LicenceStatutBlock.Text = statut.Valide
            ? (statut.EnEssai ? Langue.T("M_LicenceEssai") : Langue.T("M_LicenceActivee"))
            : statut.Raison switch
            {
                "essai_expire" => Langue.T("M_LicenceEssaiExpire"),
                "quota_documents_atteint" or "quota_produits_atteint" => Langue.T("M_LicenceQuota"),
                _ => Langue.T("M_LicenceNonInitialisee"),
            };
        // Green for activated, warning colour for a valid trial, danger colour for any invalid
        // status.
        LicenceStatutBlock.Foreground = (Brush)Application.Current.Resources[
            statut.Valide ? (active ? "BrushSuccess" : "BrushWarning") : "BrushDanger"];
        LicenceEssaiPanel.Visibility = statut.EnEssai ? Visibility.Visible : Visibility.Collapsed;
        // The trial detail is filled in every time, even when its panel is hidden.
        LicenceEssaiBlock.Text = Langue.T("M_EssaiDetail",
            statut.JoursRestants, statut.DocumentsRestants, statut.ProduitsRestants);

        MachineIdBox.Text = Licensing.LicenceManager.GetMachineId();
        // Activation input and price banner are hidden once activated and shown for trials and
        // invalid licences alike.
        ActivationPanel.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        LicencePrixBanniere.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        LicencePrixBlock.Text = Langue.T("M_AnnonceLicenceAVie", "200");
    }

    private void EnvoyerMachineIdWhatsApp_Click(object sender, RoutedEventArgs e)
        => InfosApplication.OuvrirLien(InfosApplication.LienWhatsAppLicence(Licensing.LicenceManager.GetMachineId()));

    private void Activer_Click(object sender, RoutedEventArgs e)
    {
        // Activer returns a success flag and an optional message; a failure without a message
        // falls back to the generic invalid-key text.
        var (ok, erreur) = Licensing.LicenceManager.Activer(CleBox.Text.Trim());
        if (!ok)
        {
            MessageBox.Show(erreur ?? Langue.T("M_CleInvalide"), Langue.T("M_TitreLicence"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        CleBox.Clear();
        ChargerLicence();
        // After a successful activation the main window is told to refresh its licence state so
        // the rest of the program reflects the new status.
        if (Window.GetWindow(this) is MainWindow principale) principale.RafraichirLicence();
        MessageBox.Show(Langue.T("M_LicenceMerci"), Langue.T("M_TitreLicence"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Choisit un logo : il est enregistre, puis affiche.</summary>
    private void ChoisirLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialogue = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, so cancelling or closing (false or null) both leave
        // the logo unchanged.
        if (dialogue.ShowDialog() != true) return;
        try
        {
            // The chosen file is copied by ImagesProduits and the returned file name is kept, not
            // the path picked in the dialog; a failure leaves the previous logo in place.
            _logoPath = ImagesProduits.Enregistrer(dialogue.FileName);
            AfficherLogo();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Langue.T("M_ImageInutilisable", ex.Message),
                Langue.T("M_TitreLogo"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RetirerLogo_Click(object sender, RoutedEventArgs e)
    {
        // Removing the logo only clears the in-memory name; the saved company keeps its logo until
        // Enregistrer_Click writes the record.
        _logoPath = null;
        AfficherLogo();
    }

    private void AfficherLogo()
    {
        // A null result, from no name or an unreadable image, shows the empty-logo text.
        var image = ImagesProduits.Charger(_logoPath, 512);
        LogoImage.Source = image;
        LogoVideBlock.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        // The remove button depends on the name, not the image, so a name whose image fails to
        // load can still be removed.
        RetirerLogoBtn.IsEnabled = _logoPath is not null;
    }

    private void Charger()
    {
        // With no saved company, an empty Societe is used so every field shows its default.
        var s = Repository.GetSociete() ?? new Societe();
        _logoPath = s.LogoPath;
        AfficherLogo();
        NomBox.Text = s.Nom;
        FormeJuridiqueBox.Text = s.FormeJuridique;
        IceBox.Text = s.Ice ?? "";
        IfBox.Text = s.IfFiscal ?? "";
        RcBox.Text = s.Rc ?? "";
        RcVilleBox.Text = s.RcVille ?? "";
        PatenteBox.Text = s.Patente ?? "";
        CnssBox.Text = s.Cnss ?? "";
        // The capital is formatted with the invariant culture, so the decimal separator does not
        // depend on the machine's regional settings.
        CapitalBox.Text = s.Capital?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        AdresseBox.Text = s.Adresse ?? "";
        VilleBox.Text = s.Ville ?? "";
        TelephoneBox.Text = s.Telephone ?? "";
        EmailBox.Text = s.Email ?? "";
        RibBox.Text = s.Rib ?? "";
    }

    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        // A name made only of spaces counts as empty and blocks saving.
        if (string.IsNullOrWhiteSpace(NomBox.Text))
        {
            MessageBox.Show(Langue.T("M_NomEntrepriseRequis"), Langue.T("M_TitreValidation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var s = new Societe
        {
            Nom = NomBox.Text,
            FormeJuridique = string.IsNullOrWhiteSpace(FormeJuridiqueBox.Text) ? "Auto-entrepreneur" : FormeJuridiqueBox.Text,
            Ice = Vide(IceBox.Text), IfFiscal = Vide(IfBox.Text), Rc = Vide(RcBox.Text),
            RcVille = Vide(RcVilleBox.Text), Patente = Vide(PatenteBox.Text), Cnss = Vide(CnssBox.Text),
            Capital = Montants.EstRenseigne(CapitalBox.Text) ? Montants.Parse(CapitalBox.Text) : null,
            Adresse = Vide(AdresseBox.Text), Ville = Vide(VilleBox.Text),
            Telephone = Vide(TelephoneBox.Text), Email = Vide(EmailBox.Text), Rib = Vide(RibBox.Text),
            LogoPath = _logoPath
        };
        Repository.SaveSociete(s);
        MessageBox.Show(Langue.T("M_InformationsEnregistrees"), Langue.T("M_TitreParametres"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Turns blank text into null so optional fields are stored as null; other text is kept
    /// untrimmed, for example " 12 " stays " 12 ".
    /// </summary>
    private static string Vide(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // === SAUVEGARDE / RESTAURATION ===
    private void Sauvegarder_Click(object sender, RoutedEventArgs e)
    {
        var dialogue = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Services.Sauvegarde.NomFichierPropose(),
            Filter = Services.Sauvegarde.FiltreFichiers,
            DefaultExt = Services.Sauvegarde.Extension
        };
        if (dialogue.ShowDialog() != true) return;
        try
        {
            // Creer returns the number of images put into the backup, which is shown in both
            // messages.
            int images = Services.Sauvegarde.Creer(dialogue.FileName);
            // Size in kibibytes shown with no decimals, for example 2,048,000 bytes gives 2000.
            double tailleKo = new System.IO.FileInfo(dialogue.FileName).Length / 1024.0;
            SauvegardeInfoBlock.Text = Langue.T("M_SauvegardeInfo",
                DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                tailleKo.ToString("N0"), images);
            MessageBox.Show(Langue.T("M_SauvegardeCreee", dialogue.FileName,
                    tailleKo.ToString("N0"), images),
                Langue.T("M_TitreSauvegarde"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Langue.T("M_SauvegardeEchouee", ex.Message),
                Langue.T("M_TitreSauvegarde"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Restaurer_Click(object sender, RoutedEventArgs e)
    {
        var dialogue = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Services.Sauvegarde.FiltreFichiers,
            CheckFileExists = true
        };
        if (dialogue.ShowDialog() != true) return;
        // Any answer other than Yes, including closing the box, cancels the restore.
        if (MessageBox.Show(Langue.T("M_ConfirmerRestauration"),
                Langue.T("M_TitreRestauration"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;
        try
        {
            // Sauvegarde de sécurité automatique avant de remplacer la base courante.
            string secours = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Database.DbPath),
                $"avant-restauration-{DateTime.Now:yyyy-MM-dd-HHmm}{Services.Sauvegarde.Extension}");
            // The safety copy is created first, in the database folder, and named with the current
            // minute; if creating it throws, the restore never runs.
            Services.Sauvegarde.Creer(secours);
            Services.Sauvegarde.Restaurer(dialogue.FileName);
            MessageBox.Show(Langue.T("M_RestaurationTerminee", secours),
                Langue.T("M_TitreRestauration"), MessageBoxButton.OK, MessageBoxImage.Information);
            // After a successful restore the application closes; on any failure it stays open and
            // shows the error.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Langue.T("M_RestaurationEchouee", ex.Message),
                Langue.T("M_TitreRestauration"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Option du selecteur de largeur du ticket.</summary>
    private sealed record OptionLargeur(string Code, string LibelleCle)
    {
        /// <summary>
        /// The width combo shows this translated label, which is why ChargerImprimante rebinds its
        /// items after a language change.
        /// </summary>
        public override string ToString() => Langue.T(LibelleCle);
    }
}
