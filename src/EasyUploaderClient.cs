/*
 * Reads and writes an auction database for a broker: it lists and loads orders, lists, creates and
 * updates products, changes order statuses and records which orders were imported. Each public
 * command builds SQL text, runs it through the shared lazily opened db property and maps the rows
 * into broker result types. Batch commands catch exceptions per item, so one failing item is
 * reported in its CommandResult or LineError and the rest still run. The first access to db runs
 * PrepareDatabase, so every command depends on that setup. The Context chosen in the constructor
 * decides which column is the product symbol, which name and notes are reported, the currency
 * mapping and the accounts used.
 */
namespace EasyUploader.Client {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using Broker.BrokerTypes;
    using Newtonsoft.Json;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Holds one Context and at most one database client, which is opened on demand. Dispose
    /// releases the client only if some command has opened it.
    /// </summary>
    public class EasyUploaderClient : System.IDisposable
    {
        /// <summary>
        /// Supplies the account ids, the currency mapping and the enum-valued column choices
        /// (IdFieldShop, IdFieldName, IdFieldNotes). Their enum member names are put straight into
        /// SQL as column names.
        /// </summary>
        private Context context;

        /// <summary>
        /// Null until the db property is first read. Dispose checks this field, not the property,
        /// so that it does not open a connection just to close it.
        /// </summary>
        private FbClient _db;
        /// <summary>
        /// On first access this creates the client and runs PrepareDatabase before returning it, so
        /// the import-tracking table exists before any command queries it. _db is assigned before
        /// PrepareDatabase runs. If the setup throws, the next access returns the already assigned
        /// client and does not retry the setup.
        /// </summary>
        private FbClient db
        {
            get
            {
                if (_db == null)
                {
                    _db = new FbClient(context);
                    PrepareDatabase(_db);
                }
                return _db;
            }
        }

        /// <summary>
        /// Cached image-folder setting. An empty string means images live in the AUK_ZDJECIA blob
        /// columns. A non-empty value means images are files under that folder.
        /// </summary>
        private string _lokalizacja_zdjec;
        /// <summary>
        /// Computed once per instance. The folder value is read only when ZDJECIA_DYSK_AKT equals
        /// 1, and a null folder value becomes an empty string. Because empty is the cached result
        /// for database storage, the settings are not queried again after the first read.
        /// </summary>
        private string lokalizacja_zdjec
        {
            get
            {
                if (_lokalizacja_zdjec == null)
                {
                    _lokalizacja_zdjec = "";

                    if (db.GetValue<int>("SELECT WARTOSC FROM USTAWIENIA WHERE ZMIENNA = 'ZDJECIA_DYSK_AKT';") == 1)
                    {
                        _lokalizacja_zdjec = db.GetValue<string>("SELECT WARTOSC FROM USTAWIENIA WHERE ZMIENNA = 'ZDJECIA_DYSK_FOLDER';") ?? "";
                    }


                }
                return _lokalizacja_zdjec;
            }
        }

        /// <summary>
        /// Zero is the "not loaded yet" marker for the default auction group id.
        /// </summary>
        private int _grupa_aukcji = 0;
        /// <summary>
        /// On first read this takes the smallest AUK_GRUPY id. COALESCE turns an empty table into
        /// 0, and in that case a group is inserted and the id from RETURNING is used. Because 0 is
        /// the marker, a smallest id of exactly 0 would cause the lookup to run again on every
        /// read.
        /// </summary>
        private int grupa_aukcji
        {
            get
            {
                if (_grupa_aukcji == 0)
                {
                    _grupa_aukcji = db.GetValue<int>("SELECT COALESCE(MIN(ID), 0) WARTOSC FROM AUK_GRUPY;");
                    if (_grupa_aukcji == 0)
                    {
                        _grupa_aukcji = db.ExecuteAndGetID("INSERT INTO AUK_GRUPY (ID, GRUPA) VALUES (-1, 'Podstawowa') RETURNING ID", "ID");
                    }
                }
                return _grupa_aukcji;
            }
        }

        /// <summary>
        /// Only stores the context. No connection is opened until a command first touches db.
        /// </summary>
        public EasyUploaderClient(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Returns the schema version string stored for DB_TYP 'EU'. Like every other command, the
        /// first call also opens the connection and prepares the database.
        /// </summary>
        public string GetDbVersion()
        {
            var query = "SELECT DB_WERSJA FROM DANE_BAZY WHERE DB_TYP = 'EU'";
            return db.GetValue<string>(query);
        }

        /// <summary>
        /// Status ids and names come from TRANS_SEKCJE in SEK_LP order. The ids are returned as
        /// strings, and SetOrderStatus compares them as strings with the requested status.
        /// </summary>
        public GetOrderStatusesCommandResult GetOrderStatuses()
        {
            var result = new GetOrderStatusesCommandResult();

            var rows = db.Query("SELECT ID, SEKCJA FROM TRANS_SEKCJE ORDER BY SEK_LP");

            result.Statuses = new List<IdNamePair>(rows.Select(row => new IdNamePair(row["ID"].ToString(), row["SEKCJA"].ToString())));

            return result;
        }

        /// <summary>
        /// Upper-cases the market code before the lookup, so 'cz' and 'CZ' map the same way. An
        /// empty, null or unmapped code falls back to DefaultCurrency. Example: with a mapping of
        /// CZ to CZK, 'cz' returns CZK and an unmapped 'PL' returns the default.
        /// </summary>
        private string GetCurrencyByMarket(string market_code)
        {
            if (!string.IsNullOrEmpty(market_code))
            {
                market_code = market_code.ToUpper();
                if (context.CurrencyMapping.ContainsKey(market_code))
                {
                    return context.CurrencyMapping[market_code];
                }
            }

            return context.DefaultCurrency;
        }

        /// <summary>
        /// Lists orders from TRANSAKCJE that are neither in the bin (KOSZ) nor hidden by grouping
        /// (GRUPA_UKRYJ). The list is restricted to the requested status ids and the configured
        /// accounts, with the newest id first. GetConfiguredAccountIds throws when no account is
        /// configured, which fails the whole call.
        /// </summary>
        public GetOrderListCommandResult GetOrderList(List<int> store_ids, List<string> order_statuses, int limit)
        {
            GetOrderListCommandResult result = new GetOrderListCommandResult();

            var accounts_ids = GetConfiguredAccountIds();
            // Status ids must be numeric strings. Convert.ToInt32 throws on anything else, and
            // nothing here catches it.
            List<int> status_ids = order_statuses.Select(o => Convert.ToInt32(o)).ToList();
            // An empty status list becomes IN (-1), which keeps the SQL valid. It matches no order
            // unless a status with id -1 exists.
            if (!status_ids.Any())
            {
                status_ids.Add(-1);
            }

            // A limit above zero adds FIRST n, so the database caps the number of joined rows.
            // Zero or a negative limit returns everything. The LEFT JOINs to payment, message and
            // import-tracking rows can yield several rows per transaction, so rows are
            // de-duplicated below. An empty customer login is replaced by fixed text in SQL.
            var query = $@"SELECT {(limit > 0 ? "FIRST " + limit.ToString() : "")} T.ID, ROUND(T.KWOTA, 2) AS KWOTA, T.NR_AUKCJI, T.DATA_ZAKUPU, K.LOGIN, T.ILOSC, IDO.ORDER_ID, IDO.DOKUMENT, (CASE WHEN CHAR_LENGTH(TWP.DATA_WPLATY) > 0 AND TWP.FORMA_WPLATY = 'PayU' THEN 1 ELSE 0 END) AS OPLACONE, (CASE WHEN CHAR_LENGTH(TK.KL_LOGIN) < 1 THEN 'Zamówienie ręczne' ELSE TK.KL_LOGIN END) AS KL_LOGIN, T.KOLOR, TWP.FORMA_WPLATY, TWP.NR_FVAT,
                 TK.KL_DK_IMIENAZW, TW.UWAGI, TS.SEKCJA AS NAZWA_SEKCJI, T.ID_SEKCJA, T.MARKET_KRAJ
                 FROM TRANSAKCJE T
                 INNER JOIN KONTA K ON K.ID = T.ID_KONTO
                 INNER JOIN TRANS_KLIENCI TK ON TK.ID_KLIENT = T.ID_KLIENT
                 INNER JOIN TRANS_SEKCJE TS ON TS.ID = T.ID_SEKCJA
                 LEFT JOIN TRANS_WPLATA TWP ON TWP.ID_TRANS = T.ID
                 LEFT JOIN TRANS_WIADOM TW ON TW.ID_TRANS = T.ID
                 LEFT JOIN ZZZ_SOLVONIX_PO IDO ON IDO.ORDER_ID = T.ID WHERE T.KOSZ='0' AND T.GRUPA_UKRYJ = 0 AND T.ID_SEKCJA IN ({String.Join(", ", status_ids)}) AND T.ID_KONTO IN ({String.Join(", ", accounts_ids)}) ORDER BY T.ID DESC;";

            var rows = db.Query(query);
            foreach (var row in rows)
            {
                var item = new OrderListItem();

                // The id is read first so that the duplicate check can run before any other field
                // is parsed.
                item.id = FbClient.Coalesce<int>(row["ID"], 0);

                // skip if already fetched
                if (result.Orders.Where(o => o.id == item.id).Any())
                {
                    continue;
                }
                // DATA_ZAKUPU must not be null. Convert.ToDateTime throws on DBNull, and that
                // would abort the whole list.
                item.date = Convert.ToDateTime(row["DATA_ZAKUPU"]);
                item.total = FbClient.Coalesce<decimal>(row["KWOTA"], 0);
                string currency = GetCurrencyByMarket(FbClient.Coalesce<string>(row["MARKET_KRAJ"], ""));
                // The currency is set only when it differs from the default, so consumers see a
                // currency only for mapped foreign markets.
                if (currency != context.DefaultCurrency)
                {
                    item.currency = currency;
                }

                item.customer_name = FbClient.Coalesce<string>(row["KL_DK_IMIENAZW"], "");
                // Appends the login in parentheses. Example: a customer named 'A B' with login
                // 'x1' becomes 'A B (x1)'.
                if (!string.IsNullOrEmpty(FbClient.Coalesce<string>(row["KL_LOGIN"], "")))
                {
                    item.customer_name += $" ({FbClient.Coalesce<string>(row["KL_LOGIN"], "")})";
                }

                item.document = FbClient.Coalesce<string>(row["DOKUMENT"], "");
                // Counts as imported when a tracking row joined with a positive ORDER_ID, which is
                // what SetOrdersAsImported inserts.
                item.imported = FbClient.Coalesce<int>(row["ORDER_ID"], 0) > 0;
                item.notes = FbClient.Coalesce<string>(row["UWAGI"], "");
                item.Status = new IdNamePair(FbClient.Coalesce<string>(row["ID_SEKCJA"], ""), FbClient.Coalesce<string>(row["NAZWA_SEKCJI"], ""));
                // KOLOR is expected as 'R|G|B', so '255|0|0' becomes red. Any other number of
                // parts leaves the marker unset. Non-numeric parts, and values outside 0–255
                // (which FromArgb rejects), are swallowed by the empty catch.
                try
                {
                    var color_marker_rgb_split = FbClient.Coalesce<string>(row["KOLOR"], "").Split('|');
                    if (color_marker_rgb_split.Count() == 3)
                    {
                        item.color_marker_rgb = System.Drawing.Color.FromArgb(Convert.ToInt32(color_marker_rgb_split[0]), Convert.ToInt32(color_marker_rgb_split[1]), Convert.ToInt32(color_marker_rgb_split[2]));
                    }
                }
                catch { }

                result.Orders.Add(item);
            }

            // Re-sorts by id, newest first, and applies the limit again to the distinct orders.
            // The SQL FIRST counted joined rows, so the result can hold fewer than limit orders
            // when duplicates were dropped.
            if (limit > 0)
            {
                result.Orders = result.Orders.OrderByDescending(o => o.id).Take(limit).ToList();
            } else
            {
                result.Orders = result.Orders.OrderByDescending(o => o.id).ToList();              
            }

            return result;
        }

        /// <summary>
        /// Returns each distinct non-blank shipping method text that appears in past orders. The
        /// same text is used as both id and name. Values that fall back to an empty string, or that
        /// are whitespace only, are left out.
        /// </summary>
        public GetShippingMethodsCommandResult GetShippingMethods()
        {
            var rows = db.Query("SELECT DISTINCT FORMA_WYSYLKI FROM TRANS_WYSYLKA");
            var methods = new List<string>();
            foreach (var row in rows)
            {
                var method = FbClient.Coalesce<string>(row["FORMA_WYSYLKI"], "");
                if (!string.IsNullOrWhiteSpace(method))
                {
                    if (!methods.Contains(method))
                    {
                        methods.Add(method);
                    }
                }
            }

            var result = new GetShippingMethodsCommandResult
            {
                ShippingMethods = new List<IdNamePair>(methods.Select(m => new IdNamePair(m, m)))
            };

            return result;
        }

        /// <summary>
        /// Creates each product on its own and reports one CommandResult per product. On success
        /// the message holds the created ids; on failure it holds the exception message plus the
        /// stack trace. The result id is read from product.local_id.Value outside the try block, so
        /// a missing local_id throws and ends the whole batch.
        /// </summary>
        public CommandResults CreateProducts(List<Product> products, object extendedProperties)
        {
            var result = new CommandResults();

            foreach (var product in products)
            {
                var cr = new CommandResult();
                cr.id = product.local_id.Value;
                cr.success = true;

                try
                {
                    cr.message = CreateProduct(product);
                }
                catch (Exception ex)
                {
                    cr.success = false;
                    cr.message = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    result.Results.Add(cr);
                }
            }

            return result;

        }

        /// <summary>
        /// Validates the product and refuses any symbol that is already used by an auction or a
        /// stock product. Then, in one transaction, it inserts one PRODUKTY row and, for each
        /// configured account, one AUKCJE row. Each auction is linked to the stock row through
        /// AUK_PROD and gets empty AUK_OBJ_XML, AUK_ZDJECIA and AUK_OPISY rows. With two accounts
        /// it returns text such as 'A 101, A 102, P 55'.
        /// </summary>
        private string CreateProduct(Product product)
        {
            // Read first, so a missing account configuration fails before any other check runs.
            var accounts_ids = GetConfiguredAccountIds();
            var new_stock_id = 0;
            var new_auction_ids = new List<int>();

            // The symbol is rejected when blank or whitespace only, while the name is rejected
            // only when null or empty. A name made only of spaces therefore passes.
            if (string.IsNullOrWhiteSpace(product.symbol))
            {
                throw new ArgumentException("Symbol produktu nie może być pusty");
            }

            if (string.IsNullOrEmpty(product.name))
            {
                throw new ArgumentException("Nazwa produktu nie może być pusta");
            }

            // Lengths are checked before any database access. A null EAN is skipped by
            // EnsureFieldLength and later stored as an empty string.
            EnsureFieldLength(product.name, 100, "Nazwa");
            EnsureFieldLength(product.symbol, 50, "Symbol");
            EnsureFieldLength(product.ean, 20, "EAN");

            // Both lookups match the IdFieldShop column after upper-casing both sides. Example:
            // 'abc' collides with an existing 'ABC'.
            var auction_ids = GetAuctionIdsByCode(product.symbol);
            var stock_ids = GetStockIdsByCode(product.symbol);

            // The three branches differ only in which id lists the message names. Each one stops
            // creation before the transaction starts.
            if (auction_ids.Any() && stock_ids.Any())
            {
                throw new Exception("Istnieją już aukcje (" + String.Join(", ", auction_ids.Select(a => $"A {a}")) + ") i produkty (" + String.Join(", ", stock_ids.Select(a => $"P {a}")) + ") o symbolu '" + product.symbol + "'");
            }
            if (auction_ids.Any())
            {
                throw new Exception("Istnieją już aukcje (" + String.Join(", ", auction_ids.Select(a => $"A {a}")) + ") o symbolu '" + product.symbol + "'");
            }
            if (stock_ids.Any())
            {
                throw new Exception("Istnieją już produkty (" + String.Join(", ", stock_ids.Select(a => $"P {a}")) + ") o symbolu '" + product.symbol + "'");
            }

            // One template is reused for every account, and only ID_KONTO changes inside the loop.
            // The stored auction id is taken from RETURNING, not from the ID value set here.
            var auction_row = new Dictionary<string, object>();
            auction_row["ID"] = -1;
            auction_row["SERWIS"] = 1;
            auction_row["ID_CENNIK"] = -1;
            // Uses the first category id when the product has categories, and otherwise the cached
            // default group.
            auction_row["ID_GRUPA"] = GetAuctionGroup(product);
            auction_row["LP"] = 99999;
            auction_row["NR_AUKCJI"] = "";
            auction_row["DATA_WYST"] = "";
            auction_row["DATA_ZAKON"] = "";
            auction_row["KAT_ALL_TXT"] = "";
            auction_row["KAT_SKLEP_ID"] = 0;
            auction_row["KAT_SKLEP_TXT"] = "";
            auction_row["TYTUL"] = product.name;
            auction_row["KOD"] = product.symbol;
            auction_row["EAN"] = product.ean ?? "";
            auction_row["FORMAT"] = 0;
            auction_row["CZAS"] = 4;
            auction_row["LICZBA_RODZAJ"] = 0;
            // A missing Price gives a price of 0.
            auction_row["CENA_KT"] = product.Price?.price_gross ?? 0;
            auction_row["CENA_WYW"] = 0;
            auction_row["CENA_MIN"] = 0;
            auction_row["POKRYWA"] = 1;
            auction_row["DARM_OPCJE_WYS"] = "0|0|0";
            auction_row["WYSYLKA_GODZ"] = 0;
            auction_row["OPCJE_DOD"] = "0|0|0|0|0|0|0";
            auction_row["SKLEP_WZN"] = 0;
            auction_row["NAZWA_SZABLONU"] = "";
            auction_row["SZABLON"] = 0;
            auction_row["DO_WYST"] = 0;
            auction_row["CZY_NOWY_OPIS"] = 1;
            auction_row["ARCHIWUM"] = 0;
            auction_row["KOSZ"] = 0;
            auction_row["CENNIK_ALL"] = "";
            auction_row["PRZEDSPRZEDAZ"] = "";
            auction_row["KAT_ALL_ID"] = 0;
            auction_row["ID_ETYK"] = -1;
            auction_row["BLAD_STAT"] = 0;
            auction_row["PROD_ALL_ID"] = "";
            auction_row["PROD_ALL_NAZWA"] = "";

            // dodaj magazyn

            var product_row = new Dictionary<string, object>();
            product_row["ID"] = -1;
            product_row["PRODUKT"] = product.name;
            product_row["KOD"] = product.symbol;
            product_row["NOTATKI"] = "";
            // The int cast truncates toward zero, so a quantity of 2.9 is stored as 2. A null
            // quantity is stored as 0.
            product_row["STAN"] = (int)(product.quantity ?? 0);
            product_row["ALARM"] = 0;
            product_row["WAGA"] = product.weight ?? 0;
            product_row["GABARYT"] = "";
            product_row["CENA_ZAKUPU"] = 0;
            // This is null when Price is missing; how a null is written is left to
            // DictionaryToInsertValues.
            product_row["STAWKA_VAT"] = product.Price?.vat_rate;
            product_row["AKT_ALARM"] = 0;
            product_row["SYNCHRO"] = 0;


            // transakcja na prosze :)
            db.BeginTransaction();
            try
            {
                // This may insert a default MAGAZYN category. Because that insert is inside the
                // transaction, it is rolled back together with the rest.
                product_row["ID_KAT"] = GetStockCategory();
                var produkt_sql = "INSERT INTO PRODUKTY " + FbClient.DictionaryToInsertValues(product_row) + " RETURNING ID";
                new_stock_id = db.ExecuteAndGetID(produkt_sql, "ID");

                // iterujemy po wszystkich kontach i dodajemy na wszystkie te same aukcje.
                foreach (var acc_id in accounts_ids)
                {
                    // The SQL text is built from the dictionary straight away, so overwriting
                    // ID_KONTO on the next pass does not change rows that were already inserted.
                    auction_row["ID_KONTO"] = acc_id;
                    var auction_sql = "INSERT INTO AUKCJE " + FbClient.DictionaryToInsertValues(auction_row) + " RETURNING ID";
                    var auction_id = db.ExecuteAndGetID(auction_sql, "ID");
                    new_auction_ids.Add(auction_id);

                    // Links the new auction to the single stock row. All auctions created here
                    // share that one stock product.
                    var auction_product_row = new Dictionary<string, object> { { "ID_AUKCJI", auction_id }, { "ID_MAG_PROD", new_stock_id }, { "ID_MAG_SZAB", 0 }, { "SZAB_TYTUL", "" } };
                    db.Execute("INSERT INTO AUK_PROD " + FbClient.DictionaryToInsertValues(auction_product_row));

                    //AUK_OBJ_XML
                    db.Execute(string.Format("INSERT INTO AUK_OBJ_XML (ID_AUKCJI, CENNIK, DOD_PARAM, WARIANTY, KAT_ALL_PARAMS) VALUES ({0}, '', '', '', '')", auction_id));

                    // zdjęcia
                    // AUK_ZDJECIA
                    db.Execute($"INSERT INTO AUK_ZDJECIA (ID_AUKCJI) VALUES ({auction_id});");

                    // opisy - nie ma opisu, używamy $opis$
                    db.Execute($"INSERT INTO AUK_OPISY (ID_AUKCJI) VALUES ({auction_id});");

                    // Images are written only when supplied. UpdateAuctionImages throws
                    // NotSupportedException when an image folder is configured, and that rolls
                    // back the whole product.
                    if (product.images != null && product.images.Any())
                    {
                        UpdateAuctionImages(auction_id, product.images);
                    }
                }

                db.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rolls back before rethrowing. The original exception is kept as the inner
                // exception under a prefixed message, which CreateProducts reports.
                db.RollbackTransaction();
                throw new Exception("Błąd zapisu do bazy: " + ex.Message, ex);
            }

            // Lists the auction ids in account order, followed by the stock id, for example 'A
            // 101, A 102, P 55'.
            return $"{String.Join(", ", new_auction_ids.Select(id => $"A {id}"))}, P {new_stock_id}";
        }

        /// <summary>
        /// Converts each configured account id with Convert.ToInt32. The Select is lazy, so Any()
        /// converts only the first element here. Later enumerations by callers convert again
        /// outside this try block. The no-accounts exception is thrown inside the try, so callers
        /// see it wrapped inside the "could not read" message.
        /// </summary>
        private IEnumerable<int> GetConfiguredAccountIds()
        {
            try
            {
                var accounts = context.Accounts.Select(a => Convert.ToInt32(a.id));
                if (!accounts.Any())
                {
                    throw new Exception("Proszę ustawić przynajmniej jedno konto w konfiguracji programu");
                }
                return accounts;
            }
            catch (Exception ex)
            {
                throw new Exception("Nie udało się odczytać identyfikatorów kont: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Uses the first listed category, while UpdateProducts uses the last one. With a single
        /// category both give the same group.
        /// </summary>
        private int GetAuctionGroup(Product product)
        {
            if (product.categories != null && product.categories.Any())
            {
                return product.categories.First();
            }
            else
            {
                return grupa_aukcji;
            }
        }

        /// <summary>
        /// Supports database storage only: a configured image folder makes this throw before the
        /// row is touched. It clears ZD_MIN and all sixteen ZD_n and ZD_SCIEZKA_n columns, then
        /// writes up to sixteen images into ZD_1..ZD_16 in list order. Example: three images with
        /// the second one null fill ZD_1 and ZD_3, and ZD_2 stays empty.
        /// </summary>
        private void UpdateAuctionImages(int id, List<byte[]> images)
        {
            if (!string.IsNullOrEmpty(lokalizacja_zdjec))
            {
                throw new NotSupportedException("Nie obsługujemy zapisu zdjęć do plików. Włącz przechowywanie zdjęć w bazie danych.");
            }

            // wymagany jest pusty wpis
            var params_images = new Dictionary<string, object>();
            params_images["ZD_MIN"] = "";
            for (int i = 1; i <= 16; i++)
            {
                params_images[$"ZD_{i}"] = "";
                params_images[$"ZD_SCIEZKA_{i}"] = "";
            }

            // The clearing UPDATE removes leftover images, so an update with fewer images does not
            // keep old ones in the higher slots.
            this.db.Execute($"UPDATE AUK_ZDJECIA SET {FbClient.DictionaryToSet(params_images)} WHERE ID_AUKCJI = '{id}';");

            if (string.IsNullOrEmpty(lokalizacja_zdjec))
            {
                for (int i = 0; i < 16; i++)
                {
                    // Stops when the list is shorter than sixteen. Images after the sixteenth are
                    // ignored.
                    if (i == images.Count)
                        break;

                    // A null or empty entry keeps its slot number, so later images do not shift
                    // down.
                    if (images[i] == null || images[i].Length < 1)
                        continue;

                    var field_name = $"ZD_{i + 1}";
                    this.db.ExecuteBinary(
                        $"UPDATE AUK_ZDJECIA SET {field_name} = @BIN WHERE ID_AUKCJI = '{id}';", images[i]);

                    // The thumbnail comes only from the first list entry. If that entry is null or
                    // empty, ZD_MIN stays cleared even when later images exist.
                    if (i == 0)
                    {
                        var thumb = CreateThumbnail(images[i]);

                        this.db.ExecuteBinary(
                            $"UPDATE AUK_ZDJECIA SET ZD_MIN = @BIN WHERE ID_AUKCJI = '{id}';", thumb);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest MAGAZYN id. When that is below 1, which includes an empty table
        /// where COALESCE gives 0, it inserts a root category with parent 0 and returns the id from
        /// RETURNING.
        /// </summary>
        private int GetStockCategory()
        {
            var cat_id = this.db.GetValue<int>("SELECT COALESCE(MIN(ID), 0) FROM MAGAZYN");
            if (cat_id < 1)
            {
                cat_id = this.db.ExecuteAndGetID("INSERT INTO MAGAZYN (ID, KATALOG, RODZIC) VALUES (-1, 'Podstawowa', 0) RETURNING ID", "ID");
            }
            return cat_id;
        }

        /// <summary>
        /// Returns every AUK_GRUPY row as a category, with no ordering applied. A null ID or GRUPA
        /// value throws during conversion.
        /// </summary>
        public GetCategoriesCommandResult GetCategories()
        {
            var result = new GetCategoriesCommandResult();

            var rows = db.Query("SELECT ID, GRUPA FROM AUK_GRUPY");


            result.Categories = rows.Select(row => new Category { id = Convert.ToInt32(row["ID"]), name = row["GRUPA"].ToString() }).ToList();

            return result;
        }

        /// <summary>
        /// Writes the symbol to the IdFieldShop column of the given transaction. If that
        /// transaction has an auction number, it also writes the symbol to every transaction and
        /// auction with the same number. When the column is KOD, the stock products linked to those
        /// auctions get it too. Each assignment reports separately, and no transaction is begun
        /// here.
        /// </summary>
        public CommandResults AssignProductSymbol(IEnumerable<ProductSymbolAssignment> assignments)
        {
            var results = new CommandResults();

            foreach (var assignment in assignments)
            {
                var commandResult = new CommandResult();
                commandResult.id = assignment.PositionID;
                commandResult.success = true;

                try
                {
                    // An empty symbol is refused before any UPDATE runs.
                    if (string.IsNullOrEmpty(assignment.Symbol))
                    {
                        throw new Exception("Pusty symbol pozycji");
                    }

                    // Formatting the enum with F yields its member name, so the column name equals
                    // that name; PoleKod.KOD writes to KOD.
                    db.Execute($"UPDATE TRANSAKCJE SET {context.IdFieldShop:F} = '{FbClient.Escape(assignment.Symbol)}' WHERE ID = '{assignment.PositionID}';");

                    // The auction number is read back after the first UPDATE. The wider updates
                    // then reach every row sharing that number, across all accounts.
                    var auc = db.GetValue<string>($"SELECT NR_AUKCJI FROM TRANSAKCJE WHERE ID = '{assignment.PositionID}';");
                    if (!string.IsNullOrEmpty(auc))
                    {
                        db.Execute($"UPDATE TRANSAKCJE SET {context.IdFieldShop:F} = '{FbClient.Escape(assignment.Symbol)}' WHERE NR_AUKCJI = '{FbClient.Escape(auc)}';");
                        db.Execute($"UPDATE AUKCJE SET {context.IdFieldShop:F} = '{FbClient.Escape(assignment.Symbol)}' WHERE NR_AUKCJI = '{FbClient.Escape(auc)}';");

                        // PRODUKTY is updated only in KOD mode. GetStockIdsByCode likewise matches
                        // the stock table's own column only in that mode.
                        if (context.IdFieldShop == Context.PoleKod.KOD)
                        {
                            db.Execute($"UPDATE PRODUKTY P SET P.{context.IdFieldShop:F} = '{FbClient.Escape(assignment.Symbol)}' WHERE P.ID IN " +
                                "(SELECT AP.ID_MAG_PROD FROM AUK_PROD AP INNER JOIN AUKCJE A ON A.ID = AP.ID_AUKCJI WHERE A.NR_AUKCJI = '" + FbClient.Escape(auc) + "');");
                        }
                    }
                }
                catch (Exception ex)
                {
                    commandResult.success = false;
                    commandResult.message = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    results.Results.Add(commandResult);
                }
            }

            return results;
        }

        /// <summary>
        /// Loads each requested order in full. A failing order is added to Errors with its id and
        /// the loop continues. For each order it reads the transaction with payment, shipping,
        /// customer, account, status and message data, and copies all columns into
        /// ExtendedProperties. It maps the customers, builds product positions from the order
        /// group, then adds a shipping line and, if needed, a fee line for any remaining amount.
        /// </summary>
        public GetOrdersCommandResult GetOrders(List<long> order_ids)
        {
            var result = new GetOrdersCommandResult();

            foreach (long local_id in order_ids)
            {
                try
                {
                    var query = $@"SELECT T.ID, T.GRUPA_IDS, T.ID_KONTO, T.ID_KLIENT, T.NR_AUKCJI, T.TYTUL_AUKCJI, T.DATA_ZAKUPU, T.ILOSC, T.KWOTA, T.STAWKA_VAT, T.ALL_FOD_ID,
                T.NR_AUKCJI, KO.LOGIN AS KONTO_ALLEGRO, W.INFO_OD_KUP, W.UWAGI, W.NOTATKI, TS.SEKCJA AS NAZWA_SEKCJI, T.ID_SEKCJA,
                TK.ID_KLIENT, TK.KL_LOGIN, TK.KL_PUNKTY, TK.KL_DK_FIRMA, TK.KL_DK_IMIENAZW, TK.KL_DK_ULICA, TK.KL_DK_KRAJ, TK.KL_DK_MIASTO, TK.KL_DK_KOD_POCZ, TK.KL_DK_EMAIL, TK.KL_DK_TELEFON_1, TK.KL_DK_TELEFON_2, TK.KL_NOTATKI,
                TWY.KL_DDW_FIRMA, TWY.KL_DDW_IMIENAZW, TWY.KL_DDW_ULICA, TWY.KL_DDW_KRAJ, TWY.KL_DDW_MIASTO, TWY.KL_DDW_KOD_POCZ, TWY.KL_DDW_TELEFON, TWY.PKT_ODB_ID, TWY.PKT_ODB_NAZWA, TWY.PKT_ODB_ULICA, TWY.PKT_ODB_KOD_POCZ, TWY.PKT_ODB_MIASTO, TWY.PKT_ODB_UWAGI, TWY.KOSZT_WYSYLKI, TWY.KOSZT_WYSYLKI_VAT, TWY.DATA_WYSYLKI, TWY.FORMA_WYSYLKI, TWY.KURIER_ID, TWY.KURIER_ALL_UPD, TWY.WAGA, TWY.GABARYT, TWY.NR_NADANIA, TWY.KL_DDW_EMAIL, TWY.PACZKI,
                TWP.KL_DDF_FIRMA, TWP.KL_DDF_IMIENAZW, TWP.KL_DDF_ULICA, TWP.KL_DDF_MIASTO, TWP.KL_DDF_KOD_POCZ, TWP.KL_DDF_NIP, TWP.KL_DDF_KRAJ, TWP.NR_FVAT, TWP.DATA_WPLATY, TWP.FORMA_WPLATY, TWP.KWOTA_WPLATY, TWP.PAYU_RAZEM, TWP.PAYU_WYSYLKA, TWP.ALL_PAY_ID, T.MARKET_KRAJ
             FROM TRANSAKCJE T
             LEFT JOIN TRANS_WPLATA TWP ON TWP.ID_TRANS = T.ID
             LEFT JOIN TRANS_WYSYLKA TWY ON TWY.ID_TRANS = T.ID
             LEFT JOIN TRANS_KLIENCI TK ON TK.ID_KLIENT = T.ID_KLIENT
             LEFT JOIN KONTA KO ON KO.ID = T.ID_KONTO
             INNER JOIN TRANS_SEKCJE TS ON TS.ID = T.ID_SEKCJA
             LEFT JOIN TRANS_WIADOM W ON W.ID_TRANS = T.ID
             WHERE t.ID = '{local_id}'; ";

                    var rows = db.Query(query);
                    // The joins can return several rows per transaction, and only the first one is
                    // used for header data.
                    var data_row = rows != null ? rows.FirstOrDefault() : null;
                    // transakcja
                    if (data_row == null)
                    {
                        throw new System.Collections.Generic.KeyNotFoundException($"Brak zamówienia o ID '{local_id}'");
                    }

                    var order = new Order();
                    var currency = GetCurrencyByMarket(FbClient.Coalesce<string>(data_row["MARKET_KRAJ"], ""));

                    order.id = local_id;
                    order.sub_id = FbClient.Coalesce<string>(data_row["ALL_FOD_ID"], "");
                    order.payment_id = FbClient.Coalesce<string>(data_row["ALL_PAY_ID"], "");
                    // traktujemy to jako id transakcji by jeżeli ktoś robiąc aktualizację per dokument pobierzea więcej niż jeden dokument aktualizacja dotyczyła zawsze jednego dokumentu
                    if (order.ExtendedProperties == null)
                    {
                        order.ExtendedProperties = new Dictionary<string, object>();
                    }
                    // Seeded from ALL_PAY_ID before the column copy below. The copy adds every
                    // selected column under its own name.
                    order.ExtendedProperties["id_transakcji"] = FbClient.Coalesce<string>(data_row["ALL_PAY_ID"], "");

                    order.Status = new IdNamePair(FbClient.Coalesce<string>(data_row["ID_SEKCJA"], ""), FbClient.Coalesce<string>(data_row["NAZWA_SEKCJI"], ""));
                    order.total = FbClient.Coalesce<decimal>(data_row["KWOTA"], 0);
                    // The notes column is chosen by the IdFieldNotes member name and must be one
                    // of the selected columns, such as UWAGI or NOTATKI. Otherwise the dictionary
                    // lookup throws and the order fails.
                    order.notes = FbClient.Coalesce<string>(data_row[context.IdFieldNotes.ToString("F")], "");
                    order.date = Convert.ToDateTime(data_row["DATA_ZAKUPU"]);
                    order.payment_method = FbClient.Coalesce<string>(data_row["FORMA_WPLATY"], "");
                    order.shop_notes = FbClient.Coalesce<string>(data_row["NOTATKI"], "");
                    order.tracking_number = FbClient.Coalesce<string>(data_row["NR_NADANIA"], "");
                    order.pickup_point = FbClient.Coalesce<string>(data_row["PKT_ODB_ID"], "");


                    // Copies every selected column as text, with an empty-string fallback, so
                    // callers can read fields that the Order type does not model.
                    foreach (var key in data_row.Keys)
                    {
                        order.ExtendedProperties[key] = FbClient.Coalesce<string>(data_row[key], "");
                    }

                    bool want_invoice = false;

                    if (currency != context.DefaultCurrency)
                    {
                        order.currency = currency;
                    }

                    // Sets want_invoice as a side result while filling the payment and shipping
                    // customers.
                    MapOrderCustomers(data_row, order, out want_invoice);

                    order.want_invoice = want_invoice;

                    // grupy
                    var ids = GetTransactionIds(rows.Select(r => Convert.ToInt64(r["ID"]))).Except(new long[] { order.id }).ToList();
                    if (!ids.Any())
                    {
                        ids = new long[] { order.id }.ToList();
                    }

                    // The query only selects KOD and EAN as symbol columns, and no ORDER BY is
                    // given, so positions follow the database's row order.
                    var grp_query = "SELECT T.ID, T.ILOSC, T.KOD, T.EAN, T.STAWKA_VAT, T.NR_AUKCJI, T.KWOTA, T.TYTUL_AUKCJI FROM TRANSAKCJE T WHERE T.ID IN (" + string.Join(", ", ids) + ");";
                    var grp_rows = db.Query(grp_query);

                    decimal total = 0;

                    foreach (var grp_row in grp_rows)
                    {
                        var position = new OrderPosition();
                        position.remote_id = FbClient.Coalesce<int>(grp_row["ID"], 0);
                        position.remote_line_id = position.remote_id;
                        position.type = OrderPosition.PositionType.Product;
                        position.name = FbClient.Coalesce<string>(grp_row["TYTUL_AUKCJI"], "");
                        // In NAZWA_PRODUKTU mode, the title of the auction is replaced by the name
                        // of the linked stock product when one exists.
                        if (context.IdFieldName == Context.PoleNazwa.NAZWA_PRODUKTU)
                        {
                            // pobierz nazwę produktu
                            var produkt = PobierzNazweProduktuZTransakcji(position.remote_id.Value);
                            if (!string.IsNullOrEmpty(produkt))
                            {
                                position.name = produkt;
                            }
                        }
                        // Looked up by the IdFieldShop member name, which must be KOD or EAN, the
                        // only symbol columns this query selects.
                        position.symbol = FbClient.Coalesce<string>(grp_row[$"{context.IdFieldShop:F}"], "");
                        position.quantity = FbClient.Coalesce<decimal>(grp_row["ILOSC"], 0);
                        position.Price = new Price();
                        // The unit gross price is the line amount divided by the quantity, rounded
                        // to 2 places. Example: KWOTA 100 with ILOSC 3 gives 33.33. A quantity of
                        // 0 throws DivideByZeroException, which fails only this order.
                        position.Price.price_gross = Math.Round(FbClient.Coalesce<decimal>(grp_row["KWOTA"], 0) / position.quantity, 2);
                        position.Price.vat_rate = FbClient.Coalesce<decimal>(grp_row["STAWKA_VAT"], 0);
                        position.Price.currency = currency;
                        position.Price.FromGrossToNet(2);
                        order.Positions.Add(position);

                        // The total is built from the rounded unit prices, so in the example above
                        // it adds 99.99, not 100. This rounding drift is what the fee check below
                        // compares against.
                        total += position.Price.price_gross * position.quantity;
                    }

                    decimal wysylka = FbClient.Coalesce<decimal>(data_row["KOSZT_WYSYLKI"], 0);
                    string forma_wysylki = FbClient.Coalesce<string>(data_row["FORMA_WYSYLKI"], "");

                    // Adds a shipping line when there is a cost or a named method, so free
                    // shipping with a method name still appears, priced at 0.
                    if (wysylka > 0 || !string.IsNullOrEmpty(forma_wysylki))
                    {
                        var position = new OrderPosition();
                        position.type = OrderPosition.PositionType.Shipment;
                        position.name = FbClient.Coalesce<string>(data_row["FORMA_WYSYLKI"], "");
                        position.notes = FbClient.Coalesce<string>(data_row["FORMA_WYSYLKI"], ""); // notes = Forma wysyłki
                        position.quantity = 1;
                        position.Price = new Price();
                        position.Price.price_gross = Math.Round(FbClient.Coalesce<decimal>(data_row["KOSZT_WYSYLKI"], 0) / position.quantity, 2);
                        position.Price.vat_rate = FbClient.Coalesce<decimal>(data_row["KOSZT_WYSYLKI_VAT"], 0);
                        position.Price.FromGrossToNet(2);

                        // When a pickup point is named, the notes become its non-empty name,
                        // street, postcode, city and remarks joined by ', ', in place of the
                        // method text.
                        if (!string.IsNullOrEmpty(FbClient.Coalesce<string>(data_row["PKT_ODB_NAZWA"], "")))
                        {
                            var pu = new List<string>();
                            pu.Add(FbClient.Coalesce<string>(data_row["PKT_ODB_NAZWA"], ""));
                            pu.Add(FbClient.Coalesce<string>(data_row["PKT_ODB_ULICA"], ""));
                            pu.Add(FbClient.Coalesce<string>(data_row["PKT_ODB_KOD_POCZ"], ""));
                            pu.Add(FbClient.Coalesce<string>(data_row["PKT_ODB_MIASTO"], ""));
                            pu.Add(FbClient.Coalesce<string>(data_row["PKT_ODB_UWAGI"], ""));
                            position.notes = String.Join(", ", pu.Where(p => !string.IsNullOrEmpty(p)));
                        }
                        order.Positions.Add(position);

                        total += position.Price.price_gross * position.quantity;
                    }
                    // dopłaty

                    if ((order.total - total) > 0.01m)
                    {
                        var position = new OrderPosition();
                        position.type = OrderPosition.PositionType.Fee;
                        position.name = "Koszt dodatkowy";
                        position.notes = "";
                        position.quantity = 1;
                        position.Price = new Price();
                        position.Price.price_gross = order.total - total;
                        position.Price.vat_rate = 23;
                        position.Price.FromGrossToNet(2);
                        order.Positions.Add(position);
                    }

                    result.Orders.Add(order);
                }
                catch (System.Exception ex)
                {
                    result.Errors.Add(new LineError() { id = local_id, error = ex.Message, inner_exception = ex });
                }
            }

            return result;
        }

        /// <summary>
        /// Follows the transaction's auction number to auctions and then to linked stock products.
        /// It returns the first non-empty product name among the joined rows, or null when there is
        /// none. When several auctions share the number, the first row the database returns wins.
        /// </summary>
        private string PobierzNazweProduktuZTransakcji(long trans_id)
        {
            var query = $"SELECT T.TYTUL_AUKCJI, P.PRODUKT FROM TRANSAKCJE T LEFT JOIN AUKCJE A ON A.NR_AUKCJI = T.NR_AUKCJI LEFT JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID LEFT JOIN PRODUKTY P ON P.ID = AP.ID_MAG_PROD " +  $" WHERE T.ID = '{trans_id}';";

            var rows = db.Query(query);
            foreach (var row in rows)
            {
                string product_name = FbClient.Coalesce<string>(row["PRODUKT"], "");
                if (!string.IsNullOrEmpty(product_name))
                {
                    return product_name;
                }
            }

            return null;
        }

        /// <summary>
        /// Updates each product in its own transaction, finding auctions and stock rows by symbol.
        /// The flags choose which fields are written, and at least one auction or stock row must
        /// match. Auction fields go in one UPDATE on AUKCJE and stock fields in one UPDATE on
        /// PRODUKTY. The message lists the affected ids. extendedProperties is not read.
        /// </summary>
        public CommandResults UpdateProducts(List<Product> products, object extendedProperties, bool update_name, bool update_desc, bool update_price, bool update_quantity, bool update_images, bool update_categories, bool update_weight, bool update_ean)
        {
            var results = new CommandResults();

            foreach (var product in products)
            {
                var result = new CommandResult();
                result.id = product.local_id.Value;
                result.success = true;

                // BeginTransaction sits outside the try block, so if it throws, the whole batch
                // stops without a result for this product.
                db.BeginTransaction();

                try
                {
                    var auction_ids = GetAuctionIdsByCode(product.symbol);
                    var stock_ids = GetStockIdsByCode(product.symbol);
                    if (!auction_ids.Any() && !stock_ids.Any())
                    {
                        throw new KeyNotFoundException($"Nie istnieje aukcja ani produkt o {context.IdFieldShop:F} = '{product.symbol}'");
                    }

                    var auction_row = new Dictionary<string, object>();
                    var stock_row = new Dictionary<string, object>();

                    if (update_name)
                    {
                        EnsureFieldLength(product.name, 100, "Nazwa");
                        auction_row["TYTUL"] = product.name;
                    }
                    // The description is JSON converted to XML and written to every matched
                    // auction. It has no effect when only a stock product matched.
                    if (update_desc)
                    {
                        if (auction_ids.Any())
                        {
                            var value = JsonToXml(product.description);
                            var sql = "UPDATE AUK_OPISY SET NOWY_OPIS = '" + FbClient.Escape(value) + "' WHERE ID_AUKCJI IN (" + string.Join(", ", auction_ids) + ")";
                            db.Execute(sql);
                        }
                    }
                    if (update_price)
                    {
                        // Price must be set when update_price is true. The VAT rate is truncated
                        // to an integer string, so 23.0 is written as '23' and 8.5 as '8'.
                        auction_row["CENA_KT"] = product.Price.price_gross;
                        stock_row["STAWKA_VAT"] = ((int)product.Price.vat_rate).ToString();
                    }
                    if (update_quantity)
                    {
                        // The quantity goes to both the auction count and the stock level as a
                        // truncated integer. A null quantity makes the cast throw, which fails
                        // this product.
                        auction_row["LICZBA"] = ((int)product.quantity).ToString();
                        stock_row["STAN"] = ((int)product.quantity).ToString();
                    }
                    if (update_images)
                    {
                        if (product.images != null)
                        {
                            foreach (var auc_id in auction_ids)
                            {
                                UpdateAuctionImages(auc_id, product.images);
                            }
                        }
                    }
                    if (update_categories)
                    {
                        // Takes the last category. An empty list gives 0 and leaves the group
                        // unchanged, while a null list throws.
                        var new_cat = product.categories.LastOrDefault();
                        if (new_cat != 0)
                        {
                            auction_row["ID_GRUPA"] = new_cat.ToString();
                        }
                    }
                    if (update_weight)
                    {
                        stock_row["WAGA"] = product.weight ?? 0;
                    }
                    if (update_ean)
                    {
                        EnsureFieldLength(product.ean, 20, "EAN");
                        auction_row["EAN"] = product.ean;
                    }

                    // update auctions
                    if (auction_ids.Any())
                    {
                        // An UPDATE is issued only when a flag put at least one auction field in
                        // the dictionary.
                        if (auction_row.Keys.Any())
                        {
                            var update_auction = "UPDATE AUKCJE SET " + FbClient.DictionaryToSet(auction_row) + " WHERE ID IN (" + string.Join(", ", auction_ids) + ")";
                            db.Execute(update_auction);
                        }
                    }
                    // update stock
                    if (stock_ids.Any())
                    {
                        if (stock_row.Keys.Any())
                        {
                            // Also sets SYNCHRO to '1', but only on stock rows where at least one
                            // field differs as text. Example: {STAN '5'} adds AND (STAN != '5').
                            // An unchanged row, or one whose compared column is NULL, is left
                            // untouched.
                            var update_stock = "UPDATE PRODUKTY SET " + FbClient.DictionaryToSet(stock_row) + ", SYNCHRO = '1' WHERE ID IN (" + string.Join(", ", stock_ids) + ") AND (" + String.Join(" OR ", stock_row.Select(row => row.Key + " != '" + FbClient.Escape(row.Value.ToString()) + "'")) + ")";
                            db.Execute(update_stock);
                        }
                    }
                    // success will be equal to ids of the affected auctions and stocks
                    db.CommitTransaction();
                    // Lists the auction ids and then the stock ids, for example 'A 7, A 8, P 3'.
                    // Union also removes any repeated entries.
                    result.message = string.Join(", ", auction_ids.Select(id => $"A {id}").Union(stock_ids.Select(id => $"P {id}"))) ?? "";

                }
                catch (Exception ex)
                {
                    // Rolls back only this product's changes. Products updated earlier in the
                    // batch are already committed.
                    db.RollbackTransaction();
                    result.success = false;
                    result.message = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    results.Results.Add(result);
                }
            }

            return results;

        }

        /// <summary>
        /// A null value passes. The length counts .NET string characters, and one char more than
        /// max_length throws, naming the field in the message.
        /// </summary>
        private void EnsureFieldLength(string value, int max_length, string field_name)
        {
            if (value != null && value.Length > max_length)
            {
                throw new Exception($"Pole '{field_name}' jest za długie. Maksymalna długość: {max_length} znaków");
            }
        }

        /// <summary>
        /// In KOD mode it returns stock products whose own KOD matches, plus those linked to
        /// auctions with that KOD. In other modes only the auction link is used. Matching is
        /// case-insensitive and repeated ids are removed.
        /// </summary>
        private IEnumerable<int> GetStockIdsByCode(string symbol)
        {
            if (context.IdFieldShop == Context.PoleKod.KOD)
            {
                // idz wielopytaniowo
                var stock_query = $"SELECT P.ID FROM PRODUKTY P WHERE UPPER(P.{context.IdFieldShop:F}) = UPPER('{FbClient.Escape(symbol)}')" +
                    $" UNION SELECT AP.ID_MAG_PROD FROM AUKCJE A INNER JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID" +
                    $" WHERE UPPER(A.{context.IdFieldShop:F}) = UPPER('{FbClient.Escape(symbol)}');";
                // The UNION result keeps the first SELECT's column name, which is why both halves
                // are read as ID.
                var rows = db.Query(stock_query);
                return rows.Select(row => Convert.ToInt32(row["ID"])).Distinct();
            }
            else
            {
                // tylko przez aukcje
                var stock_query = $"SELECT AP.ID_MAG_PROD FROM AUKCJE A INNER JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID" +
                        $" WHERE UPPER(A.{context.IdFieldShop:F}) = UPPER('{FbClient.Escape(symbol)}');";
                var rows = db.Query(stock_query);
                return rows.Select(row => Convert.ToInt32(row["ID_MAG_PROD"])).Distinct();
            }
        }

        /// <summary>
        /// Matches the IdFieldShop column case-insensitively, across every account, including
        /// auctions in the bin.
        /// </summary>
        private IEnumerable<int> GetAuctionIdsByCode(string symbol)
        {
            var auction_query = $"SELECT ID FROM AUKCJE WHERE UPPER({context.IdFieldShop:F}) = UPPER('{FbClient.Escape(symbol)}'); ";
            var rows = db.Query(auction_query);
            return rows.Select(row => Convert.ToInt32(row["ID"]));
        }

        /// <summary>
        /// Loads each auction id with GetProduct. A failing id is recorded in Errors and the rest
        /// are still returned.
        /// </summary>
        public GetProductsCommandResult GetProducts(IEnumerable<long> product_ids, bool include_descriptions, bool include_images)
        {
            var result = new GetProductsCommandResult();

            foreach (var local_id in product_ids)
            {
                try
                {
                    var product = GetProduct(local_id, include_descriptions, include_images);
                    result.Products.Add(product);
                }
                catch (Exception ex)
                {
                    result.Errors.Add(new LineError() { id = local_id, error = ex.Message, inner_exception = ex });
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// An empty input is serialized as an empty document instead of being parsed. The resolver
        /// is null, so the parser does not fetch external DTDs or entities.
        /// </summary>
        private string XmlToJson(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (!string.IsNullOrEmpty(xml))
            {
                doc.LoadXml(xml);
            }

            return JsonConvert.SerializeXmlNode(doc);
        }

        /// <summary>
        /// An empty description becomes '&lt;S&gt;&lt;/S&gt;'. Otherwise the JSON must convert to a
        /// single-rooted XML document, as XmlToJson produces. Any conversion error is rethrown with
        /// a prefixed message, which fails that product.
        /// </summary>
        private string JsonToXml(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    return "<S></S>";
                }
                return JsonConvert.DeserializeXNode(json).ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception ex)
            {
                throw new Exception("Opis nie jest w formacie EasyUploadera: " + ex.Message, ex);            
            }

        }

        /// <summary>
        /// product_id is an AUKCJE id. Its description, group and linked stock product are joined,
        /// and only the first row is used when several stock products are linked.
        /// </summary>
        private Product GetProduct(long product_id, bool include_descriptions, bool include_images)
        {
            var query = $"SELECT A.ID, A.ID_GRUPA, A.NR_AUKCJI, A.KAT_ALL_TXT, A.TYTUL, A.KOD, A.EAN, A.LICZBA, A.CENA_KT, AO.NOWY_OPIS, AG.GRUPA, P.WAGA, P.STAWKA_VAT, P.PRODUKT AS NAZWA_PRODUKTU FROM AUKCJE A LEFT JOIN AUK_OPISY AO ON AO.ID_AUKCJI = A.ID LEFT JOIN AUK_GRUPY AG ON AG.ID = A.ID_GRUPA LEFT JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID LEFT JOIN PRODUKTY P ON P.ID = AP.ID_MAG_PROD" + $" WHERE A.ID = '{product_id}';";
            var rows = db.Query(query);
            var row = rows.FirstOrDefault();

            if (row == null)
            {
                throw new KeyNotFoundException($"Produkt #{product_id}");
            }

            var product = new Product();

            product.id = Convert.ToInt32(row["ID"]);
            product.name = row["TYTUL"].ToString();

            // In NAZWA_PRODUKTU mode, the stock product name replaces the title of the auction
            // unless it is empty.
            if (context.IdFieldName == Context.PoleNazwa.NAZWA_PRODUKTU)
            {
                // podmieniamy nazwę na tę z tabeli produkty.
                product.name = FbClient.Coalesce<string>(row["NAZWA_PRODUKTU"], "");
                if (string.IsNullOrEmpty(product.name))
                {
                    product.name = row["TYTUL"].ToString();
                }
            }

            // The symbol comes from the column named by IdFieldShop, and an empty symbol rejects
            // the product.
            product.symbol = row[context.IdFieldShop.ToString("F")].ToString();
            if (string.IsNullOrEmpty(product.symbol))
            {
                throw new System.ArgumentNullException("Pusty symbol aukcji");
            }
            product.Price = new Price();
            product.Price.price_gross = Convert.ToDecimal(row["CENA_KT"]);
            // The VAT rate comes from the linked stock product and defaults to 23 when there is
            // none.
            product.Price.vat_rate = FbClient.Coalesce<decimal>(row["STAWKA_VAT"], 23);
            product.Price.FromGrossToNet(2);
            product.category = FbClient.Coalesce<string>(row["GRUPA"], "");
            // A single category holds the group id. A null ID_GRUPA makes Convert.ToInt32 throw.
            product.categories = new List<int> { Convert.ToInt32(row["ID_GRUPA"]) };
            product.ean = FbClient.Coalesce<string>(row["EAN"], "");
            product.quantity = Convert.ToDecimal(row["LICZBA"]);

            var nr_aukcji = FbClient.Coalesce<string>(row["NR_AUKCJI"], "");
            // A listing URL is built only when the auction has an auction number.
            if (!string.IsNullOrEmpty(nr_aukcji))
            {
                product.url = "https://allegro.pl/show_item.php?item=" + nr_aukcji;
            }
            product.weight = FbClient.Coalesce<decimal>(row["WAGA"], 0);
            // A weight of zero, or no weight, is reported as null and not as 0.
            if (product.weight == 0)
            {
                product.weight = null;
            }
            if (include_descriptions)
            {
                product.description = XmlToJson(FbClient.Coalesce<string>(row["NOWY_OPIS"], ""));
            }
            if (include_images)
            {
                product.images = new List<byte[]>();
                var img_query = $"SELECT ZD_MIN, ZD_1, ZD_2, ZD_3, ZD_4, ZD_5, ZD_6, ZD_7, ZD_8, ZD_9, ZD_10, ZD_11, ZD_12, ZD_13, ZD_14, ZD_15, ZD_16, ZD_SCIEZKA_1, ZD_SCIEZKA_2, ZD_SCIEZKA_3, ZD_SCIEZKA_4, ZD_SCIEZKA_5, ZD_SCIEZKA_6, ZD_SCIEZKA_7, ZD_SCIEZKA_8, ZD_SCIEZKA_9, ZD_SCIEZKA_10, ZD_SCIEZKA_11, ZD_SCIEZKA_12, ZD_SCIEZKA_13, ZD_SCIEZKA_14, ZD_SCIEZKA_15, ZD_SCIEZKA_16 FROM AUK_ZDJECIA" + $" WHERE ID_AUKCJI = '{product_id}';";
                var img_rows = db.Query(img_query);
                var img_row = img_rows.FirstOrDefault();
                if (img_row != null)
                {
                    // Checks slots 1 to 16 in order, and the list skips empty slots, so its
                    // positions do not match slot numbers. The thumbnail in ZD_MIN is never
                    // returned.
                    for (int i = 0; i < 16; i++)
                    {
                        string field_name = $"ZD_{i + 1}";
                        string path_name = $"ZD_SCIEZKA_{i + 1}";

                        byte[] img = null;

                        if (string.IsNullOrEmpty(lokalizacja_zdjec))
                        {
                            // bajty
                            img = FbClient.Coalesce<byte[]>(img_row[field_name], null);
                            if (img != null && img.Length > 0)
                            {
                                product.images.Add(img);
                            }
                        }

                        // In folder mode the paths are read relative to the folder, starting from
                        // the second path slot. A read failure fails the whole product, and the
                        // message gives the zero-based slot index.
                        if (i > 0 && !string.IsNullOrEmpty(lokalizacja_zdjec))
                        {
                            var path = FbClient.Coalesce<string>(img_row[path_name], "");
                            if (!string.IsNullOrEmpty(path))
                            {
                                var fullpath = System.IO.Path.Combine(lokalizacja_zdjec, path);
                                try
                                {
                                    img = System.IO.File.ReadAllBytes(fullpath);
                                    product.images.Add(img);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception($"Błąd odczytu zdjęcia {i} z '{fullpath}': {ex.Message}", ex);
                                }
                            }
                        }
                    }
                }
            }
            return product;
        }

        /// <summary>
        /// Lists auctions that are not in the bin and belong to the configured accounts. Items with
        /// an empty symbol are left out. There is one item per joined row, so an auction linked to
        /// several stock products appears once for each.
        /// </summary>
        public GetProductsListCommandResult GetProductsList()
        {
            var result = new GetProductsListCommandResult();

            var accounts_ids = GetConfiguredAccountIds();

            var query = $@"SELECT A.ID, A.TYTUL, A.KOD, A.EAN, P.PRODUKT AS NAZWA_PRODUKTU FROM AUKCJE A LEFT JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID LEFT JOIN PRODUKTY P ON P.ID = AP.ID_MAG_PROD WHERE A.KOSZ != '1' AND A.ID_KONTO IN ({String.Join(", ", accounts_ids)});";

            var rows = db.Query(query);
            foreach (var row in rows)
            {
                var item = new ProductListItem();

                item.id = Convert.ToInt32(row["ID"]);
                item.name = row["TYTUL"].ToString();

                if (context.IdFieldName == Context.PoleNazwa.NAZWA_PRODUKTU)
                {
                    // podmieniamy nazwę na tę z tabeli produkty.
                    if (!string.IsNullOrEmpty(FbClient.Coalesce<string>(row["NAZWA_PRODUKTU"], "")))
                    {
                        item.name = FbClient.Coalesce<string>(row["NAZWA_PRODUKTU"], "");
                    }
                }

                item.symbol = row[context.IdFieldShop.ToString("F")].ToString();
                if (!string.IsNullOrEmpty(item.symbol))
                {
                    result.ProductListItem.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the status on each order and on its group members. The message starts as the name
        /// of the requested status, or null if the id is unknown, and is replaced by the error text
        /// on failure. The document number is written only when it is given and
        /// update_document_number is enabled.
        /// </summary>
        public CommandResults SetOrderStatus(List<OrderStatusFlag> orderStatusFlags)
        {
            var results = new CommandResults();
            var all_statuses = GetOrderStatuses().Statuses;

            foreach (var flag in orderStatusFlags)
            {
                var result = new CommandResult();
                result.id = flag.order_id;
                result.success = true;
                // Matched as text against the ids that GetOrderStatuses returns.
                result.message = all_statuses.Where(s => s.id == flag.status).FirstOrDefault()?.name;

                try
                {
                    // grupy
                    var ids = GetTransactionIds(new long[] { flag.order_id });

                    db.Execute("UPDATE TRANSAKCJE SET ID_SEKCJA = '" + FbClient.Escape(flag.status) + "' WHERE ID IN (" + string.Join(", ", ids) + ");");

                    if (!string.IsNullOrEmpty(flag.document_number) && context.update_document_number)
                    {
                        db.Execute("UPDATE TRANS_WPLATA SET NR_FVAT = '" + FbClient.Escape(flag.document_number) + "' WHERE ID_TRANS IN (" + string.Join(", ", ids) + ");");
                    }
                }
                catch (Exception ex)
                {
                    result.success = false;
                    result.message = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    results.Results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// For each order this inserts a tracking row holding today's date and notes1. It then
        /// writes notes1 as the document number for the order and its group. Calling it again for
        /// the same order inserts another tracking row, and the de-duplication in GetOrderList
        /// absorbs the extra joined rows.
        /// </summary>
        public CommandResults SetOrdersAsImported(List<OrderImportFlag> orderImportFlags)
        {
            var results = new CommandResults();

            foreach (var flag in orderImportFlags)
            {
                var result = new CommandResult();
                result.id = flag.order_id;
                result.success = true;

                try
                {
                    // ts is written as a date-only string, which overrides the column default.
                    db.Execute($"INSERT INTO ZZZ_SOLVONIX_PO (order_id, ts, DOKUMENT) VALUES ('{flag.order_id}', '{DateToStringSql(DateTime.Now)}', '{FbClient.Escape(flag.notes1)}');");

                    // grupy
                    var ids = GetTransactionIds(new long[] { flag.order_id });

                    db.Execute("UPDATE TRANS_WPLATA SET NR_FVAT = '" + FbClient.Escape(flag.notes1) + "' WHERE ID_TRANS IN (" + string.Join(", ", ids) + ");");
                }
                catch (Exception ex)
                {
                    result.success = false;
                    result.message = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    results.Results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the given ids plus the ids in GRUPA_IDS, only for a row that is not hidden,
        /// without repeats. Example: order 10 with '11, 12' gives 10, 11, 12. The list must use ',
        /// ' exactly, because '11,12' stays one token and Convert.ToInt64 throws. Empty input
        /// returns an empty array without querying.
        /// </summary>
        private IEnumerable<long> GetTransactionIds(IEnumerable<long> order_ids)
        {
            if (!order_ids.Any())
            {
                return new long[0];
            }

            var ids = new List<long>();

            ids.AddRange(order_ids);

            // grupy
            var group_ids = db.GetValue<string>("SELECT GRUPA_IDS FROM TRANSAKCJE WHERE GRUPA_UKRYJ = 0 AND ID IN (" + String.Join(", ", order_ids) + ")");
            if (!string.IsNullOrEmpty(group_ids))
            {
                ids.AddRange(group_ids.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Select(id => Convert.ToInt64(id.Trim())));
            }

            return ids.Distinct();
        }

        /// <summary>
        /// Formats the date part only as year-month-day, so the time of day is dropped.
        /// </summary>
        private static string DateToStringSql(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Builds the buyer (KL_DK columns), the delivery customer (KL_DDW columns or the pickup
        /// point) and the invoice customer (KL_DDF columns). A non-empty invoice customer becomes
        /// the payment customer and sets want_invoice. Otherwise the delivery customer is used when
        /// InvoiceFromCustomerShipping is on, and the buyer in all other cases. The shipping
        /// customer is the delivery customer unless it is empty.
        /// </summary>
        private void MapOrderCustomers(Dictionary<string, object> row, Order order, out bool want_invoice)
        {
            var buyer = new Customer();
            var firstname = "";
            var lastname = "";
            want_invoice = false;

            SplitNames(FbClient.Coalesce<string>(row["KL_DK_IMIENAZW"], ""), out firstname, out lastname);
            buyer.first_name = firstname;
            buyer.last_name = lastname;
            // The company name is preferred, and the full name is used when the company is blank.
            // The same rule applies to delivery and invoice.
            buyer.name = FbClient.Coalesce<string>(row["KL_DK_FIRMA"], "");
            if (string.IsNullOrWhiteSpace(buyer.name))
            {
                buyer.name = FbClient.Coalesce<string>(row["KL_DK_IMIENAZW"], "");
            }
            buyer.symbol = FbClient.Coalesce<string>(row["KL_LOGIN"], "");
            buyer.id = FbClient.Coalesce<string>(row["ID_KLIENT"], "");
            buyer.email = FbClient.Coalesce<string>(row["KL_DK_EMAIL"], "");
            buyer.phone = FbClient.Coalesce<string>(row["KL_DK_TELEFON_1"], "");

            buyer.postcode = FbClient.Coalesce<string>(row["KL_DK_KOD_POCZ"], "");
            buyer.city = FbClient.Coalesce<string>(row["KL_DK_MIASTO"], "");
            buyer.address = FbClient.Coalesce<string>(row["KL_DK_ULICA"], "");
            // The country falls back to PL only when the column has no value.
            buyer.country_iso_code = FbClient.Coalesce<string>(row["KL_DK_KRAJ"], "PL");
            buyer.vat_id = "";

            var delivery = new Customer();
            firstname = "";
            lastname = "";
            SplitNames(FbClient.Coalesce<string>(row["KL_DDW_IMIENAZW"], ""), out firstname, out lastname);
            delivery.first_name = firstname;
            delivery.last_name = lastname;
            delivery.name = FbClient.Coalesce<string>(row["KL_DDW_FIRMA"], "");
            if (string.IsNullOrWhiteSpace(delivery.name))
            {
                delivery.name = FbClient.Coalesce<string>(row["KL_DDW_IMIENAZW"], "");
            }
            delivery.symbol = FbClient.Coalesce<string>(row["KL_LOGIN"], "");
            delivery.id = FbClient.Coalesce<string>(row["ID_KLIENT"], "");
            // The delivery and invoice customers take the buyer's email, and the invoice customer
            // also takes the buyer's phone, because those sections have no own columns for them in
            // this query.
            delivery.email = FbClient.Coalesce<string>(row["KL_DK_EMAIL"], "");
            delivery.phone = FbClient.Coalesce<string>(row["KL_DDW_TELEFON"], "");

            delivery.postcode = FbClient.Coalesce<string>(row["KL_DDW_KOD_POCZ"], "");
            delivery.city = FbClient.Coalesce<string>(row["KL_DDW_MIASTO"], "");
            delivery.address = FbClient.Coalesce<string>(row["KL_DDW_ULICA"], "");
            delivery.country_iso_code = FbClient.Coalesce<string>(row["KL_DDW_KRAJ"], "PL");
            delivery.vat_id = "";
            // A pickup point replaces the name, postcode, city and street but keeps the
            // recipient's first and last name and phone.
            if (!string.IsNullOrEmpty(FbClient.Coalesce<string>(row["PKT_ODB_ID"], "")))
            {
                delivery.name = FbClient.Coalesce<string>(row["PKT_ODB_NAZWA"], "");
                delivery.postcode = FbClient.Coalesce<string>(row["PKT_ODB_KOD_POCZ"], "");
                delivery.city = FbClient.Coalesce<string>(row["PKT_ODB_MIASTO"], "");
                delivery.address = FbClient.Coalesce<string>(row["PKT_ODB_ULICA"], "");
            }

            var invoice = new Customer();
            firstname = "";
            lastname = "";
            SplitNames(FbClient.Coalesce<string>(row["KL_DDF_IMIENAZW"], ""), out firstname, out lastname);
            invoice.first_name = firstname;
            invoice.last_name = lastname;
            invoice.name = FbClient.Coalesce<string>(row["KL_DDF_FIRMA"], "");
            if (string.IsNullOrWhiteSpace(invoice.name))
            {
                invoice.name = FbClient.Coalesce<string>(row["KL_DDF_IMIENAZW"], "");
            }

            invoice.symbol = FbClient.Coalesce<string>(row["KL_LOGIN"], "");
            invoice.id = FbClient.Coalesce<string>(row["ID_KLIENT"], "");
            invoice.email = FbClient.Coalesce<string>(row["KL_DK_EMAIL"], "");
            invoice.phone = FbClient.Coalesce<string>(row["KL_DK_TELEFON_1"], "");

            invoice.postcode = FbClient.Coalesce<string>(row["KL_DDF_KOD_POCZ"], "");
            invoice.city = FbClient.Coalesce<string>(row["KL_DDF_MIASTO"], "");
            invoice.address = FbClient.Coalesce<string>(row["KL_DDF_ULICA"], "");
            invoice.country_iso_code = FbClient.Coalesce<string>(row["KL_DDF_KRAJ"], "PL");
            invoice.vat_id = FbClient.Coalesce<string>(row["KL_DDF_NIP"], "");


            // want invoice is forced, chyba że ustawimy inaczej w konfiguracji wtyczki
            order.CustomerPayment = buyer;
            order.CustomerShipping = buyer;

            if (!invoice.IsEmpty())
            {
                order.CustomerPayment = invoice;
                want_invoice = true;
            }
            if (context.InvoiceFromCustomerShipping)
            {
                // jeżeli mamy ustawione, żeby wysyłać dane faktury na dane z danych do wysyłki, to podmień na wartości z delivery
                if (!want_invoice)
                {
                    order.CustomerPayment = delivery;
                }
            }

            // dane dostawy
            if (!delivery.IsEmpty())
            {
                order.CustomerShipping = delivery;
            }

            // The payment VAT id is filtered against its country. Any separate numbers that
            // FilterVatId reports are stored in ExtendedProperties as vat_id_ followed by the
            // key's name.
            order.CustomerPayment.vat_id = Broker.VatIdFilter.FilterVatId(order.CustomerPayment.vat_id, order.CustomerPayment.country_iso_code, out var numbers);
            if (numbers != null && numbers.Any())
            {
                // zapisz rozsypane numery VAT ID
                if (order.ExtendedProperties == null)
                {
                    order.ExtendedProperties = new Dictionary<string, object>();
                }
                foreach (var number in numbers)
                {
                    order.ExtendedProperties[$"vat_id_{number.Key:F}"] = number.Value;
                }
            }
        }

        /// <summary>
        /// The first word becomes the first name and the remaining words, joined by single spaces,
        /// become the last name. Example: ' A  B C ' gives 'A' and 'B C'. An empty input leaves
        /// both empty.
        /// </summary>
        private void SplitNames(string fullname, out string firstname, out string lastname)
        {
            firstname = "";
            lastname = "";
            string[] words = fullname.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Count() > 0)
            {
                firstname = words[0];
            }
            if (words.Count() > 1)
            {
                lastname = String.Join(" ", words.Skip(1));
            }
        }

        /// <summary>
        /// Stored payment forms come first, followed by the fixed list. Empty values are dropped
        /// and exact-text duplicates are removed, each entry using the same text as id and name.
        /// </summary>
        public GetPaymentMethodsCommandResult GetPaymentMethods()
        {
            var result = new GetPaymentMethodsCommandResult();

            var predef = new string[] { "Przelew bankowy", "PayU", "Przelewy24", "Pobranie", "Odbiór osobisty", "Przekaz pocztowy", "Inna" };

            var rows = db.Query("SELECT DISTINCT FORMA_WPLATY FROM TRANS_WPLATA");
            result.Payments = rows.Select(row => FbClient.Coalesce<string>(row["FORMA_WPLATY"], "")).Concat(predef).Where(fp => !string.IsNullOrEmpty(fp)).Distinct().Select(fp => new IdNamePair(fp, fp)).ToList();

            return result;
        }

        /// <summary>
        /// In one transaction this creates the import-tracking table with an index on order_id if
        /// it is missing, then adds the DOKUMENT column if that is missing. The existence checks
        /// query the system tables and compare the returned value as the string '1'. It runs from
        /// the db getter before any command's SQL.
        /// </summary>
        private static void PrepareDatabase(FbClient db)
        {
            // check if the table exists
            // create table if missing
            db.BeginTransaction();

            try
            {
                var table_exists = db.GetValue<string>("SELECT 1 FROM rdb$relations WHERE rdb$relation_name = 'ZZZ_SOLVONIX_PO'");
                if (table_exists != "1")
                {
                    db.Execute("CREATE TABLE ZZZ_SOLVONIX_PO (order_id INTEGER NOT NULL, ts VARCHAR(50) DEFAULT CURRENT_TIMESTAMP)");
                    db.Execute("CREATE ASC INDEX ida_order_id ON ZZZ_SOLVONIX_PO COMPUTED BY (order_id);");
                }

                // nr dokumentu 
                var document_exists = db.GetValue<string>("SELECT 1 FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME = 'ZZZ_SOLVONIX_PO' AND RDB$FIELD_NAME = 'DOKUMENT'");

                if (document_exists != "1")
                {
                    db.Execute("ALTER TABLE ZZZ_SOLVONIX_PO ADD DOKUMENT VARCHAR(150) DEFAULT NULL;");
                }



                db.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rolls back partial DDL before rethrowing, so a failed setup does not leave a
                // table without its index.
                db.RollbackTransaction();

                throw ex;
            }
        }

        /// <summary>
        /// Decodes the image, scales it to 48 pixels wide with the height kept in proportion, and
        /// encodes it as PNG. Example: 800×600 gives a ratio of 0.06 and a 48×36 thumbnail. Any
        /// failure is rethrown with a prefixed message, which rolls back the caller's transaction.
        /// </summary>
        public byte[] CreateThumbnail(byte[] image)
        {
            try
            {
                using (var img = ImageHelper.ByteArrayToImage(image))
                using (var thumb = ImageHelper.Resize(img, 48, 48, ImageHelper.ResizeSizeMode.ProportionalByWidth))
                {
                    return ImageHelper.ImageToByteArray(thumb, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Nie udało się utworzyć miniatury zdjęcia: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Static helpers for converting images to and from bytes and for resizing them, used only
        /// by CreateThumbnail.
        /// </summary>
        private class ImageHelper
        {
            internal static System.Drawing.Image ByteArrayToImage(byte[] bytes)
            {
                // The stream is left open, as the image reads from it for as long as it lives.
                var ms = new System.IO.MemoryStream(bytes);
                return System.Drawing.Image.FromStream(ms);
            }

            /// <summary>
            /// Encodes the image into memory in the given format and returns a copy of the buffer.
            /// </summary>
            internal static byte[] ImageToByteArray(System.Drawing.Image img, System.Drawing.Imaging.ImageFormat imageFormat)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    img.Save(ms, imageFormat);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Picks which requested dimension Resize keeps. ExactSize uses both as given.
            /// </summary>
            internal enum ResizeSizeMode
            {
                ExactSize = 0,
                ProportionalByWidth = 1,
                ProportionalByHeight = 2
            }
            /// <summary>
            /// The proportional modes recompute the other side from the kept one and truncate
            /// toward zero. Example: 300×200 with ProportionalByHeight and h 48 gives a ratio of
            /// 0.24 and a width of 72. A zero source dimension makes the decimal division throw.
            /// </summary>
            internal static System.Drawing.Image Resize(System.Drawing.Image img, int w, int h, ResizeSizeMode resizeSizeMode)
            {
                Size size = img.Size;
                if (resizeSizeMode == ResizeSizeMode.ProportionalByHeight)
                {
                    decimal ratio = (decimal)h / size.Height;
                    w = (int)(size.Width * ratio);
                }
                if (resizeSizeMode == ResizeSizeMode.ProportionalByWidth)
                {
                    decimal ratio = (decimal)w / size.Width;
                    h = (int)(size.Height * ratio);
                }
                return new Bitmap(img, new Size(w, h));
            }
        }

        /// <summary>
        /// Checks the backing field so that disposing an unused client does not first open a
        /// connection and prepare the database.
        /// </summary>
        public void Dispose()
        {
            if (_db != null)
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// Returns every KONTA row as an id and login pair, including accounts that are not in the
        /// configuration.
        /// </summary>
        public IEnumerable<IdNamePair> GetAccounts()
        {
            var response = new List<IdNamePair>();
            var rows = db.Query("SELECT ID, LOGIN FROM KONTA");
            foreach (var row in rows)
            {
                response.Add(new IdNamePair(row["ID"].ToString(), row["LOGIN"].ToString()));
            }

            return response;
        }
    }
}
