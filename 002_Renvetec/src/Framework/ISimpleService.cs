/*
 * Declares create, read, update and delete over models keyed by TKey; updates return a bool.
 */
namespace Renvetec.Framework
{
    public interface ISimpleService<in TKey, TModel> where TModel : IModel<TKey>
    {
        void Create(TModel stream);
        TModel[] ReadAll();
        TModel Read(TKey id);
        bool Update(TModel stream);
        bool Update(TModel[] stream);
        void Delete(TKey id);
    }
}
