<%@ WebHandler Language="C#" Class="Shop" %>
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Web;
using System.Web.Security;
using Mono.Data.Sqlite;
using VelraTra;

// The site's own DataContext: shop.db through SQLite, standing in for SQL Server.
public class ShopContext : DataContext
{
    public ShopContext() : base(new SqliteConnection("Data Source=" + HttpRuntime.AppDomainAppPath + "shop.db")) { }
}

[Table(Name = "Product")]
public class Product
{
    [Column(IsPrimaryKey = true)] public int Id { get; set; }
    [Column] public string Name { get; set; }
}

// Shop.ashx?do=save (body: URL-encoded JSON), list, delete&ids=[..], login&user=..&role=.., ticket, logout
public class Shop : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        BusinessLayer<ShopContext> layer = new BusinessLayer<ShopContext>();
        HttpRequest request = context.Request;
        switch (request.QueryString["do"])
        {
            case "save":
                layer.RenderWrite(layer.InsertOrUpdate<Product>(new StreamReader(request.InputStream).ReadToEnd()));
                break;
            case "list":
                layer.RenderWrite(layer.List<Product>());
                break;
            case "delete":
                layer.Delete<Product>(request.QueryString["ids"]);
                layer.RenderWrite(layer.List<Product>());
                break;
            case "login":
                Extension.SetAuthCookie(request.QueryString["user"], request.QueryString["role"], true);
                layer.RenderWrite(request.QueryString["user"]);
                break;
            case "ticket":
                FormsAuthenticationTicket ticket = Extension.GetTicket();
                layer.RenderWrite(ticket == null ? null : new { ticket.Name, ticket.UserData });
                break;
            case "logout":
                Extension.Logout();
                layer.RenderWrite(true);
                break;
        }
        layer.Dispose();
    }
}
