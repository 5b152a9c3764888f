using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Zona horaria.
    /// </summary>
    [SwaggerSchema(Description = "Zona horaria.")]
    public class ZonaHoraria
    {

        /// <summary>
        /// Identificador de zona horaria.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Nullable = false, Description = "Identificador de zona horaria.")]
        public required string Id { get; set; }

        /// <summary>
        /// Nombre de la zona horaria.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Nullable = false, Description = "Nombre de la zona horaria.")]
        public required string Nombre { get; set; }
    }
}
