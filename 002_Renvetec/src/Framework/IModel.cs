/*
 * Declares a model identified by an Id of covariant type T.
 */
using Renvetec.Core;

namespace Renvetec.Framework
{
    public interface IModel<out T>
    {
        T Id { get; }
    }
}
