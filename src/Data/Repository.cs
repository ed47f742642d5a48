/*
 * A static data-access layer over a SQLite database for a sales and stock program. It covers
 * company settings, clients, suppliers, products and categories, sale and purchase documents with
 * their lines, payments, cash sessions, dashboard and report figures, users and key/value
 * settings. Almost every method opens its own connection from Database.GetConnection, runs
 * parameterised SQL and maps rows into model objects, turning NULL columns into null and numbers
 * into decimal through D. Multi-table writes run in one transaction and pass that connection and
 * transaction to private helpers: ProchainNumero for numbers, CreerVenteInterne for sale lines and
 * totals, MouvementStock for stock and its journal, and RecalculerReglement for paid amount and
 * status. Document creation calls the licence check first and bumps the used-document counter only
 * after commit.
 */
using Microsoft.Data.Sqlite;
using SyvaLor.Models;

namespace SyvaLor.Data;

/// <summary>
/// Keeps no instance state. The only static fields are the two transformation maps, shared by every
/// caller.
/// </summary>
public static class Repository
{
    // ------------------------------------------------------------------ Société

    public static Societe? GetSociete()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only the row with id 1 is read. The company profile is a single row, and SaveSociete
        // always writes id 1.
        cmd.CommandText = """
            SELECT nom,forme_juridique,ice,if_fiscal,rc,rc_ville,patente,cnss,capital,
                   adresse,ville,telephone,email,rib,logo_path,devise,tva_active,taux_tva_defaut
            FROM societe WHERE id=1
            """;
        using var r = cmd.ExecuteReader();
        // An empty societe table gives null, so callers must handle settings that were never
        // saved.
        if (!r.Read()) return null;
        // Columns 0, 1 and 15 to 17 are read without a NULL test, so they are expected to be
        // filled. Numeric columns go through D, so integer, real or text storage all come back as
        // decimal. tva_active is stored as 1/0, and only 1 means true.
        return new Societe
        {
            Nom = r.GetString(0), FormeJuridique = r.GetString(1),
            Ice = r.IsDBNull(2) ? null : r.GetString(2),
            IfFiscal = r.IsDBNull(3) ? null : r.GetString(3),
            Rc = r.IsDBNull(4) ? null : r.GetString(4),
            RcVille = r.IsDBNull(5) ? null : r.GetString(5),
            Patente = r.IsDBNull(6) ? null : r.GetString(6),
            Cnss = r.IsDBNull(7) ? null : r.GetString(7),
            Capital = r.IsDBNull(8) ? null : D(r.GetValue(8)),
            Adresse = r.IsDBNull(9) ? null : r.GetString(9),
            Ville = r.IsDBNull(10) ? null : r.GetString(10),
            Telephone = r.IsDBNull(11) ? null : r.GetString(11),
            Email = r.IsDBNull(12) ? null : r.GetString(12),
            Rib = r.IsDBNull(13) ? null : r.GetString(13),
            LogoPath = r.IsDBNull(14) ? null : r.GetString(14),
            Devise = r.GetString(15),
            TvaActive = r.GetInt32(16) == 1,
            TauxTvaDefaut = D(r.GetValue(17))
        };
    }

    public static void SaveSociete(Societe s)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Upsert on the fixed id 1. The first save inserts the row, and later saves hit the
        // primary-key conflict and copy every excluded value over. A null property therefore
        // clears the stored column instead of keeping the old value. updated_at comes from SQLite
        // datetime('now'), which is UTC text.
        cmd.CommandText = """
            INSERT INTO societe (id,nom,forme_juridique,ice,if_fiscal,rc,rc_ville,patente,cnss,capital,
                      adresse,ville,telephone,email,rib,logo_path,devise,tva_active,taux_tva_defaut,updated_at)
            VALUES (1,$nom,$fj,$ice,$if,$rc,$rcv,$pat,$cnss,$cap,$adr,$ville,$tel,$email,$rib,$logo,$dev,$tva,$tauxTva,datetime('now'))
            ON CONFLICT(id) DO UPDATE SET
                nom=excluded.nom, forme_juridique=excluded.forme_juridique, ice=excluded.ice,
                if_fiscal=excluded.if_fiscal, rc=excluded.rc, rc_ville=excluded.rc_ville,
                patente=excluded.patente, cnss=excluded.cnss, capital=excluded.capital,
                adresse=excluded.adresse, ville=excluded.ville, telephone=excluded.telephone,
                email=excluded.email, rib=excluded.rib, logo_path=excluded.logo_path,
                devise=excluded.devise,
                tva_active=excluded.tva_active, taux_tva_defaut=excluded.taux_tva_defaut,
                updated_at=excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$nom", s.Nom);
        cmd.Parameters.AddWithValue("$fj", s.FormeJuridique);
        // Each nullable property is sent as DBNull.Value when null, so the parameter is always set
        // and the column receives SQL NULL.
        cmd.Parameters.AddWithValue("$ice", (object?)s.Ice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$if", (object?)s.IfFiscal ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rc", (object?)s.Rc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rcv", (object?)s.RcVille ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pat", (object?)s.Patente ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cnss", (object?)s.Cnss ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cap", (object?)s.Capital ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$adr", (object?)s.Adresse ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ville", (object?)s.Ville ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tel", (object?)s.Telephone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$email", (object?)s.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rib", (object?)s.Rib ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$logo", (object?)s.LogoPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dev", s.Devise);
        // Stored as 1 or 0 to match the == 1 test in GetSociete.
        cmd.Parameters.AddWithValue("$tva", s.TvaActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$tauxTva", s.TauxTvaDefaut);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ Clients

    public static List<Client> ListClients(string? q = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only clients with actif=1 are listed, sorted by name. The name filter is appended only
        // when q has text, and $q is bound under the same test so SQL and parameters stay in step.
        cmd.CommandText = "SELECT id,nom,type,telephone,email,adresse,ville,ice,solde_du FROM clients WHERE actif=1" +
                          (string.IsNullOrWhiteSpace(q) ? "" : " AND nom LIKE $q") + " ORDER BY nom";
        // Substring search: q = "ali" becomes "%ali%". A % or _ typed by the user acts as a LIKE
        // wildcard, and SQLite LIKE ignores case for ASCII letters only.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        var list = new List<Client>();
        using var r = cmd.ExecuteReader();
        // solde_du is read through D, so a NULL balance appears as 0. The other optional columns
        // become null.
        while (r.Read())
            list.Add(new Client
            {
                Id = r.GetInt32(0), Nom = r.GetString(1), Type = r.GetString(2),
                Telephone = r.IsDBNull(3) ? null : r.GetString(3),
                Email = r.IsDBNull(4) ? null : r.GetString(4),
                Adresse = r.IsDBNull(5) ? null : r.GetString(5),
                Ville = r.IsDBNull(6) ? null : r.GetString(6),
                Ice = r.IsDBNull(7) ? null : r.GetString(7),
                SoldeDu = D(r.GetValue(8))
            });
        return list;
    }

    public static Client? GetClient(int id)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // No actif filter here, so an inactive client can still be loaded by id even though
        // ListClients hides it.
        cmd.CommandText = "SELECT id,nom,type,telephone,email,adresse,ville,ice,solde_du FROM clients WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id gives null instead of throwing.
        if (!r.Read()) return null;
        return new Client
        {
            Id = r.GetInt32(0), Nom = r.GetString(1), Type = r.GetString(2),
            Telephone = r.IsDBNull(3) ? null : r.GetString(3),
            Email = r.IsDBNull(4) ? null : r.GetString(4),
            Adresse = r.IsDBNull(5) ? null : r.GetString(5),
            Ville = r.IsDBNull(6) ? null : r.GetString(6),
            Ice = r.IsDBNull(7) ? null : r.GetString(7),
            SoldeDu = D(r.GetValue(8))
        };
    }

    public static void SaveClient(Client c)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // An Id above zero updates that row; any other value inserts a new client. The new id is
        // not read back, so c.Id keeps its old value after an insert. solde_du and actif are never
        // written by this method.
        if (c.Id > 0)
        {
            cmd.CommandText = "UPDATE clients SET nom=$n,type=$t,telephone=$tel,email=$e,adresse=$a,ville=$v,ice=$ice WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", c.Id);
        }
        else
            cmd.CommandText = "INSERT INTO clients (nom,type,telephone,email,adresse,ville,ice) VALUES ($n,$t,$tel,$e,$a,$v,$ice)";
        cmd.Parameters.AddWithValue("$n", c.Nom);
        cmd.Parameters.AddWithValue("$t", c.Type);
        cmd.Parameters.AddWithValue("$tel", (object?)c.Telephone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$e", (object?)c.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$a", (object?)c.Adresse ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$v", (object?)c.Ville ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ice", (object?)c.Ice ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ Fournisseurs

    public static List<Fournisseur> ListFournisseurs(string? q = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same pattern as ListClients: active suppliers only, optional substring filter on the
        // name, ordered by name.
        cmd.CommandText = "SELECT id,nom,telephone,email,adresse,ville,ice FROM fournisseurs WHERE actif=1" +
                          (string.IsNullOrWhiteSpace(q) ? "" : " AND nom LIKE $q") + " ORDER BY nom";
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        var list = new List<Fournisseur>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Fournisseur
            {
                Id = r.GetInt32(0), Nom = r.GetString(1),
                Telephone = r.IsDBNull(2) ? null : r.GetString(2),
                Email = r.IsDBNull(3) ? null : r.GetString(3),
                Adresse = r.IsDBNull(4) ? null : r.GetString(4),
                Ville = r.IsDBNull(5) ? null : r.GetString(5),
                Ice = r.IsDBNull(6) ? null : r.GetString(6)
            });
        return list;
    }

    public static Fournisseur? GetFournisseur(int id)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Reads by id with no actif filter, so inactive suppliers stay reachable from older
        // documents that reference them.
        cmd.CommandText = "SELECT id,nom,telephone,email,adresse,ville,ice FROM fournisseurs WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Fournisseur
        {
            Id = r.GetInt32(0), Nom = r.GetString(1),
            Telephone = r.IsDBNull(2) ? null : r.GetString(2),
            Email = r.IsDBNull(3) ? null : r.GetString(3),
            Adresse = r.IsDBNull(4) ? null : r.GetString(4),
            Ville = r.IsDBNull(5) ? null : r.GetString(5),
            Ice = r.IsDBNull(6) ? null : r.GetString(6)
        };
    }

    public static void SaveFournisseur(Fournisseur f)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Id above zero updates, anything else inserts. As with SaveClient, the generated id is
        // not returned or stored on f.
        if (f.Id > 0)
        {
            cmd.CommandText = "UPDATE fournisseurs SET nom=$n,telephone=$tel,email=$e,adresse=$a,ville=$v,ice=$ice WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", f.Id);
        }
        else
            cmd.CommandText = "INSERT INTO fournisseurs (nom,telephone,email,adresse,ville,ice) VALUES ($n,$tel,$e,$a,$v,$ice)";
        cmd.Parameters.AddWithValue("$n", f.Nom);
        cmd.Parameters.AddWithValue("$tel", (object?)f.Telephone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$e", (object?)f.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$a", (object?)f.Adresse ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$v", (object?)f.Ville ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ice", (object?)f.Ice ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ Produits

    public static List<Produit> ListProduits(string? q = null, int? categorieId = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // stock_total sums every stock row of the product across all depots and variants. COALESCE
        // gives 0 for a product with no stock row. The LEFT JOIN keeps products without a
        // category, whose category name then reads as null. Only actif=1 products are returned.
        cmd.CommandText = """
            SELECT p.id,p.reference,p.code_barre,p.nom,p.type,p.prix_achat_ht,p.prix_vente_ht,
                   p.taux_tva,p.unite,p.stock_min,p.gere_stock,
                   COALESCE((SELECT SUM(quantite) FROM stock WHERE produit_id=p.id),0) as stock_total,
                   p.categorie_id, c.nom, p.image_path
            FROM produits p LEFT JOIN categories c ON c.id = p.categorie_id
            WHERE p.actif=1
            """ +
                          (string.IsNullOrWhiteSpace(q) ? "" : " AND (p.nom LIKE $q OR p.reference LIKE $q OR p.code_barre LIKE $q)") +
                          (categorieId == null ? "" : " AND p.categorie_id=$cat") +
                          " ORDER BY p.nom";
        // $q is shared by the three LIKE tests on name, reference and barcode, so one search box
        // matches any of them. $cat is bound only when a category was given, mirroring the SQL
        // fragment above.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        if (categorieId != null) cmd.Parameters.AddWithValue("$cat", categorieId.Value);
        var list = new List<Produit>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Prices, rate, stock_min and stock_total go through D. gere_stock is 1/0, and
            // categorie_id, reference, barcode and image path may be null.
            list.Add(new Produit
            {
                Id = r.GetInt32(0),
                Reference = r.IsDBNull(1) ? null : r.GetString(1),
                CodeBarre = r.IsDBNull(2) ? null : r.GetString(2),
                Nom = r.GetString(3),
                Type = r.GetString(4),
                PrixAchatHt = D(r.GetValue(5)),
                PrixVenteHt = D(r.GetValue(6)),
                TauxTva = D(r.GetValue(7)),
                Unite = r.GetString(8),
                StockMin = D(r.GetValue(9)),
                GereStock = r.GetInt32(10) == 1,
                StockTotal = D(r.GetValue(11)),
                CategorieId = r.IsDBNull(12) ? null : r.GetInt32(12),
                CategorieNom = r.IsDBNull(13) ? null : r.GetString(13),
                ImagePath = r.IsDBNull(14) ? null : r.GetString(14)
            });
        }
        return list;
    }

    public static List<Categorie> ListCategories()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Lists every category by name. There is no active flag on categories in this query.
        cmd.CommandText = "SELECT id, nom FROM categories ORDER BY nom";
        var list = new List<Categorie>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Categorie { Id = r.GetInt32(0), Nom = r.GetString(1) });
        return list;
    }

    /// <summary>Retourne l'id d'une catégorie existante (par nom, insensible à la casse) ou la crée.</summary>
    public static int? GetOrCreateCategorie(string? nom)
    {
        // Blank or null input returns null, so a product can be saved without a category.
        // Otherwise the name is trimmed before both the lookup and the insert, so names that
        // differ only by surrounding spaces resolve to one category.
        if (string.IsNullOrWhiteSpace(nom)) return null;
        nom = nom.Trim();
        using var conn = Database.GetConnection();
        conn.Open();
        using (var sel = conn.CreateCommand())
        {
            // COLLATE NOCASE folds case for ASCII letters only, so names differing only in the
            // case of an accented letter are treated as two categories.
            sel.CommandText = "SELECT id FROM categories WHERE nom = $n COLLATE NOCASE";
            sel.Parameters.AddWithValue("$n", nom);
            // ExecuteScalar returns null when no row matches. That fails the long pattern and
            // falls through to the insert. SQLite integer ids come back as long and are narrowed
            // to int.
            if (sel.ExecuteScalar() is long existant) return (int)existant;
        }
        using var ins = conn.CreateCommand();
        // Insert and id read go in one command. The scalar returned is the rowid produced by this
        // insert on this connection.
        ins.CommandText = "INSERT INTO categories (nom) VALUES ($n); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$n", nom);
        return (int)(long)ins.ExecuteScalar()!;
    }

    /// <summary>
    /// Returns the product id: p.Id for an update, or the new rowid for an insert. p.Id itself is
    /// not changed after an insert, so callers must use the return value.
    /// </summary>
    public static int SaveProduit(Produit p)
    {
        // Limite plan : vérifiée avant la création d'un nouveau produit.
        if (p.Id == 0) Licensing.LicenceManager.VerifierPeutCreerProduit();

        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Ids above zero update and any other value inserts. The licence check above and the id
        // read below both test for exactly 0, so they apply only to an Id of 0.
        if (p.Id > 0)
        {
            cmd.CommandText = """
                UPDATE produits SET reference=$ref,code_barre=$cb,nom=$n,type=$t,prix_achat_ht=$pa,
                    prix_vente_ht=$pv,taux_tva=$tva,unite=$u,stock_min=$sm,gere_stock=$gs,
                    categorie_id=$cat,image_path=$img WHERE id=$id
                """;
            cmd.Parameters.AddWithValue("$id", p.Id);
        }
        else
        {
            cmd.CommandText = """
                INSERT INTO produits (reference,code_barre,nom,type,prix_achat_ht,prix_vente_ht,taux_tva,unite,stock_min,gere_stock,categorie_id,image_path)
                VALUES ($ref,$cb,$n,$t,$pa,$pv,$tva,$u,$sm,$gs,$cat,$img)
                """;
        }
        // Parameters are bound by name, so their order here does not have to follow the SQL text.
        // Each branch uses the same set, plus $id for the update.
        cmd.Parameters.AddWithValue("$cat", (object?)p.CategorieId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$img", (object?)p.ImagePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ref", (object?)p.Reference ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cb", (object?)p.CodeBarre ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", p.Nom);
        cmd.Parameters.AddWithValue("$t", p.Type);
        cmd.Parameters.AddWithValue("$pa", p.PrixAchatHt);
        cmd.Parameters.AddWithValue("$pv", p.PrixVenteHt);
        cmd.Parameters.AddWithValue("$tva", p.TauxTva);
        cmd.Parameters.AddWithValue("$u", p.Unite);
        cmd.Parameters.AddWithValue("$sm", p.StockMin);
        cmd.Parameters.AddWithValue("$gs", p.GereStock ? 1 : 0);
        cmd.ExecuteNonQuery();

        int id = p.Id;
        if (id == 0)
        {
            using var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid()";
            // Read on the same connection right after the insert, so last_insert_rowid is the new
            // product's id.
            id = (int)(long)idCmd.ExecuteScalar()!;

            // Matérialiser la ligne stock pour que l'inventaire soit visible tout de suite.
            if (p.GereStock)
            {
                using var stockCmd = conn.CreateCommand();
                // Creates a zero-quantity row in depot 1 with no variant. INSERT OR IGNORE leaves
                // any existing row untouched. Products with GereStock false get no stock row at
                // all.
                stockCmd.CommandText = """
                    INSERT OR IGNORE INTO stock (produit_id, variante_id, depot_id, quantite) VALUES ($pid, NULL, 1, 0)
                    """;
                stockCmd.Parameters.AddWithValue("$pid", id);
                stockCmd.ExecuteNonQuery();
            }
        }

        return id;
    }

    /// <summary>
    /// Returns the name and summed stock of every active, stock-managed product at or below its
    /// minimum. The sum covers all depots. A product with no stock row counts as 0, so with
    /// stock_min 0 it is listed. For example, stock 3 with stock_min 5 is listed; stock 6 is not.
    /// </summary>
    public static List<(string Nom, decimal Total)> GetAlertesStock()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT p.nom, COALESCE(SUM(s.quantite),0) as total, p.stock_min
            FROM produits p LEFT JOIN stock s ON s.produit_id = p.id
            WHERE p.actif=1 AND p.gere_stock=1 GROUP BY p.id HAVING total <= p.stock_min
            """;
        // stock_min is selected for the HAVING clause but not read back; each entry holds only the
        // name and total.
        var list = new List<(string, decimal)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), D(r.GetValue(1))));
        return list;
    }

    // ------------------------------------------------------------------ Ventes

    private static string ProchainNumero(SqliteConnection conn, string type)
    {
        // Builds the next document number as prefix-year-sequence for a document type and stores
        // the new counter. For example, type "facture" with no numerotation row gets prefix "FAC",
        // sequence 1 and "FAC-<current year>-0001".
        int annee = DateTime.Now.Year;
        string prefixe;
        int seq;
        bool existe;
        using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT prefixe, annee, sequence FROM numerotation WHERE type=$t";
            sel.Parameters.AddWithValue("$t", type);
            using var r = sel.ExecuteReader();
            existe = r.Read();
            if (existe)
            {
                prefixe = r.GetString(0);
                // The stored year decides the sequence. If it equals the current year, the stored
                // sequence plus one is used (41 becomes 42). If it is any other year, numbering
                // restarts at 1.
                seq = r.GetInt32(1) == annee ? r.GetInt32(2) + 1 : 1;
            }
            else
            {
                // Without a row, the prefix is the first three characters of the upper-cased type,
                // or the whole type if it is shorter: "bl" gives "BL". The prefix is stored on
                // insert and read back unchanged afterwards.
                prefixe = type.ToUpperInvariant()[..Math.Min(3, type.Length)];
                seq = 1;
            }
        }
        using (var upd = conn.CreateCommand())
        {
            // An existing row gets the new year and sequence. A missing row is inserted with the
            // derived prefix, which is the only case where $p is bound.
            upd.CommandText = existe
                ? "UPDATE numerotation SET annee=$a, sequence=$s WHERE type=$t"
                : "INSERT INTO numerotation (type, prefixe, annee, sequence) VALUES ($t, $p, $a, $s)";
            upd.Parameters.AddWithValue("$t", type);
            upd.Parameters.AddWithValue("$a", annee);
            upd.Parameters.AddWithValue("$s", seq);
            if (!existe) upd.Parameters.AddWithValue("$p", prefixe);
            upd.ExecuteNonQuery();
        }
        // D4 pads to at least four digits: sequence 7 prints as 0007, and 12345 prints in full.
        return $"{prefixe}-{annee}-{seq:D4}";
    }

    /// <summary>
    /// Public entry for creating a sale: licence check, one transaction around CreerVenteInterne,
    /// commit, then the used-document counter. The passed Vente object is filled with its Id,
    /// Numero and totals and returned.
    /// </summary>
    public static Vente CreerVente(Vente vente, int depotId = 1)
    {
        // Limite plan : chaque document créé est décompté sur le quota.
        Licensing.LicenceManager.VerifierPeutCreerDocument();

        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        CreerVenteInterne(conn, tx, vente, depotId);

        tx.Commit();
        // Runs only after a successful commit. If CreerVenteInterne throws, the using disposes the
        // uncommitted transaction, which rolls it back, and the counter is not touched.
        Licensing.LicenceManager.IncrementerDocumentsUtilises();
        return vente;
    }

    /// <summary>Crée une vente en réutilisant une connexion et transaction existantes.</summary>
    private static Vente CreerVenteInterne(SqliteConnection conn, SqliteTransaction tx, Vente vente, int depotId)
    {
        // The number is taken first so it can be stored on the header and used as the reference of
        // every stock movement written for the lines.
        string numero = ProchainNumero(conn, vente.Type);

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO ventes (numero,type,client_id,date_document,date_echeance,statut,remise_globale,notes,document_origine_id,depot_id)
                VALUES ($num,$type,$cid,$date,$echeance,$statut,$remise,$notes,$origine,$depot)
                """;
            cmd.Parameters.AddWithValue("$num", numero);
            cmd.Parameters.AddWithValue("$type", vente.Type);
            cmd.Parameters.AddWithValue("$cid", (object?)vente.ClientId ?? DBNull.Value);
            // An empty DateDocument falls back to today as yyyy-MM-dd. Dates are kept as text in
            // this form, which is what lets the list and report queries compare them with >= and
            // <=.
            cmd.Parameters.AddWithValue("$date", vente.DateDocument.Length > 0 ? vente.DateDocument : DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$echeance", (object?)vente.DateEcheance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$statut", vente.Statut);
            cmd.Parameters.AddWithValue("$remise", vente.RemiseGlobale);
            cmd.Parameters.AddWithValue("$notes", (object?)vente.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$origine", (object?)vente.DocumentOrigineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$depot", depotId);
            // Totals are not known yet; the header is inserted first to obtain the id the lines
            // need, and totals are written at the end.
            cmd.ExecuteNonQuery();
        }

        long id;
        using (var c = conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT last_insert_rowid()";
            // Read inside the same transaction right after the header insert, so it is the new
            // sale's id.
            id = (long)c.ExecuteScalar()!;
        }

        // Stock moves only for bl and ticket documents that are not brouillon, and only while
        // stock management is active. Other types, such as devis or facture, and all drafts leave
        // stock unchanged.
        bool impactStock = (vente.Type == "bl" || vente.Type == "ticket") && vente.Statut != "brouillon" && Services.GestionStock.Active;
        decimal htTotal = 0, tvaTotal = 0, ttcTotal = 0;
        int ordre = 0;

        foreach (var ligne in vente.Lignes)
        {
            // Per-line arithmetic: gross HT is quantity times price, the line discount is a
            // percentage of it, and TVA is charged on the net. Example: 3 × 100 with Remise 10 and
            // TauxTva 20 gives lht 300, rem 30, netHt 270, lTva 54, lTtc 324. Line values are
            // stored unrounded.
            decimal lht = ligne.Quantite * ligne.PrixHt;
            decimal rem = lht * (ligne.Remise / 100m);
            decimal netHt = lht - rem;
            decimal lTva = netHt * (ligne.TauxTva / 100m);
            decimal lTtc = netHt + lTva;

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO vente_lignes (vente_id,produit_id,ordre,description,quantite,prix_ht,remise,taux_tva,total_ht,total_tva,total_ttc)
                    VALUES ($vid,$pid,$ord,$desc,$qte,$pht,$rem,$tva,$ht,$tvam,$ttc)
                    """;
                cmd.Parameters.AddWithValue("$vid", id);
                cmd.Parameters.AddWithValue("$pid", (object?)ligne.ProduitId ?? DBNull.Value);
                // ordre starts at 0 and increases per inserted line, so GetVente returns lines in
                // the order they were given.
                cmd.Parameters.AddWithValue("$ord", ordre++);
                cmd.Parameters.AddWithValue("$desc", ligne.Description);
                cmd.Parameters.AddWithValue("$qte", ligne.Quantite);
                cmd.Parameters.AddWithValue("$pht", ligne.PrixHt);
                cmd.Parameters.AddWithValue("$rem", ligne.Remise);
                cmd.Parameters.AddWithValue("$tva", ligne.TauxTva);
                cmd.Parameters.AddWithValue("$ht", netHt);
                cmd.Parameters.AddWithValue("$tvam", lTva);
                cmd.Parameters.AddWithValue("$ttc", lTtc);
                cmd.ExecuteNonQuery();
            }

            // The running ttcTotal is kept but replaced after the loop; only the HT and TVA sums
            // feed the header.
            htTotal += netHt; tvaTotal += lTva; ttcTotal += lTtc;

            // Lines without a product never move stock. Each product line writes its own movement,
            // so two lines for the same product produce two journal rows.
            if (ligne.ProduitId.HasValue && impactStock)
                MouvementStock(conn, tx, ligne.ProduitId.Value, depotId, "sortie", ligne.Quantite, numero);
        }

        // The global discount applies to the summed totals. HT and TVA are then rounded to 2
        // decimals, and TTC is rebuilt as their sum so the header adds up exactly. Example: sums
        // of 270 HT and 54 TVA with RemiseGlobale 5 give coef 0.95, then 256.50 HT, 51.30 TVA and
        // 307.80 TTC.
        decimal coef = 1 - (vente.RemiseGlobale / 100m);
        htTotal = Math.Round(htTotal * coef, 2);
        tvaTotal = Math.Round(tvaTotal * coef, 2);
        ttcTotal = htTotal + tvaTotal;

        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE ventes SET total_ht=$ht, total_tva=$tva, total_ttc=$ttc WHERE id=$id";
            upd.Parameters.AddWithValue("$ht", htTotal);
            upd.Parameters.AddWithValue("$tva", tvaTotal);
            upd.Parameters.AddWithValue("$ttc", ttcTotal);
            upd.Parameters.AddWithValue("$id", id);
            upd.ExecuteNonQuery();
        }

        // The caller's object gets the stored id, number and rounded totals. The line objects are
        // not given ids.
        vente.Id = (int)id;
        vente.Numero = numero;
        vente.TotalHt = htTotal;
        vente.TotalTva = tvaTotal;
        vente.TotalTtc = ttcTotal;
        return vente;
    }

    /// <summary>Crée une vente POS et l'encaisse dans la foulée.</summary>
    public static Vente EncaisserTicket(Vente ticket, Paiement paiement, int? sessionCaisseId, int depotId = 1)
    {
        // Creates the ticket and records its payment in the same transaction, so a failure in any
        // insert below leaves neither the ticket nor the payment.
        Licensing.LicenceManager.VerifierPeutCreerDocument();

        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // CreerVenteInterne sets ticket.Id and ticket.Numero, which the payment, paid-amount and
        // cash-movement statements below rely on.
        CreerVenteInterne(conn, tx, ticket, depotId);

        using (var pCmd = conn.CreateCommand())
        {
            pCmd.Transaction = tx;
            pCmd.CommandText = """
                INSERT INTO paiements (sens,vente_id,client_id,mode,montant,numero_piece,banque,date_echeance,user_id)
                VALUES ('reçu',$vid,$cid,$mode,$montant,$piece,$banque,$echeance,$uid)
                """;
            // The user id is taken from the current session, so a user must be signed in before
            // calling.
            pCmd.Parameters.AddWithValue("$uid", Services.Session.Utilisateur.Id);
            pCmd.Parameters.AddWithValue("$vid", ticket.Id);
            pCmd.Parameters.AddWithValue("$cid", (object?)ticket.ClientId ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$mode", paiement.Mode);
            pCmd.Parameters.AddWithValue("$montant", paiement.Montant);
            pCmd.Parameters.AddWithValue("$piece", (object?)paiement.NumeroPiece ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$banque", (object?)paiement.Banque ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$echeance", (object?)paiement.DateEcheance ?? DBNull.Value);
            pCmd.ExecuteNonQuery();
        }

        using (var upPaye = conn.CreateCommand())
        {
            upPaye.Transaction = tx;
            // montant_paye is set to this single payment's amount. The status is not recalculated
            // here, unlike EnregistrerReglement, which sums all payments through
            // RecalculerReglement.
            upPaye.CommandText = "UPDATE ventes SET montant_paye=$m WHERE id=$id";
            upPaye.Parameters.AddWithValue("$m", paiement.Montant);
            upPaye.Parameters.AddWithValue("$id", ticket.Id);
            upPaye.ExecuteNonQuery();
        }

        // A cash movement is written only for mode "espèces" and only when the caller passed a
        // session id. Other modes, or a null session, record the payment without a cash movement.
        if (paiement.Mode == "espèces" && sessionCaisseId != null)
        {
            // The UPDATE of ventes between the payment insert and this statement does not change
            // last_insert_rowid, which is why the payment id can still be picked up in the SQL
            // below.
            using var caisseCmd = conn.CreateCommand();
            caisseCmd.Transaction = tx;
            // last_insert_rowid() est l'id du règlement inséré plus haut sur cette connexion.
            caisseCmd.CommandText = """
                INSERT INTO caisse_mouvements (session_id,type,montant,motif,vente_id,paiement_id)
                VALUES ($sid,'entree',$montant,$motif,$vid,last_insert_rowid())
                """;
            caisseCmd.Parameters.AddWithValue("$sid", sessionCaisseId.Value);
            caisseCmd.Parameters.AddWithValue("$montant", paiement.Montant);
            caisseCmd.Parameters.AddWithValue("$motif", $"Ticket {ticket.Numero}");
            caisseCmd.Parameters.AddWithValue("$vid", ticket.Id);
            caisseCmd.ExecuteNonQuery();
        }

        tx.Commit();
        Licensing.LicenceManager.IncrementerDocumentsUtilises();
        // Set after commit to mirror what was stored. Statut on the object stays as the caller
        // passed it.
        ticket.MontantPaye = paiement.Montant;
        return ticket;
    }

    /// <summary>Enregistre un règlement partiel. Retourne (montantPayé total, nouveau statut).</summary>
    public static (decimal montantPaye, string statut) EnregistrerReglement(int venteId, Paiement paiement)
    {
        // Records one received payment against an existing sale and returns the recomputed total
        // paid and status. The payment, any cash movement and the new status commit together.
        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        decimal totalTtc;
        string statutActuel;
        int? clientId;
        string numero;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT total_ttc, statut, client_id, numero FROM ventes WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", venteId);
            using var r = cmd.ExecuteReader();
            // A missing sale throws before anything is written, and the disposed transaction rolls
            // back.
            if (!r.Read()) throw new InvalidOperationException("Document introuvable.");
            totalTtc = D(r.GetValue(0));
            statutActuel = r.GetString(1);
            // The client is copied from the sale, so the payment row always carries the document's
            // client whatever the Paiement object holds.
            clientId = r.IsDBNull(2) ? null : r.GetInt32(2);
            numero = r.GetString(3);
        }

        using (var pCmd = conn.CreateCommand())
        {
            pCmd.Transaction = tx;
            pCmd.CommandText = """
                INSERT INTO paiements (sens,vente_id,client_id,mode,montant,date_paiement,numero_piece,banque,date_echeance,user_id)
                VALUES ('reçu',$vid,$cid,$mode,$montant,$date,$piece,$banque,$echeance,$uid)
                """;
            pCmd.Parameters.AddWithValue("$vid", venteId);
            pCmd.Parameters.AddWithValue("$cid", (object?)clientId ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$mode", paiement.Mode);
            pCmd.Parameters.AddWithValue("$montant", paiement.Montant);
            // A blank DatePaiement falls back to today. ListReglements sorts by this date, and the
            // dashboard and reports filter on it.
            pCmd.Parameters.AddWithValue("$date", string.IsNullOrWhiteSpace(paiement.DatePaiement)
                ? DateTime.Now.ToString("yyyy-MM-dd") : paiement.DatePaiement);
            pCmd.Parameters.AddWithValue("$piece", (object?)paiement.NumeroPiece ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$banque", (object?)paiement.Banque ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$echeance", (object?)paiement.DateEcheance ?? DBNull.Value);
            pCmd.Parameters.AddWithValue("$uid", Services.Session.Utilisateur.Id);
            pCmd.ExecuteNonQuery();
        }

        if (paiement.Mode == "espèces")
        {
            // The open cash session is looked up inside the same transaction. With no open
            // session, a cash payment is still recorded, just without a cash movement. The lookup
            // is a SELECT, so last_insert_rowid still holds the payment id.
            int? sessionId = GetSessionActive(conn, tx);
            if (sessionId != null)
            {
                using var caisseCmd = conn.CreateCommand();
                caisseCmd.Transaction = tx;
                // last_insert_rowid() est l'id du règlement inséré plus haut sur cette connexion.
                caisseCmd.CommandText = """
                    INSERT INTO caisse_mouvements (session_id,type,montant,motif,vente_id,paiement_id)
                    VALUES ($sid,'entree',$montant,$motif,$vid,last_insert_rowid())
                    """;
                caisseCmd.Parameters.AddWithValue("$sid", sessionId.Value);
                caisseCmd.Parameters.AddWithValue("$montant", paiement.Montant);
                caisseCmd.Parameters.AddWithValue("$motif", $"Règlement {numero}");
                caisseCmd.Parameters.AddWithValue("$vid", venteId);
                caisseCmd.ExecuteNonQuery();
            }
        }

        // Runs after the insert so the new payment is included in the sum that sets montant_paye
        // and statut.
        var (montantPaye, statut) = RecalculerReglement(conn, tx, venteId, totalTtc, statutActuel);
        tx.Commit();
        return (montantPaye, statut);
    }

    /// <summary>Supprime un règlement et décrémente le montant payé + retire le mouvement caisse associé.</summary>
    public static (decimal montantPaye, string statut) SupprimerReglement(int paiementId)
    {
        // Removes one payment and its cash movements, then recomputes the sale's paid amount and
        // status, all in one transaction.
        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        int venteId;
        decimal totalTtc;
        string statutActuel;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT vente_id FROM paiements WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", paiementId);
            object? res = cmd.ExecuteScalar();
            // No matching payment, or a payment with a NULL vente_id, throws before any delete.
            if (res == null || res is DBNull) throw new InvalidOperationException("Règlement introuvable.");
            venteId = Convert.ToInt32(res);
        }

        using (var delCmd = conn.CreateCommand())
        {
            delCmd.Transaction = tx;
            // Cash movements are deleted first, while the payment row still exists. Zero, one or
            // several movements tied to the payment are all removed.
            delCmd.CommandText = "DELETE FROM caisse_mouvements WHERE paiement_id=$id";
            delCmd.Parameters.AddWithValue("$id", paiementId);
            delCmd.ExecuteNonQuery();
        }

        using (var delP = conn.CreateCommand())
        {
            delP.Transaction = tx;
            delP.CommandText = "DELETE FROM paiements WHERE id=$id";
            delP.Parameters.AddWithValue("$id", paiementId);
            delP.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Total and current status are re-read because RecalculerReglement's status rule
            // depends on both.
            cmd.CommandText = "SELECT total_ttc, statut FROM ventes WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", venteId);
            using var r = cmd.ExecuteReader();
            r.Read();
            totalTtc = D(r.GetValue(0));
            statutActuel = r.GetString(1);
        }

        var (montantPaye, statut) = RecalculerReglement(conn, tx, venteId, totalTtc, statutActuel);
        tx.Commit();
        return (montantPaye, statut);
    }

    private static (decimal montantPaye, string statut) RecalculerReglement(
        SqliteConnection conn, SqliteTransaction tx, int venteId, decimal totalTtc, string statutActuel)
    {
        // Sums every received payment for the sale and writes montant_paye and statut from that
        // sum, inside the caller's transaction.
        decimal nouveauPaye;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Only rows with sens='reçu' count. With no payments, COALESCE gives 0.
            cmd.CommandText = "SELECT COALESCE(SUM(montant),0) FROM paiements WHERE vente_id=$vid AND sens='reçu'";
            cmd.Parameters.AddWithValue("$vid", venteId);
            nouveauPaye = D(cmd.ExecuteScalar());
        }

        // Rules in order: annulé stays annulé; a sum at or above a positive total is payé; any
        // other positive sum is partiel; with nothing paid, brouillon stays brouillon and anything
        // else becomes validé. Example: total 120 with 50 paid is partiel, and 70 more makes it
        // payé. Deleting both payments returns it to validé. A total of 0 never reaches payé, so
        // 10 paid on it gives partiel.
        string statut = statutActuel switch
        {
            "annulé" => "annulé",
            _ when nouveauPaye >= totalTtc && totalTtc > 0 => "payé",
            _ when nouveauPaye > 0 => "partiel",
            "brouillon" => "brouillon",
            _ => "validé"
        };

        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE ventes SET montant_paye=$m, statut=$s WHERE id=$id";
            upd.Parameters.AddWithValue("$m", nouveauPaye);
            upd.Parameters.AddWithValue("$s", statut);
            upd.Parameters.AddWithValue("$id", venteId);
            upd.ExecuteNonQuery();
        }

        return (nouveauPaye, statut);
    }

    public static List<Paiement> ListReglements(int venteId)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Received payments for one sale, oldest first by date and then by id. The LEFT JOIN keeps
        // payments whose user_id matches no user, with UtilisateurNom null.
        cmd.CommandText = """
            SELECT p.id,p.mode,p.montant,p.date_paiement,p.numero_piece,p.banque,p.date_echeance,u.nom
            FROM paiements p LEFT JOIN users u ON u.id = p.user_id
            WHERE p.vente_id=$vid AND p.sens='reçu'
            ORDER BY p.date_paiement, p.id
            """;
        cmd.Parameters.AddWithValue("$vid", venteId);
        var liste = new List<Paiement>();
        using var r = cmd.ExecuteReader();
        // date_paiement is read without a NULL test, so every payment row is expected to carry a
        // date.
        while (r.Read())
            liste.Add(new Paiement
            {
                Id = r.GetInt32(0), VenteId = venteId,
                Mode = r.GetString(1), Montant = D(r.GetValue(2)),
                DatePaiement = r.GetString(3),
                NumeroPiece = r.IsDBNull(4) ? null : r.GetString(4),
                Banque = r.IsDBNull(5) ? null : r.GetString(5),
                DateEcheance = r.IsDBNull(6) ? null : r.GetString(6),
                UtilisateurNom = r.IsDBNull(7) ? null : r.GetString(7)
            });
        return liste;
    }

    private static int? GetSessionActive(SqliteConnection conn, SqliteTransaction? tx)
    {
        // Overload for use inside a transaction: returns the id of the newest open cash session,
        // or null. tx may be null when no transaction is open.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // If several sessions are open, the highest id wins, the same rule as the public overload.
        cmd.CommandText = "SELECT id FROM caisse_sessions WHERE statut='ouverte' ORDER BY id DESC LIMIT 1";
        object? res = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row matches; DBNull is handled the same way.
        return res == null || res is DBNull ? null : Convert.ToInt32(res);
    }

    public static Vente? GetVente(int id)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        // Loads the header and then its lines on one connection, returning null for an unknown id.
        Vente? vente = null;
        using (var cmd = conn.CreateCommand())
        {
            // The LEFT JOIN keeps sales without a client, whose ClientNom is then null.
            cmd.CommandText = """
                SELECT v.id,v.numero,v.type,v.client_id,c.nom,v.date_document,v.date_echeance,v.statut,
                       v.total_ht,v.total_tva,v.total_ttc,v.remise_globale,v.montant_paye,v.notes,v.document_origine_id
                FROM ventes v LEFT JOIN clients c ON c.id = v.client_id WHERE v.id=$id
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // Returning here skips the line query. Past this point vente is set, which the line
            // loop relies on.
            if (!r.Read()) return null;
            vente = new Vente
            {
                Id = r.GetInt32(0), Numero = r.GetString(1), Type = r.GetString(2),
                ClientId = r.IsDBNull(3) ? null : r.GetInt32(3),
                ClientNom = r.IsDBNull(4) ? null : r.GetString(4),
                DateDocument = r.GetString(5),
                DateEcheance = r.IsDBNull(6) ? null : r.GetString(6),
                Statut = r.GetString(7),
                TotalHt = D(r.GetValue(8)), TotalTva = D(r.GetValue(9)), TotalTtc = D(r.GetValue(10)),
                RemiseGlobale = D(r.GetValue(11)),
                MontantPaye = D(r.GetValue(12)),
                Notes = r.IsDBNull(13) ? null : r.GetString(13),
                DocumentOrigineId = r.IsDBNull(14) ? null : r.GetInt32(14)
            };
        }
        using (var cmd = conn.CreateCommand())
        {
            // Lines come back in ordre, the position written by CreerVenteInterne and
            // ModifierVente. The stored line totals are not read, only the inputs that produce
            // them, plus the product reference when the product still exists.
            cmd.CommandText = """
                SELECT vl.id,vl.produit_id,vl.description,vl.quantite,vl.prix_ht,vl.remise,vl.taux_tva,p.reference
                FROM vente_lignes vl LEFT JOIN produits p ON p.id = vl.produit_id
                WHERE vl.vente_id=$id ORDER BY vl.ordre
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                vente.Lignes.Add(new VenteLigne
                {
                    Id = r.GetInt32(0),
                    ProduitId = r.IsDBNull(1) ? null : r.GetInt32(1),
                    Description = r.GetString(2),
                    Quantite = D(r.GetValue(3)),
                    PrixHt = D(r.GetValue(4)),
                    Remise = D(r.GetValue(5)),
                    TauxTva = D(r.GetValue(6)),
                    ProduitReference = r.IsDBNull(7) ? null : r.GetString(7)
                });
        }
        return vente;
    }

    /// <summary>
    /// Modifie une vente existante : remplace toutes ses lignes et corrige le stock
    /// si le document impacte le stock (bl / ticket non brouillon).
    /// </summary>
    public static void ModifierVente(Vente vente, int depotId = 1)
    {
        // Rewrites a sale in one transaction in five steps: undo the stock effect of the old
        // lines, update the header, replace all lines, redo stock for the new lines, and store new
        // totals. Number, type and paid amount are not changed, and the status is not recomputed
        // against payments.
        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // 1. Lire l'état avant modification
        string type, statutAvant;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The type and status stored before the edit decide whether the old lines had moved
            // stock, while the new lines use vente.Type and vente.Statut from the argument. So
            // turning a non-draft bl into a brouillon puts its goods back and takes none out.
            cmd.CommandText = "SELECT type, statut FROM ventes WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", vente.Id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException($"Vente {vente.Id} introuvable.");
            type = r.GetString(0);
            statutAvant = r.GetString(1);
        }

        // 2. Inverser les anciennes lignes de stock (remettre en stock)
        var anciennesLignes = new List<(int? produitId, decimal qte)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Only product lines are read, so the produitId!.Value below always has a value.
            cmd.CommandText = "SELECT produit_id, quantite FROM vente_lignes WHERE vente_id=$id AND produit_id IS NOT NULL";
            cmd.Parameters.AddWithValue("$id", vente.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) anciennesLignes.Add((r.GetInt32(0), D(r.GetValue(1))));
        }

        // Old quantities go back with entree movements before the new ones go out. Example: a bl
        // line of 4 units edited to 6 writes entree 4 then sortie 6, a net −2, with both movements
        // in the journal. Both steps use the depotId argument and the caller's vente.Numero as
        // reference.
        if ((type == "bl" || type == "ticket") && statutAvant != "brouillon" && Services.GestionStock.Active)
            foreach (var (produitId, qte) in anciennesLignes)
                MouvementStock(conn, tx, produitId!.Value, depotId, "entree", qte, vente.Numero);

        // 3. Mettre a jour l'en-tete
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE ventes SET client_id=$cid, date_document=$date, date_echeance=$echeance,
                    statut=$statut, remise_globale=$remise, notes=$notes WHERE id=$id
                """;
            cmd.Parameters.AddWithValue("$cid", (object?)vente.ClientId ?? DBNull.Value);
            // Written as given; unlike creation, an empty DateDocument is not replaced by today.
            cmd.Parameters.AddWithValue("$date", vente.DateDocument);
            cmd.Parameters.AddWithValue("$echeance", (object?)vente.DateEcheance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$statut", vente.Statut);
            cmd.Parameters.AddWithValue("$remise", vente.RemiseGlobale);
            cmd.Parameters.AddWithValue("$notes", (object?)vente.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", vente.Id);
            cmd.ExecuteNonQuery();
        }

        // 4. Supprimer toutes les anciennes lignes
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Every old line is deleted and reinserted, so line ids change on each edit.
            cmd.CommandText = "DELETE FROM vente_lignes WHERE vente_id=$id";
            cmd.Parameters.AddWithValue("$id", vente.Id);
            cmd.ExecuteNonQuery();
        }

        // 5. Inserer les nouvelles lignes et calculer les totaux
        bool impactStock = (vente.Type == "bl" || vente.Type == "ticket") && vente.Statut != "brouillon" && Services.GestionStock.Active;
        decimal htTotal = 0, tvaTotal = 0, ttcTotal = 0;
        int ordre = 0;

        foreach (var ligne in vente.Lignes)
        {
            decimal lht = ligne.Quantite * ligne.PrixHt;
            decimal rem = lht * (ligne.Remise / 100m);
            decimal netHt = lht - rem;
            decimal lTva = netHt * (ligne.TauxTva / 100m);
            decimal lTtc = netHt + lTva;

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO vente_lignes (vente_id,produit_id,ordre,description,quantite,prix_ht,remise,taux_tva,total_ht,total_tva,total_ttc)
                    VALUES ($vid,$pid,$ord,$desc,$qte,$pht,$rem,$tva,$ht,$tvam,$ttc)
                    """;
                cmd.Parameters.AddWithValue("$vid", vente.Id);
                cmd.Parameters.AddWithValue("$pid", (object?)ligne.ProduitId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ord", ordre++);
                cmd.Parameters.AddWithValue("$desc", ligne.Description);
                cmd.Parameters.AddWithValue("$qte", ligne.Quantite);
                cmd.Parameters.AddWithValue("$pht", ligne.PrixHt);
                cmd.Parameters.AddWithValue("$rem", ligne.Remise);
                cmd.Parameters.AddWithValue("$tva", ligne.TauxTva);
                cmd.Parameters.AddWithValue("$ht", netHt);
                cmd.Parameters.AddWithValue("$tvam", lTva);
                cmd.Parameters.AddWithValue("$ttc", lTtc);
                cmd.ExecuteNonQuery();
            }

            htTotal += netHt; tvaTotal += lTva; ttcTotal += lTtc;

            if (ligne.ProduitId.HasValue && impactStock)
                MouvementStock(conn, tx, ligne.ProduitId.Value, depotId, "sortie", ligne.Quantite, vente.Numero);
        }

        // Same totals rule as CreerVenteInterne: the global discount applies to the sums, HT and
        // TVA are rounded to 2 decimals, and TTC is their sum.
        decimal coef = 1 - (vente.RemiseGlobale / 100m);
        htTotal = Math.Round(htTotal * coef, 2);
        tvaTotal = Math.Round(tvaTotal * coef, 2);
        ttcTotal = htTotal + tvaTotal;

        // 6. Mettre a jour les totaux
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE ventes SET total_ht=$ht, total_tva=$tva, total_ttc=$ttc WHERE id=$id";
            cmd.Parameters.AddWithValue("$ht", htTotal);
            cmd.Parameters.AddWithValue("$tva", tvaTotal);
            cmd.Parameters.AddWithValue("$ttc", ttcTotal);
            cmd.Parameters.AddWithValue("$id", vente.Id);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        // Only the totals are copied back to the object after commit; Id and Numero are taken as
        // already set by the caller.
        vente.TotalHt = htTotal;
        vente.TotalTva = tvaTotal;
        vente.TotalTtc = ttcTotal;
    }

    /// <summary>
    /// Transforme un document source en un nouveau document d'un type cible
    /// (ex. devis -> facture). Lignes reprises telles quelles, numéro propre.
    /// </summary>
    public static Vente TransformerVente(int venteId, string nouveauType, int depotId = 1)
    {
        // The source is read on its own connection and the copy is created through CreerVente. The
        // two steps therefore do not share a transaction, and the licence check and document
        // counter apply to the new document.
        var source = GetVente(venteId) ?? throw new InvalidOperationException($"Vente {venteId} introuvable.");

        // The copy starts as a brouillon dated today, so CreerVenteInterne moves no stock even
        // when the target type is bl. date_echeance is not carried over, but line discounts and
        // the global discount are. DocumentOrigineId links back to the source, which is left
        // unchanged.
        var nouveau = new Vente
        {
            Type = nouveauType,
            ClientId = source.ClientId,
            DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
            Statut = "brouillon",
            RemiseGlobale = source.RemiseGlobale,
            Notes = source.Notes,
            DocumentOrigineId = source.Id,
            Lignes = source.Lignes.Select(l => new VenteLigne
            {
                ProduitId = l.ProduitId,
                Description = l.Description,
                Quantite = l.Quantite,
                PrixHt = l.PrixHt,
                Remise = l.Remise,
                TauxTva = l.TauxTva
            }).ToList()
        };

        return CreerVente(nouveau, depotId);
    }

    private static void MouvementStock(SqliteConnection conn, SqliteTransaction tx,
        int produitId, int depotId, string type, decimal quantite, string reference)
    {
        // Reads the product's current quantity in the depot (variant NULL), applies the movement,
        // then writes both the new quantity and a journal row with before and after values. Type
        // "entree" adds; any other type subtracts.
        decimal stockAvant;
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT quantite FROM stock WHERE produit_id=$pid AND depot_id=$did AND variante_id IS NULL";
            sel.Parameters.AddWithValue("$pid", produitId);
            sel.Parameters.AddWithValue("$did", depotId);
            object? res = sel.ExecuteScalar();
            // No stock row counts as 0 before the movement. Example: stock 5 with a sortie of 8
            // gives stockApres −3, stored as is.
            stockAvant = res == null ? 0m : D(res);
        }
        decimal stockApres = type == "entree" ? stockAvant + quantite : stockAvant - quantite;

        using (var up = conn.CreateCommand())
        {
            up.Transaction = tx;
            // Upsert keyed on product, variant and depot. quantite is overwritten with the value
            // computed in C#, not incremented in SQL.
            up.CommandText = """
                INSERT INTO stock (produit_id, variante_id, depot_id, quantite) VALUES ($pid, NULL, $did, $q)
                ON CONFLICT(produit_id, variante_id, depot_id) DO UPDATE SET quantite = excluded.quantite
                """;
            up.Parameters.AddWithValue("$pid", produitId);
            up.Parameters.AddWithValue("$did", depotId);
            up.Parameters.AddWithValue("$q", stockApres);
            up.ExecuteNonQuery();
        }
        using (var mv = conn.CreateCommand())
        {
            mv.Transaction = tx;
            // Each call adds one journal row whose reference is the document number, so a stock
            // change can be traced to the document that caused it.
            mv.CommandText = """
                INSERT INTO stock_mouvements (produit_id,depot_id,type,quantite,stock_avant,stock_apres,reference)
                VALUES ($pid,$did,$type,$q,$av,$ap,$ref)
                """;
            mv.Parameters.AddWithValue("$pid", produitId);
            mv.Parameters.AddWithValue("$did", depotId);
            mv.Parameters.AddWithValue("$type", type);
            mv.Parameters.AddWithValue("$q", quantite);
            mv.Parameters.AddWithValue("$av", stockAvant);
            mv.Parameters.AddWithValue("$ap", stockApres);
            mv.Parameters.AddWithValue("$ref", reference);
            mv.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Maps a sale type to the types it may be turned into. avoir is not a key, so no
    /// transformation is listed for it.
    /// </summary>
    public static readonly Dictionary<string, string[]> TransformationsAutorisees = new()
    {
        ["devis"] = ["facture", "bl"],
        ["facture"] = ["bl", "avoir"],
        ["bl"] = ["facture"],
        ["ticket"] = ["avoir"],
    };

    /// <summary>
    /// Lists sale headers newest first (by date, then id), capped at limite rows, 500 by default.
    /// Each filter is added only when given, and WHERE 1=1 lets every fragment begin with AND.
    /// </summary>
    public static List<Vente> ListVentes(
        string? type = null,
        string? q = null,
        int? clientId = null,
        string? dateDebut = null,
        string? dateFin = null,
        string? statut = null,
        int limite = 500)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Dates are compared as text, so dateDebut and dateFin must use the yyyy-MM-dd form the
        // documents are stored in, and both bounds are inclusive. $q matches either the document
        // number or the client name.
        cmd.CommandText = """
            SELECT v.id,v.numero,v.type,c.nom,v.date_document,v.statut,v.total_ht,v.total_tva,v.total_ttc,v.montant_paye,v.client_id
            FROM ventes v LEFT JOIN clients c ON c.id = v.client_id WHERE 1=1
            """ +
            (type == null ? "" : " AND v.type=$t") +
            (string.IsNullOrWhiteSpace(q) ? "" : " AND (v.numero LIKE $q OR c.nom LIKE $q)") +
            (clientId == null ? "" : " AND v.client_id=$cid") +
            (string.IsNullOrWhiteSpace(dateDebut) ? "" : " AND v.date_document>=$d1") +
            (string.IsNullOrWhiteSpace(dateFin) ? "" : " AND v.date_document<=$d2") +
            (string.IsNullOrWhiteSpace(statut) ? "" : " AND v.statut=$st") +
            " ORDER BY v.date_document DESC, v.id DESC LIMIT $lim";
        // Each parameter is bound under exactly the same condition as its SQL fragment. Keep the
        // two in step when adding a filter. type is tested for null only, while the text filters
        // are also skipped when blank.
        if (type != null) cmd.Parameters.AddWithValue("$t", type);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
        if (!string.IsNullOrWhiteSpace(dateDebut)) cmd.Parameters.AddWithValue("$d1", dateDebut);
        if (!string.IsNullOrWhiteSpace(dateFin)) cmd.Parameters.AddWithValue("$d2", dateFin);
        if (!string.IsNullOrWhiteSpace(statut)) cmd.Parameters.AddWithValue("$st", statut);
        cmd.Parameters.AddWithValue("$lim", limite);
        var list = new List<Vente>();
        using var r = cmd.ExecuteReader();
        // Lines are not loaded here; each Vente carries only header fields and an empty line list.
        while (r.Read())
            list.Add(new Vente
            {
                Id = r.GetInt32(0), Numero = r.GetString(1), Type = r.GetString(2),
                ClientNom = r.IsDBNull(3) ? null : r.GetString(3),
                DateDocument = r.GetString(4), Statut = r.GetString(5),
                TotalHt = D(r.GetValue(6)), TotalTva = D(r.GetValue(7)), TotalTtc = D(r.GetValue(8)),
                MontantPaye = D(r.GetValue(9)),
                ClientId = r.IsDBNull(10) ? null : r.GetInt32(10)
            });
        return list;
    }

    /// <summary>Nombre de documents par type (pour les filtres onglets) selon les mêmes filtres que <see cref="ListVentes"/>.</summary>
    public static Dictionary<string, int> CompterVentesParType(
        string? q = null, int? clientId = null, string? dateDebut = null, string? dateFin = null, string? statut = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same filters as ListVentes except type, with no row limit. Types with no matching
        // document are absent from the dictionary rather than mapped to 0.
        cmd.CommandText = """
            SELECT v.type, COUNT(*)
            FROM ventes v LEFT JOIN clients c ON c.id = v.client_id WHERE 1=1
            """ +
            (string.IsNullOrWhiteSpace(q) ? "" : " AND (v.numero LIKE $q OR c.nom LIKE $q)") +
            (clientId == null ? "" : " AND v.client_id=$cid") +
            (string.IsNullOrWhiteSpace(dateDebut) ? "" : " AND v.date_document>=$d1") +
            (string.IsNullOrWhiteSpace(dateFin) ? "" : " AND v.date_document<=$d2") +
            (string.IsNullOrWhiteSpace(statut) ? "" : " AND v.statut=$st") +
            " GROUP BY v.type";
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
        if (!string.IsNullOrWhiteSpace(dateDebut)) cmd.Parameters.AddWithValue("$d1", dateDebut);
        if (!string.IsNullOrWhiteSpace(dateFin)) cmd.Parameters.AddWithValue("$d2", dateFin);
        if (!string.IsNullOrWhiteSpace(statut)) cmd.Parameters.AddWithValue("$st", statut);

        var dict = new Dictionary<string, int>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetString(0)] = r.GetInt32(1);
        return dict;
    }

    // ------------------------------------------------------------------ Achats

    public static List<Achat> ListAchats(
        string? type = null,
        string? q = null,
        int? fournisseurId = null,
        string? dateDebut = null,
        string? dateFin = null,
        string? statut = null,
        int limite = 500)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Purchase counterpart of ListVentes, against achats and fournisseurs, which also returns
        // due date, notes and origin document. The same text-date and WHERE 1=1 rules apply.
        cmd.CommandText = """
            SELECT a.id,a.numero,a.type,f.nom,a.date_document,a.statut,a.total_ht,a.total_tva,a.total_ttc,
                   a.montant_paye,a.fournisseur_id,a.date_echeance,a.notes,a.document_origine_id
            FROM achats a LEFT JOIN fournisseurs f ON f.id = a.fournisseur_id WHERE 1=1
            """ +
            (type == null ? "" : " AND a.type=$t") +
            (string.IsNullOrWhiteSpace(q) ? "" : " AND (a.numero LIKE $q OR f.nom LIKE $q)") +
            (fournisseurId == null ? "" : " AND a.fournisseur_id=$fid") +
            (string.IsNullOrWhiteSpace(dateDebut) ? "" : " AND a.date_document>=$d1") +
            (string.IsNullOrWhiteSpace(dateFin) ? "" : " AND a.date_document<=$d2") +
            (string.IsNullOrWhiteSpace(statut) ? "" : " AND a.statut=$st") +
            " ORDER BY a.date_document DESC, a.id DESC LIMIT $lim";
        if (type != null) cmd.Parameters.AddWithValue("$t", type);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        if (fournisseurId != null) cmd.Parameters.AddWithValue("$fid", fournisseurId.Value);
        if (!string.IsNullOrWhiteSpace(dateDebut)) cmd.Parameters.AddWithValue("$d1", dateDebut);
        if (!string.IsNullOrWhiteSpace(dateFin)) cmd.Parameters.AddWithValue("$d2", dateFin);
        if (!string.IsNullOrWhiteSpace(statut)) cmd.Parameters.AddWithValue("$st", statut);
        cmd.Parameters.AddWithValue("$lim", limite);
        var list = new List<Achat>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Achat
            {
                Id = r.GetInt32(0), Numero = r.GetString(1), Type = r.GetString(2),
                FournisseurNom = r.IsDBNull(3) ? null : r.GetString(3),
                DateDocument = r.GetString(4), Statut = r.GetString(5),
                TotalHt = D(r.GetValue(6)), TotalTva = D(r.GetValue(7)), TotalTtc = D(r.GetValue(8)),
                MontantPaye = D(r.GetValue(9)),
                FournisseurId = r.IsDBNull(10) ? null : r.GetInt32(10),
                DateEcheance = r.IsDBNull(11) ? null : r.GetString(11),
                Notes = r.IsDBNull(12) ? null : r.GetString(12),
                DocumentOrigineId = r.IsDBNull(13) ? null : r.GetInt32(13)
            });
        return list;
    }

    /// <summary>Nombre de documents par type (pour les filtres onglets de Commandes/Achats).</summary>
    public static Dictionary<string, int> CompterAchatsParType(
        string? q = null, int? fournisseurId = null, string? dateDebut = null, string? dateFin = null, string? statut = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Counts purchases per type under the same filters as ListAchats. Missing types are
        // absent, not 0.
        cmd.CommandText = """
            SELECT a.type, COUNT(*)
            FROM achats a LEFT JOIN fournisseurs f ON f.id = a.fournisseur_id WHERE 1=1
            """ +
            (string.IsNullOrWhiteSpace(q) ? "" : " AND (a.numero LIKE $q OR f.nom LIKE $q)") +
            (fournisseurId == null ? "" : " AND a.fournisseur_id=$fid") +
            (string.IsNullOrWhiteSpace(dateDebut) ? "" : " AND a.date_document>=$d1") +
            (string.IsNullOrWhiteSpace(dateFin) ? "" : " AND a.date_document<=$d2") +
            (string.IsNullOrWhiteSpace(statut) ? "" : " AND a.statut=$st") +
            " GROUP BY a.type";
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("$q", $"%{q}%");
        if (fournisseurId != null) cmd.Parameters.AddWithValue("$fid", fournisseurId.Value);
        if (!string.IsNullOrWhiteSpace(dateDebut)) cmd.Parameters.AddWithValue("$d1", dateDebut);
        if (!string.IsNullOrWhiteSpace(dateFin)) cmd.Parameters.AddWithValue("$d2", dateFin);
        if (!string.IsNullOrWhiteSpace(statut)) cmd.Parameters.AddWithValue("$st", statut);

        var dict = new Dictionary<string, int>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetString(0)] = r.GetInt32(1);
        return dict;
    }

    public static Achat CreerAchat(Achat achat, int depotId = 1)
    {
        // Creates a purchase document, its lines and any stock entries in one transaction,
        // following the same check, commit and counter order as CreerVente.
        Licensing.LicenceManager.VerifierPeutCreerDocument();

        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Numbers come from the same per-type numerotation counter that sales use.
        string numero = ProchainNumero(conn, achat.Type);

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO achats (numero,type,fournisseur_id,date_document,date_echeance,statut,notes,document_origine_id,depot_id)
                VALUES ($num,$type,$fid,$date,$echeance,$statut,$notes,$origine,$depot)
                """;
            cmd.Parameters.AddWithValue("$num", numero);
            cmd.Parameters.AddWithValue("$type", achat.Type);
            cmd.Parameters.AddWithValue("$fid", (object?)achat.FournisseurId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$date", achat.DateDocument.Length > 0 ? achat.DateDocument : DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$echeance", (object?)achat.DateEcheance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$statut", achat.Statut);
            cmd.Parameters.AddWithValue("$notes", (object?)achat.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$origine", (object?)achat.DocumentOrigineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$depot", depotId);
            cmd.ExecuteNonQuery();
        }

        long id;
        using (var c = conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT last_insert_rowid()";
            id = (long)c.ExecuteScalar()!;
        }

        // Purchase lines have no line discount and no global discount, and totals are not rounded.
        // Example: 10 × 4.5 at TauxTva 20 gives 45 HT, 9 TVA and 54 TTC.
        decimal htTotal = 0, tvaTotal = 0, ttcTotal = 0;
        foreach (var ligne in achat.Lignes)
        {
            decimal lht = ligne.Quantite * ligne.PrixHt;
            decimal lTva = lht * (ligne.TauxTva / 100m);

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO achat_lignes (achat_id,produit_id,description,quantite,prix_ht,taux_tva,total_ht,total_tva,total_ttc)
                    VALUES ($aid,$pid,$desc,$qte,$pht,$tva,$ht,$tvam,$ttc)
                    """;
                // No position column is written for purchase lines; GetAchat orders them by id
                // instead.
                cmd.Parameters.AddWithValue("$aid", id);
                cmd.Parameters.AddWithValue("$pid", (object?)ligne.ProduitId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$desc", ligne.Description);
                cmd.Parameters.AddWithValue("$qte", ligne.Quantite);
                cmd.Parameters.AddWithValue("$pht", ligne.PrixHt);
                cmd.Parameters.AddWithValue("$tva", ligne.TauxTva);
                cmd.Parameters.AddWithValue("$ht", lht);
                cmd.Parameters.AddWithValue("$tvam", lTva);
                cmd.Parameters.AddWithValue("$ttc", lht + lTva);
                cmd.ExecuteNonQuery();
            }
            htTotal += lht;
            tvaTotal += lTva;
            ttcTotal += lht + lTva;

            // Un bon de réception réceptionne de la marchandise : le stock monte.
            if (ligne.ProduitId != null && achat.Type == "br" && achat.Statut != "brouillon" && Services.GestionStock.Active)
                MouvementStock(conn, tx, ligne.ProduitId.Value, depotId, "entree", ligne.Quantite, numero);
        }

        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE achats SET total_ht=$ht, total_tva=$tva, total_ttc=$ttc WHERE id=$id";
            upd.Parameters.AddWithValue("$ht", htTotal);
            upd.Parameters.AddWithValue("$tva", tvaTotal);
            upd.Parameters.AddWithValue("$ttc", ttcTotal);
            upd.Parameters.AddWithValue("$id", id);
            upd.ExecuteNonQuery();
        }

        tx.Commit();
        // Bumped only after the commit succeeds, as in CreerVente.
        Licensing.LicenceManager.IncrementerDocumentsUtilises();

        achat.Id = (int)id;
        achat.Numero = numero;
        achat.TotalHt = htTotal;
        achat.TotalTva = tvaTotal;
        achat.TotalTtc = ttcTotal;
        return achat;
    }

    public static Achat? GetAchat(int id)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        // Loads the purchase header and lines on one connection, returning null for an unknown id.
        Achat? achat = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT a.id,a.numero,a.type,a.fournisseur_id,f.nom,a.date_document,a.date_echeance,a.statut,
                       a.total_ht,a.total_tva,a.total_ttc,a.montant_paye,a.notes,a.document_origine_id
                FROM achats a LEFT JOIN fournisseurs f ON f.id = a.fournisseur_id WHERE a.id=$id
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            achat = new Achat
            {
                Id = r.GetInt32(0), Numero = r.GetString(1), Type = r.GetString(2),
                FournisseurId = r.IsDBNull(3) ? null : r.GetInt32(3),
                FournisseurNom = r.IsDBNull(4) ? null : r.GetString(4),
                DateDocument = r.GetString(5),
                DateEcheance = r.IsDBNull(6) ? null : r.GetString(6),
                Statut = r.GetString(7),
                TotalHt = D(r.GetValue(8)), TotalTva = D(r.GetValue(9)), TotalTtc = D(r.GetValue(10)),
                MontantPaye = D(r.GetValue(11)),
                Notes = r.IsDBNull(12) ? null : r.GetString(12),
                DocumentOrigineId = r.IsDBNull(13) ? null : r.GetInt32(13)
            };
        }
        using (var cmd = conn.CreateCommand())
        {
            // Lines are ordered by id, which follows insertion order. They are mapped to
            // VenteLigne with Remise left at its default, since purchase lines have no discount
            // column here.
            cmd.CommandText = """
                SELECT al.id,al.produit_id,al.description,al.quantite,al.prix_ht,al.taux_tva,p.reference
                FROM achat_lignes al LEFT JOIN produits p ON p.id = al.produit_id WHERE al.achat_id=$id ORDER BY al.id
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                achat.Lignes.Add(new VenteLigne
                {
                    Id = r.GetInt32(0),
                    ProduitId = r.IsDBNull(1) ? null : r.GetInt32(1),
                    Description = r.GetString(2),
                    Quantite = D(r.GetValue(3)),
                    PrixHt = D(r.GetValue(4)),
                    TauxTva = D(r.GetValue(5)),
                    ProduitReference = r.IsDBNull(6) ? null : r.GetString(6)
                });
        }
        return achat;
    }

    /// <summary>
    /// Modifie un achat existant : remplace ses lignes et corrige le stock
    /// si le document est un bon de réception non brouillon (entrée de marchandise).
    /// </summary>
    public static void ModifierAchat(Achat achat, int depotId = 1)
    {
        // Same rewrite sequence as ModifierVente: undo stock of old lines, update the header,
        // replace the lines, redo stock and store new totals. Only a br that was not brouillon had
        // moved stock, so only that case is reversed.
        using var conn = Database.GetConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();

        string type, statutAvant;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT type, statut FROM achats WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", achat.Id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException($"Achat {achat.Id} introuvable.");
            type = r.GetString(0);
            statutAvant = r.GetString(1);
        }

        // Only product lines are collected, so produitId!.Value below always has a value.
        var anciennes = new List<(int? produitId, decimal qte)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT produit_id, quantite FROM achat_lignes WHERE achat_id=$id AND produit_id IS NOT NULL";
            cmd.Parameters.AddWithValue("$id", achat.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) anciennes.Add((r.GetInt32(0), D(r.GetValue(1))));
        }

        // On inverse l'effet des anciennes lignes avant de recalculer
        if (type == "br" && statutAvant != "brouillon" && Services.GestionStock.Active)
            foreach (var (produitId, qte) in anciennes)
                MouvementStock(conn, tx, produitId!.Value, depotId, "sortie", qte, achat.Numero);

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE achats SET fournisseur_id=$fid, date_document=$date, date_echeance=$echeance,
                    statut=$statut, notes=$notes WHERE id=$id
                """;
            cmd.Parameters.AddWithValue("$fid", (object?)achat.FournisseurId ?? DBNull.Value);
            // Written as given; an empty date is not replaced by today here.
            cmd.Parameters.AddWithValue("$date", achat.DateDocument);
            cmd.Parameters.AddWithValue("$echeance", (object?)achat.DateEcheance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$statut", achat.Statut);
            cmd.Parameters.AddWithValue("$notes", (object?)achat.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", achat.Id);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM achat_lignes WHERE achat_id=$id";
            cmd.Parameters.AddWithValue("$id", achat.Id);
            cmd.ExecuteNonQuery();
        }

        // New lines add stock only when the edited document is a non-draft br. Example: a br line
        // of 10 edited to 7 writes sortie 10 then entree 7, a net −3.
        bool impactStock = achat.Type == "br" && achat.Statut != "brouillon" && Services.GestionStock.Active;
        decimal htTotal = 0, tvaTotal = 0, ttcTotal = 0;

        foreach (var ligne in achat.Lignes)
        {
            decimal lht = ligne.Quantite * ligne.PrixHt;
            decimal lTva = lht * (ligne.TauxTva / 100m);

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO achat_lignes (achat_id,produit_id,description,quantite,prix_ht,taux_tva,total_ht,total_tva,total_ttc)
                    VALUES ($aid,$pid,$desc,$qte,$pht,$tva,$ht,$tvam,$ttc)
                    """;
                cmd.Parameters.AddWithValue("$aid", achat.Id);
                cmd.Parameters.AddWithValue("$pid", (object?)ligne.ProduitId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$desc", ligne.Description);
                cmd.Parameters.AddWithValue("$qte", ligne.Quantite);
                cmd.Parameters.AddWithValue("$pht", ligne.PrixHt);
                cmd.Parameters.AddWithValue("$tva", ligne.TauxTva);
                cmd.Parameters.AddWithValue("$ht", lht);
                cmd.Parameters.AddWithValue("$tvam", lTva);
                cmd.Parameters.AddWithValue("$ttc", lht + lTva);
                cmd.ExecuteNonQuery();
            }

            htTotal += lht; tvaTotal += lTva; ttcTotal += lht + lTva;

            if (ligne.ProduitId != null && impactStock)
                MouvementStock(conn, tx, ligne.ProduitId.Value, depotId, "entree", ligne.Quantite, achat.Numero);
        }

        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE achats SET total_ht=$ht, total_tva=$tva, total_ttc=$ttc WHERE id=$id";
            upd.Parameters.AddWithValue("$ht", htTotal);
            upd.Parameters.AddWithValue("$tva", tvaTotal);
            upd.Parameters.AddWithValue("$ttc", ttcTotal);
            upd.Parameters.AddWithValue("$id", achat.Id);
            upd.ExecuteNonQuery();
        }

        tx.Commit();
        achat.TotalHt = htTotal;
        achat.TotalTva = tvaTotal;
        achat.TotalTtc = ttcTotal;
    }

    /// <summary>
    /// Maps a purchase type to the types it may be turned into. facture_achat is not a key, so
    /// nothing follows from it.
    /// </summary>
    public static readonly Dictionary<string, string[]> TransformationsAchatAutorisees = new()
    {
        ["bc"] = ["br", "facture_achat"],
        ["br"] = ["facture_achat"],
    };

    public static Achat TransformerAchat(int achatId, string nouveauType, int depotId = 1)
    {
        // Same pattern as TransformerVente: the source is copied as a brouillon dated today,
        // linked by DocumentOrigineId, and created through CreerAchat. A br made this way
        // therefore gets no stock entry at creation.
        var source = GetAchat(achatId) ?? throw new InvalidOperationException($"Achat {achatId} introuvable.");
        var nouveau = new Achat
        {
            Type = nouveauType,
            FournisseurId = source.FournisseurId,
            DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
            Statut = "brouillon",
            Notes = source.Notes,
            DocumentOrigineId = source.Id,
            Lignes = source.Lignes.Select(l => new VenteLigne
            {
                ProduitId = l.ProduitId,
                Description = l.Description,
                Quantite = l.Quantite,
                PrixHt = l.PrixHt,
                TauxTva = l.TauxTva
            }).ToList()
        };
        return CreerAchat(nouveau, depotId);
    }

    // ------------------------------------------------------------------ Caisse

    public static CaisseSession? GetSessionActive()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Newest open session, the same rule as the private overload, but on its own connection
        // and also returning the opening float and date.
        cmd.CommandText = "SELECT id, fond_ouverture, date_ouverture FROM caisse_sessions WHERE statut='ouverte' ORDER BY id DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new CaisseSession { Id = r.GetInt32(0), FondOuverture = D(r.GetValue(1)), DateOuverture = r.GetString(2) };
    }

    public static (bool ok, string? erreur) OuvrirCaisse(int userId, decimal fondOuverture)
    {
        // Refuses when a session is already open, returning the message in the tuple instead of
        // throwing.
        if (GetSessionActive() != null) return (false, "Une session de caisse est déjà ouverte.");
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO caisse_sessions (user_id, fond_ouverture) VALUES ($u, $f)";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$f", fondOuverture);
        cmd.ExecuteNonQuery();
        return (true, null);
    }

    public static decimal GetEncaissementsSession(int sessionId)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Net cash movement of a session: entree rows add, every other type subtracts, and no rows
        // give 0. Example: entrees totalling 350 and one other movement of 50 give 300.
        cmd.CommandText = """
            SELECT COALESCE(SUM(CASE WHEN type='entree' THEN montant ELSE -montant END),0)
            FROM caisse_mouvements WHERE session_id=$id
            """;
        cmd.Parameters.AddWithValue("$id", sessionId);
        return D(cmd.ExecuteScalar());
    }

    /// <returns>(fond théorique, écart)</returns>
    public static (decimal fondTheorique, decimal ecart) FermerCaisse(int sessionId, decimal fondFermetureReel)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        // Computes and stores the session closing figures and marks it fermée.
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT fond_ouverture FROM caisse_sessions WHERE id=$id";
            c.Parameters.AddWithValue("$id", sessionId);
            // An unknown session id gives 0 here through D, and the closing UPDATE below then
            // matches no row.
            decimal fondOuverture = D(c.ExecuteScalar());

            decimal mouvements;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT COALESCE(SUM(CASE WHEN type='entree' THEN montant ELSE -montant END),0)
                    FROM caisse_mouvements WHERE session_id=$id
                    """;
                cmd.Parameters.AddWithValue("$id", sessionId);
                mouvements = D(cmd.ExecuteScalar());
            }

            // Expected cash is the opening float plus net movements, and ecart is counted minus
            // expected. Example: float 200 with net movements 300 gives 500; counting 480 gives
            // ecart −20, and 520 gives +20.
            decimal theorique = fondOuverture + mouvements;
            decimal ecart = fondFermetureReel - theorique;
            using (var c2 = conn.CreateCommand())
            {
                // The closing time comes from SQLite datetime('now'), which is UTC text.
                c2.CommandText = """
                    UPDATE caisse_sessions SET fond_fermeture_theorique=$th, fond_fermeture_reel=$re,
                        ecart=$ec, date_fermeture=datetime('now'), statut='fermée' WHERE id=$id
                    """;
                c2.Parameters.AddWithValue("$th", theorique);
                c2.Parameters.AddWithValue("$re", fondFermetureReel);
                c2.Parameters.AddWithValue("$ec", ecart);
                c2.Parameters.AddWithValue("$id", sessionId);
                c2.ExecuteNonQuery();
            }
            return (theorique, ecart);
        }
    }

    // ------------------------------------------------------------------ Dashboard

    public static DashboardStats GetDashboardStats()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        // Builds every dashboard figure on one connection. Turnover figures sum TTC of facture and
        // ticket documents that are not annulé.
        var stats = new DashboardStats();

        string aujourdhui = DateTime.Now.ToString("yyyy-MM-dd");
        // First day of the current month as yyyy-MM-01, the text lower bound for the monthly sums.
        string debutMois = DateTime.Now.ToString("yyyy-MM") + "-01";

        stats.CaJour = ExecuteScalar(conn,
            "SELECT COALESCE(SUM(total_ttc),0) FROM ventes WHERE type IN ('facture','ticket') AND date_document=$d AND statut!='annulé'",
            ("$d", aujourdhui));
        stats.CaMois = ExecuteScalar(conn,
            "SELECT COALESCE(SUM(total_ttc),0) FROM ventes WHERE type IN ('facture','ticket') AND date_document>=$d AND statut!='annulé'",
            ("$d", debutMois));

        // Stock value sums quantity × price over every stock row of every product, active or not,
        // at purchase and at sale HT prices.
        stats.ValeurStockAchat = ExecuteScalar(conn,
            "SELECT COALESCE(SUM(s.quantite * p.prix_achat_ht),0) FROM stock s JOIN produits p ON p.id=s.produit_id");
        stats.ValeurStockVente = ExecuteScalar(conn,
            "SELECT COALESCE(SUM(s.quantite * p.prix_vente_ht),0) FROM stock s JOIN produits p ON p.id=s.produit_id");
        // GetAlertesStock opens its own connection; only the number of alerts is kept.
        stats.AlertesStock = GetAlertesStock().Count;

        using (var cmd = conn.CreateCommand())
        {
            // Counts chèque or effet payments still en_attente whose due date is today.
            cmd.CommandText = "SELECT COUNT(*) FROM paiements WHERE mode IN ('chèque','effet') AND statut_piece='en_attente' AND date_echeance=$d";
            cmd.Parameters.AddWithValue("$d", aujourdhui);
            stats.ChequesAujourdhui = Convert.ToInt32(cmd.ExecuteScalar());
        }

        using (var cmd = conn.CreateCommand())
        {
            // Top 10 products by summed line TTC over all time. Lines without a product are
            // dropped by the inner join, and line totals are the unrounded stored values.
            cmd.CommandText = """
                SELECT p.nom, SUM(vl.quantite), SUM(vl.total_ttc)
                FROM vente_lignes vl JOIN produits p ON p.id=vl.produit_id JOIN ventes v ON v.id=vl.vente_id
                WHERE v.type IN ('facture','ticket') AND v.statut!='annulé'
                GROUP BY p.id ORDER BY SUM(vl.total_ttc) DESC LIMIT 10
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
                stats.TopProduits.Add(new TopLigne { Nom = r.GetString(0), Valeur1 = D(r.GetValue(1)), Ca = D(r.GetValue(2)) });
        }

        using (var cmd = conn.CreateCommand())
        {
            // Top 10 clients by TTC, with Valeur1 holding the number of documents. Sales without a
            // client are dropped by the inner join.
            cmd.CommandText = """
                SELECT c.nom, COUNT(v.id), SUM(v.total_ttc)
                FROM ventes v JOIN clients c ON c.id=v.client_id
                WHERE v.type IN ('facture','ticket') AND v.statut!='annulé'
                GROUP BY c.id ORDER BY SUM(v.total_ttc) DESC LIMIT 10
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
                stats.TopClients.Add(new TopLigne { Nom = r.GetString(0), Valeur1 = r.GetInt64(1), Ca = D(r.GetValue(2)) });
        }

        // CA par jour, 14 derniers jours
        var cesDerniersJours = new Dictionary<string, decimal>();
        // The window is today and the 13 days before it, 14 days in all. Days without sales get a
        // 0 point, so the series always has 14 entries labelled dd/MM, oldest first.
        var debutFenetre = DateTime.Today.AddDays(-13);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT date_document, SUM(total_ttc) FROM ventes
                WHERE type IN ('facture','ticket') AND statut!='annulé' AND date_document>=$d
                GROUP BY date_document
                """;
            cmd.Parameters.AddWithValue("$d", debutFenetre.ToString("yyyy-MM-dd"));
            using var r = cmd.ExecuteReader();
            while (r.Read()) cesDerniersJours[r.GetString(0)] = D(r.GetValue(1));
        }
        for (var jour = debutFenetre; jour <= DateTime.Today; jour = jour.AddDays(1))
        {
            string cle = jour.ToString("yyyy-MM-dd");
            stats.CaParJour.Add(new PointSerie
            {
                Libelle = jour.ToString("dd/MM"),
                Valeur = cesDerniersJours.TryGetValue(cle, out var v) ? v : 0
            });
        }

        // Encaissements du mois par mode de règlement.
        using (var cmd = conn.CreateCommand())
        {
            // This month's received payments grouped by mode, largest first. S turns a NULL mode
            // into an empty label.
            cmd.CommandText = """
                SELECT mode, SUM(montant) FROM paiements
                WHERE sens='reçu' AND date_paiement>=$d
                GROUP BY mode ORDER BY SUM(montant) DESC
                """;
            cmd.Parameters.AddWithValue("$d", debutMois);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                stats.RepartitionModes.Add(new PointSerie { Libelle = S(r.GetValue(0)), Valeur = D(r.GetValue(1)) });
        }

        // The comparison period runs from the first of last month to the same day last month, both
        // inclusive. AddMonths clamps the day, so on day 31 with a 30-day previous month the end
        // is day 30.
        var debutMoisPrecedent = DateTime.Today.AddMonths(-1).ToString("yyyy-MM") + "-01";
        var memeJourMoisPrecedent = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd");
        stats.CaMoisPrecedent = ExecuteScalar(conn,
            "SELECT COALESCE(SUM(total_ttc),0) FROM ventes WHERE type IN ('facture','ticket') AND date_document BETWEEN $a AND $b AND statut!='annulé'",
            ("$a", debutMoisPrecedent), ("$b", memeJourMoisPrecedent));

        return stats;
    }

    private static decimal ExecuteScalar(SqliteConnection conn, string sql, params (string, object)[] parms)
    {
        // Runs a single-value query with name/value pairs as parameters and converts the result
        // through D, so NULL or no row gives 0.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nom, valeur) in parms) cmd.Parameters.AddWithValue(nom, valeur);
        return D(cmd.ExecuteScalar());
    }

    // ------------------------------------------------------------------ Rapports

    /// <summary>
    /// Indicateurs d'activité sur une période : ventes, achats et caisse (tickets)
    /// sont calculés par des requêtes séparées.
    /// </summary>
    public static RapportData GetRapport(string? dateDebut, string? dateFin, int? clientId)
    {
        // Déclare $d1/$d2 seulement pour les dates données : une valeur null ferait lever
        // « Value must be set. ».
        void AjouterDates(SqliteCommand cmd)
        {
            // Must stay in step with FiltrePeriode, which adds the $d1/$d2 fragments under the
            // same null tests. Both test for null only, not for blank text.
            if (dateDebut != null) cmd.Parameters.AddWithValue("$d1", dateDebut);
            if (dateFin != null) cmd.Parameters.AddWithValue("$d2", dateFin);
        }

        using var conn = Database.GetConnection();
        conn.Open();
        var r = new RapportData();

        // Ventes facturées au client (facture / ticket).
        using (var cmd = conn.CreateCommand())
        {
            // Count, HT and TTC of facture and ticket documents in the period, optionally for one
            // client.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total_ht),0), COALESCE(SUM(total_ttc),0) "
                            + "FROM ventes WHERE type IN ('facture','ticket') AND statut!='annulé'"
                            + FiltrePeriode("date_document", dateDebut, dateFin)
                            + (clientId == null ? "" : " AND client_id=$cid");
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                r.NbVentes = rd.GetInt32(0);
                r.VentesCaHt = D(rd.GetValue(1));
                r.VentesCaTtc = D(rd.GetValue(2));
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // Reste dû TTC sur factures, BL et avoirs non annulés, pas sur les tickets.
            cmd.CommandText = "SELECT COALESCE(SUM(total_ttc - montant_paye),0) FROM ventes "
                            + "WHERE type IN ('facture','bl','avoir') AND statut!='annulé'"
                            + FiltrePeriode("date_document", dateDebut, dateFin)
                            + (clientId == null ? "" : " AND client_id=$cid");
            // Sums total_ttc minus montant_paye, so an overpaid document lowers the figure. avoir
            // totals are added with whatever sign they were stored with.
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            r.VentesResteDu = D(cmd.ExecuteScalar());
        }

        using (var cmd = conn.CreateCommand())
        {
            // Purchases count only facture_achat documents. The client filter does not apply to
            // them, though the period does.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total_ht),0), COALESCE(SUM(total_ttc),0) "
                            + "FROM achats WHERE type='facture_achat' AND statut!='annulé'"
                            + FiltrePeriode("date_document", dateDebut, dateFin);
            AjouterDates(cmd);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                r.NbAchats = rd.GetInt32(0);
                r.AchatsHt = D(rd.GetValue(1));
                r.AchatsTtc = D(rd.GetValue(2));
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // Tickets alone, giving the register's count and TTC for the period.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total_ttc),0) FROM ventes "
                            + "WHERE type='ticket' AND statut!='annulé'"
                            + FiltrePeriode("date_document", dateDebut, dateFin)
                            + (clientId == null ? "" : " AND client_id=$cid");
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                r.NbTickets = rd.GetInt32(0);
                r.CaisseTotalTtc = D(rd.GetValue(1));
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // Ticket payments grouped by mode. Here the period applies to the payment date, not to
            // the ticket date.
            cmd.CommandText = "SELECT p.mode, COALESCE(SUM(p.montant),0) FROM paiements p "
                            + "JOIN ventes v ON v.id = p.vente_id "
                            + "WHERE p.sens='reçu' AND v.type='ticket'"
                            + FiltrePeriode("p.date_paiement", dateDebut, dateFin)
                            + (clientId == null ? "" : " AND v.client_id=$cid")
                            + " GROUP BY p.mode ORDER BY SUM(p.montant) DESC";
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                r.CaisseParMode.Add((rd.GetString(0), D(rd.GetValue(1))));
        }

        using (var cmd = conn.CreateCommand())
        {
            // Top 10 products over facture and ticket lines within the period and optional client.
            cmd.CommandText = """
                SELECT p.nom, SUM(vl.quantite), SUM(vl.total_ttc)
                FROM vente_lignes vl JOIN produits p ON p.id=vl.produit_id JOIN ventes v ON v.id=vl.vente_id
                WHERE v.type IN ('facture','ticket') AND v.statut!='annulé'
                """ + FiltrePeriode("v.date_document", dateDebut, dateFin)
                   + (clientId == null ? "" : " AND v.client_id=$cid")
                   + " GROUP BY p.id ORDER BY SUM(vl.total_ttc) DESC LIMIT 10";
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                r.TopProduits.Add(new TopLigne { Nom = rd.GetString(0), Valeur1 = D(rd.GetValue(1)), Ca = D(rd.GetValue(2)) });
        }

        using (var cmd = conn.CreateCommand())
        {
            // Same ranking restricted to tickets, for the register section of the report.
            cmd.CommandText = """
                SELECT p.nom, SUM(vl.quantite), SUM(vl.total_ttc)
                FROM vente_lignes vl JOIN produits p ON p.id=vl.produit_id JOIN ventes v ON v.id=vl.vente_id
                WHERE v.type='ticket' AND v.statut!='annulé'
                """ + FiltrePeriode("v.date_document", dateDebut, dateFin)
                   + (clientId == null ? "" : " AND v.client_id=$cid")
                   + " GROUP BY p.id ORDER BY SUM(vl.total_ttc) DESC LIMIT 10";
            AjouterDates(cmd);
            if (clientId != null) cmd.Parameters.AddWithValue("$cid", clientId.Value);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                r.TopProduitsCaisse.Add(new TopLigne { Nom = rd.GetString(0), Valeur1 = D(rd.GetValue(1)), Ca = D(rd.GetValue(2)) });
        }

        // Meilleurs clients : pas de sens s'il n'y a qu'un seul client dans le selecteur.
        if (clientId == null)
        {
            // Best clients by TTC with their document count, over the period only.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT c.nom, COUNT(v.id), SUM(v.total_ttc) FROM ventes v "
                            + "JOIN clients c ON c.id=v.client_id "
                            + "WHERE v.type IN ('facture','ticket') AND v.statut!='annulé'"
                            + FiltrePeriode("v.date_document", dateDebut, dateFin)
                            + " GROUP BY c.id ORDER BY SUM(v.total_ttc) DESC LIMIT 10";
            AjouterDates(cmd);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                r.MeilleursClients.Add(new TopLigne { Nom = rd.GetString(0), Valeur1 = rd.GetInt64(1), Ca = D(rd.GetValue(2)) });
        }

        return r;
    }

    /// <summary>Morceau de WHERE sur une date ; l'appelant ajoute le paramètre correspondant.</summary>
    internal static string FiltrePeriode(string colonne, string? debut, string? fin) =>
        (debut == null ? "" : $" AND {colonne}>=$d1")
        + (fin == null ? "" : $" AND {colonne}<=$d2");

    // ------------------------------------------------------------------ Comptes / utilisateurs

    public static List<Utilisateur> ListUtilisateurs(bool inclureInactifs = true)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // With inclureInactifs false, only actif=1 users are returned, sorted by name.
        cmd.CommandText = "SELECT id,nom,identifiant,role,actif FROM users"
                        + (inclureInactifs ? "" : " WHERE actif=1")
                        + " ORDER BY nom";
        var list = new List<Utilisateur>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Utilisateur
            {
                Id = r.GetInt32(0), Nom = r.GetString(1), Identifiant = r.GetString(2),
                Role = r.GetString(3), Actif = r.GetInt32(4) == 1
            });
        return list;
    }

    /// <summary>
    /// Vérifie identifiant + mot de passe. Retourne l'utilisateur et s'il doit changer son mot
    /// de passe, encore stocké en clair.
    /// </summary>
    public static (Utilisateur? utilisateur, bool aChanger) Authentifier(string identifiant, string motDePasse)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The login is trimmed and matched ignoring ASCII case; the password is passed on
        // untouched.
        cmd.CommandText = "SELECT id,nom,identifiant,role,actif,pin_hash FROM users WHERE identifiant=$i COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$i", identifiant.Trim());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (null, false);

        string? hash = r.IsDBNull(5) ? null : r.GetString(5);
        // The password is checked before the active flag, and every failure returns the same
        // (null, false). Callers cannot tell an unknown login from a wrong password or a disabled
        // account.
        if (!Services.MotDePasse.Verifier(motDePasse, hash)) return (null, false);
        if (r.GetInt32(4) != 1) return (null, false); // compte désactivé

        // aChanger is true when MotDePasse.EstHache does not recognise the stored value as a hash.
        return (new Utilisateur
        {
            Id = r.GetInt32(0), Nom = r.GetString(1), Identifiant = r.GetString(2),
            Role = r.GetString(3), Actif = true
        }, Services.MotDePasse.EstHache(hash) == false);
    }

    public static void DefinirMotDePasse(int utilisateurId, string motDePasse)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET pin_hash=$h WHERE id=$id";
        // Stores only the result of MotDePasse.Hacher in pin_hash; the plain password is not
        // written.
        cmd.Parameters.AddWithValue("$h", Services.MotDePasse.Hacher(motDePasse));
        cmd.Parameters.AddWithValue("$id", utilisateurId);
        cmd.ExecuteNonQuery();
    }

    public static bool IdentifiantExiste(string identifiant, int? saufId = null)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // saufId excludes the user being edited, so keeping one's own login is not reported as
        // taken. The match is trimmed and case-insensitive, like Authentifier.
        cmd.CommandText = "SELECT COUNT(*) FROM users WHERE identifiant=$i COLLATE NOCASE"
                        + (saufId.HasValue ? " AND id<>$id" : "");
        cmd.Parameters.AddWithValue("$i", identifiant.Trim());
        if (saufId.HasValue) cmd.Parameters.AddWithValue("$id", saufId.Value);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public static int CompterAdminsActifs()
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Counts users who are both admin and active.
        cmd.CommandText = "SELECT COUNT(*) FROM users WHERE role='admin' AND actif=1";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Insère un nouvel utilisateur (sans mot de passe) ou met à jour nom/identifiant/rôle/statut.</summary>
    public static int SaveUtilisateur(Utilisateur u)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Updates never touch pin_hash. New users are inserted with an empty pin_hash, and their
        // password is set separately with DefinirMotDePasse.
        if (u.Id > 0)
        {
            cmd.CommandText = "UPDATE users SET nom=$n, identifiant=$i, role=$r, actif=$a WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", u.Id);
        }
        else
        {
            cmd.CommandText = "INSERT INTO users (nom,identifiant,role,actif,pin_hash) VALUES ($n,$i,$r,$a,'')";
        }
        cmd.Parameters.AddWithValue("$n", u.Nom);
        cmd.Parameters.AddWithValue("$i", u.Identifiant.Trim());
        cmd.Parameters.AddWithValue("$r", u.Role);
        cmd.Parameters.AddWithValue("$a", u.Actif ? 1 : 0);
        cmd.ExecuteNonQuery();

        if (u.Id > 0) return u.Id;
        using var idCmd = conn.CreateCommand();
        idCmd.CommandText = "SELECT last_insert_rowid()";
        // Unlike SaveProduit, the new id is also written back to u.Id before being returned.
        u.Id = (int)(long)idCmd.ExecuteScalar()!;
        return u.Id;
    }

    // ------------------------------------------------------------------ Paramètres

    public static string? GetParametre(string cle)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT valeur FROM parametres WHERE cle=$c";
        cmd.Parameters.AddWithValue("$c", cle);
        // as string yields null both for a missing key and for a NULL value.
        return cmd.ExecuteScalar() as string;
    }

    public static void SetParametre(string cle, string? valeur)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Upsert on the key: a new key is inserted, an existing one has its value replaced, and a
        // null value stores SQL NULL.
        cmd.CommandText = "INSERT INTO parametres (cle,valeur) VALUES ($c,$v) ON CONFLICT(cle) DO UPDATE SET valeur=excluded.valeur";
        cmd.Parameters.AddWithValue("$c", cle);
        cmd.Parameters.AddWithValue("$v", (object?)valeur ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts a database value to decimal using invariant culture, so text such as "12.50" parses
    /// with a dot whatever the machine's locale. DBNull gives 0, and a plain null also gives 0
    /// through Convert.ToDecimal.
    /// </summary>
    private static decimal D(object? v) => v is DBNull ? 0m : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// DBNull gives an empty string; any other value is cast directly to string.
    /// </summary>
    private static string S(object? v) => v is DBNull ? "" : (string)v;
}
