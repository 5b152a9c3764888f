namespace Dalrazo.Identity.Autorizacion;

/// <summary>
/// Prefijos de los permisos del identity.
/// </summary>
public static class PoliticasIdentity
{
    public const string IDENTITY = ConstantesIdentity.Alcances.Identity;
    public const string YO_IDENTITY = ConstantesIdentity.Alcances.MiIdentity;
}
