// Eleven checks import this namespace without using anything of it; declaring it here lets their
// using directives resolve.
namespace Renvetec.Core.Interfaces.Diagnostics.Services
{
}
