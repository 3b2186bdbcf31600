namespace GalbeLor.Helper.Attribute.Models
{
    /// <summary>
    /// One permission: the guarded item's Guid and the kind of access (Ekleme, Silme, Degistirme,
    /// Okuma).
    /// </summary>
    public record Yetki(string Guid, string AuthType);
}
