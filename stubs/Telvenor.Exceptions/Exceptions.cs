// Stand-in for the Telvenor.Exceptions, Alpata.Exceptions and GalbeLor.OPExceptions packages (not
// served by any registry): one exception hierarchy under TelvenorBaseException, whose error code
// carries its HTTP status through the ExceptionInfo attribute on the code's constant.
using System.Net;
using System.Reflection;
using Alpata.Exceptions;

namespace Telvenor.Exceptions
{
    /// <summary>
    /// The error body that is sent to the client.
    /// </summary>
    public class HttpTelvenorHata
    {
        public Guid ErrorGuid { get; set; }
        public string Message { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }

    public abstract class TelvenorBaseException : Exception, IDisposable
    {
        public HttpTelvenorHata HttpTelvenorHata { get; protected set; }

        protected TelvenorBaseException(string message) : base(message) { }

        public void Dispose()
        {
            HttpTelvenorHata = null;
        }
    }

    /// <summary>
    /// An error with a code from the code class T; the status is the ExceptionInfo of T's constant
    /// with that value, 500 where there is none.
    /// </summary>
    public class TelvenorException<T> : TelvenorBaseException where T : AlpataHataKod
    {
        public int Code { get; }

        public TelvenorException(int code) : this(code, CodeField(code)) { }

        private TelvenorException(int code, FieldInfo field) : base(field?.Name ?? code.ToString())
        {
            Code = code;
            HttpTelvenorHata = new HttpTelvenorHata
            {
                ErrorGuid = Guid.NewGuid(),
                Message = Message,
                StatusCode = field?.GetCustomAttribute<ExceptionInfoAttribute>()?.StatusCode ?? HttpStatusCode.InternalServerError
            };
        }

        private static FieldInfo CodeField(int code) =>
            typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(f => f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue() == code);
    }
}

namespace Alpata.Exceptions
{
    /// <summary>
    /// Base of the classes that hold error codes as int constants.
    /// </summary>
    public abstract class AlpataHataKod
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ExceptionInfoAttribute : Attribute
    {
        public HttpStatusCode StatusCode { get; }

        public ExceptionInfoAttribute(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }
    }

    public class AlpataException<T> : Telvenor.Exceptions.TelvenorException<T> where T : AlpataHataKod
    {
        public AlpataException(int code) : base(code) { }
    }
}

namespace GalbeLor.OPExceptions
{
    public class HelperHataKods : AlpataHataKod
    {
        /// <summary>
        /// An option's text does not convert to its property's type.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int db_sabit_conf_tanimi_confTanimiAttributeDegerDonusumHatas = 5001;

        /// <summary>
        /// The option rows belong to another module.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int db_sabit_conf_tanimi_optionsModellerinModulLeriFarkli = 5002;
    }
}
