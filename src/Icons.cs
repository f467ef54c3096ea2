/*
 * Turns hand-written character maps into small square textures and sprites for shop item icons.
 * Each map is an array of row strings read top to bottom, and each character is looked up in the
 * palette. Tex centres the map in a square RGBA32 texture, flips the rows so that row zero is
 * drawn at the top, and caches the result under the given name. Sprite calls Tex and wraps the
 * shared texture in a new sprite. The name alone is the cache key, so a later call with the same
 * name but a different map gets back the first texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanternPeddler
{
    // Tiny palette pixel art for shop items. Each icon is a readable character map (top row first);
    // '.' / unmapped characters are transparent. No external art assets exist, so everything is
    // drawn procedurally at low resolution with Point filtering for that crisp pixel-art look.
    internal static class Icons
    {
        /// <summary>
        /// Palette lookup used by Tex. Keys are case-sensitive, so 'K' and 'k' are different
        /// colours. Any character missing here, including '.', is skipped, and that pixel stays
        /// transparent. Every colour here is fully opaque.
        /// </summary>
        private static readonly Dictionary<char, Color32> Pal = new Dictionary<char, Color32>
        {
            { 'K', new Color32(40, 36, 34, 255) },    // near-black outline
            { 'k', new Color32(70, 58, 50, 255) },    // dark outline / shadow
            { 'R', new Color32(120, 66, 38, 255) },   // warm brown mid-shade
            { 'Y', new Color32(255, 204, 84, 255) },  // warm gold
            { 'O', new Color32(255, 138, 40, 255) },  // orange
            { 'L', new Color32(255, 246, 214, 255) }, // warm white / glow
            { 'G', new Color32(38, 200, 86, 255) },   // bright green
            { 'g', new Color32(14, 96, 40, 255) },    // dark green
            { 'W', new Color32(176, 132, 78, 255) },  // wood light
            { 'w', new Color32(104, 72, 40, 255) },   // wood dark
            { 'B', new Color32(214, 170, 64, 255) },  // brass light
            { 'b', new Color32(140, 100, 32, 255) },  // brass dark
            { 'C', new Color32(160, 112, 60, 255) },  // crate/clay tan
            { 'U', new Color32(196, 150, 48, 255) },  // gold fleck
            { 'D', new Color32(74, 52, 30, 255) },    // deep brown
            { 'S', new Color32(150, 150, 150, 255) }, // stone light
            { 's', new Color32(90, 90, 92, 255) },    // stone dark
            { 'r', new Color32(200, 50, 40, 255) },   // red
            { 'P', new Color32(150, 90, 230, 255) },  // purple
            { 'M', new Color32(176, 226, 194, 255) }, // pale sage (fake gem)
            { 'm', new Color32(92, 140, 110, 255) },  // dull sage / hue
        };

        /// <summary>
        /// Textures built so far, keyed by the name passed to Tex and not by the map contents. An
        /// entry whose texture has since been destroyed is rebuilt on the next call and then
        /// overwritten.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache =
            new Dictionary<string, Texture2D>();

        // ---- art (row strings are TOP -> BOTTOM) ----

        internal static readonly string[] Lantern = // Glowlantern
        {
            "......KKKK......",
            ".....K....K.....",
            "......KKKK......",
            "....RRRRRRRR....",
            "....K.YYYY.K....",
            "....K.YLLY.K....",
            "....KYLLLLYK....",
            "....KYOLLOYK....",
            "....K.OYYO.K....",
            "....K.OOOO.K....",
            "....RRRRRRRR....",
            "...RRRRRRRRRR...",
        };

        /// <summary>
        /// The 'w' stem at the top reuses the dark wood colour. The 'L' streak down the left side
        /// gives the highlight.
        /// </summary>
        internal static readonly string[] Bell = // Alarm Bell
        {
            ".......ww.......",
            ".......ww.......",
            "......bBBb......",
            ".....bBBBBb.....",
            ".....BBLBBB.....",
            "....bBLBBBBb....",
            "....BBLBBBBB....",
            "....BBBBBBBB....",
            "...bBBBBBBBBb...",
            "..bBBBBBBBBBBb..",
            "..bbbbbbbbbbbb..",
            ".......bb.......",
        };

        /// <summary>
        /// A 16 by 11 map. In Tex it gets a 16 pixel square with 2 blank rows above and 3 below,
        /// because the leftover of 5 is halved with integer division.
        /// </summary>
        internal static readonly string[] Charm = // Promise Charm (gem + specks)
        {
            "......kkkk......",
            ".....k....k.....",
            ".....k....k.....",
            "......k..k......",
            ".......BB.......",
            "......BGGB......",
            ".....BGLGGB.....",
            "....BGLGGGGB....",
            ".....BGGGGB.....",
            "......BGGB......",
            ".......BB.......",
        };

        /// <summary>
        /// The tallest 16-wide map, with 13 rows. Tex gives it offY = (16 - 13) / 2 = 1, so there
        /// is one blank row on top and two underneath.
        /// </summary>
        internal static readonly string[] Mystery = // Mystery ball
        {
            "......wwww......",
            ".......ww.......",
            "......WWWW......",
            ".....WWWWWW.....",
            "....WWWLLWWW....",
            "...WWWLWWLWWW...",
            "...WWWWWWLWWW...",
            "...WWWWWLWWWW...",
            "...WWWWLWWWWW...",
            "...WWWWWWWWWW...",
            "...WWWWLWWWWW...",
            "....WWWWWWWW....",
            ".....wwwwww.....",
        };

        internal static readonly string[] Crate = // Soup Crate
        {
            "....LLLLLLLL....",
            "...LLLLLLLLLL...",
            "..LL..L..L..LL..",
            "..k..k....k..k..",
            "...k..k..k..k...",
            "....k.k..k.k....",
            ".....kCCCCk.....",
            "....CCCCCCCC....",
            "....CwCCCCwC....",
            "....CCwCCwCC....",
            "....CCCwwCCC....",
            "....CCwCCwCC....",
            "....CwCCCCwC....",
            "....CCCCCCCC....",
        };

        internal static readonly string[] Bug = // Scanner Bug
        {
            ".....D....D.....",
            "......D..D......",
            ".....UUUUUU.....",
            "....UUKUUKUU....",
            "....UUUUUUUU....",
            "...DUUUUUUUUD...",
            "..D.UUUUUUUU.D..",
            "...DUUUUUUUUD...",
            "..D.UUUUUUUU.D..",
            "....UUUUUUUU....",
            ".....UUUUUU.....",
            "......UUUU......",
        };

        /// <summary>
        /// The 'S' and 's' rows form the stone-coloured screw base under the yellow glass.
        /// </summary>
        internal static readonly string[] Bulb = // Ration Bulb
        {
            ".....LLLLLL.....",
            "....LYYYYYYL....",
            "...LYYLLYYYYL...",
            "...LYLYYYYYYL...",
            "...LYYYYYYYYL...",
            "...LYYYYYYYYL...",
            "....LYYYYYYL....",
            ".....LYYYYL.....",
            "......SSSS......",
            "......ssss......",
            "......SSSS......",
            ".......ss.......",
        };

        /// <summary>
        /// The four 'L' crosses in the corners are sparkles around a green coin. The lower pair
        /// sits one column further left than the upper pair.
        /// </summary>
        internal static readonly string[] Lucky = // Lucky Coin (on credits)
        {
            "..L..........L..",
            ".LLL........LLL.",
            "..L....gg....L..",
            "......gLGg......",
            ".....gLGGGg.....",
            "....gLGGGGGg....",
            ".....gGGGGg.....",
            "......gGGg......",
            ".......gg.......",
            "..L.........L...",
            ".LLL.......LLL..",
            "..L.........L...",
        };

        internal static readonly string[] Dowser = // Dowser Rod
        {
            "...w........w...",
            "...w........w...",
            "....w......w....",
            ".....w....w.....",
            "......w..w......",
            ".......ww.......",
            ".......ww.......",
            ".......ww.......",
            "......gGGg......",
            ".....gGLGGg.....",
            "......gGGg......",
            ".......gg.......",
        };

        /// <summary>
        /// Only 11 rows, so Tex pads it to a 16 by 16 square with 2 blank rows above and 3 below.
        /// </summary>
        internal static readonly string[] Hourglass = // Suit Hourglass
        {
            "...bBBBBBBBb....",
            "....w......w....",
            "....wYYYYYYw....",
            ".....wYYYYw.....",
            "......wYYw......",
            ".......YY.......",
            "......w..w......",
            ".....w.YY.w.....",
            "....w.YYYY.w....",
            "....wYYYYYYw....",
            "...bBBBBBBBBb...",
        };

        internal static readonly string[] Rift = // Rift Lens
        {
            "......kkkk......",
            ".....k....k.....",
            "......k..k......",
            ".......BB.......",
            "......BPPB......",
            ".....BPLPPB.....",
            "....BPLPPPPB....",
            ".....BPPPPB.....",
            "......BPPB......",
            ".......BB.......",
        };

        /// <summary>
        /// Only 8 rows in a 16-wide map, so offY is 4. The bowl sits in the vertical middle of the
        /// square, with 4 empty rows above and below.
        /// </summary>
        internal static readonly string[] Stew = // Ration Stew (bowl + steam)
        {
            ".....L..L.......",
            "......L..L......",
            ".....L..L.......",
            "..ssssssssssss..",
            "..sOOrOOOOrOOs..",
            "...sOOOOrOOOs...",
            "...ssssssssss...",
            "....ssssssss....",
        };

        internal static readonly string[] Seed = // Seed Pouch
        {
            ".......G........",
            "......GgG.GG....",
            ".......g.Gg.....",
            ".......gg.......",
            "......DDDD......",
            ".....DwwwwD.....",
            ".....DwWwwD.....",
            ".....DwwwwD.....",
            "......DDDD......",
        };

        /// <summary>
        /// The only map whose rows reach the last column. The 'D' and 'w' marks at the right edge
        /// of the lower rows form the short mouthpiece.
        /// </summary>
        internal static readonly string[] Flute = // Pitch Flute (round body)
        {
            "....bBBBBb......",
            "..bBUUUUUUBb....",
            ".bBUKUKUKUUBb...",
            ".BUKUUUUUUKUB...",
            "bBUUUUBBUUUUBb..",
            "BUKUUBbbBUUKUB..",
            "BUUUUBbbBUUUUB..",
            "bBUKUUBBUUKUBbDD",
            ".BUUUUUUUUUUBDDw",
            ".bBUKUKUKUUBb.Dw",
            "..bBUUUUUUBb....",
            "....bBBBBb......",
        };

        internal static readonly string[] Scroll = // Hint Scroll
        {
            "..wWWWWWWWWWw...",
            "..WLLLLLLLLLW...",
            "...LKKLKKKLL....",
            "...LLLLLLLLL....",
            "...LKKKLKKLL....",
            "...LLLLLLLLL....",
            "...LKKLKKKKL....",
            "..WLLLLLLLLLW...",
            "..wWWWWWWWWWw...",
        };

        /// <summary>
        /// A 12 by 7 map. It becomes a 12 pixel square with offY = (12 - 7) / 2 = 2, leaving 2
        /// blank rows above and 3 below.
        /// </summary>
        internal static readonly string[] Gem = // real store gem
        {
            "....gggg....",
            "...gLGGGg...",
            "..gLGGGGGg..",
            "..gGGGGGGg..",
            "...gGGGGg...",
            "....gGGg....",
            ".....gg.....",
        };

        /// <summary>
        /// Same outline as Gem, but drawn in the sage 'M' and 'm' colours with a brass 'B' band
        /// across the middle row.
        /// </summary>
        internal static readonly string[] FakeGem = // Suspicious Gem (sage hue)
        {
            "....mmmm....",
            "...mLMMMm...",
            "..mLMMMMMm..",
            "..BBBBBBBB..",
            "...mMMMMm...",
            "....mMMm....",
            ".....mm.....",
        };

        /// <summary>
        /// A 10 by 11 map. The square is 11 pixels, so offX = (11 - 10) / 2 = 0, and the spare
        /// transparent column ends up on the right.
        /// </summary>
        internal static readonly string[] Flask = // Trap Flask (round + stopper)
        {
            "....WW....",
            "....WW....",
            "...BBBB...",
            "..CCCCCC..",
            ".CCCCCCCC.",
            ".DDDDDDDD.",
            ".DDDOODDD.",
            ".DDDOODDD.",
            ".CCCCCCCC.",
            ".CCCCCCCC.",
            "..BBBBBB..",
        };

        internal static readonly string[] Compass = // Fortune Compass
        {
            "....BB....",
            "...BbbB...",
            "..BLLLLB..",
            ".BLLLOLLB.",
            ".BLLOOLLB.",
            ".BLLsLLLB.",
            ".BLsLLLLB.",
            "..BLLLLB..",
            "...BBBB...",
        };

        internal static readonly string[] Pouch = // Borrowed Pouch
        {
            "....kk....",
            "...wWWw...",
            "....ww....",
            "..WWWWWW..",
            ".WWWBBWWW.",
            ".WWBYYBWW.",
            ".WWBYYBWW.",
            ".WWWBBWWW.",
            "..WWWWWW..",
        };

        internal static readonly string[] Moon = // Waning Moon
        {
            "...YYY....",
            "..YYK.....",
            ".YYK....L.",
            ".YY....LL.",
            ".YY.....L.",
            ".YYK......",
            "..YYKK....",
            "...YYYY...",
        };

        /// <summary>
        /// A 10 by 9 map, so the texture is 10 pixels square with offY 0. The only padding is one
        /// blank row at the bottom.
        /// </summary>
        internal static readonly string[] Key = // Skeleton Key
        {
            "..BBB.....",
            ".B...B....",
            ".B...B....",
            "..BBB.....",
            "...B......",
            "...B......",
            "...BBB....",
            "...B......",
            "...BB.....",
        };

        internal static readonly string[] Sparkle = // Polish
        {
            "....L.....",
            "....L.....",
            "...LYL....",
            "LLLYYYLLL.",
            "...LYL....",
            "....L.....",
            "....L.....",
        };

        internal static readonly string[] Clock = // Scanner Calibration
        {
            "..BBBBB...",
            ".BLLLLLB..",
            "BLLLKLLLB.",
            "BLLLKLLLB.",
            "BLLLKKKLB.",
            "BLLLLLLLB.",
            ".BLLLLLB..",
            "..BBBBB...",
        };

        internal static readonly string[] Geode = // Spawn Forecast
        {
            "...ssss...",
            "..sSSSSs..",
            ".sSgGGgSs.",
            ".sSGLGGSs.",
            ".sSgGGgSs.",
            "..sSSSSs..",
            "...ssss...",
        };

        internal static readonly string[] Refresh = // Refresh Curtain
        {
            "...OOOO...",
            "..O....OO.",
            ".O....OOO.",
            ".O........",
            "........O.",
            ".OOO....O.",
            ".OO....O..",
            "...OOOO...",
        };

        /// <summary>
        /// A 10 by 10 map is already square, so Tex places it with no offset in either direction.
        /// </summary>
        internal static readonly string[] Torch = // light
        {
            "....OY....",
            "...OYYO...",
            "...OYYO...",
            "....OO....",
            "....WW....",
            "....ww....",
            "....ww....",
            "....ww....",
            "....DD....",
            "....DD....",
        };

        /// <summary>
        /// Drawn only in 'K', pointing right. The tip is in the ninth column and the last column
        /// stays empty.
        /// </summary>
        internal static readonly string[] Arrow = // buy-direction arrow
        {
            ".....K....",
            ".....KK...",
            "KKKKKKKK..",
            "KKKKKKKKK.",
            "KKKKKKKK..",
            ".....KK...",
            ".....K....",
        };

        // ---- builder ----

        internal static Texture2D Tex(string name, string[] map)
        {
            // Return the cached texture only when Unity still considers it alive. A destroyed
            // texture compares equal to null, which sends control on to rebuild it.
            Texture2D cached;
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;

            // w is the longest row, not the first row. A shorter row only fills its own columns,
            // and the rest of its width stays transparent.
            int rows = map.Length;
            int w = 0;
            foreach (string r in map) w = Mathf.Max(w, r.Length);
            // make it square (larger of the two) so the auto-fit scale and aspect behave.
            int size = Mathf.Max(w, rows);

            // No mipmaps are created, so the icon is only ever sampled at its native resolution.
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            // Clamp stops edge pixels from picking up colour wrapped in from the opposite side
            // when scaled.
            t.wrapMode   = TextureWrapMode.Clamp;

            // The default Color32 is (0,0,0,0), fully transparent black, so every pixel that is
            // never written stays see-through.
            Color32[] pixels = new Color32[size * size]; // zero-initialised == transparent
            // Pad each row to the common width and each column to the square; '.' stays transparent.
            int offX = (size - w) / 2;
            // Centring offsets. Integer division sends an odd leftover to the right and bottom.
            // For example, rows = 7 in a 12 square gives offY = 2, so the map fills rows 2 to 8
            // counted from the top.
            int offY = (size - rows) / 2;
            for (int r = 0; r < rows; r++)
            {
                string row = map[r];
                for (int c = 0; c < row.Length; c++)
                {
                    Color32 col;
                    // Characters without a palette entry, such as '.' or a space, are skipped
                    // rather than written as black.
                    if (!Pal.TryGetValue(row[c], out col)) continue;
                    int x = c + offX;
                    // The pixel array passed to SetPixels32 starts at the bottom row, so the
                    // top-down map row is flipped. For example, Lantern row 0 with offY 2 in a 16
                    // square lands at y = 16 - 1 - 2 = 13.
                    int y = (size - 1 - (r + offY));
                    pixels[y * size + x] = col;
                }
            }
            t.SetPixels32(pixels);
            // Apply uploads the pixel array to the GPU. Without it, the texture would not show the
            // pixels just set.
            t.Apply();
            // HideAndDontSave keeps the generated texture out of the hierarchy, out of saved
            // scenes, and out of unused-asset unloading, so cached entries normally stay valid.
            t.hideFlags = HideFlags.HideAndDontSave;
            // An indexer assignment, so it replaces a stale entry for a destroyed texture instead
            // of throwing on the duplicate key.
            Cache[name] = t;
            return t;
        }

        internal static Sprite Sprite(string name, string[] map)
        {
            // The texture comes through the cache, but a new Sprite object is created on every
            // call.
            Texture2D t = Tex(name, map);
            // The rect covers the whole square texture and the pivot is its centre. At 16 pixels
            // per unit, a 16 pixel icon spans one world unit and a 10 pixel icon spans 0.625.
            Sprite s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                new Vector2(0.5f, 0.5f), 16f);
            // The prefix marks generated sprites by name. For example, the name "Bell" becomes
            // "LP_Bell".
            s.name = "LP_" + name;
            UnityEngine.Object.DontDestroyOnLoad(s);
            return s;
        }
    }
}
