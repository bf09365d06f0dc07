using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // A player's name. The game puts it on the label over them as TMP rich text, which may
    // carry tags; these read it out in the forms the rest of the mods need.
    internal static class PlayerNames
    {
        // the game's UI font, taken from a name tag. Looked up now and then until one exists
        private static TMP_FontAsset _font;
        private static float _nextFontLookup;

        /// <summary>
        /// Null when there is no player, no label or only blank text; otherwise the trimmed text
        /// with its open tags closed.
        /// </summary>
        public static string Of(PlayerController player)
        {
            var text = player != null && player.PlayerNameText != null ? player.PlayerNameText.text : null;
            return string.IsNullOrWhiteSpace(text) ? null : ForText(text.Trim());
        }

        // a name that may contain `<` where a tag is not meant
        public static string Plain(string name)
        {
            // A lookalike angle bracket replaces "<", so TMP shows it instead of reading a tag
            // from it.
            return name.Replace("<", "‹");
        }

        // the name with its tags taken out, for anything that draws it somewhere TMP doesn't
        public static string WithoutTags(string name)
        {
            return Tag.Replace(name, "");
        }

        // the name, with the tags it leaves open closed in the right order, so nothing put
        // after it comes out inside them
        public static string ForText(string name)
        {
            var open = new List<string>();
            var noParse = false;
            foreach (Match tag in Tag.Matches(name))
            {
                // A hex colour tag such as "<#ff0000>" opens a colour, so it is counted under
                // "color", and only by a closing "</color>" or "</#...>".
                var tagName = tag.Groups[2].Value == "#" ? "color" : tag.Groups[2].Value.ToLowerInvariant();
                var closing = tag.Groups[1].Value == "/";
                // Inside an open noparse, TMP shows tags as text, so the only tag counted is the
                // one that closes the noparse.
                if (!Closable.Contains(tagName) || (noParse && !(closing && tagName == "noparse")))
                {
                    continue;
                }
                if (closing)
                {
                    // The last one opened is closed, so "<b><i><b>x</b>" leaves b and i still
                    // open.
                    var index = open.LastIndexOf(tagName);
                    if (index >= 0)
                    {
                        open.RemoveAt(index);
                    }
                }
                else
                {
                    open.Add(tagName);
                }
                noParse = open.Contains("noparse");
            }
            var result = new StringBuilder(name);
            // Closed from newest to oldest: "<b><i>x" gains "</i></b>".
            for (var i = open.Count - 1; i >= 0; i--)
            {
                result.Append("</").Append(open[i]).Append('>');
            }
            return result.ToString();
        }

        public static TMP_FontAsset NameTagFont()
        {
            // Looking at most once a second, because FindAnyObjectByType searches the scene and
            // only returns a font once a player is loaded.
            if (_font == null && Time.unscaledTime >= _nextFontLookup)
            {
                _nextFontLookup = Time.unscaledTime + 1;
                var player = UnityEngine.Object.FindAnyObjectByType<PlayerController>();
                if (player != null && player.PlayerNameText != null)
                {
                    _font = player.PlayerNameText.font;
                }
            }
            return _font;
        }

        // the tags TMP documents that take a closing one. Anything else has no effect on the
        // rest of the name, so it is left out of the closing part
        private static readonly HashSet<string> Closable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark",
            "gradient", "cspace", "mspace", "voffset", "alpha", "indent", "line-height",
            "line-indent", "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps",
            "sup", "sub", "width", "margin", "nobr", "link", "style", "noparse"
        };

        // a tag: an opening `<tag ...>`, a closing `</tag>`, and `<#rrggbb>` / `</#...>`.
        // Tags TMP doesn't know would match too, which is why the Closable set is checked
        // before a tag counts
        private static readonly Regex Tag = new Regex(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");
    }
}
