/*
 * Integration tests drive EasyUploaderClient against a real Firebird database built for each test
 * by TestDatabase, then check the tables with raw SQL or by reading rows back through the client.
 * Most tests first create the sample product through CreateProducts and then rely on the ids this
 * produces: listings 1 and 2 (one per configured account) and stock item 1. Helpers build PNG
 * bytes, the sample product, a two-account database and a failure assertion. Each test disposes
 * its client and its database, and disposing the database drops it.
 */
namespace EasyUploader.Tests {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Broker.BrokerTypes;
    using EasyUploader.Client;
    using Xunit;

    public class ProductTests
    {
        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG bytes, so that tests can check thumbnail
        /// scaling from known dimensions.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private static Product Kubek()
        {
            // The quantity is fractional (2.9) so tests can show it stored and read back as 2. The
            // gross price of 24.60 at 23% VAT reads back as net 20.00 (24.60 / 1.23).
            return new Product { local_id = 1, symbol = "KUB-1", name = "Kubek", ean = "5901234123457", quantity = 2.9m, weight = 0.5m, Price = new Price { price_gross = 24.60m, vat_rate = 23 } };
        }

        /// <summary>
        /// A database with two configured accounts.
        /// </summary>
        private static TestDatabase ProductsDatabase()
        {
            // TestDatabase already configures account 1. Adding account 2 makes CreateProducts
            // write one listing per account, which is why results report A 1 and A 2.
            var database = new TestDatabase();
            database.Context.Accounts.Add(new IdNamePair("2", "drugie"));
            return database;
        }

        private static void AssertFails(string message, CommandResult result)
        {
            Assert.False(result.success);
            // The message is matched by prefix, so the client may append details after the
            // expected text.
            Assert.StartsWith(message, result.message);
        }

        [Fact]
        public void GetCategoriesListsGroups()
        {
            using (var database = new TestDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                database.Execute("INSERT INTO AUK_GRUPY (ID, GRUPA) VALUES (5, 'Kuchnia')", "INSERT INTO AUK_GRUPY (ID, GRUPA) VALUES (6, 'Łazienka')");

                // The rows are sorted here so that the assertion does not depend on the order in
                // which the client returns groups.
                Assert.Equal(new[] { "5 Kuchnia", "6 Łazienka" }, client.GetCategories().Categories.Select(c => $"{c.id} {c.name}").OrderBy(c => c));
            }
        }

        [Fact]
        public void CreateProductsWritesStockItemAndListingPerAccount()
        {
            using (var database = ProductsDatabase())
            {
                var image = Png(800, 600);
                var product = Kubek();
                // The null in the middle checks that a missing image leaves an empty slot rather
                // than shifting later images forward.
                product.images = new List<byte[]> { image, null, Png(10, 10) };
                using (var client = new EasyUploaderClient(database.Context))
                {
                    var result = Assert.Single(client.CreateProducts(new List<Product> { product }, null).Results);
                    Assert.True(result.success, result.message);
                    // The message lists every written row: listings 1 and 2 for accounts 1 and 2,
                    // and stock item 1 shared by both.
                    Assert.Equal("A 1, A 2, P 1", result.message);
                }

                var listings = database.Query("SELECT A.ID_KONTO, A.TYTUL, A.KOD, A.EAN, A.CENA_KT, G.GRUPA, AP.ID_MAG_PROD FROM AUKCJE A JOIN AUK_GRUPY G ON G.ID = A.ID_GRUPA JOIN AUK_PROD AP ON AP.ID_AUKCJI = A.ID ORDER BY A.ID");
                Assert.Equal(new object[] { 1, 2 }, listings.Select(l => l["ID_KONTO"]));
                // Both listings are expected to carry identical data, link to stock item 1 and sit
                // in the Podstawowa group.
                Assert.All(listings, l => Assert.Equal("Kubek KUB-1 5901234123457 24.6 Podstawowa 1", $"{l["TYTUL"]} {l["KOD"]} {l["EAN"]} {l["CENA_KT"]} {l["GRUPA"]} {l["ID_MAG_PROD"]}"));
                var stock = Assert.Single(database.Query("SELECT P.PRODUKT, P.STAN, P.WAGA, P.STAWKA_VAT, M.KATALOG FROM PRODUKTY P JOIN MAGAZYN M ON M.ID = P.ID_KAT"));
                // STAN is 2 because the quantity 2.9 is truncated, not rounded.
                Assert.Equal("Kubek 2 0.5 23 Podstawowa", $"{stock["PRODUKT"]} {stock["STAN"]} {stock["WAGA"]} {stock["STAWKA_VAT"]} {stock["KATALOG"]}");
                // Each listing gets its own row in AUK_OBJ_XML and another in AUK_OPISY.
                Assert.Equal(2, database.Query("SELECT ID_AUKCJI FROM AUK_OBJ_XML").Count);
                Assert.Equal(2, database.Query("SELECT ID_AUKCJI FROM AUK_OPISY").Count);

                // Listing 2 is checked to show that images are written for every listing, not only
                // the first.
                var images = database.Query("SELECT ZD_MIN, ZD_1, ZD_2, ZD_3 FROM AUK_ZDJECIA WHERE ID_AUKCJI = 2")[0];
                Assert.Equal(image, images["ZD_1"]);
                Assert.Empty((byte[])images["ZD_2"]);
                using (var thumbnail = Image.FromStream(new MemoryStream((byte[])images["ZD_MIN"])))
                {
                    // The thumbnail comes from the first image and is scaled to width 48 with the
                    // aspect ratio kept. An 800x600 image gives a height of 600 * 48 / 800 = 36,
                    // whereas the 10x10 image would give 48x48.
                    Assert.Equal(new Size(48, 36), thumbnail.Size);
                }
            }
        }

        [Fact]
        public void CreateProductsRejectsInvalidAndDuplicateProductsWithoutWriting()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // Stock item 100 has no listing, which shows that a duplicate is found in PRODUKTY
                // alone.
                database.Execute("INSERT INTO PRODUKTY (ID, PRODUKT, KOD) VALUES (100, 'Stary', 'STARY-1')");
                // Creating the sample product first gives listings 1 and 2 and stock item 1 for
                // the duplicate checks. The row counts asserted below include these rows.
                client.CreateProducts(new List<Product> { Kubek() }, null);

                var results = client.CreateProducts(new List<Product>
                {
                    new Product { local_id = 2, symbol = " ", name = "Bez symbolu" },
                    new Product { local_id = 3, symbol = "X-1", name = "" },
                    new Product { local_id = 4, symbol = "X-1", name = new string('N', 101) },
                    new Product { local_id = 5, symbol = "X-1", name = "EAN", ean = new string('1', 21) },
                    new Product { local_id = 6, symbol = "kub-1", name = "Dubel" },
                    new Product { local_id = 7, symbol = "stary-1", name = "Dubel" }
                }, null).Results;

                // A symbol made only of whitespace counts as empty, and results keep the input
                // order.
                AssertFails("Symbol produktu nie może być pusty", results[0]);
                AssertFails("Nazwa produktu nie może być pusta", results[1]);
                // A 101-character name is rejected.
                AssertFails("Pole 'Nazwa' jest za długie", results[2]);
                AssertFails("Pole 'EAN' jest za długie", results[3]);
                // Duplicates are matched ignoring case, so kub-1 finds the KUB-1 listings and
                // stock item.
                AssertFails("Istnieją już aukcje (A 1, A 2) i produkty (P 1) o symbolu 'kub-1'", results[4]);
                AssertFails("Istnieją już produkty (P 100) o symbolu 'stary-1'", results[5]);
                // The counts still match the setup (two listings, plus stock items 100 and 1), so
                // no rejected product wrote anything.
                Assert.Equal(2, database.Query("SELECT ID FROM AUKCJE").Count);
                Assert.Equal(2, database.Query("SELECT ID FROM PRODUKTY").Count);
            }
        }

        [Fact]
        public void CreateProductsRollsBackProductWhenImagesLiveInFolder()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // Enabling folder storage makes the client refuse to save images. The expected
                // message shows that this refusal happens inside the database write.
                database.Execute("INSERT INTO USTAWIENIA (ZMIENNA, WARTOSC) VALUES ('ZDJECIA_DYSK_AKT', '1')", "INSERT INTO USTAWIENIA (ZMIENNA, WARTOSC) VALUES ('ZDJECIA_DYSK_FOLDER', '/tmp')");
                var product = Kubek();
                product.images = new List<byte[]> { Png(10, 10) };

                AssertFails("Błąd zapisu do bazy: Nie obsługujemy zapisu zdjęć do plików.", client.CreateProducts(new List<Product> { product }, null).Results[0]);
                // All three tables stay empty, so the listings, the stock item and the MAGAZYN row
                // are undone together.
                Assert.Empty(database.Query("SELECT ID FROM AUKCJE"));
                Assert.Empty(database.Query("SELECT ID FROM PRODUKTY"));
                Assert.Empty(database.Query("SELECT ID FROM MAGAZYN"));
            }
        }

        [Fact]
        public void GetProductsListShowsListingsWithSymbolOfConfiguredAccounts()
        {
            using (var database = new TestDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // With this name source, a listing linked to a stock item shows the stock item's
                // PRODUKT instead of its own TYTUL, as the Kubek porcelanowy row shows.
                database.Context.IdFieldName = Context.PoleNazwa.NAZWA_PRODUKTU;
                database.Execute(
                    "INSERT INTO AUKCJE (ID, ID_KONTO, TYTUL, KOD) VALUES (1, 1, 'Kubek', 'KUB-1')",
                    "INSERT INTO AUKCJE (ID, ID_KONTO, TYTUL, KOD) VALUES (2, 1, 'Talerz', 'TAL-1')",
                    "INSERT INTO AUKCJE (ID, ID_KONTO, TYTUL, KOD) VALUES (3, 1, 'Bez symbolu', '')",
                    "INSERT INTO AUKCJE (ID, ID_KONTO, TYTUL, KOD, KOSZ) VALUES (4, 1, 'W koszu', 'KOSZ-1', 1)",
                    "INSERT INTO AUKCJE (ID, ID_KONTO, TYTUL, KOD) VALUES (5, 2, 'Inne konto', 'INNE-1')",
                    "INSERT INTO PRODUKTY (ID, PRODUKT) VALUES (1, 'Kubek porcelanowy')",
                    "INSERT INTO AUK_PROD (ID_AUKCJI, ID_MAG_PROD) VALUES (1, 1)");

                // Listings 3 (empty KOD), 4 (KOSZ = 1) and 5 (account 2, which a plain
                // TestDatabase does not configure) are expected to be left out.
                Assert.Equal(new[] { "1 KUB-1 Kubek porcelanowy", "2 TAL-1 Talerz" }, client.GetProductsList().ProductListItem.Select(p => $"{p.id} {p.symbol} {p.name}").OrderBy(p => p));
            }
        }

        [Fact]
        public void GetProductsReadsListingWithStockItemDescriptionAndImages()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                var second = Png(20, 10);
                var product = Kubek();
                // The first slot is null, so the read should return only the second image.
                product.images = new List<byte[]> { null, second };
                client.CreateProducts(new List<Product> { product }, null);
                // Listing 7 has a price but no stock item, and listing 8 has an empty symbol.
                database.Execute(
                    "UPDATE AUKCJE SET NR_AUKCJI = '555', LICZBA = 4 WHERE ID = 1",
                    "UPDATE AUK_OPISY SET NOWY_OPIS = '<S><T>Opis</T></S>' WHERE ID_AUKCJI = 1",
                    "INSERT INTO AUKCJE (ID, TYTUL, KOD, CENA_KT, ID_GRUPA) VALUES (7, 'Bez produktu', 'BP-1', 12.30, 1)",
                    "INSERT INTO AUKCJE (ID, TYTUL, KOD) VALUES (8, 'Bez symbolu', '')");

                // Id 99 matches no listing.
                var result = client.GetProducts(new long[] { 1, 7, 8, 99 }, true, true);

                // Ids 8 and 99 come back as errors, while 1 and 7 are read in request order.
                Assert.Equal(new long[] { 8, 99 }, result.Errors.Select(e => e.id));
                var read = result.Products[0];
                // The quantity 4 comes from the listing's LICZBA set above, not from the stock
                // item's 2.
                Assert.Equal("KUB-1 Kubek 5901234123457 Podstawowa 4", $"{read.symbol} {read.name} {read.ean} {read.category} {read.quantity}");
                Assert.Equal(24.60m, read.Price.price_gross);
                Assert.Equal(20.00m, read.Price.price_net);
                Assert.Equal(0.5m, read.weight);
                // The URL ends with the auction number 555 set above.
                Assert.EndsWith("555", read.url);
                // The description stored as XML is read back as JSON, with each element becoming a
                // nested object.
                Assert.Equal("{\"S\":{\"T\":\"Opis\"}}", read.description);
                Assert.Equal(second, Assert.Single(read.images));

                var bare = result.Products[1];
                // With no stock item, the VAT rate is expected to be 23, so the net price is 12.30
                // / 1.23 = 10.00. Weight and URL stay null because the listing has no stock item
                // and no auction number.
                Assert.Equal(23m, bare.Price.vat_rate);
                Assert.Equal(10.00m, bare.Price.price_net);
                Assert.Null(bare.weight);
                Assert.Null(bare.url);
            }
        }

        [Fact]
        public void GetProductsReadsImagesFromFolder()
        {
            using (var database = new TestDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // A GUID-named folder keeps separate runs from sharing files.
                var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "1.png"), new byte[] { 1 });
                File.WriteAllBytes(Path.Combine(folder, "2.png"), new byte[] { 2 });
                // The fifth path names a file that does not exist.
                database.Execute(
                    $"INSERT INTO USTAWIENIA (ZMIENNA, WARTOSC) VALUES ('ZDJECIA_DYSK_AKT', '1')",
                    $"INSERT INTO USTAWIENIA (ZMIENNA, WARTOSC) VALUES ('ZDJECIA_DYSK_FOLDER', '{folder}')",
                    "INSERT INTO AUKCJE (ID, TYTUL, KOD, ID_GRUPA) VALUES (1, 'Kubek', 'KUB-1', 1)",
                    "INSERT INTO AUK_ZDJECIA (ID_AUKCJI, ZD_SCIEZKA_1, ZD_SCIEZKA_2, ZD_SCIEZKA_5) VALUES (1, '1.png', '2.png', 'brak.png')");

                var error = Assert.Single(client.GetProducts(new long[] { 1 }, false, true).Errors);
                // The missing fifth file is reported as image 4, and its failure turns the whole
                // listing into an error instead of a product.
                Assert.StartsWith("Błąd odczytu zdjęcia 4", error.error);

                database.Execute("UPDATE AUK_ZDJECIA SET ZD_SCIEZKA_5 = NULL");
                var images = client.GetProducts(new long[] { 1 }, false, true).Products[0].images;
                // Only the bytes of 2.png, from ZD_SCIEZKA_2, are expected among the images.
                Assert.Equal(new byte[] { 2 }, Assert.Single(images));
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UpdateProductsWritesFlaggedFieldsToMatchingListingsAndStock()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                client.CreateProducts(new List<Product> { Kubek() }, null);
                database.Execute("INSERT INTO AUK_GRUPY (ID, GRUPA) VALUES (5, 'Kuchnia')");
                var image = Png(10, 10);
                // The symbol kub-1 differs in case from KUB-1 yet should still match. The quantity
                // 7.8 is expected to be stored as 7, and the categories 0 and 5 are expected to
                // give the Kuchnia group.
                var update = new Product { local_id = 1, symbol = "kub-1", name = "Kubek duży", description = "{\"S\":{\"T\":\"Nowy\"}}", Price = new Price { price_gross = 30, vat_rate = 8 }, quantity = 7.8m, weight = 1.25m, ean = "123", categories = new List<int> { 0, 5 }, images = new List<byte[]> { image } };

                // All eight flags are raised, so every field is written. The second product's
                // symbol matches nothing.
                var results = client.UpdateProducts(new List<Product> { update, new Product { local_id = 2, symbol = "BRAK" } }, null, true, true, true, true, true, true, true, true).Results;

                Assert.Equal("A 1, A 2, P 1", results[0].message);
                AssertFails("Nie istnieje aukcja ani produkt o KOD = 'BRAK'", results[1]);
                // Listing 2 is read to show that the update reached every matching listing, not
                // only the first.
                var read = client.GetProducts(new long[] { 2 }, true, true).Products[0];
                Assert.Equal("Kubek duży 123 Kuchnia 7 1.25 30 8", $"{read.name} {read.ean} {read.category} {read.quantity} {read.weight} {read.Price.price_gross} {read.Price.vat_rate}");
                Assert.Equal(update.description, read.description);
                Assert.Equal(image, Assert.Single(read.images));
                // SYNCHRO is set to 1 on the stock item once a value changes.
                Assert.Equal(1, Convert.ToInt32(database.Query("SELECT SYNCHRO FROM PRODUKTY")[0]["SYNCHRO"]));
            }
        }

        [Fact]
        public void UpdateProductsLeavesUnflaggedAndUnchangedValues()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                client.CreateProducts(new List<Product> { Kubek() }, null);
                // The new name and price differ from the stored ones, while the quantity 2 equals
                // the stored value, which is 2.9 truncated.
                var update = new Product { local_id = 1, symbol = "KUB-1", name = "Inna nazwa", quantity = 2, Price = new Price { price_gross = 1, vat_rate = 5 } };

                // Only the fourth flag is raised.
                Assert.True(client.UpdateProducts(new List<Product> { update }, null, false, false, false, true, false, false, false, false).Results[0].success);

                var read = client.GetProducts(new long[] { 1 }, false, false).Products[0];
                Assert.Equal("Kubek 2 24.6 23", $"{read.name} {read.quantity} {read.Price.price_gross} {read.Price.vat_rate}");
                // Nothing changed, so SYNCHRO stays 0, unlike after the full update in the
                // previous test.
                Assert.Equal(0, Convert.ToInt32(database.Query("SELECT SYNCHRO FROM PRODUKTY")[0]["SYNCHRO"]));
            }
        }

        [Fact]
        public void UpdateProductsRollsBackFailedProductAlone()
        {
            using (var database = ProductsDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                var talerz = new Product { local_id = 2, symbol = "TAL-1", name = "Talerz" };
                // Kubek becomes listings 1 and 2, and Talerz becomes listings 3 and 4.
                client.CreateProducts(new List<Product> { Kubek(), talerz }, null);
                // The 21-character EAN makes this product fail even though its description is
                // valid.
                var bad = new Product { local_id = 1, symbol = "KUB-1", description = "{\"S\":\"Nowy\"}", ean = new string('1', 21) };
                talerz.description = "{\"S\":\"Talerz\"}";

                // Each product is handled on its own, so the first fails and the second still
                // succeeds.
                var results = client.UpdateProducts(new List<Product> { bad, talerz }, null, false, true, false, false, false, false, false, true).Results;

                AssertFails("Pole 'EAN' jest za długie", results[0]);
                Assert.True(results[1].success);
                // Listing 1 keeps its empty description, read back as {}, so nothing from the
                // failed product is left behind.
                Assert.Equal("{}", client.GetProducts(new long[] { 1 }, true, false).Products[0].description);
                Assert.Equal(talerz.description, client.GetProducts(new long[] { 3 }, true, false).Products[0].description);
            }
        }

        [Fact]
        public void AssignProductSymbolCopiesSymbolThroughAuctionNumber()
        {
            using (var database = new TestDatabase())
            {
                // Transactions 1 and 2 share auction number 555 with listing 1, which links to
                // stock item 1. Transaction 3 has a different number.
                database.Execute(
                    "INSERT INTO TRANSAKCJE (ID, NR_AUKCJI, KOD, EAN) VALUES (1, '555', 'STARY', 'E0')",
                    "INSERT INTO TRANSAKCJE (ID, NR_AUKCJI, KOD, EAN) VALUES (2, '555', 'STARY', 'E0')",
                    "INSERT INTO TRANSAKCJE (ID, NR_AUKCJI, KOD, EAN) VALUES (3, '556', 'INNY', 'E0')",
                    "INSERT INTO AUKCJE (ID, NR_AUKCJI, KOD, EAN) VALUES (1, '555', 'STARY', 'E0')",
                    "INSERT INTO PRODUKTY (ID, KOD) VALUES (1, 'STARY')",
                    "INSERT INTO AUK_PROD (ID_AUKCJI, ID_MAG_PROD) VALUES (1, 1)");

                using (var client = new EasyUploaderClient(database.Context))
                {
                    // Setting the symbol for position 1 should reach transaction 2, listing 1 and
                    // stock item 1 through auction number 555.
                    var results = client.AssignProductSymbol(new[] { new ProductSymbolAssignment { PositionID = 1, Symbol = "NOWY" }, new ProductSymbolAssignment { PositionID = 3, Symbol = "" } }).Results;
                    Assert.True(results[0].success);
                    AssertFails("Pusty symbol pozycji", results[1]);
                }
                // With the shop id field switched to EAN, a new client writes the symbol into EAN
                // columns instead of KOD.
                database.Context.IdFieldShop = Context.PoleKod.EAN;
                using (var client = new EasyUploaderClient(database.Context))
                {
                    client.AssignProductSymbol(new[] { new ProductSymbolAssignment { PositionID = 2, Symbol = "E1" } });
                }

                // Transaction 3 keeps INNY E0 because its auction number differs.
                Assert.Equal(new[] { "NOWY E1", "NOWY E1", "INNY E0" }, database.Query("SELECT KOD, EAN FROM TRANSAKCJE ORDER BY ID").Select(r => $"{r["KOD"]} {r["EAN"]}"));
                Assert.Equal("NOWY E1", database.Query("SELECT KOD, EAN FROM AUKCJE").Select(r => $"{r["KOD"]} {r["EAN"]}").Single());
                // The stock item keeps NOWY, because the EAN-mode call did not change its KOD.
                Assert.Equal("NOWY", database.Query("SELECT KOD FROM PRODUKTY")[0]["KOD"]);
            }
        }

        [Fact]
        public void CreateThumbnailScalesToWidth48()
        {
            using (var database = new TestDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // A 1000x333 image scales to width 48 and height 333 * 48 / 1000 = 15.98, which is
                // truncated to 15.
                var thumbnail = client.CreateThumbnail(Png(1000, 333));

                // The output must begin with the PNG signature bytes.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, thumbnail.Take(4));
                using (var image = Image.FromStream(new MemoryStream(thumbnail)))
                {
                    Assert.Equal(new Size(48, 15), image.Size);
                }
                // Bytes that are not an image make the method throw with this message prefix.
                Assert.StartsWith("Nie udało się utworzyć miniatury zdjęcia", Assert.ThrowsAny<Exception>(() => client.CreateThumbnail(new byte[] { 1, 2, 3 })).Message);
            }
        }
    }
}
