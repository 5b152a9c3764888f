using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Cultura.
    /// </summary>
    [SwaggerSchema(Description = "Cultura.")]
    public class Cultura
    {

        /// <summary>
        /// Identificador de la cultura.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Nullable = false, Description = "Identificador de la cultura.")]
        public required string Id { get; set; }

        /// <summary>
        /// Nombre de la cultura.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Nullable = false, Description = "Nombre de la cultura.")]
        public required string Nombre { get; set; }
    }
}
