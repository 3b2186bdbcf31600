namespace GalbeLor.Helper.Enums
{
    /// <summary>
    /// CORS policies that AddCORS registers by name.
    /// </summary>
    public enum ECorsPolicy
    {
        MaxyGlobalCorsPolicy
    }
}
