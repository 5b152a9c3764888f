/*
 * Holds a user's permissions in three layers: an all-permissions flag, a set of global permission
 * ids, and for each permission id a list of entity grants that carry an inheritable flag. Queries
 * check the flag and global grants before entity grants. Interseccion combines two sets so that a
 * grant survives only where both inputs allow it, and a global grant on one side covers any entity
 * grant on the other.
 */
namespace Dalrazo.Identity.Autorizacion
{
    public class Permisos
    {
        /// <summary>
        /// When true, HayPermiso and HayPermisoGlobal succeed without reading the collections,
        /// AgregarPermisoGlobal does nothing, and the entity queries return false with no ids.
        /// </summary>
        private bool _todos;
        private HashSet<string> _permisosGlobales; //Cuando el usuario tiene el permiso globalmente
        /// <summary>
        /// Each list holds at least one entity, because entries come either from grouping or from a
        /// non-empty list; HayPermiso relies on ContainsKey for this reason.
        /// </summary>
        private Dictionary<string, List<EntidadDePermiso>> _permisosDeEntidad; //Cuando el usuario tiene el permiso de ciertas entidades
        private Permisos(bool todos) : this(new(), new(), todos) { }
        private Permisos(HashSet<string> permisosGlobales, Dictionary<string, List<EntidadDePermiso>> permisosDeEntidad, bool todos)
        {
            _permisosDeEntidad = permisosDeEntidad;
            _permisosGlobales = permisosGlobales;
            _todos = todos;
        }

        /// <summary>
        /// A permission with neither entity type nor entity id counts as global; one with both
        /// counts as an entity grant unless the same id is also global; rows with only one of the
        /// two are dropped. For example, {Id "leer"} together with {Id "leer", EntidadTipo
        /// "Proyecto", EntidadId "7"} keeps only the global "leer".
        /// </summary>
        public Permisos(IEnumerable<Permiso> permisos)
        {
            _todos = false;
            _permisosGlobales = permisos.Where(p => string.IsNullOrWhiteSpace(p.EntidadTipo) && string.IsNullOrWhiteSpace(p.EntidadId))
                                        .Select(p => p.Id)
                                        .ToHashSet();
            _permisosDeEntidad = permisos.Where(p => !_permisosGlobales.Contains(p.Id) && !string.IsNullOrWhiteSpace(p.EntidadTipo) && !string.IsNullOrWhiteSpace(p.EntidadId))
                                         .GroupBy(p => p.Id)
                                         .ToDictionary(g => g.Key, g => g.Select(p => new EntidadDePermiso() { EntidadTipo = p.EntidadTipo!, EntidadId = p.EntidadId!, Heredable = p.Heredable }).ToList());
        }

        public void AgregarPermisoGlobal(string permisoId)
        {
            if (_todos)
                return;

            _permisosGlobales.Add(permisoId);
        }

        /// <summary>
        /// An entity grant on any entity makes this true, so it only tells whether the permission
        /// exists somewhere.
        /// </summary>
        public bool HayPermiso(string permisoId) => _todos || _permisosGlobales.Contains(permisoId) || _permisosDeEntidad.ContainsKey(permisoId);
        public bool HayPermisoGlobal(string permisoId) => _todos || _permisosGlobales.Contains(permisoId);
        /// <summary>
        /// Returns true only for an exact match on both entity type and entity id; a global grant
        /// by itself makes this return false, and so does the all-permissions flag.
        /// </summary>
        public bool HayPermisoDeEntidad(string permisoId, string entidadTipo, string entidadId, out bool heredable)
        {
            if (_todos)
            {
                heredable = false;
                return false;
            }

            if (_permisosDeEntidad.TryGetValue(permisoId, out var idsEntidad))
            {
                // An inheritable grant wins over another grant of the same entity that is not inheritable.
                var entidadDePermiso = idsEntidad.Where(e => e.EntidadTipo == entidadTipo && e.EntidadId == entidadId).MaxBy(e => e.Heredable);
                if (entidadDePermiso is not null)
                {
                    heredable = entidadDePermiso.Heredable;
                    return true;
                }
            }

            heredable = false;
            return false;
        }
        /// <summary>
        /// Returns the ids of every entity of the given type that holds this permission, whether
        /// inheritable or not; duplicate grants stay in the array.
        /// </summary>
        public bool HayPermisosDeEntidad(string permisoId, string entidadTipo, out string[] idsEntidad)
        {
            if (_todos)
            {
                idsEntidad = [];
                return false;
            }

            if (_permisosDeEntidad.TryGetValue(permisoId, out var idsEntidades))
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
        /// <summary>
        /// Same as the overload above, but keeps only grants whose inheritable flag equals the
        /// argument. For example, grants {Proyecto 1 inheritable, Proyecto 2 not} with heredable
        /// true yield ["1"].
        /// </summary>
        public bool HayPermisosDeEntidad(string permisoId, string entidadTipo, bool heredable, out string[] idsEntidad)
        {
            if (_todos)
            {
                idsEntidad = [];
                return false;
            }

            if (_permisosDeEntidad.TryGetValue(permisoId, out var idsEntidades))
            {
                idsEntidad = idsEntidades.Where(e => e.EntidadTipo == entidadTipo && e.Heredable == heredable).Select(e => e.EntidadId).ToArray();
                return idsEntidad.Length > 0;
            }
            else
            {
                idsEntidad = [];
                return false;
            }
        }

        public static Permisos Ninguno() => new(false);
        public static Permisos Todos() => new(true);
        /// <summary>
        /// If either side has the all-permissions flag, the result is built directly over the other
        /// side's own collections rather than over copies.
        /// </summary>
        public static Permisos Interseccion(Permisos permisos1, Permisos permisos2)
        {
            if (permisos1._todos)
                return new(permisos2._permisosGlobales, permisos2._permisosDeEntidad, permisos2._todos);
            if (permisos2._todos)
                return new(permisos1._permisosGlobales, permisos1._permisosDeEntidad, permisos1._todos);

            // A permission stays global only when both sides hold it globally.
            var permisosGlobales = new HashSet<string>(permisos1._permisosGlobales.Where(p => permisos2._permisosGlobales.Contains(p)));

            var permisosDeEntidad = new Dictionary<string, List<EntidadDePermiso>>();
            // If the second side holds the permission globally, the whole list from the first side
            // is kept. Otherwise only entities that the second side also grants survive, and each
            // is inheritable only if it is inheritable on both sides. For example, Proyecto 7
            // inheritable in the first and non-inheritable in the second gives Proyecto 7,
            // non-inheritable.
            foreach (var permiso in permisos1._permisosDeEntidad)
            {
                if (permisos2.HayPermisoGlobal(permiso.Key))
                {
                    // Tiene todos los permisos de esa entidad, agregamos toda la lista.
                    permisosDeEntidad.Add(permiso.Key, new(permiso.Value));
                }
                else
                {
                    var entidades = permiso.Value.SelectMany<EntidadDePermiso, EntidadDePermiso>(p => permisos2.HayPermisoDeEntidad(permiso.Key, p.EntidadTipo, p.EntidadId, out var heredableP2)
                                                                  ? [new EntidadDePermiso() { EntidadId = p.EntidadId, EntidadTipo = p.EntidadTipo, Heredable = p.Heredable && heredableP2 }]
                                                                  : [])
                                                 .ToList();
                    if (entidades.Any())
                        permisosDeEntidad.Add(permiso.Key, entidades);
                }
            }
            foreach (var permiso in permisos2._permisosDeEntidad)
            {
                // No se había incluido a este permiso antes en la lista, entonces queda una lista de entidades que sólo
                // están en el 2, así que hay que verificar que el 1 tenga el permiso global.
                if (!permisosGlobales.Contains(permiso.Key) && !permisosDeEntidad.ContainsKey(permiso.Key) && permisos1.HayPermisoGlobal(permiso.Key))
                    permisosDeEntidad.Add(permiso.Key, new(permiso.Value));
            }

            return new(permisosGlobales, permisosDeEntidad, false);
        }

        private class EntidadDePermiso
        {
            public required string EntidadTipo { get; set; }
            public required string EntidadId { get; set; }
            public bool Heredable { get; set; }
        }

        /// <summary>
        /// Input row for the public constructor; Heredable matters only for rows that name both an
        /// entity type and an entity id.
        /// </summary>
        public class Permiso
        {
            public required string Id { get; set; }
            public string? EntidadTipo { get; set; }
            public string? EntidadId { get; set; }
            public bool Heredable { get; set; }
        }
    }
}
