/*
 * Wires the identity module into a host application. ConfiguraIdentity binds OpcionesIdentity from
 * configuration, applies an optional delegate, then registers stores, services, use cases,
 * save-changes handlers, caches, authorization, OData entity filters, event listeners, seeders,
 * controllers, routing conventions and AutoMapper profiles. The OData model is built in two
 * stages. A configure callback adds the identity DTO types under the "Identity" namespace. A
 * post-configure step then finds those types in the built EDM model and adds entity sets, or a
 * singleton tree shaped by the prefix, for each enabled area. The other extension methods add the
 * user-context middleware and the EF Core schema.
 */
using AutoMapper.AspNet.OData.Filters;
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.OData;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Autorizacion.FiltrosEntidad;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Convenciones;
using Dalrazo.Identity.EntityFrameworkCore;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios;
using Dalrazo.Identity.Servicios.Cache;
using Dalrazo.Identity.Servicios.Seeders;
using Dalrazo.OData.Configuraciones;

namespace Dalrazo.Configuraciones;

/// <summary>
/// Static holder for the option types and the extension methods; its only shared value is the
/// NAMESPACE constant.
/// </summary>
public static class ConfiguracionesIdentity
{
    /// <summary>
    /// Settings bound from configuration and then handed to the setup delegate. The nested
    /// Endpoints values are copied one by one into IdentityEndpointOptions in the private
    /// ConfiguraIdentity.
    /// </summary>
    public class OpcionesIdentity<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Its Admin values are copied into OpcionesSeederSuperAdmin, which SeederUsuarioSuperAdmin
        /// reads for e-mail, password and name.
        /// </summary>
        public OptionsSeeders Seeders { get; set; } = new OptionsSeeders();

        /// <summary>
        /// Initialized so that binding and the delegate can set nested flags, and the copies below
        /// can read them, without a null check.
        /// </summary>
        public OptionsEndpoints Endpoints { get; set; } =
            new OptionsEndpoints();
            
        /// <summary>
        /// Bound with the rest of the section and read only by the e-mail options copy further
        /// down.
        /// </summary>
        public OpcionesEnvioDeEmailsIdentity Emails { get; set; } = new OpcionesEnvioDeEmailsIdentity();
        
        /// <summary>
        /// Copied into OpcionesDeEventosDalrazoIdentity; the sync listeners choose create or
        /// update from it, and the publishers only subscribe when it is false.
        /// </summary>
        public bool EsDalrazoIdentity { get; set; } = false;

        /// <summary>
        /// Nested option objects are bound by property name; for example, the key
        /// "Seeders:Admin:Email" under the section sets Admin.Email.
        /// </summary>
        public class OptionsSeeders
        {
            public OpcionesSeederSuperAdmin Admin { get; set; } = new OpcionesSeederSuperAdmin();
        }

        /// <summary>
        /// All flags default to false, so every endpoint is on unless configuration or the delegate
        /// turns it off. Tags and prefix default to null and get their fallbacks when
        /// IdentityEndpointOptions is filled.
        /// </summary>
        public class OptionsEndpoints
        {
            /// <summary>
            /// Null falls back to NAMESPACE; the prefix convention tags account actions with it.
            /// </summary>
            public string? Etiqueta { get; set; } = null;
            /// <summary>
            /// Null falls back to "Identity.Usuarios", the tag of the users controller.
            /// </summary>
            public string? EtiquetaUsuarios { get; set; } = null;
            /// <summary>
            /// Null falls back to "Identity.Roles"; role and user-role actions both get this tag.
            /// </summary>
            public string? EtiquetaRoles { get; set; } = null;
            /// <summary>
            /// Null falls back to "Identity.Alcances", shared by the scope, user-scope and
            /// role-scope controllers.
            /// </summary>
            public string? EtiquetaAlcances { get; set; } = null;
            /// <summary>
            /// Null falls back to "Identity.Perfiles", shared by profiles, cultures and time zones.
            /// </summary>
            public string? EtiquetaPerfiles { get; set; } = null;
            /// <summary>
            /// Null falls back to "Identity.Auditorias".
            /// </summary>
            public string? EtiquetaAuditorias { get; set; } = null;
            /// <summary>
            /// Null falls back to "identity", which is not blank. The EDM step then builds a
            /// singleton named "identity", and route templates keep their "identity/" segment. Only
            /// an empty or whitespace value gives the plain top-level entity sets.
            /// </summary>
            public string? Prefijo { get; set; } = null;
            /// <summary>
            /// Hides the account controller's Register action.
            /// </summary>
            public bool DeshabilitarRegistro { get; set; } = false;
            /// <summary>
            /// Hides the Login action.
            /// </summary>
            public bool DeshabilitarLogin { get; set; } = false;
            /// <summary>
            /// Hides the Refresh action.
            /// </summary>
            public bool DeshabilitarRefresco { get; set; } = false;
            /// <summary>
            /// Hides the ConfirmEmail action.
            /// </summary>
            public bool DeshabilitarConfirmacionDeEmail { get; set; } = false;
            /// <summary>
            /// Hides the ResendConfirmEmail action through DisableResendConfirmationEmail.
            /// </summary>
            public bool DeshabilitarReenvioDeEmailDeconfirmacion { get; set; } = false;
            /// <summary>
            /// Hides the ForgotPassword action.
            /// </summary>
            public bool DeshabilitarRecuperarPassword { get; set; } = false;
            /// <summary>
            /// Copied to DisableResetPassword, which hides the ResetPassword action.
            /// </summary>
            public bool DeshabilitarCambioPassword { get; set; } = false;
            /// <summary>
            /// Copied to DisableManage2fa, which hides the TwoFactor action.
            /// </summary>
            public bool DeshabilitarSegundoFactor { get; set; } = false;
            /// <summary>
            /// Copied to DisableManageInfo, which hides the PostInfo action.
            /// </summary>
            public bool DeshabilitarInfo { get; set; } = false;
            /// <summary>
            /// Hides every users-controller action and overrides the three user flags below.
            /// </summary>
            public bool DeshabilitarGestionUsuarios { get; set; } = false;
            /// <summary>
            /// Read only while user management is on; hides PostUsuario.
            /// </summary>
            public bool DeshabilitarCreacionUsuarios { get; set; } = false;
            /// <summary>
            /// Hides PutUsuario while user management is on.
            /// </summary>
            public bool DeshabilitarEdicionUsuarios { get; set; } = false;
            /// <summary>
            /// Hides DeleteUsuario while user management is on.
            /// </summary>
            public bool DeshabilitarBorradoUsuarios { get; set; } = false;
            /// <summary>
            /// Hides every roles-controller action.
            /// </summary>
            public bool DeshabilitarGestionRoles { get; set; } = false;
            /// <summary>
            /// Hides every user-roles action without touching the roles controller.
            /// </summary>
            public bool DeshabilitarGestionRolesUsuario { get; set; } = false;
            /// <summary>
            /// Hides every scopes-controller action.
            /// </summary>
            public bool DeshabilitarGestionAlcances { get; set; } = false;
            /// <summary>
            /// Hides every role-scopes action.
            /// </summary>
            public bool DeshabilitarGestionAlcancesRol { get; set; } = false;
            /// <summary>
            /// Hides every user-scopes action.
            /// </summary>
            public bool DeshabilitarGestionAlcancesUsuario { get; set; } = false;
            /// <summary>
            /// Hides profiles, cultures and time zones together.
            /// </summary>
            public bool DeshabilitarGestionPerfilesUsuario { get; set; } = false;
            /// <summary>
            /// Hides every audits-controller action.
            /// </summary>
            public bool DeshabilitarGestionAuditorias { get; set; } = false;
        }
    }
    
    /// <summary>
    /// Namespace given to every identity type in the OData model and used to find those types again
    /// in the post-configure step; it is also the default account tag.
    /// </summary>
    private const string NAMESPACE = "Identity";

    /// <summary>
    /// p_configKey names the section to bind, and null binds the configuration root. The finished
    /// options object goes to the private overload, which does the registrations.
    /// </summary>
    public static IHostApplicationBuilder ConfiguraIdentity<TContext, TUser, TUsuario>
    (
        this IHostApplicationBuilder p_builder,
        Action<OpcionesIdentity<TUsuario>>? p_setupAction = null,
        string? p_configKey = "Identity"
    ) where TContext : DbContext where TUser : User<TUser>, new() where TUsuario : Usuario<TUsuario>
    {
        // Se obtienen las opciones del identity
        OpcionesIdentity<TUsuario> options = new OpcionesIdentity<TUsuario>();
        // The default key is "Identity", so a caller passing nothing binds that section; a missing
        // section leaves every default in place.
        if (p_configKey != null)
        {
            p_builder.Configuration.Bind(p_configKey, options);
        }
        else
        {
            // Binding the root matches names such as Endpoints and Seeders at the top level of the
            // configuration.
            p_builder.Configuration.Bind(options);
        }

        // Se invoca el delegado de configuración, si existe, para sobreescribir los valores de las opciones con los establecidos en el método
        if (p_setupAction != null)
        {
            p_setupAction.Invoke(options);
        }

        // Se consfigura el identity
        return p_builder.ConfiguraIdentity<TContext, TUser, TUsuario>(options);
    }

    /// <summary>
    /// The options callbacks below capture p_opciones. They read its values when their options are
    /// first resolved, not at this call, so changes made to the object before then are seen.
    /// </summary>
    private static IHostApplicationBuilder ConfiguraIdentity<TContext, TUser, TUsuario>
    (
        this IHostApplicationBuilder p_builder,
        OpcionesIdentity<TUsuario> p_opciones
    ) where TContext : DbContext where TUser : User<TUser>, new() where TUsuario : Usuario<TUsuario>
    {
        // Se configuran las stores y servicios de usuario, roles y de tokens
        p_builder.Services.AddIdentityCore<TUser>(options =>
            {
                // With this set, UserManager validation refuses a user whose e-mail another user
                // already has.
                options.User.RequireUniqueEmail = true;
            })
            .AddRoles<Role<TUser>>()
            .AddEntityFrameworkStores<TContext>()
            .AddApiEndpoints();
        // RemoveAll drops every earlier IUserStore registration, including the one
        // AddEntityFrameworkStores made, so only UserStore<TUser, TContext> remains to resolve.
        p_builder.Services.RemoveAll<IUserStore<TUser>>();
        p_builder.Services.AddScoped<IUserStore<TUser>, UserStore<TUser, TContext>>();
        // The same replacement for the role store, so RoleManager gets RoleStore<TUser, TContext>.
        p_builder.Services.RemoveAll<IRoleStore<Role<TUser>>>();
        p_builder.Services.AddScoped<IRoleStore<Role<TUser>>, RoleStore<TUser, TContext>>();

        // Se configuran servidios IdentityServicios
        p_builder.Services.AddScoped<Identity.Brokers.BasesDeDatos.IBrokerBaseDeDatos<TUser>,
            Identity.Brokers.BasesDeDatos.BrokerBaseDeDatosEF<TContext, TUser>>();
        // Domain services are scoped over TUser entity types, one instance per scope.
        p_builder.Services.AddScoped<Identity.Servicios.Dominio.IServicioUsers<TUser>, Identity.Servicios.Dominio.ServicioUsers<TUser>>();
        p_builder.Services.AddScoped<Identity.Servicios.Dominio.IServicioRoles<TUser>, Identity.Servicios.Dominio.ServicioRoles<TUser>>();
        p_builder.Services
            .AddScoped<Identity.Servicios.Dominio.IServicioUserRoles<TUser>, Identity.Servicios.Dominio.ServicioUserRoles<TUser>>();
        p_builder.Services
            .AddScoped<Identity.Servicios.Dominio.IServicioUserLogins<TUser>, Identity.Servicios.Dominio.ServicioUserLogins<TUser>>();
        p_builder.Services
            .AddScoped<Identity.Servicios.Dominio.IServicioUserProfiles<TUser>, Identity.Servicios.Dominio.ServicioUserProfiles<TUser>>();
        p_builder.Services.AddScoped<Identity.Servicios.Dominio.IServicioScopes<TUser>, Identity.Servicios.Dominio.ServicioScopes<TUser>>();
        p_builder.Services
            .AddScoped<Identity.Servicios.Dominio.IServicioUserScopes<TUser>, Identity.Servicios.Dominio.ServicioUserScopes<TUser>>();
        p_builder.Services
            .AddScoped<Identity.Servicios.Dominio.IServicioRoleScopes<TUser>, Identity.Servicios.Dominio.ServicioRoleScopes<TUser>>();
        p_builder.Services.AddScoped<Identity.Servicios.Dominio.IServicioAudits<TUser>, Identity.Servicios.Dominio.ServicioAudits<TUser>>();

        //Se configuran CasosDeUso
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoUsuarios<TUsuario>, Identity.CasosDeUso.CasosDeUsoUsuarios<TUsuario, TUser>>();
        // Use cases expose TUsuario-typed interfaces and are implemented over both TUsuario and
        // TUser.
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoRoles<TUsuario>, Identity.CasosDeUso.CasosDeUsoRoles<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoRolesUsuario<TUsuario>, Identity.CasosDeUso.CasosDeUsoRolesUsuario<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoAlcances<TUsuario>, Identity.CasosDeUso.CasosDeUsoAlcances<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoAlcancesUsuario<TUsuario>, Identity.CasosDeUso.CasosDeUsoAlcancesUsuario<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoAlcancesRol<TUsuario>, Identity.CasosDeUso.CasosDeUsoAlcancesRol<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoPerfilesUsuario<TUsuario>, Identity.CasosDeUso.CasosDeUsoPerfilesUsuario<TUsuario, TUser>>();
        p_builder.Services.AddScoped<Identity.CasosDeUso.ICasosDeUsoAuditorias<TUsuario>, Identity.CasosDeUso.CasosDeUsoAuditorias<TUsuario, TUser>>();

        // Se configutrán los manejadores de contexto de datos
        p_builder.Services
            .AddScoped<Identity.EntityFrameworkCore.Handlers.ISaveChangesHandler,
                Identity.EntityFrameworkCore.Handlers.AscendantEntitiesHandler<TUser>
            >();
        // When resolved as IEnumerable<ISaveChangesHandler>, the three come back in registration
        // order: ascendant, persistent, then auditable.
        p_builder.Services
            .AddScoped<Identity.EntityFrameworkCore.Handlers.ISaveChangesHandler,
                Identity.EntityFrameworkCore.Handlers.PersistentEntitiesHandler<TUser>
            >();
        p_builder.Services
            .AddScoped<Identity.EntityFrameworkCore.Handlers.ISaveChangesHandler,
                Identity.EntityFrameworkCore.Handlers.AuditableEntitiesHandler<TUser>
            >();
        // Registered only as its concrete type, so it is resolved directly, not through
        // ISaveChangesHandler.
        p_builder.Services
            .AddScoped<Identity.EntityFrameworkCore.Handlers.SaveChangesHandler>();
        
        // Se configuran los servicios de cache
        p_builder.Services.AddMemoryCache();
        // The cache services are scoped, while the memory cache registered just above is a
        // singleton shared by every scope.
        p_builder.Services.AddScoped<IServicioCacheUsuarios, ServicioCacheUsuarios>();
        p_builder.Services.AddScoped<IServicioCachePayloadOData, ServicioCachePayloadOData>();
        // Registered as its concrete type, without an interface.
        p_builder.Services.AddScoped<ProveedorCachePayloadODataUsuarios>();

        // Se configuran endpoints api identity
        
        p_builder.Services.ConfigureIdentityApiEndpoints(options =>
        {
            // This callback runs when IdentityEndpointOptions is first resolved and reads
            // p_opciones at that moment.
            options.Tag = p_opciones.Endpoints.Etiqueta ??
                                NAMESPACE; // Etiqueta que agrupara los endpoints propios de la api del identity en la documentación de swagger generada por la api
            options.UsersTag = p_opciones.Endpoints.EtiquetaUsuarios ??
                                     "Identity.Usuarios"; // Etiqueta que agrupara los endpoints de la gestión de los usuarios en la documentación de swagger generada por la api
            options.RolesTag = p_opciones.Endpoints.EtiquetaRoles ??
                                     "Identity.Roles"; // Etiqueta que agrupara los endpoints de la gestión de los roles en la documentación de swagger generada por la api
            options.ScopesTag = p_opciones.Endpoints.EtiquetaAlcances ??
                                      "Identity.Alcances"; // Etiqueta que agrupara los endpoints de la gestión de los alcances en la documentación de swagger generada por la api
            options.ProfilesTag = p_opciones.Endpoints.EtiquetaPerfiles ??
                                        "Identity.Perfiles"; // Etiqueta que agrupara los endpoints de la gestión de los perfiles en la documentación de swagger generada por la api
            options.AuditsTag = p_opciones.Endpoints.EtiquetaAuditorias ??
                                      "Identity.Auditorias"; // Etiqueta que agrupara los endpoints de la gestión de las auditorías en la documentación de swagger generada por la api
            // This fallback is never null, so the prefix convention always substitutes a value;
            // with no Prefijo, "identity/" is written back unchanged.
            options.Prefix = p_opciones.Endpoints.Prefijo ??
                             "identity"; // Prefijo de las rutas de los endpoints de la gestión de la cuenta de usuario y de los usuarios
            options.DisableRegister =
                p_opciones.Endpoints
                    .DeshabilitarRegistro; // Flag para deshabilitar el endpoint de registro(register)
            options.DisableLogin =
                p_opciones.Endpoints.DeshabilitarLogin; // Flag para deshabilitar el endpoint de login (login)
            options.DisableRefresh =
                p_opciones.Endpoints
                    .DeshabilitarRefresco; // Flag para deshabilitar el endpoint de refresco del token de sesión(refresh)
            options.DisableConfirmEmail =
                p_opciones.Endpoints
                    .DeshabilitarConfirmacionDeEmail; // Flag para deshabilitar el endpoint de confirmación de la cuenta(confirm-email)
            options.DisableResendConfirmationEmail =
                p_opciones.Endpoints
                    .DeshabilitarReenvioDeEmailDeconfirmacion; // Flag para deshabilitar el endpoint de envio de email de confirmación de la cuenta(resend-confirmation-email)
            options.DisableForgotPassword =
                p_opciones.Endpoints
                    .DeshabilitarRecuperarPassword; // Flag para deshabilitar el endpoint de envio de email de recuperación de contraseña(forgot-password)
            options.DisableResetPassword =
                p_opciones.Endpoints.DeshabilitarCambioPassword; // Flag para deshabilitar el endpoint de cambio de contraseña(reset-password)
            options.DisableManage2fa =
                p_opciones.Endpoints.DeshabilitarSegundoFactor; // Flag para deshabilitar el endpoint de 2FA(two-factor)
            options.DisableManageInfo =
                p_opciones.Endpoints.DeshabilitarInfo; // Flag para deshabilitar el endpoint de gestion de datos basicos de la cuenta(info)
            // Also leaves out the "usuarios" set or navigation and the "usuario" navigation of
            // "yo". "Yo" itself disappears only when profile management is off too.
            options.DisableUserManagement =
                p_opciones.Endpoints.DeshabilitarGestionUsuarios; // Flag para deshabilitar los endpoints de gestión de usuarios
            options.DisableUserCreation =
                p_opciones.Endpoints.DeshabilitarCreacionUsuarios; // Flag para deshabilitar el endpoint de creación de usuarios
            options.DisableUserEdition =
                p_opciones.Endpoints.DeshabilitarEdicionUsuarios; // Flag para deshabilitar el endpoint de edición de usuarios
            options.DisableUserDeletion =
                p_opciones.Endpoints.DeshabilitarBorradoUsuarios; // Flag para deshabilitar el endpoint de borrado de usuarios
            // Also leaves out the "roles" set or navigation from the EDM model.
            options.DisableRoleManagement =
                p_opciones.Endpoints.DeshabilitarGestionRoles; // Flag para deshabilitar los endpoints de gestión de roles
            // Also leaves out the "roles-usuario" set or navigation.
            options.DisableUserRoleManagement =
                p_opciones.Endpoints
                    .DeshabilitarGestionRolesUsuario; // Flag para deshabilitar el endpoint de gestión de roles de usuario(roles-usuario)
            // Also leaves out the "alcances" set or navigation.
            options.DisableScopeManagement =
                p_opciones.Endpoints
                    .DeshabilitarGestionAlcances; // Flag para deshabilitar los endpoints de gestión de alcances
            // Also leaves out the "alcances-rol" set or navigation.
            options.DisableRoleScopeManagement =
                p_opciones.Endpoints.DeshabilitarGestionAlcancesRol; // Flag para deshabilitar el endpoint de gestión de alcances de rol(alcances-rol)
            // Also leaves out the "alcances-usuario" set or navigation.
            options.DisableUserScopeManagement =
                p_opciones.Endpoints
                    .DeshabilitarGestionAlcancesUsuario; // Flag para deshabilitar el endpoint de gestión de alcances de usuario(alcances-usuario)
            // Governs three sets at once, "perfiles", "culturas" and "zonas-horarias", plus the
            // "perfil" navigation of "yo".
            options.DisableUserProfileManagement =
                p_opciones.Endpoints.DeshabilitarGestionPerfilesUsuario; // Flag para deshabilitar el endpoint de gestión de perfiles de usuario(perfil)
            // Also leaves out the "auditorias" set or navigation.
            options.DisableAuditManagement =
                p_opciones.Endpoints.DeshabilitarGestionAuditorias; // Flag para deshabilitar el endpoint de gestión de auditorias(auditorias)
        });
        
        // Se configura el servicio de emails
        p_builder.Services.AddScoped(typeof(IServicioEmails<TUser>), typeof(ServicioEmails<TUser>));
        // Only these three values are copied; any other member of OpcionesEnvioDeEmailsIdentity
        // keeps its default in the registered options.
        p_builder.Services.Configure<OpcionesEnvioDeEmailsIdentity>(options =>
        {
            options.Remitente = p_opciones.Emails.Remitente;
            options.Plantillas = p_opciones.Emails.Plantillas;
            options.Urls = p_opciones.Emails.Urls;
        });
        
        // Several services take the request's HttpContext directly; outside a request it is null.
        p_builder.Services.AddHttpContextAccessor();
        // Registers HttpContext itself as a scoped service so constructors can take it directly.
        // The factory runs once per scope and returns whatever context is current at that moment.
        p_builder.Services.AddScoped(s => s.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>().HttpContext!);

        // Se configuran policies de autorizacion
        p_builder.Services.TryAddScoped<ILoaderContextoUsuario, LoaderContextoUsuario<TUser>>();
        p_builder.Services.AddAuthorization();
        // Both handlers are scoped and take IHttpContextAccessor. The plain handler skips Entidad
        // resources, so only the entity handler judges those.
        p_builder.Services.AddScoped<IAuthorizationHandler, HandlerDeAutorizacionDePermisos<TUser>>();
        p_builder.Services.AddScoped<IAuthorizationHandler, HandlerDeAutorizacionDePermisosDeEntidad<TUser>>();
        // Registered after AddAuthorization's default provider; as the last
        // IAuthorizationPolicyProvider registration, it is the one resolved.
        p_builder.Services.AddSingleton<IAuthorizationPolicyProvider, ProveedorDePoliticasDeAutorizacionDePermisos>();
        
        // Se configura el api OData
        p_builder.ConfiguraServiciosOData(s =>
        {
            // Each filter receives IHttpContextAccessor and works out its Apply flag and Filter
            // expression in its constructor, once per scope.
            s.AddScoped<IEntityFilter, FiltroUsers<TUser>>();
            s.AddScoped<IEntityFilter, FiltroRoles<TUser>>();
            s.AddScoped<IEntityFilter, FiltroUserRoles<TUser>>();
            // Two filters apply to Role: FiltroRoles by membership and FiltroSuperAdminRole by
            // role name.
            s.AddScoped<IEntityFilter, FiltroSuperAdminRole<TUser>>();
            s.AddScoped<IEntityFilter, FiltroRoleScopes<TUser>>();
            s.AddScoped<IEntityFilter, FiltroUserScopes<TUser>>();
            s.AddScoped<IEntityFilter, FiltroUserProfiles<TUser>>();
        });
        
        // Se configuran las opciones de eventos y los listeners asincronos de sincronización y publicación de usuarios
        p_builder.Services.Configure<OpcionesDeEventosDalrazoIdentity>(options =>
        {
            options.EsDalrazoIdentity = p_opciones.EsDalrazoIdentity;
        });
        
        // The external synchronizers consume DalrazoUser events from the external broker and write
        // local users, profiles and logins.
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Externos.SincronizadorDeDalrazoUserCreated<TUser>>();
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Externos.SincronizadorDeDalrazoUserUpdated<TUser>>();
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Externos.SincronizadorDeDalrazoUserProfileUpdated<TUser>>();
        
        // The created and updated publishers publish nothing when EsDalrazoIdentity is true. The
        // profile publisher still publishes then, addressed by the local user id.
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Internos.PublicadorDeDalrazoUserCreated<TUser>>();
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Internos.PublicadorDeDalrazoUserUpdated<TUser>>();
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Internos.PublicadorDeDalrazoUserProfileUpdated<TUser>>();
        
        // The cache-invalidation listeners are registered whatever EsDalrazoIdentity says.
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Internos.ListenerInvalidarCacheUsuario>();
        p_builder.Services.AddHostedService<Identity.Servicios.EventListeners.Internos.ListenerInvalidarCachePerfilUsuario>();
        
        
        // Se configuran seeders
        p_builder.Services.Configure<Identity.Servicios.Seeders.OpcionesSeederAlcances<TUsuario>>(options =>
        {
            // Each entry becomes a scope with the same Id. SeederAlcances creates missing scopes
            // only in Development, but overwrites the Permisos of existing ones in every
            // environment, so editing a list here changes stored permissions at the next start.
            options.AddRange
            ([
                // Gestion total del identity
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    // Every scope here has TipoEntidad null and Heredable false. For example,
                    // "identity.usuarios.view" held globally through this scope makes FiltroUsers
                    // leave Apply false.
                    Id = "identity",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Administración de usuarios, perfiles, roles, roles de usuario, permisos y auditorías",
                    Descripcion =
                        "Permiso para la lectura, creación, edición y borrado de usuarios, perfiles, roles, roles de usuario, permisos y auditorías",
                    Permisos =
                    [
                        "identity.usuarios.view",
                        "identity.usuarios.edit",
                        "identity.usuarios.delete",
                        "identity.usuarios.create",
                        "identity.roles.view",
                        "identity.roles.edit",
                        "identity.roles.delete",
                        "identity.roles.create",
                        "identity.roles-usuario.view",
                        "identity.roles-usuario.create",
                        "identity.roles-usuario.delete",
                        "identity.alcances.view",
                        "identity.alcances-rol.view",
                        "identity.alcances-rol.edit",
                        "identity.alcances-rol.delete",
                        "identity.alcances-rol.create",
                        "identity.alcances-usuario.view",
                        "identity.alcances-usuario.edit",
                        "identity.alcances-usuario.delete",
                        "identity.alcances-usuario.create",
                        "identity.perfiles.privados.view",
                        "identity.perfiles.publicos.view",
                        "identity.perfiles.edit",
                        "identity.culturas.view",
                        "identity.zonas-horarias.view",
                        "identity.auditorias.view"
                    ]
                },
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de cuenta, usuario, perfil, roles y permisos propios",
                    Descripcion =
                        "Permiso para la lectura y edición de cuenta y perfil del usuario, y lectura de usuario, roles, roles de usuario y permisos propios",
                    Permisos =
                    [
                        "yo.identity.cuentas.confirm-email",
                        "yo.identity.cuentas.forgot-password",
                        "yo.identity.cuentas.info.edit",
                        "yo.identity.cuentas.info.view",
                        "yo.identity.cuentas.login",
                        "yo.identity.cuentas.refresh",
                        "yo.identity.cuentas.register",
                        "yo.identity.cuentas.resend-confirmation-email",
                        "yo.identity.cuentas.reset-password",
                        "yo.identity.cuentas.two-factor",
                        "yo.identity.usuarios.view",
                        "yo.identity.roles.view",
                        "yo.identity.roles-usuario.view",
                        "yo.identity.alcances-rol.view",
                        "yo.identity.alcances-usuario.view",
                        "yo.identity.perfiles.view",
                        "yo.identity.perfiles.edit",
                        "identity.culturas.view",
                        "identity.zonas-horarias.view"
                    ]
                },
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.cuentas",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de cuenta propia",
                    Descripcion =
                        "Permiso para la gestión de la cuenta propia",
                    Permisos =
                    [
                        "yo.identity.cuentas.confirm-email",
                        "yo.identity.cuentas.forgot-password",
                        "yo.identity.cuentas.info.edit",
                        "yo.identity.cuentas.info.view",
                        "yo.identity.cuentas.login",
                        "yo.identity.cuentas.refresh",
                        "yo.identity.cuentas.register",
                        "yo.identity.cuentas.resend-confirmation-email",
                        "yo.identity.cuentas.reset-password",
                        "yo.identity.cuentas.two-factor"
                    ]
                },
                
                // Lectura de usuarios
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.usuarios.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de usuarios",
                    Descripcion = "Permiso para la lectura de usuarios",
                    Permisos =
                    [
                        "identity.usuarios.view"
                    ]
                },
                // Gestión de usuarios
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.usuarios",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de usuarios",
                    Descripcion = "Permiso para la gestión de usuarios",
                    Permisos =
                    [
                        "identity.usuarios.view",
                        "identity.usuarios.edit",
                        "identity.usuarios.delete",
                        "identity.usuarios.create"
                    ]
                },
                // Lectura del usuario sobre sí mismo
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.usuarios.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura del usuario propio",
                    Descripcion = "Permiso para la lectura del usuario propio",
                    Permisos =
                    [
                        "yo.identity.usuarios.view"
                    ]
                },
                
                // Lectura de roles
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.roles.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de roles",
                    Descripcion = "Permiso para la lectura de roles",
                    Permisos =
                    [
                        "identity.roles.view"
                    ]
                },
                // Gestión de roles
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.roles",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de roles",
                    Descripcion = "Permiso para la lectura, creación, edición y borrado de roles",
                    Permisos =
                    [
                        "identity.roles.view",
                        "identity.roles.edit",
                        "identity.roles.delete",
                        "identity.roles.create"
                    ]
                },
                // Lectura de los roles propios
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.roles.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de roles propios",
                    Descripcion = "Permiso para la lectura de roles propios",
                    Permisos =
                    [
                        "yo.identity.roles.view"
                    ]
                },
                
                // Lectura de roles de usuario
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.roles-usuario.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de roles de usuario",
                    Descripcion = "Permiso para la lectura de roles de usuario",
                    Permisos =
                    [
                        "identity.roles-usuario.view"
                    ]
                },
                // Gestión de roles de usuarios
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.roles-usuario",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Administración de roles de usuario",
                    Descripcion = "Permiso para la lectura, creación y borrado de roles a usurios",
                    Permisos =
                    [
                        "identity.roles-usuario.view",
                        "identity.roles-usuario.create",
                        "identity.roles-usuario.delete"
                    ]
                },
                // Lectura de roles de usuario de tu usuario
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.roles-usuario.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de roles de usuario propios",
                    Descripcion = "Permiso para la lectura de roles de usuario propios",
                    Permisos =
                    [
                        "yo.identity.roles-usuario.view"
                    ]
                },
                
                // Lectura de permisos
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.permisos.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de permisos",
                    Descripcion = "Permiso para la lectura de permisos de roles y usuarios",
                    Permisos =
                    [
                        "identity.alcances.view",
                        "identity.alcances-rol.view",
                        "identity.alcances-usuario.view"
                    ]
                },
                // Gestión de permisos 
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.permisos",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de permisos",
                    Descripcion =
                        "Permiso para la lectura, creación, edición y borrado de permisos de roles y usuarios",
                    Permisos =
                    [
                        "identity.alcances.view",
                        "identity.alcances-rol.view",
                        "identity.alcances-rol.edit",
                        "identity.alcances-rol.delete",
                        "identity.alcances-rol.create",
                        "identity.alcances-usuario.view",
                        "identity.alcances-usuario.edit",
                        "identity.alcances-usuario.delete",
                        "identity.alcances-usuario.create"
                    ]
                },
                // Lectura de permisos propios
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.permisos.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de permisos propios",
                    Descripcion = "Permiso para la lectura de permisos propios",
                    Permisos =
                    [
                        "yo.identity.alcances-rol.view",
                        "yo.identity.alcances-usuario.view"
                    ]
                },
                
                // Lectura de perfiles de usuario privados
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.perfiles.privados.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de perfiles de usuario privados",
                    Descripcion = "Permiso para la lectura de perfiles de usuario privados",
                    Permisos =
                    [
                        "identity.perfiles.privados.view"
                    ]
                },
                // Lectura de perfiles de usuario públicos
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.perfiles.publicos.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de perfiles de usuario públicos",
                    Descripcion = "Permiso para la lectura de perfiles de usuario públicos",
                    Permisos =
                    [
                        "identity.perfiles.publicos.view"
                    ]
                },
                // Gestión de perfiles de usuario
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.perfiles",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión de perfiles de usuario",
                    Descripcion = "Permiso para la lectura y edición de perfiles de usuario",
                    Permisos =
                    [
                        "identity.perfiles.privados.view",
                        "identity.perfiles.publicos.view",
                        "identity.perfiles.edit",
                        "identity.culturas.view",
                        "identity.zonas-horarias.view"
                    ]
                },
                // Lectura del perfil de usuario propio
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.perfiles.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura del perfil de usuario propio",
                    Descripcion = "Permiso para la lectura del perfil de usuario propio",
                    Permisos =
                    [
                        "yo.identity.perfiles.view"
                    ]
                },
                // Gestión del perfil de usuario propio
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "yo.identity.perfiles",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Gestión del perfil de usuario propio",
                    Descripcion = "Permiso para la lectura y edición del perfil de usuario propio",
                    Permisos =
                    [
                        "yo.identity.perfiles.view",
                        "yo.identity.perfiles.edit",
                        "identity.culturas.view",
                        "identity.zonas-horarias.view"
                    ]
                },
                
                // Lectura de auditorías
                new Identity.Modelos.Dtos.Alcance<TUsuario>()
                {
                    Id = "identity.auditorias.view",
                    TipoEntidad = null,
                    Heredable = false,
                    Nombre = "Lectura de auditorías",
                    Descripcion = "Permiso para la lectura de auditorías",
                    Permisos =
                    [
                        "identity.auditorias.view"
                    ]
                }
            ]);
        });
        // Registered ahead of the role and user seeders.
        p_builder.Services
            .AddScoped<Inyecciones.Servicios.IProcesoDeArranqueEncolado, Identity.Servicios.Seeders.SeederAlcances<TUser, TUsuario>>();
                    
        // SeederUsuarioSuperAdmin dereferences Email, Password and Nombre with null-forgiving
        // operators, so all three must be configured.
        p_builder.Services.Configure<Identity.Servicios.Seeders.OpcionesSeederSuperAdmin>(options =>
        {
            options.Email = p_opciones.Seeders.Admin.Email;
            options.Password = p_opciones.Seeders.Admin.Password;
            options.Nombre = p_opciones.Seeders.Admin.Nombre;
        });
        // The user seeder assigns the super-admin role, which only succeeds once the role seeder
        // has created it, so the role seeder is queued first.
        p_builder.Services.AddScoped<Inyecciones.Servicios.IProcesoDeArranqueEncolado, Identity.Servicios.Seeders.SeederRolSuperAdmin<TUser>>();
        p_builder.Services.AddScoped<Inyecciones.Servicios.IProcesoDeArranqueEncolado, Identity.Servicios.Seeders.SeederUsuarioSuperAdmin<TUser>>();
        
        // Se registra el feature provider para los controllers de identity
        p_builder.Services.AddControllers().PartManager.FeatureProviders.Add(new Identity.Configuraciones.IdentityControllerFeatureProvider<TUser, TUsuario>());

        // Se configura el prefijo los endpoints de la api
        p_builder.Services.AddSingleton<ConvencionPrefijoIdentity<TUser, TUsuario>>();
        // Both conventions are singletons; ConfiguradorODataOptionsConvention is the
        // IConfigureOptions<ODataOptions> through which each one joins OData configuration.
        p_builder.Services.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<ConvencionPrefijoIdentity<TUser, TUsuario>>>();
        
        // Se configura el gestionador de activación de los endpoints de la api
        p_builder.Services.AddSingleton<ConvencionActivacionIdentity<TUser, TUsuario>>();
        // Same pattern for the activation convention, whose Order -20000 is below the prefix
        // convention's -10000.
        p_builder.Services.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<ConvencionActivacionIdentity<TUser, TUsuario>>>();
        
        // Se registran los perfiles de AutoMapper del identity
        ConfiguracionesAutoMapper.ConfiguraPerfilesAutoMapper(p_builder.Services, new AutoMapper.Profile[]
        {
            new Identity.Mapeos.MapaUsuarios<TUser, TUsuario>(),
            new Identity.Mapeos.MapaPerfilesUsuario<TUser, TUsuario>(),
            new Identity.Mapeos.MapaRoles<TUser, TUsuario>(),
            new Identity.Mapeos.MapaRolesUsuario<TUser, TUsuario>(),
            new Identity.Mapeos.MapaAlcancesUsuario<TUser, TUsuario>(),
            new Identity.Mapeos.MapaAlcancesRol<TUser, TUsuario>(),
            new Identity.Mapeos.MapaAlcances<TUser, TUsuario>(),
            new Identity.Mapeos.MapaCuentasExternas<TUser, TUsuario>(),
            new Identity.Mapeos.MapaAuditorias<TUser, TUsuario>(),
            new Identity.Mapeos.MapaZonasHorarias(),
            new Identity.Mapeos.MapaCulturas(),
            new Identity.Mapeos.MapaGeneros(),
            new Identity.Mapeos.MapaTiposAuditoria()
        });
        
        // Se registran las opciones de convención de modelo Idenity
        p_builder.Services.Configure<ConfiguracionesOdata.OpcionesODataConventionModel>(opciones =>
        {
            // Se añaden entidades identity al modelo OData
            ODataModelBuilder builder = opciones.Builder;
            
            // Usuario
            EntityTypeConfiguration usuarioTipo = builder.AddEntityType(typeof(TUsuario));
            // The EDM name of the user type is the CLR name of TUsuario, the same name the
            // post-configure step searches for.
            usuarioTipo.Name = typeof(TUsuario).Name;
            usuarioTipo.Namespace = NAMESPACE;
            
            // Rol
            EntityTypeConfiguration rolTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.Rol<TUsuario>));
            // Generic DTOs get fixed names because their CLR names carry the generic arity marker,
            // for example "Rol`1", which the lookups below would not match.
            rolTipo.Name = "Rol";
            rolTipo.Namespace = NAMESPACE;
            
            // RolUsuario
            EntityTypeConfiguration rolUsuarioTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.RolUsuario<TUsuario>));
            rolUsuarioTipo.Name = "RolUsuario";
            rolUsuarioTipo.Namespace = NAMESPACE;
            
            // Alcance
            EntityTypeConfiguration alcanceTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.Alcance<TUsuario>));
            alcanceTipo.Name = "Alcance";
            alcanceTipo.Namespace = NAMESPACE;
            
            // AlcanceUsuario
            EntityTypeConfiguration alcanceUsuarioTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.AlcanceUsuario<TUsuario>));
            alcanceUsuarioTipo.Name = "AlcanceUsuario";
            alcanceUsuarioTipo.Namespace = NAMESPACE;
            
            // AlcanceRol
            EntityTypeConfiguration alcanceRolTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.AlcanceRol<TUsuario>));
            alcanceRolTipo.Name = "AlcanceRol";
            alcanceRolTipo.Namespace = NAMESPACE;
            
            // PerfilUsuario
            EntityTypeConfiguration perfilTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.PerfilUsuario<TUsuario>));
            perfilTipo.Name = "PerfilUsuario";
            perfilTipo.Namespace = NAMESPACE;
            // The profile is keyed by its own id, the {id} of the profile routes.
            builder.EntityType<Identity.Modelos.Dtos.PerfilUsuario<TUsuario>>().HasKey(p => p.Id);

            // CuentaExterna
            EntityTypeConfiguration cuentaExternaTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.CuentaExterna<TUsuario>));
            cuentaExternaTipo.Name = "CuentaExterna";
            cuentaExternaTipo.Namespace = NAMESPACE;
            // CuentaExterna has a composite key of user id and provider id, and gets no entity set
            // or navigation in the post-configure step.
            builder.EntityType<Identity.Modelos.Dtos.CuentaExterna<TUsuario>>().HasKey(c => new { c.IdUsuario, c.IdProveedor });

            // Auditoria
            EntityTypeConfiguration auditoriaTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.Auditoria<TUsuario>));
            auditoriaTipo.Name = "Auditoria";
            auditoriaTipo.Namespace = NAMESPACE;

            // Cultura
            EntityTypeConfiguration culturaTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.Cultura));
            // Cultura and ZonaHoraria keep their CLR names, which the lookups expect as "Cultura"
            // and "ZonaHoraria".
            culturaTipo.Namespace = NAMESPACE;

            // ZonaHoraria
            EntityTypeConfiguration zonahorariaTipo = builder.AddEntityType(typeof(Identity.Modelos.Dtos.ZonaHoraria));
            zonahorariaTipo.Namespace = NAMESPACE;

            // Genero
            EnumTypeConfiguration generoTipo = builder.AddEnumType(typeof(Identity.Modelos.Dtos.Genero));
            // Enum types get the same namespace and no entity set.
            generoTipo.Namespace = NAMESPACE;

            // TipoAuditoria
            EnumTypeConfiguration tipoAuditoriaTipo = builder.AddEnumType(typeof(Identity.Modelos.Dtos.TipoAuditoria));
            tipoAuditoriaTipo.Namespace = NAMESPACE;
        });
        // Se sobreescribe el model con modelo que contenga namespace y las entidades que se expondrán en la api
        p_builder.Services.AddOptions<ConfiguracionesOdata.OpcionesModeloEdm>()
            .PostConfigure<IOptions<IdentityExtensions.IdentityEndpointOptions>>((opciones, opcionesIdentity) =>
            {
                // PostConfigure runs after every Configure of OpcionesModeloEdm, so the model
                // built from the convention builder is expected to be present here.
                IEdmModel? modelo = opciones.Modelo;
                
                // Validaciones preliminares
                if (modelo == null)
                {
                    throw new InvalidOperationException("El modelo EDM no ha sido configurado correctamente.");
                }

                // Usuarios
                EdmEntityType enTipoUsuario = modelo.SchemaElements
                    .First(s => s.Name == typeof(TUsuario).Name && s.Namespace == NAMESPACE) as EdmEntityType;
                // First throws InvalidOperationException when no element matches, so this null
                // test only catches an element with that name that is not an EdmEntityType.
                if (enTipoUsuario == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad '{typeof(TUsuario).Name}' en el modelo EDM.");
                }

                // Roles
                EdmEntityType enTipoRol = modelo.SchemaElements
                    .First(s => s.Name == "Rol" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoRol == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'Rol' en el modelo EDM.");
                }

                // RolesUsuario
                EdmEntityType enTipoRolUsuario = modelo.SchemaElements
                    .First(s => s.Name == "RolUsuario" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoRolUsuario == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'RolUsuario' en el modelo EDM.");
                }

                // Alcances
                EdmEntityType enTipoAlcance = modelo.SchemaElements
                    .First(s => s.Name == "Alcance" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoAlcance == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'Alcance' en el modelo EDM.");
                }
                
                // AlcancesUsuario
                EdmEntityType enTipoAlcanceUsuario = modelo.SchemaElements
                    .First(s => s.Name == "AlcanceUsuario" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoAlcanceUsuario == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'AlcanceUsuario' en el modelo EDM.");
                }

                // AlcancesRol
                EdmEntityType enTipoAlcanceRol = modelo.SchemaElements
                    .First(s => s.Name == "AlcanceRol" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoAlcanceRol == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'AlcanceRol' en el modelo EDM.");
                }

                // Perfil
                EdmEntityType enTipoPerfil = modelo.SchemaElements
                    .First(s => s.Name == "PerfilUsuario" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoPerfil == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'PerfilUsuario' en el modelo EDM.");
                }

                // Cultura
                EdmEntityType enTipoCultura = modelo.SchemaElements
                    .First(s => s.Name == "Cultura" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoCultura == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'Cultura' en el modelo EDM.");
                }

                // ZonaHoraria
                EdmEntityType enTipoZonaHoraria = modelo.SchemaElements
                    .First(s => s.Name == "ZonaHoraria" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoZonaHoraria == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'ZonaHoraria' en el modelo EDM.");
                }

                // Auditoría
                EdmEntityType enTipoAuditoria = modelo.SchemaElements
                    .First(s => s.Name == "Auditoria" && s.Namespace == NAMESPACE) as EdmEntityType;
                if (enTipoAuditoria == null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el tipo de entidad 'Auditoria' en el modelo EDM.");
                }

                // Configurar rutas
                if (String.IsNullOrWhiteSpace(opcionesIdentity.Value.Prefix))
                {
                    // Sin prefijo
                    if (!opcionesIdentity.Value.DisableUserManagement)
                    {
                        // Elements are added by casting to EdmEntityContainer and later EdmModel;
                        // the casts throw InvalidCastException for a model of another type.
                        EdmEntitySet enEsUsuarios = new EdmEntitySet(
                            modelo.EntityContainer,
                            "usuarios",
                            enTipoUsuario
                        );
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsUsuarios);
                    }

                    if (!opcionesIdentity.Value.DisableRoleManagement)
                    {
                        EdmEntitySet enEsRoles = new EdmEntitySet(
                            modelo.EntityContainer,
                            "roles",
                            enTipoRol
                        );
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsRoles);
                    }

                    if (!opcionesIdentity.Value.DisableUserRoleManagement)
                    {
                        EdmEntitySet enEsRolesUsuario = new EdmEntitySet(
                            modelo.EntityContainer,
                            "roles-usuario",
                            enTipoRolUsuario);
                        ((EdmEntityContainer)modelo.EntityContainer)
                            .AddElement(enEsRolesUsuario);
                    }

                    if (!opcionesIdentity.Value.DisableScopeManagement)
                    {
                        EdmEntitySet enEsAlcances = new EdmEntitySet(
                            modelo.EntityContainer,
                            "alcances",
                            enTipoAlcance);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsAlcances);
                    }

                    if (!opcionesIdentity.Value.DisableUserScopeManagement)
                    {
                        EdmEntitySet enEsAlcancesUsuario = new EdmEntitySet(
                            modelo.EntityContainer,
                            "alcances-usuario",
                            enTipoAlcanceUsuario);
                        ((EdmEntityContainer)modelo.EntityContainer)
                            .AddElement(enEsAlcancesUsuario);
                    }

                    if (!opcionesIdentity.Value.DisableRoleScopeManagement)
                    {
                        EdmEntitySet enEsAlcancesRol = new EdmEntitySet(
                            modelo.EntityContainer,
                            "alcances-rol",
                            enTipoAlcanceRol
                        );
                        ((EdmEntityContainer)modelo.EntityContainer)
                            .AddElement(enEsAlcancesRol);
                    }

                    if (!opcionesIdentity.Value.DisableUserProfileManagement)
                    {
                        EdmEntitySet enEsPerfil =
                            new EdmEntitySet(modelo.EntityContainer, "perfiles", enTipoPerfil);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsPerfil);
                        
                        EdmEntitySet enEsCulturas =
                            new EdmEntitySet(modelo.EntityContainer, "culturas", enTipoCultura);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsCulturas);
                        
                        EdmEntitySet enEsZonasHorarias =
                            new EdmEntitySet(modelo.EntityContainer, "zonas-horarias", enTipoZonaHoraria);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsZonasHorarias);
                    }
                    
                    if (!opcionesIdentity.Value.DisableAuditManagement)
                    {
                        EdmEntitySet enEsAuditorias =
                            new EdmEntitySet(modelo.EntityContainer, "auditorias", enTipoAuditoria);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enEsAuditorias);
                    }
                    
                    // "Yo" is created when at least one of its two navigations will exist; for
                    // example, users off and profiles on gives "yo" with only "perfil".
                    if (!opcionesIdentity.Value.DisableUserManagement  || !opcionesIdentity.Value.DisableUserProfileManagement)
                    {
                        // Yo declares no key properties and serves only as the singleton's type.
                        EdmEntityType enTipoYo = new EdmEntityType(NAMESPACE, "Yo");
                    
                        if (!opcionesIdentity.Value.DisableUserManagement)
                        {
                            // ContainsTarget makes the user a contained navigation, addressed as
                            // "yo/usuario" with no entity set of its own.
                            enTipoYo.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "usuario",
                                Target = enTipoUsuario,
                                TargetMultiplicity = EdmMultiplicity.One,
                                ContainsTarget = true,
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableUserProfileManagement)
                        {   
                            enTipoYo.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "perfil",
                                Target = enTipoPerfil,
                                TargetMultiplicity = EdmMultiplicity.One,
                                ContainsTarget = true,
                            });
                        }
                        
                        ((EdmModel)modelo).AddElement(enTipoYo);
                        // The singleton is named "yo" at the root of the container.
                        EdmSingleton enSingletonYo = new EdmSingleton(modelo.EntityContainer, "yo", enTipoYo);
                        ((EdmEntityContainer)modelo.EntityContainer)
                            .AddElement(enSingletonYo);
                    }
                }
                else
                {
                    // Con prefijo
                    if (!opcionesIdentity.Value.DisableUserManagement || !opcionesIdentity.Value.DisableRoleScopeManagement
                        || !opcionesIdentity.Value.DisableRoleManagement || !opcionesIdentity.Value.DisableUserRoleManagement 
                        || !opcionesIdentity.Value.DisableScopeManagement || !opcionesIdentity.Value.DisableUserScopeManagement
                        || !opcionesIdentity.Value.DisableUserProfileManagement || !opcionesIdentity.Value.DisableAuditManagement
                        )
                    {
                        // Reached only when at least one area is enabled. The prefix is trimmed of
                        // outer slashes and split on "/"; for example, "/api/identity/" gives
                        // "api" and "identity". A prefix made only of slashes gives a single empty
                        // segment.
                        string[] prefijo = opcionesIdentity.Value.Prefix.Trim('/').Split('/');
                        
                        // Singleton raíz
                        string nombre = prefijo[0];
                        // The first segment names the singleton, and its type name is title-cased
                        // with the invariant culture; for example, "api" gives type "Api" and
                        // singleton "api".
                        EdmEntityType enTipoSingleton = new EdmEntityType(NAMESPACE, CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nombre));
                        ((EdmModel)modelo).AddElement(enTipoSingleton);
                        EdmSingleton enSingleton = new EdmSingleton(modelo.EntityContainer, nombre.ToLower(), enTipoSingleton);
                        ((EdmEntityContainer)modelo.EntityContainer).AddElement(enSingleton);

                        // Enlaces con tipos complejos y entidades finales
                        EdmStructuredType enTipoPadre = enTipoSingleton;
                        // Each further segment becomes a complex type, linked from its parent by a
                        // non-nullable property with the segment's lower-cased name. For example,
                        // "api/identity" gives property "identity" of type "Identity" on Api.
                        for (int i = 1; i < prefijo.Length; i++)
                        {
                            nombre = prefijo[i];
                            EdmComplexType enTipoNavegacion = new EdmComplexType(NAMESPACE, CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nombre));
                            ((EdmModel)modelo).AddElement(enTipoNavegacion);
                            enTipoPadre.AddProperty(new EdmStructuralProperty(enTipoPadre, nombre.ToLower(), new EdmComplexTypeReference(enTipoNavegacion, false)));
                            
                            // After the loop, enTipoPadre is the last segment's type, so every
                            // area navigation below hangs from it.
                            enTipoPadre = enTipoNavegacion;
                        }
                        
                        // Complemento
                        if (!opcionesIdentity.Value.DisableUserManagement)
                        {
                            // Under a prefix, areas are navigations with Many multiplicity and no
                            // ContainsTarget rather than entity sets; for example, Prefix
                            // "identity" exposes "identity/usuarios".
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "usuarios",
                                Target = enTipoUsuario,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableRoleManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "roles",
                                Target = enTipoRol,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableUserRoleManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "roles-usuario",
                                Target = enTipoRolUsuario,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableScopeManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "alcances",
                                Target = enTipoAlcance,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableUserScopeManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "alcances-usuario",
                                Target = enTipoAlcanceUsuario,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableRoleScopeManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "alcances-rol",
                                Target = enTipoAlcanceRol,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableUserProfileManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "perfiles",
                                Target = enTipoPerfil,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                            
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "culturas",
                                Target = enTipoCultura,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                            
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "zonas-horarias",
                                Target = enTipoZonaHoraria,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        if (!opcionesIdentity.Value.DisableAuditManagement)
                        {
                            enTipoPadre.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                            {
                                Name = "auditorias",
                                Target = enTipoAuditoria,
                                TargetMultiplicity = EdmMultiplicity.Many
                            });
                        }
                        
                        // Under a prefix, Yo is a complex type reached through a structural
                        // property rather than a singleton; its navigations are contained, as in
                        // the unprefixed layout.
                        if (!opcionesIdentity.Value.DisableUserManagement || !opcionesIdentity.Value.DisableUserProfileManagement)
                        {
                            EdmComplexType enTipoYo = new EdmComplexType(NAMESPACE, "Yo");
                            ((EdmModel)modelo).AddElement(enTipoYo);
                            
                            if (!opcionesIdentity.Value.DisableUserManagement)
                            {
                                enTipoYo.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                                {
                                    Name = "usuario",
                                    Target = enTipoUsuario,
                                    TargetMultiplicity = EdmMultiplicity.One,
                                    ContainsTarget = true,
                                });
                            }
                            
                            if (!opcionesIdentity.Value.DisableUserProfileManagement)
                            {
                                enTipoYo.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                                {
                                    Name = "perfil",
                                    Target = enTipoPerfil,
                                    TargetMultiplicity = EdmMultiplicity.One,
                                    ContainsTarget = true,
                                });
                            }
                            
                            // The non-nullable "yo" property sits on the last prefix type; for
                            // example, Prefix "identity" gives "identity/yo/perfil".
                            enTipoPadre.AddProperty(new EdmStructuralProperty(enTipoPadre, "yo", new EdmComplexTypeReference(enTipoYo, false)));
                        }
                    }
                }
            });

        return p_builder;
    }
    
    /// <summary>
    /// Configures the authorization pipeline of identity by registering the user data middleware.
    /// </summary>
    public static IApplicationBuilder ConfiguraAutorizacionIdentity(this IApplicationBuilder p_app)
    {
        // Se configura el middelware para la carga de datos propios del usuario
        p_app.ConfiguraMiddlewareDeDatosUsuario();
        
        return p_app;
    }

    /// <summary>
    /// Configures the middlware that loads my own user data.
    /// </summary>
    public static IApplicationBuilder ConfiguraMiddlewareDeDatosUsuario(this IApplicationBuilder p_app)
    {
        // The middleware's place in the pipeline is wherever this extension is called relative to
        // other Use calls.
        p_app.UseMiddleware<MiddlewareContextoUsuario>();
        
        return p_app;
    }

    /// <summary>
    /// Configures the schema needed for the identity framework.
    /// </summary>
    /// <param name="builder">
    /// The builder being used to construct the model for the database context.
    /// </param>
    /// <typeparam name="TUser">
    /// The type of user being used by the application.
    /// </typeparam>
    /// <param name="tablePrefix">
    /// The prefix to be applied to all table names (schema name).
    /// </param>
    public static ModelBuilder UsaIdentity<TUser>
    (
        this ModelBuilder builder,
        ConfiguracionesContextoBd.OpcionesContextoBd.TipoBd tipoBd,
        string? tablePrefix = null,
        string? squema = null
    )
        where TUser : User<TUser>
    {
        // Passes the database type, table prefix and squema straight to UseIdentity.
        return builder.UseIdentity<TUser>(tipoBd, tablePrefix, squema);
    }
    
}
