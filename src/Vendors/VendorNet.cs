using System;
using HarmonyLib;
using UnityEngine;

namespace PeonsPeasants.Vendors
{
    /// <summary>
    /// The store's four RPCs. A player names a shop and may put up a deal; the
    /// server is the one that says what is stocked, what it costs, and whether the
    /// deal stands. A payload that does not parse as the version asks for is
    /// dropped.
    /// </summary>
    internal static class VendorNet
    {
        /// <summary>
        /// These names must match on both ends. Renaming one leaves the other side's calls unheard.
        /// </summary>
        internal const string OpenRpc = "PeonsPeasants_ShopOpen";     // client -> server: name a shop
        internal const string ShelfRpc = "PeonsPeasants_ShopShelf";     // server -> client: the open shelf
        internal const string DealRpc = "PeonsPeasants_ShopDeal";      // client -> server: put this up
        internal const string AnswerRpc = "PeonsPeasants_ShopAnswer";   // server -> client: did it land, and the shelf now

        /// Why a deal was refused -- the server's words, which is all the page has.
        internal const string NoShop = "no_shop";       // no such shop
        internal const string NotSold = "not_sold";     // a tier the owner's town has not reached
        internal const string SoldOut = "sold_out";     // the shelf is empty of it
        internal const string PriceMoved = "price_moved";
        internal const string NotBought = "not_bought"; // this shop never asks for it
        internal const string PurseEmpty = "purse_empty";
        /// <summary>
        /// These strings travel as ShopAnswer.Reason, so both sides must agree on them word for
        /// word.
        /// </summary>
        internal const string BadDeal = "bad_deal";

        /// Why no shop opens at all: the vendors are switched off.
        internal const string Off = "off";

        private static ZRoutedRpc _registeredOn;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registration is per ZRoutedRpc instance. A new instance, as in a new session,
            // registers again; the same one never registers twice.
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            try
            {
                rpc.Register<ZPackage>(OpenRpc, VendorServer.RPC_Open);
                rpc.Register<ZPackage>(DealRpc, VendorServer.RPC_Deal);
                rpc.Register<ZPackage>(ShelfRpc, VendorClient.RPC_Shelf);
                rpc.Register<ZPackage>(AnswerRpc, VendorClient.RPC_Answer);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[vendors] the store's RPCs: register failed: {e.Message}"); }
        }
    }
}
