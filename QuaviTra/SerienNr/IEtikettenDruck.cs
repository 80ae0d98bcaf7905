/*
 * Declares two methods whose trailing parameters default to null, so callers may omit
 * formularOrdner and parameter.
 */
using System.Collections.Generic;

namespace QuaviTra.SerienNr
{
    public interface IEtikettenDruck
    {
        void Designer(string formularOrdner = null, IDictionary<string, string> parameter = null);

        void Drucken(string formularDatei, string produktionID, string formularOrdner = null, IDictionary<string, string> parameter = null);
    }
}
