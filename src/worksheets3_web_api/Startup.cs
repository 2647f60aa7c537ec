/*
 * Configures the web API host: JWT bearer authentication, the service implementations behind each
 * interface, CORS, routing and Swagger. The Startup constructor derives the Swagger document name
 * from the assembly's product version. That same name is used both when registering the document
 * and when pointing the UI at its JSON.
 */
using TorteVan.Worksheets.WebApi;
using TorteVan.Worksheets.WebApi.LiteServices;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using System;
using System.Diagnostics;
using System.Text;

namespace worksheets3_web_api
{
    public static class AuthenticationExtension
    {
        /// <summary>
        /// Reads JwtConfig:secret, turns it into ASCII bytes and sets Bearer as both the default
        /// authenticate scheme and the default challenge scheme. A missing secret makes
        /// Encoding.ASCII.GetBytes throw ArgumentNullException at startup.
        /// </summary>
        public static IServiceCollection AddTokenAuthentication(this IServiceCollection services, IConfiguration config)
        {
            var secret = config.GetSection("JwtConfig").GetSection("secret").Value;
            var key = Encoding.ASCII.GetBytes(secret);
            services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = "Bearer";
                x.DefaultChallengeScheme = "Bearer";
            })
            .AddJwtBearer(x =>
            {
                // A token is accepted when its signature verifies against the symmetric key from
                // the secret; issuer and audience are not checked.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key)
                };
            });

            return services;
        }
    }

    public class Startup
    {
        private readonly string _productName;
        private readonly string _productVersion;
        private readonly string _productMajorVersion;

        public Startup(IConfiguration configuration)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            _productName = versionInfo.ProductName;
            _productVersion = versionInfo.ProductVersion;
            // ProductVersion needs at least two dot-separated parts, e.g. "3.1.0" gives "v3.1". A
            // single part makes ver[1] throw IndexOutOfRangeException.
            var ver = versionInfo.ProductVersion.Split(".");
            _productMajorVersion = "v" + ver[0] + "." + ver[1];
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddCors();

            services.AddControllers();
            services.AddTokenAuthentication(this.Configuration);
            // The Lite implementations are bound to each service interface, and every registration
            // here is transient, so each resolution gets a new instance.
            services.AddTransient<IAuthenticationService, LiteAuthenticationService>();
            services.AddTransient<ISqlDbConnectionsService, LiteSqlDbConnectionsService>();
            services.AddTransient<IAppDefinitionsService, LiteAppDefinitionsService>();
            services.AddTransient<IScheduledTasksService, LiteScheduledTasksService>();
            services.AddTransient<IAppContentService, LiteAppContentService>();
            services.AddTransient<SecurityService>();
            services.AddTransient<EMailService>();
            services.AddTransient<WorksheetsDbService>();
            services.AddTransient<SqlDbService>();
            services.AddTransient<SqlDbConnector>();
            services.AddTransient<TemplatesDataService>();

            services.AddSwaggerGen(c =>
            {
                // The document name is the major version, e.g. "v3.1", and the displayed version
                // is "v" plus the full ProductVersion.
                c.SwaggerDoc(_productMajorVersion, new OpenApiInfo { Title = _productName, Version = "v" + _productVersion });
            });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // CORS is added first so that any origin, method and header is allowed on every
            // request.
            app.UseCors(x => x
                .AllowAnyOrigin()
                .AllowAnyMethod()
                .AllowAnyHeader());

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseHttpsRedirection();

            // Routing must come before authentication and authorization, and those before
            // UseEndpoints, so the matched endpoint's authorization rules are applied.
            app.UseRouting();

            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                // The path contains _productMajorVersion, matching the document name given to
                // SwaggerDoc; if the two differ, the UI finds no JSON.
                c.SwaggerEndpoint(@"/swagger/" + _productMajorVersion + "/swagger.json", _productName);
            });
        }
    }
}
