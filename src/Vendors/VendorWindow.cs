/*
 * Runs the trade window for one vendor NPC, drawn with Unity's immediate-mode GUI. Open records
 * the NPC and asks for its shelf; OnShelf and OnAnswer take the replies. Tick runs each frame to
 * close the window on keys, distance or other screens and to recount what the player carries, and
 * Draw lays out the wares, the goods the vendor buys, the two trays and the deal buttons. Row
 * clicks and count boxes stage lines into s_get and s_give, capped by stock and by the last count,
 * and Clamp trims them whenever a new shelf arrives. Confirm runs Check, sends the deal and stores
 * its nonce; only an answer carrying that nonce swaps items and clears the trays, while a Harmony
 * postfix makes the game's store screen read as visible while this window is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PeonsPeasants.SharedUI;

namespace PeonsPeasants.Vendors
{
    // The vendor's trade window: its wares on the left, your goods it buys on the right, the two
    // trays below. Shift stages five, Ctrl twenty, a right-click takes one back; the row opens no menu.
    internal static class VendorWindow
    {
        /// <summary>
        /// Frame on which Close last ran, read by GatePatch. Starting at -10 means frame 0 already
        /// gives 0 - (-10) = 10, more than 1, so the game's store screen does not read as visible
        /// before any window has closed.
        /// </summary>
        private static int s_closedFrame = -10;
        /// <summary>
        /// Tick closes the window once the player is farther than this from the position recorded
        /// at Open.
        /// </summary>
        private const float CloseDistance = 5f;

        // two wells - what you take and what you give - each shows four rows and scrolls past that.
        private const int TrayRows = 4;
        // 26, not the list's 30: a tray well shows four rows.
        private const float TrayRowHeight = 26f;

        /// <summary>
        /// Gate for every entry point: Tick, Draw, OnShelf and OnAnswer do nothing while this is
        /// false.
        /// </summary>
        private static bool s_open;
        /// <summary>
        /// Id of the NPC this window trades with. OnShelf ignores shelves for any other id, and the
        /// deal sent by Confirm carries it.
        /// </summary>
        private static string s_npcId = "";
        private static string s_title = "";
        private static Vector3 s_at;
        /// <summary>
        /// Last shelf received, null until the first one arrives. While it is null, Draw shows only
        /// a placeholder and neither the trays nor the buttons are drawn.
        /// </summary>
        private static ShopShelf s_shelf;
        /// <summary>
        /// Staged purchases, one line per prefab because StageBuy adds to an existing line; Count
        /// is kept between 1 and the line's stock.
        /// </summary>
        private static readonly List<TrayLine> s_get = new List<TrayLine>();
        /// <summary>
        /// Staged sales, one line per prefab, capped by what the last count found you carry.
        /// </summary>
        private static readonly List<TrayLine> s_give = new List<TrayLine>();
        private static int s_coins;
        /// <summary>
        /// Counts from the last Recount, kept only for shelf lines that pay and only where at least
        /// one is carried; Has reads 0 for anything absent.
        /// </summary>
        private static readonly Dictionary<string, int> s_have = new Dictionary<string, int>(StringComparer.Ordinal);
        private static int s_awaiting; // nonce of the deal now being weighed; 0 = free
        private static string s_message = "";
        /// <summary>
        /// Counts errors caught in Tick and Draw. It is never reset, so only the first three are
        /// logged, while every error still closes the window.
        /// </summary>
        private static int s_throws;

        internal static bool IsOpen { get { return s_open; } }
        internal static string Message { get { return s_message; } }

        private static float s_countAge = 1e9f; // re-count what you carry a few times a second
        /// <summary>
        /// Time of Open; Tick ignores the Use button for the first 0.3 s after it.
        /// </summary>
        private static float s_openedAt;
        /// <summary>
        /// Time the current deal was sent; once 5 s pass without an answer, Tick frees s_awaiting.
        /// </summary>
        private static float s_awaitSince;
        /// <summary>
        /// Window rect, recomputed by Layout on each Draw.
        /// </summary>
        private static Rect s_rect;
        private static Rect s_focusedBox; // the count box the pointer is typing into, for the click-away
        /// <summary>
        /// Scroll positions of the four lists, reset to zero by Open.
        /// </summary>
        private static Vector2 s_scrollWares;
        private static Vector2 s_scrollBuys;
        private static Vector2 s_scrollGet;
        private static Vector2 s_scrollGive;

        /// <summary>
        /// Resets all per-window state before asking for the shelf, so nothing from a previous
        /// vendor's trays, count boxes or scrolling survives. Setting s_countAge to 1 makes the
        /// next Tick recount at once, since 1 ≥ 0.25, and the message reads "..." until OnShelf
        /// replaces it.
        /// </summary>
        internal static void Open(NpcRef npc)
        {
            if (npc == null) return;
            // One screen is one question at a time: never stacked on the game's own screens.
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || Console.IsVisible()) return;

            s_npcId = npc.Id;
            s_title = npc.DisplayName;
            s_at = npc.Position;
            s_shelf = null;
            s_get.Clear();
            s_give.Clear();
            s_awaiting = 0;
            s_message = "...";
            s_editName = s_editText = ""; // a count box belongs to the screen it was typed on
            s_fieldFocused = false;
            s_scrollGive = s_scrollGet = s_scrollBuys = s_scrollWares = Vector2.zero;
            s_openedAt = Time.time;
            s_countAge = 1f;
            s_open = true;
            // The shelf comes back later through OnShelf; until then s_shelf stays null.
            VendorClient.AskShelf(npc.Id);
            if (PeonsConfig.VendorDiagnostics.Value)
                Plugin.Log.LogInfo($"[vendors] the store of {npc} opens");
        }

        /// <summary>
        /// Closing only drops s_open and keyboard focus; the trays, shelf and message stay until
        /// the next Open clears them. Recording s_closedFrame lets GatePatch keep the store screen
        /// reported as visible for one more frame.
        /// </summary>
        internal static void Close(string why)
        {
            if (!s_open) return;
            s_open = false;
            s_closedFrame = Time.frameCount;
            s_fieldFocused = false;
            // Releases keyboard control so a count box left focused does not keep taking keys
            // after the window is gone.
            GUIUtility.keyboardControl = 0;
            if (PeonsConfig.VendorDiagnostics.Value)
                Plugin.Log.LogInfo("[vendors] the store closes: " + why);
        }

        /// <summary>
        /// Takes a shelf for the open NPC; a shelf for another NPC, or one arriving after Close, is
        /// dropped. The greeting replaces "..." only on the first shelf, so a later refresh keeps
        /// the current message, and Clamp trims the trays to the new stock and prices.
        /// </summary>
        internal static void OnShelf(ShopShelf s)
        {
            if (!s_open || s.NpcId != s_npcId) return;
            bool first = s_shelf == null;
            s_shelf = s;
            // An empty title keeps the NPC's display name set by Open.
            if (!string.IsNullOrEmpty(s.Title)) s_title = s.Title;
            Clamp();
            if (first) s_message = Words("open");
        }

        /// <summary>
        /// Answers are matched by nonce. 0 marks an answer tied to no deal, and any other value
        /// must equal s_awaiting or the answer is ignored. That also drops a late answer after Tick
        /// has stopped waiting and put s_awaiting back to 0.
        /// </summary>
        internal static void OnAnswer(ShopAnswer a)
        {
            if (!s_open) return;
            if (a.Nonce == 0)
            {
                // an answer to no deal of ours: show its reason unless it carries a shelf
                if (a.Shelf == null) s_message = Words(a.Reason);
                return;
            }
            if (a.Nonce != s_awaiting) return;
            s_awaiting = 0;
            // Only a shelf for this NPC replaces the current one.
            if (a.Shelf != null && a.Shelf.NpcId == s_npcId) s_shelf = a.Shelf;
            // A refusal keeps the trays for another try, trimmed by Clamp against whatever shelf
            // the answer brought.
            if (!a.Ok)
            {
                s_message = Words(a.Reason);
                Clamp();
                return;
            }
            // the server has let the deal go; now swap the same items on this side and clear the tray
            Player p = Player.m_localPlayer;
            // VendorClient.Apply does the item swap locally. When it returns false, or there is no
            // local player, the message says the pack changed; both trays are cleared either way.
            bool done = p != null && VendorClient.Apply(p.GetInventory(), a);
            s_get.Clear();
            s_give.Clear();
            s_message = done ? Words("done") : Words("bag_changed");
            s_countAge = 1f; // recount at once
        }

        /// <summary>
        /// Called once per frame with the frame's delta, and the checks run in order. Escape always
        /// closes. Use, Inventory and Map close only while no count box holds focus (s_fieldFocused
        /// comes from the last Draw), so keys typed into a box are not taken as those buttons.
        /// After that, another game screen, a missing or dead player and the distance each close
        /// the window, and any exception closes it too.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (!s_open) return;
            try
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Close("escape"); return; }
                // Use/Inventory/Map close and drop their presses only while no count is being typed.
                if (!s_fieldFocused)
                {
                    // The 0.3 s guard keeps a Use press made just after opening from closing the
                    // window. Each closing press is reset before Close is called.
                    if (Time.time - s_openedAt > 0.3f && ZInput.GetButtonDown("Use")) { ZInput.ResetButtonStatus("Use"); Close("use"); return; }
                    if (ZInput.GetButtonDown("Inventory")) { ZInput.ResetButtonStatus("Inventory"); Close("inventory"); return; }
                    if (ZInput.GetButtonDown("Map")) { ZInput.ResetButtonStatus("Map"); Close("map"); return; }
                }
                if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()) { Close("another screen opened"); return; }
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) { Close("player gone"); return; }
                if (Vector3.Distance(p.transform.position, s_at) > CloseDistance) { Close("too far"); return; }
                // After 5 s without a matching answer the deal is given up: the buttons enable
                // again, and a later answer with the old nonce no longer matches.
                if (s_awaiting != 0 && Time.time - s_awaitSince > 5f) { s_awaiting = 0; s_message = Words("no_answer"); }
                s_countAge += dt;
                // Recounts four times a second: dt accumulates until s_countAge reaches 0.25, then
                // the count runs and the age restarts from 0.
                if (s_countAge >= 0.25f) { s_countAge = 0f; Recount(p.GetInventory()); }
            }
            catch (Exception e)
            {
                if (s_throws++ < 3) Plugin.Log.LogError($"[vendors] the store's tick: {e}");
                Close("error");
            }
        }

        /// <summary>
        /// Refreshes s_coins and s_have from the inventory. Coins are counted even before a shelf
        /// exists. Goods are counted only for lines with Pays above 0, since only those feed the
        /// buys list, the sell caps and the give side's all button.
        /// </summary>
        private static void Recount(Inventory inv)
        {
            s_have.Clear();
            s_coins = VendorClient.Count(inv, VendorClient.CoinsPrefab);
            if (s_shelf == null || inv == null) return;
            foreach (ShelfLine l in s_shelf.Lines)
            {
                if (l.Pays <= 0) continue;
                int n = VendorClient.Count(inv, l.Prefab);
                if (n > 0) s_have[l.Prefab] = n;
            }
        }

        // what you carry of a good, from the last count
        private static int Has(string prefab)
        {
            int n;
            return s_have.TryGetValue(prefab, out n) ? n : 0;
        }

        /// <summary>
        /// Linear search of the shelf by prefab using ordinal string equality. It returns the first
        /// match, or null when there is no shelf or no such line, and every price, stock and cap
        /// lookup goes through it.
        /// </summary>
        private static ShelfLine Line(string prefab)
        {
            if (s_shelf == null) return null;
            for (int i = 0; i < s_shelf.Lines.Count; i++)
                if (s_shelf.Lines[i].Prefab == prefab) return s_shelf.Lines[i];
            return null;
        }

        // Bring the trays level with the shelf: a restock that ran low scales the order down;
        // one that left off, a sale sold off by another, or what the line stopped paying drops it.
        private static void Clamp()
        {
            // Get lines are capped in place before the removal test, so a line of 10 whose stock
            // is now 4 stays at 4, while stock 0 or price 0 removes it. Give lines are not capped
            // here; their cap against what you carry applies when staging and editing.
            s_get.RemoveAll(delegate(TrayLine t)
            {
                ShelfLine l = Line(t.Prefab);
                if (l == null || l.Price <= 0 || l.Stock <= 0) return true;
                t.Count = Math.Min(t.Count, l.Stock);
                return t.Count < 1;
            });
            s_give.RemoveAll(delegate(TrayLine t)
            {
                ShelfLine l = Line(t.Prefab);
                return l == null || l.Pays <= 0;
            });
        }

        /// <summary>
        /// Whether one of this window's count boxes holds the keyboard. It is recomputed at the end
        /// of each Draw and read by Tick and by the click-away test at the start of the next Draw.
        /// </summary>
        private static bool s_fieldFocused;

        // ================================================================= DRAWING

        private static GUIStyle s_small, s_smallFrom;
        /// <summary>
        /// Cached restyled buttons and the theme style each one was built from, compared by
        /// reference in SmallButton and ConfirmButton.
        /// </summary>
        private static GUIStyle s_confirm, s_confirmFrom;

        // sizes scaled by the theme, one helper per part of the window
        internal static float ScaleHead(float v) { return GiltFrameTheme.S(v); }
        /// <summary>
        /// Each of these forwards to the same GiltFrameTheme.S; they differ only by name.
        /// </summary>
        internal static float ScaleWares(float v) { return GiltFrameTheme.S(v); }
        internal static float ScaleBuys(float v) { return GiltFrameTheme.S(v); }
        internal static float ScaleTray(float v) { return GiltFrameTheme.S(v); }
        internal static float ScaleWell(float v) { return GiltFrameTheme.S(v); }
        internal static float ScaleLine(float v) { return GiltFrameTheme.S(v); }
        internal static float ScaleButtons(float v) { return GiltFrameTheme.S(v); }

        /// <summary>
        /// Called from the GUI pass: builds the theme, sizes the window, then draws the header,
        /// lists, trays, buttons and footer. Focus handling brackets the drawing. The click-away
        /// test uses s_focusedBox from the previous pass before any control can take the click,
        /// while the focus check and Enter handling run after this pass has drawn the boxes.
        /// </summary>
        internal static void Draw()
        {
            if (!s_open) return;
            try
            {
                GiltFrameTheme.EnsureBuilt(Theme());
                Layout();

                Event ev = Event.current;
                // a click outside this window's count box takes the keyboard with it
                if (s_fieldFocused && ev != null && ev.type == EventType.MouseDown && !s_focusedBox.Contains(ev.mousePosition))
                    GUIUtility.keyboardControl = 0;

                GiltFrameTheme.DrawWindow(s_rect, s_title);

                // close
                float xw = ScaleHead(TrayRowHeight);
                // The close button is square, one scaled tray row on each side, set in from the
                // window's top-right corner.
                if (GUI.Button(new Rect(s_rect.xMax - 18f - 22f - xw,
                    s_rect.y + 18f + 12f, xw, xw), "X", SmallButton()))
                { Close("close button"); return; }

                Rect b = GiltFrameTheme.Body(s_rect);

                // the word line
                Rect wordLine = new Rect(b.x, b.y, b.width, ScaleHead(28f));
                GUI.Label(new Rect(wordLine.x, wordLine.y, ScaleHead(220f), wordLine.height), "Your coins " + s_coins, GiltFrameTheme.Value);
                if (s_shelf != null)
                {
                    GUI.Label(new Rect(wordLine.x + ScaleHead(230f), wordLine.y, ScaleHead(260f), wordLine.height),
                        "Its purse today " + s_shelf.Purse, GiltFrameTheme.Value);
                    GUI.Label(new Rect(b.xMax - ScaleHead(220f), wordLine.y, ScaleHead(220f), wordLine.height), "restocks " + Restock(s_shelf.RestockInSeconds), GiltFrameTheme.SubTitle);
                }
                float bodyTop = wordLine.yMax + ScaleHead(8f);

                // the lists on top, the trays and the deal's buttons under them
                float bottomH = ScaleHead(30f) + TrayRows * ScaleHead(TrayRowHeight) + ScaleHead(6f);
                float buttonH = ScaleHead(28f);
                // The lists get the height left after the word line, the tray block, the button
                // row and two more scaled row heights. If S returns its input, bottomH = 30 + 4·26
                // + 6 = 140, so listsH = body bottom − bodyTop − 140 − 28 − 52.
                float listsH = b.yMax - bodyTop - bottomH - buttonH - ScaleHead(TrayRowHeight) - ScaleHead(TrayRowHeight);
                float gap = ScaleHead(12f);
                float halfW = (b.width - gap) * 0.5f;
                Rect wares = new Rect(b.x, bodyTop, halfW, listsH);
                Rect buys = new Rect(b.x + halfW + gap, bodyTop, halfW, listsH);

                // Without a shelf only the placeholder shows, so nothing can be staged or dealt
                // before the first shelf arrives.
                if (s_shelf == null)
                {
                    GUI.Label(new Rect(wares.x, wares.y, b.width, ScaleHead(30f)), "...", GiltFrameTheme.Note);
                }
                else
                {
                    DrawWares(wares);
                    DrawBuys(buys);
                    Rect trays = new Rect(b.x, wares.yMax + ScaleHead(8f), b.width, bottomH);
                    DrawTray(trays);
                    DrawButtons(new Rect(b.x, trays.yMax + ScaleHead(6f), b.width, buttonH));
                }

                // While a deal is awaited, the footer shows "..." instead of the message.
                GUI.Label(GiltFrameTheme.FooterLine(s_rect), s_awaiting != 0 ? "..." : s_message, GiltFrameTheme.Footer);

                // whether one of this window's count boxes holds the keyboard
                string nowFocused = GUI.GetNameOfFocusedControl();
                // Only focused controls whose names start with CountBoxPrefix count, so focus on
                // anything else does not hold back Use, Inventory or Map in Tick.
                s_fieldFocused = !string.IsNullOrEmpty(nowFocused) && nowFocused.StartsWith(CountBoxPrefix, StringComparison.Ordinal);

                // Enter in a count box only ends the edit; the deal waits for its button.
                if (s_fieldFocused && ev != null && ev.type == EventType.KeyDown &&
                    (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
                { GUIUtility.keyboardControl = 0; s_fieldFocused = false; s_editName = s_editText = ""; ev.Use(); }
            }
            catch (Exception e)
            {
                if (s_throws++ < 3) Plugin.Log.LogError($"[vendors] the store's window: {e}");
                // Restores GUI.enabled so controls drawn after this window in the same GUI pass
                // are not left disabled.
                GUI.enabled = true;
                Close("error");
            }
        }

        /// <summary>
        /// Starts from the theme's default options and overrides the metal, the panel opacity and
        /// the two text colors for this window.
        /// </summary>
        private static ThemeOptions Theme()
        {
            ThemeOptions o = ThemeOptions.Default;
            o.Metal = new Color(0.66f, 0.48f, 0.26f, 1f);
            o.PanelOpacity = 0.4f;
            o.Text = new Color(0.97f, 0.94f, 0.86f, 1f);
            o.MutedText = new Color(0.78f, 0.74f, 0.64f, 1f);
            return o;
        }

        /// <summary>
        /// Centers a window of scaled 980 × 700, shrunk to leave 20 on each side of a smaller
        /// screen. On 1920 × 1080 with S(980) = 980, w = 980 and x = (1920 − 980) / 2 = 470; the
        /// position is rounded to whole pixels.
        /// </summary>
        private static void Layout()
        {
            float w = Mathf.Min(Screen.width - 40f, GiltFrameTheme.S(980f));
            float h = Mathf.Min(Screen.height - 40f, GiltFrameTheme.S(700f));
            s_rect = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.5f), w, h);
        }

        // the vendor's stock, each with its own price
        private static void DrawWares(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y, r.width, ScaleWares(22f)), "WARES", GiltFrameTheme.Header);
            GUI.Label(new Rect(r.xMax - ScaleWares(150), r.y, ScaleWares(150), ScaleWares(22f)), "stock      price", GiltFrameTheme.Key);
            Rect well = new Rect(r.x, r.y + ScaleWares(24f), r.width, r.height - ScaleWares(24f));
            GiltFrameTheme.DrawInset(well);
            float rowH = ScaleWares(30f);

            // Only lines priced above 0 are wares. Sold-out lines still show as "SOLD", and
            // clicking one sets the sold-out message through StageBuy.
            List<ShelfLine> wares = new List<ShelfLine>();
            foreach (ShelfLine l in s_shelf.Lines) if (l.Price > 0) wares.Add(l);

            // The content is 16 narrower than the well to leave room for a scroll bar, and at
            // least as tall as the well so a short list does not scroll.
            Rect content = new Rect(0, 0, well.width - ScaleWares(16), Mathf.Max(well.height, wares.Count * rowH));
            s_scrollWares = GUI.BeginScrollView(well, s_scrollWares, content);
            try
            {
                if (wares.Count == 0)
                {
                    GUI.Label(new Rect(ScaleWares(8), 0, content.width - ScaleWares(16), rowH), "Nothing of this trade is for sale in this town.", GiltFrameTheme.Note);
                }
                float y = 0;
                foreach (ShelfLine l in wares)
                {
                    Rect row = new Rect(0, y, content.width, rowH);
                    // The right-click is tested before the button so RightClicked can use the
                    // event and the button does not also take it as a click. It takes back
                    // StageCount() items, so Shift and Ctrl apply to removal too.
                    if (RightClicked(row)) Unstage(s_get, l.Prefab, StageCount());
                    bool click = GUI.Button(row, GUIContent.none, GiltFrameTheme.Row);
                    DrawIcon(new Rect(row.x + ScaleWares(4), row.y + ScaleWares(2), rowH - ScaleWares(4), rowH - ScaleWares(4)), l.Prefab);
                    GUI.Label(new Rect(row.x + rowH + ScaleWares(6), row.y, row.width - rowH - ScaleWares(160), rowH), Name(l.Prefab), GiltFrameTheme.Value);
                    GUI.Label(new Rect(row.xMax - ScaleWares(150), row.y, ScaleWares(70), rowH),
                        l.Stock > 0 ? l.Stock.ToString(CultureInfo.InvariantCulture) : "SOLD", l.Stock > 0 ? GiltFrameTheme.Value : GiltFrameTheme.Key);
                    GUI.Label(new Rect(row.xMax - ScaleWares(76), row.y, ScaleWares(70), rowH), l.Price + "c", GiltFrameTheme.Value);
                    // The click is applied after the row is drawn, with the count set by the
                    // modifiers held during this click event.
                    if (click) StageBuy(l, StageCount());
                    y += rowH;
                }
            }
            finally { GUI.EndScrollView(); }
        }

        // the goods it buys that you carry, with how many you have
        private static void DrawBuys(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y, r.width, ScaleBuys(22f)), "YOUR GOODS IT BUYS", GiltFrameTheme.Header);
            GUI.Label(new Rect(r.xMax - ScaleBuys(150), r.y, ScaleBuys(150), ScaleBuys(22f)), "you have     pays", GiltFrameTheme.Key);
            Rect well = new Rect(r.x, r.y + ScaleBuys(24f), r.width, r.height - ScaleBuys(24f));
            GiltFrameTheme.DrawInset(well);
            float rowH = ScaleBuys(30f);

            List<ShelfLine> buys = new List<ShelfLine>();
            // A good is listed only if the vendor pays for it and the last count found at least
            // one, so the list changes as the inventory is recounted.
            foreach (ShelfLine l in s_shelf.Lines) if (l.Pays > 0 && Has(l.Prefab) > 0) buys.Add(l);

            Rect content = new Rect(0, 0, well.width - ScaleBuys(16), Mathf.Max(well.height, buys.Count * rowH));
            s_scrollBuys = GUI.BeginScrollView(well, s_scrollBuys, content);
            try
            {
                if (buys.Count == 0)
                {
                    GUI.Label(new Rect(ScaleBuys(8), 0, content.width - ScaleBuys(16), rowH * 2), "You carry nothing of this trade.\nIt buys only its own goods.", GiltFrameTheme.Note);
                }
                float y = 0;
                foreach (ShelfLine l in buys)
                {
                    Rect row = new Rect(0, y, content.width, rowH);
                    if (RightClicked(row)) Unstage(s_give, l.Prefab, StageCount());
                    bool click = GUI.Button(row, GUIContent.none, GiltFrameTheme.Row);
                    DrawIcon(new Rect(row.x + ScaleBuys(4), row.y + ScaleBuys(2), rowH - ScaleBuys(4), rowH - ScaleBuys(4)), l.Prefab);
                    GUI.Label(new Rect(row.x + rowH + ScaleBuys(6), row.y, row.width - rowH - ScaleBuys(160), rowH), Name(l.Prefab), GiltFrameTheme.Value);
                    GUI.Label(new Rect(row.xMax - ScaleBuys(150), row.y, ScaleBuys(70), rowH), "x" + Has(l.Prefab), GiltFrameTheme.Value);
                    GUI.Label(new Rect(row.xMax - ScaleBuys(76), row.y, ScaleBuys(70), rowH), l.Pays + "c", GiltFrameTheme.Value);
                    if (click) StageSell(l, StageCount());
                    y += rowH;
                }
            }
            finally { GUI.EndScrollView(); }
        }

        // shift stages 5, ctrl 20 - held as the row is clicked; one is the base
        private static int StageCount()
        {
            // Control is tested before Shift, so holding both stages 20; with no event, or neither
            // key held, the count is 1.
            Event ev = Event.current;
            return ev != null && ev.control ? 20 : ev != null && ev.shift ? 5 : 1;
        }

        // a right-click on a row takes one back off it; the row opens no menu
        private static bool RightClicked(Rect r)
        {
            Event ev = Event.current;
            // Only a right-button press inside the row qualifies; using the event marks it handled
            // so later controls in this pass ignore it.
            if (ev == null || ev.type != EventType.MouseDown || ev.button != 1 || !r.Contains(ev.mousePosition)) return false;
            ev.Use();
            return true;
        }

        private static TrayLine Find(List<TrayLine> side, string prefab)
        {
            foreach (TrayLine t in side) if (t.Prefab == prefab) return t;
            return null;
        }

        /// <summary>
        /// Stages n more of a ware into the get tray. A new line is refused once the tray holds
        /// ShopDeal.MaxLines lines, but an existing line can still grow. Example: with 3 staged and
        /// stock 6, a Shift-click adds 5 and min(8, 6) leaves 6.
        /// </summary>
        private static void StageBuy(ShelfLine l, int n)
        {
            if (l.Stock < 1) { s_message = Words(VendorNet.SoldOut); return; }
            TrayLine t = Find(s_get, l.Prefab);
            if (t == null)
            {
                if (s_get.Count >= ShopDeal.MaxLines) { s_message = Words("tray_full"); return; }
                s_get.Add(t = new TrayLine { Prefab = l.Prefab });
            }
            t.Count = Math.Min(t.Count + n, l.Stock);
        }

        /// <summary>
        /// Works like StageBuy for the give tray, capped by the last count instead of stock.
        /// Carrying 7 with 4 staged, a Shift-click gives min(9, 7) = 7; carrying none sets the
        /// missing_goods message.
        /// </summary>
        private static void StageSell(ShelfLine l, int n)
        {
            int have = Has(l.Prefab);
            if (have < 1) { s_message = Words("missing_goods"); return; }
            TrayLine t = Find(s_give, l.Prefab);
            if (t == null)
            {
                if (s_give.Count >= ShopDeal.MaxLines) { s_message = Words("tray_full"); return; }
                s_give.Add(t = new TrayLine { Prefab = l.Prefab });
            }
            t.Count = Math.Min(t.Count + n, have);
        }

        /// <summary>
        /// Subtracts n from the line and drops it once it falls below 1. A line of 3 right-clicked
        /// with Ctrl held goes to −17 and is removed.
        /// </summary>
        private static void Unstage(List<TrayLine> side, string prefab, int n)
        {
            TrayLine t = Find(side, prefab);
            if (t == null) return; // no such line - nothing to take back
            t.Count -= n;
            if (t.Count < 1) side.Remove(t);
        }

        // the most of a line you may have by now: the stock left, or what you carry
        private static int Max(TrayLine t, bool get)
        {
            // Gives 0 once the line has left the shelf; DrawTrayLine then leaves the count
            // unchanged.
            ShelfLine l = Line(t.Prefab);
            if (l == null) return 0;
            return get ? l.Stock : Has(t.Prefab);
        }

        /// <summary>
        /// Sum of count × price over the get tray, computed in long so a count up to 99999 times a
        /// large price cannot overflow int. Lines no longer on the shelf add nothing.
        /// </summary>
        private static long Cost
        {
            get
            {
                long n = 0;
                foreach (TrayLine t in s_get) { ShelfLine l = Line(t.Prefab); if (l != null) n += (long)t.Count * l.Price; }
                return n;
            }
        }

        /// <summary>
        /// The same sum over the give tray, using the prices the vendor pays.
        /// </summary>
        private static long Paid
        {
            get
            {
                long n = 0;
                foreach (TrayLine t in s_give) { ShelfLine l = Line(t.Prefab); if (l != null) n += (long)t.Count * l.Pays; }
                return n;
            }
        }

        // ---- the two trays and the count boxes on them

        private sealed class TrayLine { public string Prefab = ""; public int Count; }

        /// <summary>
        /// The count box being edited and its raw text. They are kept so a half-typed entry, such
        /// as an empty box or 0, shows as typed instead of being overwritten by the line's count on
        /// the next pass. Open, Enter, the all button and loss of focus clear them.
        /// </summary>
        private static string s_editName = "";
        private static string s_editText = "";
        /// <summary>
        /// Prefix of the count boxes' control names; Draw compares the focused control's name
        /// against it to set s_fieldFocused.
        /// </summary>
        private const string CountBoxPrefix = "PeonsShop_count_";
        /// <summary>
        /// Color used in rich-text color tags around the unit price and the refusal reason.
        /// </summary>
        private const string HexDim = "#B8AE9A";

        /// <summary>
        /// Draws the two tray columns side by side under a rule: the headers and column labels,
        /// then a fixed well of TrayRows rows for each, or a hint when that tray is empty.
        /// </summary>
        private static void DrawTray(Rect r)
        {
            GiltFrameTheme.DrawRule(new Rect(r.x, r.y, r.width, 1f));

            float top = r.y + ScaleTray(6f);
            float gap = ScaleTray(12f);
            float halfW = (r.width - gap) * 0.5f;
            float rowH = ScaleTray(TrayRowHeight); // the scaled row height - the scroll content and the clip
                                                   // below lay out in it, so the rows must be this tall too
            Rect getCol = new Rect(r.x, top, halfW, ScaleTray(22f));
            Rect giveCol = new Rect(r.x + halfW + gap, top, halfW, ScaleTray(22f));
            GUI.Label(new Rect(getCol.x, getCol.y, ScaleTray(120f), getCol.height), "YOU GET", GiltFrameTheme.Header);
            GUI.Label(new Rect(giveCol.x, giveCol.y, ScaleTray(120f), giveCol.height), "YOU GIVE", GiltFrameTheme.Header);
            foreach (Rect c in new[] { getCol, giveCol })
            {
                GUI.Label(new Rect(c.xMax - ScaleTray(212f), c.y, ScaleTray(60f), c.height), "count", GiltFrameTheme.Key);
                GUI.Label(new Rect(c.xMax - ScaleTray(74f), c.y, ScaleTray(70f), c.height), "value", GiltFrameTheme.Key);
            }

            // Four rows plus 4 for the inset border, which DrawWell trims off as 2 on each side.
            float wellHeight = TrayRows * rowH + ScaleTray(4f);
            Rect getWell = new Rect(getCol.x, getCol.yMax + ScaleTray(2f), halfW, wellHeight);
            Rect giveWell = new Rect(giveCol.x, giveCol.yMax + ScaleTray(2f), halfW, wellHeight);
            GiltFrameTheme.DrawInset(getWell);
            GiltFrameTheme.DrawInset(giveWell);

            if (s_get.Count == 0)
                GUI.Label(new Rect(getWell.x + ScaleTray(8f), getWell.y, getWell.width - ScaleTray(16f), getWell.height),
                    "click a ware on the left to buy it\nShift = 5, Ctrl = 20; type a count, or press all", GiltFrameTheme.Note);
            else DrawWell(getWell, s_get, true, ref s_scrollGet, rowH);
            if (s_give.Count == 0)
                GUI.Label(new Rect(giveWell.x + ScaleTray(8f), giveWell.y, giveWell.width - ScaleTray(16f), giveWell.height),
                    "click one of your goods on the right to sell it\nright-click takes one back; x clears the line", GiltFrameTheme.Note);
            else DrawWell(giveWell, s_give, false, ref s_scrollGive, rowH);
        }

        /// <summary>
        /// Scrolls the lines inside the well's inset. The loop re-checks the list after each line
        /// because DrawTrayLine can remove the current line (the x button, or an all that gives 0).
        /// Once the list is shorter, or lines[i] is no longer the same line, drawing stops for this
        /// pass instead of drawing shifted lines in the wrong slots.
        /// </summary>
        private static void DrawWell(Rect well, List<TrayLine> lines, bool get, ref Vector2 scroll, float rowH)
        {
            Rect view = new Rect(well.x + ScaleWell(2f), well.y + ScaleWell(2f), well.width - ScaleWell(4f), well.height - ScaleWell(4f));
            int n = lines.Count;
            // Room for a scroll bar is taken only when there are more lines than the well shows.
            Rect content = new Rect(0f, 0f, view.width - (n > TrayRows ? ScaleWell(16f) : 0f), Mathf.Max(view.height, n * rowH));
            scroll = GUI.BeginScrollView(view, scroll, content);
            try
            {
                // DrawTrayLine lays out in content coordinates; adding origin turns a box back
                // into the coordinates Draw tests clicks in. With the view at y 500 scrolled by
                // 26, a box at content y 52 sits at 526.
                Vector2 origin = view.position - scroll; // content coordinates to screen
                for (int i = 0; i < n && i < lines.Count; i++)
                {
                    TrayLine t = lines[i];
                    DrawTrayLine(new Rect(0f, i * rowH, content.width, rowH), t, lines, get, origin);
                    if (i >= lines.Count) break;
                    if (lines[i] != t) break;
                }
            }
            finally { GUI.EndScrollView(); }
        }

        // one line: icon, name and unit price, the count box, the all box, the x box and the value
        private static void DrawTrayLine(Rect line, TrayLine t, List<TrayLine> lines, bool get, Vector2 origin)
        {
            // The row height, used as the icon's square size.
            float k = line.height;
            ShelfLine l = Line(t.Prefab);
            // The unit price for each side: the vendor's price on get lines, what it pays on give
            // lines, and 0 if the line has left the shelf.
            int unit = l == null ? 0 : (get ? l.Price : l.Pays);
            DrawIcon(new Rect(line.x + ScaleLine(2f), line.y + ScaleLine(2f), k - ScaleLine(4f), k - ScaleLine(4f)), t.Prefab);

            // the value and the two boxes from the right edge, then a box for the count
            float rightX = line.xMax;
            // The row is laid out from its right edge leftward: value, x button, all button and
            // count box, with the name taking what width remains.
            GUI.Label(new Rect(rightX - ScaleLine(74f), line.y, ScaleLine(72f), k), ((long)t.Count * unit) + "c", GiltFrameTheme.Value);
            rightX -= ScaleLine(78f);

            GUIStyle small = SmallButton();
            // The x button removes the whole line and returns, skipping the rest of the row;
            // DrawWell then stops for this pass.
            if (GUI.Button(new Rect(rightX - ScaleLine(24f), line.y + ScaleLine(2f), ScaleLine(24f), k - ScaleLine(4f)), "x", small))
            {
                lines.Remove(t);
                return;
            }
            rightX -= ScaleLine(28f);
            if (GUI.Button(new Rect(rightX - ScaleLine(40f), line.y + ScaleLine(2f), ScaleLine(40f), k - ScaleLine(4f)), "all", small))
            {
                // The all button sets a get line to what AllAffordable allows and a give line to
                // everything carried, and a result below 1 removes the line. Any open edit is
                // dropped so the box shows the new count.
                t.Count = get ? AllAffordable(t) : Max(t, false);
                if (t.Count < 1) lines.Remove(t);
                if (s_editName.Length > 0) { GUIUtility.keyboardControl = 0; s_editName = s_editText = ""; }
                return;
            }
            rightX -= ScaleLine(44f);
            Rect box = new Rect(rightX - ScaleLine(58f), line.y + ScaleLine(2f), ScaleLine(56f), k - ScaleLine(4f));
            // Names are unique per side and prefab, so the same good can have a box in each tray
            // without sharing focus or edit text.
            string name = CountBoxPrefix + (get ? "get_" : "give_") + t.Prefab;
            GUI.SetNextControlName(name);
            bool focused = GUI.GetNameOfFocusedControl() == name;
            // While this box is focused and holds an edit, the typed text is shown; otherwise the
            // current count.
            string shown = focused && s_editName == name ? s_editText : t.Count.ToString(CultureInfo.InvariantCulture);
            // The maximum length of 5 keeps any entry at or below 99999, within int.
            string typed = GUI.TextField(box, shown, 5, GiltFrameTheme.Field);
            // where the keyboard is used, for the click-away - the box in this window's own space
            if (focused) s_focusedBox = new Rect(box.x + origin.x, box.y + origin.y, box.width, box.height);
            // Only changed text is handled. It is reduced to ASCII digits and kept as the edit,
            // and a value of 1 or more sets the count, capped by Max. With stock 12, typing 50
            // sets the count to 12 and rewrites the box to 12; typing 0 or clearing the box leaves
            // the count as it was and shows what was typed.
            if (typed != shown)
            {
                string digits = Digits(typed);
                s_editName = name;
                s_editText = digits;
                int parsed;
                if (digits.Length > 0 && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) && parsed >= 1)
                {
                    int most = Math.Min(parsed, Max(t, get));
                    // When Max is 0 (the line has left the shelf, or nothing is carried), the
                    // count stays and the box snaps back to it.
                    if (most >= 1) t.Count = most;
                    if (most != parsed) s_editText = t.Count.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (!focused && s_editName == name) s_editName = s_editText = "";

            // the name then sits between the icon and the boxes, with its unit price
            rightX -= ScaleLine(62f);
            // The name's width is clamped at 0 so a very narrow row never gets a negative width.
            GUI.Label(new Rect(line.x + k + ScaleLine(2f), line.y, Mathf.Max(0f, rightX - line.x - k - ScaleLine(4f)), k),
                Name(t.Prefab) + "  <color=" + HexDim + ">@ " + unit + "c</color>", GiltFrameTheme.Value);
        }

        // the most of a line your coins, the goods you sell and the shelf will let you have
        private static int AllAffordable(TrayLine t)
        {
            ShelfLine l = Line(t.Prefab);
            // A line with no price cannot be bought; 0 makes the all button remove it.
            if (l == null || l.Price <= 0) return 0;
            // Example: 100 coins, this line at 2 × 10c, another get line at 3 × 5c (Cost 35), and
            // a give tray worth 30. Then owed = 35 − 20 = 15, budget = 100 + 30 − 15 = 115 and 115
            // / 10 = 11, so with stock 8 the result is 8. A negative budget gives 0.
            long owed = Cost - (long)t.Count * l.Price; // what the other lines cost
            long budget = s_coins + Paid - owed;        // your coins plus the gold the sale stages
            return (int)Math.Max(0L, Math.Min(l.Stock, budget / l.Price));
        }

        /// <summary>
        /// Computes the net (positive when the vendor pays you) and the refusal reason once per
        /// pass. Confirm is enabled only with something staged, no reason and no deal awaited;
        /// Clear is enabled whenever no deal is awaited. The finally restores GUI.enabled for the
        /// rest of the window.
        /// </summary>
        private static void DrawButtons(Rect r)
        {
            bool empty = s_get.Count == 0 && s_give.Count == 0;
            long net = Paid - Cost;
            string why = empty ? null : Check(net);
            try
            {
                GUI.enabled = s_awaiting == 0 && !empty && why == null;
                GUIStyle confirm = ConfirmButton();
                if (GUI.Button(new Rect(r.x, r.y, ScaleButtons(150f), r.height), "Confirm deal", confirm)) Confirm(net);
                GUI.enabled = s_awaiting == 0;
                // Clear empties both trays and the message without touching the shelf.
                if (GUI.Button(new Rect(r.x + ScaleButtons(158f), r.y, ScaleButtons(90f), r.height), "Clear", GiltFrameTheme.Button)) { s_get.Clear(); s_give.Clear(); s_message = ""; }
            }
            finally { GUI.enabled = true; }
            // Buying for 35 while selling for 30 gives a net of −5, shown as "you pay 5c".
            string total = empty ? ""
                : net < 0 ? "you pay " + (-net) + "c"
                : net > 0 ? "it pays you " + net + "c"
                : "even";
            // the reason the deal cannot go, beside the total
            if (why != null && total.Length > 0) total = total + "  <color=" + HexDim + ">" + Words(why) + "</color>";
            GUI.Label(new Rect(r.x + ScaleButtons(260f), r.y, Mathf.Max(0f, r.width - ScaleButtons(260f)), r.height),
                total, GiltFrameTheme.SubTitle);
        }

        // The client's own refusal, as the server will make it - so the deal is not even offered.
        private static string Check(long net)
        {
            // Refusals are checked in order: short of coins when you would pay more than you
            // carry, the vendor's purse below what your goods are worth, then whatever
            // VendorClient.CanApply reports for the inventory and the two line lists; null lets
            // the deal go. The purse is compared with Paid alone, not with the net.
            if (net < 0 && s_coins < -net) return "short_of_coins";
            if (s_shelf != null && Paid > s_shelf.Purse) return VendorNet.PurseEmpty;
            Player p = Player.m_localPlayer;
            return VendorClient.CanApply(p != null ? p.GetInventory() : null, Lines(s_get, true), Lines(s_give, false), net);
        }

        /// <summary>
        /// Builds deal lines from a tray, priced at the shelf's current price or pay; lines off the
        /// shelf or with no count are left out.
        /// </summary>
        private static List<DealLine> Lines(List<TrayLine> side, bool get)
        {
            List<DealLine> l = new List<DealLine>();
            foreach (TrayLine t in side)
            {
                ShelfLine sl = Line(t.Prefab);
                if (sl != null && t.Count > 0) l.Add(new DealLine { Prefab = t.Prefab, Count = t.Count, Unit = get ? sl.Price : sl.Pays });
            }
            return l;
        }

        /// <summary>
        /// Checks again before sending, and a refusal becomes the message with false returned. The
        /// callback stores the nonce and the send time; from then on Draw disables both buttons
        /// until OnAnswer or the 5 s timeout in Tick clears s_awaiting.
        /// </summary>
        private static bool Confirm(long net)
        {
            string why = Check(net);
            if (why != null) { s_message = Words(why); return false; }
            VendorClient.SendDeal(new ShopDeal { NpcId = s_npcId, Buy = Lines(s_get, true), Sell = Lines(s_give, false) },
                delegate(int nonce) { s_awaiting = nonce; s_awaitSince = Time.time; });
            return true;
        }

        // --- words

        internal static string Words(string why)
        {
            // Maps reason keys, both VendorNet's codes and this window's own, to the vendor's
            // spoken lines; an unknown key is shown as it stands and null as an empty string.
            switch (why)
            {
                case "open": return "Have a look at what I have.";
                case "done": return "A fair trade. Come again.";
                case VendorNet.SoldOut: return "I have no more of that today.";
                case VendorNet.PriceMoved: return "My prices have changed. Look again.";
                case VendorNet.PurseEmpty: return "I cannot pay that much today.";
                case VendorNet.NotSold: return "That is not for sale here.";
                case VendorNet.NotBought: return "I have no use for that.";
                case VendorNet.NoShop: return "I have nothing to sell.";
                case VendorNet.Off: return "The shops are closed.";
                case VendorNet.BadDeal: return "I do not follow you.";
                case "short_of_coins": return "You have not the coin for that.";
                case "missing_goods": return "You do not carry that many.";
                case "bag_full": return "Your pack is too full for that.";
                case "unknown_item": return "I do not know that item.";
                case "no_bag": return "...";
                case "tray_full": return "One thing at a time, friend.";
                case "no_answer": return "(no answer from the server)";
                case "bag_changed": return "Your pack changed before I could hand it over.";
                default: return why ?? "";
            }
        }

        /// <summary>
        /// 90 s is 1.5 min, which rounds to 2; 20 s rounds to 0 and is raised to 1 min; 5400 s is
        /// 90 min, shown as 1.5 h. Zero or less reads "soon".
        /// </summary>
        private static string Restock(double seconds)
        {
            if (seconds <= 0) return "soon";
            double m = seconds / 60d;
            if (m < 60) return "in " + Math.Max(1, (int)Math.Round(m)) + " min";
            return "in " + (m / 60d).ToString("0.#") + " h";
        }

        // keep the ASCII digits only, never a culture's unicode ones
        private static string Digits(string s)
        {
            // Letters, signs and spaces are all dropped, so "1a2" becomes "12".
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Name and icon caches keyed by prefab, kept for as long as the game runs. A missing icon
        /// is stored as null so the lookup is not repeated every frame.
        /// </summary>
        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Gives the localized item name, falling back to the prefab string when the item data or
        /// localization is missing, the lookup throws, or the result is empty.
        /// </summary>
        private static string Name(string prefab)
        {
            string n;
            if (s_names.TryGetValue(prefab, out n)) return n;
            n = prefab;
            try
            {
                ItemDrop.ItemData d = VendorClient.Data(prefab);
                if (d != null && Localization.instance != null) n = Localization.instance.Localize(d.m_shared.m_name);
            }
            catch { }
            if (string.IsNullOrEmpty(n)) n = prefab;
            s_names[prefab] = n;
            return n;
        }

        private static void DrawIcon(Rect r, string prefab)
        {
            Sprite s;
            if (!s_icons.TryGetValue(prefab, out s))
            {
                s = null;
                try { ItemDrop.ItemData d = VendorClient.Data(prefab); if (d != null) s = d.GetIcon(); } catch { }
                s_icons[prefab] = s;
            }
            // Draws only the sprite's own region of its texture: textureRect in pixels is divided
            // by the texture size to give 0–1 coordinates, so a sprite packed into a larger atlas
            // shows alone.
            if (s == null || s.texture == null) return;
            Texture2D t = s.texture;
            Rect c = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, t, new Rect(c.x / t.width, c.y / t.height, c.width / t.width, c.height / t.height));
        }

        // The small and the confirm buttons are restyles of the theme's own, rebuilt whenever
        // the theme's styles are.
        private static GUIStyle SmallButton()
        {
            // Rebuilt when the theme's Button style object changes, so the copy follows a rebuilt
            // theme; only the padding differs.
            if (s_small == null || s_smallFrom != GiltFrameTheme.Button)
            {
                s_smallFrom = GiltFrameTheme.Button;
                s_small = new GUIStyle(GiltFrameTheme.Button) { padding = new RectOffset(2, 2, 2, 2) };
            }
            return s_small;
        }

        private static GUIStyle ConfirmButton()
        {
            if (s_confirm == null || s_confirmFrom != GiltFrameTheme.Primary)
            {
                s_confirmFrom = GiltFrameTheme.Primary;
                // The confirm style copies the Primary style and changes only the text color of
                // each state.
                s_confirm = new GUIStyle(GiltFrameTheme.Primary);
                s_confirm.normal.textColor = GiltFrameTheme.GoldBright;
                s_confirm.hover.textColor = Color.white;
                s_confirm.active.textColor = Color.white;
                s_confirm.focused.textColor = GiltFrameTheme.GoldBright;
            }
            return s_confirm;
        }

        // ================================================================= TEST SURFACE

        internal static string StageForTest(string prefab, int n, bool buy)
        {
            // Stages without a click. It recounts first so the sell cap uses the current
            // inventory, checks that the line exists and trades on the chosen side, then goes
            // through StageBuy or StageSell. Null means the call reached staging, though those
            // methods can still refuse with a message.
            if (!s_open || s_shelf == null) return "the store is not open";
            Player p = Player.m_localPlayer;
            if (p != null) Recount(p.GetInventory());
            ShelfLine l = Line(prefab);
            if (l == null) return prefab + " is not on this shelf";
            if (buy) { if (l.Price <= 0) return prefab + " is not for sale here"; StageBuy(l, n); }
            else { if (l.Pays <= 0) return "this vendor does not buy " + prefab; StageSell(l, n); }
            return null;
        }

        // Weigh and send the staged deal - null on success (the answer comes back to OnAnswer).
        internal static string ConfirmForTest()
        {
            if (!s_open) return "the store is not open";
            // Uses the same net and Check as the buttons, but returns the reason's words instead
            // of disabling anything.
            long net = Paid - Cost;
            string why = Check(net);
            if (why != null) return Words(why);
            return Confirm(net) ? null : s_message;
        }

        // The game's store screen counts as open while this one is, and for a frame after.
        [HarmonyPatch(typeof(StoreGui), "IsVisible")]
        internal static class GatePatch
        {
            private static void Postfix(ref bool __result)
            {
                // frameCount − s_closedFrame ≤ 1 holds on the closing frame and the next, so
                // anything asking StoreGui.IsVisible still gets true for one frame after Close.
                if (s_open || Time.frameCount - s_closedFrame <= 1) __result = true;
            }
        }
    }
}
