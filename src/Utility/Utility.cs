/*
 * Provides shared plumbing. ScopeLog writes a debug line on construction and another on disposal,
 * so a using block brackets a method. DorrevioUtil reads settings and makes HTTP calls that block
 * until they finish, through one HttpClient shared by all callers. Settings must be assigned
 * before any of its members that read it are called.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Dorrevio.Net.Utility
{
    public class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _method;

        /// <summary>
        /// CallerMemberName fills method with the calling member's name when the argument is left
        /// out.
        /// </summary>
        public ScopeLog([CallerMemberName] string method = "")
        {
            _method = method;
            log.Debug($"Entering {method}");
        }

        public void Dispose() => log.Debug($"Leaving {_method}");
    }

    public static class CustomCookies
    {
        public const string AuthTokenHeader = "X-Auth-Token";
    }

    public static class DorrevioUtil
    {
        private static readonly HttpClient http = new HttpClient();
        public static IConfiguration Settings { get; set; }
        public static IHttpContextAccessor HttpContextAccessor { get; set; }

        public static string GetWhereAmI() => Settings["Datacenter"];

        public static T WithConnection<T>(Func<SqliteConnection, T> work)
        {
            // The connection is disposed as soon as work returns, so work must finish with it and
            // keep nothing that reads from it later.
            using (var connection = new SqliteConnection(Settings.GetConnectionString("Dorrevio")))
            {
                connection.Open();
                return work(connection);
            }
        }

        // Calls one of the outside servers named under "Servers" in appsettings.json.
        public static HttpResponseMessage CallServer(string server, HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Settings[$"Servers:{server}"].TrimEnd('/') + path);
            if (body != null) request.Content = JsonContent.Create(body);
            return http.SendAsync(request).GetAwaiter().GetResult();
        }

        public static T ReadJson<T>(HttpResponseMessage response) => response.Content.ReadFromJsonAsync<T>().GetAwaiter().GetResult();
    }
}
