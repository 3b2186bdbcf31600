/*
 * A parameter name and value pair, both held as plain strings.
 */
namespace GalbeLor.Helper.Services.Options
{
    public class SetOption
    {
        public string paramname { get; set; }
        public string paramvalue { get; set; }
    }
}
