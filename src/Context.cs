namespace EasyUploader.Client {
    using System.Collections.Generic;
    using Broker.BrokerTypes;

    /// <summary>
    /// The client's settings, as the host fills them.
    /// </summary>
    public class Context
    {
        /// <summary>
        /// The column that holds the product symbol in TRANSAKCJE and AUKCJE, and in PRODUKTY when
        /// it is KOD.
        /// </summary>
        public enum PoleKod
        {
            KOD = 0,
            EAN = 1
        }

        /// <summary>
        /// Where a product's name comes from: the listing title or the linked stock item's name.
        /// </summary>
        public enum PoleNazwa
        {
            TYTUL_AUKCJI = 0,
            NAZWA_PRODUKTU = 1
        }

        /// <summary>
        /// The TRANS_WIADOM column that becomes the order's notes.
        /// </summary>
        public enum PoleUwagi
        {
            UWAGI = 0,
            INFO_OD_KUP = 1
        }

        /// <summary>
        /// The Firebird connection string of the seller database.
        /// </summary>
        public string ConnectionString { get; set; }

        public List<IdNamePair> Accounts { get; set; } = new List<IdNamePair>();

        public string DefaultCurrency { get; set; } = "PLN";

        /// <summary>
        /// Upper-case market code to currency, for example "CZ" to "CZK".
        /// </summary>
        public Dictionary<string, string> CurrencyMapping { get; set; } = new Dictionary<string, string>();

        public PoleKod IdFieldShop { get; set; } = PoleKod.KOD;

        public PoleNazwa IdFieldName { get; set; } = PoleNazwa.TYTUL_AUKCJI;

        public PoleUwagi IdFieldNotes { get; set; } = PoleUwagi.UWAGI;

        public bool update_document_number { get; set; }

        public bool InvoiceFromCustomerShipping { get; set; }
    }
}
