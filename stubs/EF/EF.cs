// Stand-in for the maker's Dalrazo.EF library (not served by any registry): save-through CRUD on a
// DbContext (on insert or update a taken unique key throws ExcepcionModeloYaExiste, a foreign key
// to a row that does not exist ExcepcionModeloNoExiste; a row that no longer exists gives null), provider-specific
// column types, and an in-memory IQueryable with an async provider.
using System.Collections;
using System.Data.Common;
using Dalrazo.Mvc.Excepciones.Modelos;
using System.Linq.Expressions;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;

namespace Dalrazo.Configuraciones.ConfiguracionesContextoBd
{
    /// <summary>Opciones del contexto de base de datos.</summary>
    public class OpcionesContextoBd
    {
        /// <summary>Tipo de base de datos.</summary>
        public enum TipoBd
        {
            PostgreSQL
        }
    }
}

namespace Dalrazo.EF.Extensiones
{
    /// <summary>Operaciones que cambian una entidad y guardan.</summary>
    public static class ExtensionesDbContext
    {
        public static async Task<T> InsertAsync<T>(this DbContext contexto, T entidad, CancellationToken cancellationToken = default)
            where T : class
        {
            contexto.Add(entidad);
            return await GuardaAsync(contexto, entidad, true, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<T> UpdateAsync<T>(this DbContext contexto, T entidad, CancellationToken cancellationToken = default)
            where T : class
        {
            contexto.Update(entidad);
            return await GuardaAsync(contexto, entidad, true, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<T> DeleteAsync<T>(this DbContext contexto, T entidad, CancellationToken cancellationToken = default)
            where T : class
        {
            contexto.Remove(entidad);
            return await GuardaAsync(contexto, entidad, false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Guarda; null cuando la fila ya no existía; al insertar o editar, una clave única ocupada
        /// lanza ExcepcionModeloYaExiste y una clave foránea a una fila que no existe ExcepcionModeloNoExiste.</summary>
        private static async Task<T> GuardaAsync<T>(DbContext contexto, T entidad, bool mapeaClaves, CancellationToken cancellationToken)
            where T : class
        {
            try
            {
                await contexto.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return entidad;
            }
            catch (DbUpdateConcurrencyException)
            {
                contexto.Entry(entidad).State = EntityState.Detached;
                return null!;
            }
            catch (DbUpdateException e) when (mapeaClaves && e.InnerException is DbException { SqlState: "23505" or "23503" } error)
            {
                // The save is rolled back and the entity is no longer tracked.
                contexto.Entry(entidad).State = EntityState.Detached;
                throw error.SqlState == "23505" ? new ExcepcionModeloYaExiste(e) : new ExcepcionModeloNoExiste(e);
            }
        }
    }

    /// <summary>Tipos de columna según la base de datos.</summary>
    public static class ExtensionesPropertyBuilder
    {
        public static PropertyBuilder<T> IsDateTimeOffset<T>(this PropertyBuilder<T> propiedad, OpcionesContextoBd.TipoBd tipoBd)
            => propiedad.HasColumnType("timestamp with time zone"); // PostgreSQL, the only TipoBd

        public static PropertyBuilder<T> IsUnlimitedString<T>(this PropertyBuilder<T> propiedad, OpcionesContextoBd.TipoBd tipoBd)
            => propiedad.HasColumnType("text"); // PostgreSQL, the only TipoBd
    }
}

namespace Dalrazo.EF.Collections
{
    /// <summary>Colección en memoria consultable con los métodos asíncronos de EF.</summary>
    public class AsyncQueryable<T> : EnumerableQuery<T>, IAsyncEnumerable<T>, IQueryable<T>
    {
        public AsyncQueryable(IEnumerable<T> elementos) : base(elementos) { }

        public AsyncQueryable(Expression expresion) : base(expresion) { }

        IQueryProvider IQueryable.Provider => new ProveedorAsincrono(this);

        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            foreach (var elemento in this.AsEnumerable())
            {
                yield return elemento;
            }
            await Task.CompletedTask;
        }

        private class ProveedorAsincrono(IQueryProvider interno) : IAsyncQueryProvider
        {
            public IQueryable CreateQuery(Expression expression)
                => (IQueryable)Activator.CreateInstance(typeof(AsyncQueryable<>).MakeGenericType(expression.Type.GetGenericArguments().Last()), expression)!;

            public IQueryable<TElemento> CreateQuery<TElemento>(Expression expression) => new AsyncQueryable<TElemento>(expression);

            public object? Execute(Expression expression) => interno.Execute(expression);

            public TResult Execute<TResult>(Expression expression) => interno.Execute<TResult>(expression);

            public TResult ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken = default)
            {
                var tipo = typeof(TResult).GetGenericArguments()[0];
                var resultado = typeof(IQueryProvider).GetMethods().Single(m => m.Name == nameof(IQueryProvider.Execute) && m.IsGenericMethod)
                    .MakeGenericMethod(tipo).Invoke(this, [expression]);
                return (TResult)typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(tipo).Invoke(null, [resultado])!;
            }
        }
    }
}
