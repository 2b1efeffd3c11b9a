/*
 * Checks the escort products the mod adds to the game's product manager. These form an Escorts
 * section with one Date product per recruited tier, with a price and a listed flag the player can
 * change. Most tests build a save with ModHost.StreetListed, maybe edit its BrothelSaveData, load
 * it, then read the host's products, contracts and price output. The game's own Products.txt must
 * never hold them, so their prices and listings come back through the mod's save.
 */
using System;
using System.IO;
using bigpimpin.Brothel;
using bigpimpin.NPC;
using bigpimpin.Products;
using ScheduleOne.Product;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class ProductTests
    {
        private readonly ModHost _host;

        public ProductTests(ModHost host) { _host = host; }

        // A player's save after the intro with the given tiers recruited and Street listed and stocked, loaded in a new game.
        private string LoadSave(string[] tiers, Action<BrothelSaveData> edit = null) => _host.LoadSave(ModHost.StreetListed(tiers), edit, "wait 1");

        /// <summary>
        /// Reads the game's product file in the session save folder, used to prove escorts never
        /// reach it.
        /// </summary>
        private string GameProductSave() => File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Products.txt"));

        [Fact]
        public void StreetDateShowsInTheEscortsSectionWithItsPriceAndListingKeptOverSaveAndLoad()
        {
            _host.NewGame();
            string before = _host.Run("wait 3", "products");
            Assert.Contains("section Escorts: none", before);
            Assert.DoesNotContain("bp_escort", before);

            _host.WriteSave(ModHost.StreetListed("Street"));
            string recruited = _host.Run("load", "wait 1", "products");
            Assert.Contains("section Escorts\n  Street Date (bp_escort_street) $350 listed on icon set", recruited);
            Assert.Contains("OG Kush (ogkush)", recruited);
            foreach (string hidden in new[] { "bp_escort_madam", "bp_escort_exec", "bp_escort_pres" })
                Assert.DoesNotContain(hidden, recruited);

            // OG Kush reports $500 while the escort keeps $5000, so the game's cap bites only on
            // its own products.
            string priced = _host.Run("price ogkush 5000", "price bp_escort_street 5000", "list bp_escort_street off");
            Assert.Contains("price ogkush $500", priced);
            Assert.Contains("price bp_escort_street $5000", priced);
            Assert.Contains("listed bp_escort_street off", priced);

            _host.Run("wait 3", "save");
            // Escorts are absent from the game's file, yet the reload still shows $5000 listed
            // off, so that state is carried by the mod's save.
            Assert.DoesNotContain("bp_escort", GameProductSave());
            Assert.Contains("discovered ogkush", GameProductSave());
            string reloaded = _host.Run("load", "wait 1", "products");
            Assert.Contains("Street Date (bp_escort_street) $5000 listed off icon set", reloaded);
        }

        [Fact]
        public void ListingToggleDecidesWhetherStreetDatesAreOffered()
        {
            // The edit saves Street as not listed. No Street Date contract appears in five waits,
            // but one does within 365 waits once the listing is back on.
            LoadSave(new[] { "Street" }, d => d.ListedProducts["bp_escort_street"] = false);
            Assert.DoesNotContain("Street Date", _host.Run("wait 5", "contracts"));
            string listed = _host.Run("list bp_escort_street on", "wait 365", "contracts");
            Assert.Contains("Street Date", listed);
        }

        [Fact]
        public void EscortsStayHiddenUntilTheirTierUnlocksAndAnUnlistedTierStaysUnlisted()
        {
            _host.NewGame();
            // The intro purchase and the game's product loader register the products before any tier is open.
            EscortProductRegistry.RegisterAll();
            foreach (var def in EscortProductRegistry.All.Values)
            {
                // Registering the definitions alone neither discovers nor lists them.
                Assert.DoesNotContain(def, ProductManager.DiscoveredProducts);
                Assert.DoesNotContain(def, ProductManager.ListedProducts);
            }

            // Forty points with only Street recruited discovers Street but not Madam.
            LoadSave(new[] { "Street" }, d => d.PimpPoints = 40);
            Assert.True(ModHost.Discovered("bp_escort_street"));
            Assert.False(ModHost.Discovered("bp_escort_madam"));
            _host.Run("list bp_escort_street off");

            // Unlocking Madam discovers and lists her at the default $500, and Street's "off"
            // listing is left alone.
            EscortDealerUnlocks.UnlockAndSave(EscortTier.Madam);
            string shown = _host.Run("wait 1", "products");
            Assert.Contains("Madam Date (bp_escort_madam) $500 listed on icon set", shown);
            Assert.Contains("Street Date (bp_escort_street) $350 listed off", shown);
            Assert.DoesNotContain("bp_escort_exec", shown);
            Assert.DoesNotContain("bp_escort_pres", shown);
        }

        [Fact]
        public void GameProductSaveLeavesEscortsOutAndKeepsThemInPlayAfterwards()
        {
            LoadSave(new[] { "Street" });
            _host.Run("save");
            string saved = GameProductSave();
            Assert.DoesNotContain("bp_escort", saved);
            Assert.Contains("price ogkush", saved);

            Assert.True(ModHost.Discovered("bp_escort_street"));
            Assert.Contains(EscortProductRegistry.Get(EscortTier.Street), ProductManager.ListedProducts);
            Assert.False(ModHost.Discovered("bp_escort_madam"));
            Assert.False(ModHost.Discovered("bp_escort_pres"));
        }

        [Fact]
        public void EscortPriceFieldIsUncappedAndShowsTheWholePrice()
        {
            LoadSave(new[] { "Street" });
            _host.Run("price bp_escort_street 12345", "price ogkush 38");
            var panel = ScheduleOne.DevUtilities.PlayerSingleton<ScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>.Instance.DetailPanel;
            // A game product keeps a three-character limit on the price label.
            Assert.Equal(3, panel.ValueLabel.characterLimit);

            panel.SetActiveProduct(EscortProductRegistry.Get(EscortTier.Street));
            // Choosing the escort drops the limit to 0, which on a Unity input field means no
            // limit, so all five digits show.
            Assert.Equal(0, panel.ValueLabel.characterLimit);
            Assert.Equal("12345", panel.ValueLabel.text);
            // The typed price is what the mod will write to its own save.
            Assert.Equal(12345, EscortProductRegistry.GetPricesForSave()["bp_escort_street"]);
        }
    }
}
