using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Eventos;

/// <summary>
/// Evento interno: se ha creado un usuario.
/// </summary>
public class EventoUserCreated
{
    public required string Id { get; set; }
}

/// <summary>
/// Evento interno: se ha modificado un usuario.
/// </summary>
public class EventoUserUpdated
{
    public required string Id { get; set; }
}

/// <summary>
/// Evento interno: se ha modificado el perfil de un usuario.
/// </summary>
public class EventoUserProfileUpdated
{
    public required string Id { get; set; }
    public required string UserId { get; set; }
    public required string TimeZone { get; set; }
    public required string Culture { get; set; }
    public string? Name { get; set; }
    public string? Surname { get; set; }
    public string? Email { get; set; }
    public string? Avatar { get; set; }
    public Gender? Gender { get; set; }
    public string? JobTitle { get; set; }
    public string? Organization { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PublicProfile { get; set; }
}
