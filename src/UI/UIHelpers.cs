/*
 * Shared HUD helpers: a generated rounded-corner sprite, a font lookup with fallbacks, player
 * colour and name lookups, colour-to-hex conversion, tag stripping, and a stat-row formatter that
 * picks one of three rich-text layouts from estimated text lengths. The sprite and the font are
 * built or found once and cached in static fields.
 */
using System;
using UnityEngine;
using TMPro;
using ModernStatsHUD.Stats;
using ModernStatsHUD.Configuration;

namespace ModernStatsHUD.UI
{
    public static class UIHelpers
    {
        private static Sprite _roundedSprite;
        private static TMP_FontAsset _cachedFont;

        // Create a high-quality rounded 9-slice sprite programmatically
        public static Sprite GetRoundedSprite()
        {
            if (_roundedSprite != null) return _roundedSprite;

            // A 32-pixel white square with 8-pixel rounded corners; the equal 9-slice border keeps
            // the corners unstretched when an Image draws it Sliced, and the white lets
            // Image.color tint it.
            int res = 32;
            int borderRadius = 8;
            int border = 8;
            
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color[] pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float alpha = 1.0f;
                    // dx and dy measure depth into a corner zone, from 8 at the outer pixel to 1
                    // next to the straight part, and are 0 elsewhere: x 0 gives 8, x 7 gives 1, x
                    // 24 gives 24 - 23 = 1, x 31 gives 8.
                    float dx = (x < borderRadius) ? borderRadius - x :
                               (x >= res - borderRadius) ? x - (res - borderRadius - 1) : 0;
                    float dy = (y < borderRadius) ? borderRadius - y :
                               (y >= res - borderRadius) ? y - (res - borderRadius - 1) : 0;

                    // Only pixels inside both zones fade, and the +0.5 gives a soft edge about one
                    // pixel wide: (0,0) has distance 11.3 and alpha 0, (1,4) has 8.06 and alpha
                    // 0.44, and (3,3) has 7.07, clamped to 1.
                    if (dx > 0 && dy > 0)
                    {
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        alpha = Mathf.Clamp01(borderRadius - dist + 0.5f);
                    }

                    pixels[y * res + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            // No mipmaps, and the CPU copy of the pixels is released after upload, so the texture
            // cannot be read back.
            tex.Apply(false, true);

            _roundedSprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            return _roundedSprite;
        }

        /// <summary>
        /// Tries three sources in order and stops at the first hit; an exception in one step moves
        /// on to the next. A found font is cached, but a null result is not, so later calls search
        /// again.
        /// </summary>
        public static TMP_FontAsset GetDefaultTMPFont()
        {
            if (_cachedFont != null) return _cachedFont;

            // Try global TMP settings
            try
            {
                if (TMP_Settings.defaultFontAsset != null)
                {
                    _cachedFont = TMP_Settings.defaultFontAsset;
                    return _cachedFont;
                }
            }
            catch { }

            // Search for existing text objects to copy their font
            try
            {
                var existingTmp = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
                if (existingTmp != null && existingTmp.font != null)
                {
                    _cachedFont = existingTmp.font;
                    return _cachedFont;
                }
            }
            catch { }

            // Fallback search for any font asset in resources
            try
            {
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (fonts != null && fonts.Length > 0)
                {
                    // Prefer a Liberation font if present
                    foreach (var f in fonts)
                    {
                        // A case-insensitive substring match on the asset name; with no match the
                        // first asset found is used.
                        if (f != null && f.name != null && f.name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _cachedFont = f;
                            return _cachedFont;
                        }
                    }
                    _cachedFont = fonts[0];
                    return _cachedFont;
                }
            }
            catch { }

            return null;
        }

        /// <summary>The player's skin colour, or sky blue when it cannot be read.</summary>
        public static Color GetPlayerColor(Player player)
        {
            Color pColor = new Color(0.22f, 0.74f, 0.97f); // Default sky blue
            try
            {
                var skinColors = PlayerSkinBank.GetPlayerSkinColors(player.playerID);
                // A colour with alpha of 0.1 or less is treated as unreadable and the default is
                // kept.
                if (skinColors != null && skinColors.color.a > 0.1f)
                    pColor = skinColors.color;
            }
            catch { }
            return pColor;
        }

        /// <summary>The player's network nickname, else "PLAYER n".</summary>
        public static string GetPlayerName(Player player)
        {
            string name = $"PLAYER {player.playerID + 1}";
            try
            {
                if (player.data.view != null && player.data.view.Owner != null && !string.IsNullOrEmpty(player.data.view.Owner.NickName))
                    name = player.data.view.Owner.NickName;
            }
            catch { }
            return name;
        }

        public static string ColorToHex(Color color)
        {
            // The Color32 conversion scales each channel to 0-255, and alpha is dropped: Color(1,
            // 0, 0, 0.5) becomes #FF0000.
            Color32 c = color;
            return $"#{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        /// <summary>
        /// Drops every character from a '&lt;' through the next '&gt;', so "&lt;b&gt;+5&lt;/b&gt;"
        /// becomes "+5"; a stray '&gt;' is also dropped, and an unclosed '&lt;' removes the rest of
        /// the string.
        /// </summary>
        public static string StripTags(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            // fast simple tag removal
            var result = new System.Text.StringBuilder(input.Length);
            bool inTag = false;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) result.Append(c);
            }
            return result.ToString();
        }

        // Format stat list cleanly
        public static string FormatStatRow(StatEntry entry, string deltaBadge, float availableWidth, float fontSize)
        {
            // Tries the value at 52% of the line, then at 65%, then on a second row, returning the
            // first layout whose estimated lengths fit; a null entry gives an empty string.
            if (entry == null) return string.Empty;

            string catColorHex = entry.Category switch
            {
                StatCategory.Vitality => "#38BDF8",  // Sky
                StatCategory.Weapon => "#F59E0B",    // Amber
                StatCategory.Mobility => "#10B981",  // Emerald
                StatCategory.Modded => "#C084FC",    // Violet
                _ => "#94A3B8"
            };

            string label = entry.Label ?? string.Empty;
            string valueStr = entry.ValueString ?? string.Empty;
            string badge = deltaBadge ?? string.Empty;

            // Calculate character capacities
            float safeWidth = Mathf.Max(180f, availableWidth - 28f);
            float charWidth = Mathf.Max(6.0f, fontSize * 0.52f);
            // Width is floored at 180 and glyph width at 6. At width 300 and size 13.5 that is 272
            // / 7.02, so 38 characters per line.
            int charsPerLine = Mathf.FloorToInt(safeWidth / charWidth);

            int cleanBadgeLen = StripTags(badge).Trim().Length;
            // Counts only the badge's visible characters, plus one when a badge is present.
            int valueWithBadgeLen = valueStr.Length + (cleanBadgeLen > 0 ? cleanBadgeLen + 1 : 0);
            int labelLen = label.Length;

            // Layout Level 1: Side-by-side if label + value fit in half width
            int slotRight = Mathf.FloorToInt(charsPerLine * 0.50f);
            // With 38 characters per line this allows a label up to 19 and a value plus badge up
            // to 18.
            int maxLeftForRight = charsPerLine - slotRight - 1;

            if (labelLen <= slotRight && valueWithBadgeLen <= maxLeftForRight)
            {
                return $"<color={catColorHex}><b>{label}</b></color><pos=52%><color=#F8FAFC><b>{valueStr}</b></color>{badge}</pos>";
            }

            // Layout Level 2: Side-by-side if label + value fit in 63% width
            int slotRight2 = Mathf.FloorToInt(charsPerLine * 0.63f);
            // Moving the value to 65% trades value room for label room: with 38 characters a label
            // may reach 23 but the value only 14, so a 22-character label with a 10-character
            // value lands here.
            int maxLeftForRight2 = charsPerLine - slotRight2 - 1;

            if (labelLen <= slotRight2 && valueWithBadgeLen <= maxLeftForRight2)
            {
                return $"<color={catColorHex}><b>{label}</b></color><pos=65%><color=#F8FAFC><b>{valueStr}</b></color>{badge}</pos>";
            }

            // Layout Level 3: Two rows
            return $"<color={catColorHex}><b>{label}</b></color>\n  <color=#38BDF8>></color> <color=#F8FAFC><b>{valueStr}</b></color>{badge}";
        }
    }
}
