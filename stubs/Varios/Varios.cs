// Stand-ins for small libraries of the maker (not served by any registry): queued start-up
// processes, e-mail sending (no mail server here: each message is written as a file into a folder)
// and string interpolation with {key} placeholders.
using Dalrazo.Modelos;

namespace Dalrazo.Inyecciones.Servicios
{
    /// <summary>Proceso que el host ejecuta al arrancar, en orden de registro.</summary>
    public interface IProcesoDeArranqueEncolado
    {
        Task Procesar();
    }
}

namespace Dalrazo.Emails.Servicios
{
    /// <summary>Envío de emails.</summary>
    public interface IEnvioDeEmails
    {
        void Envia(Email remitente, Email destinatario, string asunto, string mensaje);
    }

    /// <summary>Escribe cada email como un archivo en <paramref name="carpeta"/>.</summary>
    public class EnvioDeEmailsAArchivos(string carpeta) : IEnvioDeEmails
    {
        public void Envia(Email remitente, Email destinatario, string asunto, string mensaje)
        {
            Directory.CreateDirectory(carpeta);
            var archivo = Path.Combine(carpeta, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            File.WriteAllText(archivo, $"From: {remitente.Direccion}\nTo: {destinatario.Direccion}\nSubject: {asunto}\n\n{mensaje}");
        }
    }
}

namespace Dalrazo.Utilidades
{
    /// <summary>Interpolación de cadenas con marcadores {clave}.</summary>
    public static class InterpolacionDeCadenas
    {
        public static string Interpola(string plantilla, IEnumerable<(string Key, object? Value)> valores)
        {
            foreach (var (clave, valor) in valores)
            {
                plantilla = plantilla.Replace("{" + clave + "}", valor?.ToString() ?? string.Empty);
            }
            return plantilla;
        }
    }
}
