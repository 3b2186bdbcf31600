/*
 * Base controller that prepares the caller's identity and a per-request data context before any
 * action runs. OnActionExecutionAsync first reads the LangId header. For a request that has an
 * Authorization header and is outside the Testing environment, it requires an authenticated user,
 * reads the JWT payload, looks up a cached session in the NoSQL store by the AuthToken claim,
 * falls back to the token's own claims, and fills tokenInfo. Unless a DbContext was supplied or
 * the environment is Testing, it then builds a TSqlContext from a connection prefix stored per
 * IsletmeKodu. tokenInfo is handed to the context last, and actions use dbcontext, tokenInfo and
 * LangId as set here.
 */
using Telvenor.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GalbeLor.Data;
using GalbeLor.Helper.Services.NoSqlService;
using GalbeLor.Model.General.ViewModel;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalbeLor.Helper.GenericController
{
    public class ApiController : Controller
    {
        /// <summary>
        /// For most requests this is replaced in OnActionExecutionAsync, so the instance made in a
        /// constructor is not necessarily the one an action uses.
        /// </summary>
        protected TSqlContext dbcontext;
        public INoSqlService NoSqlService { get; private set; }

        protected IConfiguration configuration;

        public IHostEnvironment _environment { get; }
        /// <summary>
        /// True only when a DbContext was passed in. It keeps that context for the whole request
        /// instead of switching to the tenant connection.
        /// </summary>
        bool isContructedDbContext = false;

        /// <summary>
        /// Stays -1 unless a LangId header holding a number is read.
        /// </summary>
        protected long LangId = -1;
        /// <summary>
        /// Replaced only when a token is read. A request without Authorization keeps these
        /// defaults, including the IsletmeKodu used in the DbInfo key.
        /// </summary>
        protected TokenInfo tokenInfo = new TokenInfo();

        /// <summary>
        /// Leaves configuration, the NoSQL service and dbcontext unset. The first two are resolved
        /// from request services, and dbcontext is built per request because isContructedDbContext
        /// is false.
        /// </summary>
        public ApiController() { }

        public ApiController(DbContext dbcontext, INoSqlService noSqlService, IHostEnvironment environment = null)
        {
            // Wraps the supplied EF context in a TSqlContext.
            this.dbcontext = new(dbcontext);
            isContructedDbContext = true;
            NoSqlService = noSqlService;
            _environment = environment;
        }

        public ApiController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment = null)
        {
            dbcontext = new TSqlContext(configuration);
            this.configuration = configuration;
            isContructedDbContext = false;
            NoSqlService = noSqlService;
            _environment = environment;
        }
        /// <summary>
        /// This overload sets no NoSQL service, so it is resolved from request services before
        /// first use.
        /// </summary>
        public ApiController(IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
        {
            dbcontext = new TSqlContext(configuration);
            this.configuration = configuration;
            isContructedDbContext = false;
            _environment = environment;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // In the Testing environment, both the token checks and the tenant connection are
            // skipped.
            bool isTesting = _environment != null && _environment.IsEnvironment("Testing");
            // A controller made without the configuration or the NoSQL service takes them from the
            // request's services.
            configuration ??= context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            NoSqlService ??= context.HttpContext.RequestServices.GetRequiredService<INoSqlService>();
            // An absent header gives an empty string, which skips all token handling.
            var token = context.HttpContext.Request.Headers["Authorization"].ToString();

            // A missing or non-numeric header leaves LangId at -1.
            if (this.Request.Headers.TryGetValue("LangId", out var lang) && long.TryParse(lang.ToString(), out long langId))
            {
                LangId = langId;
            }
            if (token != "" && !isTesting)
            {
                // The bearer handler of AddJWT has checked the token's signature and lifetime; a
                // token it refused carries no identity.
                if (context.HttpContext.User.Identity?.IsAuthenticated != true)
                {
                    context.Result = new UnauthorizedResult();
                    return;
                }
                // The payload is read from the text after the last space, so both "Bearer xyz" and
                // a bare token work. ReadJwtToken throws on text that is not a JWT.
                var handler = new JwtSecurityTokenHandler();
                var tokenValue = handler.ReadJwtToken(token
                    .Split(' ')
                    .Last());

                ParsedTokenDto parsedToken = null;

                if (tokenValue.Payload.TryGetValue("AuthToken", out var authToken))
                {
                    // The key includes the three tenant claims only when all of them are present.
                    // For example, tenant 1, 2, 3 with AuthToken abc gives AuthToken:1:2:3:abc;
                    // otherwise the key is AuthToken:abc.
                    string key = $"AuthToken:{authToken}";
                    if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId) &&
                        tokenValue.Payload.TryGetValue("FirmaId", out var firmaId) &&
                        tokenValue.Payload.TryGetValue("SubeId", out var subeId))
                        key = $"AuthToken:{isletmeId}:{firmaId}:{subeId}:{authToken}";
                    parsedToken = await NoSqlService.Get<ParsedTokenDto>(key, "authToken");
                }

                // Without a cached session, a token whose IsAdmin claim parses as false is
                // refused. A token whose IsAdmin is true, missing or unparsable falls through to
                // its own claims.
                if (parsedToken == null && tokenValue.Payload.TryGetValue("IsAdmin", out var isAdminStr) && bool.TryParse(isAdminStr.ToString(), out var isAdmin) && !isAdmin)
                {
                    context.Result = new UnauthorizedResult();
                    return;
                }

                // Builds the session from the token's claims. A missing claim leaves the default
                // value, but a non-numeric UserId, tenant claim or Yil makes Parse throw.
                if (parsedToken == null)
                {
                    parsedToken = new();
                    if (tokenValue.Payload.TryGetValue("UserId", out var userId))
                        parsedToken.UserId = long.Parse(userId.ToString());
                    if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId))
                        parsedToken.IsletmeId = long.Parse(isletmeId.ToString());
                    if (tokenValue.Payload.TryGetValue("FirmaId", out var firmaId))
                        parsedToken.FirmaId = long.Parse(firmaId.ToString());
                    if (tokenValue.Payload.TryGetValue("SubeId", out var subeId))
                        parsedToken.SubeId = long.Parse(subeId.ToString());
                    if (tokenValue.Payload.TryGetValue("Yil", out var yil))
                        parsedToken.Yil = int.Parse(yil.ToString());
                    if (tokenValue.Payload.TryGetValue("Source", out var Source))
                        parsedToken.Source = Source.ToString();
                    if (tokenValue.Payload.TryGetValue("KullaniciTipId", out var kullaniciTipIdStr))
                        parsedToken.KullaniciTipId = kullaniciTipIdStr.ToString();
                    if (tokenValue.Payload.TryGetValue("IsAdmin", out isAdminStr))
                        parsedToken.IsAdmin = isAdminStr.ToString();
                    if (tokenValue.Payload.TryGetValue("IsSuperAdmin", out var isSuperAdminStr))
                        parsedToken.IsSuperAdmin = isSuperAdminStr.ToString();
                    if (tokenValue.Payload.TryGetValue("OlusturmaTarih", out var OlusturmaTarih) && DateTime.TryParse(OlusturmaTarih.ToString(), out var ot))
                    {
                        parsedToken.OlusturmaTarih = ot;
                    }
                }

                tokenInfo = new()
                {
                    UserId = parsedToken.UserId,
                    IsletmeKodu = parsedToken.IsletmeId,
                    FirmaKodu = parsedToken.FirmaId,
                    SubeKodu = parsedToken.SubeId,
                    Yil = parsedToken.Yil,
                    Source = parsedToken.Source,
                };

                // Flags that are absent or do not parse leave tokenInfo's defaults.
                if (int.TryParse(parsedToken.KullaniciTipId, out var kullaniciTipId))
                    tokenInfo.KullaniciTipId = kullaniciTipId;
                if (bool.TryParse(parsedToken.IsAdmin, out isAdmin))
                    tokenInfo.IsAdmin = isAdmin;
                if (bool.TryParse(parsedToken.IsSuperAdmin, out var isSuperAdmin))
                    tokenInfo.IsSuperAdmin = isSuperAdmin;
            }

            // The NoSQL value under DbInfo:<IsletmeKodu> is the connection prefix, and the
            // configured DbSecurity text is appended to it. If the value is missing, a fixed value
            // is stored and the request fails with NoSqlUzerindeDBInfoBilgisi, so a later request
            // finds the stored value.
            if (!isContructedDbContext && !isTesting)
            {
                string key = $"DbInfo:{tokenInfo.IsletmeKodu}";
                var conSuf = string.Empty;
                conSuf = await NoSqlService.GetString(key, "main");

                if (string.IsNullOrEmpty(conSuf))
                {
                    await NoSqlService.SetString(key, "Data Source=mssql2019;Initial Catalog=GalbeLor");
                    throw new TelvenorException<HelperHataKods>(((int)HelperHataKods.NoSqlUzerindeDBInfoBilgisi));
                }

                string connectionString = conSuf + (configuration["Telvenor.Data:DbSecurity"] ?? ";User ID=sa;Password=YOUR_PASSWORD;TrustServerCertificate=true");

                // DataTip must name a ConnectionType member and defaults to Select. An unknown
                // name makes Enum.Parse throw.
                var dataTip = Enum.Parse<ConnectionType>(configuration["Telvenor.Data:DataTip"] ?? $"{ConnectionType.Select}");
                dbcontext = new TSqlContext(connectionString, dataTip);
            }
            // Runs on every path, so the context the action uses holds this request's tokenInfo.
            dbcontext.SetToken(tokenInfo);

            await next();
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
        }
    }
}
