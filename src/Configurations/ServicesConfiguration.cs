/*
 * Extension methods that set up a web service's shared infrastructure: AddTelvenorBase registers
 * services (logging, an SQL Server DbContext, health checks, a gateway HTTP client, CORS, Consul,
 * data protection, controllers, Swagger, optional Zipkin tracing), and UseTelvenorBase builds the
 * matching request pipeline. The two are paired: the pipeline applies by name the CORS policy
 * registered here, and both read the same "TelvenorLogging:UseGrafanaLoki" and "Zipkin:Active"
 * keys so registrations and middleware agree. AddJWT and AddCaching are not called by
 * AddTelvenorBase and must be called separately, although UseTelvenorBase always adds
 * authentication and authorization middleware.
 */
using Consul;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using GalbeLor.Data;
using GalbeLor.Data.MsSQL;
using GalbeLor.Helper.Attribute.Models;
using GalbeLor.Helper.DistributedTracing;
using GalbeLor.Helper.Enums;
using GalbeLor.Helper.Middleware;
using GalbeLor.Helper.ServiceDiscovery;
using GalbeLor.Helper.Services.NoSqlService;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using zipkin4net;
using zipkin4net.Middleware;
using zipkin4net.Tracers.Zipkin;
using zipkin4net.Transport.Http;

namespace GalbeLor.Helper.Configurations
{
    public static class ServicesConfiguration
    {

        /// <summary>
        /// Pass the same grpcEnable value to UseTelvenorBase, since mapping gRPC services there
        /// needs the AddGrpc registration made here.
        /// </summary>
        public static IServiceCollection AddTelvenorBase<TContext>(this IServiceCollection services, IConfiguration configuration, string apiName,  string modelName, string swaggerTitle, bool setPropertyNamingPolicy = true, bool grpcEnable = false) where TContext : DbContext
        {
            // Serilog replaces the default logging providers when "TelvenorLogging:UseGrafanaLoki"
            // is true.
            if (bool.TryParse(configuration["TelvenorLogging:UseGrafanaLoki"], out bool log) && log)
            {
                services.AddLogging(loggingBuilder =>
                {
                    loggingBuilder.ClearProviders();
                    // AddSerilog without a logger argument writes through the static Log.Logger,
                    // which the middleware in UseTelvenorBase also calls directly.
                    loggingBuilder.AddSerilog(dispose: true);
                });
            }

            if (grpcEnable) services.AddGrpc();
            services.AddScoped<INoSqlService, NoSqlService>();
            // Reads the "ConnectionStrings:MSSQLConnection" configuration entry.
            string connection = configuration.GetConnectionString("MSSQLConnection");
            // Both the context and its options are scoped, so each request gets its own TContext
            // instance.
            services.AddDbContext<TContext>(options => options.UseSqlServer(connection), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            // No checks are registered, so the endpoint mapped in UseTelvenorBase reports healthy
            // whenever the app can answer.
            services.AddHealthChecks();
            // Adds the named "Gateway" client and the "MaxyGlobalCorsPolicy" policy that
            // UseTelvenorBase later applies by name, so both must stay registered.
            services.AddHttpClientFactoryBaseAddress(configuration);
            // An empty origin makes AddCORS build the policy with any origin allowed.
            services.AddCORS(ECorsPolicy.MaxyGlobalCorsPolicy, "");
            services.AddConsulConfig(configuration);
             // Protected payloads are encrypted with AES-256-CBC and authenticated with
             // HMAC-SHA256.
             var authenticatedEncryptorConfiguration = new Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel.AuthenticatedEncryptorConfiguration();
            authenticatedEncryptorConfiguration.EncryptionAlgorithm = Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.EncryptionAlgorithm.AES_256_CBC;
            authenticatedEncryptorConfiguration.ValidationAlgorithm = Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ValidationAlgorithm.HMACSHA256;
            services.AddDataProtection()
                .UseCryptographicAlgorithms(
                    authenticatedEncryptorConfiguration);

            if (setPropertyNamingPolicy)
            {
                // A null naming policy keeps property names as declared, so "UserName" is written
                // as "UserName" rather than the default "userName".
                services.AddControllers()
                .AddJsonOptions(opts => opts.JsonSerializerOptions.PropertyNamingPolicy = null);
            }

            // Without setPropertyNamingPolicy the framework's default naming stays.
            services.AddControllers();

            services.AddSwaggerGen(c =>
            {
                // The document name "v1" must match the "/swagger/v1/swagger.json" path given to
                // UseSwaggerUI.
                c.SwaggerDoc("v1", new OpenApiInfo { Title = $"{swaggerTitle} Servisleri", Version = "v1", Description = $"{swaggerTitle} işlemleri için kullanılan servisler" });

                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    In = ParameterLocation.Header,
                    Description = "JWT Authorization header using the Bearer scheme. \r\n\r\n Enter 'Bearer' [space] and then your token in the text input below.\r\n\r\nExample: \"Bearer 12345abcdef\"",
                });

                // Applies the Bearer scheme to every operation, so Swagger UI sends the entered
                // token on all calls; the scope list is empty because HTTP bearer schemes have no
                // scopes.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        },
                        new string[] {}
                    }
                });

                string xmlPath = $@"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}{apiName}.xml";

                // Each XML file is optional; when one is missing, Swagger only lacks the
                // descriptions it would have supplied.
                if (File.Exists(xmlPath))
                {
                    c.IncludeXmlComments(xmlPath);
                }

                //Model xml
                xmlPath = $@"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}{modelName}.xml";

                if (File.Exists(xmlPath))
                {
                    c.IncludeXmlComments(xmlPath);
                }

                //Telvenor.Data xml

                xmlPath = $@"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}Telvenor.Data.xml";

                if (File.Exists(xmlPath))
                {
                    c.IncludeXmlComments(xmlPath);
                }
            });

            // Zipkin Log Mekanizması
            try
            {
                // A missing key defaults to "false", and a value that is not a boolean also leaves
                // tracing off; any exception below is swallowed, so startup goes on with tracing
                // partly or not registered.
                if (bool.TryParse(configuration["Zipkin:Active"] ?? "false", out bool isZipkintActive) && isZipkintActive)
                {
                    // The "Tracer" client's handler receives the same ApplicationIp value that
                    // UseTracing gets in the pipeline.
                    services.AddHttpClient("Tracer")
                                    .AddHttpMessageHandler(provider =>
                                    TracingHandler.WithoutInnerHandler(configuration["ApplicationIp"]));
                    services.AddTransient<IDistributedTracingService, DistributedTracingService>();
                }
            }
            catch(Exception ex)
            {
                //Zipkin servis çalışmıyor ise try-catch işlemi yap
            }
            return services;
        }

        /// <summary>
        /// T is the gRPC service type mapped only when grpcEnable is true; loggerFactory is used
        /// only for the Zipkin tracing logger. The order of the steps below sets which middleware
        /// sees each request.
        /// </summary>
        public static IApplicationBuilder UseTelvenorBase<T>(this IApplicationBuilder app, IWebHostEnvironment env, IConfiguration configuration, string swaggerTitle, ILoggerFactory loggerFactory = null, bool grpcEnable = false) where T : class
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            //Zipkin Enabled ise middleware tracer eklenir
            try
            {
                if (bool.TryParse(configuration["Zipkin:Active"] ?? "false", out bool isZipkintActive) && isZipkintActive)
                {
                    // When the lifetime service cannot be resolved, the whole tracing setup is
                    // skipped, including UseTracing.
                    var lifeTime = app.ApplicationServices.GetService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
                    if (lifeTime != null)
                    {
                        // The tracer is built and started only once the host has started; a
                        // sampling rate of 1.0 traces every request, and spans go as JSON to the
                        // "Zipkin:Url" address.
                        lifeTime.ApplicationStarted.Register(() =>
                        {
                            TraceManager.SamplingRate = 1.0f;

                            var logger = new TracingLogger(loggerFactory, "zipkin4net");
                            var httpSender = new HttpZipkinSender(configuration["Zipkin:Url"], "application/json");
                            var tracer = new ZipkinTracer(httpSender, new JSONSpanSerializer());
                            TraceManager.RegisterTracer(tracer);

                            TraceManager.Start(logger);

                        });

                        // Stopping on shutdown lets TraceManager end cleanly when the host stops.
                        lifeTime.ApplicationStopped.Register(() => TraceManager.Stop());

                        app.UseTracing(configuration["ApplicationIp"]);
                    }
                }
            }
            catch (Exception ex)
            {
                //Zipkin servis çalışmıyor ise try-catch işlemi yap
            }

            // Placed before authentication, so Consul's health probe gets an answer without a
            // token.
            app.UseHealthChecks("/api/v1/consulcheck");

            // Consul registration happens only in the Production environment and only when
            // "ConsulConfig:Active" parses as true.
            if (env.IsProduction() && bool.TryParse(configuration["ConsulConfig:Active"], out bool isProductionActive) && isProductionActive)
                app.UseConsul(configuration); //Consul Enabled service discovery

            // Swagger JSON, its UI and static files all come before authentication, so they are
            // served without a token.
            app.UseSwagger();

            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", swaggerTitle);
            });

            app.UseStaticFiles();

            app.UseRouting();

            if (bool.TryParse(configuration["TelvenorLogging:UseGrafanaLoki"], out bool useGrafanaLoki) && useGrafanaLoki)
            {
                // Buffering lets later middleware read the request body and rewind it, so the
                // controller still receives the full body.
                app.Use((context, next) =>
                {
                    context.Request.EnableBuffering();
                    return next();
                });

                // The response is written into a MemoryStream instead of the client stream, so its
                // body can be read after the rest of the pipeline has run.
                app.Use(async (context, next) =>
                {
                    // gRPC writes its reply through the response pipe and its status in trailers,
                    // so its requests (gRPC-Web included) pass without the buffer.
                    if (context.Request.ContentType?.StartsWith("application/grpc") == true)
                    {
                        await next();
                        return;
                    }

                    var originalBodyStream = context.Response.Body;
                    var responseBodyStream = new MemoryStream();

                    context.Response.Body = responseBodyStream;
                    await next();


                    // Only error responses are read back, for example a 404 or 500 body; that body
                    // is logged only when "TelvenorLogging:AddResponseBody" is also true.
                    if (context.Response.StatusCode >= 400)
                    {
                        responseBodyStream.Seek(0, SeekOrigin.Begin);

                        var responseBody = await new StreamReader(responseBodyStream).ReadToEndAsync();

                        if (bool.TryParse(configuration["TelvenorLogging:AddResponseBody"], out bool addResponseBody) && addResponseBody)
                        {
                            // Deserializing the text first lets Serilog's @ operator log the JSON
                            // as a structured object rather than a single string.
                            Log.Error("Response Body: {@ResponseBody}", JsonConvert.DeserializeObject(responseBody));
                        }
                    }
                    // Every response, error or not, is rewound and copied from the buffer to the
                    // original stream.
                    responseBodyStream.Seek(0, SeekOrigin.Begin);
                    // Until this copy nothing reaches the client, so each response is held
                    // entirely in memory first.
                    await responseBodyStream.CopyToAsync(originalBodyStream);

                    if (!string.IsNullOrEmpty(context.Request?.Headers.Authorization) && bool.TryParse(configuration["TelvenorLogging:AddAuthorizationDetail"], out bool addAuthorizationDetail) && addAuthorizationDetail)
                    {
                        // Takes the last part of a header such as "Bearer abc.def.ghi" and reads it
                        // as a JWT; a header that holds no JWT logs no detail.
                        var token = context.Request.Headers.Authorization.ToString().Split(" ").Last();
                        var handler = new JwtSecurityTokenHandler();
                        if (handler.CanReadToken(token))
                        {
                            // ReadJwtToken only decodes the token without checking signature or
                            // expiry, so the logged claims can come from a token that
                            // authentication later rejects.
                            var jwtSecurityToken = handler.ReadJwtToken(token);
                            Log.Error("Authorization Detail: {@AuthorizationDetail}", JsonConvert.SerializeObject(jwtSecurityToken.Claims));
                        }
                    }
                });
            }

            // Runs after routing and the Loki buffering wrappers but before CORS, authentication
            // and authorization.
            app.UseMiddleware<AlphaMiddleware>();

            if (bool.TryParse(configuration["TelvenorLogging:UseGrafanaLoki"], out bool log) && log)
            {
                // Added after the buffering middleware above, so the request body it reads can
                // still be read by the controller.
                app.UseTelvenorRequestBodyLogMiddleware();
                // Writes one event per request with method, path, status code and elapsed
                // milliseconds to four decimal places.
                app.UseSerilogRequestLogging(opts =>
                {
                    opts.MessageTemplate = "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms";
                    opts.EnrichDiagnosticContext = (diagnosticsContext, httpContext) =>
                    {
                        // Request headers become event properties only when
                        // "TelvenorLogging:AddHeaderValues" is true; Authorization is added only
                        // when "TelvenorLogging:AddHeaderAuthorization" is true as well.
                        if (bool.TryParse(configuration["TelvenorLogging:AddHeaderValues"], out bool addHeaderValues) && addHeaderValues)
                        {
                            var requestHeaders = httpContext.Request?.Headers;
                            foreach (var header in requestHeaders)
                            {
                                if(header.Key == "Authorization")
                                {
                                    if (bool.TryParse(configuration["TelvenorLogging:AddHeaderAuthorization"], out bool addHeaderAuthorization) && addHeaderAuthorization)
                                        diagnosticsContext.Set(header.Key, header.Value);
                                }
                                else
                                {
                                    diagnosticsContext.Set(header.Key, header.Value);
                                }
                            }
                        }
                    };
                });
            }
            // CORS runs before authentication and authorization, so that preflights and refused
            // requests get their CORS headers too.
            app.UseCors(ECorsPolicy.MaxyGlobalCorsPolicy.ToString());

            // The scheme used here comes from AddJWT; without that registration no default
            // authentication scheme is set.
            app.UseAuthentication();

            app.UseAuthorization();

            // Sits between routing and endpoints so the EnableGrpcWeb marking on the gRPC endpoint
            // takes effect.
            if (grpcEnable) app.UseGrpcWeb();

            app.UseEndpoints(endpoints =>
            {
                // The gRPC endpoint gets its own CORS policy allowing any origin, header and
                // method; controllers are matched by their route attributes.
                if (grpcEnable) endpoints.MapGrpcService<T>().EnableGrpcWeb().RequireCors(cors => cors.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin());
                endpoints.MapControllers();
            });

            return app;
        }

        /// <summary>
        /// Adds an in-memory cache and response caching; neither is registered by AddTelvenorBase.
        /// </summary>
        public static IServiceCollection AddCaching(this IServiceCollection services)
        {
            services.AddMemoryCache();
            // UseTelvenorBase does not add the response caching middleware, so this registration
            // alone caches no responses.
            services.AddResponseCaching();
            return services;
        }

        /// <summary>
        /// Uygulamada kullanılacak olan CORS politikasını oluşturur.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="corsPolicy">Oluşturulacak CORS politikasının adı</param>
        /// <param name="origin">CORS poltikasında izin verilecek adres</param>
        /// <returns></returns>
        public static IServiceCollection AddCORS(this IServiceCollection services, ECorsPolicy corsPolicy, string origin)
        {
            // A null, empty or whitespace origin allows any origin; otherwise only that single
            // origin is allowed. The policy name is the enum's text, and every value other than
            // MaxyGlobalCorsPolicy registers no policy, so UseCors with such a name finds nothing.
            if (string.IsNullOrWhiteSpace(origin))
            {
                switch (corsPolicy)
                {
                    case ECorsPolicy.MaxyGlobalCorsPolicy:
                        services.AddCors(options => { options.AddPolicy(corsPolicy.ToString(), builder => builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()); });
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (corsPolicy)
                {
                    case ECorsPolicy.MaxyGlobalCorsPolicy:
                        services.AddCors(options => { options.AddPolicy(corsPolicy.ToString(), builder => builder.WithOrigins(origin).AllowAnyMethod().AllowAnyHeader()); });
                        break;
                    default:
                        break;
                }
            }

            return services;
        }

        /// <summary>
        /// An explicit jwtSecretKeyBilgisi takes precedence; "TokensJwt:Key" is used only when the
        /// argument is null or empty.
        /// </summary>
        public static IServiceCollection AddJWT(this IServiceCollection services, IConfiguration configuration, string jwtSecretKeyBilgisi = "", string defaultAuthenticateScheme = "TelvenorGateWayKey")
        {
            if (!string.IsNullOrEmpty(configuration["TokensJwt:Key"]) && string.IsNullOrEmpty(jwtSecretKeyBilgisi))
            {
                jwtSecretKeyBilgisi = configuration["TokensJwt:Key"];
            }

            var symmetricSecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSecretKeyBilgisi ?? "<jwt-signing-key-placeholder>"));

            // Only the signature and lifetime are checked; issuer and audience are filled in but
            // not validated. Zero clock skew rejects a token one second past its expiry instead of
            // allowing the default five minutes, and a token without an expiry is rejected.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,

                IssuerSigningKey = symmetricSecurityKey,

                ValidateIssuer = false,
                ValidIssuer = configuration["TokensJwt:Issuer"] ?? "http://localhost:9097",

                ValidateAudience = false,
                ValidAudience = configuration["TokensJwt:Audience"] ?? "http://localhost:9097",

                ValidateLifetime = true,

                ClockSkew = TimeSpan.Zero,

                RequireExpirationTime = true
            };


            // The JWT bearer handler is registered under the same name that is set as the default
            // authenticate scheme, so UseAuthentication runs it on every request.
            services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = defaultAuthenticateScheme;
            })
             .AddJwtBearer(defaultAuthenticateScheme, x =>
             {
                 // No authority is set, so no metadata is fetched; this flag only permits
                 // non-HTTPS metadata addresses.
                 x.RequireHttpsMetadata = false;
                 x.TokenValidationParameters = tokenValidationParameters;
             });

            return services;
        }

        /// <summary>
        /// HttpClientFactory üzerinden gateway (maxyserverip) adresine gidebilmek için configurasyon metodu
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IServiceCollection AddHttpClientFactoryBaseAddress(this IServiceCollection services, IConfiguration configuration)
        {
            var maxyserverip = Environment.GetEnvironmentVariable("maxyserverip");
            // Consumers get this client by the name "Gateway" from
            // IHttpClientFactory.CreateClient.
            services.AddHttpClient(EHttpClientBaseAddress.Gateway.ToString(), c =>
            {
                c.BaseAddress = new Uri($"http://{maxyserverip}:9097");
            });
            
            return services;
        }
    }
}
