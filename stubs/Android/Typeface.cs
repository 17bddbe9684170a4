// Stands in for Android.Graphics.Typeface, the Android font handle that FontCache keeps by family
// name. FontCache only stores and returns typefaces, so the stand-in carries nothing.
namespace Android.Graphics
{
    public class Typeface
    {
    }
}
