// Stand-in for the maker's Dalrazo.Modelos library (not served by any registry): short unique ids,
// the audited-entity markers and e-mail addresses.
namespace Dalrazo.Modelos
{
    /// <summary>Guid corto (22 caracteres, base64 url).</summary>
    public readonly struct ShortGuid(Guid guid)
    {
        private readonly string _valor = Convert.ToBase64String(guid.ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static ShortGuid New() => new(Guid.NewGuid());

        public override string ToString() => _valor;

        public static implicit operator string(ShortGuid guid) => guid._valor;
    }

    /// <summary>Entidad auditada.</summary>
    public interface IAuditedEntity
    {
        string Id { get; }
    }

    /// <summary>Se audita su creación.</summary>
    public interface ICreationAuditedEntity : IAuditedEntity;

    /// <summary>Se audita su modificación.</summary>
    public interface IUpdationAuditedEntity : IAuditedEntity;

    /// <summary>Se audita su borrado.</summary>
    public interface IDeletionAuditedEntity : IAuditedEntity;

    /// <summary>Se auditan su creación, modificación y borrado.</summary>
    public interface IFullAuditedEntity : ICreationAuditedEntity, IUpdationAuditedEntity, IDeletionAuditedEntity;

    /// <summary>Dirección de email.</summary>
    public class Email(string direccion)
    {
        public string Direccion { get; } = new System.Net.Mail.MailAddress(direccion).Address;
    }
}
