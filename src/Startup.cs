/*
 * Configures the local web API: a CORS policy open to any origin, one shared card service, MVC
 * with Newtonsoft JSON settings, Swagger and a health check. Requests pass in order through
 * Swagger, CORS, the developer error page in Development, request logging, the exception
 * middleware, an IP-address log property, HTTPS redirection, the /health endpoint and finally MVC
 * routing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using belbeDor.Activation.Socket.Common.Interfaces;
using belbeDor.Activation.Socket.Common.Middlewares;
using belbeDor.Activation.Socket.Common.Repositories;
using Serilog;
using Serilog.Context;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace belbeDor.Activation.Socket
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // The "Cors" policy accepts any origin, method and header so that pages from other
            // origins can call the local API; Configure applies it by this name.
            services.AddCors(options =>
            {
                options.AddPolicy("Cors", builder =>
                {
                    builder
                    .AllowAnyOrigin()
                    .AllowAnyMethod()
                    .AllowAnyHeader();
                });
            });
            // A single instance serves every request, so whatever state the card service keeps is
            // shared by all callers.
            services.AddSingleton<ICardService, CardManager>();
            services.AddHealthChecks();
            services.AddMvc()
                .AddJsonOptions(options =>
                {
                    // DefaultContractResolver keeps property names as declared instead of
                    // camel-casing them, and StringEnumConverter writes enum values as their names
                    // rather than numbers.
                    options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                    options.SerializerSettings.Converters.Add(new StringEnumConverter());
                });
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "belbeDor.Activation.Socket", Version = "v1" });
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            app.UseSwagger();
            app.UseCors("Cors");
            app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "belbeDor.Activation.Socket v1"));
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            app.UseSerilogRequestLogging();
            app.UseMiddleware<ExceptionHandlerMiddleware>();
            app.Use(async (ctx, next) =>
            {
                // The client IP is pushed into the Serilog log context for the rest of the
                // pipeline and removed when the request finishes, so logs from later middleware
                // and controllers carry it.
                using (LogContext.PushProperty("IPAddress", ctx.Connection.RemoteIpAddress))
                {
                    await next();
                }
            });

            app.UseHttpsRedirection();

            app.UseHealthChecks("/health");

            app.UseMvc();
        }
    }
}
