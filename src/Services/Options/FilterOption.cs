/*
 * Filter for option rows: a module name plus the IsletmeId, FirmaId and SubeId values to match.
 */
namespace GalbeLor.Helper.Services.Options
{
    public class FilterOption
    {
        public string Modul { get; set; }
        public long IsletmeId { get; set; }
        public long FirmaId { get; set; }
        public long SubeId { get; set; }
    }
}
