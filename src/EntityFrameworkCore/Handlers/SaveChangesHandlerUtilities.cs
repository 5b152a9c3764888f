/*
 * Helpers for save-time handlers. One forces an entry into the Modified state and gives any
 * concurrency token that lacks an original value one. Two overloads load the child entities of a
 * type known only at run time by building and running a LINQ expression tree. The generic pieces
 * of that query are found through GetGenericStaticMethod, which matches a method by its closed
 * parameter types.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers
{
    public static class SaveChangesHandlerUtilities
    {
        /// <summary>
        /// Sets the specified entity as Modified.
        /// </summary>
        /// <param name="entry">The Entity Entry</param>
        public static void SetEntryModified(EntityEntry entry)
        {
            // Setting the state to Modified makes EF Core treat every property as changed, so the
            // next save writes all columns.
            entry.State = EntityState.Modified;
            foreach (IProperty property in entry.Metadata.GetProperties().Where(p => p.IsConcurrencyToken))
            {
                PropertyEntry? pe = entry.Property(property);
                // The concurrency check in the UPDATE compares against the original value. When
                // that value is null, copying the current one in makes the check compare the token
                // with what the entity holds now. For example, a stamp of abc with no original
                // value also gets abc as its original.
                if (pe.OriginalValue != null)
                {
                    // A token that already has an original value keeps it.
                    continue;
                }
                pe.OriginalValue = pe.CurrentValue;
            }
        }

        /// <summary>
        /// Gets an enumerable of entities of the specified type tpe from the context that parent is the specified
        /// </summary>
        /// <param name="childrenType">The Children type</param>
        /// <param name="parentIds">The Parents Ids</param>
        public static List<EntityEntry> GetChildrenEntries<TUser>(DbContext dbContext, Type childrenType, string[] parentIds)
            where TUser : User<TUser>
        {
            // A type that is not IPersistentChildEntity has no children to load, so an empty list
            // comes back without touching the database.
            if (!childrenType.IsAssignableTo(typeof(IPersistentChildEntity)))
            {
                return [];
            }

            // This is DbContext.Set<T>() with one type parameter and no arguments, closed over the
            // child type, and it is the set the query starts from.
            MethodInfo? dbSetMethod = typeof(DbContext).GetMethod("Set", 1, [])?.MakeGenericMethod(childrenType);

            Type iqsType = typeof(IQueryable<>).MakeGenericType(childrenType);
            // IgnoreQueryFilters makes the query also return children that filters, such as the
            // AscendantIsDeleted one, would hide.
            MethodInfo ignoreQueryFiltersMethod = GetGenericStaticMethod(typeof(EntityFrameworkQueryableExtensions), nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters), [childrenType], [iqsType])!;

            Type iqoType = typeof(IQueryable<>).MakeGenericType(childrenType);
            Type lambda = typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(childrenType, typeof(bool)));
            MethodInfo whereMethod = GetGenericStaticMethod(typeof(Queryable), nameof(Queryable.Where), [childrenType], [iqoType, lambda])!;

            Type ieType = typeof(IEnumerable<>).MakeGenericType(childrenType);
            MethodInfo toListMethod = GetGenericStaticMethod(typeof(Enumerable), nameof(Enumerable.ToList), [childrenType], [ieType])!;

            Type strIe = typeof(IEnumerable<>).MakeGenericType(typeof(string));
            Type str = typeof(string);
            // Enumerable.Contains over the parent id array becomes the membership test in the
            // predicate, which EF Core can translate into an IN list.
            MethodInfo containsMethod = GetGenericStaticMethod(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(string)], [strIe, str])!;
            // Children that implement IOwnedEntity are matched by UserId, and all others by
            // IChildEntity.ParentId.
            PropertyInfo? parentKeyPropertyInfo = childrenType.IsAssignableTo(typeof(IOwnedEntity<TUser>)) ? typeof(IOwnedEntity<TUser>).GetProperty(nameof(IOwnedEntity<TUser>.UserId))! : typeof(IChildEntity).GetProperty(nameof(IChildEntity.ParentId));

            MethodCallExpression dbSetCall = Expression.Call(Expression.Constant(dbContext), dbSetMethod!);
            MethodCallExpression ignoreQueryFilterCall = Expression.Call(ignoreQueryFiltersMethod, dbSetCall);
            ParameterExpression parameter = Expression.Parameter(childrenType);
            ConstantExpression parentIdValuesConstant = Expression.Constant(parentIds);
            MemberExpression parentIdProperty = Expression.Property(parameter, parentKeyPropertyInfo!);
            // The predicate is c => parentIds.Contains(c.Key). For the ids a and b it keeps
            // children whose key is a or b, and an empty array keeps none.
            LambdaExpression predicate = Expression.Lambda(Expression.Call(containsMethod, parentIdValuesConstant, parentIdProperty), parameter);
            MethodCallExpression methodCallExpression = Expression.Call(whereMethod, ignoreQueryFilterCall, predicate);

            // Wrapping the chain in a parameterless lambda and compiling it runs the query
            // immediately, and ToList materializes the results before any entries are taken.
            object? queryResult = Expression.Lambda(Expression.Call(toListMethod, methodCallExpression)).Compile().DynamicInvoke();

            // The typed list is read as IEnumerable<object>, and each loaded entity is wrapped as
            // an EntityEntry of the same context.
            return (queryResult as IEnumerable<object>)!.Select(r => dbContext.Entry(r)).ToList();
        }

        /// <summary>
        /// Gets an enumerable of entities of the specified type tpe from the context that parent is the specified
        /// </summary>
        /// <param name="childrenType">The Children type</param>
        /// <param name="parentId">The Parent Id</param>
        public static List<EntityEntry> GetChildrenEntries<TUser>(DbContext dbContext, Type childrenType, string parentId)
            where TUser : User<TUser>
        {
            if (!childrenType.IsAssignableTo(typeof(IPersistentChildEntity)))
            {
                return [];
            }

            MethodInfo? dbSetMethod = typeof(DbContext).GetMethod(nameof(DbContext.Set), 1, [])?.MakeGenericMethod(childrenType);

            Type iqsType = typeof(IQueryable<>).MakeGenericType(childrenType);
            MethodInfo ignoreQueryFiltersMethod = GetGenericStaticMethod(typeof(EntityFrameworkQueryableExtensions), nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters), [childrenType], [iqsType])!;

            Type iqoType = typeof(IQueryable<>).MakeGenericType(childrenType);
            Type lambda = typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(childrenType, typeof(bool)));
            MethodInfo whereMethod = GetGenericStaticMethod(typeof(Queryable), nameof(Queryable.Where), [childrenType], [iqoType, lambda])!;

            Type ieType = typeof(IEnumerable<>).MakeGenericType(childrenType);
            MethodInfo toListMethod = GetGenericStaticMethod(typeof(Enumerable), nameof(Enumerable.ToList), [childrenType], [ieType])!;

            PropertyInfo? parentKeyPropertyInfo = childrenType.IsAssignableTo(typeof(IOwnedEntity<TUser>)) ? typeof(IOwnedEntity<TUser>).GetProperty(nameof(IOwnedEntity<TUser>.UserId))! : typeof(IChildEntity).GetProperty(nameof(IChildEntity.ParentId));

            MethodCallExpression dbSetCall = Expression.Call(Expression.Constant(dbContext), dbSetMethod!);
            MethodCallExpression ignoreQueryFilterCall = Expression.Call(ignoreQueryFiltersMethod, dbSetCall);
            ParameterExpression parameter = Expression.Parameter(childrenType);
            ConstantExpression parentIdValueConstant = Expression.Constant(parentId);
            MemberExpression parentIdProperty = Expression.Property(parameter, parentKeyPropertyInfo!);
            // This overload builds the same query as the array one, but its predicate is c =>
            // c.Key == parentId, so only the children of that one parent are returned.
            LambdaExpression predicate = Expression.Lambda(Expression.Equal(parentIdProperty, parentIdValueConstant), parameter);
            MethodCallExpression methodCallExpression = Expression.Call(whereMethod, ignoreQueryFilterCall, predicate);

            object? queryResult = Expression.Lambda(Expression.Call(toListMethod, methodCallExpression)).Compile().DynamicInvoke();

            return (queryResult as IEnumerable<object>)!.Select(r => dbContext.Entry(r)).ToList();
        }

        /// <summary>
        /// Scans the public static methods of classType for generic definitions named methodName.
        /// It closes each one with genericTypes and returns the first whose parameter types equal
        /// parameterTypes in order, or null if none does.
        /// </summary>
        public static MethodInfo? GetGenericStaticMethod(Type classType, string methodName, Type[] genericTypes, Type[] parameterTypes)
        {
            foreach (MethodInfo method in classType.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == methodName && m.IsGenericMethodDefinition))
            {
                if (method.GetGenericArguments().Length == genericTypes.Length)
                {
                    MethodInfo genericMethod = method.MakeGenericMethod(genericTypes);
                    ParameterInfo[] parameters = genericMethod.GetParameters();
                    if (parameters.Length == parameterTypes.Length)
                    {
                        bool matches = true;

                        for (int i = 0; i < parameters.Length; i++)
                        {
                            // Exact type equality is what tells overloads apart: Queryable.Where
                            // taking Expression<Func<T,bool>> matches the lambda type built above,
                            // while the overload taking Func<T,int,bool> does not.
                            if (parameters[i].ParameterType != parameterTypes[i])
                            {
                                matches = false;
                                break;
                            }
                        }

                        if (matches)
                        {
                            return genericMethod;
                        }
                    }
                }
            }

            return null;
        }
    }
}
