// Stand-in for the nopCommerce host's Nop.Data library: repositories over linq2db on one SQLite
// file, the async LINQ helpers, and the FluentMigrator pieces (migration attribute, entity builders,
// name compatibility, Create.TableFor) that make the schema.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    /// <summary>The data connection of one scope (request or host task).</summary>
    public class NopDataConnection : DataConnection
    {
        public NopDataConnection(string connectionString)
            : base(new DataOptions().UseSQLite(connectionString, LinqToDB.DataProvider.SQLite.SQLiteProvider.Microsoft).UseMappingSchema(EntityMapping.Schema))
        {
        }
    }

    /// <summary>Maps every loaded entity type to its table: the columns are the entity's simple settable properties.</summary>
    public static class EntityMapping
    {
        private static readonly Lazy<MappingSchema> _schema = new(Build);

        public static MappingSchema Schema => _schema.Value;

        private static readonly Type[] _simpleTypes =
        {
            typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal), typeof(double),
            typeof(float), typeof(DateTime), typeof(Guid), typeof(string), typeof(byte[])
        };

        /// <summary>The properties of an entity that are stored as columns.</summary>
        public static IEnumerable<PropertyInfo> ColumnsOf(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetSetMethod() != null && _simpleTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));

        /// <summary>The table name of an entity: from any INameCompatibility in the loaded assemblies, else the type's name.</summary>
        public static string TableName(Type type)
        {
            foreach (var compatibility in LoadedTypes().Where(t => typeof(Mapping.INameCompatibility).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                var names = ((Mapping.INameCompatibility)Activator.CreateInstance(compatibility)).TableNames;
                if (names.TryGetValue(type, out var name))
                    return name;
            }

            return type.Name;
        }

        public static IEnumerable<Type> LoadedTypes() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            });

        private static MappingSchema Build()
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            var configure = typeof(EntityMapping).GetMethod(nameof(Configure), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var type in LoadedTypes().Where(t => typeof(BaseEntity).IsAssignableFrom(t) && !t.IsAbstract))
                configure.MakeGenericMethod(type).Invoke(null, new object[] { builder });
            builder.Build();
            return schema;
        }

        private static void Configure<T>(FluentMappingBuilder builder) where T : BaseEntity
        {
            var entity = builder.Entity<T>().HasTableName(TableName(typeof(T))).IsColumnRequired();
            foreach (var property in ColumnsOf(typeof(T)))
            {
                var parameter = Expression.Parameter(typeof(T));
                var lambda = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                entity.HasColumn(lambda);
            }
            entity.Property(e => e.Id).IsPrimaryKey().IsIdentity();
        }
    }

    /// <summary>Repository of one entity type over the scope's data connection.</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _dataConnection;

        public EntityRepository(NopDataConnection dataConnection) => _dataConnection = dataConnection;

        public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id) =>
            id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id.Value) : null;

        public async Task InsertAsync(TEntity entity, bool publishEvent = true) =>
            entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true) => await _dataConnection.UpdateAsync(entity);

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true) => await _dataConnection.DeleteAsync(entity);

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await _dataConnection.DeleteAsync(entity);
        }
    }
}

namespace System.Linq
{
    /// <summary>The async LINQ helpers that nopCommerce offers over queries and lists.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        public static Task<int> CountAsync<T>(this IQueryable<T> source) => LinqToDB.Async.AsyncExtensions.CountAsync(source);

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
            LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
            LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            var count = await source.CountAsync();
            var items = await LinqToDB.Async.AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));
            return new PagedList<T>(items, pageIndex, pageSize, count);
        }

        public static IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector) =>
            source.ToAsyncEnumerable().SelectAwait(selector);
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>Gives entity types other table names.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>Maps an entity's columns when its table is created.</summary>
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }

    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table when it does not exist yet: an Id identity key, the columns its
        /// NopEntityBuilder maps, and every other simple settable property.
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var tableName = Data.EntityMapping.TableName(typeof(TEntity));
            if (EngineContext.Current.Resolve<IMigrationProcessor>().TableExists(null, tableName))
                return;

            var table = (CreateTableExpressionBuilder)expressionRoot.Table(tableName);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = Data.EntityMapping.LoadedTypes()
                .FirstOrDefault(t => typeof(Mapping.Builders.NopEntityBuilder<TEntity>).IsAssignableFrom(t) && !t.IsAbstract);
            if (builderType != null)
                ((Mapping.Builders.NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in Data.EntityMapping.ColumnsOf(typeof(TEntity)))
            {
                if (table.Expression.Columns.Any(c => c.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = type == typeof(int) || type == typeof(short) || type == typeof(byte) ? column.AsInt32()
                    : type == typeof(long) ? column.AsInt64()
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(double) || type == typeof(float) ? column.AsDouble()
                    : type == typeof(DateTime) ? column.AsDateTime()
                    : type == typeof(Guid) ? column.AsGuid()
                    : type == typeof(byte[]) ? column.AsBinary(int.MaxValue)
                    : column.AsString(int.MaxValue);

                if (type == property.PropertyType && type.IsValueType)
                    typed.NotNullable();
                else
                    typed.Nullable();
            }
        }
    }
}
