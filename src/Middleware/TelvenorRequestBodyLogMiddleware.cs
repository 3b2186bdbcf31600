/*
 * After the rest of the pipeline has run, logs details of a failed request (status 400 or above)
 * through the static Serilog logger. For POST and PUT, the body is buffered and read beforehand,
 * and it is logged when TelvenorLogging:AddRequestBody is true. When
 * TelvenorLogging:AddAuthorizationDetail is true, the claims of the JWT in the Authorization
 * header are logged as well.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;
using System.IdentityModel.Tokens.Jwt;

namespace GalbeLor.Helper.Middleware
{
    public class TelvenorRequestBodyLogMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration configuration;

        public TelvenorRequestBodyLogMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            this.configuration = configuration;
        }

        public async Task Invoke(HttpContext context)
        {
            var bodyAsText = "";
            if (context.Request.Method == "POST" || context.Request.Method == "PUT")
            {
                // EnableBuffering lets the body be read twice. Without resetting Position to 0,
                // the action would receive an empty body.
                context.Request.EnableBuffering();
                bodyAsText = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body.Position = 0;
            }
            // An exception that escapes later middleware also leaves this method, so nothing is
            // logged for it here.
            await _next.Invoke(context);
            // A setting that is missing or not a boolean counts as false.
            if (context.Response.StatusCode >= 400 && !string.IsNullOrEmpty(bodyAsText) && bool.TryParse(configuration["TelvenorLogging:AddRequestBody"], out bool addRequestBody) && addRequestBody)
            {
                Log.Error("Request Body: {@RequestBody}", bodyAsText);
            }
            if (context.Response.StatusCode >= 400 && !string.IsNullOrEmpty(context.Request?.Headers.Authorization.ToString()) && bool.TryParse(configuration["TelvenorLogging:AddAuthorizationDetail"], out bool addAuthorizationDetail) && addAuthorizationDetail)
            {
                // The last part of the header, as ApiController takes it; a header that holds no JWT
                // logs no detail.
                string token = context.Request.Headers.Authorization.ToString().Split(" ").Last();
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                if (handler.CanReadToken(token))
                {
                    var tokenValue = handler.ReadJwtToken(token);
                    Log.Error("Authorization Detail: {@AuthorizationDetail}", JsonConvert.SerializeObject(tokenValue.Claims));
                }
            }
        }
    }

    public static class TelvenorRequestBodyLogMiddlewareExtensions
    {
        public static IApplicationBuilder UseTelvenorRequestBodyLogMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<TelvenorRequestBodyLogMiddleware>();
        }
    }
}
