/*
 * Keeps one shared, lazily created map from font family name to Typeface: callers register a
 * typeface once with AddFont and later look it up by name through the indexer.
 */
using System.Collections.Generic;
using Android.Graphics;

namespace BrineNo.Droid
{
    public class FontCache
    {
        static FontCache instance;
        public static FontCache Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FontCache();
                }
                return instance;
            }
        }

        readonly Dictionary<string, Typeface> typeFaces = new Dictionary<string, Typeface>();

        public void AddFont(string fontFamily, Typeface typeface)
        {
            // The first typeface registered under a name wins; later adds with the same name are
            // ignored instead of throwing.
            if (!typeFaces.ContainsKey(fontFamily))
            {
                typeFaces.Add(fontFamily, typeface);
            }
        }

        public Typeface this[string fontFamily]
        {
            get
            {
                // Unknown names yield null, so callers must check.
                if (!typeFaces.ContainsKey(fontFamily))
                {
                    return null;
                }
                return typeFaces[fontFamily];
            }
        }
    }
}
