/*
 * Holds a user's roles as a set of global role names plus, for each role name, a list of entity
 * type and id pairs. It has no all-roles flag and no inheritance. Queries distinguish holding a
 * role globally, holding it on one entity, and listing the entity ids of one type.
 */
namespace Dalrazo.Identity.Autorizacion
{
    public class Roles
    {
        private HashSet<string> _rolesGlobales; //Cuando el usuario tiene el rol globalmente
        private Dictionary<string, List<EntidadDeRol>> _rolesDeEntidad; //Cuando el usuario tiene el rol de ciertas entidades
        private Roles() : this(new(), new()) { }
        private Roles(HashSet<string> rolesGlobales, Dictionary<string, List<EntidadDeRol>> rolesDeEntidad)
        {
            _rolesDeEntidad = rolesDeEntidad;
            _rolesGlobales = rolesGlobales;
        }

        /// <summary>
        /// A role with neither type nor id is global; one with both is an entity role unless it is
        /// also global; rows with only one of the two are dropped. For example, {Nombre "Editor",
        /// EntidadTipo "Proyecto", EntidadId "3"} makes HayRolDeEntidad("Editor", "Proyecto", "3")
        /// true and HayRolGlobal("Editor") false.
        /// </summary>
        public Roles(IEnumerable<Rol> roles)
        {
            _rolesGlobales = roles.Where(p => string.IsNullOrWhiteSpace(p.EntidadTipo) && string.IsNullOrWhiteSpace(p.EntidadId))
                                   .Select(p => p.Nombre)
                                   .ToHashSet();
            _rolesDeEntidad = roles.Where(p => !_rolesGlobales.Contains(p.Nombre) && !string.IsNullOrWhiteSpace(p.EntidadTipo) && !string.IsNullOrWhiteSpace(p.EntidadId))
                                   .GroupBy(p => p.Nombre)
                                   .ToDictionary(g => g.Key, g => g.Select(p => new EntidadDeRol() { EntidadTipo = p.EntidadTipo!, EntidadId = p.EntidadId! }).ToList());
        }

        /// <summary>
        /// Adding a name here leaves any existing entries for it in _rolesDeEntidad, so a role can
        /// afterwards be held both globally and per entity.
        /// </summary>
        public void AgregarRolGlobal(string rol)
        {
            _rolesGlobales.Add(rol);
        }

        /// <summary>
        /// True when the role is held globally or on at least one entity.
        /// </summary>
        public bool HayRol(string rol) => _rolesGlobales.Contains(rol) || _rolesDeEntidad.ContainsKey(rol);
        public bool HayRolGlobal(string rol) => _rolesGlobales.Contains(rol);
        /// <summary>
        /// True if the super-admin role is held globally.
        /// </summary>
        public bool EsSuperAdmin() => HayRolGlobal(ConstantesIdentity.Roles.SuperAdmin);
        /// <summary>
        /// Matches entity type and id exactly and ignores global holding, so a global role by
        /// itself returns false.
        /// </summary>
        public bool HayRolDeEntidad(string rol, string entidadTipo, string entidadId)
        {
            if (_rolesDeEntidad.TryGetValue(rol, out var idsEntidad))
            {
                if (idsEntidad.FirstOrDefault(e => e.EntidadTipo == entidadTipo && e.EntidadId == entidadId) is not null)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns true only if at least one entity of that type holds the role.
        /// </summary>
        public bool HayRolesDeEntidad(string rol, string entidadTipo, out string[] idsEntidad)
        {
            if (_rolesDeEntidad.TryGetValue(rol, out var idsEntidades))
            {
                idsEntidad = idsEntidades.Where(e => e.EntidadTipo == entidadTipo).Select(e => e.EntidadId).ToArray();
                return idsEntidad.Length > 0;
            }
            else
            {
                idsEntidad = [];
                return false;
            }
        }

        public static Roles Ninguno() => new();

        private class EntidadDeRol
        {
            public required string EntidadTipo { get; set; }
            public required string EntidadId { get; set; }
        }

        public class Rol
        {
            public required string Nombre { get; set; }
            public string? EntidadTipo { get; set; }
            public string? EntidadId { get; set; }
        }
    }
}
