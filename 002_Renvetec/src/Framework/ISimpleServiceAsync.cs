/*
 * Adds Task-returning counterparts of the synchronous operations, so implementations provide both
 * the blocking and the asynchronous forms.
 */
using System.Threading.Tasks;

namespace Renvetec.Framework
{
    public interface ISimpleServiceAsync<in TKey, TModel> : ISimpleService<TKey, TModel> where TModel : IModel<TKey>
    {
        Task CreateAsync(TModel stream);
        Task<TModel> ReadAsync(TKey id);
        Task<IStream[]> ReadAllAsync();
        Task<bool> UpdateAsync(TModel stream);
        Task<bool> UpdateAsync(TModel[] stream);
        Task DeleteAsync(TKey id);
    }
}
