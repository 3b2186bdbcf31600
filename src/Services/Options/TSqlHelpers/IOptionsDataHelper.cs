using GalbeLor.Data;
using GalbeLor.Model.General.Entities;

namespace GalbeLor.Helper.Services.Options.TSqlHelpers
{
    /// <summary>
    /// Builds the SQL that stores one option row.
    /// </summary>
    public interface IOptionsDataHelper
    {
        TSqlExec OptionSave(OptionsModel optionsModel);
    }
}
