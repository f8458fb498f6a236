/*
 * Runs EasyUploaderClient's order methods against the fixture built by OrdersDatabase. The tests
 * check the dictionaries read from the database, the filters of the order list, and how orders are
 * mapped into Order objects under different Context settings. They also check how status and
 * import changes are written back to the tables. Group order 101, whose members 102 and 103 are
 * hidden, runs through most tests to show group handling. Some tests change Context before the
 * client is built and read the tables directly once the client is disposed.
 */
namespace EasyUploader.Tests {
    using System.Collections.Generic;
    using System.Linq;
    using Broker.BrokerTypes;
    using EasyUploader.Client;
    using Xunit;

    public class OrderTests
    {
        /// <summary>
        /// Orders 100 (invoice data, delivery address, CZ market) and 101 (a group of 102 and 103
        /// with a pickup point) in section 1, 106 in section 3; 104 belongs to an unconfigured
        /// account and 105 is in the trash.
        /// </summary>
        private static TestDatabase OrdersDatabase()
        {
            var database = new TestDatabase();
            // Order 100's market is stored as lower-case 'cz' and still maps to CZK, so the lookup
            // matches the upper-case key. Order 101's 'PL' has no entry, and its currency comes
            // out null in the list.
            database.Context.CurrencyMapping["CZ"] = "CZK";
            // KOLOR 255|0|0 gives red in the list, while 300|0|0 gives no colour. Group 101 has a
            // total of 70, which its members' 20 and 30 plus 12.99 shipping do not reach; the fee
            // test depends on that gap.
            database.Execute(
                "INSERT INTO KONTA (ID, LOGIN) VALUES (1, 'sprzedawca')",
                "INSERT INTO KONTA (ID, LOGIN) VALUES (2, 'inne_konto')",
                "INSERT INTO TRANS_SEKCJE (ID, SEKCJA, SEK_LP) VALUES (1, 'Nowe', 1)",
                "INSERT INTO TRANS_SEKCJE (ID, SEKCJA, SEK_LP) VALUES (2, 'Wysłane', 3)",
                "INSERT INTO TRANS_SEKCJE (ID, SEKCJA, SEK_LP) VALUES (3, 'Opłacone', 2)",
                "INSERT INTO TRANS_KLIENCI (ID_KLIENT, KL_LOGIN, KL_DK_IMIENAZW, KL_DK_ULICA, KL_DK_MIASTO, KL_DK_KOD_POCZ, KL_DK_EMAIL) VALUES (10, 'kupiec1', 'Jan Kowalski', 'Długa 1', 'Kraków', '30-001', 'jan@example.com')",
                "INSERT INTO TRANS_KLIENCI (ID_KLIENT, KL_LOGIN, KL_DK_IMIENAZW, KL_DK_ULICA, KL_DK_MIASTO, KL_DK_KOD_POCZ) VALUES (11, 'kupiec2', 'Anna Maria Nowak', 'Krótka 2', 'Gdańsk', '80-001')",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, NR_AUKCJI, TYTUL_AUKCJI, KOD, DATA_ZAKUPU, ILOSC, KWOTA, STAWKA_VAT, MARKET_KRAJ, KOLOR) VALUES (100, 1, 10, 1, '555', 'Kubek', 'SYM-1', '2026-12-01 10:00:00', 3, 100.00, 23, 'cz', '255|0|0')",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, TYTUL_AUKCJI, DATA_ZAKUPU, ILOSC, KWOTA, MARKET_KRAJ, KOLOR, GRUPA_IDS) VALUES (101, 1, 11, 1, 'Grupa', '2026-12-02 11:00:00', 1, 70.00, 'PL', '300|0|0', '102, 103')",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, NR_AUKCJI, TYTUL_AUKCJI, KOD, DATA_ZAKUPU, ILOSC, KWOTA, STAWKA_VAT, GRUPA_UKRYJ) VALUES (102, 1, 11, 1, '556', 'Talerz', 'SYM-2', '2026-12-02 11:00:00', 2, 20.00, 23, 1)",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, NR_AUKCJI, TYTUL_AUKCJI, KOD, DATA_ZAKUPU, ILOSC, KWOTA, STAWKA_VAT, GRUPA_UKRYJ) VALUES (103, 1, 11, 1, '557', 'Miska', 'SYM-3', '2026-12-02 11:00:00', 1, 30.00, 8, 1)",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, DATA_ZAKUPU, KWOTA) VALUES (104, 2, 10, 1, '2026-12-03 11:00:00', 10.00)",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, DATA_ZAKUPU, KWOTA, KOSZ) VALUES (105, 1, 10, 1, '2026-12-03 12:00:00', 10.00, 1)",
                "INSERT INTO TRANSAKCJE (ID, ID_KONTO, ID_KLIENT, ID_SEKCJA, DATA_ZAKUPU, KWOTA) VALUES (106, 1, 10, 3, '2026-12-04 12:00:00', 10.00)",
                "INSERT INTO TRANS_WPLATA (ID_TRANS, FORMA_WPLATY, KL_DDF_FIRMA, KL_DDF_ULICA, KL_DDF_NIP, KL_DDF_KRAJ) VALUES (100, 'PayU', 'Firma Sp. z o.o.', 'Firmowa 3', 'NIP 123-456-32-18, REGON 123456785', 'PL')",
                "INSERT INTO TRANS_WPLATA (ID_TRANS, FORMA_WPLATY) VALUES (101, 'Przelew bankowy')",
                "INSERT INTO TRANS_WPLATA (ID_TRANS, FORMA_WPLATY) VALUES (102, '')",
                "INSERT INTO TRANS_WPLATA (ID_TRANS, FORMA_WPLATY) VALUES (103, 'Gotówka')",
                "INSERT INTO TRANS_WYSYLKA (ID_TRANS, FORMA_WYSYLKI, KOSZT_WYSYLKI, KOSZT_WYSYLKI_VAT, KL_DDW_IMIENAZW, KL_DDW_ULICA, KL_DDW_MIASTO) VALUES (100, 'Kurier', 15.00, 23, 'Piotr Kowalski', 'Inna 5', 'Warszawa')",
                "INSERT INTO TRANS_WYSYLKA (ID_TRANS, FORMA_WYSYLKI, KOSZT_WYSYLKI, KOSZT_WYSYLKI_VAT, KL_DDW_IMIENAZW, PKT_ODB_ID, PKT_ODB_NAZWA, PKT_ODB_ULICA, PKT_ODB_MIASTO) VALUES (101, 'Paczkomat', 12.99, 23, 'Anna Nowak', 'KRA01', 'Paczkomat KRA01', 'Rynek 1', 'Kraków')",
                "INSERT INTO TRANS_WYSYLKA (ID_TRANS, FORMA_WYSYLKI) VALUES (102, '  ')",
                "INSERT INTO TRANS_WYSYLKA (ID_TRANS, FORMA_WYSYLKI) VALUES (103, 'Kurier')",
                "INSERT INTO TRANS_WIADOM (ID_TRANS, UWAGI, INFO_OD_KUP) VALUES (100, 'Proszę szybko', 'Od kupującego')");
            return database;
        }

        [Fact]
        public void DictionariesComeFromTheDatabase()
        {
            using (var database = OrdersDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // Statuses follow SEK_LP rather than id, so the ids come out 1, 3, 2.
                Assert.Equal(new[] { "1 Nowe", "3 Opłacone", "2 Wysłane" }, client.GetOrderStatuses().Statuses.Select(s => $"{s.id} {s.name}"));
                Assert.Equal(new[] { "1 sprzedawca", "2 inne_konto" }, client.GetAccounts().Select(a => $"{a.id} {a.name}"));
                // Kurier appears for orders 100 and 103 but is listed once, and the blank '  ' of
                // order 102 is left out; OrderBy makes the check ignore the order the client
                // returns.
                Assert.Equal(new[] { "Kurier", "Paczkomat" }, client.GetShippingMethods().ShippingMethods.Select(m => m.id).OrderBy(m => m));

                var payments = client.GetPaymentMethods().Payments.Select(p => p.name).ToList();
                // The database's distinct payment names, without the empty one of order 102, come
                // first in any order; five fixed names follow in exactly this order.
                Assert.Equal(new[] { "Gotówka", "PayU", "Przelew bankowy" }, payments.Take(3).OrderBy(p => p));
                Assert.Equal(new[] { "Przelewy24", "Pobranie", "Odbiór osobisty", "Przekaz pocztowy", "Inna" }, payments.Skip(3));
            }
        }

        [Fact]
        public void GetOrderListShowsVisibleOrdersOfConfiguredAccounts()
        {
            using (var database = OrdersDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                var orders = client.GetOrderList(new List<int>(), new List<string> { "1", "3" }, 0).Orders;

                // Only 106, 101 and 100 remain, newest purchase first; the members 102 and 103 are
                // hidden by GRUPA_UKRYJ.
                Assert.Equal(new[] { 106, 101, 100 }, orders.Select(o => o.id));
                var order = orders.Last();
                // The customer name is the buyer's name followed by the login in brackets.
                Assert.Equal("Jan Kowalski (kupiec1)", order.customer_name);
                // The total is order 100's KWOTA alone; its 15 shipping is not added.
                Assert.Equal(100m, order.total);
                Assert.Equal("CZK", order.currency);
                Assert.Equal("Proszę szybko", order.notes);
                Assert.Equal("Nowe", order.Status.name);
                Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), order.color_marker_rgb);
                Assert.False(order.imported);
                Assert.Null(orders[1].currency);
                Assert.Null(orders[1].color_marker_rgb);

                // With 1 as the third argument only 106 remains, and with no sections no order
                // does.
                Assert.Equal(new[] { 106 }, client.GetOrderList(new List<int>(), new List<string> { "1", "3" }, 1).Orders.Select(o => o.id));
                Assert.Empty(client.GetOrderList(new List<int>(), new List<string>(), 0).Orders);

                database.Context.Accounts.Clear();
                // Accounts is cleared on the same Context the live client uses, and the next call
                // throws with this message.
                Assert.Contains("Proszę ustawić przynajmniej jedno konto", Assert.ThrowsAny<System.Exception>(() => client.GetOrderList(new List<int>(), new List<string> { "1" }, 0)).Message);
            }
        }

        [Fact]
        public void GetOrdersMapsCustomersPositionsAndShipment()
        {
            using (var database = OrdersDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // Id 999 does not exist and comes back as a LineError, while order 100 is still
                // mapped.
                var result = client.GetOrders(new List<long> { 100, 999 });

                Assert.Equal(999, Assert.Single(result.Errors).id);
                var order = Assert.Single(result.Orders);
                Assert.Equal("Proszę szybko", order.notes);
                Assert.Equal("PayU", order.payment_method);
                Assert.True(order.want_invoice);
                Assert.Equal("Firma Sp. z o.o.", order.CustomerPayment.name);
                // The invoice VAT text holds two numbers: the 10-digit one is kept as vat_id, and
                // the 9-digit one goes into ExtendedProperties as vat_id_REGON.
                Assert.Equal("1234563218", order.CustomerPayment.vat_id);
                Assert.Equal("123456785", order.ExtendedProperties["vat_id_REGON"]);
                Assert.Equal("555", order.ExtendedProperties["NR_AUKCJI"]);
                Assert.Equal("Piotr Kowalski", order.CustomerShipping.name);
                // The last word of the delivery name becomes last_name.
                Assert.Equal("Kowalski", order.CustomerShipping.last_name);

                Assert.Equal(2, order.Positions.Count);
                var product = order.Positions[0];
                Assert.Equal(OrderPosition.PositionType.Product, product.type);
                Assert.Equal("SYM-1", product.symbol);
                Assert.Equal(3m, product.quantity);
                // The unit price is KWOTA divided by quantity: 100 / 3 = 33.33. The net price is
                // 33.33 / 1.23 = 27.097, rounded to 27.10. The currency follows the CZ mapping.
                Assert.Equal(33.33m, product.Price.price_gross);
                Assert.Equal(27.10m, product.Price.price_net);
                Assert.Equal("CZK", product.Price.currency);
                var shipment = order.Positions[1];
                Assert.Equal(OrderPosition.PositionType.Shipment, shipment.type);
                Assert.Equal("Kurier", shipment.name);
                // The shipment line takes KOSZT_WYSYLKI, 15.
                Assert.Equal(15m, shipment.Price.price_gross);
            }
        }

        [Fact]
        public void GetOrdersOfGroupListsMembersPickupPointAndFee()
        {
            using (var database = OrdersDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                var order = Assert.Single(client.GetOrders(new List<long> { 101 }).Orders);

                // Order 101 has no company invoice data, so no invoice is asked for and the
                // payment customer is the buyer's own address.
                Assert.False(order.want_invoice);
                Assert.Equal("Krótka 2", order.CustomerPayment.address);
                // With a pickup point, the point's name and street replace the delivery address,
                // while last_name still comes from the last word of the delivery name.
                Assert.Equal("Paczkomat KRA01", order.CustomerShipping.name);
                Assert.Equal("Rynek 1", order.CustomerShipping.address);
                Assert.Equal("Nowak", order.CustomerShipping.last_name);
                // Members 102 and 103 become the product lines; the shipment and fee lines carry
                // no remote id.
                Assert.Equal(new long?[] { 102, 103, null, null }, order.Positions.Select(p => p.remote_id));
                // The unit prices are 20 / 2 = 10 and 30 / 1 = 30, shipping is 12.99, and a fee
                // covers the rest of the group total: 70 - (20 + 30 + 12.99) = 7.01.
                Assert.Equal(new[] { 10m, 30m, 12.99m, 7.01m }, order.Positions.Select(p => p.Price.price_gross));
                // The shipment line's notes join the pickup point's name, street and city with
                // commas.
                Assert.Equal("Paczkomat KRA01, Rynek 1, Kraków", order.Positions[2].notes);
                Assert.Equal(OrderPosition.PositionType.Fee, order.Positions[3].type);
            }
        }

        [Fact]
        public void GetOrdersFollowsNotesNameAndInvoiceSettings()
        {
            using (var database = OrdersDatabase())
            {
                database.Context.IdFieldNotes = Context.PoleUwagi.INFO_OD_KUP;
                database.Context.IdFieldName = Context.PoleNazwa.NAZWA_PRODUKTU;
                database.Context.InvoiceFromCustomerShipping = true;
                // Listing 555, which order 100 sold, is linked to one stock item. Group 101's
                // members have no such link, so 102 keeps its listing title.
                database.Execute(
                    "INSERT INTO AUKCJE (ID, NR_AUKCJI, TYTUL) VALUES (1, '555', 'Kubek')",
                    "INSERT INTO PRODUKTY (ID, PRODUKT) VALUES (1, 'Kubek porcelanowy')",
                    "INSERT INTO AUK_PROD (ID_AUKCJI, ID_MAG_PROD) VALUES (1, 1)");

                using (var client = new EasyUploaderClient(database.Context))
                {
                    var orders = client.GetOrders(new List<long> { 100, 101 }).Orders;

                    Assert.Equal("Od kupującego", orders[0].notes);
                    Assert.Equal("Kubek porcelanowy", orders[0].Positions[0].name);
                    // Order 100 keeps its invoice company even with InvoiceFromCustomerShipping
                    // set. Order 101 has no invoice data and takes the pickup-point shipping
                    // customer instead.
                    Assert.Equal("Firma Sp. z o.o.", orders[0].CustomerPayment.name);
                    Assert.Equal("Talerz", orders[1].Positions[0].name);
                    Assert.Equal("Paczkomat KRA01", orders[1].CustomerPayment.name);
                }
            }
        }

        [Fact]
        public void SetOrderStatusMovesTheWholeGroup()
        {
            using (var database = OrdersDatabase())
            {
                database.Context.update_document_number = true;
                using (var client = new EasyUploaderClient(database.Context))
                {
                    // Setting 101 to section 2 also moves its members 102 and 103, leaves 100
                    // where it was, and reports the new section's name as the message.
                    var results = client.SetOrderStatus(new List<OrderStatusFlag> { new OrderStatusFlag { order_id = 101, status = "2", document_number = "FV 7/2026" } }).Results;

                    Assert.True(results[0].success);
                    Assert.Equal("Wysłane", results[0].message);
                }

                var rows = database.Query("SELECT T.ID, T.ID_SEKCJA, W.NR_FVAT FROM TRANSAKCJE T LEFT JOIN TRANS_WPLATA W ON W.ID_TRANS = T.ID WHERE T.ID IN (100, 101, 102, 103) ORDER BY T.ID");
                Assert.Equal(new object[] { 1, 2, 2, 2 }, rows.Select(r => r["ID_SEKCJA"]));
                // With update_document_number on, the number goes into NR_FVAT of the group head
                // and both of its members, while 100 stays NULL.
                Assert.Equal(new object[] { System.DBNull.Value, "FV 7/2026", "FV 7/2026", "FV 7/2026" }, rows.Select(r => r["NR_FVAT"]));
            }
        }

        [Fact]
        public void SetOrderStatusKeepsInvoiceNumberUnlessConfigured()
        {
            using (var database = OrdersDatabase())
            {
                using (var client = new EasyUploaderClient(database.Context))
                {
                    client.SetOrderStatus(new List<OrderStatusFlag> { new OrderStatusFlag { order_id = 100, status = "3", document_number = "FV 8/2026" } });
                }

                // Without update_document_number the section still changes to 3, but NR_FVAT stays
                // NULL.
                var row = database.Query("SELECT T.ID_SEKCJA, W.NR_FVAT FROM TRANSAKCJE T LEFT JOIN TRANS_WPLATA W ON W.ID_TRANS = T.ID WHERE T.ID = 100")[0];
                Assert.Equal(3, row["ID_SEKCJA"]);
                Assert.Equal(System.DBNull.Value, row["NR_FVAT"]);
            }
        }

        [Fact]
        public void SetOrdersAsImportedMarksOrderWithDocument()
        {
            using (var database = OrdersDatabase())
            {
                using (var client = new EasyUploaderClient(database.Context))
                {
                    // Marking 101 as imported shows up in GetOrderList as imported, with the given
                    // document.
                    Assert.True(client.SetOrdersAsImported(new List<OrderImportFlag> { new OrderImportFlag { order_id = 101, notes1 = "FS 12/2026" } }).Results[0].success);

                    var order = client.GetOrderList(new List<int>(), new List<string> { "1" }, 0).Orders.Single(o => o.id == 101);
                    Assert.True(order.imported);
                    Assert.Equal("FS 12/2026", order.document);
                }

                // notes1 is also written to NR_FVAT of 101 and both of its members. The query has
                // no ORDER BY, so the check relies on all three values being equal.
                Assert.Equal(new object[] { "FS 12/2026", "FS 12/2026", "FS 12/2026" }, database.Query("SELECT NR_FVAT FROM TRANS_WPLATA WHERE ID_TRANS IN (101, 102, 103)").Select(r => r["NR_FVAT"]));
            }
        }
    }
}
