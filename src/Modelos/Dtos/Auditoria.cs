using Microsoft.OData.ModelBuilder;
using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Acción auditada.
    /// </summary>
    [SwaggerSchema(Description = "Acción auditada.")]
    public class Auditoria<TUsuario>
    {
        /// <summary>
        /// Identificador de la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador de la acción auditada.")]
        public required string Id { get; set; }

        /// <summary>
        /// Fecha y hora de la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Fecha y hora de la acción auditada.")]
        public required DateTimeOffset Fecha { get; set; }

        /// <summary>
        /// Tabla de la entidad asociada a la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Tabla de la entidad asociada a la acción auditada.")]
        public required string TablaEntidad { get; set; }

        /// <summary>
        /// Identificador de la entidad a la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador de la entidad a la acción auditada.")]
        public required string IdEntidad { get; set; }

        /// <summary>
        /// Tipo de la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Tipo de la acción auditada.")]
        public TipoAuditoria Tipo { get; set; }

        /// <summary>
        /// Valores previos a la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Valores previos a la acción auditada.")]
        [NotFilterable]
        public string? ValoresAntiguos { get; set; }

        /// <summary>
        /// Valores posteriores a la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Valores posteriores a la acción auditada.")]
        [NotFilterable]
        public string? ValoresNuevos { get; set; }

        /// <summary>
        /// Identificador del usuario responsable de la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario responsable de la acción auditada.")]
        public string? IdUsuario { get; set; }

        /// <summary>
        /// Usuario responsable de la acción auditada.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Usuario responsable de la acción auditada.")]
        public TUsuario? Usuario { get; set; }
    }
}
