/*
 * Join entity linking a user to a role within a given entity, extending the Identity user-role
 * pair with navigations and the ownership and audit contracts.
 */
using Microsoft.AspNetCore.Identity;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;

using System.ComponentModel.DataAnnotations.Schema;

namespace Dalrazo.Identity.Modelos.Dominio
{
    public class UserRole<TUser> : IdentityUserRole<string>, IPersistentOwnedEntity<TUser>, IFullAuditedEntity where TUser : User<TUser>
    {
        public virtual string EntityId { get; set; }
        public virtual TUser User { get; set; }
        public virtual Role<TUser> Role { get; set; }
        public bool AscendantIsDeleted { get; set; } = false;
        /// <summary>
        /// Each new instance gets its own ShortGuid id on construction, separate from the UserId
        /// and RoleId inherited from the Identity base.
        /// </summary>
        public virtual string Id { get; set; } = ShortGuid.New();
    }
}
