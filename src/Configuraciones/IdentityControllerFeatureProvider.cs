/*
 * Adds the identity controllers to MVC's controller list by closing each open generic controller
 * type over the configured user types, whatever the scanned application parts contain. The account
 * controller is closed over TUser and the other ten over TUsuario. All eleven are added on every
 * call, whatever the endpoint flags say; hiding disabled endpoints happens in
 * ConvencionActivacionIdentity, which clears their selectors.
 */
using System.Reflection;

using Dalrazo.Identity.Controladores;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Dalrazo.Identity.Configuraciones
{
    /// <summary>
    /// El proveedor de features de los controllers de identity por la reflexión.
    /// </summary>
    /// <typeparam name="TUser">El tipo de user.</typeparam>
    /// <typeparam name="TUsuario">El tipo de usuario.</typeparam>
    public class IdentityControllerFeatureProvider<TUser, TUsuario>
        : IApplicationFeatureProvider<ControllerFeature>
        where TUser : User<TUser>
        where TUsuario : Usuario<TUsuario>
    {
        /// <include file='IBC.xml' path='docs/members[@name="controllerfeatureprovider"]/PopulateFeature/*'/>
        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            // MakeGenericType throws ArgumentException when the type argument breaks a constraint
            // of the open controller type, so a mismatched TUser fails here at start-up.
            feature.Controllers.Add(
                typeof(MiCuentaController<>)
                    .MakeGenericType(typeof(TUser))
                    .GetTypeInfo()
                );

            // The parts argument is not read, so the same list is added for every application.
            feature.Controllers.Add(
                typeof(UsuariosController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(RolesController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(RolesUsuarioController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(AlcancesController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(AlcancesUsuarioController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(AlcancesRolController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            // Profiles, cultures and time zones are later switched off together by
            // DisableUserProfileManagement in the activation convention.
            feature.Controllers.Add(
                typeof(PerfilesUsuarioController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(CulturasController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(ZonasHorariasController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );

            feature.Controllers.Add(
                typeof(AuditoriasController<>)
                    .MakeGenericType(typeof(TUsuario))
                    .GetTypeInfo()
            );
        }
    }
}
