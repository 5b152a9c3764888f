namespace Dalrazo.Identity.Configuraciones
{
    /// <summary>
    /// Opciones de configuración para la definición de las suscripciones a eventos en la aplicación.
    /// </summary>
    public class OpcionesDeEventosDalrazoIdentity
    {
        /// <include file='IBC.xml' path='docs/members[@name="opcioneseventos"]/EsDalrazoIdentity/*'/>
        public bool EsDalrazoIdentity { get; set; }
    }
}
