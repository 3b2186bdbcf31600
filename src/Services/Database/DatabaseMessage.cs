/*
 * Describes one queued database job: the operation to run, an optional raw T-SQL command and the
 * entity it acts on.
 */
using GalbeLor.Model.General.Entities;

namespace GalbeLor.Helper.Services.Database
{
    public class DatabaseMessage
    {
        public DatabaseMessageType Islem { get; set; }
        public string TSqlCommand { get; set; }
        public ModelBase ObjectEntity { get; set; }
    }
}
