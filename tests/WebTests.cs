/*
 * Drives the library's web calls through the ASP.NET pipeline in process. Host lives in an
 * application domain made by ApplicationHost and runs one request per Run call through
 * HttpRuntime. Its Request feeds in a Cookie header and records the Set-Cookie and content type of
 * the response. JobHandler picks the library call from the job query value. Tests chain requests
 * by passing one response's cookie into the next, mostly into a ticket request.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace VelraTra.Tests
{
    // Calls the library as a site's handler does; web.config maps job.ashx to it.
    public class JobHandler : IHttpHandler
    {
        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            string user = context.Request["user"];
            switch (context.Request["job"])
            {
                case "render": new BusinessLayer<ShopContext>().RenderWrite(new { Id = 1, Name = "Books" }); break;
                // A missing role becomes a null role id rather than a parse failure.
                case "role": Extension.SetAuthCookie(user, context.Request["role"] == null ? (int?)null : int.Parse(context.Request["role"]), true); break;
                case "data": Extension.SetAuthCookie(user, context.Request["data"], true); break;
                case "logout": Extension.Logout(); break;
                case "ticket":
                    var ticket = Extension.GetTicket();
                    // Name and user data are joined with a bar, so empty user data still leaves
                    // the bar, as in bob|.
                    context.Response.Write(ticket == null ? "none" : ticket.Name + "|" + ticket.UserData);
                    break;
            }
        }
    }

    // Runs one request inside System.Web's own in-process host, as a web server does.
    public class Host : MarshalByRefObject
    {
        class Request : SimpleWorkerRequest
        {
            public string Cookie, SetCookie, ContentType;

            public Request(string query, TextWriter output) : base("job.ashx", query, output) { }

            public override string GetKnownRequestHeader(int index)
            {
                // Only the Cookie header is replaced, and all others come from the base request.
                return index == HeaderCookie ? Cookie : base.GetKnownRequestHeader(index);
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Values are recorded as well as passed on, so Run can return them, and a later
                // Set-Cookie overwrites an earlier one.
                if (index == HeaderSetCookie) SetCookie = value;
                if (index == HeaderContentType) ContentType = value;
                base.SendKnownResponseHeader(index, value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Set-Cookie") SetCookie = value;
                base.SendUnknownResponseHeader(name, value);
            }
        }

        // Gives back the body, the last Set-Cookie value and the content type.
        public string[] Run(string query, string cookie)
        {
            var body = new StringWriter();
            var request = new Request(query, body) { Cookie = cookie };
            HttpRuntime.ProcessRequest(request);
            return new[] { body.ToString(), request.SetCookie, request.ContentType };
        }
    }

    public class WebTests
    {
        /// <summary>
        /// Host derives from MarshalByRefObject because it is created in another application domain
        /// and called through a proxy. Trimming the trailing slash makes GetDirectoryName drop the
        /// last folder, so /x/bin/ gives /x.
        /// </summary>
        static readonly Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/",
            Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')));

        // The cookie a browser sends back: the name=value part of Set-Cookie.
        static string Cookie(string[] response) { return response[1].Split(';')[0]; }

        static string Ticket(string cookie) { return host.Run("job=ticket", cookie)[0]; }

        [Fact]
        public void RenderWriteWritesJson()
        {
            var response = host.Run("job=render", null);
            Assert.Equal("{\"Id\":1,\"Name\":\"Books\"}", response[0]);
            Assert.StartsWith("application/json", response[2]);
        }

        [Fact]
        public void SetAuthCookieWithARoleIdGivesATicketWithIt()
        {
            Assert.Equal("ann|3", Ticket(Cookie(host.Run("job=role&user=ann&role=3", null))));
            Assert.Equal("bob|", Ticket(Cookie(host.Run("job=role&user=bob", null))));
        }

        [Fact]
        public void SetAuthCookieWithUserDataGivesATicketWithIt()
        {
            Assert.Equal("ann|editor", Ticket(Cookie(host.Run("job=data&user=ann&data=editor", null))));
        }

        [Fact]
        public void WithNoCookieOrAfterLogoutThereIsNoTicket()
        {
            string cookie = Cookie(host.Run("job=role&user=ann&role=3", null));
            Assert.Equal("none", Ticket(null));
            // Logout is sent with the login cookie and answers with a cookie whose value is empty,
            // so it ends right after AUTH=.
            string emptied = Cookie(host.Run("job=logout", cookie));
            Assert.EndsWith("AUTH=", emptied);
            Assert.Equal("none", Ticket(emptied));
        }
    }
}
