/*
 * Extends the Identity user-token record with a user navigation, the ownership flag and a
 * ShortGuid Id generated for each new instance.
 */
using Microsoft.AspNetCore.Identity;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;

namespace Dalrazo.Identity.Modelos.Dominio
{
    public class UserToken<TUser> : IdentityUserToken<string>, IPersistentOwnedEntity<TUser> where TUser : User<TUser>
    {
        public virtual TUser User { get; set; }

        public bool AscendantIsDeleted { get; set; } = false;

        public virtual string Id { get; set; } = ShortGuid.New();
    }
}
