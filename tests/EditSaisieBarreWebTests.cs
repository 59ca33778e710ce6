/*
 * Prints a barcode-entry ticket through EditSaisieBarreWeb and compares the produced text with the
 * expected ticket. The static constructor seeds two headers and their scanned codes once for the
 * class. Ticket builds the options for one header, display mode and sort, and Line rebuilds the
 * fixed-width quantity line the printer uses. The tests check the full layout, a header without
 * sending store or draft mark, which criterion lines each display mode adds, the model order each
 * sort gives, and the rejection of an unknown mode.
 */
using System;
using ImpressionDirect.SaisieBar;
using piu_GestionStock.Metier.Mouvement.Code;
using Port.Params;
using Xunit;

namespace Tests
{
    public class EditSaisieBarreWebTests
    {
        /// <summary>
        /// Bold and normal switch sequences, concatenated into the expected text exactly where the
        /// ticket changes style.
        /// </summary>
        private const string Gras = "\u001b!\u0008", Normal = "\u001b!\u0001";

        static EditSaisieBarreWebTests()
        {
            // Header 1 holds two rows for 3012345000011 (qty 2 and 1), which the ticket merges
            // into one line of 3 and reports as a duplicate. Codes '999' and 'X' match no article
            // and land in the unrecognised section. The recap adds every row of header 1:
            // 2+1+1+1+5 = 10.
            Base.Sql(@"INSERT INTO barreentete VALUES (1, 1, '2026-12-14 10:00', 'carton', 1, 2, 1), (2, 0, '2026-12-15', '', 1, NULL, 0);
INSERT INTO barrecode (no_barreent, code, qte) VALUES (1, '3012345000011', 2), (1, '3012345000011', 1), (1, '3012345000021', 1), (1, '2000000000107', 1), (1, '999', 5), (2, 'X', 2);");
        }

        /// <summary>
        /// The sort defaults to Code, so tests that ignore order still get MOD1 before MOD2.
        /// </summary>
        private static string Ticket(string entete, ModesAffichageCritere affichage, ModesTriAffichageCritere tri = ModesTriAffichageCritere.Code)
        {
            OptionSaisieBarre options = new OptionSaisieBarre() { No_Entete = entete };
            options.OptionsEdition.AffichageCriteres = affichage;
            options.OptionsEdition.TriCriteres = tri;
            return Base.Print(new EditSaisieBarreWeb(), options, hostOpens: true);
        }

        private static string Line(string label, int qte)
        {
            // A 32-column label plus a 10-column right-aligned quantity gives 42 columns, the
            // width of the dashed rule. For example, "    999    " is padded to 32 and followed by
            // nine spaces and "5".
            return label.PadRight(32) + qte.ToString().PadLeft(10) + "\n";
        }

        [Fact]
        public void Ticket_HeaderCodesByModelUnrecognisedCodesAndRecap()
        {
            // Both models keep their heading, label and criterion lines. Each code is printed once
            // with its summed quantity and a size suffix. The codes that match no article follow
            // under a bold title, with an empty size column.
            Assert.Equal(Gras + "Transfert\n" + Normal + "14/12/2026\nCarton\nMagasin : 007 Centre Rennes (Armor)\nvers le Magasin : 012 Port Brest\nBrouillon\n"
                + "MOD1\n  Modele 1\n    Crit 1\n    Homme Bleu Coton Ete\n" + Line("    3012345000011    S", 3)
                + "MOD2\n  Modele 2\n    Crit 2\n    Homme Bleu Coton Ete\n" + Line("    3012345000021    S", 1) + Line("    2000000000107    M", 1)
                + "\n" + Gras + "Code(s) non reconnu(s) :\n" + Normal + Line("    999    ", 5)
                + new string('-', 42) + "\n" + Gras + "Recap : 10 Saisies\n*Attention certains codes étaient en double!\n\n" + Normal,
                Ticket("1", ModesAffichageCritere.LibelleModele_CritereArticle));
        }

        [Fact]
        public void Header_WithoutSendingStore_NorDraft()
        {
            // Header 2's empty carton text leaves a blank line, and the "vers le Magasin" line is
            // absent. Its only code, X, matches no article, so the unrecognised section follows
            // the header directly.
            string ticket = Ticket("2", ModesAffichageCritere.LibelleModele);
            Assert.StartsWith(Gras + "Réception\n" + Normal + "15/12/2026\n\nMagasin : 007 Centre Rennes (Armor)\n\n" + Gras + "Code(s) non reconnu(s) :\n", ticket);
            Assert.DoesNotContain("Brouillon", ticket);
            Assert.DoesNotContain("double", ticket);
        }

        /// <summary>
        /// Each mode decides which of "Crit 1" and the article line "Homme Bleu Coton Ete" sit
        /// between the model label and the first code. With this data CritereModele_CritereArticle
        /// gives the same lines as CritereModele.
        /// </summary>
        [Theory]
        [InlineData(ModesAffichageCritere.LibelleModele, "MOD1\n  Modele 1\n    3012345000011")]
        [InlineData(ModesAffichageCritere.CritereModele, "MOD1\n  Modele 1\n    Crit 1\n    3012345000011")]
        [InlineData(ModesAffichageCritere.CritereArticle, "MOD1\n  Modele 1\n    Homme Bleu Coton Ete\n    3012345000011")]
        [InlineData(ModesAffichageCritere.CritereModele_CritereArticle, "MOD1\n  Modele 1\n    Crit 1\n    3012345000011")]
        public void CriteriaLines_FollowTheDisplayMode(ModesAffichageCritere affichage, string modele)
        {
            Assert.Contains(modele, Ticket("1", affichage));
        }

        [Theory]
        [InlineData(ModesTriAffichageCritere.Code, "MOD1", "MOD2")]
        [InlineData(ModesTriAffichageCritere.Marque, "MOD2", "MOD1")]
        [InlineData(ModesTriAffichageCritere.SousFamille, "MOD2", "MOD1")]
        public void Models_FollowTheSort(ModesTriAffichageCritere tri, string premier, string second)
        {
            string ticket = Ticket("1", ModesAffichageCritere.LibelleModele, tri);
            // The trailing newline matches only a whole heading line, so "MOD1" must end the line.
            Assert.True(ticket.IndexOf(premier + "\n") < ticket.IndexOf(second + "\n"));
        }

        [Fact]
        public void UnsupportedDisplayMode_Throws()
        {
            // The cast yields a value that is not a named member, which the printer refuses with
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Ticket("1", (ModesAffichageCritere)99));
        }
    }
}
