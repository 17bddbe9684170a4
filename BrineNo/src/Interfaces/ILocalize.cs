/*
 * Contract to read the current CultureInfo and to set the locale.
 */
using System.Globalization;

namespace BrineNo.Interfaces
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
