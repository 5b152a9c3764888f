namespace Dalrazo.Identity.Configuraciones
{
    /// <summary>
    /// Opciones de configuración para el envio de emails.
    /// </summary>
    public class OpcionesEnvioDeEmailsIdentity
    {
        /// <summary>
        /// Opciones de configuración para las urls que se enviarán en los emails.
        /// </summary>
        public class OpcionesUrls
        {
            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/Inicio/*'/>
            public string? Inicio { get; set; }

            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/ConfirmacionDeEmail/*'/>
            public string? ConfirmacionDeEmail { get; set; }

            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/RecuperacionDePassword/*'/>
            public string? RecuperacionDePassword { get; set; }
        }

        /// <summary>
        /// Opciones de configuración de las plantillas que se utilizaran en los envios de emails.
        /// </summary>
        public class OpcionesPlantillas
        {
            /// <summary>
            /// Opciones de configuración para una plantilla de envio.
            /// </summary>
            public class OpcionesPlantilla
            {
                /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/RutaAsunto/*'/>
                public string? RutaAsunto { get; set; }

                /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/RutaMensaje/*'/>
                public string? RutaMensaje { get; set; }
            }

            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/Bienvenida/*'/>
            public OpcionesPlantilla? Bienvenida { get; set; }

            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/ConfirmacionDeEmail/*'/>
            public OpcionesPlantilla? ConfirmacionDeEmail { get; set; }

            /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/RecuperacionDePassword/*'/>
            public OpcionesPlantilla? RecuperacionDePassword { get; set; }
        }

        /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/Remitente/*'/>
        public string? Remitente { get; set; }

        /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/Urls/*'/>
        public OpcionesUrls? Urls { get; set; }

        /// <include file='IBC.xml' path='docs/members[@name="opcionesenviodeemails"]/Plantillas/*'/>
        public OpcionesPlantillas? Plantillas { get; set; }
    }
}
