// Stand-in for the group web service, which can't be had here: an HttpListener server that
// keeps the groups and their saved drawings in memory and answers the calls of
// Common.WebLinkRestServicecs. Start it with the URL it listens on, the webServiceUrl setting:
//   mono WebLinkServer.exe http://127.0.0.1:8080/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Common;

namespace WebLinkServer
{
    class Program
    {
        class Group
        {
            public GroupInfo info = new GroupInfo();
            public List<string> users = new List<string>();
            public string strokeInfo = "";
        }

        static Dictionary<string, Group> groups = new Dictionary<string, Group>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            int basePathLength = new Uri(args[0]).AbsolutePath.Length;
            Console.WriteLine("WebLinkServer listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    string[] path = context.Request.Url.AbsolutePath.Substring(basePathLength).Split('/').Select(Uri.UnescapeDataString).ToArray();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    answer = Answer(context.Request.HttpMethod, path, context.Request.QueryString, body);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 400;
                    answer = "";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// groups/NAME (GET, POST ?code=&amp;userId=, DELETE), groups/NAME/users/USER (POST, DELETE),
        /// groups/NAME/chief/USER (PUT), strokes/CODE (GET) and strokes/CODE/USER (PUT). A group
        /// call answers the group as JSON, or "" when there is no such group.
        /// </summary>
        static string Answer(string method, string[] path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            if (path[0] == "strokes")
            {
                Group drawn = groups.Values.FirstOrDefault(g => g.info.code == path[1]);
                if (drawn != null && method == "PUT")
                {
                    drawn.strokeInfo = body;
                }
                return drawn == null ? "" : drawn.strokeInfo;
            }
            Group group;
            groups.TryGetValue(path[1], out group);
            string call = (path.Length > 2 ? path[2] + " " : "") + method;
            if (call == "POST")
            {
                group = new Group();
                group.info.name = path[1];
                group.info.code = query["code"];
                group.info.chiefUserId = query["userId"];
                group.users.Add(query["userId"]);
                groups[path[1]] = group;
            }
            else if (call == "DELETE")
            {
                groups.Remove(path[1]);
                return "";
            }
            else if (group == null)
            {
                return "";
            }
            else if (call == "users POST" && !group.users.Contains(path[3]))
            {
                group.users.Add(path[3]);
            }
            else if (call == "users DELETE")
            {
                group.users.Remove(path[3]);
            }
            else if (call == "chief PUT")
            {
                group.info.chiefUserId = path[3];
            }
            group.info.userIdList = group.users.Count == 0 ? "EMPTY_USER_LIST" : string.Join(",", group.users);
            MemoryStream json = new MemoryStream();
            new DataContractJsonSerializer(typeof(GroupInfo)).WriteObject(json, group.info);
            return Encoding.UTF8.GetString(json.ToArray());
        }
    }
}
