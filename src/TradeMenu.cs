/*
 * Draws and runs the peddler's trade menu for the local player, from one hidden, persistent runner
 * object. Open freezes the player's look and move input and frees the cursor. Update closes the
 * menu on distance, death, a close key or the peddler leaving, and Close hands back any gems still
 * in his hand. OnGUI rebuilds the layout on every GUI event: offers on the left, and on the right
 * his hand and the player's pockets. A gem is dragged from a pocket slot into the hand through
 * Give, and an offer's button calls Buy. All menu state is static and shared by these methods,
 * with Current as the switch that marks the menu open.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanternPeddler
{
    // Two-column trade menu, drawn in the same pixel-art world as the game.
    internal class TradeMenu : MonoBehaviour
    {
        /// <summary>
        /// The peddler whose menu is open, or null when it is closed; Update, OnGUI, Give and Buy
        /// all bail out while it is null.
        /// </summary>
        internal static Peddler Current;
        /// <summary>
        /// Unscaled time the menu opened; Update ignores the close keys for the first 0.25 s after
        /// this.
        /// </summary>
        private static float _openedAt;
        /// <summary>
        /// Short spoken line shown in the footer in place of the leave hint until _flashUntil
        /// passes; set only through Flash.
        /// </summary>
        private static string _flash = string.Empty;
        private static float _flashUntil;
        /// <summary>
        /// The single runner component created by Ensure; a non-null value means the runner already
        /// exists.
        /// </summary>
        private static TradeMenu _inst;
        /// <summary>
        /// Pocket slot index of the gem being dragged, or -1 when nothing is dragged; while it is 0
        /// or more, the trade and take-back buttons ignore clicks.
        /// </summary>
        private static int _drag = -1;
        /// <summary>
        /// Mouse position cached at the start of each OnGUI pass so that all hit tests in that pass
        /// agree.
        /// </summary>
        private static Vector2 _mouse;

        /// <summary>
        /// Fixed palette: ink shades for text, stone and slot shades for bevel edges, and accent
        /// colours for counts, shadows and the sold-out word.
        /// </summary>
        private static readonly Color Ink = new Color(0.24f, 0.21f, 0.19f);
        private static readonly Color InkSoft = new Color(0.38f, 0.33f, 0.29f);
        private static readonly Color StoneLight = new Color(0.97f, 0.95f, 0.9f);
        private static readonly Color StoneDark = new Color(0.36f, 0.33f, 0.3f);
        private static readonly Color SlotFill = new Color(0.47f, 0.44f, 0.4f);
        private static readonly Color SlotLight = new Color(0.82f, 0.8f, 0.76f);
        private static readonly Color SlotDark = new Color(0.22f, 0.2f, 0.18f);
        private static readonly Color Cream = new Color(1f, 0.97f, 0.86f);
        private static readonly Color Shadow = new Color(0.12f, 0.09f, 0.06f, 0.9f);
        private static readonly Color GemText = new Color(0.30f, 0.95f, 0.45f);
        private static readonly Color Sold = new Color(0.75f, 0.20f, 0.15f);

        /// <summary>
        /// Textures built by Styles and rebuilt whenever the UI scale changes; _white is a 1x1
        /// texture tinted through GUI.color to draw solid rectangles.
        /// </summary>
        private Texture2D _stone, _oak, _btn, _btnHover, _btnOff, _white, _palm;
        private GUIStyle _title, _name, _desc, _small, _btnText, _count;
        /// <summary>
        /// UI scale as screen height over 1080, so 1 at 1080p; the starting -1 never matches a real
        /// scale, so the first Styles call always builds everything.
        /// </summary>
        private float _s = -1f;

        /// <summary>
        /// Creates the runner once. DontDestroyOnLoad keeps it through scene loads, and
        /// HideAndDontSave keeps it out of the hierarchy and out of saved scenes. Update also
        /// drives Net.Tick and Boost.Tick, so those ticks only start once something has called
        /// Ensure.
        /// </summary>
        internal static void Ensure()
        {
            if (_inst != null)
            {
                return;
            }
            GameObject go = new GameObject("LanternPeddler_Runner");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _inst = go.AddComponent<TradeMenu>();
        }

        internal static MonoBehaviour Runner
        {
            get
            {
                // Ensure runs first so that callers never get back a null runner.
                Ensure();
                return _inst;
            }
        }

        internal static bool IsOpenFor(PlayerControllerB p)
        {
            // True only while a menu is open and p is the local player.
            return Current != null && p != null && p == Peddler.Local;
        }

        internal static void Open(Peddler p)
        {
            PlayerControllerB me = Peddler.Local;
            // Refuses to open for a missing or dead local player, or while another menu is already
            // open, so Current is never replaced mid-trade.
            if (me == null || me.isPlayerDead || Current != null)
            {
                return;
            }
            Current = p;
            // Clears any drag left over from an earlier session before the first OnGUI pass.
            _drag = -1;
            // The peddler holds its own copy of your gems; ours may be stale.
            Net.SendSyncRequest(p);
            // Starts the 0.25 s window in which Update ignores close keys, and clears any old
            // flash line.
            _openedAt = Time.unscaledTime;
            _flash = string.Empty;
            // Freezes the player's look and move and frees the cursor for the menu; Close undoes
            // exactly these four settings.
            me.disableLookInput = true;
            me.disableMoveInput = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            p.Play(Snd.ShopOpen(), 0.8f, 1f);
            // No recorded greeting: a pixel mutter stands in for one.
            if (Snd.Get("open", null) == null)
            {
                p.Play(Art.Mutter(UnityEngine.Random.Range(0, 4)), 0.8f, 1.05f);
            }
        }

        internal static void Close()
        {
            if (Current == null)
            {
                return;
            }
            // Current is cleared before anything else, so a second Close returns at once, and
            // IsOpenFor and OnGUI see the menu as shut.
            Peddler p = Current;
            Current = null;
            _drag = -1;
            // Any exception from the hand check or SendBack is swallowed, so the input and cursor
            // restore below still runs.
            try
            {
                // Gems still lying in his hand go back to the player.
                if (p != null && p.IsSpawned && p.Halves(Net.Me) > 0)
                {
                    Net.SendBack(p);
                }
            }
            catch { }
            PlayerControllerB me = Peddler.Local;
            if (me != null)
            {
                me.disableLookInput = false;
                me.disableMoveInput = false;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void Update()
        {
            // These ticks run every frame whether or not a menu is open; only the work after them
            // depends on Current.
            Net.Tick();
            Boost.Tick();
            if (Current == null)
            {
                return;
            }
            PlayerControllerB me = Peddler.Local;
            // The menu closes if the player has died or gone, or stands more than 4.5 units from
            // the peddler.
            bool gone = me == null || me.isPlayerDead || Current == null
                || Vector3.Distance(me.transform.position, Current.transform.position) > 4.5f;
            Keyboard kb = Keyboard.current;
            // Keyboard.current can be null when there is no keyboard, and close keys only count
            // after the menu has been open for more than 0.25 s.
            bool escaped = kb != null && Time.unscaledTime - _openedAt > 0.25f && (kb.eKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame);
            if (gone || escaped || (Current != null && Current.Leaving))
            {
                Close();
                return;
            }
            // Re-assert the menu cursor every frame in case something else
            // took the lock back.
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // ----- pixel art: noise textures meet nearest-neighbour upscaling -----

        private static Texture2D Noise(int size, Color baseC, float amount, int seed, bool grain)
        {
            // Builds a square tile of random brightness around baseC. The fixed seed gives the
            // same pattern on every rebuild. Point filtering keeps each texel a crisp block when
            // scaled up, and Repeat wrapping lets Bevel and Slot tile it.
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            System.Random r = new System.Random(seed);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // n lies in [-1, 1), so each pixel's brightness varies by up to amount; for
                    // the stone at 0.06 that is about plus or minus 6 percent.
                    float n = (float)r.NextDouble() * 2f - 1f;
                    if (grain)
                    {
                        // oak: vertical grain over a little speckle noise
                        n = n * 0.4f + Mathf.Sin(y * 1.7f + Mathf.Sin(x * 0.35f) * 1.5f) * 0.6f;
                    }
                    Color c = baseC * (1f + n * amount);
                    c.a = 1f;
                    // In a grain texture every eighth row is darkened to 62 percent; in the
                    // 32-pixel oak that is rows 7, 15, 23 and 31, which gives four boards.
                    if (grain && y % 8 == 7)
                    {
                        c = baseC * 0.62f; // a darker board line
                    }
                    t.SetPixel(x, y, c);
                }
            }
            // Apply uploads the SetPixel changes; without it the texture would not show them.
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private void Styles()
        {
            // Does nothing unless the scale has changed or the styles were never built; otherwise
            // every texture and style is rebuilt for the new scale. GUI.skin is only valid inside
            // OnGUI, which is why this runs from there.
            float s = Screen.height / 1080f;
            if (Mathf.Approximately(s, _s) && _title != null)
            {
                return;
            }
            _s = s;
            // Destroys the previous textures before making new ones, so repeated resolution
            // changes don't leave orphaned textures behind.
            foreach (Texture2D old in new[] { _stone, _oak, _btn, _btnHover, _btnOff, _palm, _white }) if (old != null) Object.Destroy(old);
            _stone = Noise(16, new Color(0.74f, 0.71f, 0.66f), 0.06f, 3, false);
            _oak = Noise(32, new Color(0.58f, 0.42f, 0.25f), 0.12f, 9, true);
            _btn = Noise(16, new Color(0.50f, 0.37f, 0.22f), 0.08f, 5, false);
            _btnHover = Noise(16, new Color(0.62f, 0.47f, 0.28f), 0.08f, 5, false);
            _btnOff = Noise(16, new Color(0.40f, 0.38f, 0.36f), 0.05f, 5, false);
            _palm = Noise(16, new Color(0.42f, 0.30f, 0.20f), 0.10f, 11, false);
            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
            _white.hideFlags = HideFlags.HideAndDontSave;
            // Font sizes scale with screen height; at 720p, for example, the 36 px title becomes
            // 24 px.
            _title = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(36f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _name = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(25f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
            _desc = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(18f * s), alignment = TextAnchor.UpperLeft, wordWrap = true };
            _small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(20f * s), alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _btnText = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(24f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _count = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(24f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
        }

        // A pixel pane: dark one-pixel border, noise fill, chunky bevel.
        private void Bevel(Rect r, Texture2D fill, float texel, Color light, Color dark, bool inset)
        {
            // Edge thickness is 4 px at 1080p, rounded to whole pixels and never under 2. The
            // whole rect is painted black first, and the inner rect is inset by half that
            // thickness, which leaves a thin dark outline.
            float b = Mathf.Max(2f, Mathf.Round(4f * _s));
            GUI.color = Color.black;
            GUI.DrawTexture(r, _white);
            Rect i = new Rect(r.x + b * 0.5f, r.y + b * 0.5f, r.width - b, r.height - b);
            GUI.color = Color.white;
            if (fill != null)
            {
                // The texture coordinates tile the fill so that each texel covers texel screen
                // pixels. For example, a 16 px stone tile at texel 4 across a 100 px wide pane
                // gives 100 / 64, about 1.56 repeats.
                GUI.DrawTextureWithTexCoords(i, fill, new Rect(0f, 0f, i.width / (fill.width * texel), i.height / (fill.height * texel)));
            }
            // Raised panes get a light top and left edge with a dark bottom and right edge; inset
            // swaps them so slots look sunken.
            Color c1 = inset ? dark : light, c2 = inset ? light : dark;
            GUI.color = c1;
            GUI.DrawTexture(new Rect(i.x, i.y, i.width, b), _white);
            GUI.DrawTexture(new Rect(i.x, i.y, b, i.height), _white);
            GUI.color = c2;
            GUI.DrawTexture(new Rect(i.x, i.yMax - b, i.width, b), _white);
            GUI.DrawTexture(new Rect(i.xMax - b, i.y, b, i.height), _white);
            GUI.color = Color.white;
        }

        private static void Text(Rect r, string text, GUIStyle st, Color c, bool shadow)
        {
            // The shadow copy is drawn 2 px down and right before the real text. The style's
            // textColor is overwritten on every call, so styles shared between calls always carry
            // the colour of the last call.
            if (shadow)
            {
                st.normal.textColor = Shadow;
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, st);
            }
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }

        private static void Pixel(Rect r, Texture2D t)
        {
            if (t != null)
            {
                // ScaleToFit keeps the icon's aspect ratio inside r instead of stretching it.
                GUI.DrawTexture(r, t, ScaleMode.ScaleToFit);
            }
        }

        private static void SpriteIcon(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null)
            {
                return;
            }
            // textureRect is in pixels of the sprite's texture, so dividing by the texture size
            // gives the normalised coordinates that draw only the sprite's own region from a
            // shared atlas.
            Rect uv = sp.textureRect;
            Rect coords = new Rect(uv.x / sp.texture.width, uv.y / sp.texture.height, uv.width / sp.texture.width, uv.height / sp.texture.height);
            GUI.DrawTextureWithTexCoords(r, sp.texture, coords);
        }

        private static string Count(int halves)
        {
            // Turns half-gem units into text: 5 gives "2.5", 4 gives "2", 1 gives "0.5".
            return (halves / 2) + (halves % 2 == 1 ? ".5" : string.Empty);
        }

        private void Slot(Rect r, Texture2D fill)
        {
            // An inset bevel with no fill, then a 6 px padded inner area, either tiled with fill
            // at 4 px per texel or painted flat in SlotFill.
            Bevel(r, null, 1f, SlotLight, SlotDark, true);
            float s = _s;
            Rect i = new Rect(r.x + 6f * s, r.y + 6f * s, r.width - 12f * s, r.height - 12f * s);
            if (fill != null)
            {
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(i, fill, new Rect(0f, 0f, i.width / (fill.width * 4f * s), i.height / (fill.height * 4f * s)));
            }
            else
            {
                GUI.color = SlotFill;
                GUI.DrawTexture(i, _white);
            }
            GUI.color = Color.white;
        }

        private static void ItemIcon(Rect r, GrabbableObject g)
        {
            // Gems use the mod's own icon texture; any other item uses its sprite icon, and items
            // without properties draw nothing.
            if (g is GreenGem)
            {
                Pixel(r, Icons.Tex("Gem", Icons.Gem));
            }
            else if (g != null && g.itemProperties != null)
            {
                SpriteIcon(r, g.itemProperties.itemIcon);
            }
        }

        private void OnGUI()
        {
            // OnGUI runs several times per frame, once for each GUI event, and the whole layout is
            // rebuilt on every pass, so drag and click handling depends on e.type.
            if (Current == null)
            {
                return;
            }
            PlayerControllerB me = Peddler.Local;
            if (me == null)
            {
                return;
            }
            Styles();
            float s = _s;
            Event e = Event.current;
            _mouse = e.mousePosition;
            List<Offer> offers = Current.Offers;
            // The player's amount in the peddler's hand, in half-gem units; prices below are
            // doubled to compare with it.
            int mine = Current.Halves(Net.Me);
            // A null slot array is treated as empty, which makes one empty pocket row.
            GrabbableObject[] items = me.ItemSlots ?? new GrabbableObject[0];
            // Drops a drag whose slot no longer exists or no longer holds a gem, so items[_drag]
            // below always refers to a gem.
            if (_drag >= items.Length || (_drag >= 0 && !Wallet.IsGem(items[_drag])))
            {
                _drag = -1;
            }

            const int Cols = 4;
            float colW = 22f * s;
            float titleH = 74f * s;
            float rowH = 86f * s;
            float rowGap = 8f * s;
            float leftW = 820f * s;
            float rightW = 340f * s;
            // At 1080p: 22 + 820 + 22 + 340 + 22 = 1226 px wide.
            float panelW = colW + leftW + colW + rightW + colW;
            // Ceiling division with at least one row: 4 slots give 1 row, 5 give 2.
            int pocketRows = Mathf.Max(1, (items.Length + Cols - 1) / Cols);
            // Four slots and three 8 px gaps fill the right column: (340 - 24) / 4 = 79 px per
            // slot at 1080p.
            float slotR = (rightW - (Cols - 1) * 8 * s) / Cols;
            float handH = 34f * s + 190f * s + 12f * s + 52f * s;
            float poolH = 22f * s + 34f * s + pocketRows * (slotR + 8f * s);
            float contentH = Mathf.Max(offers.Count, 1) * (rowH + rowGap);
            // The panel is as tall as the taller column. At 1080p with three offers and four
            // slots: the offers take 3 x 94 = 282, the hand and pockets take 288 + 143 = 431, so
            // the height is 74 + 13.2 + 431 + 64 = 582.2 px.
            float panelH = titleH + colW * 0.6f + Mathf.Max(contentH, handH + poolH) + 64f * s;
            // Centred on screen and rounded to whole pixels so the point-filtered textures stay
            // sharp.
            Rect panel = new Rect(Mathf.Round((Screen.width - panelW) * 0.5f), Mathf.Round((Screen.height - panelH) * 0.5f), panelW, panelH);

            Bevel(panel, _stone, 4f * s, StoneLight, StoneDark, false);

            // ----- chalkboard title panel in a wooden frame -----
            Rect frame = new Rect(panel.x + 10f * s, panel.y + 10f * s, panel.width - 20f * s, titleH - 8f * s);
            Bevel(frame, _oak, 3f * s, new Color(0.85f, 0.68f, 0.45f), new Color(0.25f, 0.16f, 0.08f), false);
            Pixel(new Rect(frame.x + 18f * s, frame.y + 8f * s, frame.height - 16f * s, frame.height - 16f * s), Icons.Tex("Lantern", Icons.Lantern));
            Pixel(new Rect(frame.xMax - frame.height + 2f * s, frame.y + 8f * s, frame.height - 16f * s, frame.height - 16f * s), Icons.Tex("Gem", Icons.Gem));
            Text(frame, "Peddler's Wares", _title, Cream, true);

            // Top of both columns: below the title, plus a gap of 0.6 column widths.
            float yRow = panel.y + titleH + colW * 0.6f;

            // ----- left: the offers -----
            float rowY = yRow;
            if (offers.Count == 0)
            {
                Text(new Rect(panel.x + colW, rowY, leftW, rowH), "His pack is empty today.", _small, Ink, false);
            }
            for (int i = 0; i < offers.Count; i++)
            {
                Offer o = offers[i];
                Rect row = new Rect(panel.x + colW, rowY, leftW, rowH);
                float x = row.x;

                // price: pixel slot + gem icon + count
                Rect price = new Rect(x, row.y + 6f * s, rowH - 12f * s, rowH - 12f * s);
                Slot(price, null);
                Pixel(new Rect(price.x + 10f * s, price.y + 8f * s, price.width - 26f * s, price.height - 26f * s), Icons.Tex("Gem", Icons.Gem));
                // The price label is in whole gems and anchored lower right over the gem icon.
                Text(new Rect(price.x, price.y, price.width - 8f * s, price.height - 4f * s), o.Price.ToString(), _count, Cream, true);
                x = price.xMax + 10f * s;

                Pixel(new Rect(x, row.y + rowH * 0.5f - 12f * s, 32f * s, 24f * s), Icons.Tex("Arrow", Icons.Arrow));
                x += 42f * s;

                // reward: pixel slot + icon
                Rect rew = new Rect(x, row.y + 6f * s, rowH - 12f * s, rowH - 12f * s);
                Slot(rew, null);
                Rect rewI = new Rect(rew.x + 11f * s, rew.y + 11f * s, rew.width - 22f * s, rew.height - 22f * s);
                // An offer with its own texture uses it; otherwise its item sprite is drawn.
                if (o.Icon != null)
                {
                    Pixel(rewI, o.Icon);
                }
                else
                {
                    SpriteIcon(rewI, o.ItemIcon);
                }
                x = rew.xMax + 14f * s;

                // name + description
                float btnW = 140f * s;
                Rect textR = new Rect(x, row.y + 4f * s, row.xMax - x - btnW - 14f * s, rowH - 6f * s);
                Text(new Rect(textR.x, textR.y, textR.width, 30f * s), o.Name, _name, Ink, false);
                Text(new Rect(textR.x, textR.y + 30f * s, textR.width, textR.height - 30f * s), o.Desc, _desc, InkSoft, false);

                // trade button: bevel + word
                Rect btn = new Rect(row.xMax - btnW, row.y + rowH * 0.5f - 28f * s, btnW, 56f * s);
                bool sold = o.Stock <= 0;
                // Affordability is checked in half units: an offer priced at 2 gems needs mine of
                // at least 4.
                bool canAfford = mine >= o.Price * 2;
                bool hover = btn.Contains(_mouse) && _drag < 0;
                // Sold-out or unaffordable offers get the grey face; hover only lightens the face
                // when nothing is being dragged.
                Texture2D face = sold || !canAfford ? _btnOff : (hover ? _btnHover : _btn);
                Bevel(btn, face, 4f * s, sold || !canAfford ? new Color(0.6f, 0.58f, 0.55f) : new Color(0.86f, 0.70f, 0.48f), new Color(0.2f, 0.13f, 0.07f), false);
                string word = sold ? "Sold out" : (o.Kind == Special.Refresh ? "Repack" : "Trade");
                Text(btn, word, _btnText, sold ? Sold : (canAfford ? Cream : new Color(0.75f, 0.73f, 0.7f)), true);
                // An invisible button sits over the drawn bevel. It still reacts when sold out or
                // too dear, so the peddler can say why, but it ignores clicks while a gem is
                // dragged.
                if (_drag < 0 && GUI.Button(btn, GUIContent.none, GUIStyle.none))
                {
                    if (sold)
                    {
                        Flash("\"All gone, friend.\"");
                    }
                    else if (!canAfford)
                    {
                        // Example: price 3 with 3 halves in hand gives 6 - 3 = 3 halves, shown as
                        // "Put 1.5 more in my hand."
                        Flash("\"Put " + Count(o.Price * 2 - mine) + " more in my hand.\"");
                        Current.Play(Snd.Get("trade_no", Art.Knock()), 0.7f, 1f);
                    }
                    else
                    {
                        Buy(i);
                    }
                }
                rowY += rowH + rowGap;
            }

            // ----- right: his hand and your pockets -----
            float rx = panel.x + colW + leftW + colW;
            float ry = yRow;
            Text(new Rect(rx, ry, rightW, 30f * s), "His Hand", _name, Ink, false);
            ry += 34f * s;
            Rect offer = new Rect(rx + (rightW - 190f * s) * 0.5f, ry, 190f * s, 190f * s);
            // Computed before the pockets are drawn and reused at the end of the pass, where a
            // mouse release with this true counts as a drop into the hand.
            bool hasDrag = _drag >= 0 && offer.Contains(_mouse);
            Slot(offer, _palm);
            if (hasDrag)
            {
                GUI.color = new Color(1f, 0.85f, 0.4f, 0.35f);
                GUI.DrawTexture(new Rect(offer.x + 6f * s, offer.y + 6f * s, offer.width - 12f * s, offer.height - 12f * s), _white);
                GUI.color = Color.white;
            }
            int[] held = Current.Hand(Net.Me);
            // At most 15 gem icons are drawn, however many are held.
            int gemsShown = Mathf.Min(held[0] + held[1], 15);
            for (int i = 0; i < gemsShown; i++)
            {
                // The icons stack as a pyramid of rows holding 5, 4, 3, 2 and 1 gems; start is the
                // first index in each row and cols its width. For example, i = 7 falls in layer 1,
                // starts at 5 and sits third of four.
                int layer = i < 5 ? 0 : (i < 9 ? 1 : (i < 12 ? 2 : (i < 14 ? 3 : 4)));
                int start = layer == 0 ? 0 : (layer == 1 ? 5 : (layer == 2 ? 9 : (layer == 3 ? 12 : 14)));
                int cols = layer == 0 ? 5 : (layer == 1 ? 4 : (layer == 2 ? 3 : (layer == 3 ? 2 : 1)));
                float gs = 42f * s;
                float step = 30f * s;
                // Each row is centred on the hand, with icons 30 px apart, and rises 24 px per
                // layer above the bottom of the hand.
                Rect gem = new Rect(offer.center.x - (cols - 1) * step * 0.5f + (i - start) * step - gs * 0.5f, offer.yMax - 30f * s - gs - layer * 24 * s, gs, gs);
                Pixel(new Rect(gem.x, gem.y, gs, gs), Icons.Tex("Gem", Icons.Gem));
            }
            // With an empty hand this prompts the player to drag gems in; otherwise it shows the
            // count, and only exactly 2 halves reads as a single "gem".
            string handWord = mine == 0 ? (_drag >= 0 ? "Drop it here" : "Drag gems here") : (Count(mine) + (mine == 2 ? " gem" : " gems"));
            Text(new Rect(offer.x, offer.y + 8f * s, offer.width, 28f * s), handWord, _small, mine == 0 ? new Color(0.9f, 0.85f, 0.75f) : Cream, true);
            ry = offer.yMax + 12f * s;
            Rect give = new Rect(rx + (rightW - 200f * s) * 0.5f, ry, 200f * s, 48f * s);
            // Take back only works with something in the hand and no drag under way.
            bool canGive = mine > 0 && _drag < 0;
            Bevel(give, canGive ? (give.Contains(_mouse) ? _btnHover : _btn) : _btnOff, 4f * s, canGive ? new Color(0.86f, 0.70f, 0.48f) : new Color(0.6f, 0.58f, 0.55f), new Color(0.2f, 0.13f, 0.07f), false);
            Text(give, "Take back", _btnText, canGive ? Cream : new Color(0.75f, 0.73f, 0.7f), true);
            if (canGive && GUI.Button(give, GUIContent.none, GUIStyle.none))
            {
                Net.SendBack(Current);
                Flash("\"Changed your mind?\"");
            }

            ry = give.yMax + 22f * s;
            Text(new Rect(rx, ry, rightW, 30f * s), "Your Pockets", _name, Ink, false);
            ry += 34f * s;
            for (int i = 0; i < items.Length; i++)
            {
                // Slots fill left to right, four per row, each row slotR + 8 px below the last.
                Rect slot = new Rect(rx + (i % Cols) * (slotR + 8f * s), ry + (i / Cols) * (slotR + 8f * s), slotR, slotR);
                Slot(slot, null);
                GrabbableObject item = items[i];
                bool isGem = Wallet.IsGem(item);
                if (isGem && slot.Contains(_mouse) && _drag < 0)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.18f);
                    GUI.DrawTexture(new Rect(slot.x + 6f * s, slot.y + 6f * s, slot.width - 12f * s, slot.height - 12f * s), _white);
                    GUI.color = Color.white;
                }
                // The dragged gem's slot stays empty while the ghost follows the mouse, and items
                // that are not gems are dimmed because they cannot be offered.
                if (item != null && i != _drag)
                {
                    if (!isGem)
                    {
                        GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    }
                    ItemIcon(new Rect(slot.x + 10f * s, slot.y + 10f * s, slot.width - 20f * s, slot.height - 20f * s), item);
                    GUI.color = Color.white;
                }
                // A left press on a gem slot starts a drag; e.Use() marks the event as handled.
                if (isGem && e.type == EventType.MouseDown && e.button == 0 && slot.Contains(_mouse))
                {
                    _drag = i;
                    e.Use();
                }
            }

            // The footer counts the gems the player carries, from Wallet, which is separate from
            // the half units in the peddler's hand.
            int wallet = Wallet.Gems(me);
            Rect walletR = new Rect(panel.x + colW, panel.yMax - 52f * s, panelW - colW * 2f, 40f * s);
            Pixel(new Rect(walletR.x + 6f * s, walletR.y + 4f * s, 32f * s, 32f * s), Icons.Tex("Gem", Icons.Gem));
            string walletWord = "You carry " + wallet + (wallet == 1 ? " gem" : " gems");
            Text(new Rect(walletR.x + 48f * s, walletR.y, walletR.width, walletR.height), walletWord, new GUIStyle(_small) { alignment = TextAnchor.MiddleLeft }, Ink, false);
            // A flash line replaces the leave hint for as long as it lasts.
            string hint = Time.unscaledTime < _flashUntil ? _flash : "[E] or [Esc] to leave";
            Text(new Rect(walletR.x, walletR.y, walletR.width - 6f * s, walletR.height), hint, new GUIStyle(_small) { alignment = TextAnchor.MiddleRight }, InkSoft, false);

            // ----- drag ghost -----
            if (_drag >= 0)
            {
                float gsz = 64f * s;
                // The ghost icon is drawn centred on the cursor at 64 px at 1080p.
                ItemIcon(new Rect(_mouse.x - gsz * 0.5f, _mouse.y - gsz * 0.5f, gsz, gsz), items[_drag]);
                // Any left release ends the drag; only a release over the hand gives the gem.
                if (e.type == EventType.MouseUp && e.button == 0)
                {
                    if (hasDrag)
                    {
                        Give(_drag, me);
                    }
                    _drag = -1;
                    e.Use();
                }
            }
        }

        private static void Flash(string text)
        {
            _flash = text;
            // Each new line replaces the last one and restarts its 2.5 s timer.
            _flashUntil = Time.unscaledTime + 2.5f;
        }

        private static void Give(int slot, PlayerControllerB me)
        {
            // Checks the menu and slot again, because the peddler may have started leaving or the
            // slots may have changed since the drag began.
            if (Current == null || Current.Leaving || me == null || slot < 0 || slot >= me.ItemSlots.Length)
            {
                return;
            }
            GrabbableObject g = me.ItemSlots[slot];
            if (!Wallet.IsGem(g))
            {
                return;
            }
            // The gem leaves the player's slot before the give is sent.
            Wallet.Remove(me, slot);
            Net.SendGive(Current, false);
            Flash("\"Ahh, a good green.\"");
        }

        private static void Buy(int index)
        {
            // Stock and affordability were already checked by OnGUI from this frame's values, so
            // this only guards against a menu that has closed or a peddler that is leaving.
            if (Current == null || Current.Leaving)
            {
                return;
            }
            Current.Play(Snd.Get("trade_ok", Art.Buy()), 0.85f, 1f);
            Net.SendBuy(Current, index);
            Flash("\"A fair trade.\"");
        }
    }
}
