/*
 * Holds one queued order operation as public fields: id, text body, status string and numeric
 * version.
 */
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace RalteNix {
    internal sealed class OpOffline { public string id; public string corpo; public string estado; public long versao; }
}
