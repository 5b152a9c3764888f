/*
 * Declares three emails sent for a user: a welcome, an email confirmation and a password recovery.
 * Each returns an awaitable Task and accepts a cancellation token.
 */
namespace Dalrazo.Identity.Servicios;

public interface IServicioEmails<TUser> where TUser : Dalrazo.Identity.Modelos.Dominio.User<TUser>
{
    Task EnviaBienvenidaAsync(TUser user, CancellationToken cancellationToken = default);
    Task EnviaConfirmacionDeEmailAsync(TUser user, string? nuevoEmail = null, CancellationToken cancellationToken = default);
    Task EnviaRecuperacionDePasswordAsync(TUser user, CancellationToken cancellationToken = default);
}
