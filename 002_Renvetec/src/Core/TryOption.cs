/*
 * Declares parameterless delegates producing OptionResult or TryResult values of T.
 */
namespace Renvetec.Core
{
	public delegate OptionResult<T> Option<T> ();
    
    public delegate TryResult<T> Try<T> ();
}
