/*
 * Carries a single long identifier back to a caller as a result object.
 */
namespace GalbeLor.Helper
{
    public class ReturnVal
    {

        public long Id { get; set; }
    }
}
