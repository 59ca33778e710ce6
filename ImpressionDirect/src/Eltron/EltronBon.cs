/*
 * Prints stock labels on a directly attached label printer from the label data of articles or
 * stock movement lines. Print hands its options to _Print, which opens the port and either uses
 * rows already loaded by the caller or has LoadData build and run one SQL query over articles,
 * movement, order or store-transfer lines. LoadData turns each result row into an
 * InfoEtiquetteEltron through _ReadInfoModele. _Print then sends each row to _PrintInfoModele,
 * which picks a layout routine from the row's label text and returns how long to wait before the
 * next row. The layout routines share the open port, the _NumberFormatInfo built at the start of
 * each job and the _EuroAEnvoyer flag, so they are only valid inside a _Print call.
 */
using Edition.Planche;
using EditionsSpec.Etiquettes;
using Filters;
using LienSGBDM;
using Parametre;
using Port;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using piu_GestionStock.Fichier.Etiquette;
using piu_GestionStock.Metier.Mouvement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using TemplateObjet;
using TemplateObjet.API;
using RepCommon.Constantes;
using RepClient.Metier.Param.ZoneImpression;
using TypeRealMvt = piu_GestionStock.Metier.Mouvement.MetierMvt.TypeRealMvt;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Label printer output that builds on CodePos for the port (Open, Write, WriteLn, Close, Port)
    /// and fills the IEditPort contract through Print.
    /// </summary>
    public class EltronBon : CodePos, IEditPort
    {
        /// <summary>
        /// Copy of the current culture's number format with the group separator removed. _Print
        /// rebuilds it for every job, and the price writers use it so that 1234.5 comes out as
        /// 1234.50 and not 1,234.50.
        /// </summary>
        protected NumberFormatInfo _NumberFormatInfo;

        /// <summary>
        /// True until the setup command in _ForceEuro has been written in the current job; _Print
        /// sets it back to true at the start of each job.
        /// </summary>
        private bool _EuroAEnvoyer = true;

        /// <summary>
        /// AttentAfficheur comes from the base class and is switched off here for this printer.
        /// </summary>
        public EltronBon()
        {
            AttentAfficheur = false;
        }

        /// <summary>
        /// donnees[0] must be an OptionBons. An empty array throws IndexOutOfRangeException and any
        /// other type throws InvalidCastException before anything is sent.
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            _Print(ContexteMetier, (OptionBons)donnees[0]);
        }

        private void _Print(ContexteMetier ContexteMetier, OptionBons OptionBons)
        {
            // Fails before the port is opened, so Close is never reached for a port that was never
            // opened.
            if (IsPort() == false)
            {
                throw new UEG_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            // Open sits outside the try, so Close in the finally block only runs once the port has
            // actually been opened.
            Open();
            try
            {
                // Clones the format so that clearing NumberGroupSeparator does not change the
                // thread's shared culture object.
                _NumberFormatInfo = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
                _NumberFormatInfo.NumberGroupSeparator = "";

                _EuroAEnvoyer = true;

                List<InfoEtiquetteEltron> LesInfo = null;

                // Rows supplied by the caller in EtiquetteDataLoaded take priority. Otherwise
                // LoadData runs only when explicit lines are given, so a call with neither leaves
                // LesInfo null and ends in the exception below.
                if (OptionBons.EtiquetteDataLoaded == null)
                {
                    if (OptionBons.Ligne != null)
                        LesInfo = LoadData(ContexteMetier.ProgressTraitment, OptionBons);
                }
                else
                {
                    LesInfo = OptionBons.EtiquetteDataLoaded;
                }
                // Only a null list is rejected; an empty list prints nothing and the port is
                // simply closed.
                if (LesInfo == null)
                    throw new UEG_Exception(150994989, LoadResources.LoadPack.Translate("Aucune donnée n'est disponible"));

                // Rows print in list order, which is the ORDER BY chosen in LoadData when the data
                // was loaded here.
                foreach (InfoEtiquetteEltron InfoModele in LesInfo)
                {
                    // The pause after each row comes from the layout's own delay setting, and the
                    // sleep can be cancelled through the progress handler.
                    int Delay = _PrintInfoModele(ContexteMetier, InfoModele);
                    ContexteMetier.ProgressTraitment.CancelableSleep(Delay);
                }
            }
            finally
            {
                // Closes the port even when loading, printing or a cancelled sleep throws.
                Close();
            }
        }

        /// <summary>
        /// Rewrites table-qualified column names from the sort settings into the aliases used in
        /// LoadData's FROM clauses, e.g. "article.pva, libtaille.ordre" becomes "a.pva, lt.ordre".
        /// Both sous_famille and classification map to rfs, the alias of the classification join.
        /// </summary>
        private static string ReplaceTableByAlias(string query)
        {
            return query.Replace("modele.", "m.").Replace("sous_famille.", "rfs.").Replace("classification.", "rfs.").Replace("article.", "a.")
                        .Replace("magasin.", "mag.").Replace("libtaille.", "lt.").Replace("critmod.", "c.").Replace("niveau1.", "n1.").Replace("niveau2.", "n2.")
                        .Replace("niveau3.", "n3.").Replace("niveau4.", "n4.").Replace("categorie1.", "c1.").Replace("categorie2.", "c2.").Replace("categorie3.", "c3.")
                        .Replace("categorie4.", "c4.");
        }

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a quoted SQL literal, e.g. O'NEIL
        /// becomes O''NEIL. A null value stays null.
        /// </summary>
        private static string QuoteSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the ORDER BY list from the stock-label sort settings, translated to this file's
        /// table aliases.
        /// </summary>
        private static string GetOrderBy(OptionBons OptionsBon)
        {
            return ReplaceTableByAlias(PlancheEtiquettes.FormatSortAttributes(OptionsBon.SortingEtiquettesStock));
        }

        /// <summary>
        /// Loads one InfoEtiquetteEltron per label row, either for a list of article numbers
        /// (Modes.Articles) or for movement, order or transfer lines. Both queries return the same
        /// first 20 columns in the same order because _ReadInfoModele reads them by position: model
        /// code, model label, criterion label, level 2, level 3, size, sale price, barcode,
        /// reference code, brand, collection, purchase price, store code, label type, quantity, a
        /// second level 2 label, composed reference, classification array, GTIN and size id. Rows
        /// are added to the list from inside the reader callbacks, so the list is complete only
        /// after request.Execute returns.
        /// </summary>
        public static List<InfoEtiquetteEltron> LoadData(ProgressTraitment Traitment, OptionBons OptionsBon)
        {
            List<InfoEtiquetteEltron> res = new List<InfoEtiquetteEltron>();
            // Default condition on the barcode table for the preferred code, used in the first
            // barcode subquery of both queries.
            string queryCode = ConditionCode.RetourWhereArticle("co");
            // When the option is on, the preferred barcode is narrowed to type 1 codes, and to
            // codes starting with the configured prefix when one is set; a prefix of 30 gives
            // "co.type = 1 AND co.code like '30%'".
            if (ParamIDirect.OptionIDirect.EltronBonActif == true)
            {
                if (ParamIDirect.OptionIDirect.EltronBonGencod == "")
                    queryCode = "co.type = 1";
                else
                    queryCode = string.Format("co.type = 1 AND co.code like '{0}%'", QuoteSql(ParamIDirect.OptionIDirect.EltronBonGencod));
            }

            // Article mode: Ligne holds article numbers, and a number listed several times asks
            // for more labels of that article.
            if (OptionsBon.Mode == OptionBons.Modes.Articles)
            {
                // Counts each article number, e.g. Ligne {A12, A12, B7} gives A12 = 2 and B7 = 1;
                // only the distinct keys go into the IN list.
                Dictionary<string, int> dicArt = new Dictionary<string, int>(); // Qte pour chaque article
                foreach (string noArt in OptionsBon.Ligne)
                {
                    if (dicArt.ContainsKey(noArt))
                        dicArt[noArt]++;
                    else
                        dicArt.Add(noArt, 1);
                }

                // Columns 0 to 6 with the article's pva as the sale price.
                StringBuilder queryart = new StringBuilder("SELECT m.code_modele, m.libelle, c.libelle, n2.libelle, n3.libelle, lt.libelle, a.pva, ");
                // The barcode column tries three sources in turn: the smallest code that meets
                // queryCode for the article's criterion and size, then the smallest type 1 code,
                // then the smallest type 0 code. The first subquery puts the condition in the LEFT
                // JOIN, so MIN returns NULL when no code matches and the next COALESCE branch is
                // used.
                queryart.AppendFormat("COALESCE((SELECT MIN(co.code) FROM critcode AS cc LEFT JOIN code AS co ON(cc.no_code = co.no_code AND {0}) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) ", queryCode);
                queryart.Append("WHERE co1.type = 1 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), (SELECT MIN(co2.code) FROM code AS co2 ");
                queryart.Append("LEFT JOIN critcode AS cc2 ON(co2.no_code = cc2.no_code) WHERE co2.type = 0 AND cc2.no_critmod = c.no_critmod AND ");
                queryart.Append("cc2.no_libtaille = a.no_libtaille))), rfs.t_coderef, marque.nom, col.libelle, a.pa, mag.code_magasin, e.libelle,  ");
                // The separator sort expression takes column 14 under the name qte. In this mode
                // the real quantity comes from the article counts, not from this column.
                queryart.Append(ReplaceTableByAlias(PlancheEtiquettes.FormatSortAttributes(OptionsBon.IntercalaireEtiquettesStock)));
                queryart.Append(" as qte ");
                // Columns 15 to 19: second level 2 label, the reference built by coderef, the
                // classification array read in _ReadInfoModele, the type 14 code used as the GTIN
                // (or an empty string), and the size id.
                queryart.Append(", n2.libelle, coderef(m.coderef, c.coderef), getsclassification(m.no_classification), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) WHERE co1.type = 14 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), ''), a.no_dispotaille ");
                queryart.Append(", lt.ordre, a.no_article ");
                queryart.Append("FROM article AS a LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                queryart.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                queryart.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                queryart.Append("LEFT JOIN categorie1 AS c1 ON(c1.no_categorie1 = m.no_categorie1) ");
                queryart.Append("LEFT JOIN categorie2 AS c2 ON(c2.no_categorie2 = m.no_categorie2) ");
                queryart.Append("LEFT JOIN categorie3 AS c3 ON(c3.no_categorie3 = m.no_categorie3) ");
                queryart.Append("LEFT JOIN categorie4 AS c4 ON(c4.no_categorie4 = m.no_categorie4) ");
                queryart.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                queryart.Append("LEFT JOIN classification AS rfs ON(rfs.no_classification = m.no_classification) ");
                queryart.Append("LEFT JOIN marque AS marque ON (marque.no_marque = m.no_marque) LEFT JOIN collection AS col ON(col.no_collection = c.no_collection) ");
                queryart.Append("LEFT JOIN magasin AS mag ON(mag.no_magasin = a.no_magasin) LEFT JOIN etiquette AS e ON(e.no_etiquette = m.no_etiquette) ");

                // GROUP BY collapses the rows that the joins may repeat for one article, so each
                // article number yields one row. lt.ordre and a.no_article are selected after the
                // 20 positional columns; no_article is read back by name to find the count.
                queryart.AppendFormat("WHERE a.no_article IN({0}) GROUP BY m.code_modele, m.libelle, c.libelle, n2.libelle, n3.libelle, lt.libelle, a.pva, rfs.t_coderef, marque.nom, col.libelle, a.pa, mag.code_magasin, e.libelle, lt.ordre, a.no_article, c.no_critmod, a.no_libtaille, m.coderef, c.coderef, m.no_classification", StringSQL.GenerationIN(dicArt.Keys));

                // With separators on, labels are ordered only by size order; otherwise the user's
                // sort settings apply.
                if (OptionsBon.Intercalaire == true)
                    queryart.Append(" ORDER BY lt.ordre");
                else
                {
                    queryart.Append(" ORDER BY ");
                    queryart.Append(GetOrderBy(OptionsBon));
                }

                SQLDirectReader request = new SQLDirectReader(SGBDM.ListeConnexions);
                // The query runs inside the outer reader's connection callback so that the planner
                // setting changed here applies to the same connection that runs the label query.
                request.RawTraitement += delegate (SQLDirectReader Reader)
                {
                    // Stores the connection's current threshold, raises it to 16 for this query
                    // and writes the stored value back after the inner reader has finished.
                    SQLDirectReader.GetGeqo(Reader, Reader.SQLConnection);
                    int GeqoThreshold = SQLDirectReader.Geqo_threshold;
                    SQLDirectReader.SetGeqo(Reader, Reader.SQLConnection, 16);

                    SQLDirectReader reader = new SQLDirectReader(Reader.SQLConnection, queryart.ToString());
                    reader.DatasTraitment += delegate (SQLDirectReader Reader2, SQLReaderResult SqlDataResult)
                    {
                        // Rows are read one by one, with a cancellation check before each row so a
                        // long result can be stopped.
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader2.CancelCheck();
                            InfoEtiquetteEltron Info = _ReadInfoModele(SqlDataResult);
                            // Looks up how many times this article was requested; every returned
                            // no_article came from the IN list, so the key is present.
                            string no_article = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_article"));
                            // Labels = requested quantity times the article's count, e.g. Qte 3
                            // and A12 listed twice gives 6 labels.
                            Info.Qte = OptionsBon.Qte * dicArt[no_article];
                            res.Add(Info);
                        }
                    };
                    reader.Execute(Reader);
                    SQLDirectReader.SetGeqo(Reader, Reader.SQLConnection, GeqoThreshold);
                };
                request.Execute(Traitment);
            }
            else
            {
                // Movement mode. Delivery, reception and linked-delivery types take d.pv and d.pa
                // from their detail rows; the other types take d.pvttc and d.paht. The label
                // quantity is either OptionsBon.Qte, when above zero, written as a quoted literal,
                // or a quantity read from the document.
                StringBuilder query = new StringBuilder();
                //Modele
                query.Append("SELECT m.code_modele, m.libelle, c.libelle, n2.libelle, n3.libelle, lt.libelle, ");
                //PV
                if (OptionsBon.TypeMvt == TypeRealMvt.Livraison
                    || OptionsBon.TypeMvt == TypeRealMvt.Reception
                    || OptionsBon.TypeMvt == TypeRealMvt.EntreeLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.ReceptionLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.RetourLiv)
                    query.Append("d.pv, ");
                else
                    query.Append("d.pvttc, ");
                //Code barre
                query.AppendFormat("COALESCE((SELECT MIN(co.code) FROM critcode AS cc LEFT JOIN code AS co ON(cc.no_code = co.no_code AND {0}) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) ", queryCode);
                // Same three-step barcode fallback as in article mode, so that both queries fill
                // column 7 in the same way.
                query.Append("WHERE co1.type = 1 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), (SELECT MIN(co2.code) FROM code AS co2 ");
                query.Append("LEFT JOIN critcode AS cc2 ON(co2.no_code = cc2.no_code) WHERE co2.type = 0 AND cc2.no_critmod = c.no_critmod AND ");
                query.Append("cc2.no_libtaille = a.no_libtaille))), rfs.t_coderef, marque.nom, col.libelle, ");
                //PA
                if (OptionsBon.TypeMvt == TypeRealMvt.Livraison
                    || OptionsBon.TypeMvt == TypeRealMvt.Reception
                    || OptionsBon.TypeMvt == TypeRealMvt.EntreeLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.ReceptionLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.RetourLiv)
                    query.Append("d.pa, ");
                else
                    query.Append("d.paht, ");
                //Magasin, Etiquette
                query.Append("mag.code_magasin, et.libelle, ");
                //Qte impression
                if (OptionsBon.TypeMvt == TypeRealMvt.Livraison
                    || OptionsBon.TypeMvt == TypeRealMvt.EntreeLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.ReceptionLiv
                    || OptionsBon.TypeMvt == TypeRealMvt.RetourLiv)
                {
                    //Du document recu par le fournisseur
                    if (OptionsBon.Qte > 0)
                        query.Append("'" + OptionsBon.Qte.ToString() + "' as qte ");
                    else
                        query.Append("d.qt_liv as qte ");

                    // Same columns 15 to 19 as in the article query, so the positional reads in
                    // _ReadInfoModele work for every branch.
                    query.Append(", n2.libelle, coderef(m.coderef, c.coderef), getsclassification(m.no_classification), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) WHERE co1.type = 14 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), ''), a.no_dispotaille ");

                    // Delivery-type movements read the detail, line and header tables of
                    // movements; e is the header alias used by the separator ORDER BY.
                    query.Append("FROM detmvt AS d ");
                    query.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
                    query.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
                    query.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                }
                else if (OptionsBon.TypeMvt == TypeRealMvt.Reception)
                {
                    // Reception document magasin fournisseur
                    if (OptionsBon.Qte > 0)
                        query.Append("'" + OptionsBon.Qte.ToString() + "' as qte ");
                    else
                        query.Append("d.qt_cde - d.qt_liv - d.qt_ann as qte ");

                    // Reception of a supplier order: without a fixed quantity, labels cover what
                    // is still due, e.g. 10 ordered, 4 delivered and 1 cancelled gives 5.
                    query.Append(", n2.libelle, coderef(m.coderef, c.coderef), getsclassification(m.no_classification), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) WHERE co1.type = 14 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), ''), a.no_dispotaille ");

                    // Reception reads order detail, line and header tables, with e again as the
                    // header.
                    query.Append("FROM detcde AS d ");
                    query.Append("LEFT JOIN ligcde AS l ON(l.no_ligcde = d.no_ligcde) ");
                    query.Append("LEFT JOIN entcde AS e ON(e.no_entcde = l.no_entcde) ");
                    query.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                }
                else
                {
                    //Du document émis par magasin de filiale
                    if (OptionsBon.Qte > 0)
                        query.Append("'" + OptionsBon.Qte.ToString() + "' as qte ");
                    else
                        query.Append("CASE WHEN mm.typeent = 32 THEN d.qt_cde ELSE d.qt_mvt END as qte ");

                    // Store-to-store movements: without a fixed quantity, entries of type 32 use
                    // the ordered quantity and the others the moved quantity.
                    query.Append(", n2.libelle, coderef(m.coderef, c.coderef), getsclassification(m.no_classification), COALESCE((SELECT MIN(co1.code) FROM code AS co1 LEFT JOIN critcode AS cc1 ON(co1.no_code = cc1.no_code) WHERE co1.type = 14 AND cc1.no_critmod = c.no_critmod AND cc1.no_libtaille = a.no_libtaille), ''), a.no_dispotaille ");

                    // The selected lines come from mvtlig (alias l), while the details come from
                    // the matching line ml of movement e.
                    query.Append("FROM mvtlig AS l ");
                    query.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    // For a movement with a positive or zero direction, e is the movement itself.
                    // For a negative one, e is the counterpart movement held by the linked store,
                    // with the two stores swapped and the same no_mvtent.
                    query.Append("LEFT JOIN mvtmagasin AS e ON((mm.sens >= 0 and e.no_mvtmagasin = l.no_mvtmagasin) OR (mm.sens < 0 AND e.no_magasin = mm.no_magasinlien AND e.no_magasinlien = mm.no_magasin AND mm.no_mvtent = e.no_mvtent)) ");
                    // Matches the line of movement e that has the same criterion, so details and
                    // quantities come from the counterpart side when the direction is negative.
                    query.Append("LEFT JOIN mvtlig AS ml ON(l.no_critmod = ml.no_critmod AND e.no_mvtmagasin = ml.no_mvtmagasin) ");
                    query.Append("LEFT JOIN mvtdet AS d ON(ml.no_mvtlig = d.no_mvtlig) ");
                    query.Append("LEFT JOIN mvtent AS ee ON(e.no_mvtent = ee.no_mvtent) ");
                    query.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                }

                // Joins shared by all three movement branches; they carry the aliases that the
                // columns, the filter and ReplaceTableByAlias expect.
                query.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                query.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                query.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                query.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                query.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                query.Append("LEFT JOIN categorie1 AS c1 ON(c1.no_categorie1 = m.no_categorie1) ");
                query.Append("LEFT JOIN categorie2 AS c2 ON(c2.no_categorie2 = m.no_categorie2) ");
                query.Append("LEFT JOIN categorie3 AS c3 ON(c3.no_categorie3 = m.no_categorie3) ");
                query.Append("LEFT JOIN categorie4 AS c4 ON(c4.no_categorie4 = m.no_categorie4) ");
                query.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                query.Append("LEFT JOIN classification AS rfs ON(rfs.no_classification = m.no_classification) ");
                query.Append("LEFT JOIN marque AS marque ON(marque.no_marque = m.no_marque) ");
                query.Append("LEFT JOIN collection AS col ON(col.no_collection = c.no_collection) ");
                query.Append("LEFT JOIN magasin AS mag ON(mag.no_magasin = a.no_magasin) ");
                query.Append("LEFT JOIN etiquette AS et ON(et.no_etiquette = m.no_etiquette) ");

                // Explicit lines are limited to the requested label id as well. The line column
                // depends on the source table chosen above.
                if (OptionsBon.Ligne != null)
                {
                    if (OptionsBon.TypeMvt == TypeRealMvt.Livraison
                        || OptionsBon.TypeMvt == TypeRealMvt.EntreeLiv
                        || OptionsBon.TypeMvt == TypeRealMvt.ReceptionLiv
                        || OptionsBon.TypeMvt == TypeRealMvt.RetourLiv)
                        query.AppendFormat("WHERE l.no_ligmvt IN({0}) AND m.no_etiquette = '{1}' ", StringSQL.GenerationIN(OptionsBon.Ligne), QuoteSql(OptionsBon.No_Etiquette));
                    else if (OptionsBon.TypeMvt == TypeRealMvt.Reception)
                        query.AppendFormat("WHERE l.no_ligcde IN({0}) AND m.no_etiquette = '{1}' ", StringSQL.GenerationIN(OptionsBon.Ligne), QuoteSql(OptionsBon.No_Etiquette));
                    else
                        query.AppendFormat("WHERE l.no_mvtlig IN({0}) AND m.no_etiquette = '{1}' ", StringSQL.GenerationIN(OptionsBon.Ligne), QuoteSql(OptionsBon.No_Etiquette));

                    // An empty brand id adds no brand condition.
                    if (OptionsBon.NoFiltreMarque != "")
                        query.AppendFormat(" AND m.no_marque = '{0}' ", QuoteSql(OptionsBon.NoFiltreMarque));
                }
                //GetArticlesCriteres
                else
                {
                    // Without explicit lines, the WHERE clause comes from the user's saved XML
                    // filter, built with the stock label settings for this movement type.
                    Filters.FilterComponent lefiltre = new UserFilterComponent(SGBDM.ListeConnexions, CurrentUser.Params, "");
                    lefiltre.AddBuiltinCategories();

                    ConfigurationPlanche.AlterFilter(lefiltre, PlancheEtiquettes.TypePlanche.Stock, OptionsBon.TypeMvt);

                    lefiltre.FilterQuery(query.ToString());
                    lefiltre.XMLFilter = OptionsBon.XmlFilter;

                    // An empty filter would select every row of the source table, so the call
                    // fails instead.
                    if (lefiltre.SQLFilter != "")
                    {
                        query.AppendFormat("WHERE ");
                        query.AppendFormat(lefiltre.SQLFilter);
                        query.AppendFormat(" ");
                    }
                    else
                    {
                        throw new UEG_Exception(16777369);
                    }
                }

                // Separator mode groups labels by document header, then by line, then by size
                // order.
                if (OptionsBon.Intercalaire == true)
                    query.Append(" ORDER BY e.code_ent, l.code_ligne, lt.ordre");
                else
                {
                    query.Append(" ORDER BY ");
                    query.Append(GetOrderBy(OptionsBon));
                }

                // Same connection pattern as in article mode, but the planner threshold is raised
                // to 18 for this larger join.
                SQLDirectReader request = new SQLDirectReader(SGBDM.ListeConnexions);
                request.RawTraitement += delegate (SQLDirectReader Reader)
                {
                    SQLDirectReader.GetGeqo(Reader, Reader.SQLConnection);
                    int GeqoThreshold = SQLDirectReader.Geqo_threshold;
                    SQLDirectReader.SetGeqo(Reader, Reader.SQLConnection, 18);

                    SQLDirectReader reader = new SQLDirectReader(Reader.SQLConnection, query.ToString());
                    reader.DatasTraitment += delegate (SQLDirectReader Reader2, SQLReaderResult SqlDataResult)
                    {
                        // A row whose quantity is zero or below is skipped, so lines that are
                        // fully delivered or cancelled print nothing.
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            InfoEtiquetteEltron Info = _ReadInfoModele(SqlDataResult);
                            Info.Qte = ExtDataReader.GetInt32(SqlDataResult.DataReader, "qte");
                            if (Info.Qte > 0)
                                res.Add(Info);
                        }
                    };
                    reader.Execute(Reader);
                    SQLDirectReader.SetGeqo(Reader, Reader.SQLConnection, GeqoThreshold);
                };
                request.Execute(Traitment);
            }
            // Empty when no row matched; _Print then prints nothing.
            return res;
        }

        /// <summary>
        /// Prints one row with the layout named by its label type and returns the pause in
        /// milliseconds to wait before the next row. A label type not listed here prints nothing
        /// but still returns the general delay. A layout whose own delay is 0 also falls back to
        /// the general delay EltronDelay.
        /// </summary>
        private int _PrintInfoModele(ContexteMetier ctx, InfoEtiquetteEltron InfoModele)
        {
            int delay = 0;

            // Matched exactly, so the text must already be lowercase and trimmed, as
            // _ReadInfoModele makes it.
            switch (InfoModele.etiquette)
            {
                case "type 6":
                    _Type6(InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelay;
                    break;
                case "type 5":
                    _Type5(InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelay5;
                    break;
                case "type 7":
                    _Type7(InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelay7;
                    break;
                case "type 1":
                    _Type1(InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelay1;
                    break;
                case "octo+ 1":
                    _Typeo1(ctx, InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelayo1;
                    break;
                case "octo+ 2":
                    _Typeo2(ctx, InfoModele);
                    delay = ParamIDirect.OptionIDirect.EltronDelayo2;
                    break;
            }

            if (delay == 0)
                delay = ParamIDirect.OptionIDirect.EltronDelay;

            return delay;
        }

        /// <summary>
        /// Maps one result row by column position; the column order is the one described on
        /// LoadData. The string reads assume these columns are not NULL.
        /// </summary>
        private static InfoEtiquetteEltron _ReadInfoModele(SQLReaderResult SqlDataResult)
        {
            InfoEtiquetteEltron Info = new InfoEtiquetteEltron();

            // Text fields are trimmed; codes and sizes are uppercased, and labels go through
            // FormatString.Style.
            Info.Code_Modele = SqlDataResult.DataReader.GetString(0).Trim().ToUpper();
            Info.LibelleModele = FormatString.Style(SqlDataResult.DataReader.GetString(1).Trim());
            Info.LibelleCritere = FormatString.Style(SqlDataResult.DataReader.GetString(2).Trim());
            Info.Niveau2 = FormatString.Style(SqlDataResult.DataReader.GetString(3).Trim());
            Info.Niveau3 = FormatString.Style(SqlDataResult.DataReader.GetString(4).Trim());
            Info.Taille = SqlDataResult.DataReader.GetString(5).Trim().ToUpper();
            Info.Pv = SqlDataResult.DataReader.GetDecimal(6);
            // Shorter barcodes are padded with leading zeros to 13 digits, e.g. 1234567 becomes
            // 0000001234567.
            Info.Code_Barre = SqlDataResult.DataReader.GetString(7).Trim().PadLeft(13, '0');

            // Brand and collection are kept whole here and cut down only for Ligne_Info further
            // on.
            string marque = SqlDataResult.DataReader.GetString(9).Trim();
            string saison = SqlDataResult.DataReader.GetString(10).Trim();
            // Marque info     
            Info.Marque = marque;

            // Column 15 is filled by the second n2.libelle in both queries.
            Info.Couleur = SqlDataResult.DataReader.GetString(15).Trim();
            Info.CodeRef = SqlDataResult.DataReader.GetString(16).Trim();

            // The classification column is an array; its parts are read counting back from the
            // end, and when it has fewer than 6 entries, Secteur, TypeSaison and Classification
            // are not set.
            object[] res = (object[])SqlDataResult.DataReader.GetValue(17);
            if (res != null && res.Length >= 6)
            {
                // Entries taken from the end: the second-to-last is the season type, the
                // fourth-to-last the sector and the fifth-to-last the class.
                string strSai = res[res.Length - 2].ToString().Trim();
                string strSecteur = res[res.Length - 4].ToString().Trim();
                string strClasse = res[res.Length - 5].ToString().Trim();
                // Removes the season type prefix from the sector, e.g. season type E and sector
                // EHOM give HOM. A sector shorter than the season type throws here.
                strSecteur = strSecteur.Substring(strSai.Length);
                Info.Secteur = strSecteur;
                // Season type joined with the full collection label, e.g. E/ETE 2 before the
                // collection is cut down.
                Info.TypeSaison = strSai + "/" + saison;
                Info.Classification = strClasse;
            }
            // Column 18 is the type 14 code, or an empty string when there is none; the RFID
            // layouts use it as the GTIN.
            Info.GTIN = SqlDataResult.DataReader.GetString(18).Trim();
            Info.no_dispotaille = SqlDataResult.DataReader.GetInt64(19);

            // Brand is cut to 6 characters and collection to 4, e.g. ETE 2 becomes ETE.
            marque = marque.Substring(0, Math.Min(6, marque.Length));
            saison = saison.Substring(0, Math.Min(4, saison.Length));

            // Info line: reference code, cut brand, cut collection, the purchase price with its
            // decimals dropped (12.99 is passed as "12") and coded by PrixAchatCode, and the store
            // code padded to three digits (7 gives 007).
            Info.Ligne_Info = string.Format("{0} {1} {2} {3}    {4:000}", SqlDataResult.DataReader.GetString(8).Trim(), marque, saison, ProcedureFormatage.PrixAchatCode(CurrentUser.Params, null, Math.Truncate(SqlDataResult.DataReader.GetDecimal(11)).ToString()), SqlDataResult.DataReader.GetInt32(12));
            // Normalized here so that it matches the case labels in _PrintInfoModele.
            Info.etiquette = SqlDataResult.DataReader.GetString(13).ToLower().Trim();

            return Info;
        }

        /// <summary>
        /// Sends the "oRE" setup command only once per print job. _EuroAEnvoyer is set back to true
        /// in _Print, so every job sends it again.
        /// </summary>
        private void _ForceEuro()
        {
            if (_EuroAEnvoyer == true)
            {
                Write("oRE\n");
                _EuroAEnvoyer = false;
            }
        }

        /// <summary>
        /// RFID layout: each copy is sent as its own label with a new serial, so every tag gets a
        /// distinct code. A quantity of 0 or less sends nothing.
        /// </summary>
        private void _Typeo1(ContexteMetier ctx, InfoEtiquetteEltron InfoModele)
        {
            for (int i = 0; i < InfoModele.Qte; i++)
            {
                // A new serial is reserved for every copy, even when the loop is then cancelled
                // between copies.
                InfoModele.RFID = CalculRFID(ctx, InfoModele.GTIN, InfoModele.no_dispotaille);
                // Printer setup sent before every copy, followed by the label body between ^XA and
                // ^XZ.
                WriteLn("CT~~CD,~CC^~CT~");
                WriteLn("^XA~TA000~JSN^MTT^PON^PMN^LH0,0^JMA^PR2,2~SD16^JUS^LRN^CI0^XZ");
                WriteLn("^XA");
                WriteLn("^MMT");
                WriteLn("^PW898");
                WriteLn("^LS0");
                // QR code whose data is "LA," followed by the hexadecimal RFID code.
                WriteLn("^FT130,275^BQA,2,6");
                WriteLn(string.Format("^FH\\^FDLA,{0}^FS", InfoModele.RFID));
                WriteLn("^FO10,290^GFA,00768,00768,00008,:Z64:eJzl0bEKwjAQBuCrCWQRuzqIeY0OhfZR+gpuFgTzAD5UwcFXcAz4AhkzpMbLXYoVRBDcvOXjyOUnXAD+vYRj9Z2N0SSKUQ90bHlADUCWyu9JHerktonrZH0ozREnKqdM41ErjEb7m8UGYHdxhSW98KxcZuWLjuzPbGVBBZZy6o7dALvCpwSWengqJ9uZi6yYNJw/k+7PVCdWXrNdtv3s+7yIhXspko72HaP92W9+Ww8uPFOc:A443");
                WriteLn("^FT838,58^A0B,92,91^FH\\^FD\\15^FS");
                // Price with two decimals in the job's number format, without group separators.
                WriteLn(string.Format("^FT838,360^A0B,92,91^FB300,1,0,C^FH\\^FD{0}^FS", string.Format(_NumberFormatInfo, "{0:n2}", InfoModele.Pv)));
                WriteLn(string.Format("^FT365,220^A0B,87,86^FB211,1,0,R^FH\\^FD{0}^FS", InfoModele.Taille.ToUpper()));
                WriteLn(string.Format("^FT488,180^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Code_Modele.ToUpper()));
                WriteLn(string.Format("^FT355,370^A@B,45,40,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.CodeRef));
                WriteLn(string.Format("^FT439,180^A@B,31,25,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Marque.ToUpper()));
                WriteLn(string.Format("^FT488,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Secteur.ToUpper()));
                WriteLn(string.Format("^FT439,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.TypeSaison.ToUpper()));
                WriteLn(string.Format("^FT537,180^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Niveau2.ToUpper()));
                WriteLn(string.Format("^FT537,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Classification.ToUpper()));

                // Barcode field for the GTIN, drawn at a fixed position on the label.
                WriteLn("^BY3,2,75^FT690,340^BEB,,Y,N");

                WriteLn(string.Format("^FD{0}^FS", InfoModele.GTIN));

                // RFID setup followed by writing the hexadecimal code to the tag in hex mode.
                WriteLn("^RS8,,200,3,E,,,2^FS");
                WriteLn(string.Format("^RFW,H^FD{0}^FS", InfoModele.RFID));
                // One copy per label command; the quantity is handled by the loop, not by the
                // printer.
                WriteLn("^PQ1,0,1,Y^XZ");

                // Pauses between copies but not after the last one; the pause after the row comes
                // from _Print.
                if (i != (InfoModele.Qte - 1))
                    ctx.ProgressTraitment.CancelableSleep(ParamIDirect.OptionIDirect.EltronDelayo1);

                // Flushes each copy to the port before the next serial is reserved.
                this.Port.Flush();
            }
        }

        /// <summary>
        /// Second RFID layout: same per-copy flow as _Typeo1 with different positions, a colour
        /// line and no level 2 line.
        /// </summary>
        private void _Typeo2(ContexteMetier ctx, InfoEtiquetteEltron InfoModele)
        {
            for (int i = 0; i < InfoModele.Qte; i++)
            {
                InfoModele.RFID = CalculRFID(ctx, InfoModele.GTIN, InfoModele.no_dispotaille);
                // This setup block has no separate command line in front of it, unlike _Typeo1.
                WriteLn("^XA~TA000~JSN^LT0^MNW^MTT^PON^PMN^JMA^PR2,2~SD26^JUS^LRN^CI0^XZ");
                WriteLn("^XA");
                WriteLn("^MMT");
                WriteLn("^LS0");
                WriteLn("^FT20,260^BQA,2,4");
                WriteLn(string.Format("^FH\\^FDLA,{0}^FS", InfoModele.RFID));
                WriteLn("^FO15,290^GFA,00768,00768,00008,:Z64:\r\neJzl0bEKwjAQBuCrCWQRuzqIeY0OhfZR+gpuFgTzAD5UwcFXcAz4AhkzpMbLXYoVRBDcvOXjyOUnXAD+vYRj9Z2N0SSKUQ90bHlADUCWyu9JHerktonrZH0ozREnKqdM41ErjEb7m8UGYHdxhSW98KxcZuWLjuzPbGVBBZZy6o7dALvCpwSWengqJ9uZi6yYNJw/k+7PVCdWXrNdtv3s+7yIhXspko72HaP92W9+Ww8uPFOc:A443");
                WriteLn("^FT598,80^A0B,92,91^FH\\^FD\\15^FS");
                WriteLn(string.Format("^FT598,380^A0B,92,91^FB300,1,0,C^FH\\^FD{0}^FS", string.Format(_NumberFormatInfo, "{0:n2}", InfoModele.Pv)));
                WriteLn(string.Format("^FT205,220^A0B,87,86^FB210,1,0,C^FH\\^FD{0}^FS", InfoModele.Taille.ToUpper()));
                WriteLn(string.Format("^FT315,200^A@B,25,21,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Code_Modele.ToUpper()));
                // Couleur is filled from column 15 in _ReadInfoModele.
                WriteLn(string.Format("^FT360,200^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Couleur.ToUpper()));
                WriteLn(string.Format("^FT200,370^A@B,45,40,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.CodeRef));
                WriteLn(string.Format("^FT270,200^A@B,31,25,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Marque.ToUpper()));
                WriteLn(string.Format("^FT315,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Secteur.ToUpper()));
                WriteLn(string.Format("^FT270,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.TypeSaison.ToUpper()));
                WriteLn(string.Format("^FT360,370^A@B,23,19,TT0003M_^FH\\^CI17^F8^FD{0}^FS^CI0", InfoModele.Classification.ToUpper()));

                WriteLn("^BY3,2,75^FT470,340^BEB,,Y,N");

                WriteLn(string.Format("^FD{0}^FS", InfoModele.GTIN));

                WriteLn("^RS8,,200,3,E,,,2^FS");
                WriteLn(string.Format("^RFW,H^FD{0}^FS", InfoModele.RFID));
                // One copy per label command; as in _Typeo1, the loop gives the count.
                WriteLn("^PQ1,0,1,Y^XZ");

                // The pause between copies uses this layout's own delay setting.
                if (i != (InfoModele.Qte - 1))
                    ctx.ProgressTraitment.CancelableSleep(ParamIDirect.OptionIDirect.EltronDelayo2);

                this.Port.Flush();
            }
        }

        /// <summary>
        /// Reserves a new serial for this GTIN and size through the replication service, then
        /// builds the RFID code from the GTIN and a serial that combines the session's NUR with the
        /// reserved value.
        /// </summary>
        public string CalculRFID(ContexteMetier ctx, string gtin, long no_dispotaille)
        {
            // Placeholder for the value that the server's auto code fills in, keyed on gtin and
            // nur.
            MagicField myfield = new MagicField("serialrfid");
            // The insert is sent with application priority within the current job; the generated
            // value comes back in ListMagic.
            NoReturns myreturns = ctx.SendToReplicateur(new InsInsertMagic("serialrfid",
                new Field[4]
                {
                    new Field("nur", ctx.NUR),
                    new Field("gtin", gtin),
                    new Field("no_dispotaille", no_dispotaille),
                    myfield
                },
                new AutoCalCul[1]
                {
                    new AutoCode("serialrfid", "gtin", "nur", "")
                }), RepPriorities.InvokeApp, JobTypes.CurrentJob, null, false);
            // No reply or no generated value means no serial, so no label can be printed with a
            // tag.
            if (myreturns == null || myreturns.ListMagic.Count == 0)
                throw new Exception("Erreur de génération du code RFID");

            // Throws if the returned value is not numeric.
            long serial = Convert.ToInt64(myreturns.ListMagic[0].Valeur);

            // The session's NUR is placed above bit 24 and the server-issued serial below it, so
            // the two parts stay apart while the serial stays below 2^24. For example, NUR 3 and
            // serial 16 give 3 << 24 = 50331648 plus 16, so 50331664.
            long subserial = ((long)ctx.NUR << 24) + serial;
            // The EPC bytes are turned into uppercase hex without separators, e.g. bytes 0x30 and
            // 0x14 give "3014".
            return BitConverter.ToString(Ean13.GenerateEPCRFIDCode(gtin, subserial.ToString())).Replace("-", "");
        }

        /// <summary>
        /// Small price label with model code and price only. Its offsets fall back to the general X
        /// and Y when the layout's own value is 0.
        /// </summary>
        private void _Type1(InfoEtiquetteEltron InfoModele)
        {
            int x = ParamIDirect.OptionIDirect.EltronX1;
            int y = ParamIDirect.OptionIDirect.EltronY1;

            if (ParamIDirect.OptionIDirect.EltronX1 == 0)
                x = ParamIDirect.OptionIDirect.EltronX;

            if (ParamIDirect.OptionIDirect.EltronY1 == 0)
                y = ParamIDirect.OptionIDirect.EltronY;

            // Clears the label image and sets the print density before the fields.
            Write("N\nD15\n");
            _ForceEuro();
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", x + 380, y + 32, InfoModele.Code_Modele));
            Write(string.Format("A{0},{1},2,4,1,1,N,", x + 100, y + 32));
            // Closes the price field opened by the previous Write, which ends with "N," and no
            // data.
            FormatPV(InfoModele.Pv);
            // The whole quantity is printed from one image with a single print command, unlike the
            // RFID layouts.
            Write(string.Format("P{0}\n", InfoModele.Qte));
        }

        /// <summary>
        /// Model code, price and barcode; offsets fall back to the general X and Y when this
        /// layout's own value is 0.
        /// </summary>
        private void _Type5(InfoEtiquetteEltron InfoModele)
        {
            int x = ParamIDirect.OptionIDirect.EltronX5;
            int y = ParamIDirect.OptionIDirect.EltronY5;

            if (ParamIDirect.OptionIDirect.EltronX5 == 0)
                x = ParamIDirect.OptionIDirect.EltronX;

            if (ParamIDirect.OptionIDirect.EltronY5 == 0)
                y = ParamIDirect.OptionIDirect.EltronY;

            // Each label starts by clearing the image; _ForceEuro then adds the setup command only
            // on the first label of the job.
            Write("N\nD15\n");
            _ForceEuro();
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", x + 280, y + 100, InfoModele.Code_Modele));
            Write(string.Format("A{0},{1},2,1,2,2,N,", x + 220, y + 80));
            FormatPV(InfoModele.Pv);
            // Barcode field using the 13-digit padded Code_Barre, 40 dots high.
            Write(string.Format("B{0},{1},2,E30,2,1,40,B,\"{2}\"\n", x + 280, y + 55, InfoModele.Code_Barre));
            Write(string.Format("P{0}\n", InfoModele.Qte));
        }

        /// <summary>
        /// Full label with the info line, model, labels, price, size and a tall barcode; it always
        /// uses the general X and Y offsets.
        /// </summary>
        private void _Type6(InfoEtiquetteEltron InfoModele)
        {
            // All positions are relative to these offsets, so a change here moves every field
            // together.
            int x = ParamIDirect.OptionIDirect.EltronX;
            int y = ParamIDirect.OptionIDirect.EltronY;
            Write("N\nD15\n");
            _ForceEuro();
            Write(string.Format("A{0},{1},2,1,1,1,N,\"{2}\"\n", x + 340, y + 260, InfoModele.Ligne_Info));
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", x + 340, y + 246, InfoModele.Code_Modele));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 340, y + 224, InfoModele.LibelleModele));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 340, y + 206, InfoModele.Niveau2));
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", x + 190, y + 206, InfoModele.Niveau3));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 340, y + 188, InfoModele.LibelleCritere));
            Write(string.Format("A{0},{1},2,3,2,2,N,", x + 260, y + 170));
            FormatPV(InfoModele.Pv);
            Write(string.Format("A{0},{1},2,2,2,2,N,\"{2}\"\n", x + 340, y + 170, InfoModele.Taille));
            Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", x + 270, y + 106, InfoModele.Code_Barre));
            Write(string.Format("P{0}\n", InfoModele.Qte));
        }

        /// <summary>
        /// Compact version of the full label; offsets fall back to the general X and Y when this
        /// layout's own value is 0.
        /// </summary>
        private void _Type7(InfoEtiquetteEltron InfoModele)
        {
            int x = ParamIDirect.OptionIDirect.EltronX7;
            int y = ParamIDirect.OptionIDirect.EltronY7;


            // A configured 0 cannot be told apart from "not set", so a real offset of 0 always
            // uses the general value.
            if (ParamIDirect.OptionIDirect.EltronX7 == 0)
                x = ParamIDirect.OptionIDirect.EltronX;

            if (ParamIDirect.OptionIDirect.EltronY7 == 0)
                y = ParamIDirect.OptionIDirect.EltronY;

            // Same start sequence as the other text layouts: clear the image and set the density,
            // then the one-time setup command.
            Write("N\nD15\n");
            _ForceEuro();
            Write(string.Format("A{0},{1},2,1,1,1,N,\"{2}\"\n", x + 340, y + 170, InfoModele.Ligne_Info));
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", x + 340, y + 154, InfoModele.Code_Modele));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 340, y + 134, InfoModele.Niveau2));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 190, y + 134, InfoModele.Niveau3));
            Write(string.Format("A{0},{1},2,2,1,1,N,\"{2}\"\n", x + 340, y + 116, InfoModele.LibelleModele));
            Write(string.Format("A{0},{1},2,3,2,2,N,\"{2}\"\n", x + 340, y + 100, InfoModele.Taille));
            Write(string.Format("A{0},{1},2,3,2,2,N,", x + 200, y + 100));
            FormatPV(InfoModele.Pv);
            Write(string.Format("B{0},{1},2,E30,2,1,46,B,\"{2}\"\n", x + 260, y + 61, InfoModele.Code_Barre));
            Write(string.Format("P{0}\n", InfoModele.Qte));
        }

        /// <summary>
        /// Writes the data part of a text field whose command has already been written by the
        /// caller: an opening quote, the price right-aligned, the currency symbol, the closing
        /// quote and a newline.
        /// </summary>
        private void FormatPV(decimal PV)
        {
            // Opens the quoted data of the field left open by the caller.
            Write("\"");
            string symb = _NumberFormatInfo.CurrencySymbol.Trim();
            // Price with the culture's default decimals and no group separator, padded to 8
            // characters minus the symbol length, e.g. 12.5 with a one-character symbol gives "
            // 12.50", 7 characters wide.
            string prix = FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:n}", PV).Trim(), 8 - symb.Length);
            Write(prix);

            // Compares the trimmed symbol of the job's format, so only the euro sign takes the
            // byte path.
            if (symb == "€")
            {
                // Sends the euro sign as one raw byte instead of its text form.
                Write((byte)0xD5);
            }
            else
            {
                Write(symb);
            }
            // Closes the quoted field and ends the command line.
            Write("\"\n");
        }
    }
}
