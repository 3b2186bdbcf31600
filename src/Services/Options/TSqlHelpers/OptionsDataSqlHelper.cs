/*
 * Builds the T-SQL command texts used against the TblOptions table.
 */
using GalbeLor.Data;
using GalbeLor.Data.CommandHelpers;
using GalbeLor.Model.General.Entities;

namespace GalbeLor.Helper.Services.Options.TSqlHelpers
{
    public class OptionsDataSqlHelper : IOptionsDataHelper
    {
        public TSqlExec OptionSave(OptionsModel optionsModel)
        {
            // The command looks for a row with the same Name, IsletmeId, FirmaId, SubeId and
            // Modul. If none is found, @pid stays 0 and the generated insert runs; otherwise only
            // that row's ParamValue is updated. The insert text is generated from optionsModel
            // when the command is built.
            TSqlExec sqlExec = new TSqlExec()
            {
                Command = $@"Declare @pid float
SET @pid = 0
SELECT @pid = Id FROM TblOptions WHERE Name = @Name AND IsletmeId = @IsletmeId AND FirmaId = @FirmaId AND SubeId = @SubeId AND Modul = @Modul
IF @pid = 0
BEGIN
    {DatabaseCommandHelper.TakeInsertCommand(optionsModel, false)}
END
ELSE
BEGIN
    UPDATE dbo.TblOptions SET ParamValue = @ParamValue WHERE Id = @pid
END",
                Item = optionsModel
            };
            return sqlExec;
        }

        /// <summary>
        /// Lists all rows of one module, so the caller must supply a Modul parameter.
        /// </summary>
        public static TSqlExec GetOptionListByModul()
        {
            TSqlExec sqlExec = new TSqlExec()
            {
                Command = "select * from TblOptions where Modul=@Modul"
            };
            return sqlExec;
        }
    }
}
