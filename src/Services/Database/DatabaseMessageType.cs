namespace GalbeLor.Helper.Services.Database
{
    /// <summary>
    /// What DatabaseOperationServices does with a queued message.
    /// </summary>
    public enum DatabaseMessageType
    {
        Insert,
        Update,
        Delete,
        TSql
    }
}
