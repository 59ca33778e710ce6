namespace ImpressionDirect
{
    /// <summary>
    /// The direct-printing settings (Eltron labels, Epson tickets). The host may change them.
    /// </summary>
    public class ParamIDirect
    {
        public static ParamIDirect OptionIDirect = new ParamIDirect();

        /// <summary>Label barcodes are taken among the EAN-13 codes (type 1), starting with EltronBonGencod when set.</summary>
        public bool EltronBonActif = false;
        public string EltronBonGencod = "";

        /// <summary>Milliseconds left to the printer after each label of a layout; 0 takes EltronDelay.</summary>
        public int EltronDelay = 500;
        public int EltronDelay1, EltronDelay5, EltronDelay7, EltronDelayo1, EltronDelayo2;

        /// <summary>Offsets of the label layouts, in dots; 0 takes EltronX/EltronY.</summary>
        public int EltronX, EltronY, EltronX1, EltronY1, EltronX5, EltronY5, EltronX7, EltronY7;

        public Epson InformationEpson = new Epson();

        public class Epson
        {
            public Largeur LargeurTicket = new Largeur();
        }

        /// <summary>Characters a ticket line holds, per font.</summary>
        public class Largeur
        {
            public int PoliceB = 42;
        }
    }
}
