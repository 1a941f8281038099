/*
 * Declares the single call through which the agent posts a credentialed request to a server route.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace RalteNix;
interface IPrintServer
{
    AgentReply Post(string endpoint, string route, string credential, object body);
}
