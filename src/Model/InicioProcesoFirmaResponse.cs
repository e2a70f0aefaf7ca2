/*
 * Fields parsed from a started signing process by SignManager.ObtenerUrlsFirma; DocumentsContent
 * and DocumentsUrl are parallel lists, one entry per document.
 */
using System.Collections.Generic;

namespace WelnoRia.Model
{
    class InicioProcesoFirmaResponse
    {
        internal string SignedId { get; set; }
        internal string UrlSignatureProcess { get; set; }
        internal List<string> DocumentsContent { get; set; }
        internal List<string> DocumentsUrl { get; set; }
        internal string UrlUserRedirectAuthorization { get; set; }
    }
}
