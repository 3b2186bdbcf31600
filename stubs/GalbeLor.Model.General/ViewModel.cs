// Stand-in for the GalbeLor.Model.General package (not served by any registry): the view models
// that GalbeLor.Helper uses, with the members its files call.
namespace GalbeLor.Model.General.ViewModel
{
    /// <summary>
    /// The caller's identity and tenant, as the request's token gives them.
    /// </summary>
    public class TokenInfo
    {
        public long UserId { get; set; }
        public long IsletmeKodu { get; set; }
        public long FirmaKodu { get; set; }
        public long SubeKodu { get; set; }
        public int Yil { get; set; }
        public string Source { get; set; }
        public int KullaniciTipId { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsSuperAdmin { get; set; }
    }

    /// <summary>
    /// The token's payload as it is cached under its AuthToken.
    /// </summary>
    public class ParsedTokenDto
    {
        public long UserId { get; set; }
        public long IsletmeId { get; set; }
        public long FirmaId { get; set; }
        public long SubeId { get; set; }
        public int Yil { get; set; }
        public string Source { get; set; }
        public string KullaniciTipId { get; set; }
        public string IsAdmin { get; set; }
        public string IsSuperAdmin { get; set; }
        public DateTime OlusturmaTarih { get; set; }
    }

    public class GeneralFilter
    {
        /// <summary>
        /// Conditions per column name.
        /// </summary>
        public Dictionary<string, List<FilterObject>> Filters { get; set; } = new();

        /// <summary>
        /// Text searched in every string column.
        /// </summary>
        public string GlobalFilter { get; set; }
    }

    public class FilterObject
    {
        public string MatchMode { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }
    }

    public class RReturn<T>
    {
        public int TotalRecords { get; set; }
        public IEnumerable<T> Data { get; set; }
    }
}
