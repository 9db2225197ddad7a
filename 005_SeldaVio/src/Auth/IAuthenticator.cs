/*
 * Declares authentication that turns a username and password into a token, with an overload that
 * also reports an error description, plus invalidating a token.
 */
using Renvetec.Core;

namespace SeldaVio.Auth
{
    public interface IAuthenticator
    {
        IAuthenticationToken Authenticate(string username, string password, out string errorDescription);
        IAuthenticationToken Authenticate(string username, string password);
        void InvalidateToken([NotNull] IAuthenticationToken token);
    }

    public interface IAuthenticationToken
    {
        string Username { get; }
        object Token { get; }
        void Invalidate();
    }
}
