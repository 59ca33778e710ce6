// Shared by the tests: the database emptied and given a small base data set once per run, a
// business context, and the bytes a printer sent to its port.
using System.Globalization;
using System.IO;
using System.Text;
using ImpressionDirect;
using LienSGBDM;
using LoadResources;
using Npgsql;
using Port;
using RepGestionBase;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The static constructor runs once per test run, before the first use of any member, so every
    /// test starts from the same seeded data. The disabled parallelization keeps tests from running
    /// concurrently against that shared database.
    /// </summary>
    public static class Base
    {
        /// <summary>
        /// Printer output is decoded with code page 858. The provider instance is used directly, so
        /// no global encoding registration is needed.
        /// </summary>
        public static readonly Encoding Cp858 = CodePagesEncodingProvider.Instance.GetEncoding(858);

        static Base()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = LoadPack.CurrentCulture;
            // Labels print without the pause the example waits between sends (500 by default
            // there).
            ParamIDirect.OptionIDirect.EltronDelay = 0;
            // Every public table is truncated with RESTART IDENTITY, so generated ids start over
            // before the rows are inserted. Generated rows follow their formulas: article A1 gets
            // price 10 * 1 + 0.5 = 10.5, and code 1 gets '3012345' || '00001' || '1' =
            // '3012345000011'.
            Sql(@"DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE ' || string_agg(tablename, ', ') || ' RESTART IDENTITY' FROM pg_tables WHERE schemaname = 'public'); END $$;
INSERT INTO niveau1 VALUES (1, 'HOMME'); INSERT INTO niveau2 VALUES (1, 'BLEU'); INSERT INTO niveau3 VALUES (1, 'COTON'); INSERT INTO niveau4 VALUES (1, 'ETE');
INSERT INTO marque VALUES (1, 'ARMOR'), (2, 'BATEAU'); INSERT INTO collection VALUES (1, 'ETE 2026'); INSERT INTO sous_famille VALUES (1, 'TSH'), (2, 'POL');
INSERT INTO etiquette VALUES (1, ' Type 6'), (2, 'type 1'), (3, 'type 5'), (4, 'type 7'), (5, 'octo+ 1'), (6, 'octo+ 2');
INSERT INTO classification VALUES (1, NULL, 'MODE', ''), (2, 1, 'TEXTILE', ''), (3, 2, 'E26 HOMME', ''), (4, 3, 'HAUTS', ''), (5, 4, 'E26', ''), (6, 5, 'TSHIRTS', 'TS');
INSERT INTO libtaille VALUES (1, 's', 1), (2, 'm', 2);
INSERT INTO magasin VALUES (1, 7, '007', 'Centre', 'Rennes', 'Armor', ''), (2, 12, '012', 'Port', 'Brest', '', '');
INSERT INTO modele (no_modele, code_modele, libelle, coderef, no_marque, no_etiquette, no_classification, no_sous_famille) SELECT n, 'mod' || n, 'MODELE ' || n, 'M' || n, n % 2 + 1, n, 6, 2 - n % 2 FROM generate_series(1, 6) n;
INSERT INTO critmod SELECT n, n, 'CRIT ' || n, 'C' || n, 1, 1, 1, 1, 1 FROM generate_series(1, 6) n;
INSERT INTO article SELECT 'A' || n, n, 1, 1, 10 * n + 0.5, 2 * n, n FROM generate_series(1, 4) n;
INSERT INTO article VALUES ('A5', 5, 1, 1, 1899.9, 10, 5), ('A6', 6, 1, 1, 2050.5, 12, 6);
INSERT INTO article VALUES ('A1M', 1, 2, 1, 1234.5, 20, 7);
INSERT INTO code SELECT n, '3012345' || lpad(n::text, 5, '0') || '1', 1 FROM generate_series(1, 6) n;
INSERT INTO code VALUES (7, '12345', 0), (8, '3760000000011', 1), (9, '3012345000998', 1), (10, '2000000000107', 10), (11, '3012345000059', 14), (12, '3012345000066', 14);
INSERT INTO critcode SELECT n, n, 1 FROM generate_series(1, 6) n;
INSERT INTO critcode VALUES (7, 1, 1), (8, 1, 1), (9, 1, 2), (10, 2, 2), (11, 5, 1), (12, 6, 1);
INSERT INTO entmvt VALUES (1, 'BL1'); INSERT INTO ligmvt VALUES (10, 1, '001'), (11, 1, '002');
INSERT INTO detmvt (no_ligmvt, no_article, pv, pa, qt_liv) VALUES (10, 'A1M', 9, 3, 2), (11, 'A1', 8, 3, 1), (11, 'A2', 7, 2, 4), (11, 'A1', 8, 3, 0);
INSERT INTO entcde VALUES (1, 'CDE1'); INSERT INTO ligcde VALUES (20, 1, '001');
INSERT INTO detcde (no_ligcde, no_article, pv, pa, qt_cde, qt_liv, qt_ann) VALUES (20, 'A1', 8, 3, 6, 1, 2);
INSERT INTO mvtent VALUES (1); INSERT INTO mvtmagasin VALUES (30, 1, 1, 2, 0, 1, 'TR1');
INSERT INTO mvtlig VALUES (40, 30, 1, '001'); INSERT INTO mvtdet (no_mvtlig, no_article, pvttc, paht, qt_cde, qt_mvt) VALUES (40, 'A1', 8, 3, 9, 2);");
        }

        /// <summary>
        /// Each call opens its own connection and disposes it, and a string holding several
        /// statements runs as one command.
        /// </summary>
        public static void Sql(string sql)
        {
            using (NpgsqlConnection connection = SGBDM.ListeConnexions.Ouvrir())
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// NUR defaults to 1, the same default the example host uses.
        /// </summary>
        public static ContexteMetier Contexte(int nur = 1)
        {
            return new ContexteMetier() { NUR = nur };
        }

        /// <summary>
        /// Prints through the printer's IEditPort as the host does (the host opens the receipt
        /// printer's port; the label printer opens its own) and returns what reached the port.
        /// </summary>
        public static string Print(CodePos printer, object options, ContexteMetier ctx = null, bool hostOpens = false)
        {
            // GetTempFileName creates the file, so the port writes into a file that already
            // exists, and the finally block deletes it even when printing or reading throws.
            string path = Path.GetTempFileName();
            printer.NomPort = path;
            try
            {
                // Pass hostOpens for the receipt printer, mirroring the example host; the label
                // printer opens its own port.
                if (hostOpens)
                    printer.Open();
                try
                {
                    ((IEditPort)printer).Print(ctx ?? Contexte(), options);
                }
                finally
                {
                    // Close runs whether or not the port was opened here, and always before the
                    // file is read.
                    printer.Close();
                }
                // The captured bytes are decoded with the printer's code page 858.
                return Cp858.GetString(File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
