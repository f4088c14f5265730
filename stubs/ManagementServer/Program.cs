// Stand-in for the management server, on 127.0.0.1 at the port given:
//   ManagementServer <port> <settings.json> <stun.json> <folder>
// POST api/agent/settings      answers the settings file (read afresh at each request); once the agent has sent a new
//                              session, its id is the answer's rdpParams.repeaterId, as the server keeps it
// POST api/agent/stun          answers the STUN file
// POST api/agent/session       takes the agent's new session id
// POST api/agent/sessiondetails takes a session report; one without sessionId is refused (400)
// POST api/agent/recording?sessionId=..&agentId=..  takes a recording, saved as <folder>/recordings/<sessionId>
// Every request is logged, one line each ("<request> <body>"), to <folder>/received.log.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
string settingsFile = args[1], stunFile = args[2], folder = args[3];
string? session = null;
Directory.CreateDirectory(Path.Combine(folder, "recordings"));
Console.WriteLine($"Management server stand-in on http://127.0.0.1:{args[0]}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    string name = request.Url!.AbsolutePath.Replace("/api/agent/", "");
    byte[] body;
    using (var memory = new MemoryStream())
    {
        request.InputStream.CopyTo(memory);
        body = memory.ToArray();
    }
    string text = name == "recording" ? request.Url.Query : Encoding.UTF8.GetString(body);
    File.AppendAllText(Path.Combine(folder, "received.log"), name + " " + text + "\n");
    Console.WriteLine(name + " " + text);
    string answer = "";
    int status = 200;
    try
    {
        switch (name)
        {
            case "settings":
                var settings = JsonNode.Parse(File.ReadAllText(settingsFile))!;
                if (session != null && settings["rdpParams"] != null)
                    settings["rdpParams"]!["repeaterId"] = session;
                answer = settings.ToJsonString();
                break;
            case "stun":
                answer = File.ReadAllText(stunFile);
                break;
            case "session":
                session = (string?)JsonNode.Parse(text)?["sessionId"];
                break;
            case "sessiondetails":
                if (string.IsNullOrEmpty((string?)JsonNode.Parse(text)?["sessionId"]))
                    status = 400;
                break;
            case "recording":
                File.WriteAllBytes(Path.Combine(folder, "recordings", Path.GetFileName(request.QueryString["sessionId"]!)), body);
                break;
            default:
                status = 404;
                break;
        }
    }
    catch (Exception ex)
    {
        status = 500;
        answer = ex.Message;
    }
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
