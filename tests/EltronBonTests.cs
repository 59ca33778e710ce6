/*
 * Drives EltronBon through Base.Print and inspects the raw printer command text with regular
 * expressions. Articles builds options that print labels for article numbers, and Document builds
 * options for the lines of a movement document. Labels reduces any output to a size letter and a
 * print count for each label. The tests cover layouts and text field shape, barcode choice driven
 * by the global options, missing-data and missing-port errors, quantities per document family,
 * interleaving and brand filtering, RFID encoding, and printing a list loaded from an XML filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using ImpressionDirect;
using ImpressionDirect.Eltron;
using RepClient.Metier.Param.ZoneImpression;
using RepCommon;
using Xunit;
using TypeRealMvt = piu_GestionStock.Metier.Mouvement.MetierMvt.TypeRealMvt;

namespace Tests
{
    public class EltronBonTests
    {
        private static OptionBons Articles(int qte, params string[] articles)
        {
            return new OptionBons() { Mode = OptionBons.Modes.Articles, Ligne = articles.ToList(), Qte = qte };
        }

        private static OptionBons Document(TypeRealMvt type, int qte, params string[] lignes)
        {
            // Every document test uses label number "1". Qte 0 lets the document quantities decide
            // the counts.
            return new OptionBons() { TypeMvt = type, No_Etiquette = "1", Ligne = lignes.ToList(), Qte = qte };
        }

        /// <summary>The size and label count of each type 6 label, in print order: "S1 M2".</summary>
        private static string Labels(string output)
        {
            // Captures the quoted "S" or "M" field, skips to the next P command and takes its
            // digits. Output with N,"S" … P1 then N,"M" … P2 gives "S1 M2".
            return string.Join(" ", Regex.Matches(output, "N,\"(S|M)\"\n[^P]*P(\\d+)").Select(m => m.Groups[1].Value + m.Groups[2].Value));
        }

        [Fact]
        public void Articles_RepeatedNumberAddsALabel_EachModelInItsLayout()
        {
            // The repeated A1 is merged into one job of 2+2 = 4 copies, printed before A2's 2
            // copies, in first-appearance order.
            string output = Base.Print(new EltronBon(), Articles(2, "A1", "A2", "A1"));

            Assert.Equal(new[] { "P4", "P2" }, Regex.Matches(output, "P\\d+").Select(m => m.Value));
            Assert.Contains("A340,246,2,3,1,1,N,\"MOD1\"\n", output);
            Assert.Contains("N\nD15\nA380,32,2,3,1,1,N,\"MOD2\"\nA100,32,2,4,1,1,N,\"  20,50€\"\nP2\n", output);
            Assert.Contains("A340,260,2,1,1,1,N,\"TS BATEAU ETE  C    007\"\n", output);
            // The two jobs share a single occurrence, so this command is sent once for the whole
            // output.
            Assert.Single(Regex.Matches(output, "oRE"));
        }

        [Fact]
        public void Layouts5And7_AndEveryTextFieldHasTheEightFieldsOfEpl()
        {
            string output = Base.Print(new EltronBon(), Articles(1, "A3", "A4", "A1M"));

            // A3 uses a layout with a doubled-size price and a 13-digit barcode field, each
            // printed before its own P1.
            Assert.Contains("A280,100,2,3,1,1,N,\"MOD3\"\nA220,80,2,1,2,2,N,\"  30,50€\"\nB280,55,2,E30,2,1,40,B,\"3012345000031\"\nP1\n", output);
            Assert.Contains("A190,134,2,2,1,1,N,\"Coton\"\n", output);
            // A price of four digits keeps the comma decimal and the euro sign in a larger font.
            Assert.Contains("A260,170,2,3,2,2,N,\"1234,50€\"\n", output);
            // Every text command must carry seven numeric or flag fields before N and the quoted
            // text.
            Assert.All(output.Split('\n').Where(l => l.StartsWith("A")), l => Assert.Matches("^A\\d+,\\d+,\\d,\\d,\\d,\\d,N,\"", l));
        }

        [Fact]
        public void BarcodeChoice_FollowsEltronBonActifAndItsPrefix()
        {
            List<string> codes = new List<string>();
            // null means the option is off, "" means on with no prefix, and "376" means on with
            // that prefix. The three runs give, in order, 0000000012345, the article's own code
            // 3012345000011, and 3760000000011.
            foreach (string gencod in new[] { null, "", "376" })
            {
                ParamIDirect.OptionIDirect.EltronBonActif = gencod != null;
                ParamIDirect.OptionIDirect.EltronBonGencod = gencod ?? "";
                try
                {
                    codes.Add(Regex.Match(Base.Print(new EltronBon(), Articles(1, "A1")), "E30,2,1,80,B,\"(\\d+)\"").Groups[1].Value);
                }
                finally
                {
                    // Resets the process-wide options even when printing throws, so other tests
                    // see them off.
                    ParamIDirect.OptionIDirect.EltronBonActif = false;
                    ParamIDirect.OptionIDirect.EltronBonGencod = "";
                }
            }
            Assert.Equal(new[] { "0000000012345", "3012345000011", "3760000000011" }, codes);
        }

        [Fact]
        public void NoData_OrNoPort_IsAnError()
        {
            UEG_Exception noData = Assert.Throws<UEG_Exception>(() => Base.Print(new EltronBon(), new OptionBons()));
            Assert.Equal("Aucune donnée n'est disponible", noData.Message);
            // A plain context passed straight to Print, not through Base.Print, fails on the port
            // check.
            UEG_Exception noPort = Assert.Throws<UEG_Exception>(() => new EltronBon().Print(Base.Contexte(), Articles(1, "A1")));
            Assert.Contains("le port n'est pas disponible", noPort.Message);
        }

        [Fact]
        public void DeliveryLines_PrintTheDocumentQuantitiesOfTheLabelType()
        {
            Assert.Equal("S1 M2", Labels(Base.Print(new EltronBon(), Document(TypeRealMvt.Livraison, 0, "10", "11"))));
        }

        [Theory]
        [InlineData(TypeRealMvt.Livraison, 5, "S5 S5 M5")]
        [InlineData(TypeRealMvt.Reception, 0, "S3")]
        [InlineData(TypeRealMvt.Reception, 4, "S4")]
        [InlineData(TypeRealMvt.Transfert, 0, "S2")]
        [InlineData(TypeRealMvt.Transfert, 4, "S4")]
        public void EachDocumentFamily_TakesItsQuantity_OrQte(TypeRealMvt type, int qte, string labels)
        {
            // The same four lines give different labels per movement type. A non-zero Qte replaces
            // the per-label count: Reception gives S3 with 0 and S4 with 4.
            Assert.Equal(labels, Labels(Base.Print(new EltronBon(), Document(type, qte, "10", "11", "20", "40"))));
        }

        [Fact]
        public void Intercalaire_FollowsTheDocumentLines_AndBrandFilterKeepsItsBrandOnly()
        {
            OptionBons options = Document(TypeRealMvt.Livraison, 0, "10", "11");
            options.Intercalaire = true;
            Assert.Equal("M2 S1", Labels(Base.Print(new EltronBon(), options)));

            options.NoFiltreMarque = "1";
            // Neither line passes brand filter "1", so the output is fully empty, with no setup
            // commands.
            Assert.Equal("", Base.Print(new EltronBon(), options));
        }

        [Fact]
        public void RfidLabels_ReserveOneSerialPerLabel_InTheirEpc()
        {
            string output = Base.Print(new EltronBon(), Articles(1, "A5", "A5", "A6"), Base.Contexte(3));

            // The leading "0" keeps BigInteger.Parse from reading the 24 hex digits, 96 bits, as a
            // negative number when the first digit is 8 or more.
            List<BigInteger> epcs = Regex.Matches(output, "\\^RFW,H\\^FD([0-9A-F]{24})\\^FS").Select(m => BigInteger.Parse("0" + m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToList();
            Assert.Equal(3, epcs.Count);
            // Bits 82 and up hold (0x30<<6)+(1<<3)+5 = 3085 on every label.
            Assert.All(epcs, e => Assert.Equal((0x30 << 6) + (1 << 3) + 5, (int)(e >> 82)));
            // The 24 bits from bit 58 hold 3012345, and the 20 bits from bit 38 hold 5 or 6, per
            // article.
            Assert.Equal(new[] { "3012345/5", "3012345/5", "3012345/6" }, epcs.Select(e => (e >> 58) % (1 << 24) + "/" + (e >> 38) % (1 << 20)));
            // The low 38 bits equal (3<<24) plus a serial. The two A5 labels take 1 and 2 and A6
            // starts again at 1, so serials count per article.
            Assert.Equal(new[] { (3L << 24) + 1, (3L << 24) + 2, (3L << 24) + 1 }, epcs.Select(e => (long)(e % (BigInteger.One << 38))));
            // The third label's QR code carries the same hex text as its EPC write.
            Assert.Contains("^FT20,260^BQA,2,4\n^FH\\^FDLA," + Regex.Matches(output, "RFW,H\\^FD(\\w+)")[2].Groups[1].Value, output);
            Assert.Contains("^FT838,360^A0B,92,91^FB300,1,0,C^FH\\^FD1899,90^FS", output);
            Assert.Contains("^FT598,380^A0B,92,91^FB300,1,0,C^FH\\^FD2050,50^FS", output);
        }

        [Fact]
        public void LoadDataByCriteria_ThenPrintTheLoadedList()
        {
            // The filter selects document BL1 and model mod1. The loaded list must be stored in
            // EtiquetteDataLoaded before Print uses it.
            OptionBons options = new OptionBons() { TypeMvt = TypeRealMvt.Livraison, XmlFilter = "<Filtre><Critere Champ=\"document\" Valeur=\"BL1\"/><Critere Champ=\"modele\" Valeur=\"mod1\"/></Filtre>" };
            options.EtiquetteDataLoaded = EltronBon.LoadData(Base.Contexte().ProgressTraitment, options);

            Assert.Equal("S1 M2", Labels(Base.Print(new EltronBon(), options)));

            options.XmlFilter = "<Filtre/>";
            // An empty filter is refused by LoadData with this error code.
            Assert.Equal(16777369, Assert.Throws<UEG_Exception>(() => EltronBon.LoadData(Base.Contexte().ProgressTraitment, options)).Code);
        }
    }
}
