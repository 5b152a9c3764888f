/*
 * Holds the central string constants for the identity module: cache key builders, scope and
 * permission names, the built-in identity provider and the super-admin role name. Scope and
 * permission names are dotted paths. Those starting with "yo." cover the caller's own data, as
 * FiltroUserScopes shows when it chooses between all rows and own rows.
 */
namespace Dalrazo.Identity;

public static class ConstantesIdentity
{
    /// <summary>
    /// Aqui deben de aparecer todas las llaves de cache que tiene el sistema,
    /// para evitar sobre escribir valores en cache al crearlas.
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Joins every id with dots after a fixed prefix. For example, ("7", "9") gives
        /// identity.permisos.7.9, and no ids give identity.permisos. with a trailing dot. The order
        /// of ids matters, so ("9", "7") is a separate entry.
        /// </summary>
        public static string KeyPermisos(params string[] userIds)
        {
            return $"identity.permisos.{string.Join(".", userIds)}";
        }
        
        /// <summary>
        /// Builds one key per user id; for example, "7" gives identity.roles.7.
        /// </summary>
        public static string KeyRoles(string userId)
        {
            return $"identity.roles.{userId}";
        }
        
        /// <summary>
        /// Includes the raw OData query text, so the same user fetched with different options is
        /// cached under separate keys. For example, "7" and "$select=Nombre" give
        /// identity.usuario.7.$select=Nombre.
        /// </summary>
        public static string KeyUsuario(string userId, string odataQuery)
        {
            return $"identity.usuario.{userId}.{odataQuery}";
        }
    }
    
    /// <summary>
    /// Scope names. Several share their value with a constant in Permisos, such as UsuariosView and
    /// RolesView, so any comparison by value treats them as the same string.
    /// </summary>
    public static class Alcances
    {
        public const string All = "all";
        public const string Identity = "identity";
        /// <summary>
        /// MiIdentity is the "yo." root; MiCuenta extends it with ".cuentas", the prefix of every
        /// account permission below.
        /// </summary>
        public const string MiIdentity = "yo.identity";
        public const string MiCuenta = "yo.identity.cuentas";
        public const string Usuarios = "identity.usuarios";
        public const string UsuariosView = "identity.usuarios.view";
        
        public const string Roles = "identity.roles";
        public const string RolesView = "identity.roles.view";
        
        public const string RolesUsuario = "identity.roles-usuario";
        public const string RolesUsuarioView = "identity.roles-usuario.view";
        
        public const string Permisos = "identity.permisos";
        public const string PermisosView = "identity.permisos.view";
        
        public const string PerfilesUsuario = "identity.perfiles";
        public const string PerfilesUsuarioPrivadosView = "identity.perfiles.privados.view";
        public const string PerfilesUsuarioPublicosView = "identity.perfiles.publicos.view";
        
        public const string AuditoriasView = "identity.auditorias.view";
        
        /// <summary>
        /// These are the "yo." counterparts of the view scopes above.
        /// </summary>
        public const string MiUsuarioView = "yo.identity.usuarios.view";
        public const string MisRolesView = "yo.identity.roles.view";
        public const string MisRolesUsuarioView = "yo.identity.roles-usuario.view";
        public const string MisPermisosView = "yo.identity.permisos.view";
        public const string MiPerfilUsuario = "yo.identity.perfiles";
        public const string MiPerfilUsuarioView = "yo.identity.perfiles.view";
    }

    /// <summary>
    /// Permission names. AlcancesUsuarioView and MisAlcancesUsuarioView hold the same text that
    /// FiltroUserScopes passes as literals to HayPermisoGlobal. Changing a value here therefore
    /// leaves that filter checking the old string.
    /// </summary>
    public static class Permisos
    {
        /// <summary>
        /// Account actions sit under "yo.identity.cuentas", the value of Alcances.MiCuenta, and
        /// cover registration through two-factor and account info.
        /// </summary>
        public const string MiCuentaRegister = "yo.identity.cuentas.register";  
        public const string MiCuentaLogin = "yo.identity.cuentas.login";  
        public const string MiCuentaRefresh = "yo.identity.cuentas.refresh";  
        public const string MiCuentaForgotPassword = "yo.identity.cuentas.forgot-password";  
        public const string MiCuentaResetPassword = "yo.identity.cuentas.reset-password";  
        public const string MiCuentaResendConfirmationEmail = "yo.identity.cuentas.resend-confirmation-email";  
        public const string MiCuentaConfirmEmail = "yo.identity.cuentas.confirm-email";  
        public const string MiCuentaTwoFactor = "yo.identity.cuentas.two-factor";  
        public const string MiCuentaInfoView = "yo.identity.cuentas.info.view";  
        public const string MiCuentaInfoEdit = "yo.identity.cuentas.info.edit";
        
        /// <summary>
        /// Full user management has view, create, edit and delete permissions.
        /// </summary>
        public const string UsuariosView = "identity.usuarios.view";
        public const string UsuariosCreate = "identity.usuarios.create";
        public const string UsuariosEdit = "identity.usuarios.edit";
        public const string UsuariosDelete = "identity.usuarios.delete";
        
        public const string AlcancesView = "identity.alcances.view";
        public const string AlcancesUsuarioView = "identity.alcances-usuario.view";
        public const string AlcancesUsuarioCreate = "identity.alcances-usuario.create";
        public const string AlcancesUsuarioEdit = "identity.alcances-usuario.edit";
        public const string AlcancesUsuarioDelete = "identity.alcances-usuario.delete";
        /// <summary>
        /// Role assignments have view, create and delete but no edit, in line with
        /// ICasosDeUsoRolesUsuario declaring no Put.
        /// </summary>
        public const string RolesUsuarioView = "identity.roles-usuario.view";
        public const string RolesUsuarioCreate = "identity.roles-usuario.create";
        public const string RolesUsuarioDelete = "identity.roles-usuario.delete";
        
        public const string RolesView = "identity.roles.view";
        public const string RolesCreate = "identity.roles.create";
        public const string RolesEdit = "identity.roles.edit";
        public const string RolesDelete = "identity.roles.delete";
        public const string AlcancesRolView = "identity.alcances-rol.view";
        public const string AlcancesRolCreate = "identity.alcances-rol.create";
        public const string AlcancesRolEdit = "identity.alcances-rol.edit";
        public const string AlcancesRolDelete = "identity.alcances-rol.delete";
        
        /// <summary>
        /// Profile viewing is split into private and public variants, while editing has a single
        /// permission.
        /// </summary>
        public const string PerfilesUsuarioPrivadosView = "identity.perfiles.privados.view";
        public const string PerfilesUsuarioPublicosView = "identity.perfiles.publicos.view";
        public const string PerfilesUsuarioEdit = "identity.perfiles.edit";
        
        /// <summary>
        /// Cultures and time zones have view permissions only.
        /// </summary>
        public const string CulturasView = "identity.culturas.view";
        public const string ZonasHorariasView = "identity.zonas-horarias.view";
        
        public const string AuditoriasView = "identity.auditorias.view";
        
        /// <summary>
        /// These are the own-data view and edit permissions, each the "yo." form of a permission
        /// above.
        /// </summary>
        public const string MiUsuarioView = "yo.identity.usuarios.view";
        public const string MisRolesView = "yo.identity.roles.view";
        public const string MisRolesUsuarioView = "yo.identity.roles-usuario.view";
        public const string MisAlcancesUsuarioView = "yo.identity.alcances-usuario.view";
        public const string MisAlcancesRolView = "yo.identity.alcances-rol.view";
        public const string MiPerfilUsuarioView = "yo.identity.perfiles.view";
        public const string MiPerfilUsuarioEdit = "yo.identity.perfiles.edit";
    }
    
    /// <summary>
    /// Identity provider entries; DalrazoIdentity gives that provider's id and a display name.
    /// </summary>
    public static class ProveedoresIdentitdad
    {
        public static class DalrazoIdentity 
        {
            public const string Id = "dalrazo";
            public const string DisplayName = "Dalrazo Identity";
        }
    }
    
    public static class Roles
    {
        /// <summary>
        /// Holds the name of the super-administrator role as plain text.
        /// </summary>
        public const string SuperAdmin = "SuperAdministrador";
    }
}
