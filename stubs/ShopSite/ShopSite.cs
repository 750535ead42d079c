// Stand-in for the shop website and its image host, which cannot be reached from here: serves the
// files of a folder and nothing else, on two loopback ports. The first speaks HTTP/1.1 for pages,
// the sitemap and the collection pages; the second speaks only HTTP/2 without TLS (prior
// knowledge) for the /pub/cdn/ images, because the image client asks for HTTP/2 exactly.
// Usage: ShopSite [folder] [pagesPort] [imagesPort]; defaults: stubs/shop 5180 5181.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;

namespace Velrero.Stubs.ShopSite;

public static class ShopSite
{
    public static void Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : "stubs/shop";
        int pagesPort = args.Length > 1 ? int.Parse(args[1]) : 5180;
        int imagesPort = args.Length > 2 ? int.Parse(args[2]) : 5181;
        Build(folder, pagesPort, imagesPort).Run();
    }

    /// <summary>
    /// The query string is ignored, a file without an extension is served as HTML, and a missing
    /// file is a 404.
    /// </summary>
    public static WebApplication Build(string folder, int pagesPort, int imagesPort)
    {
        string root = Path.GetFullPath(folder);
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = root });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, pagesPort, listen => listen.Protocols = HttpProtocols.Http1);
            kestrel.Listen(IPAddress.Loopback, imagesPort, listen => listen.Protocols = HttpProtocols.Http2);
        });

        WebApplication app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            ServeUnknownFileTypes = true,
            DefaultContentType = "text/html"
        });
        return app;
    }
}
