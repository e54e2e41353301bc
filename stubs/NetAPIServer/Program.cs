// Stand-in for the display-wall controller's NetAPI web service: a device these machines lack.
// It serves, over HTTPS on 127.0.0.1 only, just what NetAPIWebServiceClient and
// SecuredNetAPIWebServiceClient call, with one set of credentials kept in memory, which it takes
// only from a posted form, never from a url.
// Usage: NetAPIServer <port> [--locked]   (--locked answers every login with 423 Locked)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

int port = int.Parse(args[0]);
bool locked = Array.IndexOf(args, @"--locked") >= 0;

// The subject that the client's ValidateRemoteCertificate accepts.
using RSA key = RSA.Create(2048);
var request = new CertificateRequest(@"CN=NETAPICA_SSL", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var credentials = new string[2];
var sessions = new ConcurrentDictionary<string, bool>();
var gate = new object();

IResult Result(string value) => Results.Json(new Dictionary<string, string> { [@"Result"] = value });

bool Matches(string userName, string password)
{
    lock (gate)
    {
        return credentials[0] != null && credentials[0] == userName && credentials[1] == password;
    }
}

// A valid session cookie, or else Basic credentials that match.
bool HasSession(HttpContext context)
{
    if (context.Request.Cookies.TryGetValue(@"ss-id", out string session) && sessions.ContainsKey(session))
    {
        return true;
    }
    string authorization = context.Request.Headers.Authorization;
    if (authorization != null && authorization.StartsWith(@"Basic "))
    {
        string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
        return pair.Length == 2 && Matches(pair[0], pair[1]);
    }
    return false;
}

IResult Challenge(HttpContext context)
{
    context.Response.Headers.WWWAuthenticate = @"Basic realm=""NetAPI""";
    return Results.StatusCode(StatusCodes.Status401Unauthorized);
}

app.MapPost(@"/register", ([FromForm] string Username, [FromForm] string Password) =>
{
    lock (gate)
    {
        if (credentials[0] != null)
        {
            return Result(@"AlreadyRegistered");
        }
        credentials[0] = Username;
        credentials[1] = Password;
        return Result(@"RegistrationSucceeded");
    }
}).DisableAntiforgery();

app.MapPost(@"/auth/credentials", (HttpContext context, [FromForm] string UserName, [FromForm] string Password) =>
{
    if (locked)
    {
        return Results.StatusCode(StatusCodes.Status423Locked);
    }
    if (!Matches(UserName, Password))
    {
        return Results.StatusCode(StatusCodes.Status401Unauthorized);
    }
    string session = Guid.NewGuid().ToString(@"N");
    sessions[session] = true;
    context.Response.Cookies.Append(@"ss-id", session, new CookieOptions { Path = @"/" });
    return Results.Ok();
}).DisableAntiforgery();

app.MapGet(@"/auth/logout", (HttpContext context) =>
{
    if (context.Request.Cookies.TryGetValue(@"ss-id", out string session))
    {
        sessions.TryRemove(session, out _);
    }
    return Results.Ok();
});

app.MapPost(@"/updateCredentials", (HttpContext context, [FromForm] string NewUsername, [FromForm] string NewPassword) =>
{
    if (!HasSession(context))
    {
        return Challenge(context);
    }
    lock (gate)
    {
        credentials[0] = NewUsername;
        credentials[1] = NewPassword;
    }
    return Result(@"CredentialsUpdateSucceeded");
}).DisableAntiforgery();

// The client sends '/' as %252F: the query is decoded once already, so undo the second layer.
app.MapGet(@"/NetAPICmd", (HttpContext context, string command) =>
    HasSession(context) ? Result(command.Replace(@"%2F", @"/")) : Challenge(context));

// A binary PPM of the asked size, shaded across its width and height.
app.MapGet(@"/NetAPI/ImagePreview/", (HttpContext context, int width, int height) =>
{
    if (!HasSession(context))
    {
        return Challenge(context);
    }
    byte[] header = Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
    byte[] image = new byte[header.Length + width * height * 3];
    header.CopyTo(image, 0);
    for (int y = 0; y < height; y++)
    {
        for (int x = 0; x < width; x++)
        {
            int pixel = header.Length + (y * width + x) * 3;
            image[pixel] = (byte)(255 * x / Math.Max(1, width - 1));
            image[pixel + 1] = (byte)(255 * y / Math.Max(1, height - 1));
        }
    }
    return Results.Bytes(image, @"image/x-portable-pixmap");
});

app.Run();
