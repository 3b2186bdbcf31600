using Alpata.Exceptions;
using System.Net;

namespace GalbeLor.Helper
{
    /// <summary>
    /// Error codes in the 3000 range; the ExceptionInfo attribute on each constant sets the HTTP
    /// status returned when it is raised.
    /// </summary>
    public class HelperHataKods : AlpataHataKod
    {
        /// <summary>
        /// Girilen hatlist string dizisinin start ve end tag inin uyumsuz olduğu hatasıdır
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int ListeIcerigiUygunsuz = 3000;

        /// <summary>
        /// Parametre hatasıdır : lütfen eksiksiz parametre bilgisi giriniz
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotFound)]
        public const int ParameterNotFound = 3001;

        /// <summary>
        /// Parametre Info hatasıdır : lütfen eksiksiz parametreinfo bilgisi giriniz
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotFound)]
        public const int ParameterInfoNotFound = 3002;

        /// <summary>
        /// Gelen parametrelerin tipi hatasıdır : lütfen eksiksiz tip bilgisi giriniz
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Conflict)]
        public const int TypeConflict = 3003;

        /// <summary>
        /// Cache servisi hatası
        /// </summary>
        [ExceptionInfo(HttpStatusCode.InternalServerError)]
        public const int CacheNotReady = 3004;

        /// <summary>
        /// Raised with HTTP 406 Not Acceptable.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int UseGraylogHostParameter = 3006;

        /// <summary>
        /// no table name in model message
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int TableAttributeYok = 3007;

        /// <summary>
        /// no sql uzerinde dbinfo yok
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int NoSqlUzerindeDBInfoBilgisi = 3008;

        /// <summary>
        /// mongo baglantisi saglanamadi
        /// </summary>
        [ExceptionInfo(HttpStatusCode.NotAcceptable)]
        public const int MongoBaglantiSaglanamadi = 3009;

        /// <summary>
        /// Yetkiniz Yok
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Unauthorized)]
        public const int Unauthorized = 3010;

        /// <summary>
        /// Insert permission error, returned as HTTP 401.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Unauthorized)]
        public const int EklemeYetkinizYok = 3011;

        /// <summary>
        /// Delete permission error, returned as HTTP 401.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Unauthorized)]
        public const int SilmeYetkinizYok = 3012;

        /// <summary>
        /// Update permission error, returned as HTTP 401.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Unauthorized)]
        public const int DegistirmeYetkinizYok = 3013;

        /// <summary>
        /// Read permission error, returned as HTTP 401.
        /// </summary>
        [ExceptionInfo(HttpStatusCode.Unauthorized)]
        public const int OkumaYetkinizYok = 3014;
    }
}
