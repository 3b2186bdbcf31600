using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GalbeLor.Model.General.Entities;

namespace GalbeLor.Example.Models;

/// <summary>
/// A product of a business, company and branch.
/// </summary>
[Table("TblUrun")]
public class Urun : ModelCoreBase
{
    [Required, StringLength(250)]
    public string Adi { get; set; }

    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}
