// Stand-in for the accelerator appliance's web interface, which these machines lack.
// It does what AcceleratorRestore's calls need and no more: checks the Basic credentials,
// takes the multipart/form-data upload of a config or database restore and stores the
// backup's bytes as <folder>/config or <folder>/database.
// Usage: Accelerator <port> <user> <password> <folder>
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Accelerator
{
    static class Program
    {
        static string _authorization;
        static string _folder;

        static async Task Restore(HttpContext context, string name)
        {
            if (context.Request.Headers.Authorization != _authorization)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var file = (await context.Request.ReadFormAsync()).Files["file"];
            if (file == null || file.Length == 0)
            {
                await context.Response.WriteAsync(string.Format("{0} restore refused: the backup file is empty.", name));
                return;
            }

            using (var stream = File.Create(Path.Combine(_folder, name)))
            {
                await file.CopyToAsync(stream);
            }
            await context.Response.WriteAsync(string.Format("{0} restore successful completed.", name));
        }

        static void Main(string[] args)
        {
            _authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", args[1], args[2])));
            _folder = Directory.CreateDirectory(args[3]).FullName;

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
            var app = builder.Build();
            app.MapPost("/cgi-bin/cfg-restore.cgi", context => Restore(context, "config"));
            app.MapPost("/cgi-bin/db-restore.cgi", context => Restore(context, "database"));
            app.Urls.Add(string.Format("http://localhost:{0}", args[0]));
            app.Start();

            Console.WriteLine(string.Format("Accelerator stand-in listening on localhost:{0}, restoring into {1}", args[0], _folder));
            app.WaitForShutdown();
        }
    }
}
