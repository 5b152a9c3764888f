using Microsoft.AspNetCore.Identity;
using Dalrazo.EF;
using Dalrazo.Modelos;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace Dalrazo.Identity.Modelos.Dominio
{
    /// <summary>
    /// IChildEntity.
    /// </summary>
    public interface IChildEntity<TParent>
        : IChildEntity where TParent : IEntity
    {
        /// <summary>
        /// This hides the non-generic Parent so that typed callers get TParent directly. Both views
        /// read and write the same underlying member through the default implementation below.
        /// </summary>
        new TParent? Parent { get; set; }

        /// <summary>
        /// This bridges the non-generic parent to the typed one. Null maps to default, and any
        /// other value must be a TParent, or the explicit cast throws InvalidCastException.
        /// </summary>
        IEntity? IChildEntity.Parent { get => Parent; set => Parent = value != null ? (TParent)value : default; }
    }

    /// <summary>
    /// IOwnedEntity.
    /// </summary>
    public interface IOwnedEntity<TUser>
        : IChildEntity<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// This is the key of the owning user, exposed as ParentId through IChildEntity.
        /// </summary>
        string? UserId { get; set; }
        /// <summary>
        /// This is the owning user, exposed as Parent through IChildEntity&lt;TUser&gt;.
        /// </summary>
        TUser? User { get; set; }

        /// <summary>
        /// For owned entities, the generic parent identifier is the owning user's key. Reading or
        /// writing ParentId goes straight to UserId.
        /// </summary>
        string? IChildEntity.ParentId { get => UserId; set => UserId = value; }
        /// <summary>
        /// The typed parent is the User navigation, so setting Parent through either interface also
        /// sets User.
        /// </summary>
        TUser? IChildEntity<TUser>.Parent { get => User; set => User = value; }
    }

    /// <summary>
    /// Audit.
    /// </summary>
    public class Audit<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public virtual string? Id { get; set; }

        /// <summary>
        /// Date.
        /// </summary>
        public virtual required DateTimeOffset Date { get; set; }

        /// <summary>
        /// Type.
        /// </summary>
        public virtual required AuditType Type { get; set; }


        /// <summary>
        /// UserId.
        /// </summary>
        public virtual string? UserId { get; set; }

        /// <summary>
        /// User.
        /// </summary>
        public virtual TUser? User { get; set; }


        /// <summary>
        /// Table.
        /// </summary>
        public virtual required string Table { get; set; }

        /// <summary>
        /// EntityId.
        /// </summary>
        public virtual required string EntityId { get; set; }

        /// <summary>
        /// OldValues.
        /// </summary>
        public virtual string? OldValues { get; set; }

        /// <summary>
        /// NewValues.
        /// </summary>
        public virtual string? NewValues { get; set; }
    }

    /// <summary>
    /// Role.
    /// </summary>
    public class Role<TUser>
        : IdentityRole<string>, IFullAuditedEntity where TUser : User<TUser>
    {
        /// <summary>
        /// .ctor.
        /// </summary>
        public Role()
        {
            // The constructor runs after the IdentityRole base constructor, so this short
            // identifier replaces any identifier set there. A new role has its key before it is
            // saved, and related rows can reference it immediately.
            this.Id = ShortGuid.New();
        }


        /// <summary>
        /// EntitySet.
        /// </summary>
        public virtual string? EntitySet { get; set; }

        /// <summary>
        /// EntityId.
        /// </summary>
        public virtual string? EntityId { get; set; }


        /// <summary>
        /// Users.
        /// </summary>
        public virtual ICollection<UserRole<TUser>>? Users { get; set; }

        /// <summary>
        /// Claims.
        /// </summary>
        public virtual ICollection<RoleClaim<TUser>>? Claims { get; set; }

        /// <summary>
        /// Scopes.
        /// </summary>
        public virtual ICollection<RoleScope<TUser>>? Scopes { get; set; }
    }

    /// <summary>
    /// RoleClaims.
    /// </summary>
    public class RoleClaim<TUser>
        : IdentityRoleClaim<string>, IFullAuditedEntity
        where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public new virtual string? Id { get; set; } = ShortGuid.New();


        /// <summary>
        /// EntitySet.
        /// </summary>
        public virtual string? EntitySet { get; set; }

        /// <summary>
        /// EntityId.
        /// </summary>
        public virtual string? EntityId { get; set; }


        /// <summary>
        /// Role.
        /// </summary>
        public virtual Role<TUser>? Role { get; set; }
    }

    /// <summary>
    /// RoleScopes.
    /// </summary>
    public class RoleScope<TUser>
        : IFullAuditedEntity where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public virtual string? Id { get; set; } = ShortGuid.New();


        /// <summary>
        /// RoleId.
        /// </summary>
        public virtual required string RoleId { get; set; }

        /// <summary>
        /// Role.
        /// </summary>
        public virtual Role<TUser>? Role { get; set; }


        /// <summary>
        /// ScopeId.
        /// </summary>
        public virtual required string ScopeId { get; set; }

        /// <summary>
        /// Scope.
        /// </summary>
        public virtual Scope<TUser>? Scope { get; set; }


        /// <summary>
        /// EntityId.
        /// </summary>
        public virtual string? EntityId { get; set; }

        /// <summary>
        /// Inherited.
        /// </summary>
        public virtual bool Inherited { get; set; }
    }

    /// <summary>
    /// Scope.
    /// </summary>
    public class Scope<TUser>
        : IFullAuditedEntity where TUser : User<TUser>
    {

        /// <summary>
        /// Id.
        /// </summary>
        public virtual required string Id { get; set; }


        /// <summary>
        /// EntitySet.
        /// </summary>
        public virtual string? EntitySet { get; set; }

        /// <summary>
        /// Permissions.
        /// </summary>
        public virtual required List<string> Permissions { get; set; }

        /// <summary>
        /// Heritable.
        /// </summary>
        public virtual bool Heritable { get; set; }


        /// <summary>
        /// DisplayName.
        /// </summary>
        public virtual string? DisplayName { get; set; }

        /// <summary>
        /// Description.
        /// </summary>
        public virtual string? Description { get; set; }


        /// <summary>
        /// UserScopes.
        /// </summary>
        public virtual ICollection<UserScope<TUser>>? UserScopes { get; set; }

        /// <summary>
        /// RoleScopes.
        /// </summary>
        public virtual ICollection<RoleScope<TUser>>? RoleScopes { get; set; }
    }

    /// <summary>
    /// User.
    /// </summary>
    public class User<TUser>
        : IdentityUser, IPersistentEntity, IParentEntity<UserProfile<TUser>>, IParentEntity<UserScope<TUser>>, IParentEntity<UserRole<TUser>>, IParentEntity<UserClaim<TUser>>, IParentEntity<UserLogin<TUser>>, IParentEntity<UserToken<TUser>>, IFullAuditedEntity
        where TUser : User<TUser>
    {
        /// <summary>
        /// .ctor.
        /// </summary>
        public User()
        {
            // The constructor runs after the IdentityUser base constructor, so the short
            // identifier wins over any value assigned there. A new user has a key before saving,
            // which lets the profile, roles and scopes point to it in the same unit of work.
            this.Id = ShortGuid.New();
        }


        /// <summary>
        /// Profile.
        /// </summary>
        public virtual UserProfile<TUser>? Profile { get; set; }


        /// <summary>
        /// Claims.
        /// </summary>
        public virtual ICollection<UserClaim<TUser>>? Claims { get; set; }

        /// <summary>
        /// Logins.
        /// </summary>
        public virtual ICollection<UserLogin<TUser>>? Logins { get; set; }

        /// <summary>
        /// UserTokens.
        /// </summary>
        public virtual ICollection<UserToken<TUser>>? Tokens { get; set; }


        /// <summary>
        /// Roles.
        /// </summary>
        public virtual ICollection<UserRole<TUser>>? Roles { get; set; }

        /// <summary>
        /// Scopes.
        /// </summary>
        public virtual ICollection<UserScope<TUser>>? Scopes { get; set; }

        /// <summary>
        /// IsDeleted.
        /// </summary>
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// UserClaims.
    /// </summary>
    public class UserClaim<TUser>
        : IdentityUserClaim<string>, IFullAuditedEntity, IPersistentOwnedEntity<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public new virtual string? Id { get; set; } = ShortGuid.New();


        /// <summary>
        /// EntitySet.
        /// </summary>
        public virtual string? EntitySet { get; set; }

        /// <summary>
        /// EntityId.
        /// </summary>
        public virtual string? EntityId { get; set; }


        /// <summary>
        /// User.
        /// </summary>
        public virtual TUser? User { get; set; }

        /// <summary>
        /// AscendantIsDeleted.
        /// </summary>
        public bool AscendantIsDeleted { get; set; }
    }

    /// <summary>
    /// UserLogins.
    /// </summary>
    public class UserLogin<TUser>
        : IdentityUserLogin<string>, IFullAuditedEntity, IPersistentOwnedEntity<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public virtual string? Id { get; set; } = ShortGuid.New();


        /// <summary>
        /// User.
        /// </summary>
        public virtual TUser? User { get; set; }

        /// <summary>
        /// AscendantIsDeleted.
        /// </summary>
        public bool AscendantIsDeleted { get; set; }
    }

    /// <summary>
    /// UserProfile.
    /// </summary>
    public class UserProfile<TUser>
        : IPersistentOwnedEntity<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// Identifier.
        /// </summary>
        public virtual string Id { get; set; } = ShortGuid.New();


        /// <summary>
        /// UserId.
        /// </summary>
        public virtual required string UserId { get; set; }

        /// <summary>
        /// User.
        /// </summary>
        public virtual TUser? User { get; set; }

        /// <summary>
        /// AscendantIsDeleted.
        /// </summary>
        public bool AscendantIsDeleted { get; set; }


        #region Datos de Contacto

        /// <summary>
        /// EmailAddress.
        /// </summary>
        [PersonalData]
        public virtual string? Email { get; set; }

        /// <summary>
        /// PhoneNumber.
        /// </summary>
        [PersonalData]
        public virtual string? PhoneNumber { get; set; }

        /// <summary>
        /// TimeZone.
        /// </summary>
        [PersonalData]
        public virtual string TimeZone { get; set; } = TimeZoneInfo.Local.Id;
        /// <summary>
        /// This is computed from TimeZone on every read and is not stored. Changing TimeZone is
        /// therefore reflected at once, and each read repeats the system lookup.
        /// </summary>
        public TimeZoneInfo TimeZoneInfo
        {
            get
            {
                // Inside this property, the name TimeZoneInfo still resolves to the System type,
                // because the property's type and name match, so this calls the static lookup and
                // does not recurse into the property.
                if (!TimeZoneInfo.TryFindSystemTimeZoneById(this.TimeZone, out TimeZoneInfo? zone))
                {
                    // An identifier that is not known on this host yields null rather than an
                    // exception. The stored TimeZone string is left as it is, so callers must
                    // handle null even though the return type is not marked nullable.
                    return null;
                }
                // The zone found for the stored identifier, as resolved on the machine running the
                // code.
                return zone;
            }
        }

        /// <summary>
        /// Culture.
        /// </summary>
        [PersonalData]
        public virtual string Culture { get; set; } = !String.IsNullOrEmpty(CultureInfo.CurrentCulture.Name) ? CultureInfo.CurrentCulture.Name : "es-ES";
        /// <summary>
        /// This is computed from Culture on each read. The result is null when the name is not a
        /// culture that .NET recognises.
        /// </summary>
        public CultureInfo? CultureInfo
        {
            // A new CultureInfo is built on every access, so callers that read it repeatedly
            // should keep the result.
            get => GetCultureInfo();
        }
        /// <summary>
        /// This turns the stored culture name into a CultureInfo. Only an unknown name is mapped to
        /// null; other exceptions from the constructor propagate.
        /// </summary>
        private CultureInfo? GetCultureInfo()
        {
            // The CultureInfo constructor validates the name, so parsing is attempted here rather
            // than checked in advance.
            try
            {
                // For example, "es-ES" gives the Spanish (Spain) culture, while a name the runtime
                // does not know throws CultureNotFoundException.
                return new CultureInfo(Culture);
            }
            catch (CultureNotFoundException)
            {
                // An unrecognised culture name is reported as null rather than failing the read.
                // The stored Culture string is kept unchanged.
                return null;
            }
        }

        #endregion

        #region Detalle

        /// <summary>
        /// GivenName.
        /// </summary>
        [PersonalData]
        public virtual string? Name { get; set; }

        /// <summary>
        /// FamilyName.
        /// </summary>
        [PersonalData]
        public virtual string? Surname { get; set; }

        /// <summary>
        /// Gender.
        /// </summary>
        [PersonalData]
        public virtual Gender? Gender { get; set; }

        /// <summary>
        /// Avatar.
        /// </summary>
        [PersonalData]
        public virtual string? Avatar { get; set; }

        /// <summary>
        /// Organization.
        /// </summary>
        [PersonalData]
        public virtual string? Organization { get; set; }

        /// <summary>
        /// PublicProfile.
        /// </summary>
        public virtual bool PublicProfile { get; set; }

        /// <summary>
        /// JobTitle.
        /// </summary>
        [PersonalData]
        public virtual string? JobTitle { get; set; }

        #endregion
    }
}
