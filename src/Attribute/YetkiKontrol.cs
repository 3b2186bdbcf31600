/*
 * Attribute that runs YetkiRequirementFilter, created through dependency injection, with a Yetki
 * built from its two string arguments.
 */
using Microsoft.AspNetCore.Mvc;
using GalbeLor.Helper.Attribute.Models;

namespace GalbeLor.Helper.Attribute
{
    public class YetkiKontrol : TypeFilterAttribute
    {
        public YetkiKontrol(string Guid, string AuthType) : base(typeof(YetkiRequirementFilter))
        {
            Arguments = new object[] { new Yetki(Guid, AuthType) };
        }
    }
}
