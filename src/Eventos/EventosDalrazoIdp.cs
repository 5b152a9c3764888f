using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Eventos.DalrazoIdp;

/// <summary>
/// Evento del proveedor de identidad central: se ha creado un usuario.
/// </summary>
public class EventoDalrazoUserCreated
{
    public string? DalrazoIdentityUserId { get; set; }
    public string? Email { get; set; }
    public bool EmailConfirmed { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool LockoutEnabled { get; set; }
    public bool ProfilePublicProfile { get; set; }
    public string? ProfileEmail { get; set; }
    public string? ProfilePhoneNumber { get; set; }
    public required string ProfileTimeZone { get; set; }
    public required string ProfileCulture { get; set; }
    public string? ProfileName { get; set; }
    public string? ProfileSurname { get; set; }
    public string? ProfileAvatar { get; set; }
    public Gender? ProfileGender { get; set; }
    public string? ProfileJobTitle { get; set; }
    public string? ProfileOrganization { get; set; }
}

/// <summary>
/// Evento del proveedor de identidad central: se ha modificado un usuario.
/// </summary>
public class EventoDalrazoUserUpdated
{
    public string? DalrazoIdentityUserId { get; set; }
    public required string Email { get; set; }
    public bool EmailConfirmed { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool LockoutEnabled { get; set; }
}

/// <summary>
/// Evento del proveedor de identidad central: se ha modificado el perfil de un usuario.
/// </summary>
public class EventoDalrazoUserProfileUpdated
{
    public string? DalrazoIdentityUserId { get; set; }
    public bool PublicProfile { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public required string TimeZone { get; set; }
    public required string Culture { get; set; }
    public string? Name { get; set; }
    public string? Surname { get; set; }
    public Gender? Gender { get; set; }
    public string? Avatar { get; set; }
    public string? JobTitle { get; set; }
    public string? Organization { get; set; }
}
