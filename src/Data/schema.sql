-- ─── Schéma SyvaLor ───────────────────────────────────────────────
-- Exécuté à chaque démarrage (Database.Initialize) : chaque instruction doit pouvoir être rejouée.

CREATE TABLE IF NOT EXISTS societe (
    id INTEGER PRIMARY KEY,
    nom TEXT NOT NULL,
    forme_juridique TEXT NOT NULL DEFAULT 'Auto-entrepreneur',
    ice TEXT, if_fiscal TEXT, rc TEXT, rc_ville TEXT, patente TEXT, cnss TEXT,
    capital NUMERIC,
    adresse TEXT, ville TEXT, telephone TEXT, email TEXT, rib TEXT,
    logo_path TEXT,
    devise TEXT NOT NULL DEFAULT 'MAD',
    tva_active INTEGER NOT NULL DEFAULT 1,
    taux_tva_defaut NUMERIC NOT NULL DEFAULT 20,
    updated_at TEXT
);

CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY,
    nom TEXT NOT NULL,
    identifiant TEXT NOT NULL UNIQUE COLLATE NOCASE,
    role TEXT NOT NULL DEFAULT 'caissier',
    actif INTEGER NOT NULL DEFAULT 1,
    pin_hash TEXT
);

CREATE TABLE IF NOT EXISTS parametres (
    cle TEXT PRIMARY KEY,
    valeur TEXT
);

CREATE TABLE IF NOT EXISTS licence (
    id INTEGER PRIMARY KEY,
    machine_id TEXT,
    statut TEXT NOT NULL DEFAULT 'essai',
    essai_debut TEXT,
    essai_fin TEXT,
    documents_utilises INTEGER NOT NULL DEFAULT 0,
    cle_activation TEXT,
    activee_le TEXT
);

CREATE TABLE IF NOT EXISTS clients (
    id INTEGER PRIMARY KEY,
    nom TEXT NOT NULL,
    type TEXT NOT NULL DEFAULT 'particulier',
    telephone TEXT, email TEXT, adresse TEXT, ville TEXT, ice TEXT,
    solde_du NUMERIC NOT NULL DEFAULT 0,
    actif INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS fournisseurs (
    id INTEGER PRIMARY KEY,
    nom TEXT NOT NULL,
    telephone TEXT, email TEXT, adresse TEXT, ville TEXT, ice TEXT,
    actif INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS categories (
    id INTEGER PRIMARY KEY,
    nom TEXT NOT NULL UNIQUE COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS produits (
    id INTEGER PRIMARY KEY,
    reference TEXT,
    code_barre TEXT,
    nom TEXT NOT NULL,
    type TEXT NOT NULL DEFAULT 'produit',
    prix_achat_ht NUMERIC NOT NULL DEFAULT 0,
    prix_vente_ht NUMERIC NOT NULL DEFAULT 0,
    taux_tva NUMERIC NOT NULL DEFAULT 20,
    unite TEXT NOT NULL DEFAULT 'pièce',
    stock_min NUMERIC NOT NULL DEFAULT 0,
    gere_stock INTEGER NOT NULL DEFAULT 1,
    categorie_id INTEGER REFERENCES categories(id),
    image_path TEXT,
    actif INTEGER NOT NULL DEFAULT 1
);

-- Une ligne par produit, variante et dépôt ; variante_id vaut NULL pour un produit sans variante.
CREATE TABLE IF NOT EXISTS stock (
    id INTEGER PRIMARY KEY,
    produit_id INTEGER NOT NULL REFERENCES produits(id),
    variante_id INTEGER,
    depot_id INTEGER NOT NULL DEFAULT 1,
    quantite NUMERIC NOT NULL DEFAULT 0,
    UNIQUE (produit_id, variante_id, depot_id)
);

-- SQLite ne confond jamais deux NULL dans une clé UNIQUE : sans ce déclencheur, l'insertion
-- « ON CONFLICT(produit_id, variante_id, depot_id) » d'un produit sans variante ajouterait une
-- ligne à chaque mouvement. Il met à jour la ligne existante à la place.
CREATE TRIGGER IF NOT EXISTS stock_une_ligne_sans_variante
BEFORE INSERT ON stock
WHEN NEW.variante_id IS NULL AND EXISTS (
    SELECT 1 FROM stock WHERE produit_id = NEW.produit_id AND depot_id = NEW.depot_id AND variante_id IS NULL)
BEGIN
    UPDATE stock SET quantite = NEW.quantite
    WHERE produit_id = NEW.produit_id AND depot_id = NEW.depot_id AND variante_id IS NULL;
    SELECT RAISE(IGNORE);
END;

CREATE TABLE IF NOT EXISTS stock_mouvements (
    id INTEGER PRIMARY KEY,
    produit_id INTEGER NOT NULL REFERENCES produits(id),
    depot_id INTEGER NOT NULL DEFAULT 1,
    type TEXT NOT NULL,
    quantite NUMERIC NOT NULL,
    stock_avant NUMERIC,
    stock_apres NUMERIC,
    reference TEXT,
    date_mouvement TEXT NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS numerotation (
    type TEXT PRIMARY KEY,
    prefixe TEXT NOT NULL,
    annee INTEGER NOT NULL,
    sequence INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS ventes (
    id INTEGER PRIMARY KEY,
    numero TEXT NOT NULL UNIQUE,
    type TEXT NOT NULL,
    client_id INTEGER REFERENCES clients(id),
    date_document TEXT NOT NULL,
    date_echeance TEXT,
    statut TEXT NOT NULL DEFAULT 'brouillon',
    remise_globale NUMERIC NOT NULL DEFAULT 0,
    total_ht NUMERIC NOT NULL DEFAULT 0,
    total_tva NUMERIC NOT NULL DEFAULT 0,
    total_ttc NUMERIC NOT NULL DEFAULT 0,
    montant_paye NUMERIC NOT NULL DEFAULT 0,
    notes TEXT,
    document_origine_id INTEGER REFERENCES ventes(id),
    depot_id INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS vente_lignes (
    id INTEGER PRIMARY KEY,
    vente_id INTEGER NOT NULL REFERENCES ventes(id),
    produit_id INTEGER REFERENCES produits(id),
    ordre INTEGER NOT NULL DEFAULT 0,
    description TEXT NOT NULL,
    quantite NUMERIC NOT NULL DEFAULT 1,
    prix_ht NUMERIC NOT NULL DEFAULT 0,
    remise NUMERIC NOT NULL DEFAULT 0,
    taux_tva NUMERIC NOT NULL DEFAULT 20,
    total_ht NUMERIC NOT NULL DEFAULT 0,
    total_tva NUMERIC NOT NULL DEFAULT 0,
    total_ttc NUMERIC NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS achats (
    id INTEGER PRIMARY KEY,
    numero TEXT NOT NULL UNIQUE,
    type TEXT NOT NULL,
    fournisseur_id INTEGER REFERENCES fournisseurs(id),
    date_document TEXT NOT NULL,
    date_echeance TEXT,
    statut TEXT NOT NULL DEFAULT 'brouillon',
    total_ht NUMERIC NOT NULL DEFAULT 0,
    total_tva NUMERIC NOT NULL DEFAULT 0,
    total_ttc NUMERIC NOT NULL DEFAULT 0,
    montant_paye NUMERIC NOT NULL DEFAULT 0,
    notes TEXT,
    document_origine_id INTEGER REFERENCES achats(id),
    depot_id INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS achat_lignes (
    id INTEGER PRIMARY KEY,
    achat_id INTEGER NOT NULL REFERENCES achats(id),
    produit_id INTEGER REFERENCES produits(id),
    description TEXT NOT NULL,
    quantite NUMERIC NOT NULL DEFAULT 1,
    prix_ht NUMERIC NOT NULL DEFAULT 0,
    taux_tva NUMERIC NOT NULL DEFAULT 20,
    total_ht NUMERIC NOT NULL DEFAULT 0,
    total_tva NUMERIC NOT NULL DEFAULT 0,
    total_ttc NUMERIC NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS caisse_sessions (
    id INTEGER PRIMARY KEY,
    user_id INTEGER REFERENCES users(id),
    fond_ouverture NUMERIC NOT NULL DEFAULT 0,
    date_ouverture TEXT NOT NULL DEFAULT (datetime('now','localtime')),
    statut TEXT NOT NULL DEFAULT 'ouverte',
    fond_fermeture_theorique NUMERIC,
    fond_fermeture_reel NUMERIC,
    ecart NUMERIC,
    date_fermeture TEXT
);

CREATE TABLE IF NOT EXISTS paiements (
    id INTEGER PRIMARY KEY,
    sens TEXT NOT NULL,
    vente_id INTEGER REFERENCES ventes(id),
    client_id INTEGER REFERENCES clients(id),
    mode TEXT NOT NULL,
    montant NUMERIC NOT NULL,
    date_paiement TEXT NOT NULL DEFAULT (date('now','localtime')),
    numero_piece TEXT,
    banque TEXT,
    date_echeance TEXT,
    statut_piece TEXT NOT NULL DEFAULT 'en_attente',
    user_id INTEGER REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS caisse_mouvements (
    id INTEGER PRIMARY KEY,
    session_id INTEGER NOT NULL REFERENCES caisse_sessions(id),
    type TEXT NOT NULL,
    montant NUMERIC NOT NULL,
    motif TEXT,
    vente_id INTEGER REFERENCES ventes(id),
    -- Le règlement qui a fait entrer ce montant : le supprimer retire ce seul mouvement.
    paiement_id INTEGER REFERENCES paiements(id),
    date_mouvement TEXT NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE INDEX IF NOT EXISTS ix_ventes_type_date ON ventes(type, date_document);
CREATE INDEX IF NOT EXISTS ix_vente_lignes_vente ON vente_lignes(vente_id);
CREATE INDEX IF NOT EXISTS ix_achat_lignes_achat ON achat_lignes(achat_id);
CREATE INDEX IF NOT EXISTS ix_paiements_vente ON paiements(vente_id);

-- Premier administrateur : son mot de passe initial « admin » est stocké en clair, ce qui impose
-- un nouveau mot de passe à la première connexion.
INSERT OR IGNORE INTO users (id, nom, identifiant, role, actif, pin_hash)
VALUES (1, 'Administrateur', 'admin', 'admin', 1, 'admin');

-- Un préfixe distinct par type de document ; l'année 0 fait repartir la séquence à 1.
INSERT OR IGNORE INTO numerotation (type, prefixe, annee, sequence) VALUES
    ('devis', 'DEV', 0, 0),
    ('facture', 'FAC', 0, 0),
    ('bl', 'BL', 0, 0),
    ('avoir', 'AV', 0, 0),
    ('ticket', 'TK', 0, 0),
    ('bc', 'BC', 0, 0),
    ('br', 'BR', 0, 0),
    ('facture_achat', 'FA', 0, 0);
