/*
 * Tests the font cache: a family added twice keeps its first typeface, and lookup by family name
 * is exact, so a different case or an unregistered name returns null.
 */
using Android.Graphics;
using BrineNo.Droid;
using Xunit;

namespace BrineNo.Tests
{
    public class FontCacheTests
    {
        [Fact]
        public void AddingAFamilyTwiceKeepsTheFirstTypeface()
        {
            var cache = new FontCache();
            var first = new Typeface();

            cache.AddFont("Lato", first);
            cache.AddFont("Lato", new Typeface());

            Assert.Same(first, cache["Lato"]);
        }

        [Fact]
        public void AnUnknownFamilyGivesNull()
        {
            var cache = new FontCache();
            cache.AddFont("Lato", new Typeface());

            Assert.Null(cache["lato"]);
            Assert.Null(cache["Roboto"]);
        }
    }
}
