namespace GalbeLor.Helper.Enums
{
    /// <summary>
    /// Named HttpClient registrations.
    /// </summary>
    public enum EHttpClientBaseAddress
    {
        Gateway
    }
}
