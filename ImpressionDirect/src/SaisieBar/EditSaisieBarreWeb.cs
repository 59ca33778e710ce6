/*
 * Prints one barcode entry on a ticket. It starts with a header: the entry type, date, comment and
 * receiving store, then the other store for some types and a draft mark. Next come the entered
 * codes, summed per code, in two passes built by genereRequete and read by print: first codes
 * found in Critcode, with model and criteria headings, then codes not found, under their own
 * heading. editeEnteteModele prints a heading only when it differs from the previous row's. _Print
 * must run first, because it stores the options and resets the change-tracking fields used by the
 * later calls.
 */
using System;
using Port;
using Port.Params;
using System.Text;
using ImpressionDirect;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using LoadResources;
using System.Globalization;
using TemplateObjet.API;
using piu_GestionStock.Metier.Mouvement.Code;
using piu_GestionStock.Metier.Mouvement.Barre.MetierBarre;
using TemplateObjet;


namespace ImpressionDirect.SaisieBar
{
	public class EditSaisieBarreWeb : CodePos, IEditPort
	{
		/// <summary>
		/// Set by _Print. It is read by genereRequete (through Tri_Choisi), FormatMonnaie and
		/// editeEnteteModele.
		/// </summary>
		Port.Params.OptionSaisieBarre _Params;
		/// <summary>
		/// Labels of the current recognised row. print fills them in mode 0 and editeEnteteModele
		/// reads them; mode 1 only clears _libtaille.
		/// </summary>
		string _libmodele, _libniv1, _libniv2, _libniv3, _libniv4, _libtaille, _code_modele, _libcrit, _marque, _code_rfs;
		/// <summary>
		/// Width of the quantity column. _WriteLigne right-aligns the quantity in TailleMontant + 2
		/// characters.
		/// </summary>
		int TailleMontant = 8;
		/// <summary>
		/// The model code and the two criteria lines from the previous row, compared so that
		/// unchanged headings are not printed again.
		/// </summary>
		string _last_codeModele = "";
		string[] _last_libcrit = {"", ""};

		public EditSaisieBarreWeb()
		{
		}

		public void Print(ContexteMetier ContexteMetier, params object[] donnees)
		{
			// donnees[0] must be an OptionSaisieBarre, or the cast throws.
			_Print(ContexteMetier, (OptionSaisieBarre)donnees[0]);
		}

		public void _Print(ContexteMetier ContexteMetier, Port.Params.OptionSaisieBarre param)
		{
			_Params = param;
			//raz les variables locales pour cause de session web
			_last_codeModele = "";
			// Cleared so that the first row of this print always gets its model heading, even when
			// the instance has printed before.
			_last_libcrit = new string[]{"", ""};

			{
				SQLReaderResult data;

				// The INNER JOIN drops a header whose receiving store is missing, so nothing is
				// printed for it. The LEFT JOIN keeps headers without a sending store and leaves
				// those five columns null.
				string requete = "SELECT type, DateSaisie, Complement, no_magrecepteur, mag_recepteur.code AS magrecepteur_code, mag_recepteur.nom AS magrecepteur_nom, mag_recepteur.ville AS magrecepteur_ville, mag_recepteur.banniere AS magrecepteur_banniere, no_magexpediteur, mag_expediteur.code AS magexpediteur_code, mag_expediteur.nom AS magexpediteur_nom, mag_expediteur.ville AS magexpediteur_ville, mag_expediteur.banniere AS magexpediteur_banniere, brouillon from barreentete INNER JOIN magasin AS mag_recepteur ON (barreentete.no_magrecepteur = mag_recepteur.no_magasin) LEFT JOIN magasin AS mag_expediteur ON (barreentete.no_magexpediteur = mag_expediteur.no_magasin) WHERE no_barreent=" + NumeroSql(param.No_Entete);
				data = Execute_Select(ContexteMetier, "Affichage de l'entête de la saisie", requete);
				ContexteMetier.Read(ref data, entity =>
				{
					Command(CodePos.FontAGras);
					// i walks the columns in SELECT order, and each GetValue(i++) takes the next
					// one, so the argument order must match the query.
					int i = 0;
					TypeBarres type = (TypeBarres)entity.DataReader.GetInt32(i++);
					WriteLn(EnumDescription.ReturnDescription(type));
					Command(CodePos.FontBNormal);
					WriteLn(string.Format("{0:d}", entity.DataReader.GetDateTime(i++)));
					WriteLn(FormatString.Style(entity.DataReader.GetString(i++)));
					// The five values are the receiving store's number, code, name, city and
					// banner.
					WriteLn(string.Format("Magasin : {0}", ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++)))); //magasin
					// A null sending-store number means the entry has no second store; the else
					// branch skips its five columns.
					if (!entity.DataReader.IsDBNull(i))
					{
						switch (type)
						{
							// Retour and Transfert print "vers", Reception prints "provenant du"
							// and RetourDepot prints "retour vers".
							case TypeBarres.Retour:
							case TypeBarres.Transfert:
								WriteLn(string.Format("vers le Magasin : {0}", ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++)))); break;
							case TypeBarres.Reception:
								WriteLn(string.Format("provenant du Magasin : {0}", ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++)))); break;
							case TypeBarres.RetourDepot:
								WriteLn(string.Format("retour vers le Magasin : {0}", ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++), entity.DataReader.GetValue(i++)))); break;
							default: break;
						}
					}
					else { i += 5; }
					// "Brouillon" is printed only for a draft, whose flag is not 0.
					if (entity.DataReader.GetInt32(i++) != 0)
					{
						WriteLn(LoadPack.Translate("Brouillon"));
					}
				});

				// totalqte and codesdoublons are shared by the recognised and the unrecognised
				// passes, so the recap total counts the quantities of both passes. first is set
				// again before the unrecognised pass, whose heading it prints.
				bool first = true, codesdoublons = false;
				int totalqte = 0;
				Action<SQLReaderResult> lecture;

				// Query mode 1 returns the recognised codes, which print reads with its mode 0
				// layout; query mode 2 pairs with print mode 1.
				requete = genereRequete(1, param.No_Entete);
				data = Execute_Select(ContexteMetier, "Affichage de la Saisie", requete);
				lecture = entity => { print(entity, 0, ref totalqte, ref first, ref codesdoublons); };
				ContexteMetier.Read(ref data, lecture);

				first = true;
				requete = genereRequete(2, param.No_Entete);
				data = Execute_Select(ContexteMetier, "Affichage de la Saisie", requete);
				lecture = entity => { print(entity, 1, ref totalqte, ref first, ref codesdoublons); };
				ContexteMetier.Read(ref data, lecture);

				SeparateurZB();
				Command(CodePos.FontAGras);
				WriteLn(LoadPack.Translate("Recap : {0} Saisies", totalqte));
				if (codesdoublons == true)
					WriteLn(LoadPack.Translate("*Attention certains codes étaient en double!"));
				SautLigne();
				Command(CodePos.FontBNormal);
			}
		}

		/// <summary>
		/// Mode 1 keeps codes that have a Critcode row and selects ten labels before c.code, giving
		/// columns 0 to 12 as print mode 0 reads them. Any other mode keeps codes with no Critcode
		/// row and returns code, sum and the type check as columns 0 to 2.
		/// </summary>
		string genereRequete(int mode, string No_Entete)
		{
			string select, join, priorite;
			string requete = "", where = "";

			if (mode == 1)
			{
				where = "(Critcode.No_Code IS NOT NULL)";
				// The trailing comma lets this list sit directly before "c.code" in the SELECT.
				select = "modele.libelle, niveau1.libelle, niveau2.libelle, niveau3.libelle, niveau4.libelle, libtaille.libelle, modele.code_modele, critmod.libelle, marque.nom, sous_famille.code_rfs,";
				join = "LEFT JOIN Critcode ON (Critcode.No_Code = Code.No_Code) LEFT JOIN libtaille ON (Critcode.No_LibTaille = libtaille.No_LibTaille) LEFT JOIN critmod ON (critcode.no_critmod = critmod.no_critmod) LEFT JOIN modele ON (Critmod.No_modele = Modele.No_modele) LEFT JOIN niveau1 ON (Critmod.No_niveau1 = Niveau1.No_niveau1) LEFT JOIN niveau2 ON (Critmod.No_Niveau2 = Niveau2.No_niveau2) LEFT JOIN niveau3 ON (Critmod.No_Niveau3 = Niveau3.No_niveau3) LEFT JOIN niveau4 ON (critmod.No_niveau4 = niveau4.no_niveau4) LEFT JOIN marque ON (modele.no_marque = marque.no_marque) LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)";
				// Adds every selected label, plus libtaille.ordre, to the GROUP BY, so the ORDER
				// BY columns from Tri_Choisi are grouped as well.
				priorite = ", " + select + "libtaille.ordre";
			}
			else
			{
				where = "(Critcode.No_Code IS NULL)";
				select = "";
				join = "LEFT JOIN Critcode ON (Critcode.No_Code = Code.No_Code) ";
				priorite = "";
			}

			int type_codebarre = 10;
			string checkType = "(code.type = " + type_codebarre.ToString() + ")";

			requete = "SELECT " + select + "c.code, SUM(c.qte), " + checkType;
			requete += "FROM barrecode AS c LEFT JOIN code ON (c.code = code.code) " + join;
			// Grouping on the code folds repeated scans into one row. For example, scans of one
			// code with quantities 1, 2 and 1 give a single row with 4.
			requete += string.Format(" WHERE " + where + " AND c.no_barreent = {0}", NumeroSql(No_Entete)) + " GROUP BY c.code," + checkType + priorite;
			if (mode == 1)
				requete += " " + Tri_Choisi(_Params);
			else
				requete += " ORDER BY c.code";

			return requete;
		}

		/// <summary>
		/// Parses an invariant-culture integer and returns its digits, so only a number reaches the
		/// query text. Null, empty, non-numeric or out-of-range input gives "NULL", and
		/// "no_barreent=NULL" matches no row. For example, " 42 " gives "42" and "4.2" gives
		/// "NULL".
		/// </summary>
		private static string NumeroSql(string numero)
		{
			long valeur;
			if (long.TryParse(numero, NumberStyles.Integer, CultureInfo.InvariantCulture, out valeur))
				return valeur.ToString(CultureInfo.InvariantCulture);
			return "NULL";
		}

		private string FormatMonnaie(decimal Value)
		{
			// Cloned so that changing the decimal digits does not alter the shared culture object.
			NumberFormatInfo ni = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			ni.CurrencyDecimalDigits = _Params.UserParams.LocalComportement.TailleDecimal;
			// Removes normal and non-breaking spaces, so a value formatted as "1 234,50 €" comes
			// out as "1234,50€".
			return string.Format(ni, "{0:C}", Value).Replace("\u00A0", "").Replace(" ", "").Trim();
		}

		/// <summary>
		/// Writes one row as a padded line and adds its quantity to totalqte. In mode 0 it first
		/// stores the labels and prints any changed headings.
		/// </summary>
		private void print(SQLReaderResult data, int mode, ref int totalqte, ref bool first, ref bool codesdoublons)
		{
			string code;
			int qte;
			if (mode == 0)
			{
				_libmodele = data.DataReader.GetString(0);
				_libniv1 = data.DataReader.GetString(1);
				_libniv2 = data.DataReader.GetString(2);
				_libniv3 = data.DataReader.GetString(3);
				_libniv4 = data.DataReader.GetString(4);
				// Sizes are printed in upper case.
				_libtaille = data.DataReader.GetString(5).ToUpper();
				_code_modele = data.DataReader.GetString(6);
				_libcrit = data.DataReader.GetString(7);
				_marque = data.DataReader.GetString(8);
				_code_rfs = data.DataReader.GetString(9);
				code = data.DataReader.GetString(10).Trim();
				qte = data.DataReader.GetInt32(11);
				// The type-check column sets the shared flag for the recap warning. Nothing resets
				// the flag during one print.
				if (data.DataReader.GetBoolean(12))
				{ codesdoublons = true; }
			}
			else
			{
				code = data.DataReader.GetString(0).Trim();
				qte = data.DataReader.GetInt32(1);
				// Cleared so that unrecognised lines do not carry the size of the last recognised
				// row.
				_libtaille = "";
			}
			// Only mode 1 prints a heading here, once, before the first unrecognised row; with no
			// such rows the heading is never written.
			if (first == true)
			{
				first = false;
				if (mode == 1)
				{
					Command(CodePos.SautLigne);
					Command(CodePos.FontAGras);
					WriteLn(LoadPack.Translate("Code(s) non reconnu(s) :"));
					Command(CodePos.FontBNormal);
				}
			}
			if (mode == 0)
			{
				editeEnteteModele();
			}

			// For example, code "123" with size "M" gives "    123    M".
			string libelle = "    " + code + "    " + _libtaille;
			_WriteLigne(libelle, qte.ToString());
			totalqte = totalqte + qte;
		}

		void _WriteLigne(string Donnee, string Number)
		{
			// With a ticket width of 42, the label is padded to 32 and the quantity is
			// right-aligned in 10, for 42 in all. A label longer than 32 is not cut, so the line
			// runs past the width.
			WriteLn(Donnee.PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - TailleMontant - 2, ' ') + Number.PadLeft(TailleMontant + 2, ' '));
		}

		/// <summary>
		/// The first switch picks the main sort and the second appends the criteria columns. For
		/// example, Marque with CritereModele gives "ORDER BY marque.nom, modele.code_modele,
		/// libtaille.ordre, critmod.libelle".
		/// </summary>
		internal static string Tri_Choisi(Port.Params.OptionSaisieBarre Params)
		{
			string s = "";
			switch (Params.OptionsEdition.TriCriteres)
			{
				case ModesTriAffichageCritere.Code: s = "ORDER BY modele.code_modele, libtaille.ordre"; break;
				case ModesTriAffichageCritere.Marque: s = "ORDER BY marque.nom, modele.code_modele, libtaille.ordre"; break;
				case ModesTriAffichageCritere.SousFamille: s = "ORDER BY sous_famille.code_rfs, modele.code_modele, libtaille.ordre"; break;
			}

			switch (Params.OptionsEdition.AffichageCriteres)
			{
				case ModesAffichageCritere.LibelleModele_CritereArticle: s += ", critmod.libelle, niveau1.libelle, niveau2.libelle, niveau3.libelle, niveau4.libelle"; break;
				case ModesAffichageCritere.CritereModele_CritereArticle: s += ", critmod.libelle, niveau1.libelle, niveau2.libelle, niveau3.libelle, niveau4.libelle"; break;
				case ModesAffichageCritere.CritereModele: s += ", critmod.libelle"; break;
				case ModesAffichageCritere.CritereArticle: s += ", niveau1.libelle, niveau2.libelle, niveau3.libelle, niveau4.libelle"; break;
				case ModesAffichageCritere.LibelleModele: break;
			}
			return s;
		}

		private void editeEnteteModele()
		{
			// On a new model, the code and label are printed and the stored criteria are cleared,
			// so the criteria lines print again under the new model.
			if (_code_modele != _last_codeModele)
			{
				if (_Params.OptionsEdition.AfficherCodeModele)
				{
					WriteLn(_code_modele.ToUpper());
				}
				if (_libmodele != string.Empty && _Params.OptionsEdition.AfficherLibelleModele)
				{
					WriteLn("  " + FormatString.Style(_libmodele));
				}
				_last_libcrit = new string[] { "", "" };
			}

			// Joins the level labels that are not empty into one article-criteria string.
			string critereArticle = FormatString.SansChaineVide(FormatString.Style(_libniv1), FormatString.Style(_libniv2), FormatString.Style(_libniv3), FormatString.Style(_libniv4));
			string[] Crits = { "", "" };
			switch (_Params.OptionsEdition.AffichageCriteres)
			{
				case ModesAffichageCritere.LibelleModele_CritereArticle:
					if (_libcrit != string.Empty) Crits[0] = "  " + FormatString.Style(_libcrit);
					if (critereArticle != string.Empty) Crits[1] = "  " + critereArticle;
					break;

				case ModesAffichageCritere.CritereModele:
					if (_libcrit != string.Empty) Crits[0] = "  " + FormatString.Style(_libcrit);
					break;

				case ModesAffichageCritere.CritereArticle:
					if (critereArticle != string.Empty) Crits[0] = "  " + critereArticle;
					break;

				// In this mode the article criteria print only when the model criterion is empty.
				case ModesAffichageCritere.CritereModele_CritereArticle:
					if (_libcrit != string.Empty) Crits[0] = "  " + FormatString.Style(_libcrit);
					else if (critereArticle != string.Empty) Crits[1] = "  " + critereArticle;
					break;

				// Any display option not listed throws, and the exception leaves _Print after part
				// of the ticket has been written.
				default: throw new NotSupportedException(LoadPack.StringFormat("L'impression des codes barres ne gère pas l'option «{0}»", _Params.OptionsEdition.AffichageCriteres));
				case ModesAffichageCritere.LibelleModele: break;
			}

			// Each entry already starts with two spaces, so printed criteria are indented by four.
			// They print only when either line differs from the previous row's.
			if (Crits[0] != _last_libcrit[0] || Crits[1] != _last_libcrit[1])
			{
				foreach (string libcrit in Crits)
				{
					if (libcrit != string.Empty)
						WriteLn("  " + libcrit);
				}
			}
			_last_libcrit = Crits;
			_last_codeModele = _code_modele;
		}

		public void SeparateurZB()
		{
			// A row of dashes as wide as the ticket, in the same width used by _WriteLigne.
			WriteLn("".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB, '-'));
		}
	}
}
