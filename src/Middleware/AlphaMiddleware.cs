/*
 * Catches any exception thrown further down the pipeline and turns it into a JSON error response.
 * A TelvenorBaseException keeps its own HttpTelvenorHata body and status code; it is logged as an
 * error at 500 or above and as a warning below that. Any other exception becomes a 500 with a new
 * ErrorGuid and the exception message.
 */
using Telvenor.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalbeLor.Helper.Middleware
{
    public class AlphaMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<AlphaMiddleware> Logger;

        public AlphaMiddleware(RequestDelegate next, ILogger<AlphaMiddleware> logger)
        {
            Logger = logger;
            _next = next;
        }

        /// <summary>
        /// Used by AlphaBuilderExtensions.UseSwaggerUI, which hands its options to the middleware.
        /// </summary>
        public AlphaMiddleware(RequestDelegate next, ILogger<AlphaMiddleware> logger, AlphaBuilderOptions options) : this(next, logger)
        {
        }

        public async Task Invoke(HttpContext httpContext)
        {
            try
            {
                await _next(httpContext);
            }
            catch (TelvenorBaseException Ex)
            {
                // The handler overload is chosen by the catch variable's static type, so this
                // catch has to come before the general one.
                await HandleExceptionAsync(httpContext, Ex);
            }
            catch (Exception Ex)
            {
                await HandleExceptionAsync(httpContext, Ex);
            }
        }

        private async Task HandleExceptionAsync(HttpContext httpContext, Exception exception)
        {
            Logger.LogError(exception, exception.Message);
            var result = JsonSerializer.Serialize(new HttpTelvenorHata { ErrorGuid = Guid.NewGuid(), Message = exception.Message });
            httpContext.Response.ContentType = "application/json";
            // Status and content type can only be set while the response has not started.
            httpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            await httpContext.Response.WriteAsync(result);
        }

        private async Task HandleExceptionAsync(HttpContext httpContext, TelvenorBaseException exception)
        {
            // 500 in alttı ise warning gibi bakılcak.
            if ((int)exception.HttpTelvenorHata.StatusCode >= 500)
                Logger.LogError(exception, exception.Message);
            else
                Logger.LogWarning(exception, exception.Message);

            var result = JsonSerializer.Serialize(exception.HttpTelvenorHata);
            httpContext.Response.ContentType = "application/json";
            httpContext.Response.StatusCode = (int)exception.HttpTelvenorHata.StatusCode;
            await httpContext.Response.WriteAsync(result);
            // The exception is disposed only after its body has been serialized and written.
            exception.Dispose();
        }
    }
}
