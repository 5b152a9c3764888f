/*
 * Declares a single cancellable async call that loads the user context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Identity.Autorizacion;

public interface ILoaderContextoUsuario
{
    public Task LoadContextoUsuarioAsync(
        CancellationToken cancellationToken = default );  
}
