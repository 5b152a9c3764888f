/*
 * Link entity granting a scope to a user for a particular entity, with an inherited flag and the
 * ownership and audit contracts.
 */
using System.ComponentModel.DataAnnotations.Schema;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;

namespace Dalrazo.Identity.Modelos.Dominio
{
    public class UserScope<TUser> : IPersistentOwnedEntity<TUser>, IFullAuditedEntity where TUser : User<TUser>
    {
        /// <summary>
        /// required forces object initializers to set UserId and ScopeId, while the navigations use
        /// default! to silence nullable warnings until they are loaded.
        /// </summary>
        public virtual required string UserId { get; set; }
        public virtual TUser User { get; set; } = default!;

        public virtual required string ScopeId { get; set; }
        public virtual Scope<TUser> Scope { get; set; } = default!;

        public virtual string EntityId { get; set; } = default!;

        public virtual bool Inherited { get; set; }

        public bool AscendantIsDeleted { get; set; }

        public virtual string Id { get; set; } = ShortGuid.New();
    }
}
