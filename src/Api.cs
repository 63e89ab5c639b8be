/*
 * Wraps the gateway's JSON web API. Login posts the credentials and keeps the returned bearer
 * token and gateway address in the instance, and later calls reuse both through Call. Call sends a
 * GET when there is no body and a JSON POST otherwise. An error response that carries a body
 * becomes a GatewayException holding the server's code and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Bririlix
{
    sealed class Api
    {
        string gateway, token;
        public string FullName;
        public List<AppInfo> Apps;

        public string DownloadPageUrl => gateway + "/download";

        public static Api Login(string gateway, string user, string password)
        {
            var api = new Api { gateway = gateway };
            var answer = api.Call("/api/login", new { user, password });
            api.token = Json.Str(answer, "token", "");
            api.FullName = Json.Str(answer, "name", user);
            // The apps entry is converted by the serializer into a list of AppInfo objects.
            api.Apps = new JavaScriptSerializer().ConvertToType<List<AppInfo>>(answer["apps"]);
            return api;
        }

        public Dictionary<string, object> RequestTicket(string id) => Call("/api/ticket", new { app = id });

        public Dictionary<string, object> CheckUpdate() => Call("/api/update?version=" + typeof(Api).Assembly.GetName().Version.ToString(3), null);

        Dictionary<string, object> Call(string path, object body)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers["Content-Type"] = "application/json";
                web.Headers["Authorization"] = "Bearer " + token;
                try
                {
                    return Json.Parse(body == null ? web.DownloadString(gateway + path) : web.UploadString(gateway + path, Json.Write(body)));
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // Only failures that came with an HTTP response reach here. A failed
                    // connection has no response, so it propagates as a plain WebException.
                    var refusal = Json.Parse(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                    throw new GatewayException(Json.Str(refusal, "error", ""), Json.Str(refusal, "message", ex.Message));
                }
            }
        }
    }

    sealed class AppInfo
    {
        public string Id, Name, Server;
    }

    sealed class GatewayException : Exception
    {
        public readonly string Code;

        public GatewayException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
