using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PeonsPeasants.Vendors;
using Xunit;

namespace PeonsPeasants.Tests
{
    // J9 (the vendors' store), J10 (backpacks), J2's effect on the shops; the server's rules, the wire, the bag check, the restock.
    public class VendorTests
    {
        // The element on the screen whose text is `text` (in the right half when `right`), as "X Y" of its middle.
        private static string At(string screen, string text, bool right = false, string kind = null)
        {
            foreach (Match m in Regex.Matches(screen, @"^(\w+(?:\(disabled\))?) (\d+) (\d+) (\d+) (\d+) (.*)$", RegexOptions.Multiline))
            {
                float x = float.Parse(m.Groups[2].Value), y = float.Parse(m.Groups[3].Value);
                if (m.Groups[6].Value.TrimEnd('\r') == text && (x >= 640) == right && (kind == null || m.Groups[1].Value == kind))
                    return FormattableString.Invariant($"{x + float.Parse(m.Groups[4].Value) / 2} {y + float.Parse(m.Groups[5].Value) / 2}");
            }
            throw new Xunit.Sdk.XunitException(text + " is not on the screen:\n" + screen);
        }

        // The texts of a ware's row: name, stock, price.
        private static string Row(string screen, string ware)
        {
            string y = At(screen, ware).Split(' ')[1];
            return string.Join(" ", Regex.Matches(screen, @"^Label (\d+) (\d+) \d+ 30 (.*)$", RegexOptions.Multiline)
                .Where(m => int.Parse(m.Groups[1].Value) < 640 && int.Parse(m.Groups[2].Value) + 15 == (int)float.Parse(y))
                .Select(m => m.Groups[3].Value.TrimEnd('\r')));
        }

        private static string Open(TestWorld w, params string[] before)
        {
            w.Do(before);
            w.Do("use", "wait 0.5");
            return w.Do("screen");
        }

        [Fact]
        public void J9_StoreOpensTradesByClicksAndKeepsItsShelfWithTheWorld()
        {
            var w = new TestWorld().Start();
            try
            {
                string s = Open(w, "goto 30 30", "pp_here Blacksmith name=Ulf", "give Coins 200", "give Tin 8", "goto 31 31");
                Assert.Contains("Your coins 200", s);
                Assert.Contains("Its purse today 1000", s);
                Assert.Equal("Copper 20 12c", Row(s, "Copper"));
                Assert.Equal("Bronze axe 1 120c", Row(s, "Bronze axe"));
                Assert.DoesNotContain("Iron", s); // a Swamp good, and this town is of the Black Forest
                // A click stages 1 Copper, typed into its count box: 10. E while typing is the box's, not the game's use.
                w.Do("click " + At(s, "Copper"));
                w.Do("click " + At(w.Do("screen"), "1", kind: "TextField"), "type 0", "use", "wait 0.4", "key return");
                // Ctrl-click stages all 8 Tin, a right-click takes one back.
                w.Do("click " + At(s, "Tin", true) + " ctrl", "click " + At(s, "Tin", true) + " right");
                s = w.Do("screen");
                Assert.Contains("you pay 85c", s); // 10 x 12 - 7 x 5
                w.Do("click " + At(s, "Confirm deal"), "wait 0.3");
                string inv = w.Do("inventory");
                Assert.Contains("Coins x115", inv);
                Assert.Contains("Copper x10", inv);
                Assert.Contains("Tin x1", inv);
                s = w.Do("screen");
                Assert.Contains("A fair trade. Come again.", s);
                Assert.Contains("Its purse today 965", s);
                Assert.Equal("Copper 10 12c", Row(s, "Copper"));
                // A buy past your coins: refused in the store's words, and its button does nothing.
                w.Do("click " + At(s, "Bronze axe"));
                s = w.Do("screen");
                Assert.Contains("You have not the coin for that.", s);
                w.Do("click " + At(s, "Confirm deal"), "wait 0.3");
                Assert.Contains("Coins x115", w.Do("inventory"));
                // Use is the game's no more while the store is up: the next use closes it, Escape too.
                Assert.Contains("the store closes: use", w.Do("use"));
                Assert.Contains("(nothing on the screen)", w.Do("wait 0.2", "screen"));
                w.Do("use", "wait 0.5");
                Assert.Contains("the store closes: escape", w.Do("key escape"));
                Assert.Contains("(nothing on the screen)", w.Do("screen"));
                w.Host.Quit();
                Assert.True(File.Exists(Path.Combine(w.Root, "worlds", w.Name + ".peonspeasants-shops.json")));

                using var again = new TestWorld(root: w.Root, name: w.Name).Start();
                s = Open(again, "wait 1");
                Assert.Contains("Its purse today 965", s);
                Assert.Equal("Copper 10 12c", Row(s, "Copper"));
            }
            finally { w.Dispose(); }
        }

        [Fact]
        public void J10_GoodsAndCoinsInACarriedBackpackTrade()
        {
            // The lookup runs once a process; another test may have run it before Backpacks was loaded.
            typeof(PackReach).GetField("s_tried", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            using var w = new TestWorld().Start("backpacks");
            string s = Open(w, "goto 30 30", "pp_here Blacksmith name=Ulf", "backpack_give Coins 40", "backpack_give Copper 5", "give Coins 5", "goto 31 31");
            Assert.Contains("Your coins 45", s);
            w.Do("click " + At(s, "Tin") + " shift", "click " + At(s, "Copper", true) + " shift");
            string said = w.Do("click " + At(w.Do("screen"), "Confirm deal"), "wait 0.3");
            Assert.Contains("yes, 1 bought, 1 sold, coins -20", said);
            Assert.Contains("backpack saved: Coins x25", said); // the pack's 5 coins went first, then 15 of the backpack's
            Assert.Contains("backpack 1: Coins x25", w.Do("backpack_list"));
            string inv = w.Do("inventory");
            Assert.Contains("Tin x5", inv);
            Assert.DoesNotContain("Coins", inv);
        }

        [Fact]
        public void J2_TurningVendorsOffInTheCfgClosesAnOpenShop()
        {
            using var w = new TestWorld().Start();
            string s = Open(w, "goto 30 30", "pp_here Blacksmith name=Ulf", "give Coins 50", "goto 31 31");
            w.Do("click " + At(s, "Copper"));
            File.WriteAllText(w.Cfg, File.ReadAllText(w.Cfg).Replace("Town Vendors = true", "Town Vendors = false"));
            // PeonsSync reads an edit half a second of wall-clock time after it.
            for (int i = 0; i < 100 && PeonsConfig.Vendors.Value; i++) { Thread.Sleep(100); w.Do("wait 0.1"); }
            w.Do("click " + At(w.Do("screen"), "Confirm deal"), "wait 0.3");
            Assert.Contains("The shops are closed.", w.Do("screen"));
            Assert.Contains("Coins x50", w.Do("inventory"));
            Assert.Contains("[sync] the cfg changed on disk and was read again", w.Log.ToString());
        }

        // ---- the server's rules, driven through the store's RPCs

        private static ShopAnswer Deal(TestWorld w, string npc, (string, int, int)[] buy, (string, int, int)[] sell = null)
        {
            var d = new ShopDeal { NpcId = npc };
            foreach (var (p, n, u) in buy) d.Buy.Add(new DealLine { Prefab = p, Count = n, Unit = u });
            foreach (var (p, n, u) in sell ?? new (string, int, int)[0]) d.Sell.Add(new DealLine { Prefab = p, Count = n, Unit = u });
            int nonce = VendorClient.SendDeal(d, null);
            w.Do("wait 0.15"); // asks closer than a tenth of a second are dropped
            Assert.Equal(nonce, VendorClient.LastAnswer.Nonce);
            return VendorClient.LastAnswer;
        }

        private static ShopShelf Shelf(TestWorld w, string npc)
        {
            VendorClient.AskShelf(npc);
            w.Do("wait 0.15");
            return VendorClient.LastShelf;
        }

        private static int Stock(ShopShelf s, string prefab) => s.Lines.First(l => l.Prefab == prefab).Stock;

        [Fact]
        public void ServerRefusesBadDealsWhole()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            const string smith = "ashby.smith";
            var none = new (string, int, int)[0];
            Assert.Equal(VendorNet.BadDeal, Deal(w, smith, none).Reason);
            Assert.Equal(VendorNet.BadDeal, Deal(w, smith, new[] { ("Copper", 0, 12) }).Reason);
            Assert.Equal(VendorNet.BadDeal, Deal(w, smith, new[] { ("Wood", 1, 1) }).Reason); // not on its shelf
            Assert.Equal(VendorNet.NotSold, Deal(w, smith, new[] { ("Iron", 1, 45) }).Reason); // Swamp, past the town's tier
            // Two lines of 2 against a stock of 3; the good Copper line before them is not settled either.
            ShopAnswer a = Deal(w, smith, new[] { ("Copper", 2, 12), ("Hammer", 2, 15), ("Hammer", 2, 15) });
            Assert.Equal(VendorNet.SoldOut, a.Reason);
            Assert.Equal(20, Stock(a.Shelf, "Copper"));
            Assert.Equal(VendorNet.NotBought, Deal(w, smith, none, new[] { ("Wood", 1, 1) }).Reason);
            Assert.Equal(VendorNet.PriceMoved, Deal(w, smith, none, new[] { ("Copper", 1, 7) }).Reason);
            Assert.Equal(VendorNet.PurseEmpty, Deal(w, smith, none, new[] { ("Bronze", 67, 15) }).Reason); // 1005 > 1000
            Assert.Equal(VendorNet.NoShop, Deal(w, "ashby.crier", new[] { ("Copper", 1, 12) }).Reason);
            // The price scale moves prices under a shelf already shown.
            PeonsConfig.VendorPriceScale.Value = 1.5f;
            Assert.Equal(VendorNet.PriceMoved, Deal(w, smith, new[] { ("Copper", 1, 12) }).Reason);
            Assert.Equal(18, Shelf(w, smith).Lines.First(l => l.Prefab == "Copper").Price);
            PeonsConfig.VendorPriceScale.Value = 1f;
            // A town of the Swamp sells what a Black Forest one may not: brimholt's tanner has its troll hide.
            Assert.Equal(40, Shelf(w, "brimholt.tanner").Lines.First(l => l.Prefab == "TrollHide").Price);
        }

        [Fact]
        public void ShelfDealAndAnswerTravelWithinTheirBounds()
        {
            static ZPackage Wire(ZPackage p) => new ZPackage(p.GetArray());
            var shelf = new ShopShelf { NpcId = "a.b", Title = "Ulf", Tier = "Swamp", Purse = 7, RestockInSeconds = 12.5 };
            shelf.Lines.Add(new ShelfLine { Prefab = "Tin", Price = 10, Stock = 3, Pays = 5 });
            ShopShelf back = ShopShelf.Read(Wire(shelf.Pack()));
            Assert.Equal(("a.b", "Ulf", "Swamp", 7, 12.5), (back.NpcId, back.Title, back.Tier, back.Purse, back.RestockInSeconds));
            Assert.Equal(("Tin", 10, 3, 5), (back.Lines[0].Prefab, back.Lines[0].Price, back.Lines[0].Stock, back.Lines[0].Pays));

            var deal = new ShopDeal { NpcId = "a.b", Nonce = 9 };
            for (int i = 0; i < ShopDeal.MaxLines; i++) deal.Buy.Add(new DealLine { Prefab = "Tin", Count = 9999, Unit = 300000 });
            deal.Sell.Add(new DealLine { Prefab = "Copper", Count = 2, Unit = 6 });
            Assert.Equal(16L * 9999 * 300000, deal.BuyTotal); // past int.MaxValue
            ShopDeal d = ShopDeal.Read(Wire(deal.Pack()));
            Assert.Equal((9, 16, "Copper", 2, 6), (d.Nonce, d.Buy.Count, d.Sell[0].Prefab, d.Sell[0].Count, d.Sell[0].Unit));
            deal.Buy.Add(new DealLine { Prefab = "Tin", Count = 1, Unit = 1 });
            Assert.Null(ShopDeal.Read(Wire(deal.Pack()))); // 17 lines
            var neg = new ZPackage(); neg.Write(1); neg.Write("a.b"); neg.Write(1); neg.Write(-1);
            Assert.Null(ShopDeal.Read(Wire(neg)));
            var v2 = new ZPackage(); v2.Write(2);
            Assert.Null(ShopDeal.Read(Wire(v2)));
            Assert.Null(ShopShelf.Read(Wire(v2)));

            var ans = new ShopAnswer { Nonce = 3, Reason = VendorNet.SoldOut, CoinsDelta = -4, Shelf = shelf, Sell = d.Sell };
            ShopAnswer got = ShopAnswer.Read(Wire(ans.Pack()));
            Assert.Equal((3, "sold_out", -4, "Copper", 7), (got.Nonce, got.Reason, got.CoinsDelta, got.Sell[0].Prefab, got.Shelf.Purse));
            Assert.Null(ShopAnswer.Read(Wire(new ShopAnswer { Buy = deal.Buy }.Pack())));
            // A nested shelf of another format leaves the answer, without its shelf.
            var odd = new ZPackage(); odd.Write(1); odd.Write(5); odd.Write(""); odd.Write(0); odd.Write(0); odd.Write(0); odd.Write(true); odd.Write(v2);
            got = ShopAnswer.Read(Wire(odd));
            Assert.True(got.Ok && got.Nonce == 5 && got.Shelf == null);
        }

        [Fact]
        public void CanApplyWeighsTheBagAsItStands()
        {
            using var w = new TestWorld().Start();
            var inv = new Inventory("test", null, 2, 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 5);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Copper"), 2);
            var none = new List<DealLine>();
            List<DealLine> L(string p, int n) => new List<DealLine> { new DealLine { Prefab = p, Count = n, Unit = 1 } };
            Assert.Equal("no_bag", VendorClient.CanApply(null, none, none, 0));
            Assert.Equal("missing_goods", VendorClient.CanApply(inv, none, L("Copper", 3), 0));
            Assert.Equal("short_of_coins", VendorClient.CanApply(inv, none, none, -6));
            Assert.Null(VendorClient.CanApply(inv, none, L("Copper", 2), -5));
            Assert.Equal("unknown_item", VendorClient.CanApply(inv, L("Nothing", 1), none, 0));
            Assert.Null(VendorClient.CanApply(inv, L("Copper", 28), none, 994)); // both into partial stacks
            Assert.Equal("bag_full", VendorClient.CanApply(inv, L("Copper", 29), none, 0));
            Assert.Equal("bag_full", VendorClient.CanApply(inv, none, none, 995));
            // The slot the sold Copper would free is not counted.
            Assert.Equal("bag_full", VendorClient.CanApply(inv, L("Tin", 1), L("Copper", 2), 0));
            inv.RemoveItem(inv.GetAllItems()[1]);
            Assert.Null(VendorClient.CanApply(inv, L("Tin", 30), none, 0));
            Assert.Equal("bag_full", VendorClient.CanApply(inv, L("Tin", 31), none, 0));
        }

        [Fact]
        public void ShelvesRestockEachGameDayAndWhenTheClockGoesBack()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            EnvMan.instance.m_dayLengthSec = 1030; // the world starts 2040 s in: day 1, and day 2 from 2060 s
            ShopShelf s = Shelf(w, "ashby.smith");
            Assert.InRange(s.RestockInSeconds, 15, 20);
            ShopAnswer a = Deal(w, "ashby.smith", new[] { ("Copper", 5, 12) }, new[] { ("Tin", 2, 5) });
            Assert.Equal((15, 990), (Stock(a.Shelf, "Copper"), a.Shelf.Purse));
            w.Do("wait 5");
            Assert.Equal(15, Stock(Shelf(w, "ashby.smith"), "Copper"));
            w.Do("wait 15");
            s = Shelf(w, "ashby.smith");
            Assert.Equal((20, 1000), (Stock(s, "Copper"), s.Purse));
            Assert.InRange(s.RestockInSeconds, 1000, 1030);
            Deal(w, "ashby.smith", new[] { ("Copper", 5, 12) });
            EnvMan.instance.m_dayLengthSec = 60; // none worth the name: 1800 s days, so today is day 1 again
            Assert.Equal(20, Stock(Shelf(w, "ashby.smith"), "Copper"));
        }
    }
}
