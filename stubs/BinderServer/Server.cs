// Stand-in for the servers the app talks to, from their callers in ServerController, NetworkHelper
// and ClioQueue: the gateway that looks up a company by Network ID, each company's Binder endpoint
// (under a path prefix of its own) and the Clio service. It answers requests sent through an HTTP
// proxy setting by their path; an https tunnel (CONNECT) is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BinderServer
{
    public class Company
    {
        public string NetworkId { get; set; }
        public string Name { get; set; }
        public bool Extensions { get; set; }
        public string Connection { get; set; }
        public string Local { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Transaction> Transactions { get; set; } = new List<Transaction>();
    }

    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class Transaction
    {
        public string Number { get; set; }
        public string Type { get; set; }
        public string Id { get; set; }
        public string Date { get; set; }
        public string Entity { get; set; }
        public string Location { get; set; }
    }

    public class Data
    {
        public List<Company> Companies { get; set; } = new List<Company>();
    }

    public static class Server
    {
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>The Clio results received, as XML, oldest first.</summary>
        public static List<XElement> ClioResults { get; } = new List<XElement>();

        public static WebApplication Build(int port, string dataFile, string attachments)
        {
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), json);
            Directory.CreateDirectory(attachments);

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();

            app.Use(async (context, next) =>
            {
                if (HttpMethods.IsConnect(context.Request.Method))
                {
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    return;
                }
                await next();
            });

            app.MapGet("/connection/{networkId}", (string networkId) =>
            {
                var company = data.Companies.FirstOrDefault(c => c.NetworkId == networkId);
                return company == null
                    ? Results.NotFound()
                    : Results.Json(new { extensions = company.Extensions, connection = company.Connection, local = company.Local, company = company.Name });
            });

            var endpoint = app.MapGroup("/{networkId}");
            endpoint.MapGet("/ping", () => Results.Text("pong"));
            endpoint.MapPost("/login", (string networkId, HttpRequest request) =>
                Results.Json(new { success = SignedIn(data, networkId, request) != null }));
            endpoint.MapGet("/stats", (string networkId, HttpRequest request) =>
            {
                if (SignedIn(data, networkId, request) == null)
                    return Results.Unauthorized();
                var folder = new DirectoryInfo(Path.Combine(attachments, networkId));
                var month = DateTime.Now;
                int total = folder.Exists
                    ? folder.GetFiles("*", SearchOption.AllDirectories).Count(f => f.LastWriteTime.Year == month.Year && f.LastWriteTime.Month == month.Month)
                    : 0;
                return Results.Json(new { total });
            });
            endpoint.MapGet("/transaction/{number}", (string networkId, string number, HttpRequest request) =>
            {
                var company = SignedIn(data, networkId, request);
                if (company == null)
                    return Results.Unauthorized();
                return Results.Json(company.Transactions.Where(t => t.Number == number)
                    .Select(t => new { type = t.Type, id = t.Id, date = t.Date, entity = t.Entity, location = t.Location }));
            });
            endpoint.MapPost("/attachment/{type}/{guid}", async (string networkId, string type, string guid, HttpRequest request) =>
            {
                var company = SignedIn(data, networkId, request);
                if (company == null)
                    return Results.Unauthorized();
                if (!request.HasFormContentType)
                    return Results.BadRequest();
                var form = await request.ReadFormAsync();
                var file = form.Files["attachmentFile"];
                if (file == null)
                    return Results.BadRequest();
                if (!company.Transactions.Any(t => t.Id == guid && t.Type == type))
                    return Results.Json(new { success = false, error = "notFound" });
                var folder = Directory.CreateDirectory(Path.Combine(attachments, networkId, guid));
                using (var stored = File.Create(Path.Combine(folder.FullName, Path.GetFileName(file.FileName))))
                    await file.CopyToAsync(stored);
                return Results.Json(new { success = true });
            });

            app.MapPost("/results", async (HttpRequest request) =>
            {
                using (var reader = new StreamReader(request.Body))
                {
                    var result = XElement.Parse(await reader.ReadToEndAsync());
                    lock (ClioResults)
                        ClioResults.Add(result);
                }
                return Results.StatusCode(StatusCodes.Status202Accepted);
            });

            return app;
        }

        /// <summary>The company whose user the Calratix header names, with the right password hash; else null.</summary>
        static Company SignedIn(Data data, string networkId, HttpRequest request)
        {
            var company = data.Companies.FirstOrDefault(c => c.NetworkId == networkId);
            string header = request.Headers.Authorization.ToString();
            if (company == null || !header.StartsWith("Calratix "))
                return null;
            var fields = header.Substring("Calratix ".Length).Split(';')
                .Select(f => f.Split('=', 2))
                .Where(f => f.Length == 2)
                .ToDictionary(f => f[0].Trim(), f => f[1].Trim());
            if (!fields.TryGetValue("username", out var username) || !fields.TryGetValue("password", out var password))
                return null;
            return company.Users.Any(u => u.Username == username && Sha256(u.Password) == password) ? company : null;
        }

        static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
