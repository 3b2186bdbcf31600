/*
 * Each action returns a task of IActionResult, so the implementation chooses the HTTP result. T
 * must implement IModelCoreBase, which supplies the long Id that Delete and GetById take.
 */
using Microsoft.AspNetCore.Mvc;
using GalbeLor.Model.General.Interface;
using GalbeLor.Model.General.ViewModel;

namespace GalbeLor.Helper.GenericController
{
    /// <summary>
    /// The generic CRUD actions of a model's controller.
    /// </summary>
    public interface IAlphaApiController<T> where T : IModelCoreBase
    {
        Task<IActionResult> Create(T item);
        Task<IActionResult> Update(T item);
        Task<IActionResult> Delete(long id);
        Task<IActionResult> Get();
        Task<IActionResult> GetWithFilter(GeneralFilter generalFilter);
        Task<IActionResult> GetById(long Id);
    }
}
