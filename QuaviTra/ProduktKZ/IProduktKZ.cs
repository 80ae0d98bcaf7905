/*
 * Declares one operation, SuchenUndDrucken, overloaded to take serNr alone or followed by one or
 * two more strings.
 */
namespace QuaviTra.ProduktKZ
{
    public interface IProduktKZ
    {
        void SuchenUndDrucken(string serNr);
        void SuchenUndDrucken(string serNr, string bestCodeINI);
        void SuchenUndDrucken(string serNr, string bestCodeINI, string prozessModul);
    }
}
