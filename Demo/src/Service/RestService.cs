using System;
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using Demo.AppCode;
using Demo.Model;

namespace Demo.Service
{
    /// <summary>
    /// Requests to the management server
    /// </summary>
    public class RestService
    {
        /// <summary>
        /// Each call gets its own client, disposed here; failures are logged and still returned for
        /// the caller to judge.
        /// </summary>
        private RestResponse Post(string serverURL, string resource, object body)
        {
            using (var client = new RestClient(serverURL))
            {
                var request = new RestRequest(resource, Method.Post);
                request.AddStringBody(JsonConvert.SerializeObject(body), DataFormat.Json);
                var response = client.Execute(request);
                if (!response.IsSuccessful)
                    Program.applog.Error(String.Format("Request {0} failed : {1} {2}", resource, (int)response.StatusCode, response.ErrorMessage ?? response.Content));
                return response;
            }
        }

        //The agent's settings (JSON of RDPResponse / VNCResponse)
        public string GetRDPConfig(string serverURL, Payload payload)
        {
            var response = Post(serverURL, "api/agent/settings", payload);
            // Only this request throws on failure; the refresh pass catches it and tries again
            // next cycle.
            if (!response.IsSuccessful)
                throw new Exception("No settings from " + serverURL + ".");
            return response.Content;
        }

        //Tells the server the agent's new session
        public bool UpdateSession(string serverURL, int agentId, string sessionId)
        {
            // The anonymous object is serialized with the member names agentId and sessionId.
            return Post(serverURL, "api/agent/session", new { agentId, sessionId }).IsSuccessful;
        }

        //The STUN servers (JSON list of STUNDetail)
        public string GetStunConfig(Config agent)
        {
            var response = Post(agent.ServerURL, "api/agent/stun", new { agentId = agent.AgentID });
            // Null when the request fails, so callers must check before parsing.
            return response.IsSuccessful ? response.Content : null;
        }

        //Reports a session, 1 when the server took it, else 0
        public int SendSessionDetails(sessionDetail sessionDetail)
        {
            // Needs OnStart to have run, since oAgent is null before it.
            return Post(Program.oServiceMain.oAgent.ServerURL, "api/agent/sessiondetails", sessionDetail).IsSuccessful ? 1 : 0;
        }

        //Uploads a session's recording
        public bool SendRecordedSession(string sessionId, int agentId, string file)
        {
            using (var client = new RestClient(Program.oServiceMain.oAgent.ServerURL))
            {
                var request = new RestRequest("api/agent/recording", Method.Post);
                request.AddQueryParameter("sessionId", sessionId);
                request.AddQueryParameter("agentId", agentId.ToString());
                // The whole file is read into memory, and a read error propagates to the caller.
                request.AddBody(File.ReadAllBytes(file), ContentType.Binary);
                var response = client.Execute(request);
                Program.applog.Info(String.Format("Recording '{0}' upload : {1}.", file, (int)response.StatusCode));
                return response.IsSuccessful;
            }
        }
    }
}
