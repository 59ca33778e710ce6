-- The tables, columns and functions that the queries of ImpressionDirect and norroZo read.
-- Plainest form, no data.

-- Articles and their criteria
CREATE TABLE niveau1 (no_niveau1 bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE niveau2 (no_niveau2 bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE niveau3 (no_niveau3 bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE niveau4 (no_niveau4 bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE categorie1 (no_categorie1 bigint PRIMARY KEY);
CREATE TABLE categorie2 (no_categorie2 bigint PRIMARY KEY);
CREATE TABLE categorie3 (no_categorie3 bigint PRIMARY KEY);
CREATE TABLE categorie4 (no_categorie4 bigint PRIMARY KEY);
CREATE TABLE marque (no_marque bigint PRIMARY KEY, nom text NOT NULL);
CREATE TABLE collection (no_collection bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE etiquette (no_etiquette bigint PRIMARY KEY, libelle text NOT NULL);
CREATE TABLE sous_famille (no_sous_famille bigint PRIMARY KEY, code_rfs text NOT NULL);
-- A classification is a tree: getsclassification gives the chain of libelle, top first.
CREATE TABLE classification (no_classification bigint PRIMARY KEY, no_parent bigint REFERENCES classification,
    libelle text NOT NULL, t_coderef text NOT NULL DEFAULT '');
CREATE TABLE libtaille (no_libtaille bigint PRIMARY KEY, libelle text NOT NULL, ordre integer NOT NULL DEFAULT 0);
CREATE TABLE magasin (no_magasin bigint PRIMARY KEY, code_magasin integer NOT NULL, code text, nom text, ville text,
    banniere text, tel text);
CREATE TABLE modele (no_modele bigint PRIMARY KEY, code_modele text NOT NULL, libelle text NOT NULL, coderef text,
    no_marque bigint REFERENCES marque, no_etiquette bigint REFERENCES etiquette,
    no_classification bigint REFERENCES classification, no_sous_famille bigint REFERENCES sous_famille,
    no_categorie1 bigint, no_categorie2 bigint, no_categorie3 bigint, no_categorie4 bigint);
CREATE TABLE critmod (no_critmod bigint PRIMARY KEY, no_modele bigint NOT NULL REFERENCES modele, libelle text NOT NULL,
    coderef text, no_collection bigint REFERENCES collection, no_niveau1 bigint REFERENCES niveau1,
    no_niveau2 bigint REFERENCES niveau2, no_niveau3 bigint REFERENCES niveau3, no_niveau4 bigint REFERENCES niveau4);
CREATE TABLE article (no_article text PRIMARY KEY, no_critmod bigint NOT NULL REFERENCES critmod,
    no_libtaille bigint NOT NULL REFERENCES libtaille, no_magasin bigint REFERENCES magasin,
    pva numeric(12,2) NOT NULL DEFAULT 0, pa numeric(12,2) NOT NULL DEFAULT 0, no_dispotaille bigint NOT NULL DEFAULT 0);
-- Codes: type 0 internal, 1 EAN-13, 10 duplicate code, 14 GTIN of the RFID labels
CREATE TABLE code (no_code bigint PRIMARY KEY, code text NOT NULL, type integer NOT NULL);
CREATE TABLE critcode (no_code bigint NOT NULL REFERENCES code, no_critmod bigint NOT NULL REFERENCES critmod,
    no_libtaille bigint NOT NULL REFERENCES libtaille);

-- Stock documents: deliveries (entmvt), supplier orders (entcde), store movements (mvtmagasin)
CREATE TABLE entmvt (no_entmvt bigint PRIMARY KEY, code_ent text NOT NULL);
CREATE TABLE ligmvt (no_ligmvt bigint PRIMARY KEY, no_entmvt bigint NOT NULL REFERENCES entmvt, code_ligne text NOT NULL);
CREATE TABLE detmvt (no_detmvt bigserial PRIMARY KEY, no_ligmvt bigint NOT NULL REFERENCES ligmvt,
    no_article text NOT NULL REFERENCES article, pv numeric(12,2) NOT NULL DEFAULT 0, pa numeric(12,2) NOT NULL DEFAULT 0,
    qt_liv integer NOT NULL DEFAULT 0);
CREATE TABLE entcde (no_entcde bigint PRIMARY KEY, code_ent text NOT NULL);
CREATE TABLE ligcde (no_ligcde bigint PRIMARY KEY, no_entcde bigint NOT NULL REFERENCES entcde, code_ligne text NOT NULL);
CREATE TABLE detcde (no_detcde bigserial PRIMARY KEY, no_ligcde bigint NOT NULL REFERENCES ligcde,
    no_article text NOT NULL REFERENCES article, pv numeric(12,2) NOT NULL DEFAULT 0, pa numeric(12,2) NOT NULL DEFAULT 0,
    qt_cde integer NOT NULL DEFAULT 0, qt_liv integer NOT NULL DEFAULT 0, qt_ann integer NOT NULL DEFAULT 0);
CREATE TABLE mvtent (no_mvtent bigint PRIMARY KEY);
CREATE TABLE mvtmagasin (no_mvtmagasin bigint PRIMARY KEY, no_mvtent bigint REFERENCES mvtent,
    no_magasin bigint REFERENCES magasin, no_magasinlien bigint REFERENCES magasin, typeent integer NOT NULL DEFAULT 0,
    sens integer NOT NULL DEFAULT 1, code_ent text NOT NULL);
CREATE TABLE mvtlig (no_mvtlig bigint PRIMARY KEY, no_mvtmagasin bigint NOT NULL REFERENCES mvtmagasin,
    no_critmod bigint NOT NULL REFERENCES critmod, code_ligne text NOT NULL);
CREATE TABLE mvtdet (no_mvtdet bigserial PRIMARY KEY, no_mvtlig bigint NOT NULL REFERENCES mvtlig,
    no_article text NOT NULL REFERENCES article, pvttc numeric(12,2) NOT NULL DEFAULT 0,
    paht numeric(12,2) NOT NULL DEFAULT 0, qt_cde integer NOT NULL DEFAULT 0, qt_mvt integer NOT NULL DEFAULT 0);

-- RFID serials reserved per GTIN and site
CREATE TABLE serialrfid (nur integer NOT NULL, gtin text NOT NULL, no_dispotaille bigint NOT NULL, serialrfid bigint NOT NULL,
    PRIMARY KEY (gtin, nur, serialrfid));

-- Barcode entries
CREATE TABLE barreentete (no_barreent bigint PRIMARY KEY, type integer NOT NULL, datesaisie timestamp NOT NULL,
    complement text NOT NULL DEFAULT '', no_magrecepteur bigint NOT NULL REFERENCES magasin,
    no_magexpediteur bigint REFERENCES magasin, brouillon integer NOT NULL DEFAULT 0);
CREATE TABLE barrecode (no_barrecode bigserial PRIMARY KEY, no_barreent bigint NOT NULL REFERENCES barreentete,
    code text NOT NULL, qte integer NOT NULL);

-- Profiles and their groups
CREATE TABLE profil (no_profil bigint PRIMARY KEY, rights text NOT NULL DEFAULT '', type_prog integer NOT NULL DEFAULT 0);
CREATE TABLE groupe_profils (no_groupe_profils bigint PRIMARY KEY, rights text NOT NULL DEFAULT '',
    quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE groupe_profils_composition (no_groupe_profils bigint NOT NULL REFERENCES groupe_profils,
    no_profil bigint NOT NULL REFERENCES profil, PRIMARY KEY (no_groupe_profils, no_profil));

-- The reference of an article: the model's then the criterion's.
CREATE FUNCTION coderef(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT COALESCE($1, '') || COALESCE($2, '') $$;

-- The chain of libelle of a classification, from the top of the tree down to it.
CREATE FUNCTION getsclassification(bigint) RETURNS text[] LANGUAGE sql STABLE AS $$
    WITH RECURSIVE chaine(no_classification, no_parent, libelle, profondeur) AS (
        SELECT no_classification, no_parent, libelle, 0 FROM classification WHERE no_classification = $1
        UNION ALL
        SELECT c.no_classification, c.no_parent, c.libelle, ch.profondeur + 1
        FROM classification c JOIN chaine ch ON c.no_classification = ch.no_parent)
    SELECT COALESCE(array_agg(libelle ORDER BY profondeur DESC), '{}') FROM chaine
$$;
