/*
 * The filter refuses by throwing TelvenorException rather than by setting a result, so the action
 * runs only after both the token check and the permission check pass.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using GalbeLor.Helper.Services.NoSqlService;
using System.IdentityModel.Tokens.Jwt;
using Telvenor.Exceptions;

namespace GalbeLor.Helper.Attribute.Models
{
    /// <summary>
    /// Lets the action run when the permissions stored for the token's user under
    /// "Yetki:{UserId}" in the "authToken" collection hold the required Yetki.
    /// </summary>
    public class YetkiRequirementFilter : IAsyncActionFilter
    {
        private readonly Yetki yetki;
        private readonly INoSqlService noSqlService;

        public YetkiRequirementFilter(Yetki yetki, INoSqlService noSqlService)
        {
            this.yetki = yetki;
            this.noSqlService = noSqlService;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var token = context.HttpContext.Request.Headers["Authorization"].ToString();
            // Only the last space-separated part is parsed, so for "Bearer abc.def.ghi" that is
            // "abc.def.ghi". A missing header or a payload without UserId gives Unauthorized.
            if (token == "" || !new JwtSecurityTokenHandler().ReadJwtToken(token.Split(' ').Last()).Payload.TryGetValue("UserId", out var userId))
                throw new TelvenorException<HelperHataKods>(HelperHataKods.Unauthorized);

            var yetkiler = await noSqlService.Get<List<Yetki>>($"Yetki:{userId}", "authToken");
            // Contains uses record equality, so Guid and AuthType must both match exactly and
            // case-sensitively. A user with no stored list is refused in the same way as one whose
            // list lacks the entry.
            if (yetkiler == null || !yetkiler.Contains(yetki))
            {
                // An AuthType outside the four known kinds falls back to Unauthorized.
                throw new TelvenorException<HelperHataKods>(yetki.AuthType switch
                {
                    "Ekleme" => HelperHataKods.EklemeYetkinizYok,
                    "Silme" => HelperHataKods.SilmeYetkinizYok,
                    "Degistirme" => HelperHataKods.DegistirmeYetkinizYok,
                    "Okuma" => HelperHataKods.OkumaYetkinizYok,
                    _ => HelperHataKods.Unauthorized
                });
            }
            await next();
        }
    }
}
