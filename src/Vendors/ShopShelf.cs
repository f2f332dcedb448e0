using System;
using System.Collections.Generic;

namespace PeonsPeasants.Vendors
{
    /// One line of the shelf: which item, what it costs, how many are left, and
    /// `pays`, what the shop gives for one at the buy-back rate.
    internal sealed class ShelfLine
    {
        public string Prefab = "";
        public int Price;
        public int Stock;
        public int Pays;
    }

    /// <summary>
    /// The client's copy of the open shelf: what stands there, what it costs,
    /// how much is left, what the purse holds, and how long until the restock.
    /// </summary>
    internal sealed class ShopShelf
    {
        public string NpcId = "";
        public string Title = "";
        public string Tier = "";
        public List<ShelfLine> Lines = new List<ShelfLine>();
        public int Purse;
        public double RestockInSeconds;

        /// <summary>
        /// Field order here is the wire format: Read must take the fields back in exactly this
        /// order and type. The leading 1 is the format number.
        /// </summary>
        internal ZPackage Pack()
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            p.Write(NpcId);
            p.Write(Title);
            p.Write(Tier);
            p.Write(Purse);
            p.Write(RestockInSeconds);
            p.Write(Lines.Count);
            foreach (ShelfLine l in Lines)
            {
                p.Write(l.Prefab);
                p.Write(l.Price);
                p.Write(l.Stock);
                p.Write(l.Pays);
            }
            return p;
        }

        internal static ShopShelf Read(ZPackage p)
        {
            // Any other format number gives null, and the caller drops the payload.
            if (p.ReadInt() != 1) return null;
            ShopShelf s = new ShopShelf();
            s.NpcId = p.ReadString();
            s.Title = p.ReadString();
            s.Tier = p.ReadString();
            s.Purse = p.ReadInt();
            s.RestockInSeconds = p.ReadDouble();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
                s.Lines.Add(new ShelfLine { Prefab = p.ReadString(), Price = p.ReadInt(), Stock = p.ReadInt(), Pays = p.ReadInt() });
            return s;
        }
    }

    /// One line of a deal: some of one item at a per-unit price, in either
    /// direction.
    internal sealed class DealLine
    {
        public string Prefab = "";
        public int Count;
        public int Unit;
    }

    /// <summary>
    /// One trade: what the player buys and what they sell, both sides of it. The
    /// price in every line is the price that was on the shelf when it was put
    /// there; a line whose price no longer stands is refused rather than quietly
    /// re-priced.
    /// </summary>
    internal sealed class ShopDeal
    {
        /// At most this many lines per side; more and the payload is refused.
        public const int MaxLines = 16;

        public string NpcId = "";
        public int Nonce;
        public List<DealLine> Buy = new List<DealLine>();
        public List<DealLine> Sell = new List<DealLine>();

        internal long BuyTotal
        {
            get
            {
                long t = 0;
                // Summed in long because one line can pass int.MaxValue, e.g. 9999 × 300000 =
                // 2,999,700,000.
                foreach (DealLine l in Buy) t += (long)l.Count * l.Unit;
                return t;
            }
        }

        internal long SellTotal
        {
            get
            {
                long t = 0;
                foreach (DealLine l in Sell) t += (long)l.Count * l.Unit;
                return t;
            }
        }

        internal ZPackage Pack()
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            p.Write(NpcId);
            p.Write(Nonce);
            WriteLines(p, Buy);
            WriteLines(p, Sell);
            return p;
        }

        internal static ShopDeal Read(ZPackage p)
        {
            if (p.ReadInt() != 1) return null;
            ShopDeal d = new ShopDeal();
            d.NpcId = p.ReadString();
            d.Nonce = p.ReadInt();
            // One side out of bounds refuses the whole deal, so a half-read deal never reaches the
            // settler.
            if (!ReadLines(p, d.Buy) || !ReadLines(p, d.Sell)) return null;
            return d;
        }

        internal static void WriteLines(ZPackage p, List<DealLine> lines)
        {
            p.Write(lines.Count);
            foreach (DealLine l in lines)
            {
                p.Write(l.Prefab);
                p.Write(l.Count);
                p.Write(l.Unit);
            }
        }

        internal static bool ReadLines(ZPackage p, List<DealLine> into)
        {
            int n = p.ReadInt();
            // The count is checked before the loop. No payload can add more than MaxLines lines,
            // and a negative count refuses the payload.
            if (n < 0 || n > MaxLines) return false;
            for (int i = 0; i < n; i++)
                into.Add(new DealLine { Prefab = p.ReadString(), Count = p.ReadInt(), Unit = p.ReadInt() });
            return true;
        }
    }

    /// <summary>
    /// The answer to a deal: whether the goods changed hands and, when there is
    /// one, the shelf as it stands now.
    /// </summary>
    internal sealed class ShopAnswer
    {
        public int Nonce;
        public string Reason = ""; // empty = the goods changed hands
        public int CoinsDelta;     // whole coins, signed: what the player's purse moved by
        public ShopShelf Shelf;
        public List<DealLine> Buy = new List<DealLine>(); // the deal's lines,
        public List<DealLine> Sell = new List<DealLine>(); // echoed back

        internal bool Ok { get { return Reason.Length == 0; } }

        internal ZPackage Pack()
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            p.Write(Nonce);
            p.Write(Reason);
            p.Write(CoinsDelta);
            ShopDeal.WriteLines(p, Buy);
            ShopDeal.WriteLines(p, Sell);
            // The shelf travels as a nested package behind a flag, so an answer without one still
            // parses.
            p.Write(Shelf != null);
            if (Shelf != null) p.Write(Shelf.Pack());
            return p;
        }

        internal static ShopAnswer Read(ZPackage p)
        {
            if (p.ReadInt() != 1) return null;
            ShopAnswer a = new ShopAnswer();
            a.Nonce = p.ReadInt();
            a.Reason = p.ReadString();
            a.CoinsDelta = p.ReadInt();
            if (!ShopDeal.ReadLines(p, a.Buy) || !ShopDeal.ReadLines(p, a.Sell)) return null;
            // Shelf can still be null here if the nested package carries another format number.
            if (p.ReadBool()) a.Shelf = ShopShelf.Read(p.ReadPackage());
            return a;
        }
    }
}
