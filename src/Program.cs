/*
 * Builds and runs the web API. It registers controllers and per-request managers, and turns off
 * the automatic 400 for invalid models so actions report them through ModelState. It sets up
 * log4net's basic console logging and gives DorrevioUtil the configuration and HTTP context
 * accessor. It runs schema.sql from the output folder, then maps controllers.
 */
using System;
using System.IO;
using Dapper;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Utility;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace api
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers();
            builder.Services.Configure<ApiBehaviorOptions>(options => options.SuppressModelStateInvalidFilter = true);
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddScoped<IAuthorizationManager, AuthorizationManager>();
            builder.Services.AddScoped<IBackupConfigurationManager, BackupConfigurationManager>();
            builder.Services.AddScoped<IAgentManager, AgentManager>();
            builder.Services.AddScoped<IActivityManager, ActivityManager>();
            var app = builder.Build();

            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            // Must be set before requests arrive, because ticket lookups and settings reads go
            // through DorrevioUtil.
            DorrevioUtil.Settings = app.Configuration;
            DorrevioUtil.HttpContextAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();
            DorrevioUtil.WithConnection(c => c.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))));

            app.MapControllers();
            app.Run();
        }
    }
}
