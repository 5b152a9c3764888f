// Stand-in for the maker's Dalrazo.Mvc exceptions (not served by any registry).
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalrazo.Mvc.Excepciones
{
    /// <summary>Error del modelo recibido o buscado.</summary>
    public class ExcepcionDeModelo(string mensaje, Exception? interna = null) : Exception(mensaje, interna);

    /// <summary>Error de validación; la causa es su InnerException.</summary>
    public class ExcepcionDeValidacion(Exception? interna) : Exception("Error de validación.", interna);

    /// <summary>Error del servicio; la causa es su InnerException.</summary>
    public class ExcepcionDeServicio(Exception? interna) : Exception("Error del servicio.", interna);

    /// <summary>Error de una dependencia; la causa es su InnerException.</summary>
    public class ExcepcionDeDependencia(Exception? interna) : Exception("Error de una dependencia.", interna);

    /// <summary>Operación no autorizada.</summary>
    public class ExcepcionDeAutorizacion() : Exception("Operación no autorizada.");
}

namespace Dalrazo.Mvc.Excepciones.Modelos
{
    /// <summary>El modelo no es válido; <see cref="Errores"/> dice por qué.</summary>
    public class ExcepcionModeloNoValido(ModelStateDictionary errores, Exception? interna = null)
        : ExcepcionDeModelo("El modelo no es válido.", interna)
    {
        public ModelStateDictionary Errores { get; } = errores;
    }

    /// <summary>El modelo no existe.</summary>
    public class ExcepcionModeloNoExiste(Exception? interna = null) : ExcepcionDeModelo("El modelo no existe.", interna);

    /// <summary>El modelo ya existe.</summary>
    public class ExcepcionModeloYaExiste(Exception? interna = null) : ExcepcionDeModelo("El modelo ya existe.", interna);
}
