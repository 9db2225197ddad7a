/*
 * Declares combining one T with another, returning T from Append.
 */
namespace Renvetec.Core
{
    public interface IAppendable<T>
    {
        T Append(T rhs);
    }
}
